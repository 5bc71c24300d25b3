/*
 * Turns on an eMMC device's internal cache with a CMD6 switch, then reads the card status with
 * CMD13 to confirm it worked. The constructor stores the card interface and global parameters, and
 * sets Enabled to true. Run waits until the card is not busy, sends the switch and reads the
 * status. It throws a ViperException if the switch-error bit is set, and does nothing at all when
 * Simulate is on. The validation, test and data-exchange members always return false or null.
 */
using System;
using System.Diagnostics;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using ViperExceptions;
using SdPhy;
using eMMC;

namespace Emmc450
{
    [Serializable]
    public class EmmcEnableCache : IRun, IOperation
    {
        #region Logger

        /// <summary>
        /// Created at class load and is ready to go by the time the first
        /// instance is being constructed.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        #endregion

        #region Fields
        /// <summary>
        /// Sd/Emmc card interface.
        /// </summary>
        private ISdApi _api;
        private EmmcParameters _parms;
        #endregion

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="api">Sd/Emmc Card Interface</param>
        /// <param name="parms">Sd/Emmc Global Parameters</param>

        public EmmcEnableCache(ISdApi api, EmmcParameters parms, eMMC.EmmcEcsdAndCo EmmcEcsd)
        {
            _api = api;
            _parms = parms;
            // Enabled starts out true, so this step is on by default until its configurable
            // property is set to false.
            Enabled = true;
        }

        #region IParam members

        public bool Optional
        {
            get
            {
                return true;
            }
        }

        [Configurable("Enable eMMC internal cache",
            ConfigurationAccess.Augmentor_800, "To enable the internal cache memory of a eMMC")]
        public bool Enabled { get; set; }

        #endregion

        #region IAlgo members

        public string Name
        {
            get { return "Enable eMMC internal cache"; }
        }

        #endregion

        #region IRun Members

        /// <summary>
        /// Reports true because Run writes a field of the card's EXT_CSD register.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        public bool RunSerial
        {
            get { return false; }
        }

        public void Run()
        {

            // In simulation mode no command is sent, so no status is checked and no error can be
            // raised.
            if (!_parms.Simulate)
            {
                Console.WriteLine("   CMD6: Enable Cache");
                // CMD6 must not be sent while the card is still busy from earlier work;
                // BusyTimeoutMs limits how long this waits.
                _api.WaitForCardNotBusy(_parms.BusyTimeoutMs);

                //Switch argument: set bits, EXT_CSD index 0x21 (cache control), value 0x01
                uint arg = 0x01210100;

                // The low byte 0x00 of the argument selects command set 0. The R1b response type
                // lets the card signal busy while it programs the register.
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R1b, false);
                SdResponse rsp = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);
                // The error message prints ResponseData[3] down to [0] as status bits 31–0, so
                // byte 0 holds bits 7–0. The mask 0x80 tests status bit 7, the switch-error flag.
                // For example, a byte 0 of 0x80 throws, while 0x00 passes.
                if ((rsp.ResponseData[0] & 0x80) == 0x80)
                {
                    throw new ViperException(ErrorCodes.SdProgamrOperationFailed,
                                                 String.Format("DUT{0}: CMD6 - Switch Error: " +
                                                               "Enable CACHE - CMD13 Stat (31-0): " +
                                                               "{1:X} {2:X} {3:X} {4:X}",
                                                                 _parms.DutId,
                                                                 rsp.ResponseData[3], rsp.ResponseData[2],
                                                                 rsp.ResponseData[1], rsp.ResponseData[0]));
                }
            }
        }

        /// <summary>
        /// Always returns false and adds nothing to errors; Test below does the same.
        /// </summary>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }

        #endregion

        #region IOperation members
        /// <summary>
        /// This step exchanges no data, so GetData, PutData, Get and Put all return null.
        /// </summary>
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
        #endregion
    }
}
