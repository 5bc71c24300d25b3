/*
 * Sets, checks or reads back the write-reliability bit that one boot partition owns in eCSD byte
 * 220, as an optional step that runs serially. The constructor derives the bit from the region's
 * type and keeps the region, so Run can read its ImageSize at run time. Run does nothing while
 * that region holds no image; otherwise it follows the job type shared through EmmcParameters. In
 * a Program job, CMD6 is checked for busy, then CMD13 for a switch error, and a fresh eCSD read is
 * verified. A Verify job checks the eCSD that was read earlier, and a QC Load copies the bit into
 * Enabled.
 */
using System;
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc450
{
    /// <summary>
    /// eCSD[220] - Write reliability for the data of one boot partition: Boot 1 is bit 0, Boot 2
    /// is bit 1. The bit is set with the CMD6 set-bits access, so the Boot 1 and Boot 2 steps do
    /// not undo each other.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd220BootDataWriteReliability : IRun, IOperation
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private ISdApi _api;
        private EmmcParameters _parms;
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// A single bit, used both as the CMD6 value and as the mask in every check.
        /// </summary>
        private byte _bootMask;
        private MemoryRegionV3 _bootRegion;

        public Emmc450Ecsd220BootDataWriteReliability(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, MemoryRegionV3 bootRegion)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            // Any region that is not an EmmcBoot2MemoryRegion gets 0x01, including a region that
            // is not a boot partition.
            _bootMask = (byte)(bootRegion is EmmcBoot2MemoryRegion ? 0x02 : 0x01);
            _bootRegion = bootRegion;
            // On by default; Run acts only while the boot partition carries an image.
            Enabled = true;
        }

        public bool Optional => true;

        [Configurable("eCSD[220] - Boot data write reliability - Enable", ConfigurationAccess.Run | ConfigurationAccess.Factory,
            "To enable or disable the write reliability of the boot partition data")]
        public bool Enabled { get; set; }

        public string Name => "eCSD[220] - Boot data write reliability - " + _bootRegion.Name;

        public bool ModifiesDevice => true;

        public bool RunSerial => true;

        public void Run()
        {
            // The image size is known once the host has loaded the image, which may be after Init.
            if (_bootRegion.ImageSize == 0)
                return;

            // _Default matches no case, so Run does nothing for that job type.
            switch (_parms.JobType)
            {
                case EcsdJobOperation.Ignore:
                    Logger.Info("   DUT{0} - IGNORE {1} - operation is NOT enabled", _parms.DutId, Name);
                    return;

                case EcsdJobOperation.Program:
                    // Set bits (access 0x01) of index 0xDC (220) with this partition's bit.
                    uint arg = 0x01DC0000 + ((uint)_bootMask << 8);
                    // Bits 25-24 hold the access mode, 23-16 the index and 15-8 the value. For
                    // Boot 1 the argument is 0x01DC0000 + 0x0100 = 0x01DC0100, and for Boot 2 it
                    // is 0x01DC0200.
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b);
                    // A true result from WaitForCardNotBusy is treated as a timeout.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                            String.Format("DUT{0}: CMD6 - {1} - Time out error.", _parms.DutId, Name));
                    }

                    SdResponse resp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    // Bit 0x80 of the first status byte is the switch-error flag, the same bit as
                    // REG_SWITCH_ERROR.
                    if ((resp.ResponseData[0] & 0x80) == 0x80)
                    {
                        throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                            String.Format("DUT{0}: CMD6 - Switch error - {1}", _parms.DutId, Name));
                    }

                    _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);
                    // The read-back goes into EcsdTempData, so EcsdData, which Verify and Load
                    // read, keeps its earlier contents.
                    if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
                    {
                        throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                            String.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
                    }
                    VerifySetting(_emmcEcsd.EcsdTempData);
                    break;

                case EcsdJobOperation.Verify:
                    VerifySetting(_emmcEcsd.EcsdData);
                    break;

                case EcsdJobOperation.Load:
                    if (_parms.LoadType == LoadOperationFlag.QC)
                        Enabled = (_emmcEcsd.EcsdData[220] & _bootMask) != 0;
                    break;
            }
        }

        private void VerifySetting(byte[] ecsdData)
        {
            // Only this partition's bit is checked; other bits of the byte are ignored. A value of
            // 0x03 passes for both partitions, while 0x02 fails for Boot 1.
            if ((ecsdData[220] & _bootMask) != _bootMask)
            {
                throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                    String.Format("eCSD[220] - {0} write reliability bit 0x{1:X} is not set - from eMMC 0x{2:X}", _bootRegion.Name, _bootMask, ecsdData[220]));
            }
        }

        public bool Validate(Collection<DriverValidationError> errors)
        {
            // False here means no validation error.
            return false;
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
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
            // As the partition step: the two read commands force the operation on.
            string retVal = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                retVal = "ok";
            }

            return retVal;
        }
    }
}
