/*
 * Reads the 512-byte extended CSD with CMD8 into the EmmcEcsdAndCo buffer shared with the other
 * operations, then can log selected fields and a full hex dump. EmmcAlgo450.Init builds it and
 * places it between card initialisation and the ID check. In simulation Run does nothing and
 * leaves the buffer as it was. Of the interface members, only Run does any work; the rest return
 * false or null.
 */
using System;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc450
{
    /// <summary>
    /// Reads the 512-byte extended CSD into the shared buffer and, for default jobs with printing
    /// enabled, writes it to the log.
    /// </summary>
    [Serializable]
    public class EmmcAlgo450ReadEcsd : IRun, IOperation
    {
        /// <summary>
        /// This logger is static, so all instances share it.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private EmmcParameters _parms;
        private ISdApi _api;
        /// <summary>
        /// Init passes this same instance to the other operations, so the bytes read here are
        /// visible to them.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;

        public EmmcAlgo450ReadEcsd(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
        }

        public bool Optional => false;

        /// <summary>
        /// A bool property defaults to false, so the log dump stays off unless configured in
        /// Calibration, Factory or Run access.
        /// </summary>
        [Configurable("Print all eCSD setting in ReadMode - Enable", ConfigurationAccess.Calibration | ConfigurationAccess.Factory | ConfigurationAccess.Run, "To enable or disable the operation of printing the eCSD into the log file")]
        public bool Enabled { get; set; }

        public string Name => "Print all eCSD setting in ReadMode";

        /// <summary>
        /// Reports false because Run only reads the eCSD and writes to the log.
        /// </summary>
        public bool ModifiesDevice => false;

        public bool RunSerial => false;

        public void Run()
        {
            if (!_parms.Simulate)
            {
                _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.R1_Type);
                // Reads one block of 512 bytes into EcsdData, using the busy timeout from the
                // shared parameters.
                var resp = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdData, _parms.BusyTimeoutMs);
                // On failure, the exception carries the DUT id and the response value, and no
                // printing takes place.
                if (resp.Fail)
                    throw new ViperException(ErrorCodes.CommandFailed, $"DUT{_parms.DutId}: CMD8 - Read eCSD - Response value: {resp.ResponseValue}.");
                // Only default jobs log the registers, when printing is enabled; both Put commands
                // set JobType to default.
                if (_parms.JobType == EcsdJobOperation._Default && Enabled)
                    PrintExtCsd();
            }
        }

        /// <summary>
        /// Under the true-means-failure convention used by the driver's Validate, returning false
        /// reports no errors.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        { 
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        public string Get(string msg)
        {
            return null;
        }

        public string Put(string cmd)
        {
            return null;
        }

        /// <summary>
        /// Multi-byte fields are printed with the most significant byte first. For example,
        /// SEC_COUNT prints bytes 215-214-213-212. The X format does not pad, so a byte 0x05
        /// appears as "5".
        /// </summary>
        private void PrintExtCsd()
        {
            Logger.Info("DUT{0} -      *****  CONFIGURATION AREA  *****         ", _parms.DutId);
            Logger.Info("DUT{0} - [53-52] Ext. Partition Attribut:       0x{1:X}-{2:X}", _parms.DutId, _emmcEcsd.EcsdData[53], _emmcEcsd.EcsdData[52]);
            Logger.Info("DUT{0} - [ 62] Sector size emulation:           0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[62]);
            Logger.Info("DUT{0} - [131] Periodic Wake-up                 0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[131]);
            Logger.Info("DUT{0} - [134] SEC_BAD_BLK_MGMNT:               0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[134]);
            Logger.Info("DUT{0} - [139-136] Enh USER START:              0x{1:X}-{2:X}-{3:X}-{4:X} ", _parms.DutId,
                _emmcEcsd.EcsdData[139], _emmcEcsd.EcsdData[138], _emmcEcsd.EcsdData[137], _emmcEcsd.EcsdData[136]);
            Logger.Info("DUT{0} - [142-140] Enh USER SIZE:               0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[142], _emmcEcsd.EcsdData[141], _emmcEcsd.EcsdData[140]);
            Logger.Info("DUT{0} - [145-143] GenPurpose 1:                0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[145], _emmcEcsd.EcsdData[144], _emmcEcsd.EcsdData[143]);
            Logger.Info("DUT{0} - [148-146] GenPurpose 2:                0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[148], _emmcEcsd.EcsdData[147], _emmcEcsd.EcsdData[146]);
            Logger.Info("DUT{0} - [151-149] GenPurpose 3:                0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[151], _emmcEcsd.EcsdData[150], _emmcEcsd.EcsdData[149]);
            Logger.Info("DUT{0} - [154-152] GenPurpose 4:                0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[154], _emmcEcsd.EcsdData[153], _emmcEcsd.EcsdData[152]);
            Logger.Info("DUT{0} - [155] Partition Complete:              0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[155]);
            Logger.Info("DUT{0} - [156] Partition Attribut:              0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[156]);
            Logger.Info("DUT{0} - [159-157] MAX_ENH_SIZE_MULT:           0x{1:X}-{2:X}-{3:X}", _parms.DutId,
                _emmcEcsd.EcsdData[159], _emmcEcsd.EcsdData[158], _emmcEcsd.EcsdData[157]);
            Logger.Info("DUT{0} - [160] Partition Support - Exp:0x7:     0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[160]);
            Logger.Info("DUT{0} - [161] HPI_MGMT:                        0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[161]);
            Logger.Info("DUT{0} - [162] HW Reset Function:               0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[162]);
            Logger.Info("DUT{0} - [163] Enable Background Operation:     0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[163]);
            Logger.Info("DUT{0} - [166] WR_REL_PARAM:                    0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[166]);
            Logger.Info("DUT{0} - [167] WR_REL_SET:                      0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[167]);
            Logger.Info("DUT{0} - [168] RPMB Size Mult:                  0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[168]);
            Logger.Info("DUT{0} - [169] FW_CONFIG:                       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[169]);
            Logger.Info("DUT{0} - [171] USER_WP:                         0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[171]);
            Logger.Info("DUT{0} - [173] BOOT_WP:                         0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[173]);
            Logger.Info("DUT{0} - [174] BOOT_WP_STATUS:                  0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[174]);
            Logger.Info("DUT{0} - [175] ERASE_GROUP_DEF:                 0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[175]);
            Logger.Info("DUT{0} - [177] Boot Bus Width:                  0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[177]);
            Logger.Info("DUT{0} - [178] Boot Config Protection:          0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[178]);
            Logger.Info("DUT{0} - [179] Partition Config:                0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[179]);
            Logger.Info("DUT{0} - [181] ERASE_MEM_CONT:                  0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[181]);
            Logger.Info("DUT{0} - [183] BUS_WIDTH - Current mode:        0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[183]);

            Logger.Info("DUT{0} -      *****  PARAMETER AREA  *****             ", _parms.DutId);
            Logger.Info("DUT{0} - [196] CARD TYPE:                       0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[196]);
            Logger.Info("DUT{0} - [215-212]SEC_COUNT:                    0x{1:X}-{2:X}-{3:X}-{4:X} ", _parms.DutId,
                _emmcEcsd.EcsdData[215], _emmcEcsd.EcsdData[214], _emmcEcsd.EcsdData[213], _emmcEcsd.EcsdData[212]);
            Logger.Info("DUT{0} - [221] High Cap Write Prot Groupe Size: 0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[221]);
            Logger.Info("DUT{0} - [224] High Cap Erase Unit Size:        0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[224]);
            Logger.Info("DUT{0} - [225] ACC SIZE:                        0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[225]);
            Logger.Info("DUT{0} - [226] BOOT_SIZE_MULT:                  0x{1:X}", _parms.DutId, _emmcEcsd.EcsdData[226]);

            Logger.Info("DUT{0} -      *****  FULL eCSD DATA *****", _parms.DutId);
            // Covers 512 bytes in steps of 16, which gives 32 log lines. For i = 16 the line
            // starts with "[016-031]: ".
            for (int i = 0; i < 512; i += 16)
            {
                string txt = string.Format("DUT{0} - [{1:D3}-{2:D3}]: ", _parms.DutId, i, i + 15);
                // Only the first 15 bytes get a trailing dash. The 16th byte is added separately
                // so the line does not end with a dash.
                for (int j = 0; j < 15; j++)
                    txt += string.Format("{0:X2}-", _emmcEcsd.EcsdData[i + j]);
                txt += string.Format("{0:X2}", _emmcEcsd.EcsdData[i + 15]);
                Logger.Info(txt);
            }
        }
    }
}
