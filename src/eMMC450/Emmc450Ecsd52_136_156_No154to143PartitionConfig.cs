/*
 * Partitions an eMMC enhanced user data area through its EXT_CSD register. It checks the job
 * settings, writes them with CMD6 switch commands, confirms each write with a CMD13 status read,
 * and compares the result with the EXT_CSD bytes. Run branches on the job type. Program sets the
 * erase group definition, writes start address, size and attribute, rereads EXT_CSD to check them,
 * sets the completion bit, power cycles through the injected operations and checks again. Verify
 * only compares; a QC Load copies the device's current values into the configurable properties.
 * Those properties are shared state read by Validate, Run and the private helpers.
 */
using eMMC;
using SdPhy;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using AlgoFoundation;
using AlbeRo.Logger;
using ViperExceptions;
using AlbeRo.Viper.DriverInterface.Driver;

namespace Emmc450
{
    /// <summary>
    /// Device access goes only through the injected API and the shared EXT_CSD buffers. The three
    /// injected IRun objects are always run in the order power-down, power-up, init.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156_No154to143PartitionConfig : IRun, IOperation
    {
        /// <summary>
        /// Job value for bit 0 of eCSD[156]. It is cast to a byte and compared with, or written to,
        /// that byte directly, so the numeric values 0 and 1 carry meaning.
        /// </summary>
        public enum SfValueEnhUser
        {
            [Description("0x0: Default ")]
            Default = 0,

            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 1
        }
        /// <summary>
        /// Job value for bit 0 of eCSD[155], compared as a byte with the masked device bit, so
        /// Default must stay 0 and NotifyDevice0x1 must stay 1.
        /// </summary>
        public enum SfValuePartCompleted
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0,

            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 1
        }

        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        private ISdApi _api;
        private EmmcParameters _parms;
        /// <summary>
        /// EcsdData is the image the checks compare against, while EcsdTempData receives the reread
        /// made during programming.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// These three are run in sequence to cycle and reinitialise the device, both after
        /// programming and when the device already matches the job.
        /// </summary>
        private IRun _powerDown;
        private IRun _powerUp;
        private IRun _initCard;


        /// <summary>
        /// All three low bits of eCSD[160] must be set; otherwise Program throws before sending
        /// anything to the device.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x07;
        /// <summary>
        /// Used only by the already-configured check, so any of the five low attribute bits of
        /// eCSD[156] affects that comparison, not just the user area bit.
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0x1F;
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;

        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;



        public bool Optional => true;

        /// <summary>
        /// Set by a QC load and by Put. Validate only adds an informational entry when a size is
        /// configured but this is false.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[142], eCSD[155] and eCSD[156] - Partition Setup - Enable", ConfigurationAccess.Any, 
            "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        public string Name { get { return "eCSD[53:52], eCSD[136] to eCSD[142], eCSD[155] and eCSD[156] - Partition Setup "; } }
        public bool ModifiesDevice => true;
        public bool RunSerial => true;

        #region Configurable EXT_CSD 136 -156 Parameters

        /// <summary>
        /// Filled once in the constructor from the parameters.
        /// </summary>
        [Configurable("Device Info:", ConfigurationAccess.ReadOnly, 
            "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }


        /// <summary>
        /// Written one byte per CMD6 into eCSD[136..139]. Validate requires it to be a multiple of
        /// 1024 × erase unit size × write-protect group size and not past the user page count.
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", ConfigurationAccess.Default, 
            "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ","Enhanced User Data Area setup -",
            ConfigurationPresentation.Hexadecimal)]
        public uint EnhUserDataStartAddress { get; set; }
        /// <summary>
        /// Raw size value for eCSD[142:140]. Only its low three bytes are written, and Validate
        /// multiplies it by 1024 × erase unit size × write-protect group size to get pages.
        /// </summary>
        public uint EnhUserDataAreaSize { get; set; }

        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", ConfigurationAccess.Default,
            "eCSD[156] - Bit 0: Set enhanced attribute for User Area", "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }


        /// <summary>
        /// Not assigned in the constructor, so it starts at Default (0). A QC load copies it from
        /// the device, and Validate requires NotifyDevice0x1 whenever a size is set.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all "
                           + "partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)", ConfigurationAccess.Default,
                           "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; } 

        #endregion

        /// <summary>
        /// Stores the collaborators and resets the enhanced area fields. _parms must be non-null
        /// because the device info text reads it immediately.
        /// </summary>
        public Emmc450Ecsd52_136_156_No154to143PartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            EnhUserDataStartAddress = 0;
            EnhUserDataAreaSize = 0;
            EnhUSerAttr = SfValueEnhUser.Default;

            // eCSD[221] and eCSD[224] values come from the parameters here, not from a device
            // read.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
        }

        public void Run()
        {
            // Set up the final partition configuration prior to the final partition configuration
            // CMD6 and CMD13 State Signal commands shall be used to set the partition configuration

            switch (_parms.JobType)
            {
                // Nothing is sent to the device for this job type.
                case EcsdJobOperation.Ignore:
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;

                case EcsdJobOperation.Program:
                    // For example, a masked value of 0x07 passes, while 0x03 throws
                    // UnsupportedFeature.
                    if( (_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask) != ECsd160PartitionSupportMask)
                    {
                        string msg = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", ECsd160PartitionSupportMask, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));
                        throw new ViperException(ErrorCodes.UnsupportedFeature, msg);
                    }

                    // Skip process if already matching
                    if (IsChipAlreadyConfigured())
                    {
                        // No partition writes are made when the device already matches. The same
                        // power-cycle sequence as the programming path still runs before leaving.
                        System.Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();
                        break;
                    }

                    // Get Operation partition configuration cannot be modified after the partition setting is completed
                    // (eCSD[155] - Partition Settings Completed notification =1)
                    if ((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == ECsd155PartitionSettingCompletedMask)
                    {
                        // A set completion bit locks the partition fields. Because the device did
                        // not match the job above, programming cannot proceed and the job stops
                        // here.
                        string msg = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ", 0, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));
                        throw new ViperException(ErrorCodes.EmmcCardSettingCanNotBeDone, msg);
                    }

                    // Configure High erase group def
                    SetHighErasegroupDef();

                    // Configure Partition setup
                    SetupPartition();
                    // The reread goes into EcsdTempData and is checked before SetPartCompleted, so
                    // a wrong byte throws while the setup is not yet finalised. The completion bit
                    // is not expected yet, so eCSD[175] is checked instead.
                    ReadExtCsd();
                    VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                    // Configure complete partition setup
                    SetPartCompleted();


                    // Cycle power
                    System.Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                    // The power cycle follows the completion bit. The final check compares
                    // EcsdData and includes the completion bit.
                    _powerDown.Run();
                    _powerUp.Run();
                    _initCard.Run();

                    // Verify
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;

                case EcsdJobOperation.Verify:
                    // Only compares EcsdData with the job properties, completion bit included, and
                    // throws on the first mismatch.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;

                case EcsdJobOperation.Load:
                    // Only the QC load type reads the device; other load types leave the
                    // properties unchanged.
                    if(_parms.LoadType == LoadOperationFlag.QC)
                    {
                        bool changed = false;

                        // Bit 0 of eCSD[155] becomes the job setting: 0 gives Default, 1 gives
                        // NotifyDevice0x1.
                        PartSettingCompleted = (SfValuePartCompleted)(((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0) ? 0 : 1);

                        // changed is false, so StoreEnhUserParameter is always evaluated and
                        // overwrites start, size and attribute from the device. The operation is
                        // enabled if the device has an area, the attribute, or a completed setup.
                        if (changed || StoreEnhUserParameter() || PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1)
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED ", _parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED ", _parms.DutId);
                            Enabled = false;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds one DriverValidationError per broken rule and returns true if any blocking rule
        /// fails. When the area fits, it also stores the remaining user pages in _parms.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool error = false;
            // Area size in pages. For example, size 2 with erase unit size 1 and write-protect
            // group size 8 gives 2 × 1024 × 1 × 8 = 16384.
            long totalEnhanceAreaSize = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;


            // A zero product, from a zero size or a zero device factor, switches to the checks
            // that start address and attribute are also at their defaults.
            if (totalEnhanceAreaSize != 0)
            {
                // 1. Validate Enhanced User Partition Size
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    // The size limit compares the raw value, not the page product, against
                    // EnhUserDataAreaMaxSize.
                    errors.Add(new DriverValidationError(140,
                            string.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ", EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                    error = true;
                }

                // EnhUserStardAddres MUST be multiple of High capacity Memory
                if (EnhUserDataStartAddress % (1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize) != 0)
                {
                    // With the example factors the alignment unit is 1024 × 1 × 8 = 8192, so a
                    // start of 16384 passes and 12288 is rejected.
                    errors.Add(new DriverValidationError(140,
                        string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ",1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)));
                    error = true;
                }

                // Check that Enhanced Area is not out of bounds
                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    // Start and area end are both compared with NumUserPages, treating the start
                    // in the same page units as the size.
                    errors.Add(new DriverValidationError(140,
                        string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}", EnhUserDataStartAddress, _parms.NumUserPages)));
                    error = true;
                }

                if (EnhUserDataStartAddress + totalEnhanceAreaSize > _parms.NumUserPages)
                {
                    // For example, a start of 8192 plus 16384 pages needs at least 24576 user
                    // pages.
                    errors.Add(new DriverValidationError(140,
                        string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ", 
                        EnhUserDataStartAddress, EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize, _parms.NumUserPages)));
                    error = true;
                }

                // If Enhanced Area has size it must also have Enhanced User Enable bit set.
                if (EnhUSerAttr == SfValueEnhUser.Default)
                {
                    // A nonzero area without the enhanced attribute is rejected.
                    errors.Add(new DriverValidationError(159,
                               "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                    error = true;
                }
            }
            else
            {
                if (EnhUserDataStartAddress != 0)
                {
                    // With no area, both start address and attribute must stay at their defaults.
                    errors.Add(new DriverValidationError(139,
                               "eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size"));
                    error = true;
                }
                if (EnhUSerAttr != SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(156,
                               "eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. "));
                    error = true;
                }
            }
            // Validate total size
            long allSize = totalEnhanceAreaSize;

            // Only the enhanced area counts toward this total. When it fits, the rest is stored as
            // usable; for example, 1,000,000 user pages minus 16384 leaves 983,616.
            if (allSize > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513,
                        string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}", allSize, _parms.NumUserPages)));
                error = true;
            }
            else
            {
                _parms.UsableUserPartitionSize = _parms.NumUserPages - allSize;
            }

            // These two checks key on the raw size, so they are skipped whenever the size is zero.
            if (EnhUserDataAreaSize != 0)
            {
                if (!Enabled)
                {
                    // Informational entry only; error is not set for it.
                    errors.Add(new DriverValidationError(52,
                        "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }
                // A configured area also requires the completion notification to be selected.
                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    errors.Add(new DriverValidationError(155,
                               "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    error = true;
                }
            }
            // True means at least one blocking error was found.
            return error;
        }

        /// <summary>
        /// Test, GetData, PutData and Get do no work and return false or null.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors) { return false; }
        public byte[] GetData(byte[] dat) { return null; }
        public byte[] PutData(byte[] dat) { return null; }
        public string Get(string msg) { return null; }

        /// <summary>
        /// Only the two exact strings enable the operation and return "ok". Any other text,
        /// including null, returns "unknown command" with Enabled unchanged.
        /// </summary>
        public string Put(string cmd)
        {
            string response = "unknown command";

            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true; // run operation
                response = "ok";
            }

            return response;
        }

        #region PRIVATE_METHODS
        // Configure High erase group def
        private void SetHighErasegroupDef()
        {
            // Program
            uint Cmd6Para = 0x01AF0100; // Set to 1
            // CMD6 argument in the eMMC SWITCH layout: access 0x01 (set bits), index 0xAF = 175
            // (ERASE_GROUP_DEF), value 0x01.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, Cmd6Para, SdResponseType.R1b);

            // A true result from WaitForCardNotBusy is handled as a timeout and aborts the job.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.InvalidResponse,
                    string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            // Verify
            SdResponse resp13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            // Bit 7 of the lowest status byte is the eMMC SWITCH_ERROR flag. The full status is
            // logged from byte 3 down to byte 0 before throwing.
            if ((resp13.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp13.ResponseData[3],
                                              resp13.ResponseData[2], resp13.ResponseData[1], resp13.ResponseData[0]);

                throw new ViperException(ErrorCodes.UnsupportedFeature,
                       string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        // Check if device already got the required configuration
        private bool IsChipAlreadyConfigured()
        {
            // Little-endian assembly of eCSD[139:136]; for example, bytes 00 20 00 00 give 0x2000.
            long enhUserStartAddr = _emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8) + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24);
            long enhUserSize = _emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16);

            // The job carries no general purpose extended attributes, so device bytes 52 and 53
            // must both be zero to match.
            byte extCsdGenPurposeExtAttrGpp1 = 0;
            byte extCsdGenPurposeExtAttrGpp2 = 0;
            // Masked with 0x1F, so any general purpose enhance bit on the device prevents a match.
            // For example, 0x03 against Enhanced (1) returns false.
            byte extCsdEnhanUserAttribut = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionAttributeMask);
            byte jobEnhanUserAttribut = (byte) EnhUSerAttr;
            byte extCsdPartiSettingCompleted = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

            // Console output of job and device values side by side.
            System.Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", 
                _parms.DutId, extCsdGenPurposeExtAttrGpp1, extCsdGenPurposeExtAttrGpp2, jobEnhanUserAttribut);
            
            System.Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start: {1:X} - Size: {2:X}",
                _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

            System.Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", 
                _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53], extCsdEnhanUserAttribut);

            System.Console.WriteLine("DUT{0}  - From device  - User Enhanced - Start: {1:X} - Size: {2:X} - Complete:{3}",
                _parms.DutId, enhUserStartAddr, enhUserSize, extCsdPartiSettingCompleted);

            // Returns false at the first mismatch. It returns true only when the extended
            // attributes, start, size, attribute and completion bit all agree.
            if (_emmcEcsd.EcsdData[52] != extCsdGenPurposeExtAttrGpp1 || _emmcEcsd.EcsdData[53] != extCsdGenPurposeExtAttrGpp2)
            {
                return false;
            }

            if (EnhUserDataStartAddress != enhUserStartAddr ||
                EnhUserDataAreaSize != enhUserSize ||
                jobEnhanUserAttribut != extCsdEnhanUserAttribut)
            {
                return false;
            }

            // A device with matching area settings but no completion bit returns false here, so
            // Run then programs it.
            if ((byte)PartSettingCompleted != extCsdPartiSettingCompleted)
            {
                return false;
            }

            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;
        }

        // Read EXT_CSD register on the device
        private void ReadExtCsd()
        {
            // CMD8 is followed by ReadDataEcsd into EcsdTempData; a Fail result throws, and
            // EcsdData is not modified.
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);

            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.InvalidResponse,
                    string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Each byte goes out in its own CMD6, followed by a busy wait and a CMD13 switch-error
        /// check. The first failure throws, leaving the bytes already sent in place.
        /// </summary>
        private void SetupPartition()
        {
            uint[] CmdArg = new uint[4];

            #region eCSD[136:139] Setup Enhanced User Data Area Start Address Settings

            // With a zero size, neither start address nor size is written.
            if (EnhUserDataAreaSize != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

                // Write Byte (access 0x03) to indexes 136..139, one address byte in bits 15:8
                // each. For example, start 0x00012345 gives 0x03884500, 0x03892300, 0x038A0100 and
                // 0x038B0000.
                CmdArg[0] = (0x03880000 + ((EnhUserDataStartAddress & 0xFF) << 8));
                CmdArg[1] = (0x03890000 + ((((EnhUserDataStartAddress >> 8) & 0xFF)) << 8));
                CmdArg[2] = (0x038A0000 + ((((EnhUserDataStartAddress >> 16) & 0xFF)) << 8));
                CmdArg[3] = (0x038B0000 + ((((EnhUserDataStartAddress >> 24) & 0xFF)) << 8));
                for (uint i = 0; i <= 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CmdArg[i], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.InvalidResponse,
                            string.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }

                    // Check CMD13 signal for switch error
                    SdResponse resp13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    if ((resp13.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp13.ResponseData[3],
                                                                  resp13.ResponseData[2], resp13.ResponseData[1], resp13.ResponseData[0]);
                        throw new ViperException(ErrorCodes.UnsupportedFeature,
                               string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, i));
                    }
                }




                // Cmd 140, 141, 142, 143 shall be treated as one time programmable - write once, read many times

                // Set Enhanced User Data Area Size
                CmdArg[0] = 0x038C0000 + ((EnhUserDataAreaSize & 0xFF) << 8);
                // Only indexes 140..142 are written, so the top byte of the size is not sent. For
                // example, size 2 gives 0x038C0200, 0x038D0000 and 0x038E0000.
                CmdArg[1] = 0x038D0000 + ((((EnhUserDataAreaSize >> 8) & 0xFF)) << 8);
                CmdArg[2] = 0x038E0000 + ((((EnhUserDataAreaSize >> 16) & 0xFF)) << 8);

                // The loop stops at index 2, so CmdArg[3] keeps the last start-address argument
                // and is not sent again.
                for (uint i = 0; i <= 2; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CmdArg[i], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.InvalidResponse,
                            string.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }

                    // Check CMD13 signal for switch error
                    SdResponse resp13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                    if ((resp13.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp13.ResponseData[3],
                                                                  resp13.ResponseData[2], resp13.ResponseData[1], resp13.ResponseData[0]);
                        string msg = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", 
                            _parms.DutId, EnhUserDataAreaSize, i);
                        throw new ViperException(ErrorCodes.UnsupportedFeature,msg);
                    }
                }
            }
            #endregion


            #region eCSD[156] Configure eMMC with enhanced attribute settings

            // Enhanced writes 0x01 to eCSD[156] with Write Byte, giving 0x039C0100. Default sends
            // nothing, leaving the device byte as it is.
            byte extCsdEnhanUserValue = (byte) EnhUSerAttr;
            if (extCsdEnhanUserValue != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, extCsdEnhanUserValue);
                CmdArg[0] = 0x039C0000 + extCsdEnhanUserValue * 256u;
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CmdArg[0], SdResponseType.R1b);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.InvalidResponse,
                        string.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }

                // Check CMD13 signal for switch error
                SdResponse resp13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
                if ((resp13.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, resp13.ResponseData[3],
                                                              resp13.ResponseData[2], resp13.ResponseData[1], resp13.ResponseData[0]);

                    throw new ViperException(ErrorCodes.UnsupportedFeature,
                           string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }
            #endregion
        }


        //**********************************************************************************
        // Configure complete partition setup - This BIT can only be set when 
        //   1) CMD21 is issued by HOST as the last command from HOST
        //   2) CMD6 are used to make immediate Switch either 
        //   a) under X4/X8 Dual data rate or 
        //   b) Boot configuration locking 
        //**********************************************************************************
        private void SetPartCompleted()
        {
            // Index 0x9B = 155, in mode 01, value 0x01.
            uint CmdArg = 0x019B0100; // Partition Setting Completed;
            // Set bits (access 0x01) on index 155 with value 0x01. Run calls this only after the
            // reread check, because it makes the partition fields final.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, CmdArg, SdResponseType.R1b);

            // As elsewhere, a true busy-wait result is treated as a timeout.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.InvalidResponse,
                    string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            // Check CMD13 signal for switch error
            SdResponse resp13 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);
            // Unlike the other helpers, the status bytes are not logged before throwing.
            if ((resp13.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.UnsupportedFeature,
                       string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }
        }

        // Verify setup using eCSD
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            // Values are rebuilt from the buffer passed in, so the same check serves both the
            // reread copy and EcsdData.
            int enhUserStartAddr = ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);
            int enhUserSize = ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16);

            // General purpose partition sizes are only logged, never compared.
            long dbgGPP1SizeMult = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);
            long dbgGPP2SizeMult = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);
            long dbgGPP3SizeMult = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);
            long dbgGPP4SizeMult = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);

            // Only bit 0 of eCSD[156] is compared here, unlike the 0x1F mask in the
            // already-configured check.
            byte extCsdEnhanUserAttribut = (byte) (ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            byte extCsdPartiSettingCompleted = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);
            byte extCsdEraseGroupDef = ecsdData[175];

            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}",
                _parms.DutId, enhUserStartAddr, enhUserSize, extCsdEnhanUserAttribut, extCsdPartiSettingCompleted);
            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}",
                _parms.DutId, dbgGPP1SizeMult, dbgGPP2SizeMult, dbgGPP3SizeMult, dbgGPP4SizeMult);
            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ",
                _parms.DutId,
                ecsdData[52], ecsdData[53], ecsdData[156]);

            // Start is checked first, then size, then attribute; the first mismatch throws.
            if (EnhUserDataStartAddress != enhUserStartAddr)
            {
                throw new ViperException(ErrorCodes.DeviceInvalidMultBlockRead, string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}",
                                          EnhUserDataStartAddress, enhUserStartAddr));
            }

            if (EnhUserDataAreaSize != enhUserSize)
            {
                throw new ViperException(ErrorCodes.DeviceInvalidMultBlockRead, string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}",
                                          EnhUserDataAreaSize, enhUserSize));
            }

            if ((byte) EnhUSerAttr != extCsdEnhanUserAttribut)
            {
                throw new ViperException(ErrorCodes.DeviceInvalidMultBlockRead, string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}",
                                          (byte) EnhUSerAttr, extCsdEnhanUserAttribut));
            }

            // With checkCompletionBit false, as for the pre-commit reread, eCSD[175] must equal 1,
            // showing the erase group definition write took effect. Otherwise the completion bit
            // must match the job.
            if (checkCompletionBit)
            {
                if ((byte)PartSettingCompleted != extCsdPartiSettingCompleted)
                {
                    throw new ViperException(ErrorCodes.DeviceInvalidMultBlockRead, string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}",
                                              (byte)PartSettingCompleted, extCsdPartiSettingCompleted));
                }
            }
            else if(1 != extCsdEraseGroupDef)
            {
                throw new ViperException(ErrorCodes.DeviceInvalidMultBlockRead, string.Format("eCSD[175] - Bit0:  Erase Group Def Expected: 0x01 - from eMMC {0}", extCsdEraseGroupDef));
            }
        }


        /// <summary>
        /// Copies eCSD[139:136], eCSD[142:140] and bit 0 of eCSD[156] from EcsdData into the job
        /// properties, overwriting configured values. It returns whether the device holds an
        /// enhanced area or the attribute.
        /// </summary>
        private bool StoreEnhUserParameter()
        {
            byte extCsdEnhValue = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // For example, bytes 00 40 00 00 give a start of 0x4000, and size bytes 02 00 00 give
            // 2.
            EnhUserDataStartAddress = (uint)_emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress = EnhUserDataStartAddress + ((uint)_emmcEcsd.EcsdData[137] << 8);
            EnhUserDataStartAddress = EnhUserDataStartAddress + ((uint)_emmcEcsd.EcsdData[138] << 16);
            EnhUserDataStartAddress = EnhUserDataStartAddress + ((uint)_emmcEcsd.EcsdData[139] << 24);

            EnhUserDataAreaSize = (uint)_emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize = EnhUserDataAreaSize + ((uint)_emmcEcsd.EcsdData[141] << 8);
            EnhUserDataAreaSize = EnhUserDataAreaSize + ((uint)_emmcEcsd.EcsdData[142] << 16);

            // Any nonzero masked bit maps to Enhanced, so the property only ever holds 0 or 1.
            EnhUSerAttr = (SfValueEnhUser) ((extCsdEnhValue == 0) ? 0x00 : 0x01);

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, extCsdEnhValue, EnhUSerAttr);

            // Determine if op should be performed
            // Don't need to check eCSD[156] - which is mandated to execute the operation, but we need to know them for the update
            // Note: It wont update eCSD156 ONLY unless there is a mandatory setting in 136 - 138, in that case it might be a clearing so we need it
            if (EnhUserDataAreaSize != 0
            || EnhUSerAttr == SfValueEnhUser.Enhanced)
            {
                // True for a nonzero size or the enhanced attribute, which makes a QC load enable
                // the operation.
                return true;
            }
            return false;
        }
        #endregion PRIVATE_METHODS

    }
}
