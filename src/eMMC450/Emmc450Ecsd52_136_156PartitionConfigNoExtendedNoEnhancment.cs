/*
 * Partitions an eMMC device under test and checks the result: an enhanced user data area, four
 * general purpose partition sizes, their enhanced bits in eCSD[156], their extended nibbles in
 * eCSD[52:53], and the completion flag in eCSD[155]. Run branches on _parms.JobType. The Partition
 * job sends CMD6 byte writes and reads eCSD back with CMD8, then sets the completion bit,
 * power-cycles and verifies again. Restore only verifies, and StoreHardware loads the device's
 * current values into the configurable properties. Validate turns the configured size multipliers
 * into page counts, checks them against _parms limits and writes the derived sizes back into
 * _parms.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using ViperExceptions;
using eMMC;
using SdPhy;

namespace Emmc450
{
    /// <summary>
    /// Partition Setup
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoExtendedNoEnhancment : IRun, IOperation
    {
        #region Definitions
        /// <summary>
        /// Static, so every instance of this operation logs through the same class logger.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// eCSD[160] PARTITIONING_SUPPORT
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x07;
        /// <summary>
        /// eCSD[156] PARTITIONS_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0x1F;
        /// <summary>
        /// eCSD[155] PARTITION_SETTING_COMPLETED
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;

        /// <summary>
        /// eCSD[156] PARTITION_ATTRIBUTE [0] USER_DATA_AREA_ENHANCED_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
        /// <summary>
        /// eCSD[156] PARTITION_ATTRIBUTE [1] GENERAL_PURPOSE_PARTITION_1_ENHANCED_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        /// <summary>
        /// eCSD[156] PARTITION_ATTRIBUTE [2] GENERAL_PURPOSE_PARTITION_2_ENHANCED_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        /// <summary>
        /// eCSD[156] PARTITION_ATTRIBUTE [3] GENERAL_PURPOSE_PARTITION_3_ENHANCED_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        /// <summary>
        /// eCSD[156] PARTITION_ATTRIBUTE [4] GENERAL_PURPOSE_PARTITION_4_ENHANCED_ATTRIBUTE
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;

        /// <summary>
        /// eCSD[52] GENERAL_PURPOSE_PARTITION_1_EXTENDED_ATTRIBUTE
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
        /// <summary>
        /// eCSD[52] GENERAL_PURPOSE_PARTITION_2_EXTENDED_ATTRIBUTE
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;
        /// <summary>
        /// eCSD[53] GENERAL_PURPOSE_PARTITION_3_EXTENDED_ATTRIBUTE
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
        /// <summary>
        /// eCSD[53] GENERAL_PURPOSE_PARTITION_4_EXTENDED_ATTRIBUTE
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;

        /// <summary>
        /// Multi-enum variable for Enhanced Gpp assignment
        /// </summary>
        public enum SfValueEnhGpp1
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            /// <summary>
            /// Enhanced takes the eCSD[156] mask as its value, so (byte)EnhGpp1Attr is already the
            /// bit to write or compare. SetupPartition adds these values into one byte, and
            /// VerifyPartitionSettings compares them with the masked register without shifting.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp1Mask
        }
        /// <summary>
        /// Follows the SfValueEnhGpp1 pattern for bit 2, so Enhanced is 0x04.
        /// </summary>
        public enum SfValueEnhGpp2
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp2Mask
        }
        /// <summary>
        /// Follows the same pattern for bit 3, so Enhanced is 0x08.
        /// </summary>
        public enum SfValueEnhGpp3
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp3Mask,
        }
        /// <summary>
        /// Follows the same pattern for bit 4, so Enhanced is 0x10.
        /// </summary>
        public enum SfValueEnhGpp4
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp4Mask
        }

        /// <summary>
        /// Multi-enum variable for Extended Gpp assignment
        /// </summary>
        public enum SfValueExtGpp1
        {
            /// <summary>
            /// Values are the raw codes for the low nibble of eCSD[52]. StoreGen1UserParameter
            /// accepts only these three codes from the device and throws on any other nibble.
            /// </summary>
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x1,
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x2
        }
        /// <summary>
        /// Values are the codes shifted into the upper nibble of eCSD[52]. Adding ExtGpp1Attr and
        /// ExtGpp2Attr therefore gives the whole register byte; for example SystemCode0x1 (0x1)
        /// plus NonPersistant0x2 (0x20) gives 0x21.
        /// </summary>
        public enum SfValueExtGpp2
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,
            /// <summary>
            /// The Description shows the field code 0x1, while the stored value is 0x10, the same
            /// code placed in the upper nibble.
            /// </summary>
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }
        /// <summary>
        /// Low nibble of eCSD[53]. The values are unshifted codes, as in SfValueExtGpp1.
        /// </summary>
        public enum SfValueExtGpp3
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x1,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x2
        }
        /// <summary>
        /// Upper nibble of eCSD[53]. The values are shifted by four bits so that they add directly
        /// to ExtGpp3Attr.
        /// </summary>
        public enum SfValueExtGpp4
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x0,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// Multi-enum variablefor Completed Partition Attribute assignment
        /// </summary>
        public enum SfValuePartCompleted
        {
            /// <summary>
            /// Values match bit 0 of eCSD[155], so (byte)PartSettingCompleted compares directly
            /// with the masked register.
            /// </summary>
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00,
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x01
        }

        /// <summary>
        /// Multi-enum variablefor Enhanced Partition Attribute User Data area
        /// </summary>
        public enum SfValueEnhUser
        {
            /// <summary>
            /// Enhanced equals the user-area mask 0x01 in eCSD[156], so it adds into the same byte
            /// as the partition enhanced bits.
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x0,
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 0x1
        }
        #endregion

        #region Data Members and constructor
        /// <summary>
        /// Carries every device command used here: CMD6 switch writes, CMD8 eCSD reads, CMD13
        /// status reads and busy waits.
        /// </summary>
        private ISdApi _api;
        /// <summary>
        /// Supplies the DUT id, RCA, busy timeout, job and load type, and device geometry. Validate
        /// also writes the derived partition sizes and usable size back into it.
        /// </summary>
        private EmmcParameters _parms;
        /// <summary>
        /// EcsdData is the cached eCSD image used by the support checks, by StoreHardware and by
        /// the final verification. EcsdTempData receives the fresh 512-byte read from ReadExtCsd.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// The power-down, power-up and card-init steps run in that order, and only in the
        /// Partition job, after the completion bit has been written.
        /// </summary>
        private IRun _powerDown;
        private IRun _powerUp;
        private IRun _initCard;

        /// <summary>
        /// Mark this test (and all requirements contained within) as Optional
        /// </summary>
        public bool Optional
        {
            // Always true, so this operation and its requirements are reported as optional
            // whatever the configuration.
            get { return (true); }
        }

        /// <summary>
        /// Run does not read this flag. Validate reads it only to add an FYI note, and it is set by
        /// the StoreHardware read path and by Put.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.SAETestAndEngineerDebug, "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        public string Name
        {
            // Fixed display name. It carries a trailing space.
            get { return ("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup "); }
        }

        public bool ModifiesDevice
        {
            // True because the Partition job writes eCSD bytes with CMD6 and power-cycles the
            // device.
            get { return (true); }
        }

        public bool RunSerial
        {
            // True: the operation asks to run serially.
            get { return (true); }
        }

        /// <summary>
        /// Enhanced User Data Start Address
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ", "Enhanced User Data Area setup -", ConfigurationPresentation.Hexadecimal)]
        public uint EnhUserDataStartAddress { get; set; }

        /// <summary>
        /// Enhanced User Data Area Size
        /// </summary>
        public uint EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Enhanced User Data Area Attribute
        /// </summary>
        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[156] - Bit 0: Set enhanced attribute for User Area", "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { set; get; }

        /// <summary>
        /// General Purpose Partition 1 size
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", ConfigurationAccess.SAETestAndEngineer, "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 1 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition1Size { get; set; }

        /// <summary>
        /// General Purpose Partition 1 Attribute - enhanced
        /// </summary>
        [Configurable("eCSD[156] - Bit 1: Enhanced attribute in Genral Purpose Partition 1 - ENH_1 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

        /// <summary>
        ///  General Purpose Partition 1 Attribute - extended
        /// </summary>
        [Configurable("eCSD[52] - Bit 0-3: Extended attribute for Genral Purpose Partition 1 - EXT_1 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        /// <summary>
        /// General Purpose Partition 2 siz
        /// </summary>
        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", ConfigurationAccess.SAETestAndEngineer, "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 2 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition2Size { get; set; }

        /// <summary>
        /// General Purpose Partition 2 Attribute - enhanced
        /// </summary>
        [Configurable("eCSD[156] - Bit 2: Enhanced attribute in Genral Purpose Partition 2 - ENH_2 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

        /// <summary>
        ///  General Purpose Partition 2 Attribute - extended
        /// </summary>
        [Configurable("eCSD[52] - Bit 4-7: Extended attribute for Genral Purpose Partition 2 - EXT_2 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        /// <summary>
        /// General Purpose Partition 3 size
        /// </summary>
        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", ConfigurationAccess.SAETestAndEngineer, "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 3 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition3Size { get; set; }

        /// <summary>
        /// General Purpose Partition 3 Attribute - enhanced
        /// </summary>
        [Configurable("eCSD[156] - Bit 3: Enhanced attribute in Genral Purpose Partition 3 - ENH_3 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

        /// <summary>
        ///  General Purpose Partition 3 Attribute - extended
        /// </summary>
        [Configurable("eCSD[53] - Bit 0-3: Extended attribute for Genral Purpose Partition 3 - EXT_3 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        /// <summary>
        /// General Purpose Partition 4 size
        /// </summary>
        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", ConfigurationAccess.SAETestAndEngineer, "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 4 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition4Size { get; set; }

        /// <summary>
        /// General Purpose Partition 4 Attribute - enhanced
        /// </summary>
        [Configurable("eCSD[156] - Bit 4: Enhanced attribute in Genral Purpose Partition 4 - ENH_4 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

        /// <summary>
        /// General Purpose Partition 4 Attribute - extended
        /// </summary>
        [Configurable("eCSD[53] - Bit 4-7: Extended attribute for Genral Purpose Partition 4 - EXT_4 (R/W)", ConfigurationAccess.SAETestAndEngineerRemote, "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        /// <summary>
        /// Validate requires NotifyDevice0x1 whenever any size is set, and the final verification
        /// compares it with eCSD[155]. SetPartCompleted itself writes the bit without reading this
        /// property.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partiton configuration has been completed - PARTITON_SETTING_COMPLETED (R/W)", ConfigurationAccess.SAETestAndEngineer, "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { set; get; }


        /// <summary>
        /// Constructor
        /// </summary>
        public Emmc450Ecsd52_136_156PartitionConfigNoExtendedNoEnhancment(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            // References are stored as given, with no null check here. A null collaborator first
            // fails when Run or Validate uses it.
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            // Everything starts at zero. For a fresh instance Validate therefore finds no size or
            // attribute errors, as long as NumUserPages is not negative.
            EnhUserDataStartAddress = 0;
            EnhUserDataAreaSize = 0;

            GenPurposePartition1Size = 0;
            GenPurposePartition2Size = 0;
            GenPurposePartition3Size = 0;
            GenPurposePartition4Size = 0;

            // Default is 0 in every attribute enum, so these starting values also add nothing to
            // eCSD[156], [52] or [53].
            EnhUSerAttr = SfValueEnhUser.Default;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;
            
            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;
        }
        #endregion

        #region public functions
        /// <summary>
        /// Dispatches on the job type. A JobType that matches none of the cases passes through the
        /// switch and does nothing.
        /// </summary>
        public void Run()
        {
            string msg;
            string msg1;
            switch (_parms.JobType)
            {
                //--------------------------------------------------------------
                case EcsdJobOperation.BkIgnore:
                    // Logs only; the device and the properties stay untouched.
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;

                //--------------------------------------------------------------
                case EcsdJobOperation.Partition:
                    // After masking with 0x07, eCSD[160] must equal exactly 0x01. A device
                    // reporting 0x00 gives 0x00, fails the test and ends the job with
                    // HardwareError before any command is sent.
                    if ((byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask) != 0x01)
                    {
                        msg = $"eCSD[160] Partiton features are not supported - Expected: 0x{0x01:X} - from device: 0x{(byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask):X} ";
                        throw new ViperException(ErrorCodes.HardwareError, msg);
                    }
                    //check for Gpp mode already enabled
                    if (IsChipAlreadyConfigured()) return;

                    // This test runs only after IsChipAlreadyConfigured. A device whose completed
                    // setup matches the job returns quietly above, while a completed device with
                    // different values reaches here and throws FailureDeviceState.
                    if ((byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0x01)
                    {
                        msg1 = $"eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0x00:X} - from device: 0x{(byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask):X} ";
                        throw new ViperException(ErrorCodes.FailureDeviceState, msg1);
                    }

                    //precondition for Partition Setting
                    //CMD6 High - Density erase group definition - set bit
                    SetHighErasegroupDef();

                    // Sends every nonzero size and attribute as CMD6 writes. Any timeout or switch
                    // error throws, and the bytes already written stay written.
                    SetupPartition();

                    //Read ExtCSD 1st iteration for debug
                    ReadExtCsd();

                    //verify setting
                    VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                    //trigger partition completion
                    SetPartCompleted();

                    //cycle power
                    Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                    // The device is power-cycled and re-initialized only after the completion bit
                    // has been set.
                    _powerDown.Run();
                    _powerUp.Run();
                    _initCard.Run();

                    // This pass includes the completion bit. It reads _emmcEcsd.EcsdData rather
                    // than EcsdTempData, so it checks whatever image that buffer holds after the
                    // init step.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);

                    break;

                //--------------------------------------------------------------
                case EcsdJobOperation.Restore:
                    // Writes nothing. It compares the cached eCSD with the properties and throws
                    // CriteriaNotMet at the first field that differs.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;

                // store parameters for verification, reporting and optional intial erase operation - Read
                case EcsdJobOperation.StoreHardware:
                    // Only a Read load does anything here; any other LoadType leaves the
                    // properties and Enabled unchanged.
                    if (_parms.LoadType == LoadOperationFlag.Read)
                    {
                        bool isEnabled = false;
                        // Maps bit 0 of eCSD[155] to 0 or 1, which are exactly the two
                        // SfValuePartCompleted values.
                        PartSettingCompleted = (SfValuePartCompleted)((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0 ? 0 : 1);
                        // The bool |= operator does not short-circuit, so all five Store methods
                        // run and every property is reloaded even after one returns true. Any of
                        // the GPP loaders can throw InvalidArgument on a bad extended nibble.
                        isEnabled |= StoreEnhUserParameter();
                        isEnabled |= StoreGen1UserParameter();
                        isEnabled |= StoreGen2UserParameter();
                        isEnabled |= StoreGen3UserParameter();
                        isEnabled |= StoreGen4UserParameter();

                        // Enables the job when any area has a size, when the user enhanced bit is
                        // set, or when the completed flag is set. A device with only eCSD[155] bit
                        // 0 set and all sizes zero is still enabled.
                        if (isEnabled || PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1)
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED ",
                                _parms.DutId);
                            Enabled = true;
                        }
                        else
                        {
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED ",
                                _parms.DutId);
                            Enabled = false;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true when at least one real error was added. The FYI note at the end adds an
        /// entry without counting. As a side effect it stores the GPP page counts and the usable
        /// size in _parms.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorsFound = false;

            //EnhUserDataArea
            long enhUserDataAreaSizeInPages = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

            // The size multiplier becomes pages through 1024 × HighCapEraseUnitSize ×
            // HighCapWriteProtGroupeSize. With an erase unit of 1 and a write-protect group of 4,
            // a size of 2 gives 2 × 1024 × 1 × 4 = 8192 pages.
            if (enhUserDataAreaSizeInPages != 0)
            {
                // Compares the unscaled register value, not the page count, with the maximum from
                // _parms.
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataArea, string.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ", EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                    errorsFound = true;
                }

                // The start must be a whole multiple of one unit in pages. With a unit of 4096,
                // start 8192 passes, while 6000 fails because 6000 % 4096 = 1904.
                if (EnhUserDataStartAddress % (1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize) != 0)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataArea, string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not alligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ", 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)));
                    errorsFound = true;
                }

                // The start is compared with NumUserPages in the same units. A start equal to
                // NumUserPages passes this test, but then fails the end test below for any nonzero
                // size.
                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataArea, string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}",
                        EnhUserDataStartAddress, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // Checks where the area ends. With start 8192 and size 8192 pages on a device of
                // 12000 pages, 16384 > 12000 adds an error.
                if (EnhUserDataStartAddress + enhUserDataAreaSizeInPages > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataArea, string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ",
                        EnhUserDataStartAddress, EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // A nonzero area needs both the user enhanced attribute and the completion flag
                // selected, because Run writes the attribute and always sets the completion bit.
                if (EnhUSerAttr == SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataAreaAttribute,
                        string.Format("eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' ")));
                    errorsFound = true;
                }

                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition155Attributes,
                        string.Format("eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' ")));
                    errorsFound = true;
                }
            }
            else
            {
                // With no area, a nonzero start address or an enhanced attribute is rejected
                // rather than silently ignored.
                if (EnhUserDataStartAddress != 0)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.EnhUserDataStartAddress,
                        string.Format("eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size")));
                    errorsFound = true;
                }
                if (EnhUSerAttr != SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition156Attributes,
                        string.Format("eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. ")));
                    errorsFound = true;
                }
            }

            //General Purpose Partition 1
            long gppSize = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1); //normal mode this value is bigger - Enh attribute will reduce it by half - that is why we need to compensate this here
            // With GenPurposePartition1Size 3, erase unit 1 and write-protect group 4, the page
            // count is 3 × 1024 × 4 = 12288, or 24576 with Enhanced. The doubled figure is used in
            // every later check and in the combined total.
            if (gppSize != 0)
            {
                // Written only for a nonzero size. A zero-size partition leaves the earlier value
                // of this _parms field as it was.
                _parms.GenPurposePartSize1 = gppSize;

                if (gppSize > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition1,
                        string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        gppSize, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // A partition may carry either the enhanced bit or an extended attribute, not
                // both, so selecting both adds an error.
                if (EnhGpp1Attr != SfValueEnhGpp1.Default && ExtGpp1Attr != SfValueExtGpp1.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended53Attributes,
                        string.Format("eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    errorsFound = true;
                }
            }
            else
            {
                // With a zero size, any enhanced or extended attribute is an error, because there
                // is no partition to apply it to.
                if (EnhGpp1Attr != SfValueEnhGpp1.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition156Attributes,
                        string.Format("eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size")));
                    errorsFound = true;
                }
                if (ExtGpp1Attr != SfValueExtGpp1.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended52Attributes,
                        string.Format("eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size")));
                    errorsFound = true;
                }
            }

            long gppSize2 = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1); //normal mode this value is bigger - Enh attribute will reduce it by half - that is why we need to compensate this here
            // Partition 2 follows the same rules as partition 1, using eCSD[148:146], eCSD[156]
            // bit 2 and the upper nibble of eCSD[52].
            if (gppSize2 != 0)
            {
                _parms.GenPurposePartSize2 = gppSize2;

                if (gppSize2 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition2,
                        string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        gppSize2, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if (EnhGpp2Attr != SfValueEnhGpp2.Default && ExtGpp2Attr != SfValueExtGpp2.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended53Attributes,
                        string.Format("eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    errorsFound = true;
                }
            }
            else
            {
                if (EnhGpp2Attr != SfValueEnhGpp2.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition156Attributes,
                        string.Format("eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size")));
                    errorsFound = true;
                }
                if (ExtGpp2Attr != SfValueExtGpp2.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended52Attributes,
                        string.Format("eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size")));
                    errorsFound = true;
                }
            }

            long gppSize3 = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1); //normal mode this value is bigger - Enh attribute will reduce it by half - that is why we need to compensate this here
            // Partition 3 follows the same rules, using eCSD[151:149], eCSD[156] bit 3 and the low
            // nibble of eCSD[53].
            if (gppSize3 != 0)
            {
                _parms.GenPurposePartSize3 = gppSize3;

                if (gppSize3 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition3,
                        string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        gppSize3, _parms.NumUserPages)));
                    errorsFound = true;
                }


                if (EnhGpp3Attr != SfValueEnhGpp3.Default && ExtGpp3Attr != SfValueExtGpp3.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition4,
                        string.Format("eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    errorsFound = true;
                }
            }
            else
            {
                if (EnhGpp3Attr != SfValueEnhGpp3.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition156Attributes,
                        string.Format("eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size")));
                    errorsFound = true;
                }
                if (ExtGpp3Attr != SfValueExtGpp3.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended53Attributes,
                        string.Format("eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size")));
                    errorsFound = true;
                }
            }

            long gppSize4 = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1); //normal mode this value is bigger - Enh attribute will reduce it by half - that is why we need to compensate this here
            // Partition 4 follows the same rules, using eCSD[154:152], eCSD[156] bit 4 and the
            // upper nibble of eCSD[53].
            if (gppSize4 != 0)
            {
                _parms.GenPurposePartSize4 = gppSize4;

                if (gppSize4 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition4,
                        string.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        gppSize4, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if (EnhGpp4Attr != SfValueEnhGpp4.Default && ExtGpp4Attr != SfValueExtGpp4.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.GenPurposePartition4,
                        string.Format("eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    errorsFound = true;
                }
            }
            else
            {
                if (EnhGpp4Attr != SfValueEnhGpp4.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Partition156Attributes,
                        string.Format("eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size")));
                    errorsFound = true;
                }
                if (ExtGpp4Attr != SfValueExtGpp4.Default)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended53Attributes,
                        string.Format("eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size")));
                    errorsFound = true;
                }
            }

            //Combination
            long size = enhUserDataAreaSizeInPages + gppSize + gppSize2 + gppSize3 + gppSize4;
            // The total adds the enhanced-area pages to all four GPP page counts, with the
            // enhanced GPPs doubled. For example 8192 + 24576 + 0 + 0 + 0 = 32768 against a device
            // of 30000 pages adds an error and leaves UsableUserPartitionSize unchanged. Otherwise
            // the usable size is NumUserPages minus the total.
            if (size > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError((int)SettingIds.Partition,
                    string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}",
                    size, _parms.NumUserPages)));
                errorsFound = true;
            }
            else
            {
                //all validation done - sp far so good set size result field
                _parms.UsableUserPartitionSize = _parms.NumUserPages - size;
            }
            //END Combination

            // Run always sets the completion flag, so any partition size needs it selected (the
            // enhanced-area branch above reports it for the enhanced user area).
            if (enhUserDataAreaSizeInPages == 0 && gppSize + gppSize2 + gppSize3 + gppSize4 != 0 && PartSettingCompleted == SfValuePartCompleted.Default)
            {
                errors.Add(new DriverValidationError((int)SettingIds.Partition155Attributes,
                    string.Format("eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' ")));
                errorsFound = true;
            }

            if (!(Enabled))
            {
                // This is an informational note only. It does not set errorsFound, so a disabled job
                // with sizes set still validates.
                if (EnhUserDataAreaSize != 0 || GenPurposePartition1Size != 0 || GenPurposePartition2Size != 0 || GenPurposePartition3Size != 0 || GenPurposePartition4Size != 0)
                {
                    errors.Add(new DriverValidationError((int)SettingIds.Extended52Attributes, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }
            }

            // The FYI entry may sit in errors while this still returns false.
            return (errorsFound);
        }

        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // Adds no errors and always reports false.
            return (false);
        }

        public byte[] GetData(byte[] dat)
        {
            // Ignores the input and returns null, and so does PutData below.
            return (null);
        }

        public byte[] PutData(byte[] dat)
        {
            return (null);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns>Text result of message being processed</returns>
        public string Get(string msg)
        {
            // Answers every query with null.
            return (null);
        }

        public string Put(string cmd)
        {
            // Any command other than the two below returns this text and leaves Enabled unchanged.
            string rtn = "unknown command";

            // The C# string == comparison is exact and case-sensitive, so only these two spellings
            // enable the operation.
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                rtn = "ok";
            }

            return (rtn);
        }
        #endregion

        #region private methodes
        /// <summary>
        /// Sends a single CMD6 that sets eCSD[175], then checks busy and status in the same way as
        /// every other write in this class.
        /// </summary>
        private void SetHighErasegroupDef()
        {
            // The argument uses the standard CMD6 layout: access mode 0x01 (set bits) in bits
            // 25:24, eCSD index 0xAF = 175 in bits 23:16, and value 0x01 in bits 15:8.
            const uint cmdToSend = 0x01AF0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend, SdResponseType.R1b, false);

            // A true result from WaitForCardNotBusy is handled as a timeout and ends the job.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }


            // CMD13 returns the R1 card status. The log prints ResponseData[3] down to [0] as bits
            // 31–0, so ResponseData[0] holds bits 7–0 and mask 0x80 tests bit 7, the switch-error
            // flag.
            SdResponse r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

            const byte cmdToCheck = 0x80;
            if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Compares every job setting with the cached eCSD and returns true only when all of them
        /// match. Run then skips the setup entirely. Console output shows the job and device values
        /// side by side for diagnosis.
        /// </summary>
        private bool IsChipAlreadyConfigured()
        {
            // The register bytes are little-endian: bytes 136–139 of 00 10 00 00 give 0x1000 =
            // 4096.
            long enhUserDataStartAddress = _emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8) + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24);

            long enhUserDataAreaSize = _emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16);

            long partition1Size = _emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16);

            long partition2Size = _emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16);

            long partition3Size = _emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16);

            long partition4Size = _emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16);

            // The five masks together give 0x1F, which keeps bits 0–4 of eCSD[156] and drops any
            // higher bits before the comparison.
            byte enhPartitionAttribute = (byte)(_emmcEcsd.EcsdData[156] & (ECsd156PartitionEnhancedAttributUserMask | ECsd156PartitionEnhancedAttributGpp1Mask
                | ECsd156PartitionEnhancedAttributGpp2Mask | ECsd156PartitionEnhancedAttributGpp3Mask | ECsd156PartitionEnhancedAttributGpp4Mask));

            byte enhPartitionCompleted = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

            // Each enum value occupies its own bit, so the sum equals a bitwise OR. User Enhanced
            // (0x01) plus GPP1 Enhanced (0x02) gives 0x03, which is compared with the masked
            // device byte.
            byte enhAttributePartition = (byte)((byte)(int)EnhGpp1Attr + (byte)(int)EnhGpp2Attr + (byte)(int)EnhGpp3Attr + (byte)(int)EnhGpp4Attr + (byte)(int)EnhUSerAttr);

            // Because GPP2 values are pre-shifted, the sum rebuilds the full eCSD[52] byte. For
            // example 0x1 + 0x20 = 0x21.
            byte extAttributePartition1 = (byte)((byte)(int)ExtGpp1Attr + (byte)(int)ExtGpp2Attr);

            byte extAttributePartition2 = (byte)((byte)(int)ExtGpp3Attr +  (byte)(int)ExtGpp4Attr);

            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1} - GPP1-Size:{2} - GPP1-Size:{3} - GPP1-Size:{4}", _parms.DutId, 
                GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);

            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1} - GPP Ext Attribute2: {2} - GPP Enh Attribute: {3} ", _parms.DutId, extAttributePartition1, extAttributePartition2, enhAttributePartition);

            Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start: {1} - Size: {2} - Flag:{3}", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize, EnhUSerAttr);

            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1} - GPP1-Size:{2} - GPP1-Size:{3} - GPP1-Size:{4}", _parms.DutId,
            partition1Size, partition2Size, partition3Size, partition4Size);

            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1} - GPP Ext Attribute2: {2}", _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53]);

            Console.WriteLine("DUT{0}  - From device  - User Enhanced - Start: {1} - Size: {2} - Enh:{3} - Comp:{4}", _parms.DutId, enhUserDataStartAddress, enhUserDataAreaSize, enhPartitionAttribute, enhPartitionCompleted);

            //verify partition Gpp, Ext, Enh and completed flag
            if (GenPurposePartition1Size != partition1Size || GenPurposePartition2Size != partition2Size || GenPurposePartition2Size != partition2Size ||
                GenPurposePartition3Size != partition3Size || GenPurposePartition4Size != partition4Size)
            {
                // The checks run in order, and the first mismatch returns false so that Run goes
                // on to partition the device.
                return false;
            }
            // These compare the whole eCSD[52] and eCSD[53] bytes, unmasked, with the rebuilt
            // values.
            if (_emmcEcsd.EcsdData[52] != extAttributePartition1 || _emmcEcsd.EcsdData[53] != extAttributePartition2)
            {
                return false;
            }
            // The start address is compared with the value assembled from all four bytes, and the
            // size with the value from three bytes, both as read from the cache.
            if (EnhUserDataStartAddress != enhUserDataStartAddress || EnhUserDataAreaSize != enhUserDataAreaSize || enhAttributePartition != enhPartitionAttribute)
            {
                return false;
            }
            // Even with every size and attribute matching, a difference in the completion flag
            // returns false. Run then meets the eCSD[155] check if the device flag is already set.
            if ((byte)PartSettingCompleted != enhPartitionCompleted)
            {
                return false;
            }
            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;
        }

        /// <summary>
        /// Sends CMD8 with no response expected, then reads one 512-byte block into EcsdTempData.
        /// Any failed read result is reported as a timeout, whatever its cause.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);

            SdApiResponse r1 = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);

            if (r1.Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Writes the configured layout one eCSD byte per CMD6, in this order: start address, area
        /// size, GPP1–4 sizes, enhanced bits, then the extended nibbles. Every write waits for
        /// not-busy and checks the status switch-error bit. Zero values are skipped, so nothing is
        /// written for them.
        /// </summary>
        private void SetupPartition()
        {
            // One argument buffer is reused for every group, so each group fills it again before
            // sending.
            uint[] cmdToSend = new uint[4];
            uint j, k, l, m;
            SdResponse r1;
            string msg;

            // ---------------------------- start eanhanced user area start address - CMD6 start ---------------------------------------------------------------
            if (EnhUserDataAreaSize != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

                // Each argument carries the write-byte access mode 0x03, the eCSD index 0x88–0x8B
                // (136–139) and one address byte in bits 15:8. For the address 0x00012345 the
                // arguments are 0x03884500, 0x03892300, 0x038A0100 and 0x038B0000.
                cmdToSend[0] = 0x03880000 + ((EnhUserDataStartAddress & 0x000000FF) << 8);
                // Shifting right and then left by the same amount leaves the byte in bits 15:8,
                // which is the same as masking it in place.
                cmdToSend[1] = 0x03890000 + ((EnhUserDataStartAddress & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x038A0000 + ((EnhUserDataStartAddress & 0x00FF0000) >> 16 << 8);
                cmdToSend[3] = 0x038B0000 + ((EnhUserDataStartAddress & 0xFF000000) >> 24 << 8);

                // A write-byte CMD6 changes a single eCSD byte, so a 32-bit value takes four
                // commands.
                for (j = 0x0; j < 4; j++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[j], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    // The message's Cnt is the byte index j, so it names which of the four bytes
                    // was refused.
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, j));
                    }
                }
                // ---------------------------- end start address - CMD6 end ---------------------------------------------------------------

                // ------------------------- start eanhanced user area size CMD6 start --------------------------------------------------------
                cmdToSend[0] = 0x038C0000 + ((EnhUserDataAreaSize & 0x000000FF) << 8);
                cmdToSend[1] = 0x038D0000 + ((EnhUserDataAreaSize & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x038E0000 + ((EnhUserDataAreaSize & 0x00FF0000) >> 16 << 8);

                // The three arguments above target indexes 0x8C–0x8E (140–142). Bits of
                // EnhUserDataAreaSize above 23 are never sent. A size of 2 gives 0x038C0200,
                // 0x038D0000 and 0x038E0000.
                for (k = 0x0; k < 3; k++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[k], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{EnhUserDataAreaSize} - Cnt:{k} ";
                        throw new ViperException(ErrorCodes.HardwareError, msg);
                    }
                }
            // ---------------------------- End enhanced user area size ---------------------------------------------------------
            }


            // ----------------- start General Purose Partition size 1 - set size - CMD6 start ------------------------------------
            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);

                // GPP1 uses indexes 0x8F–0x91 (143–145), the low byte first. A size of 0x000100
                // sends 0x038F0000, 0x03900100 and 0x03910000.
                cmdToSend[0] = 0x038F0000 + ((GenPurposePartition1Size & 0x000000FF) << 8);
                cmdToSend[1] = 0x03900000 + ((GenPurposePartition1Size & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x03910000 + ((GenPurposePartition1Size & 0x00FF0000) >> 16 << 8);

                for (l = 0x0; l < 3; l++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[l], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, l));
                    }
                }
            }
            // ---------------------------- End general partition user area size 1 - CMD6 ----------------------------------------------------------

            // ----------------- start General Purose Partition size 2 - set size - CMD6 start ------------------------------------
            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);

                // Here the base and the value are combined with | rather than +. The base has
                // zeros in bits 15:8 and the value occupies only those bits, so the result is
                // identical. GPP2 uses indexes 0x92–0x94 (146–148).
                cmdToSend[0] = 0x03920000 | ((GenPurposePartition2Size & 0x000000FF) << 8);
                cmdToSend[1] = 0x03930000 | ((GenPurposePartition2Size & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x03940000 | ((GenPurposePartition2Size & 0x00FF0000) >> 16 << 8);

                for (m = 0x0; m < 3; m++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[m], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, m));
                    }
                }
            }
            // ---------------------------- End general partition user area size 2 - CMD6 ----------------------------------------------------------

            // ----------------- start General Purose Partition size 3 - set size - CMD6 start ------------------------------------
            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition3Size);

                // GPP3 uses indexes 0x95–0x97 (149–151) and reuses the counter j.
                cmdToSend[0] = 0x03950000 | ((GenPurposePartition3Size & 0x000000FF) << 8);
                cmdToSend[1] = 0x03960000 | ((GenPurposePartition3Size & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x03970000 | ((GenPurposePartition3Size & 0x00FF0000) >> 16 << 8);

                for (j = 0x0; j < 3; j++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[j], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, j));
                    }
                }
            }
            // ---------------------------- End general partition user area size 3 - CMD6 ----------------------------------------------------------

            // ----------------- start General Purose Partition size 4 - set size - CMD6 start ------------------------------------
            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition4Size);

                // GPP4 uses indexes 0x98–0x9A (152–154).
                cmdToSend[0] = 0x03980000 | ((GenPurposePartition4Size & 0x000000FF) << 8);
                cmdToSend[1] = 0x03990000 | ((GenPurposePartition4Size & 0x0000FF00) >> 8 << 8);
                cmdToSend[2] = 0x039A0000 | ((GenPurposePartition4Size & 0x00FF0000) >> 16 << 8);

                for (j = 0x0; j < 3; j++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[j], SdResponseType.R1b, false);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }

                    r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                    const byte cmdToCheck = 0x80;
                    if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                        throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, j));
                    }
                }
            }
            // ---------------------------- End general partition user area size 4 - CMD6 ----------------------------------------------------------


            // ------------------------- start eanhanced attributs CMD6 for enhanced area --------------------------------------------------------
            int gppEnhancedAttributes = (byte)(int)EnhGpp1Attr + (byte)(int)EnhGpp2Attr + (byte)(int)EnhGpp3Attr + (byte)(int)EnhGpp4Attr + (byte)(int)EnhUSerAttr;
            // All five enhanced bits go to eCSD[156] in one write. User Enhanced (0x01) plus GPP2
            // Enhanced (0x04) gives 0x05, and multiplying by 256 places it in bits 15:8, giving
            // 0x039C0500.
            if (gppEnhancedAttributes != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, gppEnhancedAttributes);

                cmdToSend[0] = (uint)(0x039C0000 + (uint)gppEnhancedAttributes * 256);

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[0], SdResponseType.R1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }

                r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                const byte cmdToCheck = 0x80;
                if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                    throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }
            // ---------------------------- End eanhanced gpp attributes CMD6 ----------------------------------------------------------


            // ------------------------- start eanhanced Ext attributs CMD6 for enhanced area --------------------------------------------------------
            if ((byte)(int)ExtGpp1Attr != 0 || (byte)(int)ExtGpp2Attr != 0)
            {
                // Writes eCSD[52] (0x34) only when at least one of the two nibbles is nonzero. If
                // both are Default the register is not touched.
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, ((byte)(int)ExtGpp1Attr + (byte)(int)ExtGpp2Attr) << 8);

                // The low nibble comes from GPP1 and the upper nibble from the pre-shifted GPP2
                // value. GPP1 SystemCode (0x1) with GPP2 NonPersistant (0x20) sends 0x03342100.
                cmdToSend[0] = 0x03340000 + (((byte)(int)ExtGpp1Attr + (uint)(byte)(int)ExtGpp2Attr) << 8);

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[0], SdResponseType.R1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }

                r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                const byte cmdToCheck = 0x80;
                if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                    throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }
            }


            if ((byte)(int)ExtGpp3Attr != 0 || (byte)(int)ExtGpp4Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, ((byte)(int)ExtGpp3Attr + (byte)(int)ExtGpp4Attr) << 8);

                // Same scheme for eCSD[53] (0x35): GPP3 in the low nibble, GPP4 in the upper
                // nibble.
                cmdToSend[0] = 0x03350000 + (((byte)(int)ExtGpp3Attr + (uint)(byte)(int)ExtGpp4Attr) << 8);

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend[0], SdResponseType.R1b, false);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }

                r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

                const byte cmdToCheck = 0x80;
                if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, r1.ResponseData[3], r1.ResponseData[2], r1.ResponseData[1], r1.ResponseData[0]);
                    throw new ViperException(ErrorCodes.HardwareError, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
                }
            }
            //---------------------------------------------------------------- END - ext attributes --------------------------------------
        }

        // ---------------------------- start completed attributs CMD6 for partition setup --------------------------------------------------------
        private void SetPartCompleted()
        {
            uint cmdToSend;
            SdResponse r1;
            string msg;

            // Access mode 0x01 sets bits rather than writing the byte. Index 0x9B = 155 and value
            // 0x01 set the completion flag. It is sent unconditionally; PartSettingCompleted is
            // not consulted here.
            cmdToSend = 0x019B0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdToSend, SdResponseType.R1b, false);
            
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            r1 = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1, false);

            const byte cmdToCheck = 0x80;
            // A switch error throws HardwareError; this path does not log the status bytes first.
            if (((r1.ResponseData[0]) & cmdToCheck) == cmdToCheck)
            {
                msg = $"DUT{_parms.DutId}: CMD6 - Switch error - Setting Partition Settings Completed bit ";
                throw new ViperException(ErrorCodes.HardwareError, msg);
            }
        }
        // ------------------------------------------------------------ END - completed attributes --------------------------------------

        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            //enhanced user data star and size
            int enhUserDataStartAddress = ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);

            // Both register fields are assembled little-endian into int, the size from three
            // bytes, so the size ranges from 0 to 0xFFFFFF.
            int enhUserDataAreaSize = ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16);

            //gpp partitions
            long partition1Size = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);

            long partition2Size = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);

            long partition3Size = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);

            long partition4Size = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);

            //enhance attributes for User and gpp partition
            byte partEnhanceAttributUser = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            // Each mask keeps its bit in place, unshifted, so the result equals the matching
            // SfValueEnhGppN.Enhanced value or 0.
            byte partEnhanceAttributGpp1 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask);
            byte partEnhanceAttributGpp2 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask);
            byte partEnhanceAttributGpp3 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask);
            byte partEnhanceAttributGpp4 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask);

            //extended attributs for gpp partition
            byte partExtAttributGpp1 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            // The GPP2 and GPP4 nibbles stay in the upper four bits, matching the pre-shifted
            // SfValueExtGpp2/4 values. A device nibble of 0x2 therefore reads as 0x20.
            byte partExtAttributGpp2 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            byte partExtAttributGpp3 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte partExtAttributGpp4 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);

            //completion flag
            byte enhPartitionCompleted = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);


            // The device values are logged before any comparison, so a failing run still records
            // what the device held.
            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}", _parms.DutId, enhUserDataStartAddress, enhUserDataAreaSize, partEnhanceAttributUser, enhPartitionCompleted);

            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}", _parms.DutId, partition1Size, partition2Size, partition3Size, partition4Size);

            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ", _parms.DutId, ecsdData[52], ecsdData[53], ecsdData[156]);

            //Compare all setting to know device's values - exit function completion flag is not set yet
            if (EnhUserDataStartAddress != enhUserDataStartAddress)
            {
                // The comparisons run in order: start, size, user bit, four sizes, four enhanced
                // bits, four extended nibbles, then completion. The first mismatch throws
                // CriteriaNotMet and the fields after it are not checked.
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}", EnhUserDataStartAddress, enhUserDataStartAddress));
            }

            if (EnhUserDataAreaSize != enhUserDataAreaSize)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}", EnhUserDataAreaSize, enhUserDataAreaSize));
            }

            if ((byte)EnhUSerAttr != partEnhanceAttributUser)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhUSerAttr, partEnhanceAttributUser));
            }

            if (GenPurposePartition1Size != partition1Size)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, partition1Size));
            }

            if (GenPurposePartition2Size != partition2Size)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, partition2Size));
            }

            if (GenPurposePartition3Size != partition3Size)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, partition3Size));
            }

            if (GenPurposePartition4Size != partition4Size)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, partition4Size));
            }

            //Attributes
            if ((byte)EnhGpp1Attr != partEnhanceAttributGpp1)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp1Attr, partEnhanceAttributGpp1));
            }

            if ((byte)EnhGpp2Attr != partEnhanceAttributGpp2)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp2Attr, partEnhanceAttributGpp2));
            }

            if ((byte)EnhGpp3Attr != partEnhanceAttributGpp3)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp3Attr, partEnhanceAttributGpp3));
            }

            if ((byte)EnhGpp4Attr != partEnhanceAttributGpp4)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp4Attr, partEnhanceAttributGpp4));
            }

            if ((byte)ExtGpp1Attr != partExtAttributGpp1)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp1Attr, partExtAttributGpp1));
            }

            if ((byte)ExtGpp2Attr != partExtAttributGpp2)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp2Attr, partExtAttributGpp2));
            }
            if ((byte)ExtGpp3Attr != partExtAttributGpp3)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp3Attr, partExtAttributGpp3));
            }

            if ((byte)ExtGpp4Attr != partExtAttributGpp4)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp4Attr, partExtAttributGpp4));
            }

            // Run passes false for the pass before the completion bit is written; every other call
            // checks eCSD[155] bit 0 as well.
            if (checkCompletionBit && (byte)PartSettingCompleted != enhPartitionCompleted)
            {
                throw new ViperException(ErrorCodes.CriteriaNotMet, string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, enhPartitionCompleted));
            }
        }

        /// <summary>
        /// Overwrites the start address, size and user attribute from the cached eCSD. Returns true
        /// when the size is nonzero or the enhanced bit is set; a nonzero start alone returns
        /// false.
        /// </summary>
        private bool StoreEnhUserParameter()
        {
            byte partitionEnhanceAttribute = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // Rebuilt little-endian from bytes 136–139. Bytes 00 20 00 00 give 0x2000.
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[137] << 8);
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[138] << 16);
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[139] << 24);

            EnhUserDataAreaSize = _emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[141] << 8);
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[142] << 16);


            // Any nonzero masked bit maps to Enhanced, whose value is 0x01, the same as the mask.
            EnhUSerAttr = partitionEnhanceAttribute == 0 ? SfValueEnhUser.Default : SfValueEnhUser.Enhanced;

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, partitionEnhanceAttribute, EnhUSerAttr);

            if (EnhUserDataAreaSize != 0 || EnhUSerAttr == SfValueEnhUser.Enhanced)
                return true;
            return false;
        }

        /// <summary>
        /// Loads GPP1's size, enhanced bit and extended nibble from the cached eCSD. Only a nonzero
        /// size makes it return true; attributes without a size do not.
        /// </summary>
        private bool StoreGen1UserParameter()
        {
            byte partitionPerformanceAttributeGpp1 = (byte)(_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            
            // The shifted 0/1 value is used only in the log below; the enum is set from the
            // unshifted test.
            int partitionEnhanceAttributeGpp1 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1;

            GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[144] << 8);
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[145] << 16);

            EnhGpp1Attr = (_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) == 0 ? SfValueEnhGpp1.Default : SfValueEnhGpp1.Enhanced;

            // The low nibble is compared with the raw codes 0, 1 and 2, which are the
            // SfValueExtGpp1 values.
            if (partitionPerformanceAttributeGpp1 == (byte)SfValueExtGpp1.Default)
            {
                ExtGpp1Attr = SfValueExtGpp1.Default;
            }
            else if (partitionPerformanceAttributeGpp1 == (byte)SfValueExtGpp1.SystemCode0x1)
            {
                ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
            }
            else if (partitionPerformanceAttributeGpp1 == (byte)SfValueExtGpp1.NonPersistent0X2)
            {
                ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
            }
            else
            {
                // Nibbles 3 to 15 end StoreHardware here. GenPurposePartition1Size and EnhGpp1Attr
                // have already been overwritten, while ExtGpp1Attr keeps its earlier value.
                throw new ViperException(ErrorCodes.InvalidArgument, string.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", partitionPerformanceAttributeGpp1));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, partitionEnhanceAttributeGpp1, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, partitionPerformanceAttributeGpp1, ExtGpp1Attr);

            if (GenPurposePartition1Size != 0)
                return true;
            return false;
        }

        private bool StoreGen2UserParameter()
        {
            // The upper nibble of eCSD[52] is shifted down to a code from 0 to 2 for the
            // comparison, then mapped back to the pre-shifted enum values 0x10 and 0x20.
            byte partitionPerformanceAttributeGpp2 = (byte)((_emmcEcsd.EcsdData[52] & (ECsd52GenPurposePartExtendedAttributGpp2Mask)) >> 4);

            int partitionEnhanceAttributeGpp2 = (byte)(_emmcEcsd.EcsdData[156] & (ECsd156PartitionEnhancedAttributGpp2Mask)) >> 2;


            GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[147] << 8);
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[148] << 16);

            EnhGpp2Attr = partitionEnhanceAttributeGpp2 == 0 ? SfValueEnhGpp2.Default : SfValueEnhGpp2.Enhanced;


            if (partitionPerformanceAttributeGpp2 == (byte)SfValueExtGpp2.Default)
            {
                ExtGpp2Attr = SfValueExtGpp2.Default;
            }
            else if (partitionPerformanceAttributeGpp2 == 0x1)
            {
                // Code 1 becomes SystemCode0x1, stored as 0x10, the form SetupPartition and
                // VerifyPartitionSettings use.
                ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
            }
            else if (partitionPerformanceAttributeGpp2 == 0x2)
            {
                ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
            }
            else
            {
                // Codes 3 to 15 throw InvalidArgument after the size and the enhanced attribute
                // have been updated.
                String msg = $"eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{partitionPerformanceAttributeGpp2:X} - must be between 0 and 2 ";
                throw new ViperException(ErrorCodes.InvalidArgument, msg);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, partitionEnhanceAttributeGpp2, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, partitionPerformanceAttributeGpp2, ExtGpp2Attr);

            if (GenPurposePartition2Size != 0)
                return true;
            return false;
        }

        private bool StoreGen3UserParameter()
        {
            // The low nibble of eCSD[53] is used as it stands, so its codes match the
            // SfValueExtGpp3 values directly.
            byte partitionPerformanceAttributeGpp3 = (byte)(_emmcEcsd.EcsdData[53] & (ECsd53GenPurposePartExtendedAttributGpp3Mask));

            int partitionEnhanceAttributeGpp3 = (byte)(_emmcEcsd.EcsdData[156] & (ECsd156PartitionEnhancedAttributGpp3Mask)) >> 3;

            GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[150] << 8);
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[151] << 16);

            EnhGpp3Attr = partitionEnhanceAttributeGpp3 == 0 ? SfValueEnhGpp3.Default : SfValueEnhGpp3.Enhanced;

            if (partitionPerformanceAttributeGpp3 == (byte)SfValueExtGpp3.Default)
            {
                ExtGpp3Attr = SfValueExtGpp3.Default;
            }
            else if (partitionPerformanceAttributeGpp3 == (byte)SfValueExtGpp3.SystemCode0x1)
            {
                ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
            }
            else if (partitionPerformanceAttributeGpp3 == (byte)SfValueExtGpp3.NonPersistant0x2)
            {
                ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
            }
            else
            {
                // Nibbles outside 0–2 throw InvalidArgument; the size and EnhGpp3Attr are already
                // set by then.
                throw new ViperException(ErrorCodes.InvalidArgument, string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", partitionPerformanceAttributeGpp3));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, partitionEnhanceAttributeGpp3, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, partitionPerformanceAttributeGpp3, ExtGpp3Attr);

            if (GenPurposePartition3Size != 0)
                return true;
            return false;
        }

        private bool StoreGen4UserParameter()
        {
            // The upper nibble of eCSD[53] is shifted down to a code from 0 to 2, then mapped to
            // the pre-shifted SfValueExtGpp4 values.
            byte partitionPerformanceAttributeGpp4 = (byte)((_emmcEcsd.EcsdData[53] & (ECsd53GenPurposePartExtendedAttributGpp4Mask)) >> 4);

            int partitionEnhanceAttributeGpp4 = (byte)(_emmcEcsd.EcsdData[156] & (ECsd156PartitionEnhancedAttributGpp4Mask)) >> 4;

            GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[153] << 8);
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[154] << 16);

            EnhGpp4Attr = partitionEnhanceAttributeGpp4 == 0 ? SfValueEnhGpp4.Default : SfValueEnhGpp4.Enhanced;

            if (partitionPerformanceAttributeGpp4 == (byte)SfValueExtGpp4.Default)
            {
                ExtGpp4Attr = SfValueExtGpp4.Default;
            }
            else if (partitionPerformanceAttributeGpp4 == 0x1)
            {
                ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
            }
            else if (partitionPerformanceAttributeGpp4 == 0x2)
            {
                ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
            }
            else
            {
                String msg = $"eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{partitionPerformanceAttributeGpp4:X} - must be between 0 and 2 ";
                // Codes 3 to 15 throw, leaving ExtGpp4Attr unchanged while the size and
                // EnhGpp4Attr already hold the device values.
                throw new ViperException(ErrorCodes.InvalidArgument, msg);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, partitionEnhanceAttributeGpp4, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, partitionPerformanceAttributeGpp4, ExtGpp4Attr);
            // As with the other GPP loaders, only a nonzero size counts toward enabling the job.
            if (GenPurposePartition4Size != 0)
                return true;
            return false;
        }
        #endregion
    }
}
