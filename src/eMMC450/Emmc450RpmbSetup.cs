/*
 * Runs a fixed RPMB exercise on an eMMC device under test through ISdApi, and exposes it as a
 * non-optional step that runs alone through IRun and IOperation. Run switches partition access to
 * RPMB, writes one block and reads one block back, each preceded by CMD23. It then switches back
 * to the user area. SelectRpmb performs each switch and checks it with CMD13, throwing on a set
 * switch-error bit. Command statuses go to the console or the static logger, and data buffers go
 * to EmmcParameters.WriteBufferToLogFile. ReadPage and WritePage repeat parts of this sequence for
 * a caller-supplied argument.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Viper.Utils;
using eMMC;
using Sd;
using SdPhy;

namespace eMMC450
{
    [Serializable]
    public class Emmc450RpmbSetup : IRun, IOperation
    {
        #region Constructor
        /// <summary>
        /// Stores the API, parameters and ECSD object as given and allocates three zeroed 512-byte
        /// buffers; Run takes its block size from ChipDataBuffer16.
        /// </summary>
        public Emmc450RpmbSetup(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd)
        {
            _api = api;
            _parms = parms;
            _EmmcEcsd = emmcEcsd;
            ChipDataBuffer1 = new byte[512];
            ChipDataBuffer15 = new byte[512];
            ChipDataBuffer16 = new byte[512];
        }
        #endregion

        #region IRun

        public bool Optional => false;

        public bool Enabled { get; set; }

        public string Name => "RPMB Setup";

        public bool ModifiesDevice => false;

        public bool RunSerial => true;

        public void Run()
        {
            // Starts as 512 zero bytes and only byte 0 is changed below, so the block written is 2
            // followed by 511 zeros.
            byte[] data = new byte[ChipDataBuffer16.Length];
            // Fixed pauses are used here and before the data transfer; the device state is not
            // polled.
            Thread.Sleep(1500);
            SelectRpmb(true);
            SdResponse response;
            // ResponseData is printed from index 3 down to 0, so the console shows status bits
            // 31-0 with the high byte first.
            response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            // 0x80000001 sets bit 31 and a block count of 1 in the low bits, so the next transfer
            // moves exactly one block. The count applies only to the next command, which is why
            // CMD23 is sent again before the read.
            response = _api.SendCommand(SdCommand.SetBlockCount, 0x80000001, SdResponseType.R1);

            Logger.Info("  CMD23 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0x80000001, _parms.GetErrorCodeValue(response));

            
            data[0] = 2;
            // Address 0 here is a block address inside the partition selected by SelectRpmb.
            response = _api.SendCommand(SdCommand.WriteMultBlock, 0, SdResponseType.R1);

            Logger.Info("  CMD25 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0, _parms.GetErrorCodeValue(response));

            Thread.Sleep(2000);
            SdApiResponse apiResponse = _api.WriteDataFifo(data, true);
            _parms.WriteBufferToLogFile("Write Data: ", data, 64);

            Logger.Info("  CMD25 - Status: {0} ", apiResponse.ResponseString);

            response = _api.SendCommand(SdCommand.SetBlockCount, 0x80000001, SdResponseType.R1);

            Logger.Info("  CMD23 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0x80000001, _parms.GetErrorCodeValue(response));

            response = _api.SendCommand(SdCommand.ReadMultiBlock, 0, SdResponseType.R1);

            Logger.Info("  CMD25 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0, _parms.GetErrorCodeValue(response));



            // The read-back block is logged with the same length argument as the write, so the two
            // dumps line up.
            _api.ReadPageWithFifo(out var buffer, true);

            _parms.WriteBufferToLogFile("Read Data: ", buffer, 64);

            response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);


            // Returns partition access to the user area so that later steps address user memory.
            SelectRpmb(false);

        }


        /// <summary>
        /// Sends CMD6 with one of two fixed switch arguments and an R2 response, then reads the
        /// card status with CMD13 to confirm the switch.
        /// </summary>
        private void SelectRpmb(bool enable)
        {
            // eCSD[179] PARTITION_ACCESS (bits 2:0): set bits 0x3 selects RPMB, clearing them
            // selects the user area again.
            const uint cmd6Enable = (uint)0x01B30300;
            const uint cmd6Disable = (uint)0x02B30700;
            SdResponse response;
            uint arg;

            if (enable)
            {
                Console.WriteLine("   CMD6: Select RPMB ");
                arg = cmd6Enable;
            }
            else
            {
                Console.WriteLine("   CMD6: Leave RPMB --> Back to User Memory");
                arg = cmd6Disable;
            }
            response = _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.R2);
            Console.WriteLine("   DUT{0} - CMD6  Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);

            //  Check Status and check whether Switch command should fail or pass

            response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            Console.WriteLine("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
            // ResponseData[0] is the low status byte, and bit 7 is treated as a switch error: a
            // low byte of 0x80 or 0x87 throws, while 0x00 passes.
            if ((response.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, response.ResponseData[3], response.ResponseData[2], response.ResponseData[1], response.ResponseData[0]);
                string msg  = string.Format("DUT{0}: CMD6 - Switch error - Select RPMB", _parms.DutId);
                throw new ViperExceptions.ViperException(ErrorCodes.Mc_ParameterInvalid, msg);
            }
        }


        /// <summary>
        /// Sends CMD56 with the caller's argument, reads one page from the FIFO, logs it and two
        /// CMD13 statuses, and returns the page through the out parameter. No status is checked, so
        /// failing commands show only in the log.
        /// </summary>
        private void ReadPage(out byte[] buffer, uint argument)
        {
            Thread.Sleep(1500);
            SdResponse response = _api.SendCommand(SdCommand.CMD56, argument, SdResponseType.R1);

            Logger.Info("  CMD56 - Arg: {0:X8} - Status (31-0): {1:X8} ", argument, _parms.GetErrorCodeValue(response));


            _api.ReadPageWithFifo(out var tempBuffer);
            _parms.WriteBufferToLogFile("Read Data", tempBuffer, 64);

            response = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1);

            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parms.Rca, _parms.GetErrorCodeValue(response));


            response = _api.SendCommand(SdCommand.SendStatus, _parms.Rca, SdResponseType.R1);

            Logger.Info("  CMD13 - Arg: {0:X8} - Status (31-0): {1:X8} ", _parms.Rca, _parms.GetErrorCodeValue(response));

            buffer = tempBuffer;
        }

        /// <summary>
        /// Uses the same write-then-read sequence as Run, but the write goes to the caller's
        /// argument while the read-back stays at address 0. The read data is only logged; it is not
        /// returned or compared.
        /// </summary>
        private void WritePage(byte[] writeBuffer, uint argument)
        {
            Thread.Sleep(2000);
            SdResponse response = _api.SendCommand(SdCommand.SetBlockCount, 0x80000001, SdResponseType.R1);

            Logger.Info("  CMD23 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0x80000001, _parms.GetErrorCodeValue(response));

            response = _api.SendCommand(SdCommand.WriteMultBlock, argument, SdResponseType.R1);

            Logger.Info("  CMD25 - Arg: {0:X8} - Status (31-0): {1:X8} ", argument, _parms.GetErrorCodeValue(response));


            SdApiResponse apiResponse = _api.WriteDataFifo(writeBuffer, true);
            _parms.WriteBufferToLogFile("Write Data: ", writeBuffer, 64);

            Logger.Info("  CMD25 - Status: {0} ", apiResponse.ResponseString);

            response = _api.SendCommand(SdCommand.SetBlockCount, 0x80000001, SdResponseType.R1);

            Logger.Info("  CMD23 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0x80000001, _parms.GetErrorCodeValue(response));

            response = _api.SendCommand(SdCommand.ReadMultiBlock, 0, SdResponseType.R1);

            Logger.Info("  CMD25 - Arg: {0:X8} - Status (31-0): {1:X8} ", 0, _parms.GetErrorCodeValue(response));


            _api.ReadPageWithFifo(out var buffer, true);

            _parms.WriteBufferToLogFile("Read Data: ", buffer, 64);
        }

        /// <summary>
        /// Validate and Test always report false, and the IOperation data members always return
        /// null, so none of them does any work.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors) => false;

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
            return null;
        }


        #endregion

        #region Attributes

        /// <summary>
        /// Static, so one logger serves every instance of this step.
        /// </summary>
        protected static readonly AlbeRo.Logger.FENBENOLogger Logger = AlbeRo.Logger.FENBENOLogManager.GetCurrentClassLogger();
        private EmmcParameters _parms;
        private ISdApi _api;
        private EmmcEcsdAndCo _EmmcEcsd;
        private byte[] ChipDataBuffer1;
        private byte[] ChipDataBuffer15;
        private byte[] ChipDataBuffer16;

        #endregion
    }
}
