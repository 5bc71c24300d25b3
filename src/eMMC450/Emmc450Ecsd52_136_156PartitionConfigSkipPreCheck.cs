namespace Emmc450
{
    using System;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using AlgoFoundation;
    using AlbeRo.Logger;
    using AlbeRo.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;
    using ViperExceptions;

    /// <summary>
    /// This algo configurates the embedded Multimedia Card (eMMC) device for partitions which is based on eCSD bytes.
    /// 52  0x34  Extended Partitions Attribute (W/E_P)
    /// 53  0x35  ...
    /// 136 0x88-8b Enhanced User Data start address (W/E_P)
    /// 137 0x89 ...
    /// 138 0x8a ...
    /// 139 0x8b ...
    /// 140 0x8C Enhanced User Data area size (W/E_P)
    /// 141 0x8D ...
    /// 142 0x8E ...
    /// 143 0x8F General Purpose Partition 1 size (W/E_P)
    /// 144 0x90 ...
    /// 145 0x91 ...
    /// 146 0x92 General Purpose Partition 2 size (W/E_P)
    /// 147 0x93 ...
    /// 148 0x94 ...
    /// 149 0x95 General Purpose Partition 3 size (W/E_P)
    /// 150 0x96 ...
    /// 151 0x97 ...
    /// 152 0x98 General Purpose Partition 4 size (W/E_P)
    /// 153 0x99 ...
    /// 154 0x9A ...
    /// 155 0x9B Partitioning Setting (W/E_P)
    /// 156 0x9C Partitions Attribute (W/E_P)
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck : IRun, IOperation
    {
        /// <summary>
        /// This logger is static and is shared by all instances of this class.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// eCSD [160] is R. it has the supported eMMC partions features as a flag, Mask 0x07 = All supported.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0b00000111;
        
        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, only partioning bits are evaluated. 0x9C
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0b00011111;

        /// <summary>
        /// eCSD [155] is R/W/E_P and is the Partitioning Setting, only one bit us used Mask 0x9B
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0b00000001;

        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, Bit 0 = Enhanced User Area 0x9C
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0b00000001;

        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, Bit 1 = Enhanced Gpp1
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0b00000010;

        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, Bit 2 = Enhanced Gpp2
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0b00000100;

        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, Bit 3 = Enhanced Gpp3
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0b00001000;

        /// <summary>
        /// eCSD [156] is R/W/E_P and is the Partitions Attribute, Bit 4 = Enhanced Gpp4
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0b00010000;

        /// <summary>
        /// eCSD [52] is R/W/E_P and is the Extended Partitions Attribute, Mask 0x0F = User1, 0 = default, 1 = System 2=non persistant
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0b00001111;

        /// <summary>
        /// eCSD [52] is R/W/E_P and is the Extended Partitions Attribute, Mask 0xF0 = User2, 0 = default, 1 = System 2=non persistant
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0b11110000;

        /// <summary>
        /// eCSD [53] is R/W/E_P and is the Extended Partitions Attribute Mask 0x0F = User3 , 0 = default, 1 = System 2=non persistant
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0b00001111;

        /// <summary>
        /// eCSD [53] is R/W/E_P and is the Extended Partitions Attribute Mask 0xF0 = User4. 0 = default, 1 = System 2=non persistant
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0b11110000;

        /// <summary>
        /// Predefined Enum Value of SfValueEnhGpp1.
        /// </summary>
        public enum SfValueEnhGpp1
        {
            /// <summary>
            /// Do NOT set enhanced attribute on Gpp1 .
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x00,

            /// <summary>
            /// Set Enhanced attribute in General Purpose Partition 1.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = 0x02,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueEnhGpp2.
        /// </summary>
        public enum SfValueEnhGpp2
        {
            /// <summary>
            /// Do NOT set enhanced attribute on Gpp2.
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x00,

            /// <summary>
            /// Set Enhanced attribute in General Purpose Partition 2.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = 0x04,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueEnhGpp3.
        /// </summary>
        public enum SfValueEnhGpp3
        {
            /// <summary>
            /// Do NOT set enhanced attribute on Gpp3.
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x00,

            /// <summary>
            /// Set Enhanced attribute in General Purpose Partition 3.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = 0x08,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueEnhGpp4.
        /// </summary>
        public enum SfValueEnhGpp4
        {
            /// <summary>
            /// Do NOT set enhanced attribute on Gpp4.
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x00,

            /// <summary>
            /// Set Enhanced attribute in General Purpose Partition 4.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = 0x10,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueEnhUser.
        /// </summary>
        public enum SfValueEnhUser
        {
            /// <summary>
            /// Do NOT set enhanced attribute in User Data Area.
            /// </summary>
            [Description("0x0: Default ")]
            Default = 0x00,

            /// <summary>
            /// Set Enhanced attribute in User Data Area.
            /// </summary>
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 0x01,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueExtGpp1.
        /// </summary>
        public enum SfValueExtGpp1
        {
            /// <summary>
            /// Do NOT setup any extended attribute on Gpp1 .
            /// </summary>
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,

            /// <summary>
            /// Set the extended attribut to system code for Gpp1.
            /// </summary>
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,

            /// <summary>
            /// Set the extended attribut to Non-persistent for Gpp1.
            /// </summary>
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x02,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueExtGpp2.
        /// </summary>
        public enum SfValueExtGpp2
        {
            /// <summary>
            /// Do NOT setup any extended attribute on Gpp2.
            /// </summary>
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,

            /// <summary>
            /// Set the extended attribut to system code for Gpp2.
            /// </summary>
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,

            /// <summary>
            /// Set the extended attribut to Non-persistant for Gpp2.
            /// </summary>
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueExtGpp3.
        /// </summary>
        public enum SfValueExtGpp3
        {
            /// <summary>
            /// Do NOT setup any extended attribute on Gpp3.
            /// </summary>
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,

            /// <summary>
            /// Set the extended attribut to system code for Gpp3.
            /// </summary>
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,

            /// <summary>
            /// Set the extended attribut to Non-persistant for Gpp3.
            /// </summary>
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x02,
        }

        /// <summary>
        /// Predefined Enum Value of SfValueExtGpp4.
        /// </summary>
        public enum SfValueExtGpp4
        {
            /// <summary>
            /// Do NOT setup any extended attribute on Gpp4.
            /// </summary>
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,

            /// <summary>
            /// Set the extended attribut to system code for Gpp4.
            /// </summary>
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,

            /// <summary>
            /// Set the extended attribut to Non-persistant for Gpp4.
            /// </summary>
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20,
        }

        /// <summary>
        /// Predefined Enum Value of SfValuePartCompleted.
        /// </summary>
        public enum SfValuePartCompleted
        {
            /// <summary>
            /// Device should NOT be notified - config does not take affect .
            /// </summary>
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00,

            /// <summary>
            /// Enable - Notifies device that the partition setup has been completed.
            /// </summary>
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x1,
        }

        /// <summary>
        /// These fields are set once in the constructor and never replaced.
        /// </summary>
        private eMMC.EmmcParameters _parms;
        private eMMC.EmmcEcsdAndCo _emmcEcsd;
        private SdPhy.ISdApi _api;
        private IRun _powerDown;
        private IRun _powerUp;
        private IRun _initCard;

        /// <summary>
        /// Initializes a new instance of the <see cref="Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck"/> class.
        /// </summary>
        /// <param name="api">SdPhy Interface Class.</param>
        /// <param name="parms">eMMC parameters from base packet.</param>
        /// <param name="emmcEcsd">eMMC Class with eCSD data array.</param>
        /// <param name="powerDown">Power down Interface. Driver on Algo level.</param>
        /// <param name="powerUp">Power up Interface. Driver on Algo level.</param>
        /// <param name="initCard">Init Card after power up. Interface. Driver on Algo level.</param>
        public Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(SdPhy.ISdApi api, eMMC.EmmcParameters parms, eMMC.EmmcEcsdAndCo emmcEcsd, IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            // Every size starts at zero and every attribute at Default, so an unconfigured job
            // describes the unpartitioned layout that Validate accepts.
            EnhUserDataStartAddress = 0;
            EnhUserDataAreaSize = 0;
            GenPurposePartition1Size = 0;
            GenPurposePartition2Size = 0;
            GenPurposePartition3Size = 0;
            GenPurposePartition4Size = 0;
            EnhUSerAttr = SfValueEnhUser.Default;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;
            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;

            // Captures eCSD[221] and [224] once, at construction, so the read-only display shows
            // the parameters as they were then.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
        }

        /// <summary>
        /// Gets a value indicating whether the operation is optional.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets a value indicating whether the partition setup operation is enabled.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.ReadWriteLocalAccess, "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Gets the name, it will REPLACE the class name, should be used ONLY if algo class is reused for different tests.
        /// </summary>
        public string Name
        {
            get
            {
                return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup ";
            }
        }

        /// <summary>
        /// Gets a value indicating whether allows users or clients to determine if this operation changes the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets a value indicating whether returns whether the run should be done serially with the node order.
        /// </summary>
        public bool RunSerial
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Gets or sets the eCSD type for the selected device.
        /// </summary>
        [Configurable("Device Info:", ConfigurationAccess.ReadOnlyGuiAccess, "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W).
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ", "Enhanced User Data Area setup -", ConfigurationPresentation.Hexadecimal)]
        public uint EnhUserDataStartAddress { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[142:140] - Enhanced user data area size - ENH_SIZE_MULT (R/W).
        /// </summary>
        public uint EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W).
        /// </summary>
        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[156] - Bit 0: Set enhanced attribute for User Area", "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W).
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 1 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition1Size { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W).
        /// </summary>
        [Configurable("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W).
        /// </summary>
        [Configurable("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1", "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W).
        /// </summary>
        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 2 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition2Size { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W).
        /// </summary>
        [Configurable("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W).
        /// </summary>
        [Configurable("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2", "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W).
        /// </summary>
        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 3 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition3Size { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W).
        /// </summary>
        [Configurable("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W).
        /// </summary>
        [Configurable("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3", "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W).
        /// </summary>
        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ", "General Purpose Partition 4 setup -", ConfigurationPresentation.Hexadecimal)]
        public uint GenPurposePartition4Size { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W).
        /// </summary>
        [Configurable("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W).
        /// </summary>
        [Configurable("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4", "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        /// <summary>
        /// Gets or sets the eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED, one bit (R/W).
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)", ConfigurationAccess.ReadOnlyLocalAccess, "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }

        /// <summary>
        /// this is the Run() Method from the DriverInterface.Driver.IRun interface.
        /// Run() configures, verifies or reads back the partition settings depending on the job type.
        /// </summary>
        public void Run()
        {
            // The job type selects one of four paths: do nothing, program and verify, verify only,
            // or read the device back into the settings.
            switch (_parms.JobType)
            {
                // A disabled job only logs a message and never touches the device.
                case EcsdJobOperation.Ignore:
                    {
                        // Do not include algo call.
                        Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    }

                    break;
                case EcsdJobOperation.Program:
                    {
                        // All three low bits of eCSD[160] must be set, meaning the device supports
                        // partitioning, enhanced attributes and extended attributes. A device with
                        // only some of them is refused before anything is written.
                        if (ECsd160PartitionSupportMask != (_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                        {
                            string errmsg = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", ECsd160PartitionSupportMask, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));
                            throw new ViperException(ErrorCodes.OperationUnsupported, errmsg);
                        }

                        // If the device already holds exactly the requested layout, nothing is
                        // written and no power cycle takes place. This keeps a re-run on an
                        // already programmed device from failing.
                        if (false == IsChipAlreadyConfigured())
                        {
                            // The settings differ but the completed flag is already set. In that
                            // case the partition registers can no longer be changed, so the job
                            // stops before sending any CMD6.
                            if (ECsd155PartitionSettingCompletedMask == (_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                            {
                                string errmsg = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ", 0x00, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));
                                throw new ViperException(ErrorCodes.PartitionNotSupported, errmsg);
                            }

                            // ERASE_GROUP_DEF is set before any size is written, so the size
                            // values are interpreted in high-capacity units. Moving this after
                            // SetupPartition would write sizes under the wrong unit definition.
                            SetHighErasegroupDef();

                            // start address and size for HC user data area
                            // GP partition size
                            SetupPartition();

                            // PARTITION_SETTING_COMPLETED is written after all size and attribute
                            // writes. Under the eMMC partitioning rules, the device takes the
                            // settings only when this bit is set and the power is then cycled.
                            SetPartCompleted();

                            // Cycle Power to activate the partition settings
                            System.Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                            // Power down, power up, then card init, in that order. Without the
                            // cycle the device keeps the pre-partition layout, and the verify
                            // below would compare against it.
                            _powerDown.Run();
                            _powerUp.Run();
                            _initCard.Run();

                            // Verification throws on the first field that differs. The completion
                            // bit is also checked, because the optional flag keeps its default of
                            // true here.
                            VerifyPartitionSettings(_emmcEcsd.EcsdData);
                        }
                    }

                    break;
                case EcsdJobOperation.Verify:
                    {
                        // Verify compares the current eCSD buffer against the configured
                        // properties without writing anything. Any mismatch, including the
                        // completion bit, throws.
                        VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    }

                    break;
                case EcsdJobOperation.Load:
                    {
                        // Only the QC load type reads the device back. Load with any
                        // other load type does nothing.
                        if (_parms.LoadType == LoadOperationFlag.QC)
                        {
                            // Read the partition settings from the device and check whether the operation is enabled.
                            bool enableFlag = false;

                            // The device's layout is copied into the configurable properties, so
                            // later steps see the chip's current setup as the job settings.
                            PartSettingCompleted = ((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0) ? SfValuePartCompleted.Default : SfValuePartCompleted.NotifyDevice0x1;

                            // Every Store method runs, with no short circuit, because each one
                            // also loads its properties. Each one can throw on an extended
                            // attribute nibble above 2.
                            enableFlag |= StoreEnhUserParameter();
                            enableFlag |= StoreGen1UserParameter();
                            enableFlag |= StoreGen2UserParameter();
                            enableFlag |= StoreGen3UserParameter();
                            enableFlag |= StoreGen4UserParameter();
                            // The operation is enabled when any area has a size, when user
                            // enhanced is set, or when the completed bit is set. The enhanced user
                            // start address alone does not enable it.
                            enableFlag |= (PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1);

                            if (enableFlag == true)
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
                    }

                    break;
            }
        }

        /// <summary>
        /// Validate Driver Error Class List. This method is run only if the Test () method gets called I the Test BPS.  It is run once per BPS when the device states (address mode and major group mode) change.  Any newly generated errors should be added to the errors collection.
        /// </summary>
        /// <param name="errors">Provides a handler to an existing list of errors.</param>
        /// <returns>True when errors were found.</returns>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // The returned flag becomes true whenever a blocking message is added. Messages marked
            // Note or FYI leave it unchanged.
            bool errorsFound = false;

            // Sizes are converted to pages as value × 1024 × HighCapEraseUnitSize ×
            // HighCapWriteProtGroupeSize. For example, a size of 2 with an erase unit of 1 and a
            // group size of 4 gives 8192.
            long hccapUserData = EnhUserDataAreaSize * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            if (hccapUserData != 0)
            {
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ", EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                    errorsFound = true;
                }

                // The start address must be a multiple of one size unit in pages. With an erase
                // unit of 1 and a group size of 4, the allowed starts are 0, 4096, 8192, and so
                // on.
                if (EnhUserDataStartAddress % (1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize) != 0)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ", 1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)));
                    errorsFound = true;
                }

                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}", EnhUserDataStartAddress, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // This check covers the end of the area, start plus size in pages, so an area that
                // starts inside the device can still be rejected for running past its end.
                if (EnhUserDataStartAddress + hccapUserData > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ", EnhUserDataStartAddress, EnhUserDataAreaSize * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // A non-zero enhanced user size requires the User enhanced attribute. The size
                // alone is not accepted.
                if (EnhUSerAttr == SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(159, "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                    errorsFound = true;
                }
            }
            else
            {
                // Check all combinations: HC = 0 and Start Address != 0 or Enh Attrib
                if (EnhUserDataStartAddress != 0)
                {
                    errors.Add(new DriverValidationError(139, "eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size"));
                    errorsFound = true;
                }

                if (EnhUSerAttr != SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. "));
                    errorsFound = true;
                }
            }

            // check GPP1 combinations: HC = 0 and Start Address != 0 or Enh Attrib
            long hccapGpp1 = GenPurposePartition1Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1);
            if (hccapGpp1 != 0)
            {
                if (hccapGpp1 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(143, string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}", hccapGpp1, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // A GPP may carry either the enhanced attribute or an extended attribute, never
                // both.
                if ((EnhGpp1Attr != SfValueEnhGpp1.Default) && (ExtGpp1Attr != SfValueExtGpp1.Default))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                // Check if Gpp1 Partition is big enough for the set data.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    // The image fit check uses the plain size without the enhanced doubling,
                    // because the doubling only counts against the device limit.
                    long gppPartitionSize = GenPurposePartition1Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > gppPartitionSize)
                    {
                        errors.Add(new DriverValidationError(143, string.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages", _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, gppPartitionSize)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                // check all 0 combinations Gpp1 size = 0 but attributes not at default
                if (EnhGpp1Attr != 0)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp1Attr != 0)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                // Gpp1 size is 0 but partition has data loaded.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    // Data loaded for a GPP with no size is a hard error only when this operation
                    // is enabled. When it is disabled, the message is only a note, since the chip
                    // may already be partitioned.
                    if (Enabled == true)
                    {
                        errors.Add(new DriverValidationError(143, "eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                        errorsFound = true;
                    }
                    else
                    {
                        // no hard error only a hint, because chip may be already enabled pass through and does not need a GPP1 size setting to pass through.
                        errors.Add(new DriverValidationError(143, "Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // check GPP2 combinations: HC = 0 and Gpp1 != 0 or Enh Attrib != 0
            long hccapGpp2 = GenPurposePartition2Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1);
            if (hccapGpp2 != 0)
            {
                if (hccapGpp2 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(146, string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}", hccapGpp2, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp2Attr != SfValueEnhGpp2.Default) && (ExtGpp2Attr != SfValueExtGpp2.Default))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                // Check if Gpp2 Partition is big enough for the set data.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    long gppPartitionSize = GenPurposePartition2Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > gppPartitionSize)
                    {
                        errors.Add(new DriverValidationError(146, string.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages", _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, gppPartitionSize)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                // check all 0 combinations
                if (EnhGpp2Attr != 0)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp2Attr != 0)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                // Gpp2 size is 0 but partition has data loaded.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    if (Enabled == true)
                    {
                        errors.Add(new DriverValidationError(146, "eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it."));
                        errorsFound = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(146, "Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // check GPP3 combinations: HC = 0 and Gpp3 != 0 or Enh Attrib != 0
            long hccapGpp3 = GenPurposePartition3Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1);
            if (hccapGpp3 != 0)
            {
                if (hccapGpp3 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(149, string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", hccapGpp3, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp3Attr != SfValueEnhGpp3.Default) && (ExtGpp3Attr != SfValueExtGpp3.Default))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                // Check if Gpp3 Partition is big enough for the set data.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    long gppPartitionSize = GenPurposePartition3Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > gppPartitionSize)
                    {
                        errors.Add(new DriverValidationError(149, string.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages", _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, gppPartitionSize)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                // check all 0 combinations
                if (EnhGpp3Attr != 0)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 3: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp3Attr != 0)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                // Gpp3 size is 0 but partition has data loaded.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    if (Enabled == true)
                    {
                        errors.Add(new DriverValidationError(149, "eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it."));
                        errorsFound = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(149, "Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // check GPP4 combinations: HC = 0 and Gpp4 != 0 or Enh Attrib != 0
            long hccapGpp4 = GenPurposePartition4Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1);
            if (hccapGpp4 != 0)
            {
                if (hccapGpp4 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(152, string.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}", hccapGpp4, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp4Attr != SfValueEnhGpp4.Default) && (ExtGpp4Attr != SfValueExtGpp4.Default))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                // Check if Gpp4 Partition is big enough for the set data.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    long gppPartitionSize = GenPurposePartition4Size * 1024u * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > gppPartitionSize)
                    {
                        errors.Add(new DriverValidationError(152, string.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages", _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, gppPartitionSize)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                // check all 0 combinations
                if (EnhGpp4Attr != 0)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp4Attr != 0)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                // Gpp4 size is 0 but partition has data loaded.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    if (Enabled == true)
                    {
                        errors.Add(new DriverValidationError(152, "eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it."));
                        errorsFound = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(152, "Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // The total counts the doubled enhanced GPP sizes and is compared with the user area
            // size in pages.
            long totalUserPartitionSize = hccapUserData + hccapGpp1 + hccapGpp2 + hccapGpp3 + hccapGpp4;

            if (totalUserPartitionSize > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513, string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}", totalUserPartitionSize, _parms.NumUserPages)));
                errorsFound = true;
            }
            else
            {
                // remember the remaining usable user data size
                _parms.UsableUserPartitionSize = _parms.NumUserPages - totalUserPartitionSize;
            }

            // Any non-zero size requires the completed bit, since the sizes would not take effect
            // without it. If the operation is disabled, an FYI message is added but the returned
            // flag is not changed.
            if ((EnhUserDataAreaSize != 0) || (GenPurposePartition1Size != 0) || (GenPurposePartition2Size != 0) || (GenPurposePartition3Size != 0) || (GenPurposePartition4Size != 0))
            {
                if (Enabled == false)
                {
                    errors.Add(new DriverValidationError(52, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }

                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    errors.Add(new DriverValidationError(155, "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    errorsFound = true;
                }
            }

            return errorsFound;
        }

        /// <summary>
        /// method is called by base-packet before rank counts. In this method you should Always return false if test part of your algo will cause change in UUT and  your alog does not support Re-Test-And-Minimize feature to ensure accurate rank counts.
        /// </summary>
        /// <param name="errors">provides a handler to an existing list of errors.</param>
        /// <returns>Always return false if test part of your algo will cause change in your UUT.</returns>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            // This always returns false, because running this step changes the device.
            return false;
        }

        /// <summary>
        /// This function was included to implement the IRun interface, but does not need to be implemented by the developer for general use.
        /// </summary>
        /// <param name="dat">Pass the back_channel input data within.</param>
        /// <returns>Return a user data set in bytes.</returns>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// This function was included to implement the IRun interface, but does not need to be implemented by the developer for general use.
        /// </summary>
        /// <param name="dat">Pass the back_channel input data within.</param>
        /// <returns>Return a user data set in bytes.</returns>
        public byte[] PutData(byte[] dat)
        {
            // "Put" any data into the run passing in a byte array.
            return null;
        }

        /// <summary>
        /// This functionw as included to implement the IRun interface, but does not to be implemented by the developer for general use.
        /// </summary>
        /// <param name="msg">Pass the back_channel input data within.</param>
        /// <returns>Return a user data set across a string.</returns>
        public string Get(string msg)
        {
            // Request a specific datum from the run.
            return null;
        }

        /// <summary>
        /// Handles a back channel command, "algo_read" and "algo_lfm" enable the operation.
        /// </summary>
        /// <param name="cmd">Back channel command.</param>
        /// <returns>"ok" if the command is known, otherwise "unknown command".</returns>
        public string Put(string cmd)
        {
            string ret = "unknown command";

            // Both back-channel commands switch the operation on. Any other text returns "unknown
            // command" and leaves Enabled unchanged.
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                ret = "ok";
            }

            return ret;
        }

        /// <summary>
        /// This sets ERASE_GROUP_DEF with one CMD6, then confirms through CMD13 that the device
        /// accepted the switch.
        /// </summary>
        private void SetHighErasegroupDef()
        {
            // To enable the high density erase group definition at eCSD[175]
            uint cmdVal = 0x01AF0100; // ERASE_GORUP_DEF [175] = 1

            // send CMD6 switch
            _api.SendCommand(eMMC.EmmcCommand.Cmd6SwitchFunc, cmdVal, SdResponseType.R1B);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            // CMD13 get status
            SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

            if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
            {
                // Switch error bit is set
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        private bool IsChipAlreadyConfigured()
        {
            // Multi-byte eCSD fields are little endian. For example, bytes [140..142] = 0x00,
            // 0x10, 0x00 read as 0x1000.
            long readStartAddress = _emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8) + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24);
            long readEnhSize = _emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8) + (_emmcEcsd.EcsdData[142] << 16);

            long readGppSize1 = _emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16);
            long readGppSize2 = _emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16);
            long readGppSize3 = _emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16);
            long readGppSize4 = _emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16);

            // Only the low five bits of [156] are compared, matching the five enhanced attribute
            // flags.
            byte readEnhAttr = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionAttributeMask);
            byte readComplete = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

            // These sums rebuild the exact bytes that SetupPartition writes, so they can be
            // compared with the raw device bytes.
            byte gppEnhAttr = (byte)((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr);
            byte gppExtAttr1 = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr);
            byte gppExtAttr2 = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr);

            // These console lines print the job values next to the device values so a mismatch can
            // be found. The "GPP1-Size" label stands for GPP1 to GPP4 in turn.
            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", _parms.DutId, gppExtAttr1, gppExtAttr2, gppEnhAttr);
            Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start: {1:X} - Size: {2:X}", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId, readGppSize1, readGppSize2, readGppSize3, readGppSize4);
            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ", _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53], readEnhAttr);
            Console.WriteLine("DUT{0}  - From device  - User Enhanced - Start: {1:X} - Size: {2:X} - Complete:{3}", _parms.DutId, readStartAddress, readEnhSize, readComplete);

            // check user data
            if ((GenPurposePartition1Size != readGppSize1) || (GenPurposePartition2Size != readGppSize2) || (GenPurposePartition3Size != readGppSize3) || (GenPurposePartition4Size != readGppSize4))
            {
                return false;
            }

            // [52] and [53] are compared as whole bytes, so any bits in the device byte that these
            // attributes do not produce make the chip count as not configured.
            if ((_emmcEcsd.EcsdData[52] != gppExtAttr1) || (_emmcEcsd.EcsdData[53] != gppExtAttr2))
            {
                return false;
            }

            if ((EnhUserDataStartAddress != readStartAddress) || (EnhUserDataAreaSize != readEnhSize) || (gppEnhAttr != readEnhAttr))
            {
                return false;
            }

            // A requested completed bit of Default never matches a completed device. In that case
            // the job counts as not configured and goes on to the completed flag check in Run.
            if ((byte)PartSettingCompleted != readComplete)
            {
                return false;
            }

            // Returning true requires every size, attribute, start address and completion bit to
            // be equal.
            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;
        }

        /// <summary>
        /// CMD8 is sent without a response, then 512 bytes are read into EcsdTempData rather than
        /// EcsdData. A failed transfer is reported as a timeout.
        /// </summary>
        private void ReadExtCsd()
        {
            // SEND CMD8
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);

            // start a bus transaction to read the eCSD Data
            SdApiResponse csReply = _api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);

            if (csReply.Fail)
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Writes GPP1 to GPP4 sizes, the enhanced user start and size, and then the attribute
        /// bytes, one CMD6 per byte. Each write waits for busy and checks the switch error in
        /// CMD13.
        /// </summary>
        private void SetupPartition()
        {
            // The array is reused by every block. Blocks with three writes leave element 3 holding
            // its previous value, but only the four-write start address loop reads it.
            uint[] cmdValArray = { 0, 0, 0, 0 };
            int enhattr;

            // To enable the start address (byte array start address LSBits for the enhanced user data area) and save at eCSD[139:136]
            // To enable the size of the enhanced user data area as a multiple of HIGH-CAPACITY ERASE UNIT SIZE in the enhanced memory array and save at in eCSD[142:140]
            // To enable the size of the general purpose partitions as a multiple of HIGH-CAPACITY ERASE UNIT in the partition memory ary and save at eCSD[154:152], eCSD[151:149],  eCSD[148:146], eCSD[145:143]

            // GPP PARTITION 1 SIZE
            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);

                // High-Capacity ERASE UNIT SIZE = [224] * 512-kByte. (224 is non-0 value)
                cmdValArray[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xff) << 8);
                // Each CMD6 argument packs the access mode (0x03, write byte) in bits 25:24, the
                // eCSD index in bits 23:16 and the value in bits 15:8. For a GPP1 size of
                // 0x012345, the three writes are 0x038F4500 to [143], 0x03902300 to [144] and
                // 0x03910100 to [145], least significant byte first.
                cmdValArray[1] = 0x03900000 + ((GenPurposePartition1Size >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x03910000 + ((GenPurposePartition1Size >> 16 & 0xff) << 8);

                // Each byte is its own CMD6, so a failure part way leaves some size bytes written
                // and others not. The thrown message carries the loop count to show which byte
                // failed.
                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    // Here a true result from WaitForCardNotBusy is treated as the busy wait
                    // timing out. This same test is used after every CMD6 in this class.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    // Bit 7 of the lowest status byte is the SWITCH_ERROR flag in the R1 status
                    // returned by CMD13. When it is set, the device rejected the preceding CMD6.
                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, cnt));
                    }
                }
            }

            // GPP PARTITION 2 SIZE
            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);

                // High-Capacity ERASE UNIT SIZE = [224] * 512-kByte. (224 is non-0 value)
                cmdValArray[0] = 0x03920000 + ((GenPurposePartition2Size & 0xff) << 8);
                cmdValArray[1] = 0x03930000 + ((GenPurposePartition2Size >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x03940000 + ((GenPurposePartition2Size >> 16 & 0xff) << 8);

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, cnt));
                    }
                }
            }

            // GPP PARTITION 3 SIZE
            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 3 - Size: {1}", _parms.DutId, GenPurposePartition3Size);

                // High-Capacity ERASE UNIT SIZE = [224] * 512-kByte. (224 is non-0 value)
                cmdValArray[0] = 0x03950000 + ((GenPurposePartition3Size & 0xff) << 8);
                cmdValArray[1] = 0x03960000 + ((GenPurposePartition3Size >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x03970000 + ((GenPurposePartition3Size >> 16 & 0xff) << 8);

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, cnt));
                    }
                }
            }

            // GPP PARTITION 4 SIZE
            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 4 - Size: {1}", _parms.DutId, GenPurposePartition4Size);

                // High-Capacity ERASE UNIT SIZE = [224] * 512-kByte. (224 is non-0 value)
                cmdValArray[0] = 0x03980000 + ((GenPurposePartition4Size & 0xff) << 8);
                cmdValArray[1] = 0x03990000 + ((GenPurposePartition4Size >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x039A0000 + ((GenPurposePartition4Size >> 16 & 0xff) << 8);

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, cnt));
                    }
                }
            }

            // Enhanced User Data Area start address and size
            if (EnhUserDataAreaSize != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

                // Beginning of the Enhanced User data field.
                cmdValArray[0] = 0x03880000 + ((EnhUserDataStartAddress & 0xff) << 8);
                cmdValArray[1] = 0x03890000 + ((EnhUserDataStartAddress >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x038A0000 + ((EnhUserDataStartAddress >> 16 & 0xff) << 8);
                cmdValArray[3] = 0x038B0000 + ((EnhUserDataStartAddress >> 24 & 0xff) << 8);

                for (uint cnt = 0; cnt < 4; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, cnt));
                    }
                }

                // Size of the Enhanced User Data Area
                cmdValArray[0] = 0x038C0000 + ((EnhUserDataAreaSize & 0xff) << 8);
                cmdValArray[1] = 0x038D0000 + ((EnhUserDataAreaSize >> 8 & 0xff) << 8);
                cmdValArray[2] = 0x038E0000 + ((EnhUserDataAreaSize >> 16 & 0xff) << 8);

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[cnt], SdResponseType.R1B);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }

                    // CMD13 the status
                    SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                    if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                    {
                        // Switch error bit is set
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                        string errmsg = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataAreaSize, cnt);
                        throw new ViperException(ErrorCodes.OperationUnsupported, errmsg);
                    }
                }
            }

            // General Purpose User 1-4 Enhancment Attribute and User Attribut is in ONE CMD!
            enhattr = (int)EnhGpp1Attr + (int)EnhGpp2Attr + (int)EnhGpp3Attr + (int)EnhGpp4Attr + (int)EnhUSerAttr;
            // The enhanced attribute enum values are disjoint single bits (User 0x01, GPP1 0x02 to
            // GPP4 0x10), so adding them equals OR-ing them. For example, User plus GPP2 gives
            // 0x05, which produces the argument 0x039C0500 for eCSD[156]. Adding another enum
            // value that overlaps a bit would corrupt this sum.
            if (enhattr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, enhattr);

                // All enhanced bits go out in a single write to [156]. Writing them one per
                // command would overwrite the earlier bits, because this is a write-byte access.
                cmdValArray[0] = (uint)(0x039C0000 + (enhattr * 0x100));

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[0], SdResponseType.R1B);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }

                SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                {
                    // Switch error bit is set
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                    throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }

            // General Purpose User 1-2 Extended Attribute !!! SET IS IN ONE CMD!!
            if ((byte)ExtGpp1Attr != 0 || (byte)ExtGpp2Attr != 0)
            {
                // The logged value is shifted into bits 15:8 the same way as the argument, so it
                // shows the value field rather than the raw attribute byte.
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8);

                // GPP1 uses the low nibble (0x01 or 0x02) and GPP2 the high nibble (0x10 or 0x20),
                // so the sum is the full byte for eCSD[52]. For example, SystemCode on GPP1 plus
                // NonPersistant on GPP2 gives 0x21, which produces 0x03342100.
                cmdValArray[0] = 0x03340000 + (((uint)(byte)ExtGpp1Attr + (uint)(byte)ExtGpp2Attr) << 8);

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[0], SdResponseType.R1B);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }

                SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                {
                    // Switch error bit is set
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                    throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }
            }

            // General Purpose User 3-4 Extended Attribute !!! SET IS IN ONE CMD!!
            if ((byte)ExtGpp3Attr != 0 || (byte)ExtGpp4Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, ((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8);

                // Same nibble packing as [52]: GPP3 in the low nibble and GPP4 in the high nibble
                // form the byte for eCSD[53], at index 0x35.
                cmdValArray[0] = 0x03350000 + (((uint)(byte)ExtGpp3Attr + (uint)(byte)ExtGpp4Attr) << 8);

                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValArray[0], SdResponseType.R1B);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }

                SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

                if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
                {
                    // Switch error bit is set
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, eMMCResponse.ResponseData[3], eMMCResponse.ResponseData[2], eMMCResponse.ResponseData[1], eMMCResponse.ResponseData[0]);
                    throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
                }
            }
        }

        private void SetPartCompleted()
        {
            // Partition is completed at eCSD[155]
            uint cmdVal = 0x019B0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdVal, SdResponseType.R1B);

            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.TimeoutError, string.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            // CMD13 the status
            SdResponse eMMCResponse = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.R1);

            // Unlike the other switch checks, this one throws without logging the raw CMD13
            // status.
            if ((eMMCResponse.ResponseData[0] & 0x80) == 0x80)
            {
                // Switch error bit is set
                throw new ViperException(ErrorCodes.OperationUnsupported, string.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Every configured property is compared against the given eCSD bytes, and the first
        /// mismatch throws with PackedCommandFailed. Passing false for checkCompletionBit skips
        /// only the [155] comparison.
        /// </summary>
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            int readStartAddress = ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);
            int readEnhSize = ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16);

            long readGppSize1 = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);
            long readGppSize2 = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);
            long readGppSize3 = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);
            long readGppSize4 = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);

            byte readEnhU = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            // The masked values keep their bit positions (GPP1 0x02 up to GPP4 0x10), so they
            // compare directly with the enum values, which use the same positions.
            byte readEnh1 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask);
            byte readEnh2 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask);
            byte readEnh3 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask);
            byte readEnh4 = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask);

            byte readExt1 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            // The GPP2 and GPP4 extended values stay in the high nibble (0x10 or 0x20), matching
            // their enum values, so no shift is needed here.
            byte readExt2 = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            byte readExt3 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte readExt4 = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);

            byte readComplete = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);

            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}", _parms.DutId, readStartAddress, readEnhSize, readEnhU, readComplete);
            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}", _parms.DutId, readGppSize1, readGppSize2, readGppSize3, readGppSize4);
            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ", _parms.DutId, ecsdData[52], ecsdData[53], ecsdData[156]);

            // The comparison mixes uint and int, so both are widened to long. A start address byte
            // [139] of 0x80 or above turns the int negative and can never match.
            if (EnhUserDataStartAddress != readStartAddress)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}", EnhUserDataStartAddress, readStartAddress));
            }

            if (EnhUserDataAreaSize != readEnhSize)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}", EnhUserDataAreaSize, readEnhSize));
            }

            if ((byte)EnhUSerAttr != readEnhU)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhUSerAttr, readEnhU));
            }

            if (GenPurposePartition1Size != readGppSize1)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, readGppSize1));
            }

            if (GenPurposePartition2Size != readGppSize2)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, readGppSize2));
            }

            if (GenPurposePartition3Size != readGppSize3)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, readGppSize3));
            }

            if (GenPurposePartition4Size != readGppSize4)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, readGppSize4));
            }

            if ((byte)EnhGpp1Attr != readEnh1)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp1Attr, readEnh1));
            }

            if ((byte)EnhGpp2Attr != readEnh2)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp2Attr, readEnh2));
            }

            if ((byte)EnhGpp3Attr != readEnh3)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp3Attr, readEnh3));
            }

            if ((byte)EnhGpp4Attr != readEnh4)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp4Attr, readEnh4));
            }

            if ((byte)ExtGpp1Attr != readExt1)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp1Attr, readExt1));
            }

            if ((byte)ExtGpp2Attr != readExt2)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp2Attr, readExt2));
            }

            if ((byte)ExtGpp3Attr != readExt3)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp3Attr, readExt3));
            }

            if ((byte)ExtGpp4Attr != readExt4)
            {
                throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp4Attr, readExt4));
            }

            if (checkCompletionBit == true)
            {
                if ((byte)PartSettingCompleted != readComplete)
                {
                    throw new ViperException(ErrorCodes.PackedCommandFailed, string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, readComplete));
                }
            }
        }

        /// <summary>
        /// This loads the enhanced user start address, size and attribute from the eCSD buffer into
        /// the properties. It returns true when a size or the attribute is present.
        /// </summary>
        private bool StoreEnhUserParameter()
        {
            byte enhanced = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // The start address is assembled from four little-endian bytes, [136] to [139].
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[137] << 8);
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[138] << 16);
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[139] << 24);

            EnhUserDataAreaSize = _emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[141] << 8);
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[142] << 16);

            EnhUSerAttr = (enhanced == 0) ? SfValueEnhUser.Default : SfValueEnhUser.Enhanced;

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, enhanced, EnhUSerAttr);

            // check if there is any Enhanced User Data Area setting (size or attribute)
            if (EnhUserDataAreaSize != 0 || EnhUSerAttr == SfValueEnhUser.Enhanced)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This loads GPP1's size and attributes from the device into the properties. It returns
        /// true only for a non-zero size, so attributes on a zero-size GPP do not enable the
        /// operation.
        /// </summary>
        private bool StoreGen1UserParameter()
        {
            byte eExtAttributGpp1 = (byte)(_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);

            // it is 0 or 1
            int enhanced = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1;

            GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[144] << 8);
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[145] << 16);

            EnhGpp1Attr = ((_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) == 0) ? SfValueEnhGpp1.Default : SfValueEnhGpp1.Enhanced;

            // An extended nibble value of 3 or more has no enum member and stops the read-back
            // with an exception.
            if (eExtAttributGpp1 == 0)
            {
                ExtGpp1Attr = SfValueExtGpp1.Default;
            }
            else if (eExtAttributGpp1 == 1)
            {
                ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
            }
            else if (eExtAttributGpp1 == 2)
            {
                ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
            }
            else
            {
                throw new ViperException(ErrorCodes.OutOfRangeOrInvalidLocation, string.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", eExtAttributGpp1));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, enhanced, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, eExtAttributGpp1, ExtGpp1Attr);

            // validate if there is any GPP1 data to set in jobfile described as Gpp1 Size.
            if (GenPurposePartition1Size != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This mirrors StoreGen1UserParameter for GPP2, using the [146..148] size bytes, bit 2 of
        /// [156] and the high nibble of [52].
        /// </summary>
        private bool StoreGen2UserParameter()
        {
            // The high nibble is shifted down so that 1 and 2 can be compared. It is then mapped
            // back to the enum values 0x10 and 0x20, which keep the nibble in place.
            byte eExtAttributGpp2 = (byte)((_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask) >> 4);

            // it is 0 or 1
            int enhanced = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask) >> 2;

            GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[147] << 8);
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[148] << 16);

            EnhGpp2Attr = (enhanced == 0) ? SfValueEnhGpp2.Default : SfValueEnhGpp2.Enhanced;

            if (eExtAttributGpp2 == 0)
            {
                ExtGpp2Attr = SfValueExtGpp2.Default;
            }
            else if (eExtAttributGpp2 == 1)
            {
                ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
            }
            else if (eExtAttributGpp2 == 2)
            {
                ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
            }
            else
            {
                string errmsg = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", eExtAttributGpp2);
                throw new ViperException(ErrorCodes.OutOfRangeOrInvalidLocation, errmsg);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, enhanced, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, eExtAttributGpp2, ExtGpp2Attr);

            // check if there is any GPP2 data to set in jobfile described as Gpp2 Size.
            if (GenPurposePartition2Size != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This mirrors StoreGen1UserParameter for GPP3, using the [149..151] size bytes, bit 3 of
        /// [156] and the low nibble of [53].
        /// </summary>
        private bool StoreGen3UserParameter()
        {
            byte eExtAttributGpp3 = (byte)(_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);

            // it is 0 or 1
            int enhanced = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask) >> 3;

            GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[150] << 8);
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[151] << 16);

            EnhGpp3Attr = (enhanced == 0) ? SfValueEnhGpp3.Default : SfValueEnhGpp3.Enhanced;

            if (eExtAttributGpp3 == 0)
            {
                ExtGpp3Attr = SfValueExtGpp3.Default;
            }
            else if (eExtAttributGpp3 == 1)
            {
                ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
            }
            else if (eExtAttributGpp3 == 2)
            {
                ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
            }
            else
            {
                string errmsg = string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", eExtAttributGpp3);
                throw new ViperException(ErrorCodes.OutOfRangeOrInvalidLocation, errmsg);
            }

            // single values logging
            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, enhanced, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, eExtAttributGpp3, ExtGpp3Attr);

            if (GenPurposePartition3Size != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This mirrors StoreGen1UserParameter for GPP4, using the [152..154] size bytes, bit 4 of
        /// [156] and the high nibble of [53].
        /// </summary>
        private bool StoreGen4UserParameter()
        {
            // As with GPP2, the high nibble of [53] is shifted to 0 to 2 and mapped to the 0x10 or
            // 0x20 enum values.
            byte eExtAttributGpp4 = (byte)((_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4);

            // it is 0 or 1
            int enhanced = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask) >> 4;

            GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[153] << 8);
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[154] << 16);

            EnhGpp4Attr = (enhanced == 0) ? SfValueEnhGpp4.Default : SfValueEnhGpp4.Enhanced;

            if (eExtAttributGpp4 == 0)
            {
                ExtGpp4Attr = SfValueExtGpp4.Default;
            }
            else if (eExtAttributGpp4 == 1)
            {
                ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
            }
            else if (eExtAttributGpp4 == 2)
            {
                ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
            }
            else
            {
                string errmsg = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", eExtAttributGpp4);
                throw new ViperException(ErrorCodes.OutOfRangeOrInvalidLocation, errmsg);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, enhanced, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, eExtAttributGpp4, ExtGpp4Attr);

            if (GenPurposePartition4Size != 0)
            {
                return true;
            }

            return false;
        }
    }
}
