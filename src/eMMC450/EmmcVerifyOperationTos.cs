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
    /// The EmmcVerifyOperationTos class represents emmc verify operation specific to Toshiba device.
    ///</summary>
    [Serializable]
    public class EmmcVerifyOperationTos : IConsumeDataV3
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Instance to driver algo parameters.
        /// </summary>
        EmmcParameters _parms = null;
        /// <summary>
        /// WInstance to SD Card physical layer specification.
        /// </summary>
        readonly ISdApi _api = null;
        /// <summary>
        /// Flag enable/disable write operation.
        /// </summary>
        bool _enabled = true;
        #region constructor
        /// <summary>
        /// Set by the constructor, so the dummy CRC readout runs only before the first range of
        /// this instance.
        /// </summary>
        bool _doOnce = true;
        /// <summary>
        /// DriverOperation class constructor.
        /// </summary>
        /// <param name="api">Instance to SD Card physical layer specification.</param>
        /// <param name="parameters">Instance to card parameters.</param>
        public EmmcVerifyOperationTos(ISdApi api, EmmcParameters parameters)
        {
            _parms = parameters;
            _api = api;
            _enabled = true;
            _doOnce = true;
        }
        #endregion
        #region method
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
            get { return "Verify"; }
        }
        /// <summary>
        /// Indicates If work to be accomplished must be performed when write protection has been enabled anywhere in the address space
        /// </summary>
        public bool ModifiesDevice
        {
            get { return false; }
        }

        public long SliceSize { get { return _parms.PageSize; } }
        /// <summary>
        /// Call verify begin block with address to beging block verify.
        /// </summary>
        /// <param name="slice">IMultiSlice instance.</param>
        public void BeginWrite(IMultiSlice slice)
        {
            // The device data is compared against the slice in hardware. A failure reports the
            // page offset of the slice.
            var response = _api.BeginVerifyData(slice.NumberOfSlices, _parms.PageSize, SliceSize, slice.SliceOffset);
            if (response.Fail)
            {
                // The EX3 pin is pulsed low then high on each failure, so a failure can be seen on
                // the pin.
                _api.SetDebugPin("EX3", false);  //for mach debug 
                _api.SetDebugPin("EX3", true);  //for mach debug 
                throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }
        /// <summary>
        /// Call end verify.
        /// </summary>
        /// <param name="slice">IMultiSlice instance.</param>
        public void EndWrite(IMultiSlice slice)
        {
            var response = _api.EndVerifyData(_parms.BusyTimeoutMs, 0);
            if (response.Fail)
            {
                _api.SetDebugPin("EX3", false);  //for mach debug 
                _api.SetDebugPin("EX3", true);  //for mach debug 

                throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("Page: {0} - {1}", slice.SliceOffset, response.ResponseString));
            }
        }
        /// <summary>
        /// Calvulate the start address from the start block index.
        /// </summary>
        /// <param name="region">IMemoryRegion instance.</param>
        /// <param name="startSliceIndex">Start block index</param>
        public void BeginRange(IMemoryRegion region, long startSliceIndex)
        {
            // Run the dummy crc once before the first range.
            if (_doOnce)
            {
                _doOnce = false;
                // Starts the DUT CRC from the first image block, so that the verify results that
                // follow are deterministic. It also sends its own read and stop commands, so it
                // must run before this range's read command.
                DoDummyCrcVerify(); 
            }
            // Same addressing as in the read operation: bytes for standard capacity, the block
            // index for SdHc. The uint cast limits byte addresses to below 4 GiB.
            uint nextAddress = (uint)(startSliceIndex * region.SliceSizeBytes);
            if (_parms.SdHc)
            {
                nextAddress = (uint)startSliceIndex;
            }
            // In simulation no commands are sent here or in EndRange, but the dummy readout above
            // still runs against the API.
            if (!_parms.Simulate) _api.SendCommand(EmmcCommand.ReadMultiBlock, nextAddress);
        }
        /// <summary>
        /// Stop data transmission at the end of the range.
        /// </summary>
        /// <param name="rangeCrc">Range CRC values.</param>
        public void EndRange(int[] rangeCrc)
        {
            // Stop data transmission Cmd12 also known as stop transmission command
            if (!_parms.Simulate) _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.Response1b);
        }
        /// <summary>
        /// Verifies that all members in instance are assigned sensible values so the driver should be able to run.
        /// </summary>
        /// <param name="errors">A collection for errors during test.</param>
        /// <returns>Returns false if everything checked out and no errors occurred.</returns>
        public bool Validate(System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            return false;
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

        /// <summary>
        /// This method to trigger the dut to start the crc verification from the very first block, this will make the subsequently verification to be more deterministic.
        /// </summary>
        void DoDummyCrcVerify()
        {
            // The readout address comes from the owning algo, so Parameters.BaseAlgoRef must be an
            // EmmcAlgo450Tos.
            var currentAlgoPtr = _parms.BaseAlgoRef as EmmcAlgo450Tos;
            if (currentAlgoPtr == null)
                throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, "currentAlgoPtr is not of type EmmcAlgo450Tos");

            // Six rounds of a 1024-page read from FirstImageMemoryAddress, each with the CRC in
            // Clock mode.
            for (int i = 0; i < 6; i++)
            {
                GetStatus();

                _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Clock);

                _api.SendCommand(EmmcCommand.ReadMultiBlock, currentAlgoPtr.FirstImageMemoryAddress);

                var response = _api.BeginVerifyData(1024, _parms.PageSize, _parms.PageSize, 0);
                if (response.Fail)
                {
                    // The CRC mode is restored to Constant before each throw, so a failed readout
                    // does not leave the DUT CRC in Clock mode.
                    _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant);
                    throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("{0}", response.ResponseString));
                }
                if (_api.EndVerifyData(_parms.BusyTimeoutMs, 0).Fail)
                {
                    _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant);
                    throw new ViperException(ErrorCodes.FailVerificationCrcMistmatch, string.Format("{0}", response.ResponseString));
                }
                // Stops the open-ended read before the next round or the real range starts.
                _api.SendCommand(EmmcCommand.Cmd12StopTrans, _parms.Rca, SdPhy.SdResponseType.Response1b, false);
                _api.GetCrcResultRegisterValue();

                _api.SetCrcLoadValue(0, SdPhy.DutCrcMode.Constant); //change back for internal DUTCRC
            }
        }
        #endregion
    }
}
