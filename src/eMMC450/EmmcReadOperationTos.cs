using System;
using System.Linq;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using ViperExceptions;

namespace Emmc450
{
    /// <summary>
    /// The EmmcReadOperationTos class represents emmc readd opertion specific to Toshiba device.
    ///</summary>
    [Serializable]
    public class EmmcReadOperationTos : IProduceDataV3
    {
        #region prop
        /// <summary>
        /// Read operation for the User area. Before its first range it runs a check readout once,
        /// so that later checksum results are reliable.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private readonly ISdApi _api;
        private readonly EmmcParameters _parms;
        private IMemoryRegion _currentRegion;
        private bool _enabled = true;
        #endregion

        public long SliceSize { get { return _parms.PageSize; } }

        #region constructor
        /// <summary>
        /// Set by the constructor, so the check readout runs once per instance: once per Init,
        /// because Init creates a new instance each time.
        /// </summary>
        bool _doOnce = true;
        /// <summary>
        /// DriverOperation class constructor.
        /// </summary>
        /// <param name="api">Instance to SD Card physical layer specification.</param>
        /// <param name="parameters">Instance to card parameters.</param>
        public EmmcReadOperationTos(ISdApi api, EmmcParameters parameters)
        {
            _api = api;
            _parms = parameters;

            _doOnce = true;

        }
        #endregion

        #region methods
        /// <summary>
        /// This method handle read operation.
        /// </summary>
        /// <param name="dataSlice">IMultiSlice instance.</param>
        public void Read(IMultiSlice dataSlice)
        {
            // BeginRange must have run first; it sets _currentRegion.
            _api.ReadData(dataSlice.NumberOfSlices, _currentRegion.SliceSizeBytes, dataSlice.Data, BusyTimeout: _parms.BusyTimeoutMs);
        }
        /// <summary>
        /// Calculate start address from the start slice index.
        /// </summary>
        /// <param name="region">IMemoryRegion instance.</param>
        /// <param name="startSliceIndex">Start slice index</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {

            //execute dummy crc after power up
            if (_doOnce)
            {
                _doOnce = false;
                // Must come before the range's own read command, because the check readout sends
                // and stops its own multi-block read.
                DoDummyCrcVerify();
            }

            _currentRegion = region;
            // For byte-addressed cards the address is slice * slice size; for SdHc cards it is the
            // block index itself. For example, slice 10 with 512-byte slices gives 5120 or 10. The
            // uint cast truncates byte addresses at 4 GiB or above.
            uint startAddress = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parms.SdHc)
            {
                startAddress = (uint)startSliceIndex;
            }

            _api.SendCommand(EmmcCommand.ReadMultiBlock, startAddress);
        }
        /// <summary>
        /// Stop data transmission at the end of the range.
        /// </summary>
        /// <param name="rangeCrc">Range CRC values.</param>
        public void EndRange(int[] rangeCrc)
        {
            // Stop data transmission Cmd12 also known as stop transmission command
            _api.SendCommand(EmmcCommand.Cmd12StopTrans, SdPhy.SdResponseType.Response1b);
            // This throws when WaitForCardNotBusy returns true, so a true return is treated as a
            // timeout.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs)) throw new ViperException(ErrorCodes.FailBecauseDeviceWindowed, string.Format("DUT{0}: CMD12 - EndRange - Time out error.", _parms.DutId));
        }

        /// <summary>
        /// Validate the scripter parameters passed in.
        /// </summary>
        /// <param name="errors">container of errors(if any) </param>
        /// <returns>true or false</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            //Return true if errors were found, false otherwise
            return false;
        }

        #region placeholder
        /// <summary>
        /// Indicates if the work to be accomplished is optional.
        /// </summary>
        public bool Optional { get { return true; } }
        /// <summary>
        /// Indicates if the work to be accomplished is enabled.
        /// </summary>
        public bool Enabled { get { return _enabled; } set { _enabled = value; } }

        /// <summary>
        /// Indicates the name of the work to be accomplished.
        /// </summary>
        public string Name
        {
            get { return "Read"; }
        }
        /// <summary>
        /// Indicates If work to be accomplished must be performed when write protection has been enabled anywhere in the address space
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }
        /// <summary>
        /// Verifies that all members in instance are assigned sensible values so the driver should be able to run.
        /// </summary>
        /// <param name="errors">A collection for errors during test.</param>
        /// <returns>Returns false if everything checked out and no errors occurred.</returns>
        public virtual bool Test(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
        }
        /// <summary>
        /// Only implement if you have specifically declared internal state variables are to be saved off for the scripter/host to examine as part of a script.
        /// </summary>
        /// <param name="msg">A message string that enumerates the value to retrieve.</param>
        /// <returns>Returns a string representation of the enumerated value.</returns>
        public string Get(string msg)
        {
            return null;
        }
        /// <summary>
        /// Only implement if you have specifically declared internal state variables within the driver that are to be modified between turning on the device on the fly for a tomahawk.
        /// </summary>
        /// <param name="cmd">A command string</param>
        /// <returns>Returns a string representation of the response commands.</returns>
        public string Put(string cmd)
        {
            return null;
        }

        void GetStatus()
        {
            _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdPhy.SdResponseType.Response1);
        }

        void DoDummyCrcVerify()
        {
            // The readout address comes from the owning algo, so Parameters.BaseAlgoRef must be an
            // EmmcAlgo450Tos.
            var currentAlgoPtr = _parms.BaseAlgoRef as EmmcAlgo450Tos;
            if (currentAlgoPtr == null)
                throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, "currentAlgoPtr is not of type EmmcAlgo450Tos");

            // Runs six rounds. Each round reads 1024 pages from FirstImageMemoryAddress with the
            // DUT CRC in Clock mode.
            for (int i = 0; i < 6; i++)
            {
                GetStatus();

                // Every exit from the loop, including both failure paths, sets the CRC mode back
                // to Constant, so later operations find the internal DUT CRC mode.
                _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Clock);

                _api.SendCommand(EmmcCommand.ReadMultiBlock, currentAlgoPtr.FirstImageMemoryAddress);

                var response = _api.BeginVerifyData(1024, _parms.PageSize, _parms.PageSize, 0);
                if (response.Fail)
                {
                    _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant);
                    throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("{0}", response.ResponseString));
                }
                if (_api.EndVerifyData(_parms.BusyTimeoutMs, 0).Fail)
                {
                    _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant);
                    throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("{0}", response.ResponseString));
                }
                // The read is stopped explicitly, because the multi-block read is open-ended.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.Response1b, false);
                _api.GetCrcResultRegisterValue();

                _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant); //change back for internal DUTCRC
            }
        }

        #endregion
        #endregion
    }
}
