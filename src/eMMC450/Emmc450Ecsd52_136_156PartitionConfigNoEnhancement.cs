/*
 * Configures and checks the eMMC partition layout held in extended CSD bytes 52, 53 and 136 to 156
 * as one job step, and Run picks the phase from _parms.JobType. In Program mode it first requires
 * partition support in eCSD[160]. It skips the device if its current sizes, extended attributes
 * and completion flag already match the job; otherwise it writes each register byte with CMD6,
 * rereads the eCSD with CMD8, checks the result, sets the completion flag, power-cycles through
 * the injected IRun steps and checks again. Verify mode only compares the job values with
 * EcsdData, while QC load mode copies the device's current values into the job properties and sets
 * Enabled from them. Validate checks the job values against the device geometry in _parms and
 * writes the remaining user-area page count back into _parms. Most enum values double as the raw
 * register bits, so a cast to byte gives the byte that is written or compared.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlbeRo.Viper.DriverInterface;
using AlbeRo.Logger;
using SdPhy;
using eMMC;
using AlgoEmmc;
using ViperExceptions;
using AlgoFoundation;
using AlbeRo.Viper.DriverInterface.Driver;


namespace Emmc450
{
    /// <summary>
    /// Job step for the partition registers eCSD[53:52] and eCSD[156:136]. In QC load mode it
    /// reads the current layout into the job. On Program it writes the planned layout, sets the
    /// completion flag, power-cycles and verifies. On Verify it only verifies.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoEnhancement : IRun, IOperation
    {
        /// <summary>
        /// Returns true unconditionally; the property has no setter, so the step is always reported
        /// as optional.
        /// </summary>
        public bool Optional
        {
            get
            {
                return true;
            }
        }
        /// <summary>
        /// Set from the job editor, by QC load mode in Run, and by Put for the "algo_read" and
        /// "algo_lfm" commands. Run itself never reads it. Validate uses it to decide whether a
        /// general purpose partition with data but no size is a blocking error or only a note, and
        /// to add an informational entry when sizes are set while the step is off.
        /// </summary>
        [ConfigurableAttribute("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", ConfigurationAccess.ReadWrite,
          "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        // driver name
        public string Name
        {
            get { return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup "; }
        }

        // this driver will modify DUT state
        public bool ModifiesDevice
        {
            // True because the Program path writes eCSD registers with CMD6 and sets the one-way
            // completion flag.
            get { return true; }
        }

        /// <summary>
        /// Always true, so the step reports that it must not run alongside others; it sends a
        /// command sequence and a power cycle to the device.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// Filled once in the constructor from the two geometry values in _parms and never
        /// refreshed afterwards; it is read-only in the editor and only gives the user the factors
        /// needed to turn a size multiplier into bytes.
        /// </summary>
        [ConfigurableAttribute("Device Info:", ConfigurationAccess.ReadOnly,
          "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
        public string EcsdDeviceInfo { get; set; }


        /// <summary>
        /// Written to the device as a 32-bit value, least significant byte first, across eCSD[136]
        /// to eCSD[139]. Validate requires it to be zero when EnhUserDataAreaSize is zero.
        /// Otherwise it must be a multiple of 1024 * HighCapEraseUnitSize *
        /// HighCapWriteProtGroupeSize and must not exceed NumUserPages.
        /// </summary>
        [ConfigurableAttribute("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ",
            "Enhanced User Data Area setup -", ConfigurationPresentation.Hex)]
        public uint EnhUserDataStartAddress { get; set; }

        /// <summary>
        /// ENH_SIZE_MULT, eCSD[142:140]. It has no Configurable attribute, so it is not set from
        /// the job editor. QC load mode fills it from the device, and it feeds the Validate
        /// size checks and the user-area writes in SetupPartition.
        /// </summary>
        public uint EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Enhanced equals the bit 0 mask of eCSD[156], so the enum value is the register bit
        /// itself. Validate requires Enhanced whenever EnhUserDataAreaSize is nonzero and Default
        /// whenever it is zero.
        /// </summary>
        [ConfigurableAttribute("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[156] - Bit 0: Set enhanced attribute for User Area",
            "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }

        /// <summary>
        /// A 24-bit multiplier stored least significant byte first in eCSD[143] to eCSD[145]. Zero
        /// makes SetupPartition skip these three registers, but IsChipAlreadyConfigured and
        /// VerifyPartitionSettings still expect zero there. Validate turns it into pages as value *
        /// 1024 * erase unit * write-protect group; for example, 2 * 1024 * 1 * 8 = 16384 pages.
        /// </summary>
        [ConfigurableAttribute("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            "General Purpose Partition 1 setup -", ConfigurationPresentation.Hex)]
        public uint GenPurposePartition1Size { get; set; }

        /// <summary>
        /// Enhanced is 0x02, the same bit it occupies in eCSD[156]. Choosing it doubles the page
        /// count Validate charges against the device, and Validate rejects it together with a
        /// non-default ExtGpp1Attr.
        /// </summary>
        [ConfigurableAttribute("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1",
            "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }


        /// <summary>
        /// Values are the raw low-nibble codes 0x1 and 0x2 of eCSD[52], so they can be added
        /// directly to ExtGpp2Attr to form the whole byte.
        /// </summary>
        [ConfigurableAttribute("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1",
            "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }


        /// <summary>
        /// Same encoding and validation as partition 1, stored in eCSD[146] to eCSD[148].
        /// </summary>
        [ConfigurableAttribute("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            "General Purpose Partition 2 setup -", ConfigurationPresentation.Hex)]
        public uint GenPurposePartition2Size { get; set; }

        /// <summary>
        /// Enhanced is 0x04, bit 2 of eCSD[156]; like the other enhanced flags it doubles the page
        /// count in Validate and excludes an extended attribute for the same partition.
        /// </summary>
        [ConfigurableAttribute("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2",
            "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }


        /// <summary>
        /// Enum values are 0x10 and 0x20, already shifted into the high nibble. The byte for
        /// eCSD[52] is therefore the plain sum with ExtGpp1Attr; for example, SystemCode0x1 for
        /// partition 1 plus NonPersistant0x2 here gives 0x01 + 0x20 = 0x21.
        /// </summary>
        [ConfigurableAttribute("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2",
            "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }


        /// <summary>
        /// Same encoding and validation as partition 1, stored in eCSD[149] to eCSD[151].
        /// </summary>
        [ConfigurableAttribute("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            "General Purpose Partition 3 setup -", ConfigurationPresentation.Hex)]
        public uint GenPurposePartition3Size { get; set; }

        /// <summary>
        /// Enhanced is 0x08, bit 3 of eCSD[156].
        /// </summary>
        [ConfigurableAttribute("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3",
            "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }


        /// <summary>
        /// Low-nibble codes of eCSD[53], added to ExtGpp4Attr to form that byte.
        /// </summary>
        [ConfigurableAttribute("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3",
            "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }



        /// <summary>
        /// Same encoding and validation as partition 1, stored in eCSD[152] to eCSD[154].
        /// </summary>
        [ConfigurableAttribute("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            "General Purpose Partition 4 setup -", ConfigurationPresentation.Hex)]
        public uint GenPurposePartition4Size { get; set; }

        /// <summary>
        /// Enhanced is 0x10, bit 4 of eCSD[156].
        /// </summary>
        [ConfigurableAttribute("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4",
            "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }


        /// <summary>
        /// High-nibble values 0x10 and 0x20 of eCSD[53], added to ExtGpp3Attr to form that byte.
        /// </summary>
        [ConfigurableAttribute("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)", ConfigurationAccess.ReadWrite,
          "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4",
            "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }


        /// <summary>
        /// The Program path always sets the device's completion bit through SetPartCompleted,
        /// whatever this property holds. The final verify then compares the bit with this value, so
        /// a Program run passes only when this is NotifyDevice0x1. Validate demands that value
        /// whenever any size is nonzero, and IsChipAlreadyConfigured compares it with the device
        /// bit.
        /// </summary>
        [ConfigurableAttribute("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)",
          ConfigurationAccess.ReadWrite,
          "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }


        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Selects the low three bits of eCSD[160]; the Program path requires the masked value to
        /// equal exactly 0x05 before it writes anything.
        /// </summary>
        const byte ECsd160PartitionSupportMask = 0x07;
        const byte ECsd156PartitionAttributeMask = 0x1F;
        /// <summary>
        /// Bit 0 of eCSD[155], the completion flag read by Run, IsChipAlreadyConfigured,
        /// VerifyPartitionSettings and the QC load path.
        /// </summary>
        const byte ECsd155PartitionSettingCompletedMask = 0x01;

        /// <summary>
        /// One bit per area in eCSD[156]: bit 0 for the enhanced user area and bits 1 to 4 for
        /// general purpose partitions 1 to 4. The Enh enums reuse these masks as their Enhanced
        /// values, so their sum is the byte written to the register.
        /// </summary>
        const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
        const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;

        /// <summary>
        /// eCSD[52] and eCSD[53] each hold two 4-bit fields, the low nibble for the odd-numbered
        /// partition and the high nibble for the even-numbered one.
        /// </summary>
        const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
        const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;
        const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
        const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;

        /// <summary>
        /// Bus interface that carries every CMD6, CMD8 and CMD13 and the busy waits in this class.
        /// </summary>
        private ISdApi _api;
        /// <summary>
        /// Shared per-device parameters: job and load type, geometry, timeouts, the relative card
        /// address and the data image sizes. Validate also writes UsableUserPartitionSize back into
        /// it.
        /// </summary>
        private EmmcParameters _parms;
        /// <summary>
        /// EcsdData is the register image that Run, the QC load path and the final verify read.
        /// EcsdTempData receives the reread done by ReadExtCsd in the middle of the Program
        /// sequence.
        /// </summary>
        private EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// Other job steps run in the order power down, power up, card init after the completion
        /// flag is set, so that the final verify sees the device after a restart.
        /// </summary>
        private IRun _powerDown, _powerUp, _initCard;


        /// <summary>
        /// The enum values are the register bits themselves, so (byte)EnhUSerAttr can be compared
        /// directly with eCSD[156] masked by 0x01.
        /// </summary>
        public enum SfValueEnhUser
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = ECsd156PartitionEnhancedAttributUserMask
        }

       

        /// <summary>
        /// Enhanced carries mask 0x02, not 1; casts from the device therefore have to use the mask
        /// value, as StoreGen1UserParameter does.
        /// </summary>
        public enum SfValueEnhGpp1
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp1Mask
        }

        /// <summary>
        /// Raw low-nibble codes of eCSD[52]; StoreGen1UserParameter maps device values 0 to 2 onto
        /// these and throws for any other value.
        /// </summary>
        public enum SfValueExtGpp1
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x02
        }

        /// <summary>
        /// Enhanced carries mask 0x04 of eCSD[156].
        /// </summary>
        public enum SfValueEnhGpp2
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp2Mask
        }
        /// <summary>
        /// Values sit in the high nibble, 0x10 and 0x20, so they match eCSD[52] masked with 0xF0
        /// without shifting, while the descriptions show the unshifted codes 0x1 and 0x2.
        /// </summary>
        public enum SfValueExtGpp2
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// Enhanced carries mask 0x08 of eCSD[156].
        /// </summary>
        public enum SfValueEnhGpp3
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp3Mask
        }
      
        /// <summary>
        /// Raw low-nibble codes of eCSD[53], matching eCSD[53] masked with 0x0F.
        /// </summary>
        public enum SfValueExtGpp3
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x01,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x02
        }

        /// <summary>
        /// Enhanced carries mask 0x10 of eCSD[156].
        /// </summary>
        public enum SfValueEnhGpp4
        {
            [Description("0x0: Default ")]
            Default = 0x00,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = ECsd156PartitionEnhancedAttributGpp4Mask
        }
       

        /// <summary>
        /// High-nibble values 0x10 and 0x20 of eCSD[53], matching that byte masked with 0xF0.
        /// </summary>
        public enum SfValueExtGpp4
        {
            [Description("0x0: Default - no extended attribute ")]
            Default = 0x00,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x10,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x20
        }

        /// <summary>
        /// NotifyDevice0x1 equals the bit 0 mask of eCSD[155], so the byte cast compares directly
        /// with the masked device value.
        /// </summary>
        public enum SfValuePartCompleted
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default = 0x00,
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1 = 0x01
        }

        /// <summary>
        /// Stores the collaborators and resets every size, address and attribute to zero or
        /// Default. Enabled and PartSettingCompleted are not assigned here, so they keep their type
        /// defaults of false and Default until the editor, QC load or Put changes them.
        /// </summary>
        public Emmc450Ecsd52_136_156PartitionConfigNoEnhancement(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
            IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            EnhUserDataStartAddress = 0x00;
            EnhUserDataAreaSize = 0x00;
            GenPurposePartition1Size = 0x00;
            GenPurposePartition2Size = 0x00;
            GenPurposePartition3Size = 0x00;
            GenPurposePartition4Size = 0x00;

            EnhUSerAttr = SfValueEnhUser.Default;
            EnhGpp1Attr = SfValueEnhGpp1.Default;
            EnhGpp2Attr = SfValueEnhGpp2.Default;
            EnhGpp3Attr = SfValueEnhGpp3.Default;
            EnhGpp4Attr = SfValueEnhGpp4.Default;

            ExtGpp1Attr = SfValueExtGpp1.Default;
            ExtGpp2Attr = SfValueExtGpp2.Default;
            ExtGpp3Attr = SfValueExtGpp3.Default;
            ExtGpp4Attr = SfValueExtGpp4.Default;

            // Formatted once from the geometry values already present in _parms at construction;
            // later changes to those values are not reflected in this text.
            EcsdDeviceInfo = string.Format("eCSD[221] = {0} , eCSD[224] = {1}",
               _parms.HighCapWriteProtGroupeSize,
               _parms.HighCapEraseUnitSize);


        }


        /************************************
        * eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR R/W
        * eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 R/W
        * eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 R/W
        * eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 R/W
        * eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 R/W
        * eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 R/W
        * eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 R/W
        * eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 R/W
        * eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 R/W
        * eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED R/W
        * 
        * 
        * Enhanced User Data Area setup -
        *        eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)
        *        eCSD[142:140] - Enhanced user data area size - ENH_SIZE_MULT (R/W)
        *        eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)
        * 
        * 
        * General Purpose Partition 1 setup -
        *      eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)
        *      eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)
        *      eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)
        *      
        * General Purpose Partition 2 setup -
        *      eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)
        *      eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)
        *      eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)
        *      
        * General Purpose Partition 3 setup -
        *      eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)
        *       eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)
        *       eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)
        *       
        * General Purpose Partition 4 setup -
        *       eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)
        *       eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)
        *       eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)
        *       
        *       
        ********************************************************* */


        #region *** Driver Logic Engine ***

        public void Run()
        {
            // JobType selects the device phase. Only Load falls through to the load-mode
            // handling below. Every other value returns from inside the switch.
            switch (_parms.JobType)
            {
                // Ignore returns before any bus command, so nothing is read, written or verified.
                case EcsdJobOperation.Ignore:
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    return;

                // Program path. It runs regardless of Enabled; the only guards are the eCSD[160]
                // check and the comparison in IsChipAlreadyConfigured.
                case EcsdJobOperation.Program:
                    // Only the low three bits are compared, and they must equal 0x05 exactly; for
                    // example, a masked value of 0x07 or 0x04 is rejected.
                    if (0x05 != (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                    {
                        var strEx = string.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ",
                            0x05, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));

                        // Thrown before any CMD6, so the device is left untouched when the support
                        // check fails.
                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, strEx);

                    }

                    // If device configured, do not reset flags
                    if (!IsChipAlreadyConfigured())
                    {
                        // Reached only when the device layout differs from the job. If the device
                        // already reports the completion flag, the step refuses to write over a
                        // layout the device marks as finalized and aborts with SdInvalidCardState.
                        if (ECsd155PartitionSettingCompletedMask == (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                        {
                            var strEx = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ",
                         0x00, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));

                            throw new ViperException(ErrorCodes.SdInvalidCardState, strEx);
                        }
                        // The erase group switch goes first, so a failure there aborts before any
                        // partition register has been written.
                        SetHighErasegroupDef();
                        SetupPartition();
                        // Rereads the register image into EcsdTempData so the written values can
                        // be checked before the completion flag is set; the completion bit is not
                        // yet expected there, hence checkCompletionBit is false.
                        ReadExtCsd();
                        VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                        // The completion flag is set only after the intermediate check has passed,
                        // then the device is power-cycled and reinitialised before the final
                        // comparison.
                        SetPartCompleted();
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();
                        // The final check reads EcsdData rather than EcsdTempData and includes the
                        // completion bit, so PartSettingCompleted must match the device bit here.
                        VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    }

                    // Also reached when IsChipAlreadyConfigured returned true; in that case
                    // nothing was written and no verify was run.
                    return;

                // Verify mode sends no commands of its own and compares the job with the register
                // image already in EcsdData, completion bit included; the first mismatch throws.
                case EcsdJobOperation.Verify:
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    return;

                // Only Load leaves the switch; what happens next depends on LoadType.
                case EcsdJobOperation.Load:
                    break;

                // Any other job type returns without touching the device or the job.
                default:
                    return;
            }

            // QC load mode reads the device's current layout into the job settings. The step
            // is enabled only if any partition feature or the completion flag is already set.
            if (_parms.LoadType == LoadOperationFlag.QC)
            {

                // Becomes true when any area holds a nonzero size or the user-area enhanced
                // attribute is set on the device.
                bool saveJob = false;

                // Maps the device bit to 0 or 1, which are exactly the two SfValuePartCompleted
                // values.
                PartSettingCompleted = (SfValuePartCompleted)(((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0) ? 0 : 1);
                // Each Store method overwrites the matching job properties from EcsdData. The |=
                // operator does not short-circuit, so every method runs and every field is loaded
                // even after one returns true. A general purpose nibble above 2 throws, which
                // aborts the load part-way.
                saveJob |= StoreEnhUserParameter();
                saveJob |= StoreGen1UserParameter();
                saveJob |= StoreGen2UserParameter();
                saveJob |= StoreGen3UserParameter();
                saveJob |= StoreGen4UserParameter();

                // The step is enabled when any area was found configured or the completion flag is
                // set; for example, a device with only the completion flag set still enables the
                // step.
                if ((saveJob) ||
                    PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1)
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
        #endregion


        /// <summary>
        /// Checks the job values against _parms geometry and the data image sizes and adds one
        /// entry per finding to errors. The return value is true when at least one blocking error
        /// was found; entries marked Note or FYI are added without changing it. As a side effect,
        /// it stores the pages left for the normal user area in _parms when the total fits.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            bool errorsFound = false;

            // Size in pages is multiplier * 1024 * HighCapEraseUnitSize *
            // HighCapWriteProtGroupeSize; for example, a multiplier of 4 with factors 2 and 4
            // gives 4 * 1024 * 2 * 4 = 32768 pages.
            Int64 pagesEnhUser = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
            if (pagesEnhUser != 0)
            {

                // Compares the raw multiplier, not the page count, with the maximum held in
                // _parms.
                if (EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ",
                        EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                    errorsFound = true;
                }

                // The start must fall on a whole high-capacity unit; with factors 2 and 4 the unit
                // is 8192, so a start of 16384 passes and 10000 fails.
                if ((EnhUserDataStartAddress % (1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)) != 0)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ",
                        (1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize))));
                    errorsFound = true;
                }

                // Checks the start alone; the next check adds the length of the area.
                if (EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}",
                        EnhUserDataStartAddress, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // Start plus length must stay within the user area; for example, start 16384 plus
                // 32768 pages fails on a device with 40000 user pages.
                if ((EnhUserDataStartAddress + pagesEnhUser) > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(140, string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ",
                        EnhUserDataStartAddress, (EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize), _parms.NumUserPages)));
                    errorsFound = true;
                }

                // A nonzero size is rejected unless the user area also carries the enhanced
                // attribute.
                if (EnhUSerAttr == SfValueEnhUser.Default)
                {
                    errors.Add(new DriverValidationError(159, "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                    errorsFound = true;
                }

            }
            else
            {
                // With no size, both the start address and the attribute must stay at their zero
                // defaults.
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

            // An enhanced partition is charged twice its nominal pages; for example, a multiplier
            // of 1 with factors 1 and 8 gives 8192 pages, or 16384 when EnhGpp1Attr is Enhanced.
            var pagesGenPart1 = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((EnhGpp1Attr == SfValueEnhGpp1.Enhanced) ? 2 : 1);
            if (pagesGenPart1 != 0)
            {
                // Each partition is first checked alone; the combined total is checked after all
                // four.
                if (pagesGenPart1 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(143, string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        pagesGenPart1, _parms.NumUserPages)));
                    errorsFound = true;
                }

                // Enhanced and extended attributes for one partition are mutually exclusive.
                if ((EnhGpp1Attr != SfValueEnhGpp1.Default) && (ExtGpp1Attr != SfValueExtGpp1.Default))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                // Image data is compared with the undoubled page count, so an enhanced partition
                // accepts no more data than a plain one of the same multiplier.
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    var pagesGenPart1NotDoubled = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > pagesGenPart1NotDoubled)
                    {
                        errors.Add(new DriverValidationError(143, string.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages",
                           _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, pagesGenPart1NotDoubled)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                // With a zero size, neither attribute may be set, because SetupPartition would
                // write the attribute without a matching size.
                if (EnhGpp1Attr != SfValueEnhGpp1.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp1Attr != SfValueExtGpp1.Default)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
                {
                    // Whether data for an unsized partition is blocking depends on Enabled:
                    // enabled, it is an error; disabled, only a note, since the partition may
                    // already exist on the device.
                    if (Enabled)
                    {
                        errors.Add(new DriverValidationError(143, "eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                        errorsFound = true;
                    }
                    else
                    {
                        errors.Add(new DriverValidationError(143, "Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                    }
                }
            }

            // Same checks as partition 1 for partition 2, using its enhanced doubling and its
            // image size.
            var pagesGenPart2 = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((EnhGpp2Attr == SfValueEnhGpp2.Enhanced) ? 2 : 1);
            if (pagesGenPart2 != 0)
            {
                if (pagesGenPart2 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(146, string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        pagesGenPart2, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp2Attr != SfValueEnhGpp2.Default) && (ExtGpp2Attr != SfValueExtGpp2.Default))
                {
                    errors.Add(new DriverValidationError(53, "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    var pagesGenPart2NotDoubled = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > pagesGenPart2NotDoubled)
                    {
                        errors.Add(new DriverValidationError(146, string.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages",
                           _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, pagesGenPart2NotDoubled)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                if (EnhGpp2Attr != SfValueEnhGpp2.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp2Attr != SfValueExtGpp2.Default)
                {
                    errors.Add(new DriverValidationError(52, "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
                {
                    if (Enabled)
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

            // Same checks as partition 1 for partition 3.
            var pagesGenPart3 = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((EnhGpp3Attr == SfValueEnhGpp3.Enhanced) ? 2 : 1);
            if (pagesGenPart3 != 0)
            {
                if (pagesGenPart3 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(149, string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        pagesGenPart3, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp3Attr != SfValueEnhGpp3.Default) && (ExtGpp3Attr != SfValueExtGpp3.Default))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    var pagesGenPart3NotDoubled = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > pagesGenPart3NotDoubled)
                    {
                        errors.Add(new DriverValidationError(149, string.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages",
                           _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, pagesGenPart3NotDoubled)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                if (EnhGpp3Attr != SfValueEnhGpp3.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp3Attr != SfValueExtGpp3.Default)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
                {
                    if (Enabled)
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

            // Same checks as partition 1 for partition 4.
            var pagesGenPart4 = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize * ((EnhGpp4Attr == SfValueEnhGpp4.Enhanced) ? 2 : 1);
            if (pagesGenPart4 != 0)
            {
                if (pagesGenPart4 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError(152, string.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}",
                        pagesGenPart4, _parms.NumUserPages)));
                    errorsFound = true;
                }

                if ((EnhGpp4Attr != SfValueEnhGpp4.Default) && (ExtGpp4Attr != SfValueExtGpp4.Default))
                {
                    errors.Add(new DriverValidationError(54, "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    var pagesGenPart4NotDoubled = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;
                    if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > pagesGenPart4NotDoubled)
                    {
                        errors.Add(new DriverValidationError(152, string.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages",
                           _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, pagesGenPart4NotDoubled)));
                        errorsFound = true;
                    }
                }
            }
            else
            {
                if (EnhGpp4Attr != SfValueEnhGpp4.Default)
                {
                    errors.Add(new DriverValidationError(156, "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (ExtGpp4Attr != SfValueExtGpp4.Default)
                {
                    errors.Add(new DriverValidationError(53, "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                    errorsFound = true;
                }

                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
                {
                    if (Enabled)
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

            // Sums the enhanced user area, which is not doubled, and the four partition page
            // counts, which include the doubling for enhanced partitions; for example, 32768 +
            // 16384 + 8192 = 57344 pages, which fails on a device with 50000 user pages.
            Int64 totalPartitionPages = pagesEnhUser + pagesGenPart1 + pagesGenPart2 + pagesGenPart3 + pagesGenPart4;
            if (totalPartitionPages > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513, string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}",
                    totalPartitionPages, _parms.NumUserPages)));
                errorsFound = true;
            }
            else
            {
                // Updated only when the total fits; after an overflow the previous value in _parms
                // stays unchanged.
                _parms.UsableUserPartitionSize = _parms.NumUserPages - totalPartitionPages;
            }

            // These two checks apply only when at least one size is set, so an all-zero job passes
            // without requiring the completion setting.
            if ((EnhUserDataAreaSize != 0) || (GenPurposePartition1Size != 0) || (GenPurposePartition2Size != 0) ||
                (GenPurposePartition3Size != 0) || (GenPurposePartition4Size != 0))
            {
                // Informational only; errorsFound is not set, and a run with Enabled false still
                // goes through the Program path in Run.
                if (!Enabled)
                {
                    errors.Add(new DriverValidationError(52, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }

                // Blocks any layout that would not also set the completion flag in the job.
                if (PartSettingCompleted == SfValuePartCompleted.Default)
                {
                    errors.Add(new DriverValidationError(155, "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                    errorsFound = true;
                }
            }

            return errorsFound;
        }






        /// <summary>
        /// No device test is done by this step; it always returns false and adds nothing to errors.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region *** Unused IDriver Methods ***
        /// <summary>
        /// The data exchange methods return null and ignore their input.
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

        /// <summary>
        /// Returns "ok" and turns the step on for the two recognised commands; anything else,
        /// including null, returns "unknown command" and leaves Enabled as it was.
        /// </summary>
        public string Put(string cmd)
        {
            string returnValue = "unknown command";
            if ((cmd == "algo_read") || (cmd == "algo_lfm"))
            {
                Enabled = true;
                returnValue = "ok";
            }

            return returnValue;

        }
        #endregion

        #region *** High capacity partition management ***
        /// <summary>
        /// Sends one fixed CMD6 argument, waits while the card is busy and then reads the card
        /// status with CMD13. Each CMD6 write in this class follows the same three steps, and any
        /// failure throws a ViperException that stops the Program sequence.
        /// </summary>
        private void SetHighErasegroupDef()
        {
            uint cmdValue = 0x01AF0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue, SdResponseType.R1b);

            // A true result from WaitForCardNotBusy is treated as a timeout, here and in every
            // other busy wait in this class.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                    ("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }

            // CMD13 is addressed with the relative card address from _parms, and its R1 response
            // returns the card status.
            var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);

            // ResponseData[0] holds status bits 7 to 0, so this tests bit 7, which the code
            // reports as a CMD6 switch error; the four status bytes are logged from most to least
            // significant before it throws.
            if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                    cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                    cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                  ("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }




        #endregion

        #region *** Partition management ***

        /// <summary>
        /// Returns true only when all four general purpose sizes in EcsdData, both extended
        /// attribute bytes and the completion bit equal the job values. The enhanced user area and
        /// the eCSD[156] enhanced bits are not compared, so a job that differs only there is
        /// treated as already configured and Program writes nothing.
        /// </summary>
        private bool IsChipAlreadyConfigured()
        {
            // Each size is rebuilt least significant byte first; for example, eCSD[143..145] =
            // 0x00, 0x02, 0x00 gives 0x0200 = 512.
            var currGen1Size = _emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8) + (_emmcEcsd.EcsdData[145] << 16);
            var currGen2Size = _emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8) + (_emmcEcsd.EcsdData[148] << 16);
            var currGen3Size = _emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8) + (_emmcEcsd.EcsdData[151] << 16);
            var currGen4Size = _emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8) + (_emmcEcsd.EcsdData[154] << 16);

            // Masked to bit 0, so it can be compared directly with the byte value of
            // PartSettingCompleted.
            var currCompletedBit = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

            // The enum values already occupy their own nibbles, so the sum is the expected whole
            // register byte; for example, 0x02 + 0x10 = 0x12 for eCSD[52].
            var currExtGen12Attr = (byte)((int)ExtGpp1Attr + (int)ExtGpp2Attr);
            var currExtGen34Attr = (byte)((int)ExtGpp3Attr + (int)ExtGpp4Attr);

            // The console lines print the job values next to the device values to help find a
            // mismatch; they do not affect the result.
            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                        _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} ",
                        _parms.DutId, currExtGen12Attr, currExtGen34Attr);

            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                        _parms.DutId, currGen1Size, currGen2Size, currGen3Size, currGen4Size);
            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X}",
                        _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53]);

            // Any size difference means the device must be programmed; for example, a job size of
            // 4 against a device value of 0 returns false.
            if ((GenPurposePartition1Size != currGen1Size) ||
                (GenPurposePartition2Size != currGen2Size) ||
                (GenPurposePartition3Size != currGen3Size) ||
                (GenPurposePartition4Size != currGen4Size))
            {
                return false;
            }

            // Whole-byte comparison, so a stray value in either nibble of the device byte also
            // counts as a mismatch.
            if ((_emmcEcsd.EcsdData[52] != currExtGen12Attr) ||
                (_emmcEcsd.EcsdData[53] != currExtGen34Attr))
            {
                return false;
            }

            // A device whose flag differs from the job, set or not set, is also treated as not
            // configured; Run then throws if the device flag is already set.
            if ((byte)PartSettingCompleted != currCompletedBit)
            {
                return false;
            }

            // Reached only when every compared field matched.
            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;
        }


        /// <summary>
        /// Sends CMD8 and reads one 512-byte block into EcsdTempData, leaving EcsdData untouched; a
        /// failed read is reported as a timeout.
        /// </summary>
        private void ReadExtCsd()
        {
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None);

            // The returned status is checked only through its Fail flag; on success the buffer
            // holds the fresh register image used by the intermediate verify.
            if (_api.ReadDataEcsd(1, 512, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
            {
                throw new ViperException(ErrorCodes.CommandTimeout, string.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        /// <summary>
        /// Writes the job layout one register byte per CMD6, in this order: enhanced user start
        /// (four bytes), enhanced user size (three bytes), partitions 1 to 4 (three bytes each),
        /// the eCSD[156] enhanced byte, then the eCSD[52] and eCSD[53] extended bytes. Every field
        /// whose value is zero is skipped. Each write waits for busy and checks the CMD13 status,
        /// and a failure throws with the earlier writes already applied.
        /// </summary>
        private void SetupPartition()
        {
            // One buffer is reused for every field; only the entries written just before each loop
            // are sent.
            var cmdValue = new uint[4];


            // The start address and size are sent only when a size is set; Validate requires the
            // start to be zero in that case.
            if (EnhUserDataAreaSize != 0)
            {
                // In each CMD6 argument, the data byte sits in bits 15 to 8 and the register index
                // in bits 23 to 16, with index bytes 0x88 to 0x8B selecting eCSD[136] to
                // eCSD[139]. For example, start 0x00012000 gives 0x03880000, 0x03892000,
                // 0x038A0100 and 0x038B0000.
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ",
                    _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

                // Setting the address backwards Big -> LIttle Endian
                cmdValue[0] = 0x03880000 + ((((EnhUserDataStartAddress >> 0) & 0xFF) << 8));
                cmdValue[1] = 0x03890000 + ((((EnhUserDataStartAddress >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x038A0000 + ((((EnhUserDataStartAddress >> 16) & 0xFF) << 8));
                cmdValue[3] = 0x038B0000 + ((((EnhUserDataStartAddress >> 24) & 0xFF) << 8));

                // The bytes are sent least significant first, one CMD6 each; cnt appears in the
                // error text to show which byte failed.
                for (uint cnt = 0; cnt < 4; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    // Timeout handling matches SetHighErasegroupDef: a true return aborts the
                    // whole sequence.
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }
                    // Status is read after every single byte, so a rejected byte stops the loop
                    // before the next one is sent.
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                            ("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, cnt));
                    }
                }

                // Size bytes go to index 0x8C to 0x8E, which is eCSD[140] to eCSD[142]; for
                // example, size 3 gives 0x038C0300, 0x038D0000 and 0x038E0000.
                cmdValue[0] = 0x038C0000 + (((EnhUserDataAreaSize & 0xFF) << 8));
                cmdValue[1] = 0x038D0000 + ((((EnhUserDataAreaSize >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x038E0000 + ((((EnhUserDataAreaSize >> 16) & 0xFF) << 8));

                // we skipe #3 since we only have 3 bytes
                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);
                        // The message carries the size and the byte counter, so the failing
                        // register can be identified from the log.
                        var strEx = string.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataAreaSize, cnt);
                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, strEx);
                    }
                }

            }



            // Partition 1 uses index 0x8F to 0x91, eCSD[143] to eCSD[145]; for example, size
            // 0x000102 gives 0x038F0200, 0x03900100 and 0x03910000.
            if (GenPurposePartition1Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);
                // Setting the address backwards Big -> LIttle Endian
                cmdValue[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xFF) << 8);
                cmdValue[1] = 0x03900000 + ((((GenPurposePartition1Size >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x03910000 + ((((GenPurposePartition1Size >> 16) & 0xFF) << 8));


                // Three bytes cover the whole 24-bit multiplier; any bits above 23 in the property
                // are never sent.
                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                            ("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, cnt));
                    }
                }

            }

            // Partition 2 uses index 0x92 to 0x94, eCSD[146] to eCSD[148].
            if (GenPurposePartition2Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);
                // Setting the address backwards Big -> LIttle Endian
                cmdValue[0] = 0x03920000 + ((GenPurposePartition2Size & 0xFF) << 8);
                cmdValue[1] = 0x03930000 + ((((GenPurposePartition2Size >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x03940000 + ((((GenPurposePartition2Size >> 16) & 0xFF) << 8));

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                            ("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, cnt));
                    }
                }

            }

            // Partition 3 uses index 0x95 to 0x97, eCSD[149] to eCSD[151].
            if (GenPurposePartition3Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition3Size);
                // Setting the address backwards Big -> LIttle Endian
                cmdValue[0] = 0x03950000 + ((GenPurposePartition3Size & 0xFF) << 8);
                cmdValue[1] = 0x03960000 + ((((GenPurposePartition3Size >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x03970000 + ((((GenPurposePartition3Size >> 16) & 0xFF) << 8));

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                            ("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, cnt));
                    }
                }
            }

            // Partition 4 uses index 0x98 to 0x9A, eCSD[152] to eCSD[154].
            if (GenPurposePartition4Size != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition4Size);
                // Setting the address backwards Big -> LIttle Endian
                cmdValue[0] = 0x03980000 + ((GenPurposePartition4Size & 0xFF) << 8);
                cmdValue[1] = 0x03990000 + ((((GenPurposePartition4Size >> 8) & 0xFF) << 8));
                cmdValue[2] = 0x039A0000 + ((((GenPurposePartition4Size >> 16) & 0xFF) << 8));

                for (uint cnt = 0; cnt < 3; cnt++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[cnt], SdResponseType.R1b);

                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                            ("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }
                    var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);
                    if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                            cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                            cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                        throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                            ("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, cnt));
                    }
                }


            }


            // Each enhanced value is a distinct bit, so the sum equals a bitwise OR; for example,
            // the enhanced user area plus enhanced partition 2 gives 0x01 + 0x04 = 0x05, sent as
            // 0x039C0500 to index 0x9C, which is eCSD[156].
            var attMgtCmd = ((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr);
            // When no area is enhanced, no write is made, so a device byte that is already nonzero
            // is left as it is.
            if (attMgtCmd != 0)
            {

                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, attMgtCmd);
                cmdValue[0] = (uint)(0x039C0000 + ((attMgtCmd) << 8));


                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[0], SdResponseType.R1b);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                        ("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }
                var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);

                if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                        cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                        cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                    throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                        ("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }

            }



            // Both nibbles of eCSD[52], index 0x34, go out in one write; for example, ExtGpp1Attr
            // 0x02 plus ExtGpp2Attr 0x10 gives 0x12 and the argument 0x03341200.
            if ((byte)ExtGpp1Attr != 0 || (byte)ExtGpp2Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, (((uint)(byte)ExtGpp1Attr + (uint)(byte)ExtGpp2Attr) << 8));
                cmdValue[0] = (uint)0x03340000 + (((uint)(byte)ExtGpp1Attr + (uint)(byte)ExtGpp2Attr) << 8);
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[0], SdResponseType.R1b);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                        ("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }
                var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);

                if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                        cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                        cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                    throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                        ("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }

            }


            // Same single write for eCSD[53], index 0x35, combining partitions 3 and 4.
            if ((byte)ExtGpp3Attr != 0 || (byte)ExtGpp4Attr != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, (((uint)(byte)ExtGpp3Attr + (uint)(byte)ExtGpp4Attr) << 8));
                cmdValue[0] = (uint)0x03350000 + (((uint)(byte)ExtGpp3Attr + (uint)(byte)ExtGpp4Attr) << 8);
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue[0], SdResponseType.R1b);

                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                        ("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }
                var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);

                if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId,
                        cmd13response.ResponseData[3], cmd13response.ResponseData[2],
                        cmd13response.ResponseData[1], cmd13response.ResponseData[0]);

                    throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                        ("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
                }

            }
        }

        /// <summary>
        /// Sends one fixed CMD6 argument for the completion flag, followed by the same busy wait
        /// and CMD13 switch-error test used elsewhere. Run calls it only after the intermediate
        /// verify has passed.
        /// </summary>
        private void SetPartCompleted()
        {
            uint cmdValue = 0x019B0100;

            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, cmdValue, SdResponseType.R1b);

            // A timeout here leaves the partition registers written but the flag possibly unset.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.CommandTimeout, string.Format
                   ("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }

            var cmd13response = _api.SendCommand(EmmcCommand.Cmd13SendStatus, (uint)_parms.Rca, SdResponseType.R1);

            if ((cmd13response.ResponseData[0] & 0x80) == 0x80)
            {
                throw new ViperException(ErrorCodes.InvalidAccessRegisterSetting, string.Format
                  ("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }
        }

        /// <summary>
        /// Decodes the partition fields from the given 512-byte image, logs them and compares each
        /// with the job properties in a fixed order. The first mismatch throws VerifyError, so only
        /// one difference is reported per run. Passing checkCompletionBit as false skips the
        /// eCSD[155] comparison, as Run does for the reread taken before the flag is set.
        /// </summary>
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            // Rebuilt least significant byte first; for example, bytes 0x00, 0x20, 0x01, 0x00 give
            // 0x00012000.
            var enhanceUserStart = (ecsdData[136] + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24));
            var enhUserSize = (ecsdData[140] + (ecsdData[141] << 8) + (ecsdData[142] << 16));

            var gpp1size = ecsdData[143] + (ecsdData[144] << 8) + (ecsdData[145] << 16);
            var gpp2Size = ecsdData[146] + (ecsdData[147] << 8) + (ecsdData[148] << 16);
            var gpp3Size = ecsdData[149] + (ecsdData[150] << 8) + (ecsdData[151] << 16);
            var gpp4Size = ecsdData[152] + (ecsdData[153] << 8) + (ecsdData[154] << 16);

            // The masks keep each bit in place, so the values compare directly with the enum byte
            // casts; for example, enhanced partition 2 reads 0x04, equal to
            // (byte)SfValueEnhGpp2.Enhanced.
            var enhancedUser = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);
            var enhanceGpp1 = (byte)(ecsdData[156] & 0x02);
            var enhanceGpp2 = (byte)(ecsdData[156] & 0x04);
            var enhancedGpp3 = (byte)(ecsdData[156] & 0x08);
            var enhanceGpp4 = (byte)(ecsdData[156] & 0x10);

            // Nibbles are not shifted down; a high-nibble code of 2 reads 0x20, which equals
            // (byte)SfValueExtGpp2.NonPersistant0x2.
            var extGpp1 = (byte)(ecsdData[52] & 0x0F);
            var extGpp2 = (byte)(ecsdData[52] & 0xF0);
            var extGpp3 = (byte)(ecsdData[53] & 0x0F);
            var extGpp4 = (byte)(ecsdData[53] & 0xF0);

            // Kept as 0 or 1 for the optional final comparison.
            var completedBit = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);


            // The log lines give the raw device values, so a mismatch can be traced even though
            // the exception reports only the first differing field.
            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}",
               _parms.DutId, enhanceUserStart, enhUserSize, enhancedUser, completedBit);

            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}",
                _parms.DutId, gpp1size, gpp2Size, gpp3Size, gpp4Size);

            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ",
                _parms.DutId, ecsdData[52], ecsdData[53], ecsdData[156]);


            #region ########################### Check Enhanced user area
            // The start address is compared even when no enhanced size is set, so the job and the
            // device must both hold zero then.
            if (EnhUserDataStartAddress != enhanceUserStart)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}",
                         EnhUserDataStartAddress, enhanceUserStart));

            }

            // Sizes are compared as whole multipliers, not in pages.
            if (EnhUserDataAreaSize != enhUserSize)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}",
                         EnhUserDataAreaSize, enhUserSize));

            }

            // The user-area bit is compared as 0 or 1, which matches the enum values directly.
            if ((byte)EnhUSerAttr != enhancedUser)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)EnhUSerAttr, enhancedUser));

            }
            #endregion

            #region ########################### Check partition 1 to 4 size

            // All four sizes are compared, including zero ones, so a partition the job leaves at
            // zero must also be zero on the device.
            if (GenPurposePartition1Size != gpp1size)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}",
                         GenPurposePartition1Size, gpp1size));

            }

            if (GenPurposePartition2Size != gpp2Size)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}",
                         GenPurposePartition2Size, gpp2Size));

            }


            if (GenPurposePartition3Size != gpp3Size)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}",
                         GenPurposePartition3Size, gpp3Size));

            }

            if (GenPurposePartition4Size != gpp4Size)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}",
                         GenPurposePartition4Size, gpp4Size));

            }
            #endregion Check partition 1 to 4 size

            #region ########################### Check Enhanced attribute
            // Enhanced flags are compared in their bit positions 0x02 to 0x10, as extracted above.
            if ((byte)EnhGpp1Attr != enhanceGpp1)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)EnhGpp1Attr, enhanceGpp1));

            }

            if ((byte)EnhGpp2Attr != enhanceGpp2)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)EnhGpp2Attr, enhanceGpp2));

            }

            if ((byte)EnhGpp3Attr != enhancedGpp3)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)EnhGpp3Attr, enhancedGpp3));

            }

            if ((byte)EnhGpp4Attr != enhanceGpp4)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)EnhGpp4Attr, enhanceGpp4));

            }
            #endregion Check Enhanced attribute

            #region ########################### Check Extended attribute

            // Extended attributes are compared as masked nibbles in place, matching the way their
            // enum values are defined.
            if ((byte)ExtGpp1Attr != extGpp1)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)ExtGpp1Attr, extGpp1));

            }

            if ((byte)ExtGpp2Attr != extGpp2)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)ExtGpp2Attr, extGpp2));

            }

            if ((byte)ExtGpp3Attr != extGpp3)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)ExtGpp3Attr, extGpp3));

            }

            if ((byte)ExtGpp4Attr != extGpp4)
            {
                throw new ViperException(ErrorCodes.VerifyError,
                         string.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}",
                         (byte)ExtGpp4Attr, extGpp4));

            }
            #endregion Check Extended attribute

            // Only the final checks after the power cycle, and Verify mode, include the completion
            // flag.
            if (checkCompletionBit)
            {
                if ((byte)PartSettingCompleted != completedBit)
                {
                    throw new ViperException(ErrorCodes.VerifyError,
                             string.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}",
                             (byte)PartSettingCompleted, completedBit));

                }
            }
        }
        #endregion






        #region *** Parameter management *********

        /// <summary>
        /// Loads the enhanced user start, size and attribute from EcsdData into the job properties
        /// and logs them. It returns true when the size is nonzero or the attribute is set, which
        /// tells Run to enable the step.
        /// </summary>
        bool StoreEnhUserParameter()
        {
            var localEnab = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

            // The start is rebuilt least significant byte first from eCSD[136] to eCSD[139].
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[137] << 8);
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[138] << 16);
            EnhUserDataStartAddress += (uint)(_emmcEcsd.EcsdData[139] << 24);

            EnhUserDataAreaSize = _emmcEcsd.EcsdData[140];
            EnhUserDataAreaSize += (uint)(_emmcEcsd.EcsdData[141] << 8);
            EnhUserDataAreaSize += (uint)(_emmcEcsd.EcsdData[142] << 16);

            // Bit 0 becomes 0 or 1, which are exactly Default and Enhanced, so the cast needs no
            // mask value.
            var enhEnabled = (localEnab == 0) ? 0 : 1;
            EnhUSerAttr = (SfValueEnhUser)enhEnabled;


            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, localEnab, EnhUSerAttr);

            // An enhanced bit without a size still counts as configured.
            if ((EnhUserDataAreaSize != 0) || (EnhUSerAttr == SfValueEnhUser.Enhanced))
            {
                return true;
            }

            return false;

        }


        /// <summary>
        /// Loads partition 1 size and attributes from EcsdData. The extended nibble must be 0 to 2,
        /// otherwise InvalidEcsdSetting is thrown and the QC load stops. It returns true only for a
        /// nonzero size, so attributes alone do not enable the step.
        /// </summary>
        bool StoreGen1UserParameter()
        {
            // localEnab is shifted to 0 or 1 and is used only in the log line; the enum is set
            // from the unshifted mask below.
            var localExt = (byte)(_emmcEcsd.EcsdData[52] & 0x0F);
            var localEnab = (byte)((_emmcEcsd.EcsdData[156] & 0x02) >> 1);


            GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
            GenPurposePartition1Size += (uint)(_emmcEcsd.EcsdData[144] << 8);
            GenPurposePartition1Size += (uint)(_emmcEcsd.EcsdData[145] << 16);

            // Converts the device bit to 0x02 rather than 1, because that is the Enhanced value of
            // this enum.
            var enhEnabled = ((_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) != 0) ? (int)ECsd156PartitionEnhancedAttributGpp1Mask : 0;
            EnhGpp1Attr = (SfValueEnhGpp1)enhEnabled;

            // Codes 0 to 2 map to the three enum members; for example, a low nibble of 0x5 throws.
            switch (localExt)
            {
                case 0:
                    ExtGpp1Attr = SfValueExtGpp1.Default;
                    break;

                case 1:
                    ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
                    break;

                case 2:
                    ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
                    break;

                default:
                    var strEx = string.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", localExt);
                    throw new ViperException(ErrorCodes.InvalidEcsdSetting, strEx);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, localEnab, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, localExt, ExtGpp1Attr);

            // Depends on the size alone; an enhanced or extended attribute on an unsized partition
            // returns false.
            if (GenPurposePartition1Size != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as partition 1, but the high nibble of eCSD[52] is shifted down to 0 to 2 for the
        /// switch, then mapped to enum values 0x10 and 0x20 in the high nibble.
        /// </summary>
        bool StoreGen2UserParameter()
        {
            // For example, eCSD[52] = 0x21 gives localExt = 2, which selects NonPersistant0x2 with
            // value 0x20.
            var localExt = (byte)((_emmcEcsd.EcsdData[52] & 0xF0) >> 4);
            var localEnab = (byte)((_emmcEcsd.EcsdData[156] & 0x04) >> 2);

            GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
            GenPurposePartition2Size += (uint)(_emmcEcsd.EcsdData[147] << 8);
            GenPurposePartition2Size += (uint)(_emmcEcsd.EcsdData[148] << 16);


            // Bit 2 becomes the enum value 0x04 rather than 1.
            var enhEnabled = (localEnab != 0) ? (int)ECsd156PartitionEnhancedAttributGpp2Mask : 0;
            EnhGpp2Attr = (SfValueEnhGpp2)enhEnabled;

            switch (localExt)
            {
                case 0:
                    ExtGpp2Attr = SfValueExtGpp2.Default;
                    break;

                case 1:
                    ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
                    break;

                case 2:
                    ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
                    break;

                default:
                    var strEx = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", localExt);
                    throw new ViperException(ErrorCodes.InvalidEcsdSetting, strEx);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, localEnab, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, localExt, ExtGpp2Attr);

            if (GenPurposePartition2Size != 0)
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// Same as partition 1, reading the low nibble of eCSD[53] and the sizes in eCSD[149] to
        /// eCSD[151]; an invalid nibble throws.
        /// </summary>
        bool StoreGen3UserParameter()
        {
            var localExt = (byte)(_emmcEcsd.EcsdData[53] & 0x0F);
            var localEnab = (byte)((_emmcEcsd.EcsdData[156] & 0x08) >> 3);

            GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
            GenPurposePartition3Size += (uint)(_emmcEcsd.EcsdData[150] << 8);
            GenPurposePartition3Size += (uint)(_emmcEcsd.EcsdData[151] << 16);

            // Bit 3 becomes the enum value 0x08.
            var enhEnabled = (localEnab != 0) ? (int)ECsd156PartitionEnhancedAttributGpp3Mask : 0;
            EnhGpp3Attr = (SfValueEnhGpp3)enhEnabled;

            switch (localExt)
            {
                case 0:
                    ExtGpp3Attr = SfValueExtGpp3.Default;
                    break;

                case 1:
                    ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
                    break;

                case 2:
                    ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
                    break;

                default:
                    var strEx = string.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", localExt);
                    throw new ViperException(ErrorCodes.InvalidEcsdSetting, strEx);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, localEnab, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, localExt, ExtGpp3Attr);


            if (GenPurposePartition3Size != 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same as partition 2, reading the high nibble of eCSD[53] and the sizes in eCSD[152] to
        /// eCSD[154]; an invalid nibble throws.
        /// </summary>
        bool StoreGen4UserParameter()
        {
            var localExt = (byte)((_emmcEcsd.EcsdData[53] & 0xF0) >> 4);
            var localEnab = (byte)((_emmcEcsd.EcsdData[156] & 0x10) >> 4);

            GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
            GenPurposePartition4Size += (uint)(_emmcEcsd.EcsdData[153] << 8);
            GenPurposePartition4Size += (uint)(_emmcEcsd.EcsdData[154] << 16);

            // Bit 4 becomes the enum value 0x10.
            var enhEnabled = (localEnab != 0) ? (int)ECsd156PartitionEnhancedAttributGpp4Mask : 0;
            EnhGpp4Attr = (SfValueEnhGpp4)enhEnabled;


            switch (localExt)
            {
                case 0:
                    ExtGpp4Attr = SfValueExtGpp4.Default;
                    break;

                case 1:
                    ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
                    break;

                case 2:
                    ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
                    break;

                default:
                    var strEx = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", localExt);
                    throw new ViperException(ErrorCodes.InvalidEcsdSetting, strEx);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, localEnab, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, localExt, ExtGpp4Attr);


            if (GenPurposePartition4Size != 0)
            {
                return true;
            }

            return false;

        }

        #endregion


    }
}
