/*
 * Brings the eMMC partitioning registers (enhanced user area start and size, four general-purpose
 * partition sizes, the enhanced bits in eCSD[156], the extended nibbles in eCSD[52] and eCSD[53],
 * and the completion bit in eCSD[155]) in line with a job's configured properties, or checks them.
 * Run branches on the job type. For SetAll it checks device support and current state, writes each
 * register byte with CMD6 followed by a busy wait and a CMD13 status check, re-reads the eCSD,
 * sets the completion bit, power-cycles through the injected steps and verifies again. For
 * AllowChange it copies the device's values back into the properties. Validate checks the property
 * combination against device limits held in _parms and writes derived page counts back into it.
 * Run reads the eCSD image in _emmcEcsd and never resets the properties, so it acts on whatever
 * Validate or AllowChange last left there.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Xml.Serialization;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using AlgoFoundation;
using ViperExceptions;
using AlbeRo.Viper.DriverBase;
using AlbeRo.Logger;

namespace Emmc450
{
    /// <summary>
    /// One configurable job step. The public properties hold the wanted partition layout, and the
    /// private fields hold the device access and the helper steps passed in at construction, which
    /// are never replaced afterwards.
    /// </summary>
    [Serializable]
    public class Emmc450Ecsd52_136_156PartitionConfigNoEnhancment : IRun, IOperation
    {
        /// <summary>
        /// The three low bits of eCSD[160] are compared as one group, and SetAll goes on only when
        /// the masked value equals 0x05.
        /// </summary>
        private const byte ECsd160PartitionSupportMask = 0x07;
        /// <summary>
        /// Keeps bits 4:0 of eCSD[156], the five enhanced flags, so IsChipAlreadyConfigured can
        /// compare them with the sum of the five enhanced enums.
        /// </summary>
        private const byte ECsd156PartitionAttributeMask = 0x1F;
        /// <summary>
        /// Bit 0 of eCSD[155]. SetAll refuses to write when it is already set, and AllowChange
        /// turns it into PartSettingCompleted.
        /// </summary>
        private const byte ECsd155PartitionSettingCompletedMask = 0x01;
        /// <summary>
        /// These single-bit masks equal the Enhanced value of the matching enum (GPP2 is 0x04 in
        /// both), so a masked byte can be cast straight to the enum without shifting.
        /// </summary>
        private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
        private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
        private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
        private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
        private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;
        /// <summary>
        /// Low and high nibble of eCSD[52]. A high-nibble value has to be shifted right by 4 to
        /// give the 0..2 field value that the switch in StoreGen2UserParameter expects.
        /// </summary>
        private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
        private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xf0;
        /// <summary>
        /// Same nibble split for eCSD[53], covering GPP3 in the low nibble and GPP4 in the high
        /// one.
        /// </summary>
        private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
        private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xf0;

        /// <summary>
        /// Each Enhanced value is the bit's own weight in eCSD[156], so adding the five enhanced
        /// enums gives the register byte. For example, user area plus GPP2 gives 0x01 + 0x04 =
        /// 0x05.
        /// </summary>
        public enum SfValueEnhUser
        {
            [Description("0x0: Default ")]
            Default,
            [Description("0x1: Set Enhanced attribute in User Data Area.")]
            Enhanced = 0x01
        }

        /// <summary>
        /// The description gives the field value 0x1, but the enum holds the in-register bit weight
        /// 0x02, which the casts in VerifyPartitionSettings and the sum in SetupPartition depend
        /// on.
        /// </summary>
        public enum SfValueEnhGpp1
        {
            [Description("0x0: Default ")]
            Default,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
            Enhanced = 0x02
        }

        /// <summary>
        /// Bit 2 of eCSD[156]. The value 0x04 is also ECsd156PartitionEnhancedAttributGpp2Mask.
        /// </summary>
        public enum SfValueEnhGpp2
        {
            [Description("0x0: Default ")]
            Default,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
            Enhanced = 0x04
        }

        /// <summary>
        /// Bit 3 of eCSD[156]. The value 0x08 is also ECsd156PartitionEnhancedAttributGpp3Mask.
        /// </summary>
        public enum SfValueEnhGpp3
        {
            [Description("0x0: Default ")]
            Default,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
            Enhanced = 0x08
        }

        /// <summary>
        /// Bit 4 of eCSD[156]. The value 0x10 is also ECsd156PartitionEnhancedAttributGpp4Mask.
        /// </summary>
        public enum SfValueEnhGpp4
        {
            [Description("0x0: Default ")]
            Default,
            [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
            Enhanced = 0x10
        }

        /// <summary>
        /// These values go into the low nibble of eCSD[52] unchanged, so 1 and 2 are both the field
        /// value and the register value.
        /// </summary>
        public enum SfValueExtGpp1
        {
            [Description("0x0: Default - no extended attribute ")]
            Default,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x0001,
            [Description("0x2: Non-persistent")]
            NonPersistent0X2 = 0x0002
        }

        /// <summary>
        /// These values are already shifted into the high nibble of eCSD[52], so adding ExtGpp1Attr
        /// gives the whole byte. For example, SystemCode for GPP1 and NonPersistant for GPP2 give
        /// 0x01 + 0x20 = 0x21.
        /// </summary>
        public enum SfValueExtGpp2
        {
           [Description("0x0: Default - no extended attribute ")]
            Default,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x0010,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x0020
        }

        /// <summary>
        /// Same layout as the GPP1 enum, but for the low nibble of eCSD[53].
        /// </summary>
        public enum SfValueExtGpp3
        {
            [Description("0x0: Default - no extended attribute ")]
            Default,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x0001,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x0002
        }

        /// <summary>
        /// Shifted into the high nibble of eCSD[53] like the GPP2 enum, so it adds to ExtGpp3Attr
        /// to form the eCSD[53] byte.
        /// </summary>
        public enum SfValueExtGpp4
        {
            [Description("0x0: Default - no extended attribute ")]
            Default,
            [Description("0x1: System code")]
            SystemCode0x1 = 0x0010,
            [Description("0x2: Non-persistant")]
            NonPersistant0x2 = 0x0020
        }

        /// <summary>
        /// 0 and 1 match the masked bit 0 of eCSD[155], which lets IsChipAlreadyConfigured and
        /// VerifyPartitionSettings cast the masked byte straight to this enum.
        /// </summary>
        public enum SfValuePartCompleted
        {
            [Description("0x0: Default - device partition setup will NOT be completed")]
            Default,
            [Description("0x1: Notify device that the partition setup has been completed")]
            NotifyDevice0x1
        }

        /// <summary>
        /// One logger shared by all instances of the class. It is used for the per-DUT progress and
        /// status lines.
        /// </summary>
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

        /// <summary>
        /// Sends CMD6, CMD8 and CMD13, waits for busy to clear and reads the eCSD data block.
        /// </summary>
        private readonly ISdApi _api;    
        /// <summary>
        /// Supplies the DUT id, job and load type, busy timeout, RCA and device size limits.
        /// Validate also writes the computed partition page counts and usable user size back into
        /// it.
        /// </summary>
        private readonly EmmcParameters _parms;
        /// <summary>
        /// EcsdData is read as the device's current register image. EcsdTempData receives the fresh
        /// read that ReadExtCsd does in the middle of SetAll.
        /// </summary>
        private readonly EmmcEcsdAndCo _emmcEcsd;
        /// <summary>
        /// The power-down, power-up and init-card steps are run in that order in SetAll once the
        /// completion bit is written.
        /// </summary>
        private readonly IRun _powerDown;
        private readonly IRun _powerUp;
        private readonly IRun _initCard;

        /// <summary>
        /// Returns a constant true.
        /// </summary>
        public bool Optional
        {
            get { return true; }
        }

        /// <summary>
        /// Set from configuration, by the algo_read and algo_lfm commands in Put, and by
        /// AllowChange. Run does not read this flag. Validate only uses it to add an informational
        /// note.
        /// </summary>
        [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable", Order = 800, Description = "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
        public bool Enabled { get; set; }

        /// <summary>
        /// Constant display name.
        /// </summary>
        public string Name
        {
            get { return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup "; }
        }

        /// <summary>
        /// True because SetAll writes eCSD registers and power-cycles the device.
        /// </summary>
        public bool ModifiesDevice
        {
            get { return true; }
        }

        /// <summary>
        /// Constant true.
        /// </summary>
        public bool RunSerial
        {
            get { return true; }
        }

        /// <summary>
        /// Sent as four bytes to eCSD[136..139], low byte first. When an enhanced size is set,
        /// Validate requires it to be a multiple of 1024 * HighCapEraseUnitSize *
        /// HighCapWriteProtGroupeSize.
        /// </summary>
        [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)", Order = 310, Format = ConfigurationPresentation.Hex,
            Description = "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ",
            GroupName = "Enhanced User Data Area setup -")]
        public UInt32 EnhUserDataStartAddress { get; set; }

        /// <summary>
        /// Excluded from XML serialization. Zero means no enhanced area: SetupPartition skips the
        /// start and size writes, and Validate then requires the start address and user attribute
        /// to stay at their defaults. Only the low 24 bits are sent, to eCSD[140..142].
        /// </summary>
        [XmlIgnore]
        public UInt32 EnhUserDataAreaSize { get; set; }

        /// <summary>
        /// Sent as part of the summed eCSD[156] byte. Validate requires it to be Enhanced exactly
        /// when EnhUserDataAreaSize is nonzero.
        /// </summary>
        [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)", Order = 310,
            Description = "eCSD[156] - Bit 0: Set enhanced attribute for User Area", GroupName = "Enhanced User Data Area setup -")]
        public SfValueEnhUser EnhUSerAttr { get; set; }

        /// <summary>
        /// A 24-bit multiplier sent to eCSD[143..145]. Validate turns it into pages as value * 1024
        /// * erase unit * write-protect group, doubled when EnhGpp1Attr is Enhanced.
        /// </summary>
        [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)", Order = 300, Format = ConfigurationPresentation.Hex,
            Description = "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            GroupName = "General Purpose Partition 1 setup -")]
        public UInt32 GenPurposePartition1Size { get; set; }

        /// <summary>
        /// Validate rejects it together with a non-default ExtGpp1Attr, and also when the GPP1 size
        /// is zero.
        /// </summary>
        [Configurable("eCSD[156] - Bit 1: Enhanced attribute in Genral Purpose Partition 1 - ENH_1 (R/W)", Order = 310,
           Description = "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1", GroupName = "General Purpose Partition 1 setup -")]
        public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

        /// <summary>
        /// Added into the eCSD[52] byte together with ExtGpp2Attr. Only allowed when GPP1 has a
        /// size and is not enhanced.
        /// </summary>
        [Configurable("eCSD[52] - Bit 0-3: Extended attribute for Genral Purpose Partition 1 - EXT_1 (R/W)", Order = 300,
           Description = "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1", GroupName = "General Purpose Partition 1 setup -")]
        public SfValueExtGpp1 ExtGpp1Attr { get; set; }

        /// <summary>
        /// A 24-bit multiplier sent to eCSD[146..148], converted the same way as GPP1 in Validate.
        /// </summary>
        [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)", Order = 300, Format = ConfigurationPresentation.Hex,
            Description = "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            GroupName = "General Purpose Partition 2 setup -")]
        public UInt32 GenPurposePartition2Size { get; set; }

        /// <summary>
        /// Bit 2 of the summed eCSD[156] byte. Excluded together with ExtGpp2Attr and needs a
        /// nonzero GPP2 size.
        /// </summary>
        [Configurable("eCSD[156] - Bit 2: Enhanced attribute in Genral Purpose Partition 2 - ENH_2 (R/W)", Order = 310,
           Description = "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2", GroupName = "General Purpose Partition 2 setup -")]
        public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

        /// <summary>
        /// The high-nibble value, already shifted, that is added to ExtGpp1Attr for eCSD[52].
        /// </summary>
        [Configurable("eCSD[52] - Bit 4-7: Extended attribute for Genral Purpose Partition 2 - EXT_2 (R/W)", Order = 300,
           Description = "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2", GroupName = "General Purpose Partition 2 setup -")]
        public SfValueExtGpp2 ExtGpp2Attr { get; set; }

        /// <summary>
        /// A 24-bit multiplier sent to eCSD[149..151].
        /// </summary>
        [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)", Order = 300, Format = ConfigurationPresentation.Hex,
            Description = "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            GroupName = "General Purpose Partition 3 setup -")]
        public UInt32 GenPurposePartition3Size { get; set; }

        /// <summary>
        /// Bit 3 of the summed eCSD[156] byte.
        /// </summary>
        [Configurable("eCSD[156] - Bit 3: Enhanced attribute in Genral Purpose Partition 3 - ENH_3 (R/W)", Order = 310,
           Description = "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3", GroupName = "General Purpose Partition 3 setup -")]
        public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

        /// <summary>
        /// The low-nibble value for eCSD[53], added to ExtGpp4Attr.
        /// </summary>
        [Configurable("eCSD[53] - Bit 0-3: Extended attribute for Genral Purpose Partition 3 - EXT_3 (R/W)", Order = 300,
           Description = "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3", GroupName = "General Purpose Partition 3 setup -")]
        public SfValueExtGpp3 ExtGpp3Attr { get; set; }

        /// <summary>
        /// A 24-bit multiplier sent to eCSD[152..154].
        /// </summary>
        [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)", Order = 300, Format = ConfigurationPresentation.Hex,
            Description = "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
            GroupName = "General Purpose Partition 4 setup -")]
        public UInt32 GenPurposePartition4Size { get; set; }

        /// <summary>
        /// Bit 4 of the summed eCSD[156] byte.
        /// </summary>
        [Configurable("eCSD[156] - Bit 4: Enhanced attribute in Genral Purpose Partition 4 - ENH_4 (R/W)", Order = 310,
           Description = "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4", GroupName = "General Purpose Partition 4 setup -")]
        public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

        /// <summary>
        /// The high-nibble value, already shifted, for eCSD[53].
        /// </summary>
        [Configurable("eCSD[53] - Bit 4-7: Extended attribute for Genral Purpose Partition 4 - EXT_4 (R/W)", Order = 300,
           Description = "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4", GroupName = "General Purpose Partition 4 setup -")]
        public SfValueExtGpp4 ExtGpp4Attr { get; set; }

        /// <summary>
        /// SetAll writes the completion bit whatever this holds. The value is only compared by
        /// IsChipAlreadyConfigured and the final verification, and Validate requires
        /// NotifyDevice0x1 whenever any area size is nonzero.
        /// </summary>
        [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partiton configuration has been completed - PARTITON_SETTING_COMPLETED (R/W)", Order = 300,
            Description = "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
        public SfValuePartCompleted PartSettingCompleted { get; set; }

        /// <summary>
        /// Keeps the six collaborators and starts from a layout with no partitions and no
        /// attributes. That layout matches an unpartitioned device, so CheckAll on a fresh instance
        /// expects all-zero fields.
        /// </summary>
        public Emmc450Ecsd52_136_156PartitionConfigNoEnhancment(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
            IRun powerDown, IRun powerUp, IRun initCard)
        {
            _api = api;
            _parms = parms;
            _emmcEcsd = emmcEcsd;
            _powerDown = powerDown;
            _powerUp = powerUp;
            _initCard = initCard;

            // These assignments give the same values as the field defaults, because every enum's
            // Default is 0.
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
        }

        /// <summary>
        /// Runs the step for the current job type. Job types other than the four cases do nothing,
        /// because the switch has no default branch.
        /// </summary>
        public void Run()
        {
            // Every branch reads _emmcEcsd.EcsdData as it is when Run starts. Only SetAll sends
            // commands to the device.
            switch (_parms.JobType)
            {
                // Leaves the device untouched and only logs.
                case EcsdJobOperation.ClearAll:
                    // Do nothing for this operation - 
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    break;
                // SetAll order: support check, early exit when the device already matches, refusal
                // when the completion bit is set, then write, re-read, verify without the
                // completion bit, set the bit, power-cycle and verify again.
                case EcsdJobOperation.SetAll:

                    // Checking device - operation is allowed
                    if (0x05 != (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))
                    {
                        // A support value other than 0x05, for example 0x01, aborts before any
                        // command is sent. The JobParameterParsing error code is used.
                        var ex = string.Format("eCSD[160] Partiton features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ", 0x05, (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));
                        throw new ViperException(ErrorCodes.JobParameterParsing, ex);
                    }

                    // Do nothing if device is already configured as required
                    if (IsChipAlreadyConfigured())
                        return;

                    // Check partition setting has been completed
                    if (ECsd155PartitionSettingCompletedMask == (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                    {
                        // This check comes after IsChipAlreadyConfigured, so a device whose flag
                        // is set passes silently when it already matches the job, and fails with
                        // DriverError only when it differs.
                        var ex = string.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ", 0x00, (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));
                        throw new ViperException(ErrorCodes.DriverError, ex);
                    }

                    // Setup partitions on device
                    SetHighErasegroupDef();
                    // SetHighErasegroupDef has run just before. Each register write inside
                    // SetupPartition throws on timeout or switch error, so a failure leaves the
                    // earlier bytes written and the completion bit unset.
                    SetupPartition();
                    // The fresh read goes into EcsdTempData, so EcsdData still holds the state
                    // from before the writes.
                    ReadExtCsd();
                    // false skips the eCSD[155] comparison, because the completion bit has not
                    // been written yet.
                    VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);
                    // Writing the bit only after verification means a mismatched layout throws
                    // before it is committed.
                    SetPartCompleted();
                    // Cycle power to allow the firmware to format partition setup
                    Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                    // The three steps run strictly in this order, and any exception they throw
                    // ends Run without the final check.
                    _powerDown.Run();
                    _powerUp.Run();
                    _initCard.Run();
                    // Checking device from partition setup operation
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                case EcsdJobOperation.CheckAll:
                    // Only compares. It throws NotEqual at the first field that differs from the
                    // properties.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                // Only AlgorithmLoad copies device values. Any other load type leaves the
                // properties and Enabled as configured.
                case EcsdJobOperation.AllowChange:
                    // Read current values from eMMC device to feed the config structs with data

                    if (_parms.LoadType == LoadOperationFlag.AlgorithmLoad)
                    {
                        // Do just in case loading the job not from GUI
                        // save data from chip for next job
                        bool storeParam = false;

                        // Taken straight from bit 0 of eCSD[155]. A set bit on its own is enough
                        // to enable the step below.
                        PartSettingCompleted = ((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0) ?
                            SfValuePartCompleted.Default : SfValuePartCompleted.NotifyDevice0x1;

                        // |= rather than || makes all five Store methods run, so every property
                        // gets overwritten. A short-circuit would skip the later partitions once
                        // one returned true. Any of them can throw on an extended value above 2.
                        storeParam |= StoreEnhUserParameter();
                        storeParam |= StoreGen1UserParameter();
                        storeParam |= StoreGen2UserParameter();
                        storeParam |= StoreGen3UserParameter();
                        storeParam |= StoreGen4UserParameter();

                        // Enabled becomes true when any area reports a setup or the completion bit
                        // is set, and false otherwise.
                        if (storeParam || PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1) {

                            Logger.Info("   DUT{0} - Partition Setup operation is ENABLED ", _parms.DutId);
                            Enabled = true;
                        }
                        else {
                            // A device with no partition data disables the step for the job that
                            // gets saved.
                            Logger.Info("   DUT{0} - Partition Setup operation is DISABLED ", _parms.DutId);
                            Enabled = false;
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Returns true when at least one blocking problem was found. Checks do not stop at the
        /// first error: each adds a DriverValidationError carrying a register-related id. Sizes are
        /// compared as page counts of multiplier * 1024 * HighCapEraseUnitSize *
        /// HighCapWriteProtGroupeSize. With an erase unit of 4 and a group of 8, one unit is 32768
        /// pages. As side effects it stores nonzero GPP page counts and the remaining user size in
        /// _parms.
        /// </summary>
        public bool Validate(Collection<DriverValidationError> errors)
        {
            // Set by every error below except the closing informational note when Enabled is
            // false.
            bool hasErrors = false;

            // check egXM_SIZE_MULT * eCSD[221] * eCSD[224] not exceed EXT_CSD.SEC_COUNT

            // Enhanced User Data Area
            long enhUserDataAreaSize = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize;

            // The start address and attribute checks only apply when an enhanced area is
            // requested (the completion check also applies to any GPP size, further below). With
            // size zero, the else branch requires the start address and attribute to be left at
            // their defaults.
            if (enhUserDataAreaSize != 0)
            {
                // Calculate Enhanced User Data Area Size to exceed the number of user pages from
                // the device
                if ((long)EnhUserDataAreaSize > _parms.EnhUserDataAreaMaxSize)
                {
                    // Compares the raw multiplier, not the page count, with
                    // EnhUserDataAreaMaxSize. A value of 5 against a maximum of 4 adds this error.
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.EnhancedUserDataAreaSize,
                        string.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ", EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));

                    hasErrors = true;
                }

                // Calculate Enhanced User Data Address must start on Start address of High-Capacity-Memory to 
                // exceed the number of user pages from the device
                if ((long)EnhUserDataStartAddress % (1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize) != 0)
                {
                    // With a block of 32768 pages, a start of 65536 passes, while 40000 fails
                    // because 40000 % 32768 = 7232.
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.EnhancedUserDataAreaSize,
                        string.Format("eCSD[139:136]: The Enhanced User Area Start Address is not alligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ",(1024L * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize))));
                    hasErrors = true;
                }

                // Calculate Enhanced User Data Address to exceed the number of user pages from
                // the device
                if ((long)EnhUserDataStartAddress > _parms.NumUserPages)
                {
                    // Checks the start alone against the device's user pages.
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.EnhancedUserDataAreaSize,
                        string.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}", EnhUserDataStartAddress, _parms.NumUserPages)));
                    hasErrors = true;
                }

                // Calculate Enhanced User Data Address + Size to exceed the number of user pages from
                // the device
                if (((long)EnhUserDataStartAddress + enhUserDataAreaSize) > _parms.NumUserPages)
                {
                    // Start plus page count must fit. For example, start 983040 (30 blocks,
                    // aligned and below 1,000,000 pages) plus 65536 pages gives 1,048,576, which
                    // exceeds 1,000,000 and adds this error.
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.EnhancedUserDataAreaSize,
                        string.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ", EnhUserDataStartAddress,EnhUserDataAreaSize*1024*_parms.HighCapEraseUnitSize*_parms.HighCapWriteProtGroupeSize,  _parms.NumUserPages)));
                    hasErrors = true;
                }

                // A nonzero enhanced size requires the enhanced user attribute.
                if (SfValueEnhUser.Default == EnhUSerAttr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.ApplyEnhancedUserAreaAttribute,
                        string.Format("eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' ")));
                    hasErrors = true;
                }

                // With an enhanced area, the completion bit must be selected. The later check
                // covers the case of GPP sizes without an enhanced area.
                if (SfValuePartCompleted.Default == PartSettingCompleted)
                {
                    errors.Add(new DriverValidationError((int)EmmcRegLocations.Ecsd155,
                        string.Format("eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' ")));
                    hasErrors = true;
                }
            }
            else
            {
                // With no enhanced size, the start address must be zero.
                if (EnhUserDataStartAddress != 0x00)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.EnhancedUserDataAreaStartAddr + 3,
                        string.Format("eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size")));
                    hasErrors = true;
                }

                // With no enhanced size, the user attribute must stay Default.
                if (SfValueEnhUser.Default != EnhUSerAttr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionEnhancedAttribut,
                        string.Format("eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. ")));
                    hasErrors = true;
                }
            }

            // General Purpose Partition 1
            long genPurposePartitionSize1 = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1);

            // Example: a multiplier of 3 with 32768 pages per unit gives 98304 pages, and 196608
            // when EnhGpp1Attr is Enhanced. A zero size skips the store into _parms, so
            // GenPurposePartSize1 keeps whatever it held before.
            if (genPurposePartitionSize1 != 0)
            {
                // The stored value is the page count, including the doubling for enhanced.
                _parms.GenPurposePartSize1 = genPurposePartitionSize1;

                // Each partition on its own must fit within the device's user pages. The combined
                // check follows later.
                if (genPurposePartitionSize1 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionSize1,
                        string.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}", genPurposePartitionSize1, _parms.NumUserPages)));
                    hasErrors = true;
                }

                // A partition may carry the enhanced bit or an extended attribute, but not both.
                if ((SfValueEnhGpp1.Default != EnhGpp1Attr) && (SfValueExtGpp1.Default != ExtGpp1Attr))
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 1,
                        string.Format("eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    hasErrors = true;
                }
            }
            else
            {
                // With no size, neither attribute may be set. Each one gets its own error.
                if (SfValueEnhGpp1.Default != EnhGpp1Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionEnhancedAttribut,
                        string.Format("eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size")));
                    hasErrors = true;
                }
                // A non-default extended attribute also needs a size.
                if (SfValueExtGpp1.Default != ExtGpp1Attr) 
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut,
                        string.Format("eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size")));
                    hasErrors = true;
                }
            }

            // General Purpose Partition 2
            long genPurposePartitionSize2 = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1);

            // Same rules as GPP1, applied to GPP2's page count.
            if (genPurposePartitionSize2 != 0)
            {
                // Skipped when the size is zero, like GPP1.
                _parms.GenPurposePartSize2 = genPurposePartitionSize2;

                if (genPurposePartitionSize2 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionSize1 + 3,
                        string.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}", genPurposePartitionSize2, _parms.NumUserPages)));
                    hasErrors = true;
                }
                // Enhanced and extended are mutually exclusive for GPP2 as well.
                if ((SfValueEnhGpp2.Default != EnhGpp2Attr) && (SfValueExtGpp2.Default != ExtGpp2Attr))
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 1,
                        string.Format("eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    hasErrors = true;
                }

            }
            else
            {
                if (SfValueEnhGpp2.Default != EnhGpp2Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionEnhancedAttribut,
                        string.Format("eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size")));
                    hasErrors = true;
                }
                if (SfValueExtGpp2.Default != ExtGpp2Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut,
                        string.Format("eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size")));
                    hasErrors = true;
                }
            }

            // General Purpose Partition 3
            long genPurposePartitionSize3 = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1);

            // Same rules as GPP1 for GPP3. Its size error id is offset by 6 from
            // GeneralPurposePartitionSize1.
            if (genPurposePartitionSize3 != 0)
            {
                _parms.GenPurposePartSize3 = genPurposePartitionSize3;

                if (genPurposePartitionSize3 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionSize1 + 6,
                        string.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}", genPurposePartitionSize3, _parms.NumUserPages)));
                    hasErrors = true;
                }
                // Enhanced and extended are mutually exclusive for GPP3.
                if ((SfValueEnhGpp3.Default != EnhGpp3Attr) && (SfValueExtGpp3.Default != ExtGpp3Attr))
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 2,
                        string.Format("eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    hasErrors = true;
                }
            }
            else
            {
                if (SfValueEnhGpp3.Default != EnhGpp3Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionEnhancedAttribut,
                        string.Format("eCSD[156] Bit 2: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size")));
                    hasErrors = true;
                }
                if (SfValueExtGpp3.Default != ExtGpp3Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 1,
                        string.Format("eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size")));
                    hasErrors = true;
                }
            }

            // General Purpose Partition 4
            long genPurposePartitionSize4 = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize
                * (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1);

            // Same rules as GPP1 for GPP4, with a size error id offset by 9.
            if (genPurposePartitionSize4 != 0)
            {
                _parms.GenPurposePartSize4 = genPurposePartitionSize4;

                if (genPurposePartitionSize4 > _parms.NumUserPages)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionSize1 + 9,
                        string.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}", genPurposePartitionSize4, _parms.NumUserPages)));
                    hasErrors = true;
                }
                // Enhanced and extended are mutually exclusive for GPP4.
                if ((SfValueEnhGpp4.Default != EnhGpp4Attr) && (SfValueExtGpp4.Default != ExtGpp4Attr))
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 2,
                        string.Format("eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection")));
                    hasErrors = true;
                }
            }
            else
            {
                if (SfValueEnhGpp4.Default != EnhGpp4Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionEnhancedAttribut,
                        string.Format("eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size")));
                    hasErrors = true;
                }
                if (SfValueExtGpp4.Default != ExtGpp4Attr)
                {
                    errors.Add(new DriverValidationError((int)SdCmd6ParamMask.GeneralPurposePartitionExtendedAttribut + 1,
                        string.Format("eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size")));
                    hasErrors = true;
                }
            }

            // check all size
            long genPurposePartitionSizeAll = enhUserDataAreaSize + genPurposePartitionSize1 + genPurposePartitionSize2 + genPurposePartitionSize3 + genPurposePartitionSize4;

            // Sums the enhanced user area and the four GPP page counts, with enhanced GPPs
            // doubled. Example: 65536 + 196608 = 262144 against 1,000,000 user pages fits, and
            // UsableUserPartitionSize becomes 737,856. On overflow of the device size the usable
            // size is not updated.
            if (genPurposePartitionSizeAll > _parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(513,
                    string.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}", genPurposePartitionSizeAll, _parms.NumUserPages)));
                hasErrors = true;
            }
            else
            {
                // Setup the size for user data partition later on for python PRQs
                _parms.UsableUserPartitionSize = _parms.NumUserPages - genPurposePartitionSizeAll;
            }

            // Run always sets the completion flag, so any partition size needs it selected (the
            // enhanced-area branch above reports it for the enhanced user area).
            if ((enhUserDataAreaSize == 0) && (genPurposePartitionSize1 + genPurposePartitionSize2 + genPurposePartitionSize3 + genPurposePartitionSize4 != 0) &&
                (SfValuePartCompleted.Default == PartSettingCompleted))
            {
                // Covers GPP sizes without an enhanced user area, which the enhanced branch above
                // does not reach, so a GPP-only layout still needs the completion selection.
                errors.Add(new DriverValidationError((int)EmmcRegLocations.Ecsd155,
                    string.Format("eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' ")));
                hasErrors = true;
            }

            // if partitioning operation is not enable
            if (!Enabled)
            {
                // Not sent anything
                if ((EnhUserDataAreaSize != 0x00) ||
                    (GenPurposePartition1Size != 0x00) ||
                    (GenPurposePartition2Size != 0x00) ||
                    (GenPurposePartition3Size != 0x00) ||
                    (GenPurposePartition4Size != 0x00))
                {
                    // An informational entry only: hasErrors stays as it was, so this note alone
                    // does not fail validation.
                    errors.Add(new DriverValidationError((int)EmmcRegLocations.Ecsd52, "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
                }
            }
         

            // true means the configuration should be rejected.
            return hasErrors;
        }

        /// <summary>
        /// Adds no errors and reports no failure.
        /// </summary>
        public virtual bool Test(Collection<DriverValidationError> errors)
        {
            return false;
        }

        #region Dummy

        /// <summary>
        /// Returns null for any input.
        /// </summary>
        public byte[] GetData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Returns null for any input.
        /// </summary>
        public byte[] PutData(byte[] dat)
        {
            return null;
        }

        /// <summary>
        /// Returns null for any message.
        /// </summary>
        public string Get(string msg)
        {
            // Empty
            return null;
        }

        /// <summary>
        /// Only the exact, case-sensitive strings algo_read and algo_lfm are accepted. They switch
        /// Enabled on and return "ok". Anything else returns "unknown command" and leaves Enabled
        /// as it was.
        /// </summary>
        public string Put(string cmd)
        {
            var res = "unknown command";
            // A null cmd just fails both comparisons and gives the unknown-command reply.
            if (cmd == "algo_read" || cmd == "algo_lfm")
            {
                Enabled = true;
                res = "ok";
            }
            return res;
        }

        #endregion

        #region "Private Methods"

        // CMD6 - Set bits - eCSD[175] bit0 - ERASE_GROUP_DEF
        private void SetHighErasegroupDef()
        {
            // Read with the access << 24 + index << 16 + value << 8 layout described above
            // SetupPartition: access 0x01, index 0xAF, value 0x01. SetAll sends it before any
            // partition register is written.
            const uint arg = 0x01AF0100;   // Set High-density erase group definition
            // A long response with CRC is requested for CMD6. The response itself is not
            // inspected; status is checked through CMD13 afterwards.
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.LongCrc, false);
            // A true return from WaitForCardNotBusy is treated as a timeout and raises
            // DriverTimeOut.
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
            }
            // CMD13 is addressed with the card's RCA. Only the SwitchError bit of ResponseData[0]
            // is tested, and the four response words are logged from index 3 down to 0 before
            // throwing.
            var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
            if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
            }
        }

        // check if chip is already configured according to the input from job file
        private bool IsChipAlreadyConfigured() {

            // Returns true only when the four GPP multipliers, the whole eCSD[52] and eCSD[53]
            // bytes, bits 4:0 of eCSD[156] and the completion bit all equal the job's values. The
            // enhanced user start address and size are not compared. Each size is assembled low
            // byte first, so bytes 0x10, 0x02, 0x00 give 0x210 = 528.
            long chipGppSize1 = _emmcEcsd.EcsdData[(UInt32)eMMC143PartitioningSupport.GP_SIZE_MULT_GP1]
                + (_emmcEcsd.EcsdData[(UInt32)eMMC144PartitioningSupport.GP_SIZE_MULT_GP1] << 8)
                + (_emmcEcsd.EcsdData[(UInt32)eMMC145PartitioningSupport.GP_SIZE_MULT_GP1] << 16);
            long chipGppSize2 = _emmcEcsd.EcsdData[(UInt32)eMMC146PartitioningSupport.GP_SIZE_MULT_GP2]
                + (_emmcEcsd.EcsdData[(UInt32)eMMC147PartitioningSupport.GP_SIZE_MULT_GP2] << 8)
                + (_emmcEcsd.EcsdData[(UInt32)eMMC148PartitioningSupport.GP_SIZE_MULT_GP2] << 16);
            long chipGppSize3 = _emmcEcsd.EcsdData[(UInt32)eMMC149PartitioningSupport.GP_SIZE_MULT_GP3]
                + (_emmcEcsd.EcsdData[(UInt32)eMMC150PartitioningSupport.GP_SIZE_MULT_GP3] << 8)
                + (_emmcEcsd.EcsdData[(UInt32)eMMC151PartitioningSupport.GP_SIZE_MULT_GP3] << 16);
            long chipGppSize4 = _emmcEcsd.EcsdData[(UInt32)eMMC152PartitioningSupport.GP_SIZE_MULT_GP4]
                + (_emmcEcsd.EcsdData[(UInt32)eMMC153PartitioningSupport.GP_SIZE_MULT_GP4] << 8)
                + (_emmcEcsd.EcsdData[(UInt32)eMMC154PartitioningSupport.GP_SIZE_MULT_GP4] << 16);

            // 0 or 1, later cast to SfValuePartCompleted for the comparison with
            // PartSettingCompleted.
            byte chipEnhComplete = (byte)(_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd155] & ECsd155PartitionSettingCompletedMask);

            // The sum gives the expected register byte because the GPP1 value sits in the low
            // nibble and the GPP2 value in the high one. For example, 0x02 + 0x10 = 0x12.
            byte chipExtAttribGpp12 = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr); // Just the word needs to be there
            byte chipExtAttribGpp34 = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr); // Just the word needs to be there

            // These console lines print the job and device values side by side before the
            // comparison, and they do not affect the result.
            Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId,
                GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
            Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} ", _parms.DutId, chipExtAttribGpp12, chipExtAttribGpp34);
            Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}", _parms.DutId,
                chipGppSize1, chipGppSize2, chipGppSize3, chipGppSize4);
            Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X}", _parms.DutId, _emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd52], _emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd53]);

            // The enhanced attributes of the job, as the eCSD[156] bits 4:0.
            byte chipEnhAttrib = (byte)((byte)EnhUSerAttr + (byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr);

            // check regsiter from device with job settings
            if (GenPurposePartition1Size != (uint)chipGppSize1) return false;
            // Returns false at the first difference, which sends SetAll on to the completion-bit
            // check and a full rewrite.
            if (GenPurposePartition2Size != (uint)chipGppSize2) return false;
            if (GenPurposePartition3Size != (uint)chipGppSize3) return false;
            if (GenPurposePartition4Size != (uint)chipGppSize4) return false;

            // Compares the whole bytes, so any bits set outside the two nibble fields also count
            // as a difference.
            if ((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd52] != chipExtAttribGpp12) ||
                 (_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd53] != chipExtAttribGpp34))
                return false;

            // Only the five enhanced bits take part. Higher bits of eCSD[156] are masked off.
            if ((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionAttributeMask) != chipEnhAttrib) return false;

            // PartSettingCompleted must also match, so a job that selects NotifyDevice0x1 never
            // matches a device whose bit is still 0.
            if (PartSettingCompleted != (SfValuePartCompleted)chipEnhComplete) return false;

            // Reaching here makes Run return without sending any command.
            Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
            return true;
        }

        // CMD8 - Read eCSD - Send even command at this point e.g. get INT_STATUS not supported
        private void ReadExtCsd()
        {
            // Sends CMD8 with no response expected, then reads one block of EcsdRegisterSize bytes
            // into EcsdTempData.
            _api.SendCommand(EmmcCommand.Cmd8SendExtCsd, SdResponseType.None, false);
            // EcsdData is left unchanged. Only the temp buffer reflects the writes SetupPartition
            // just made.
            SdApiResponse responseTransfer = _api.ReadDataEcsd(1, EmmcConst.EcsdRegisterSize, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs);
            // A failed transfer raises DriverTimeOut and stops SetAll before the completion bit is
            // written.
            if (responseTransfer.Fail)
            {
                throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
            }
        }

        // CMD6 - Set different type of partition - write byte access
        // Argument: access (0x03) << 24 + eCSD index << 16 + value << 8
        private void SetupPartition()
        {
            // Setup Enhanced user data area
            if (EnhUserDataAreaSize != 0x00)
            {
                //Start address for enhanced user data area
                Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ", _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);
                // Writes only the areas whose size is nonzero, in the order enhanced user, GPP1 to
                // GPP4, eCSD[156], eCSD[52], eCSD[53]. The enhanced start address is sent only
                // together with a nonzero enhanced size. Each byte is its own CMD6 with access
                // 0x03, as the comment above the method describes.
                uint[] args = new uint[4];
                // Start 0x00012000 gives 0x03880000, 0x03892000, 0x038A0100 and 0x038B0000. The
                // index runs 0x88 to 0x8B and each address byte lands in bits 15:8.
                args[0] = 0x03880000u + ((EnhUserDataStartAddress & 0xFFu) << 8);
                args[1] = 0x03890000u + (((EnhUserDataStartAddress >> 8) & 0xFFu) << 8);
                args[2] = 0x038A0000u + (((EnhUserDataStartAddress >> 16) & 0xFFu) << 8);
                args[3] = 0x038B0000u + (((EnhUserDataStartAddress >> 24) & 0xFFu) << 8);
                // Each byte goes through CMD6, a busy wait and a CMD13 check. On failure the loop
                // counter is reported as Cnt, and bytes sent before it stay written.
                for (uint i = 0; i < 4; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                    }
                    // Only the SwitchError bit decides failure. The other status bits are only
                    // logged.
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",_parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataStartAddress, i));
                    }
                }

                //Size of enhanced user data area
                args[0] = 0x038C0000u + ((EnhUserDataAreaSize & 0xFFu) << 8);
                // The size uses indices 0x8C to 0x8E and only three bytes, so bits above 23 are
                // not sent. For 0x000300 the arguments are 0x038C0000, 0x038D0300 and 0x038E0000.
                // The four-slot array is reused, and args[3] goes unused here.
                args[1] = 0x038D0000u + (((EnhUserDataAreaSize >> 8) & 0xFFu) << 8);
                args[2] = 0x038E0000u + (((EnhUserDataAreaSize >> 16) & 0xFFu) << 8);
                // Same write, wait and status sequence as the start-address loop.
                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                    }
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        var fullmessage = String.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ", _parms.DutId, EnhUserDataAreaSize, i);
                        throw new ViperException(ErrorCodes.JobParameterParsing, fullmessage);
                    }
                }
            }

            // Setup General Purpose Partition size
            // General purpose partition 1
            if (GenPurposePartition1Size != 0x00)
            {
                // GPP1 goes to indices 0x8F to 0x91. A size of 0x40 gives 0x038F4000, 0x03900000
                // and 0x03910000.
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}", _parms.DutId, GenPurposePartition1Size);
                uint[] args = new uint[3];

                // Writing the size
                args[0] = 0x038F0000u + ((GenPurposePartition1Size & 0xFFu) << 8);
                // The middle and high bytes are shifted down first, then moved into the value
                // field in bits 15:8.
                args[1] = 0x03900000u + (((GenPurposePartition1Size >> 8) & 0xFFu) << 8);
                args[2] = 0x03910000u + (((GenPurposePartition1Size >> 16) & 0xFFu) << 8);
                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                    }
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition1Size, i));
                    }
                }
            }

            // General purpose partition 2
            if (GenPurposePartition2Size != 0x00)
            {
                // GPP2 uses indices 0x92 to 0x94 with the same three-byte scheme.
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}", _parms.DutId, GenPurposePartition2Size);
                uint[] args = new uint[3];

                // Writing the size
                args[0] = 0x03920000u + ((GenPurposePartition2Size & 0xFFu) << 8);
                args[1] = 0x03930000u + (((GenPurposePartition2Size >> 8) & 0xFFu) << 8);
                args[2] = 0x03940000u + (((GenPurposePartition2Size >> 16) & 0xFFu) << 8);
                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                    }
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition2Size, i));
                    }
                }
            }

            // General purpose partition 3
            if (GenPurposePartition3Size != 0x00)
            {
                // GPP3 uses indices 0x95 to 0x97.
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 3 - Size: {1}", _parms.DutId, GenPurposePartition3Size);
                uint[] args = new uint[3];

                // Writing the size
                args[0] = 0x03950000u + ((GenPurposePartition3Size & 0xFFu) << 8);
                args[1] = 0x03960000u + (((GenPurposePartition3Size >> 8) & 0xFFu) << 8);
                args[2] = 0x03970000u + (((GenPurposePartition3Size >> 16) & 0xFFu) << 8);
                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                    }
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition3Size, i));
                    }
                }
            }

            // General purpose partition 4
            if (GenPurposePartition4Size != 0x00)
            {
                // GPP4 uses indices 0x98 to 0x9A.
                Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 4 - Size: {1}", _parms.DutId, GenPurposePartition4Size);
                uint[] args = new uint[3];

                // Writing the size
                args[0] = 0x03980000u + ((GenPurposePartition4Size & 0xFFu) << 8);
                args[1] = 0x03990000u + (((GenPurposePartition4Size >> 8) & 0xFFu) << 8);
                args[2] = 0x039A0000u + (((GenPurposePartition4Size >> 16) & 0xFFu) << 8);
                for (uint i = 0; i < 3; i++)
                {
                    _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[i], SdResponseType.LongCrc, false);
                    if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                    {
                        throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                    }
                    var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                    if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                    {
                        Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                        throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ", _parms.DutId, GenPurposePartition4Size, i));
                    }
                }
            }

            // Enhanced Attribute
            int enhAttribSumAll = (byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr; // just for the check if we have to set it at all
            // Since each enhanced enum holds its own bit, the sum is the eCSD[156] byte. User plus
            // GPP1 gives 0x03 and the argument 0x039C0300. A zero sum sends nothing, so existing
            // bits on the device are left as they are.
            if (enhAttribSumAll != 0)
            {
                Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ", _parms.DutId, enhAttribSumAll);
                uint[] args = new uint[3];

                // Attribute set
                args[0] = (uint)(0x039C0000 + (enhAttribSumAll << 8));
                // A single CMD6, followed by the same busy and status handling as the size writes.
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[0], SdResponseType.LongCrc, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
                }
                var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                    throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
                }
            }

            // Extended attribut
            if (((byte)ExtGpp1Attr != 0x00) || ((byte)ExtGpp2Attr != 0x00))
            {
                // Skipped when both GPP1 and GPP2 extended values are Default. The log shows the
                // sum already shifted by 8.
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ", _parms.DutId, (((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8));
                uint[] args = new uint[3];

                // Attribute set
                args[0] = 0x03340000u + ((uint)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr) << 8);
          
                // Index 0x34. Because the GPP2 enum is pre-shifted, SystemCode for GPP1 plus
                // NonPersistant for GPP2 gives 0x21 and the argument 0x03342100.
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[0], SdResponseType.LongCrc, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
                }
                var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1], responseStatus.ResponseData[0]);
                    throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
                }
            }

            // Same as the eCSD[52] write, for GPP3 and GPP4 into eCSD[53].
            if (((byte) ExtGpp3Attr != 0x00) || ((byte) ExtGpp4Attr != 0x00))
            {
                Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ", _parms.DutId, (((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8));
                uint[] args = new uint[3];

                // Attribute set
                args[0] = 0x03350000u + ((uint)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr) << 8);
                // Index 0x35 with ExtGpp3Attr + ExtGpp4Attr in bits 15:8.
                _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, args[0], SdResponseType.LongCrc, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
                }
                var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
                if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ", _parms.DutId, responseStatus.ResponseData[3], responseStatus.ResponseData[2], responseStatus.ResponseData[1],responseStatus.ResponseData[0]);
                    throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ",_parms.DutId));
                }
            }
        }

        // CMD6 - Writing Completion bit - Set bits - eCSD[155] bit0
        private void SetPartCompleted()
        {
            // With the layout above SetupPartition: access 0x01, index 0x9B, value 0x01. It runs
            // after the first verification in SetAll and before the power cycle.
            uint arg = 0x019B0100;
            _api.SendCommand(EmmcCommand.Cmd6SwitchFunc, arg, SdResponseType.LongCrc, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.DriverTimeOut, String.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
            }
            var responseStatus = _api.SendCommand(EmmcCommand.Cmd13SendStatus, _parms.Rca, SdResponseType.Short, false);
            // Unlike the other writes, a switch error here throws without logging the CMD13
            // response words.
            if ((responseStatus.ResponseData[0] & (uint)SdStatusMask.SwitchError) == (uint)SdStatusMask.SwitchError)
            {
                throw new ViperException(ErrorCodes.JobParameterParsing, String.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
            }
        }

        // Verify partition settings
        // ecsdData      : EXT_CSD data from chip 
        private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
        {
            // Decodes the partition fields from the given buffer and compares them with the
            // properties, throwing NotEqual at the first difference. The order is start address,
            // enhanced size, user attribute, GPP sizes, enhanced bits, extended nibbles, then
            // optionally the completion bit. The start address is assembled from four bytes, low
            // byte first.
            int enhUserDataStartAddress = ecsdData[(UInt32)eMMC136PartitioningSupport.ENH_START_ADDR]
                + (ecsdData[(UInt32)eMMC137PartitioningSupport.ENH_START_ADDR] << 8)
                + (ecsdData[(UInt32)eMMC138PartitioningSupport.ENH_START_ADDR] << 16)
                + (ecsdData[(UInt32)eMMC139PartitioningSupport.ENH_START_ADDR] << 24);
            // Three bytes, low first. Bytes 0x00, 0x03, 0x00 give 0x300.
            int enhUserDataAreaSize = ecsdData[(UInt32)eMMC140PartitioningSupport.ENH_SIZE_MULT]
                + (ecsdData[(UInt32)eMMC141PartitioningSupport.ENH_SIZE_MULT] << 8)
                + (ecsdData[(UInt32)eMMC142PartitioningSupport.ENH_SIZE_MULT] << 16);

            // The GPP multipliers are assembled the same way and compared as 24-bit values with
            // the properties.
            long genPurposePartitionSize1 = ecsdData[(UInt32)eMMC143PartitioningSupport.GP_SIZE_MULT_GP1]
                + (ecsdData[(UInt32)eMMC144PartitioningSupport.GP_SIZE_MULT_GP1] << 8)
                + (ecsdData[(UInt32)eMMC145PartitioningSupport.GP_SIZE_MULT_GP1] << 16);
            long genPurposePartitionSize2 = ecsdData[(UInt32)eMMC146PartitioningSupport.GP_SIZE_MULT_GP2]
                + (ecsdData[(UInt32)eMMC147PartitioningSupport.GP_SIZE_MULT_GP2] << 8)
                + (ecsdData[(UInt32)eMMC148PartitioningSupport.GP_SIZE_MULT_GP2] << 16);
            long genPurposePartitionSize3 = ecsdData[(UInt32)eMMC149PartitioningSupport.GP_SIZE_MULT_GP3]
                + (ecsdData[(UInt32)eMMC150PartitioningSupport.GP_SIZE_MULT_GP3] << 8)
                + (ecsdData[(UInt32)eMMC151PartitioningSupport.GP_SIZE_MULT_GP3] << 16);
            long genPurposePartitionSize4 = ecsdData[(UInt32)eMMC152PartitioningSupport.GP_SIZE_MULT_GP4]
                + (ecsdData[(UInt32)eMMC153PartitioningSupport.GP_SIZE_MULT_GP4] << 8)
                + (ecsdData[(UInt32)eMMC154PartitioningSupport.GP_SIZE_MULT_GP4] << 16);
        
            // The bits are masked but not shifted, so GPP2 yields 0 or 0x04, which equals the enum
            // values compared below.
            byte enhAttributUser = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd156] & 0x01);
            byte enhAttributGpp1 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd156] & 0x02);
            byte enhAttributGpp2 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd156] & 0x04);
            byte enhAttributGpp3 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd156] & 0x08);
            byte enhAttributGpp4 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd156] & 0x10);

            // The nibbles are also left unshifted: the GPP2 and GPP4 values come out as 0x10 or
            // 0x20, matching the pre-shifted enums.
            byte extAttributGpp1 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            byte extAttributGpp2 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd52] & ECsd52GenPurposePartExtendedAttributGpp2Mask);
            byte extAttributGpp3 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte extAttributGpp4 = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);

            // Only compared when checkCompletionBit is true.
            byte partConfigCompletion = (byte)(ecsdData[(UInt32)EmmcRegLocations.Ecsd155] & 0x01);

            // These three log lines record what the device reported before any comparison, so a
            // thrown mismatch can be read against them.
            Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}",
                _parms.DutId,
                enhUserDataStartAddress, enhUserDataAreaSize,
                enhAttributUser, partConfigCompletion);

            Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}",
                _parms.DutId,
                genPurposePartitionSize1, genPurposePartitionSize2,
                genPurposePartitionSize3, genPurposePartitionSize4);

            Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ",
                _parms.DutId,
                ecsdData[(UInt32)EmmcRegLocations.Ecsd52],
                ecsdData[(UInt32)EmmcRegLocations.Ecsd53],
                ecsdData[(UInt32)EmmcRegLocations.Ecsd156]);

            // Checking values - Enhanced User Data Area Settigns
            if ((long)EnhUserDataStartAddress != enhUserDataStartAddress)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}", EnhUserDataStartAddress, enhUserDataStartAddress));
            }
 
            // The property is compared as uint with the decoded 24-bit value.
            if (EnhUserDataAreaSize != (uint)enhUserDataAreaSize)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}", EnhUserDataAreaSize, enhUserDataAreaSize));
            }
            // The masked bit (0 or 1) is cast to the enum and must equal EnhUSerAttr.
            if (EnhUSerAttr != (SfValueEnhUser)enhAttributUser)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhUSerAttr, enhAttributUser));
            }

            // Checking values - General Purpose Partition sizes
            if (GenPurposePartition1Size != (uint)genPurposePartitionSize1)
            {
                // GPP sizes are checked in order 1 to 4, and only the first mismatch is reported.
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, genPurposePartitionSize1));
            }

            if (GenPurposePartition2Size != (uint)genPurposePartitionSize2)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, genPurposePartitionSize2));
            }

            if (GenPurposePartition3Size != (uint)genPurposePartitionSize3)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, genPurposePartitionSize3));
            }

            if (GenPurposePartition4Size != (uint)genPurposePartitionSize4)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, genPurposePartitionSize4));
            }

            // Checking values - General Purpose Partition enhanced attributes
            if ((SfValueEnhGpp1)enhAttributGpp1 != EnhGpp1Attr)
            {
                // Compares the unshifted bit value, for example 0x02, directly with the enum.
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp1Attr, enhAttributGpp1));
            }

            if ((SfValueEnhGpp2)enhAttributGpp2 != EnhGpp2Attr)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp2Attr, enhAttributGpp2));
            }

            if ((SfValueEnhGpp3)enhAttributGpp3 != EnhGpp3Attr)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp3Attr, enhAttributGpp3));
            }

            if ((SfValueEnhGpp4)enhAttributGpp4 != EnhGpp4Attr)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp4Attr, enhAttributGpp4));
            }

            // Checking values - General Purpose Partition extended attributes
            if (ExtGpp1Attr != (SfValueExtGpp1)extAttributGpp1)
            {
                // Nibble value and enum are compared without shifting in either direction.
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp1Attr, extAttributGpp1));
            }

            if (ExtGpp2Attr != (SfValueExtGpp2)extAttributGpp2)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp2Attr, extAttributGpp2));
            }

            if (ExtGpp3Attr != (SfValueExtGpp3)extAttributGpp3)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp3Attr, extAttributGpp3));
            }

            if (ExtGpp4Attr != (SfValueExtGpp4)extAttributGpp4)
            {
                throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp4Attr, extAttributGpp4));
            }

            // Config Completion - use only after second power cycling
            if (checkCompletionBit)
            {
                // SetAll's first call passes false because the bit is written only afterwards.
                // CheckAll and the final SetAll call use the default true.
                if (PartSettingCompleted != (SfValuePartCompleted)partConfigCompletion)
                {
                    throw new ViperException(ErrorCodes.NotEqual, String.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, partConfigCompletion));
                }
            }
        }

        // Read the enhanced user area settings from the device eCSD into the job parameters in case of allow change
        // return true if the enhanced user area is set up on the device
        private bool StoreEnhUserParameter()
        {
            // Overwrites EnhUserDataStartAddress, EnhUserDataAreaSize and EnhUSerAttr from
            // EcsdData. Returns true when the size is nonzero or the enhanced bit is set. A start
            // address without either does not count.
            byte enhAttributUser = (byte)(_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributUserMask);

            // Get StartAddress
            EnhUserDataStartAddress = _emmcEcsd.EcsdData[(UInt32)eMMC136PartitioningSupport.ENH_START_ADDR];
            // Low byte first. Bytes 0x00, 0x20, 0x01, 0x00 at 136..139 give 0x00012000.
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC137PartitioningSupport.ENH_START_ADDR]) << 8;
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC138PartitioningSupport.ENH_START_ADDR]) << 16;
            EnhUserDataStartAddress += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC139PartitioningSupport.ENH_START_ADDR]) << 24;

            // Get Size
            EnhUserDataAreaSize = _emmcEcsd.EcsdData[(UInt32)eMMC140PartitioningSupport.ENH_SIZE_MULT];
            // Only three size bytes (140..142) are read, matching the three SetupPartition writes.
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC141PartitioningSupport.ENH_SIZE_MULT]) << 8;
            EnhUserDataAreaSize += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC142PartitioningSupport.ENH_SIZE_MULT]) << 16;

            // Get enable for GPP attribute
            var parameter = (enhAttributUser == 0x00) ? 0 : 1;
            // Any set bit maps to Enhanced (1) and a clear bit to Default.
            EnhUSerAttr = (SfValueEnhUser)parameter;

            Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
            Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
            Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, enhAttributUser, EnhUSerAttr);


            // true feeds the |= chain in Run and can switch Enabled on.
            if (EnhUserDataAreaSize != 0x00 || EnhUSerAttr == SfValueEnhUser.Enhanced)
                return true;

            return false;
        }

        // Read the general purpose partition 1 settings from the device eCSD into the job parameters in case of allow change
        // return true if the partition is set up on the device
        private bool StoreGen1UserParameter()
        {
            // The low nibble of eCSD[52] is the GPP1 field value 0..2. The shifted enhanced bit is
            // kept only for the log line.
            byte extAttributGpp1 = (byte)(_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
            byte enhAttributGpp1 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1);  // it is bit 1

            // A 24-bit multiplier from 143..145, low byte first.
            GenPurposePartition1Size = _emmcEcsd.EcsdData[(UInt32)eMMC143PartitioningSupport.GP_SIZE_MULT_GP1];
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC144PartitioningSupport.GP_SIZE_MULT_GP1]) << 8;
            GenPurposePartition1Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC145PartitioningSupport.GP_SIZE_MULT_GP1]) << 16;

            // The unshifted masked bit (0 or 0x02) equals the enum value, so it is cast directly.
            EnhGpp1Attr = (SfValueEnhGpp1)(_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp1Mask);



            // Field values 0, 1 and 2 map to the enum. Anything else throws UnknownValue after the
            // size and EnhGpp1Attr have already been overwritten.
            switch (extAttributGpp1)
            {
                case 0x00:
                    ExtGpp1Attr = SfValueExtGpp1.Default;
                    break;
                case 0x01:
                    ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1;
                    break;
                case 0x02:
                    ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2;
                    break;
                default:
                    // The message reports the raw nibble so the offending device value can be
                    // seen.
                    throw new ViperException(ErrorCodes.UnknownValue, String.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttributGpp1));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, enhAttributGpp1, EnhGpp1Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, extAttributGpp1, ExtGpp1Attr);

            // Only a nonzero size counts. Attributes without a size return false, unlike the
            // enhanced user method.
            if (GenPurposePartition1Size != 0x00)
                return true;

            return false;
        }

        // Read the general purpose partition 2 settings from the device eCSD into the job parameters in case of allow change
        // return true if the partition is set up on the device
        private bool StoreGen2UserParameter()
        {
            // The high nibble is shifted down to 0..2 so that the switch can map it onto the
            // pre-shifted enum values 0x10 and 0x20.
            byte extAttributGpp2 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd52] & ECsd52GenPurposePartExtendedAttributGpp2Mask) >> 4); // it is bit 7-4
            byte enhAttributGpp2 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp2Mask) >> 2); // it is bit 2

            // A 24-bit multiplier from 146..148.
            GenPurposePartition2Size = _emmcEcsd.EcsdData[(UInt32)eMMC146PartitioningSupport.GP_SIZE_MULT_GP2];
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC147PartitioningSupport.GP_SIZE_MULT_GP2]) << 8;
            GenPurposePartition2Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC148PartitioningSupport.GP_SIZE_MULT_GP2]) << 16;

            // The unshifted bit (0 or 0x04) is cast straight to SfValueEnhGpp2.
            EnhGpp2Attr = (SfValueEnhGpp2)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp2Mask)); 

            // Field 1 becomes SystemCode0x1 (0x10) and 2 becomes NonPersistant0x2 (0x20). Other
            // values throw.
            switch (extAttributGpp2)
            {
                case 0x00:
                    ExtGpp2Attr = SfValueExtGpp2.Default;
                    break;
                case 0x01:
                    ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1;
                    break;
                case 0x02:
                    ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;
                    break;
                default:
                    var ex = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttributGpp2);
                    // The UnknownValue exception stops the remaining Store calls in Run.
                    throw new ViperException(ErrorCodes.UnknownValue, ex);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, enhAttributGpp2, EnhGpp2Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, extAttributGpp2, ExtGpp2Attr);

            // Returns true only for a nonzero GPP2 size.
            if (GenPurposePartition2Size != 0x00)
                return true;

            return false;
        }

        // Read the general purpose partition 3 settings from the device eCSD into the job parameters in case of allow change
        // return true if the partition is set up on the device
        private bool StoreGen3UserParameter()
        {
            // The low nibble of eCSD[53] gives the GPP3 field value directly, with no shift
            // needed.
            byte extAttributGpp3 = (byte)(_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
            byte enhAttributGpp3 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp3Mask) >> 3); // it is bit 3

            // A 24-bit multiplier from 149..151.
            GenPurposePartition3Size = _emmcEcsd.EcsdData[(UInt32)eMMC149PartitioningSupport.GP_SIZE_MULT_GP3];
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC150PartitioningSupport.GP_SIZE_MULT_GP3]) << 8;
            GenPurposePartition3Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC151PartitioningSupport.GP_SIZE_MULT_GP3]) << 16;

            // The unshifted bit (0 or 0x08) is cast straight to the enum.
            EnhGpp3Attr = (SfValueEnhGpp3)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp3Mask)); 

            // Same 0..2 mapping as GPP1. Other values throw UnknownValue.
            switch (extAttributGpp3)
            {
                case 0x00:
                    ExtGpp3Attr = SfValueExtGpp3.Default;
                    break;
                case 0x01:
                    ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;
                    break;
                case 0x02:
                    ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2;
                    break;
                default:
                    throw new ViperException(ErrorCodes.UnknownValue, String.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttributGpp3));
            }

            Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, enhAttributGpp3, EnhGpp3Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, extAttributGpp3, ExtGpp3Attr);

            // Returns true only for a nonzero GPP3 size.
            if (GenPurposePartition3Size != 0x00)
                return true;

            return false;
        }

        // Read the general purpose partition 4 settings from the device eCSD into the job parameters in case of allow change
        // return true if the partition is set up on the device
        private bool StoreGen4UserParameter()
        {
            // The high nibble of eCSD[53] is shifted down to 0..2 for the switch.
            byte extAttributGpp4 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd53] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4); // it is bit 7-4
            byte enhAttributGpp4 = (byte)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp4Mask) >> 4); // it is bit 4

            // A 24-bit multiplier from 152..154.
            GenPurposePartition4Size = _emmcEcsd.EcsdData[(UInt32)eMMC152PartitioningSupport.GP_SIZE_MULT_GP4];
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC153PartitioningSupport.GP_SIZE_MULT_GP4]) << 8;
            GenPurposePartition4Size += ((uint)_emmcEcsd.EcsdData[(UInt32)eMMC154PartitioningSupport.GP_SIZE_MULT_GP4]) << 16;

            // The unshifted bit (0 or 0x10) is cast straight to SfValueEnhGpp4.
            EnhGpp4Attr = (SfValueEnhGpp4)((_emmcEcsd.EcsdData[(UInt32)EmmcRegLocations.Ecsd156] & ECsd156PartitionEnhancedAttributGpp4Mask));

            // Field 1 becomes 0x10 and field 2 becomes 0x20 in the enum, the same as for GPP2.
            switch (extAttributGpp4)
            {
                case 0x00:
                    ExtGpp4Attr = SfValueExtGpp4.Default;
                    break;
                case 0x01:
                    ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
                    break;
                case 0x02:
                    ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
                    break;
                default:
                    var ex = string.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ", extAttributGpp4);
                    throw new ViperException(ErrorCodes.UnknownValue, ex);
            }

            Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, enhAttributGpp4, EnhGpp4Attr);
            Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, extAttributGpp4, ExtGpp4Attr);

            // Returns true only for a nonzero GPP4 size, the last contribution to Run's decision
            // on Enabled.
            if (GenPurposePartition4Size != 0x00)
                return true;

            return false;
        }

        #endregion

    }
}
