/*
 * Sets up, checks or captures the eMMC partition layout held in extended CSD bytes 52-53 and
 * 136-156, as one configurable job step. Run picks a path from the job type. Program writes the
 * start address, the size multipliers and the attribute bytes with CMD6, checks each write with
 * CMD13, reads the register back, sets the completion bit and then power-cycles the device through
 * the injected power-down, power-up and init steps. Verify only compares, and Load (for QC loads)
 * copies the device values into the configurable properties. Validate checks those same properties
 * against the EmmcParameters limits, and the enum values are eCSD bit masks, so summing them gives
 * the register bytes.
 */
namespace Emmc450;

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using AlgoEmmc;
using AlgoFoundation;
using AlgoSdCardBasic;
using AlbeRo.Viper.DriverInterface.Driver;
using AlbeRo.Logger;
using eMMC;
using SdPhy;
using ViperExceptions;
using static eMMC.EmmcCommand;

/// <summary>
/// Emmc450Ecsd52_136_156PartitionConfig - eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup Driver- Enable
/// </summary>
[Serializable]
public class Emmc450Ecsd52_136_156PartitionConfig : IRun, IOperation
{
    protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();

    /* eCSD masks */
    private const byte ECsd160PartitionSupportMask = 0x07;
    /// <summary>
    /// Bits 0-4 of eCSD[156], one enhanced-attribute bit for the user area and one for each of GPP1
    /// to GPP4. IsChipAlreadyConfigured uses it to compare the whole field against the sum of the
    /// five enhanced enums.
    /// </summary>
    private const byte ECsd156PartitionAttributeMask = 0x1F;
    /// <summary>
    /// Bit 0 of eCSD[155]. When the device reports it set and the job differs from the device,
    /// Program stops before writing anything.
    /// </summary>
    private const byte ECsd155PartitionSettingCompletedMask = 0x01;
    /// <summary>
    /// Single-bit masks for eCSD[156]. Each one equals the Enhanced value of the matching
    /// SfValueEnh enum, so a masked read needs no shift before it is compared with that enum cast
    /// to byte.
    /// </summary>
    private const byte ECsd156PartitionEnhancedAttributUserMask = 0x01;
    private const byte ECsd156PartitionEnhancedAttributGpp1Mask = 0x02;
    private const byte ECsd156PartitionEnhancedAttributGpp2Mask = 0x04;
    private const byte ECsd156PartitionEnhancedAttributGpp3Mask = 0x08;
    private const byte ECsd156PartitionEnhancedAttributGpp4Mask = 0x10;
    /// <summary>
    /// Nibble masks for eCSD[52] and eCSD[53]. The upper-nibble masks leave the read value in place
    /// (0x10, 0x20), which matches the pre-shifted values of SfValueExtGpp2 and SfValueExtGpp4. The
    /// Store methods shift the upper nibble down before they map it.
    /// </summary>
    private const byte ECsd52GenPurposePartExtendedAttributGpp1Mask = 0x0F;
    private const byte ECsd52GenPurposePartExtendedAttributGpp2Mask = 0xF0;
    private const byte ECsd53GenPurposePartExtendedAttributGpp3Mask = 0x0F;
    private const byte ECsd53GenPurposePartExtendedAttributGpp4Mask = 0xF0;

    /// <summary>
    /// Channel for all device traffic: CMD6 switch writes, CMD8 register reads, CMD13 status reads
    /// and the busy waits between them.
    /// </summary>
    private ISdApi _api;
    /// <summary>
    /// Per-device context: job and load type, DUT id, RCA, busy timeout and the capacity figures
    /// Validate checks against. Validate also writes UsableUserPartitionSize back into it.
    /// </summary>
    private EmmcParameters _parms;
    /// <summary>
    /// Holds two register images. IsChipAlreadyConfigured, Verify, Load and the final Program check
    /// read EcsdData. ReadExtCsd fills EcsdTempData during Program, so the earlier image in
    /// EcsdData is not overwritten by that read.
    /// </summary>
    private EmmcEcsdAndCo _emmcEcsd;
    /// <summary>
    /// Injected steps that Run always calls in the order down, up, init. They re-initialise the
    /// device after programming, or when the device already matches the job.
    /// </summary>
    private IRun _powerDown;
    private IRun _powerUp;
    private IRun _initCard;

    public bool Optional
    {
        get
        {
            return true;
        }
    }

    /// <summary>
    /// Besides gating the step, this flag decides in Validate whether image data in an unsized GP
    /// partition is a blocking error or only a note. Load (QC) and Put both set it.
    /// </summary>
    [Configurable("eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup - Enable",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "To enable or disable the operation on eCSD[53:52], eCSD[136] to eCSD[156]")]
    public bool Enabled { get; set; }

    /* eCSD[136] to eCSD[156] - Partition Setup consists of:
    * - Enhanced User partition : eCSD[139:136] & eCSD[142:140] & eCSD[156] Bit 0
    * - General User Partition 1: eCSD[145:143] & eCSD[52] & eCSD[156] Bit 1
    * - General User Partition 2: eCSD[148:146] & eCSD[52] & eCSD[156] Bit 2
    * - General User Partition 3: eCSD[151:149] & eCSD[53] & eCSD[156] Bit 3
    * - General User Partition 4: eCSD[154:152] & eCSD[53] & eCSD[156] Bit 4
    * - Partition Settings Completed                      eCSD[155]          */
    public string Name
    {
        get { return "eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup "; }
    }

    public bool ModifiesDevice
    {
        get { return true; }
    }

    public bool RunSerial
    {
        get { return true; }
    }

    /// <summary>
    /// Filled once by the constructor from the two high-capacity figures and shown read-only, so
    /// the user can turn the size multipliers below into real sizes.
    /// </summary>
    [Configurable("Device Info:", ConfigurationAccess.ManualAndReadOnly, Info =
       "It is providing the values for eCSD[221] and eCSD[224] for the selected device.")]
    public string EcsdDeviceInfo { get; set; }

    /// <summary>
    /// Sent one byte per CMD6 to eCSD[136..139], low byte first. Validate requires a multiple of
    /// 1024 times both high-capacity figures, and requires zero when the area size is zero.
    /// </summary>
    [Configurable("eCSD[139:136] - Enhanced user data start address - ENH_START_ADDR (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[139:136] - Enhanced User Starts Address in Byte or in pages in case of high capacity devices ",
                  CategoryName ="Enhanced User Data Area setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint EnhUserDataStartAddress { get; set; }

    /// <summary>
    /// A multiplier, not a byte count. Only its low 24 bits are sent, to eCSD[140..142]. A nonzero
    /// value is the only thing that makes SetupPartition write both the start address and this
    /// size.
    /// </summary>
    [Configurable("eCSD[142:140] - Enhanced user data area size - ENH_SIZE_MULT (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[142:140] - Enhanced User Data Area Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  CategoryName = "Enhanced User Data Area setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint EnhUserDataAreaSize { get; set; }

    /// <summary>
    /// Its byte value (0 or 0x01) is summed with the four GPP enhanced values to build eCSD[156].
    /// Validate demands that it be set exactly when the area size is nonzero.
    /// </summary>
    [Configurable("eCSD[156] - Bit 0: Enhanced attribute in User Data Area - ENH_USR (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[156] - Bit 0: Set enhanced attribute for User Area",
                  CategoryName = "Enhanced User Data Area setup -")]
    public SfValueEnhUser EnhUSerAttr { get; set; }

    /// <summary>
    /// Multiplier for eCSD[143..145]. Zero means SetupPartition skips GPP1, and Validate then
    /// rejects any attribute chosen for it.
    /// </summary>
    [Configurable("eCSD[145:143] - General-purpose partition size - GP_SIZE_MULT_GP1 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[145:143] - General Purpose Partition 1 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  CategoryName = "General Purpose Partition 1 setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint GenPurposePartition1Size { get; set; }

    /// <summary>
    /// Enhanced is 0x02, bit 1 of eCSD[156]. When it is chosen, Validate counts GPP1 at twice its
    /// page count against the device, and forbids a GPP1 extended attribute alongside it.
    /// </summary>
    [Configurable("eCSD[156] - Bit 1: Enhanced attribute in General Purpose Partition 1 - ENH_1 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[156] - Bit 1: Set enhanced attribute for General Purpose Partition 1",
                  CategoryName = "General Purpose Partition 1 setup -")]
    public SfValueEnhGpp1 EnhGpp1Attr { get; set; }

    /// <summary>
    /// Value sits in the low nibble of eCSD[52] (0, 1 or 2) and is added to ExtGpp2Attr to form the
    /// whole byte sent by SetupPartition.
    /// </summary>
    [Configurable("eCSD[52] - Bit 0-3: Extended attribute for General Purpose Partition 1 - EXT_1 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[52] - Bit 0-3: Set extended attribute for General Purpose Partition 1",
                  CategoryName = "General Purpose Partition 1 setup -")]
    public SfValueExtGpp1 ExtGpp1Attr { get; set; }

    /// <summary>
    /// Multiplier for eCSD[146..148], following the same rules as GPP1.
    /// </summary>
    [Configurable("eCSD[148:146] - General-purpose partition size - GP_SIZE_MULT_GP2 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[148:146] - General Purpose Partition 2 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  CategoryName = "General Purpose Partition 2 setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint GenPurposePartition2Size { get; set; }

    [Configurable("eCSD[156] - Bit 2: Enhanced attribute in General Purpose Partition 2 - ENH_2 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[156] - Bit 2: Set enhanced attribute for General Purpose Partition 2",
                  CategoryName = "General Purpose Partition 2 setup -")]
    public SfValueEnhGpp2 EnhGpp2Attr { get; set; }

    /// <summary>
    /// Values 0x10 and 0x20 already sit in the upper nibble of eCSD[52], so adding ExtGpp1Attr
    /// yields the register byte with no shift. Load shifts the read nibble down and maps 1 and 2
    /// back to these values.
    /// </summary>
    [Configurable("eCSD[52] - Bit 4-7: Extended attribute for General Purpose Partition 2 - EXT_2 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[52] - Bit 4-7: Set extended attribute for General Purpose Partition 2",
                  CategoryName = "General Purpose Partition 2 setup -")]
    public SfValueExtGpp2 ExtGpp2Attr { get; set; }

    /// <summary>
    /// Multiplier for eCSD[149..151]; zero skips GPP3 in SetupPartition.
    /// </summary>
    [Configurable("eCSD[151:149] - General-purpose partition size - GP_SIZE_MULT_GP3 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[151:149] - General Purpose Partition 3 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  CategoryName = "General Purpose Partition 3 setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint GenPurposePartition3Size { get; set; }

    [Configurable("eCSD[156] - Bit 3: Enhanced attribute in General Purpose Partition 3 - ENH_3 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[156] - Bit 3: Set enhanced attribute for General Purpose Partition 3",
                  CategoryName = "General Purpose Partition 3 setup -")]
    public SfValueEnhGpp3 EnhGpp3Attr { get; set; }

    /// <summary>
    /// Low nibble of eCSD[53], paired with ExtGpp4Attr in the same way that GPP1 and GPP2 share
    /// eCSD[52].
    /// </summary>
    [Configurable("eCSD[53] - Bit 0-3: Extended attribute for General Purpose Partition 3 - EXT_3 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[53] - Bit 0-3: Set extended attribute for General Purpose Partition 3",
                  CategoryName = "General Purpose Partition 3 setup -")]
    public SfValueExtGpp3 ExtGpp3Attr { get; set; }

    /// <summary>
    /// Multiplier for eCSD[152..154]; zero skips GPP4 in SetupPartition.
    /// </summary>
    [Configurable("eCSD[154:152] - General-purpose partition size - GP_SIZE_MULT_GP4 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[154:152] - General Purpose Partition 4 Size = value * eCSD[221] * eCSD[224] * 512kByte ",
                  CategoryName = "General Purpose Partition 4 setup -", Presentation = ConfigurationPresentation.Hex)]
    public uint GenPurposePartition4Size { get; set; }

    [Configurable("eCSD[156] - Bit 4: Enhanced attribute in General Purpose Partition 4 - ENH_4 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[156] - Bit 4: Set enhanced attribute for General Purpose Partition 4",
                  CategoryName = "General Purpose Partition 4 setup -")]
    public SfValueEnhGpp4 EnhGpp4Attr { get; set; }

    /// <summary>
    /// Pre-shifted upper-nibble values (0x10, 0x20) of eCSD[53], summed with ExtGpp3Attr when the
    /// byte is written.
    /// </summary>
    [Configurable("eCSD[53] - Bit 4-7: Extended attribute for General Purpose Partition 4 - EXT_4 (R/W)",
                  ConfigurationAccess.ReleaseBuild,
                  Info = "eCSD[53] - Bit 4-7: Set extended attribute for General Purpose Partition 4",
                  CategoryName = "General Purpose Partition 4 setup -")]
    public SfValueExtGpp4 ExtGpp4Attr { get; set; }

    /// <summary>
    /// Program writes the completion bit whatever this holds. The final Program check, Verify and
    /// IsChipAlreadyConfigured all compare it with the device bit, and Validate requires it
    /// whenever any size is nonzero.
    /// </summary>
    [Configurable("eCSD[155] - Bit 0: This bit notifies the device that all partition configuration has been completed - PARTITION_SETTING_COMPLETED (R/W)",
                   ConfigurationAccess.ReleaseBuild,
                   Info = "eCSD[155] - Bit 0: Set partition setting completed bit to finalize the setup for partitioning")]
    public SfValuePartCompleted PartSettingCompleted { get; set; }
    /// <summary>
    /// Inits driver as a device 
    /// </summary>
    /// <param name="api">SD/eMMC API used to interface with device</param>
    public Emmc450Ecsd52_136_156PartitionConfig(ISdApi api, EmmcParameters parms, EmmcEcsdAndCo emmcEcsd,
                                                IRun powerDown, IRun powerUp, IRun initCard)
    {
        // Only stores the references; nothing is sent to the device until Run.
        _api = api;
        _parms = parms;
        _emmcEcsd = emmcEcsd;
        _powerDown = powerDown;
        _powerUp = powerUp;
        _initCard = initCard;

        // Every size starts at zero and every attribute at Default. Validate then reports no
        // partition errors, unless image data has been assigned to a GP partition.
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

        // Built once here, so it shows the EmmcParameters values as they were at construction and
        // does not follow later changes to them.
        EcsdDeviceInfo = String.Format("eCSD[221] = {0} , eCSD[224] = {1}", _parms.HighCapWriteProtGroupeSize, _parms.HighCapEraseUnitSize);
    }

    /// <summary>
    /// Enable and configure the partition setup  of the  eCSD[53:52], eCSD[136] to eCSD[156] bits
    /// This method also verify the set or saved parameters. 
    /// </summary>
    public void Run()
    {
        // A job type outside these four cases matches no branch, and Run returns without touching
        // the device.
        switch (_parms.JobType)
        {
            case EcsdJobOperation.Ignore:
                {
                    // Ignore returns at once, with no reads, writes or power cycle.
                    Logger.Info("   DUT{0} - IGNORE all Partition Setup - operation is NOT enabled", _parms.DutId);
                    return;
                }

            case EcsdJobOperation.Program:
                {
                    // Bits 0-2 of eCSD[160] must all be set. If the device reports 0x05, the
                    // masked value 0x05 differs from 0x07 and the run throws before any write.
                    if (ECsd160PartitionSupportMask != (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask))  // Bit 0 - 2
                    {
                        string partError = String.Format("eCSD[160] Partition features are not supported - Expected: 0x{0:X} - from device: 0x{1:X} ",
                            ECsd160PartitionSupportMask,
                            (byte)(_emmcEcsd.EcsdData[160] & ECsd160PartitionSupportMask));
                        throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid, partError);
                    }

                    // If the register already holds exactly the job's sizes, attributes and
                    // completion bit, nothing is written. The device is only power-cycled and
                    // re-initialised, which is the same ending as a fresh programming run.
                    if (IsChipAlreadyConfigured())
                    {
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();
                        return;
                    }
                    else
                    {
                        // Reached only when the device differs from the job. If it also reports
                        // the completion bit set, the run throws here instead of sending any
                        // partition writes.
                        if (ECsd155PartitionSettingCompletedMask == (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask))
                        {
                            string partError = String.Format("eCSD[155] Partition Setting Completed flag is already set - Expected: 0x{0:X} - from device: 0x{1:X} ",
                                                        0,
                                                        (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask));
                            throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid, partError);
                        }

                        // Order matters: erase-group definition first, then the partition bytes,
                        // then a read-back checked without the completion bit, and only after that
                        // the completion bit and the power cycle.
                        SetHighErasegroupDef();

                        SetupPartition();

                        // Reads into EcsdTempData, so the following check sees what the device
                        // holds after the writes, while EcsdData keeps the image taken before
                        // programming.
                        ReadExtCsd();

                        // checkCompletionBit is false because bit 0 of eCSD[155] is not written
                        // yet. In its place, the check requires eCSD[175] to read 0x01 after
                        // SetHighErasegroupDef.
                        VerifyPartitionSettings(_emmcEcsd.EcsdTempData, false);

                        // Written regardless of PartSettingCompleted, and only after the read-back
                        // has matched the job, so a mismatch throws before the completion bit is
                        // set.
                        SetPartCompleted();
                        Console.WriteLine("DUT{0}   Partition Setup - Cycle Power ", _parms.DutId);
                        _powerDown.Run();
                        _powerUp.Run();
                        _initCard.Run();

                        // Final check on EcsdData with the completion bit included, so
                        // PartSettingCompleted must equal bit 0 of eCSD[155] in that image or the
                        // run throws.
                        VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    }

                    break;
                }

            case EcsdJobOperation.Verify:
                {
                    // Compares the job against EcsdData as it stands, with no writes and no power
                    // cycle. The first mismatch throws.
                    VerifyPartitionSettings(_emmcEcsd.EcsdData);
                    break;
                }
            case EcsdJobOperation.Load:
                {
                    // Load acts only for QC loads; any other load type leaves every property
                    // unchanged.
                    if (_parms.LoadType == LoadOperationFlag.QC)
                    {
                        bool enabled = false;

                        // The completion bit is read first, so on its own it can turn the step on
                        // in the check below, even when no size is set.
                        PartSettingCompleted = ((_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask) == 0
                            ? SfValuePartCompleted.Default
                            : SfValuePartCompleted.NotifyDevice0x1);

                        // Each Store call overwrites its properties from EcsdData and reports
                        // whether its area is in use. The compound |= always evaluates the call,
                        // so all five areas are loaded, and one invalid nibble throws out of the
                        // whole load.
                        enabled |= StoreEnhUserParameter();

                        enabled |= StoreGen1UserParameter();

                        enabled |= StoreGen2UserParameter();

                        enabled |= StoreGen3UserParameter();

                        enabled |= StoreGen4UserParameter();

                        // Example: all sizes zero, no user enhancement and a clear completion bit
                        // give Enabled false, while a nonzero GPP3 size alone gives true.
                        if (enabled || PartSettingCompleted == SfValuePartCompleted.NotifyDevice0x1)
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
    }
    /// <summary>
    /// validation of  eCSD[53:52], eCSD[136] to eCSD[156] - Partition Setup
    /// </summary>
    /// <param name="errors">List to collect validation errors</param>
    /// <returns>True on validation failure, False on success</returns>
    public bool Validate(Collection<DriverValidationError> errors)
    {
        // Collects every rule break instead of stopping at the first. A true result means at least
        // one blocking error, and entries added without setting retVal are notes only.
        bool retVal = false;
        // Area size in pages: multiplier times 1024 times both high-capacity figures. Example:
        // multiplier 2, erase unit 1 and group size 4 give 2*1024*1*4 = 8192 pages.
        long enhanceAreaSize = EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize;

        if (0 != enhanceAreaSize) // Enhanced Area is activated
        {
            // Compares the raw multiplier, not the page count, with EnhUserDataAreaMaxSize.
            if (EnhUserDataAreaSize > (long)_parms.EnhUserDataAreaMaxSize)
            {
                errors.Add(new DriverValidationError(140,
                    String.Format("eCSD[143:140]: The Enhanced User Data Area Size exceeds limit - Set to {0} - Max Size {1} ",
                    EnhUserDataAreaSize, _parms.EnhUserDataAreaMaxSize)));
                retVal = true;
            }

            // The start address must be a multiple of 1024 times both figures. With erase unit 1
            // and group size 4 that step is 4096, so 0x2000 passes and 0x1800 (6144) fails.
            if ((EnhUserDataStartAddress % (1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize)) != 0)
            {
                errors.Add(new DriverValidationError(140,
                    String.Format("eCSD[139:136]: The Enhanced User Area Start Address is not aligned to High capacity memory - Start Address needs to be a multiple of High-Capacity-Memory-Block-Size: {0} ",
                    (1024 * _parms.HighCapEraseUnitSize * _parms.HighCapWriteProtGroupeSize))));
                retVal = true;
            }

            // The start is compared with NumUserPages on its own first, and then again with the
            // area page count added.
            if (EnhUserDataStartAddress > (long)_parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(140,
                    String.Format("eCSD[139:136]: The Enhanced User Area Start Address exceeds device limit - Start:{0} - Device Size:{1}",
                    EnhUserDataStartAddress, _parms.NumUserPages)));
                retVal = true;
            }

            // Example: with 1,000,000 user pages, start 995,328 and an 8192-page area, the area
            // ends at 1,003,520 and is reported as too large.
            if (((long)EnhUserDataStartAddress + enhanceAreaSize) > (long)_parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(140,
                   String.Format("eCSD[143:140] & eCSD[139:136]: The Enhanced User Area exceeds device limit - Start Page:{0} - Size in Pages:{1} - Device Size in Pages:{2} ",
                   EnhUserDataStartAddress, EnhUserDataAreaSize * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize,
                   _parms.NumUserPages)));
                retVal = true;
            }

            // A sized area without the enhanced bit is rejected. The opposite case, the bit set
            // with no size, is caught in the else branch.
            if (EnhUSerAttr == SfValueEnhUser.Default)
            {
                errors.Add(new DriverValidationError(159,
                   "eCSD[156] - Bit 0: Enhanced attribute in User Data Area is not enabled - Please select 'Set Enhanced attribute in User Data Area' "));
                retVal = true;
            }
        }
        else
        {   // no Enhanced partition
            // With zero size, a nonzero start address and a set user attribute are each reported,
            // since SetupPartition writes neither in that case.
            if (EnhUserDataStartAddress != 0)
            {
                errors.Add(new DriverValidationError(139,
                   "eCSD[139:136]: Enhanced User Data Area Size is zero - set the Enhanced User Area Start Address also to zero or set a size"));
                retVal = true;
            }

            if (EnhUSerAttr != SfValueEnhUser.Default)
            {
                errors.Add(new DriverValidationError(156,
                   "eCSD[156] - Bit 0: Enhanced User Data Area Size is zero - set the Enhanced attribute in User Data Area also to default or set a size. "));
                retVal = true;
            }
        }

        // GPP1 page count, doubled when the enhanced attribute is chosen. Example: multiplier 3,
        // erase unit 1, group size 4 and Enhanced give 3*1024*1*4*2 = 24576 pages counted against
        // the device.
        long gppPartition1 = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize
            * (EnhGpp1Attr == SfValueEnhGpp1.Enhanced ? 2 : 1);

        if (0 != gppPartition1) // GP1 Area is activated
        {
            // Each partition is first checked alone against the device. The combined total is
            // checked after all four partitions.
            if (gppPartition1 > (long)_parms.NumUserPages) 
            {
                errors.Add(new DriverValidationError(143,
                    String.Format("eCSD[145:143]: The General Purpose User Partition 1 size does exceed the device limit - Size:{0} - Device Size:{1}",
                    gppPartition1, _parms.NumUserPages)));
                    retVal = true;
            }

            // The enhanced and extended attributes exclude each other for the same partition.
            if ((EnhGpp1Attr != SfValueEnhGpp1.Default) && (ExtGpp1Attr != SfValueExtGpp1.Default))
            {
                errors.Add(new DriverValidationError(53,
                    "eCSD[52] Bit 0-3 & eCSD[156] Bit 1: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                retVal = true;
            }

            // Image data is checked against the undoubled page count. In the example above, GPP1
            // holds up to 12288 pages of data even though 24576 count against the device.
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
            {
                long size = GenPurposePartition1Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize;
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 > size)
                {
                    errors.Add(new DriverValidationError(143,
                        String.Format("Data in General Purpose Partition 1 of 0x{0:X} pages exceeds the General Purpose Partition 1 size of 0x{1:X} pages",
                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser1, size)));
                    retVal = true;
                }
            }
        }
        else
        {   // GP1 Area is de-activated
            if (EnhGpp1Attr != SfValueEnhGpp1.Default)
            {
                errors.Add(new DriverValidationError(156,
                    "eCSD[156] Bit 1: General Purpose User Partition 1 Size is zero - set the Enhanced attribute to default or set a Size"));
                retVal = true;
            }

            if (ExtGpp1Attr != SfValueExtGpp1.Default)
            {
                errors.Add(new DriverValidationError(52,
                    "eCSD[52] Bit 0-3: General Purpose User Partition 1 Size is zero - set the Extended attribute to default or set a Size"));
                retVal = true;
            }

            // Data assigned to an unsized GPP1 is blocking only while this step is enabled.
            // Otherwise a note is added and retVal stays unchanged.
            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser1 != 0)
            {
                if (Enabled)
                {
                    errors.Add(new DriverValidationError(143,
                        "eCSD[145:143]]: General Purpose Partition 1 - No partition size has been set but data has been added to it."));
                    retVal = true;
                }
                else
                {
                    errors.Add(new DriverValidationError(143,
                        "Note: General Purpose Partition 1 will not be configured, but data has been added to it. Data operation will pass if partition is already configured." ));
                }
            }
        }

        // GPP2 to GPP4 repeat the GPP1 rules, each with its own multiplier, attribute bit,
        // extended nibble and image size.
        long gppPartition2 = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize
            * (EnhGpp2Attr == SfValueEnhGpp2.Enhanced ? 2 : 1);

        if (0 != gppPartition2) // GP2 Area is activated
        {
            if (gppPartition2 > (long)_parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(146,
                    String.Format("eCSD[148:146]: The General Purpose User Partition 2 size does exceed the device limit - Size:{0} - Device Size:{1}",
                    gppPartition2, _parms.NumUserPages)));
                retVal = true;
            }

            if ((EnhGpp2Attr != SfValueEnhGpp2.Default) && (ExtGpp2Attr != SfValueExtGpp2.Default))
            {
                errors.Add(new DriverValidationError(53,
                    "eCSD[52] Bit 4-7 & eCSD[156] Bit 2: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
            {
                long size = GenPurposePartition2Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize;
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 > size)
                {
                    errors.Add(new DriverValidationError(146,
                        String.Format("Data in General Purpose Partition 2 of 0x{0:X} pages exceeds the General Purpose Partition 2 size of 0x{1:X} pages",
                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser2, size)));
                    retVal = true;
                }
            }
        }
        else
        {   // GP2 Area is de-activated
            if (EnhGpp2Attr != SfValueEnhGpp2.Default)
            {
                errors.Add(new DriverValidationError(156,
                    "eCSD[156] Bit 2: General Purpose User Partition 2 Size is zero - set the Enhanced attribute to default or set a Size"));
                retVal = true;
            }

            if (ExtGpp2Attr != SfValueExtGpp2.Default)
            {
                errors.Add(new DriverValidationError(52,
                    "eCSD[52] Bit 7-4: General Purpose User Partition 2 Size is zero - set the Extended attribute to default or set a Size"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser2 != 0)
            {
                if (Enabled)
                {
                    errors.Add(new DriverValidationError(146,
                        "eCSD[148:146]]: General Purpose Partition 2 - No partition size has been set but data has been added to it."));
                    retVal = true;
                }
                else
                {
                    errors.Add(new DriverValidationError(146,
                        "Note: General Purpose Partition 2 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                }
            }
        }

        long gppPartition3 = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize
            * (EnhGpp3Attr == SfValueEnhGpp3.Enhanced ? 2 : 1);

        if (0 != gppPartition3) // GP3 Area is activated
        {
            if (gppPartition3 > (long)_parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(149,
                    String.Format("eCSD[151:149]: The General Purpose User Partition 3 size does exceed the device limit - Size:{0} - Device Size:{1}",
                    gppPartition3, _parms.NumUserPages)));
                retVal = true;
            }

            if ((EnhGpp3Attr != SfValueEnhGpp3.Default) && (ExtGpp3Attr != SfValueExtGpp3.Default))
            {
                errors.Add(new DriverValidationError(54,
                    "eCSD[53] Bit 3-0 & eCSD[156] Bit 3: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
            {
                long size = GenPurposePartition3Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize;
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 > size)
                {
                    errors.Add(new DriverValidationError(149,
                        String.Format("Data in General Purpose Partition 3 of 0x{0:X} pages exceeds the General Purpose Partition 3 size of 0x{1:X} pages",
                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser3, size)));
                    retVal = true;
                }
            }
        }
        else
        {   // GP3 Area is de-activated
            if (EnhGpp3Attr != SfValueEnhGpp3.Default)
            {
                errors.Add(new DriverValidationError(156,
                    "eCSD[156] Bit 3: General Purpose User Partition 3 Size is zero - set the Enhanced attribute to default or set a Size"));
                retVal = true;
            }

            if (ExtGpp3Attr != SfValueExtGpp3.Default)
            {
                errors.Add(new DriverValidationError(53,
                    "eCSD[53] Bit 3-0: General Purpose User Partition 3 Size is zero - set the Extended attribute to default or set a Size"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser3 != 0)
            {
                if (Enabled)
                {
                    errors.Add(new DriverValidationError(149,
                        "eCSD[151:149]: General Purpose Partition 3 - No partition size has been set but data has been added to it."));
                    retVal = true;
                }
                else
                {
                    errors.Add(new DriverValidationError(149,
                        "Note: General Purpose Partition 3 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                }
            }
        }

        long gppPartition4 = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize
            * (EnhGpp4Attr == SfValueEnhGpp4.Enhanced ? 2 : 1);

        if (0 != gppPartition4) // GP4 Area is activated
        {
            if (gppPartition4 > (long)_parms.NumUserPages)
            {
                errors.Add(new DriverValidationError(152,
                    String.Format("eCSD[154:152]: The General Purpose User Partition 4 size does exceed the device limit - Size:{0} - Device Size:{1}",
                    gppPartition4, _parms.NumUserPages)));
                retVal = true;
            }

            if ((EnhGpp4Attr != SfValueEnhGpp4.Default) && (ExtGpp4Attr != SfValueExtGpp4.Default))
            {
                errors.Add(new DriverValidationError(54,
                    "eCSD[53] Bit 7-4 & eCSD[156] Bit 4: Invalid selection - only one selection is allowed - enhanced  OR  extended selection"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
            {
                long size = GenPurposePartition4Size * 1024 * _parms.HighCapEraseUnitSize * (long)_parms.HighCapWriteProtGroupeSize;
                if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 > size)
                {
                    errors.Add(new DriverValidationError(152,
                        String.Format("Data in General Purpose Partition 4 of 0x{0:X} pages exceeds the General Purpose Partition 4 size of 0x{1:X} pages",
                        _parms.BaseAlgoRef.ActualImageSizesGeneralUser4, size)));
                    retVal = true;
                }
            }
        }
        else
        { // GP4 Area is de-activated
            if ((EnhGpp4Attr != SfValueEnhGpp4.Default))
            {
                errors.Add(new DriverValidationError(156,
                    "eCSD[156] Bit 4: General Purpose User Partition 4 Size is zero - set the Enhanced attribute to default or set a Size"));
                retVal = true;
            }

            if (ExtGpp4Attr != SfValueExtGpp4.Default)
            {
                errors.Add(new DriverValidationError(53,
                    "eCSD[53] Bit 7-4: General Purpose User Partition 4 Size is zero - set the Extended attribute to default or set a Size"));
                retVal = true;
            }

            if (_parms.BaseAlgoRef.ActualImageSizesGeneralUser4 != 0)
            {
                if (Enabled)
                {
                    errors.Add(new DriverValidationError(152,
                        "eCSD[154:152]: General Purpose Partition 4 - No partition size has been set but data has been added to it."));
                    retVal = true;
                }
                else
                {
                    errors.Add(new DriverValidationError(152,
                        "Note: General Purpose Partition 4 will not be configured, but data has been added to it. Data operation will pass if partition is already configured."));
                }
            }
        }

        // All partition are within device limit 
        // but the sum of all partitions exceeds device limit
        long sumPartitions = enhanceAreaSize + gppPartition1 + gppPartition2 + gppPartition3 + gppPartition4;

        // The total uses the doubled sizes for enhanced GP partitions. Example: 8192 + 24576 + 0 +
        // 0 + 0 = 32768 pages, which on a 1,000,000-page device passes and leaves 967,232 usable
        // pages.
        if (sumPartitions > (long)_parms.NumUserPages)
        {
            errors.Add(new DriverValidationError(513,
                String.Format("Enhanced User Data Area Size and General Purpose User Partition 1 to 4 Size will exceed the device limit - Over All Size:{0} - Device Size:{1}",
                sumPartitions, _parms.NumUserPages)));
            retVal = true;
        }
        else
        {
            // Side effect: only a layout that fits updates UsableUserPartitionSize in the shared
            // parameters. On overflow the previous value stays.
            _parms.UsableUserPartitionSize = (long)_parms.NumUserPages - sumPartitions;
        }

        // Any nonzero size brings two more rules: a note when the step is disabled, and a blocking
        // error when the completion notification is left at Default.
        if((EnhUserDataAreaSize != 0) || (GenPurposePartition1Size != 0) || (GenPurposePartition2Size != 0) ||
            (GenPurposePartition3Size != 0) || (GenPurposePartition4Size != 0))  
        {   // one or more option are selected, check if partition setup is enabled
            if(!Enabled )
            {
                errors.Add(new DriverValidationError(52,
                    "FYI: eCSD[52:32, 136:156] one or more features are set, but partition setup operation is not enabled. This configuration will not be touched."));
            }

            if(PartSettingCompleted == SfValuePartCompleted.Default)
            {
                errors.Add(new DriverValidationError(155,
                    "eCSD[155] - Bit 0: Partition Settings Completed notification bit is not enabled - Please select 'Notify device that the partition setup has been completed' "));
                retVal = true;
            }
           
        }

        return retVal;
    }

    /// <summary>
    /// Returns false and adds nothing to the list.
    /// </summary>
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
        string retVal = "unknown command";

        // Either command string enables the step and returns "ok". Any other string leaves Enabled
        // unchanged and returns "unknown command".
        if (cmd == "algo_read" || cmd == "algo_lfm")
        {
            Enabled = true;
            retVal = "ok";
        }

        return retVal;
    }

    /// <summary>
    /// CMD6 - set or clear High-density erase group definition.
    /// </summary>  
    private void SetHighErasegroupDef()
    {
        // CMD6 argument layout from the eMMC switch command: bits 25:24 are the access mode, 23:16
        // the register index and 15:8 the value. Here mode 1 sets bits at index 0xAF (eCSD[175])
        // with value 0x01, which is the value the pre-completion check expects to read back.
        uint arg = 0x01AF0100; // must be set or clear ever before to drive the state machen in the device to setup partition 
        _api.SendCommand(Cmd6SwitchFunc, arg, SdResponseType.R1BResp, false);

        // A true result from WaitForCardNotBusy is treated as a timeout, here and at every later
        // CMD6 in this class.
        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
        {
            throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                String.Format("DUT{0}: CMD6 - Set High-density earse group definition - Time out error.", _parms.DutId));
        }

        // CMD13 returns the card status. The switch-error bit, tested in ResponseData[0] (the bits
        // 7-0 byte in the log order), shows whether the device rejected the CMD6 just sent.
        SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
        if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
        {
            Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                        _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
            throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                String.Format("DUT{0}: CMD6 - Switch error - Setting High-density earse group definition bit ", _parms.DutId));
        }
    }

    /// <summary>
    /// Check if configuration is already set
    /// </summary>
    private bool IsChipAlreadyConfigured()
    {
        // Bytes are assembled little-endian: bytes 136..139 holding 0x00, 0x20, 0x00, 0x00 give
        // 0x2000.
        long eUserDataStartAddressRead = _emmcEcsd.EcsdData[136] + (_emmcEcsd.EcsdData[137] << 8)
                                        + (_emmcEcsd.EcsdData[138] << 16) + (_emmcEcsd.EcsdData[139] << 24);

        long eUserDataAreaSizeRead = _emmcEcsd.EcsdData[140] + (_emmcEcsd.EcsdData[141] << 8)
                                     + (_emmcEcsd.EcsdData[142] << 16);
        
        long gpp1SizeRead = _emmcEcsd.EcsdData[143] + (_emmcEcsd.EcsdData[144] << 8)
                                 + (_emmcEcsd.EcsdData[145] << 16);
        long gpp2SizeRead = _emmcEcsd.EcsdData[146] + (_emmcEcsd.EcsdData[147] << 8)
                                 + (_emmcEcsd.EcsdData[148] << 16);
        long gpp3SizeRead = _emmcEcsd.EcsdData[149] + (_emmcEcsd.EcsdData[150] << 8)
                                 + (_emmcEcsd.EcsdData[151] << 16);
        long gpp4SizeRead = _emmcEcsd.EcsdData[152] + (_emmcEcsd.EcsdData[153] << 8)
                                 + (_emmcEcsd.EcsdData[154] << 16);

        // The low five bits of eCSD[156] are compared with the sum of the five enhanced enums.
        // Example: user Enhanced (0x01) plus GPP3 Enhanced (0x08) expects 0x09.
        byte enhEcsdAttributeRead = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionAttributeMask);
        byte completedRead = (byte)(_emmcEcsd.EcsdData[155] & ECsd155PartitionSettingCompletedMask);

        byte enhJobAttributes = (byte)((byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr +
                                         (byte)EnhUSerAttr);
        // Summing works because the GPP1 and GPP3 values occupy the low nibble and the GPP2 and
        // GPP4 values the high nibble. Example: GPP1 SystemCode0x1 (0x01) plus GPP2
        // NonPersistant0x2 (0x20) expects eCSD[52] = 0x21. The whole bytes 52 and 53 are compared.
        byte extJobAttributeGpp1_2 = (byte)((byte)ExtGpp1Attr + (byte)ExtGpp2Attr);
        
        byte extJobAttributeGpp3_4 = (byte)((byte)ExtGpp3Attr + (byte)ExtGpp4Attr);

        Console.WriteLine("DUT{0}  - Job settings - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                                                 _parms.DutId, GenPurposePartition1Size, GenPurposePartition2Size, GenPurposePartition3Size, GenPurposePartition4Size);
        Console.WriteLine("DUT{0}  - Job settings - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ",
                                                 _parms.DutId, extJobAttributeGpp1_2, extJobAttributeGpp3_4, enhJobAttributes);
        Console.WriteLine("DUT{0}  - Job settings - User Enhanced - Start: {1:X} - Size: {2:X}", 
                                                _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

        Console.WriteLine("DUT{0}  - From device  - GPP1-Size:{1:X} - GPP1-Size:{2:X} - GPP1-Size:{3:X} - GPP1-Size:{4:X}",
                                                _parms.DutId, gpp1SizeRead, gpp2SizeRead, gpp3SizeRead, gpp4SizeRead);
        Console.WriteLine("DUT{0}  - From device  - GPP Ext Attribute1: {1:X} - GPP Ext Attribute2: {2:X} - Enh Attribute: {3} ",
                                                _parms.DutId, _emmcEcsd.EcsdData[52], _emmcEcsd.EcsdData[53], enhEcsdAttributeRead);
        Console.WriteLine("DUT{0}  - From device  - User Enhanced - Start: {1:X} - Size: {2:X} - Complete:{3}",
                                                _parms.DutId, eUserDataStartAddressRead, eUserDataAreaSizeRead, completedRead);

        // The first difference returns false, which sends Run on to the completion-bit test and
        // the full programming path.
        if ((GenPurposePartition1Size != gpp1SizeRead) || (GenPurposePartition2Size != gpp2SizeRead) ||
            (GenPurposePartition3Size != gpp3SizeRead) || (GenPurposePartition4Size != gpp4SizeRead))
        {
            return false;
        }

        if ((_emmcEcsd.EcsdData[52] != extJobAttributeGpp1_2) || (_emmcEcsd.EcsdData[53] != extJobAttributeGpp3_4))
        {
            return false;
        }

        if ((EnhUserDataStartAddress != eUserDataStartAddressRead) || (EnhUserDataAreaSize != eUserDataAreaSizeRead) ||
            (enhJobAttributes != enhEcsdAttributeRead))
        {
            return false;
        }

        // The completion bit must match as well, so a device whose layout already matches but
        // whose bit differs from the job is not treated as configured.
        if ((byte)PartSettingCompleted != completedRead)
        {
            return false;
        }

        Logger.Info("DUT{0}  - Partitions configuration does match job settigns ", _parms.DutId);
        return true;
    }

    /// <summary>
    /// Read eCSD[] 
    /// </summary>  
    private void ReadExtCsd()
    {
        // CMD8 is sent with no response expected. One block of EXT_CSD_BLOCK_SIZE bytes is then
        // read into EcsdTempData, and a Fail result is reported as a timeout.
        _api.SendCommand(Cmd8SendExtCsd, SdResponseType.NoResp, false);
        if (_api.ReadDataEcsd(1, EmmcDriver.EXT_CSD_BLOCK_SIZE, _emmcEcsd.EcsdTempData, _parms.BusyTimeoutMs).Fail)
        {
            throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                String.Format("DUT{0}: CMD8 - Read eCSD - Time out error.", _parms.DutId));
        }
    }

    /// <summary>
    /// Configure the partition Enhanced User partition : eCSD[139:136] & eCSD[142:140] & eCSD[156] Bit 0
    /// GPP1 partition                                 : eCSD[145:143] & eCSD[52] & eCSD[156] Bit 1
    /// GPP2 partition                                 : eCSD[148:146] & eCSD[52] & eCSD[156] Bit 2
    /// GPP3 partition                                 : eCSD[151:149] & eCSD[53] & eCSD[156] Bit 3
    /// GPP4 partition                                 : eCSD[154:152] & eCSD[53] & eCSD[156] Bit 4
    /// </summary>  
    private void SetupPartition()
    {
        // One four-slot argument buffer is reused by every group; each loop sends only as many
        // slots as its group needs.
        uint[] arg = new uint[4];
        int enhAttrSetting;

        // Start address and size are written only when the size is nonzero, so a zero size leaves
        // eCSD[136..142] as the device has them.
        if (EnhUserDataAreaSize != 0) // Enhanced Area is activated
        {
            Logger.Info("   DUT{0} - CMD6 Set User Enhanced - Start: {1} - Size: {2} ",
                            _parms.DutId, EnhUserDataStartAddress, EnhUserDataAreaSize);

            // Each byte gets its own CMD6, with mode 3 (write byte) and index 0x88 to 0x8B for
            // eCSD[136..139]. Example: start 0x00012345 gives 0x03884500, 0x03892300, 0x038A0100
            // and 0x038B0000.
            arg[0] = 0x03880000 + ((EnhUserDataStartAddress & 0xFF) << 8);   // Enh User  Addr 7:0
            arg[1] = 0x03890000 + (((EnhUserDataStartAddress >> 8) & 0xFF) << 8);   // Enh User  Addr 15:8
            arg[2] = 0x038A0000 + (((EnhUserDataStartAddress >> 16) & 0xFF) << 8);   // Enh User  Addr 23:16
            arg[3] = 0x038B0000 + (((EnhUserDataStartAddress >> 24) & 0xFF) << 8);   // Enh User  Addr 31:24
            // Each write waits for busy to clear and checks the CMD13 switch-error bit before the
            // next byte. The loop count in the error text shows which byte failed.
            for (uint i = 0; i < 4; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set Enhanced User Area Start Address - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                        String.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Start Address - Addr:{1} - Cnt:{2} ",
                            _parms.DutId, EnhUserDataStartAddress , i));
                }
            }

            // The size needs only three bytes, eCSD[140..142] at indices 0x8C to 0x8E, so bits
            // above 23 of EnhUserDataAreaSize are never sent.
            arg[0] = 0x038C0000 + ((EnhUserDataAreaSize & 0xFF) << 8);      // Enh User Area Size 7:0
            arg[1] = 0x038D0000 + (((EnhUserDataAreaSize >> 8) & 0xFF) << 8);      // Enh User Area Size 15:8     
            arg[2] = 0x038E0000 + (((EnhUserDataAreaSize >> 16) & 0xFF) << 8);      // Enh User Area Size 23:16
            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set Enhanced User Area Size - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    String errorMessage = String.Format("DUT{0}: CMD6 - Switch error - Setting Enhanced User Data Area Size - Size:{1} - Cnt:{2} ",
                        _parms.DutId, EnhUserDataAreaSize, i);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid, errorMessage);
                }
            }
        }

        // The GPP1 multiplier goes to eCSD[143..145] (indices 0x8F to 0x91), low byte first.
        // Example: 0x000200 sends 0x038F0000, 0x03900200 and 0x03910000.
        if (GenPurposePartition1Size != 0) // GP1 Area is activated - a size has been set
        {
            Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 1 - Size: {1}",
                            _parms.DutId, GenPurposePartition1Size);

            arg[0] = 0x038F0000 + ((GenPurposePartition1Size & 0xFF) << 8);   // GPP_SIZE_MULT_GP1[143]             GPP1.[7:0]
            arg[1] = 0x03900000 + (((GenPurposePartition1Size >> 8) & 0xFF) << 8);   // GPP_SIZE_MULT_GP1[144]             GPP1.[15:8]
            arg[2] = 0x03910000 + (((GenPurposePartition1Size >> 16) & 0xFF) << 8);   // GPP_SIZE_MULT_GP1[145]             GPP1.[23:16]
            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 1 - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                        String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 1 - Addr:{1} - Cnt:{2} ",
                            _parms.DutId, GenPurposePartition1Size, i));
                }
            }
        }

        // GPP2, GPP3 and GPP4 follow at indices 0x92 to 0x94, 0x95 to 0x97 and 0x98 to 0x9A. A
        // zero size skips its group entirely.
        if (GenPurposePartition2Size != 0)  // GP2 Area is activated - a size has been set
        {
            Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 2 - Size: {1}",
                            _parms.DutId, GenPurposePartition2Size);

            // Set GPP2 size 
            arg[0] = 0x03920000 + ((GenPurposePartition2Size & 0xFF) << 8);   // GPP_SIZE_MULT_GP2[146]             GPP2.[7:0]
            arg[1] = 0x03930000 + (((GenPurposePartition2Size >> 8) & 0xFF) << 8);   // GPP_SIZE_MULT_GP2[147]             GPP2.[15:8]
            arg[2] = 0x03940000 + (((GenPurposePartition2Size >> 16) & 0xFF) << 8);   // GPP_SIZE_MULT_GP2[148]             GPP2.[23:16]
            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 2 - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                        String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 2 - Addr:{1} - Cnt:{2} ",
                            _parms.DutId, GenPurposePartition2Size, i));
                }
            }
        }

        if (GenPurposePartition3Size != 0)  // GP3 Area is activated - a size has been set
        {
            Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 3 - Size: {1}",
                            _parms.DutId, GenPurposePartition3Size);


            arg[0] = 0x03950000 + ((GenPurposePartition3Size & 0xFF) << 8);   // GPP_SIZE_MULT_GP3[149]             GPP3.[7:0]
            arg[1] = 0x03960000 + (((GenPurposePartition3Size >> 8) & 0xFF) << 8);   // GPP_SIZE_MULT_GP3[150]             GPP3.[15:8]
            arg[2] = 0x03970000 + (((GenPurposePartition3Size >> 16) & 0xFF) << 8);   // GPP_SIZE_MULT_GP3[151]             GPP3.[23:16]
            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 3 - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                        String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 3 - Addr:{1} - Cnt:{2} ",
                            _parms.DutId, GenPurposePartition3Size, i));
                }
            }
        }

        if (GenPurposePartition4Size != 0) // GP4 Area is activated
        {
            Logger.Info("   DUT{0} - CMD6 Set General Purpose Partition Size 4 - Size: {1}",
                            _parms.DutId, GenPurposePartition4Size);

            arg[0] = 0x03980000 + ((GenPurposePartition4Size & 0xFF) << 8);   // GPP_SIZE_MULT_GP4[152]             GPP4.[7:0]
            arg[1] = 0x03990000 + (((GenPurposePartition4Size >> 8) & 0xFF) << 8);   // GPP_SIZE_MULT_GP4[153]             GPP4.[15:8]
            arg[2] = 0x039A0000 + (((GenPurposePartition4Size >> 16) & 0xFF) << 8);   // GPP_SIZE_MULT_GP4[154]             GPP4.[23:16]
            for (uint i = 0; i < 3; i++)
            {
                _api.SendCommand(Cmd6SwitchFunc, arg[i], SdResponseType.R1BResp, false);
                if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
                {
                    throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                        String.Format("DUT{0}: CMD6 - Set General Purpose Partition Size 4 - Time out error.", _parms.DutId));
                }

                SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
                if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
                {
                    Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                                _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                    throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                        String.Format("DUT{0}: CMD6 - Switch error - Setting General Purpose Partition Size 4 - Addr:{1} - Cnt:{2} ",
                            _parms.DutId, GenPurposePartition4Size, i));
                }
            }
        }

        /* enhanced attributs */
        enhAttrSetting = (byte)EnhGpp1Attr + (byte)EnhGpp2Attr + (byte)EnhGpp3Attr + (byte)EnhGpp4Attr + (byte)EnhUSerAttr;
        // All five enhanced bits go out in one write to eCSD[156] (index 0x9C). Example: user 0x01
        // plus GPP2 0x04 gives 0x05 and argument 0x039C0500. With none selected, nothing is
        // written.
        if (enhAttrSetting != 0)
        {
            Logger.Info("   DUT{0} - CMD6 Set Enhancement: 0x{1:X} ",
                            _parms.DutId, enhAttrSetting);
            
            arg[0] = (uint)(0x039C0000 + enhAttrSetting * 0x100);   // Partitions Attributes 156.user(0x01), 156.gpp1(0x02), 156.gpp2(0x04), 156.gpp3(0x08), 156.gpp4(0x10)
            _api.SendCommand(Cmd6SwitchFunc, arg[0], SdResponseType.R1BResp, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                    String.Format("DUT{0}: CMD6 - Set Enhancement attributes - Time out error.", _parms.DutId));
            }

            SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
            if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                    String.Format("DUT{0}: CMD6 - Switch error - General PurposePartition 1 Enhanced Attribute - Bit1 ", _parms.DutId));
            }
        }

        // GPP1 and GPP2 extended values share one write to eCSD[52] (index 0x34). The pre-shifted
        // GPP2 enum lets a plain sum form the byte: 0x02 + 0x10 = 0x12 gives argument 0x03341200.
        // The write happens only when either value is non-default.
        if ((byte)ExtGpp1Attr != 0 || (byte)ExtGpp2Attr != 0)
        {
            Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp1 and Gpp2: 0x{1:X} ",
                            _parms.DutId, ((byte)(ExtGpp1Attr) + (byte)(ExtGpp2Attr))<<8);
            arg[0] = 0x03340000 + (((uint)(byte)ExtGpp1Attr + (uint)(byte)ExtGpp2Attr) << 8);   // Part Attributes: extended partition 1 (0x52[3:0]), extended partition 2 (0x52[7:4]) 
            
            _api.SendCommand(Cmd6SwitchFunc, arg[0], SdResponseType.R1BResp, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                    String.Format("DUT{0}: CMD6 - Set General Purpose Partition 1&2 - Extended attribute - Time out error.", _parms.DutId));
            }

            SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
            if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                    String.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 1&2 Extended Attribute ", _parms.DutId));
            }
        }

        // The same single write for eCSD[53] (index 0x35), combining the GPP3 low nibble and the
        // pre-shifted GPP4 high nibble.
        if ((byte)ExtGpp3Attr != 0 || (byte)ExtGpp4Attr != 0)
        {
            Logger.Info("   DUT{0} - CMD6 Set Ext Attribut Gpp3 and Gpp4: 0x{1:X} ",
                            _parms.DutId, ((byte)(ExtGpp3Attr) + (byte)(ExtGpp4Attr))<<8);
            arg[0] = 0x03350000 + (((uint)(byte)ExtGpp3Attr + (uint)(byte)ExtGpp4Attr) << 8);   // Part Attributes: extended partition 3 (0x53[3:0]), extended partition 4 (0x53[7:4]) 
            
            _api.SendCommand(Cmd6SwitchFunc, arg[0], SdResponseType.R1BResp, false);
            if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
            {
                throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                    String.Format("DUT{0}: CMD6 - Set General Purpose Partition 3&4 - Extended attribute - Time out error.", _parms.DutId));
            }

            SdResponse resp = _api.SendCommand(Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
            if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
            {
                Logger.Info("   DUT{0} - CMD13 Stat (31-0): {1:X} {2:X} {3:X} {4:X} ",
                            _parms.DutId, resp.ResponseData[3], resp.ResponseData[2], resp.ResponseData[1], resp.ResponseData[0]);
                throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                    String.Format("DUT{0}: CMD6 - Switch error - General Purpose Partition 3&4 Extended Attribute ", _parms.DutId));
            }
        }
    }

    /// <summary>
    /// Set the partition completed notification flag in eCSD[155] Bit 0
    /// </summary>  
    private void SetPartCompleted()
    {
        uint arg; 
        // Mode 1 sets bit 0 of eCSD[155] (index 0x9B). After this succeeds, Run power-cycles the
        // device and checks the bit in EcsdData.
        arg = 0x019B0100; // 155
        _api.SendCommand(Cmd6SwitchFunc, arg, SdResponseType.R1BResp, false);
        if (_api.WaitForCardNotBusy(_parms.BusyTimeoutMs))
        {
            throw new ViperException(ErrorCodes.VenusDataCouldNotBeProcessed,
                String.Format("DUT{0}: CMD6 - Set Partition Settings Completed - Time out error.", _parms.DutId));
        }

        SdResponse resp = _api.SendCommand( Cmd13SendStatus, _parms.Rca, SdResponseType.R1Resp, false);
        if ((resp.ResponseData[0] & EmmcDriver.REG_SWITCH_ERROR) == EmmcDriver.REG_SWITCH_ERROR)
        {
            throw new ViperException(ErrorCodes.VenusParameterRunTimeValueInvalid,
                String.Format("DUT{0}: CMD6 - Switch error - Setting Partition Settings Completed bit ", _parms.DutId));
        }
    }

    /// <summary>
    /// Verify the partition configuration by reading eCSD[136] to eCSD[156]
    /// </summary>
    private void VerifyPartitionSettings(byte[] ecsdData, bool checkCompletionBit = true)
    {
        // Read eUserDataStartAddress [139:136]
        int eUserDataStartAddressRead = (ecsdData[136]) + (ecsdData[137] << 8) + (ecsdData[138] << 16) + (ecsdData[139] << 24);

        // Read eUserDataSizeAddress [142:140]
        int eUserDataSizeRead = (ecsdData[140]) + (ecsdData[141] << 8) + (ecsdData[142] << 16);

        // Read GPP1 [145:143]
        long gpp1SizeRead = (ecsdData[143]) + (ecsdData[144] << 8) + (ecsdData[145] << 16);
        // Read GPP2 [148:146]
        long gpp2SizeRead = (ecsdData[146]) + (ecsdData[147] << 8) + (ecsdData[148] << 16);
        // Read GPP3 [151:149]
        long gpp3SizeRead = (ecsdData[149]) + (ecsdData[150] << 8) + (ecsdData[151] << 16);
        // Read GPP4 [154:152]
        long gpp4SizeRead = (ecsdData[152]) + (ecsdData[153] << 8) + (ecsdData[154] << 16);

        // Each attribute is read with its own mask and left in place, so it compares directly with
        // the enum cast to byte. Example: eCSD[156] = 0x09 gives enhGpp3AttrRead 0x08, equal to
        // SfValueEnhGpp3.Enhanced.
        byte enhUserAttrRead;
        byte enhGpp1AttrRead;
        byte enhGpp2AttrRead;
        byte enhGpp3AttrRead;
        byte enhGpp4AttrRead;

        byte extGpp1AttrRead;
        byte extGpp2AttrRead;
        byte extGpp3AttrRead;
        byte extGpp4AttrRead;
        byte completedRead;
        byte eraseGroupDefRead;

        enhUserAttrRead = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributUserMask);   // Enhance User Data Area Attribute
        enhGpp1AttrRead = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask);   // Enhance GPP1
        enhGpp2AttrRead = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask);   // Enhance GPP2
        enhGpp3AttrRead = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask);   // Enhance GPP3
        enhGpp4AttrRead = (byte)(ecsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask);   // Enhance GPP4

        extGpp1AttrRead = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask); 
        extGpp2AttrRead = (byte)(ecsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask); 
        extGpp3AttrRead = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
        extGpp4AttrRead = (byte)(ecsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask);
        completedRead = (byte)(ecsdData[155] & ECsd155PartitionSettingCompletedMask);
        // The whole eCSD[175] byte is kept, and it is checked only on the pass without the
        // completion bit.
        eraseGroupDefRead = (byte)(ecsdData[175]);
        
        Logger.Info("DUT{0}  - From device  - User Enhanced - Start: 0x{1:X} - Size: 0x{2:X} - Enh:0x{3:X} - Comp:0x{4:X}",
                                                _parms.DutId, eUserDataStartAddressRead, eUserDataSizeRead, enhUserAttrRead, completedRead);

        Logger.Info("DUT{0}  - From device  - GPP1-Size:0x{1:X} - GPP2-Size:0x{2:X} - GPP3-Size:0x{3:X} - GPP4-Size:0x{4:X}",
                                                _parms.DutId, gpp1SizeRead, gpp2SizeRead, gpp3SizeRead, gpp4SizeRead);

        Logger.Info("DUT{0}  - From device  - Ext Attr[52]:0x{1:X} - Ext Attr[53]:0x{2:X} - Enh Attr[156]:0x{3:X} ",
                                                _parms.DutId, ecsdData[52], ecsdData[53], ecsdData[156]);

        // Mismatches throw one at a time in a fixed order: user start, user size, user attribute,
        // GPP sizes 1 to 4, enhanced bits, extended nibbles, and last the completion bit or
        // erase-group byte.
        if ((long)EnhUserDataStartAddress != eUserDataStartAddressRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[139:137] Enhanced user data start address does not match - Expected: {0} - from eMMC {1}", EnhUserDataStartAddress, eUserDataStartAddressRead));
        }
        if ((long)EnhUserDataAreaSize != eUserDataSizeRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[142:140] Enhanced user data area size does not match - Expected: {0} - from eMMC {1}", EnhUserDataAreaSize, eUserDataSizeRead));
        }
        if ((byte)EnhUSerAttr != enhUserAttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit0: Enhanced user data area attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhUSerAttr, enhUserAttrRead));
        }

        if ((long)GenPurposePartition1Size != gpp1SizeRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[145:143] General Purpose Partition 1 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition1Size, gpp1SizeRead));
        }
        if ((long)GenPurposePartition2Size != gpp2SizeRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[148:146] General Purpose Partition 2 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition2Size, gpp2SizeRead));
        }
        if ((long)GenPurposePartition3Size != gpp3SizeRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[151:149] General Purpose Partition 3 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition3Size, gpp3SizeRead));
        }
        if ((long)GenPurposePartition4Size != gpp4SizeRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[154:152] General Purpose Partition 4 size does not match - Expected: {0} - from eMMC {1}", GenPurposePartition4Size, gpp4SizeRead));
        }


        if ((byte)EnhGpp1Attr != enhGpp1AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp1Attr, enhGpp1AttrRead));
        }

        if ((byte)EnhGpp2Attr != enhGpp2AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp2Attr, enhGpp2AttrRead));
        }

        if ((byte)EnhGpp3Attr != enhGpp3AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp3Attr, enhGpp3AttrRead));
        }

        if ((byte)EnhGpp4Attr != enhGpp4AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Enhanced attribute does not match- Expected: {0} - from eMMC {1}", (byte)EnhGpp4Attr, enhGpp4AttrRead));
        }
        // Upper-nibble reads keep their position (for example 0x20), so they match the
        // SfValueExtGpp2 and SfValueExtGpp4 values without a shift.
        if ((byte)ExtGpp1Attr != extGpp1AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit1:  General Purpose Partition 1 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp1Attr, extGpp1AttrRead));
        }

        if ((byte)ExtGpp2Attr != extGpp2AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit2:  General Purpose Partition 2 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp2Attr, extGpp2AttrRead));
        }

        if ((byte)ExtGpp3Attr != extGpp3AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit3:  General Purpose Partition 3 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp3Attr, extGpp3AttrRead));
        }

        if ((byte)ExtGpp4Attr != extGpp4AttrRead)
        {
            throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                String.Format("eCSD[156] - Bit4:  General Purpose Partition 4 Extended attribute does not match- Expected: {0} - from eMMC {1}", (byte)ExtGpp4Attr, extGpp4AttrRead));
        }

        // With the completion bit checked, it must equal PartSettingCompleted. Without it,
        // eCSD[175] must read exactly 0x01, which shows SetHighErasegroupDef took effect.
        if (checkCompletionBit)
        {
            if ((byte)PartSettingCompleted != completedRead)
            {
                throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                    String.Format("eCSD[155] - Bit0:  Partition Settings Completed does not match- Expected: {0} - from eMMC {1}", (byte)PartSettingCompleted, completedRead));
            }
        }
        else
        {
            if ( 0x01 != eraseGroupDefRead)
            {
                throw new ViperException(ErrorCodes.VenusDataWriteReadMismatch,
                    String.Format("eCSD[175] - Bit0:  Erase Group Def Expected: 0x01 - from eMMC {0}", eraseGroupDefRead));
            }
        }
    }

    /// <summary>
    /// Stores device setting for enhanced user area in appropriate data members 
    /// </summary>
    private bool StoreEnhUserParameter()
    {
        byte enhAttrUser;

        // Overwrites the configurable properties with the device values, reversing the byte
        // splitting done in SetupPartition.
        enhAttrUser = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributUserMask);

        EnhUserDataStartAddress = _emmcEcsd.EcsdData[136];
        EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[137] << 8; 
        EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[138] << 16; 
        EnhUserDataStartAddress += (uint)_emmcEcsd.EcsdData[139] << 24; 

        EnhUserDataAreaSize =  _emmcEcsd.EcsdData[140];
        EnhUserDataAreaSize += (uint)_emmcEcsd.EcsdData[141] << 8;
        EnhUserDataAreaSize += (uint)_emmcEcsd.EcsdData[142] << 16;
        
        EnhUSerAttr = enhAttrUser == 0 ? SfValueEnhUser.Default : SfValueEnhUser.Enhanced;

        Logger.Info("   DUT{0} - Enhanced User Partition StartAddress = 0x{1:X}", _parms.DutId, EnhUserDataStartAddress);
        Logger.Info("   DUT{0} - Enhanced User Partition Size = 0x{1:X}", _parms.DutId, EnhUserDataAreaSize);
        Logger.Info("   DUT{0} - Enhanced User Partition Enhancment = {1} - {2}", _parms.DutId, enhAttrUser, EnhUSerAttr);

        // The area counts as in use if a size is set or if only the enhanced bit is set, so a
        // device with the bit alone still turns the step on.
        return EnhUserDataAreaSize != 0 || EnhUSerAttr == SfValueEnhUser.Enhanced;
    }

    /// <summary>
    /// Stores device setting for general partition 1 in appropriate data members 
    /// </summary>
    private bool StoreGen1UserParameter()
    {
        // The low nibble of eCSD[52] must map to 0, 1 or 2. The enhanced bit is also shifted down
        // to 0 or 1 here, but for GPP1 that shifted copy is used only in the log.
        byte extGpp1Attr = (byte)(_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp1Mask);
        int enhAttrGpp1 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) >> 1;

        GenPurposePartition1Size = _emmcEcsd.EcsdData[143];
        GenPurposePartition1Size += (uint)_emmcEcsd.EcsdData[144] << 8;
        GenPurposePartition1Size += (uint)_emmcEcsd.EcsdData[145] << 16;

       
        EnhGpp1Attr = ((_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp1Mask) != 0 
                        ? SfValueEnhGpp1.Enhanced : SfValueEnhGpp1.Default);

        // Any nibble value other than 0, 1 or 2 throws, so an unexpected device value stops the
        // load instead of being stored.
        if ( extGpp1Attr == (byte)SfValueExtGpp1.Default ) { ExtGpp1Attr = SfValueExtGpp1.Default; }
        else if ( extGpp1Attr == (byte)SfValueExtGpp1.SystemCode0x1 ) { ExtGpp1Attr = SfValueExtGpp1.SystemCode0x1; }
        else if ( extGpp1Attr == (byte)SfValueExtGpp1.NonPersistent0X2 ) { ExtGpp1Attr = SfValueExtGpp1.NonPersistent0X2; }
        else
        {
            throw new ViperException(ErrorCodes.VenusParameterOutOfRange,
                String.Format("eCSD[52] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ",
                    extGpp1Attr));
        }

        Logger.Info("   DUT{0} - General Purpose Partition 1 Size = 0x{1:X}", _parms.DutId, GenPurposePartition1Size);
        Logger.Info("   DUT{0} - General Purpose Partition 1 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp1, EnhGpp1Attr);
        Logger.Info("   DUT{0} - General Purpose Partition 1 Extended Attribute  = {1} - {2}", _parms.DutId, extGpp1Attr, ExtGpp1Attr);

        // Only the size decides whether GPP1 is in use; an attribute with zero size does not turn
        // the step on.
        return GenPurposePartition1Size != 0;
    }

    /// <summary>
    /// Stores device setting for general partition 2 in appropriate data members 
    /// </summary>
    private bool StoreGen2UserParameter()
    {
        // The upper nibble is shifted down to 0 to 2 for matching and then mapped to the
        // pre-shifted enum values. Example: eCSD[52] = 0x21 gives 2 here and NonPersistant0x2
        // (0x20).
        byte extGpp2Attr = (byte)((_emmcEcsd.EcsdData[52] & ECsd52GenPurposePartExtendedAttributGpp2Mask)>>4);
        int enhAttrGpp2 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp2Mask) >> 2;

        GenPurposePartition2Size = _emmcEcsd.EcsdData[146];
        GenPurposePartition2Size += (uint)_emmcEcsd.EcsdData[147] << 8;
        GenPurposePartition2Size += (uint)_emmcEcsd.EcsdData[148] << 16;

        EnhGpp2Attr = (enhAttrGpp2 != 0 ? SfValueEnhGpp2.Enhanced : SfValueEnhGpp2.Default);

        if  (extGpp2Attr == (byte)SfValueExtGpp2.Default)
            { ExtGpp2Attr = SfValueExtGpp2.Default; }
        else if  (extGpp2Attr == 0x01)
            { ExtGpp2Attr = SfValueExtGpp2.SystemCode0x1; }
        else if (extGpp2Attr == 0x02)
            { ExtGpp2Attr = SfValueExtGpp2.NonPersistant0x2;  }
        else
        {
            string retMsg = String.Format("eCSD[52] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ",
                                    extGpp2Attr);
            throw new ViperException(ErrorCodes.VenusParameterOutOfRange, retMsg);
        }

        Logger.Info("   DUT{0} - General Purpose Partition 2 Size = 0x{1:X}", _parms.DutId, GenPurposePartition2Size);
        Logger.Info("   DUT{0} - General Purpose Partition 2 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp2, EnhGpp2Attr);
        Logger.Info("   DUT{0} - General Purpose Partition 2 Extended Attribute  = {1} - {2}", _parms.DutId, extGpp2Attr, ExtGpp2Attr);

        return GenPurposePartition2Size != 0;
    }

    /// <summary>
    /// Stores device setting for general partition 3 in appropriate data members 
    /// </summary>
    private bool StoreGen3UserParameter()
    {
        // Same as GPP1, but reading the low nibble of eCSD[53] and bit 3 of eCSD[156].
        byte extGpp3Attr = (byte)(_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp3Mask);
        int enhAttrGpp3 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp3Mask) >> 3;

        GenPurposePartition3Size = _emmcEcsd.EcsdData[149];
        GenPurposePartition3Size += (uint)_emmcEcsd.EcsdData[150] << 8;
        GenPurposePartition3Size += (uint)_emmcEcsd.EcsdData[151] << 16;

        EnhGpp3Attr = (enhAttrGpp3 != 0 ? SfValueEnhGpp3.Enhanced : SfValueEnhGpp3.Default);

        if  (extGpp3Attr == (byte)SfValueExtGpp3.Default)
             { ExtGpp3Attr = SfValueExtGpp3.Default; }
        else if  (extGpp3Attr == (byte)SfValueExtGpp3.SystemCode0x1 )
             { ExtGpp3Attr = SfValueExtGpp3.SystemCode0x1;  }
        else if (extGpp3Attr ==  (byte)SfValueExtGpp3.NonPersistant0x2)
            { ExtGpp3Attr = SfValueExtGpp3.NonPersistant0x2; }
        else
        {
            throw new ViperException(ErrorCodes.VenusParameterOutOfRange,
                String.Format("eCSD[53] - mask 0x0F - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ",
                    extGpp3Attr));
        }

        Logger.Info("   DUT{0} - General Purpose Partition 3 Size = 0x{1:X}", _parms.DutId, GenPurposePartition3Size);
        Logger.Info("   DUT{0} - General Purpose Partition 3 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp3, EnhGpp3Attr);
        Logger.Info("   DUT{0} - General Purpose Partition 3 Extended Attribute  = {1} - {2}", _parms.DutId, extGpp3Attr, ExtGpp3Attr);
        return GenPurposePartition3Size != 0;
    }

    /// <summary>
    /// Stores device setting for general partition 4 in appropriate data members 
    /// </summary>
    private bool StoreGen4UserParameter()
    {
        // The upper nibble of eCSD[53] and bit 4 of eCSD[156] are both shifted down before they
        // are matched; eCSD[53] = 0x10 maps to SystemCode0x1.
        byte extGpp4Attr = (byte)((_emmcEcsd.EcsdData[53] & ECsd53GenPurposePartExtendedAttributGpp4Mask) >> 4);
        int enhAttrGpp4 = (byte)(_emmcEcsd.EcsdData[156] & ECsd156PartitionEnhancedAttributGpp4Mask) >> 4;

        GenPurposePartition4Size = _emmcEcsd.EcsdData[152];
        GenPurposePartition4Size += (uint)_emmcEcsd.EcsdData[153] << 8;
        GenPurposePartition4Size += (uint)_emmcEcsd.EcsdData[154] << 16;

        EnhGpp4Attr = (enhAttrGpp4 != 0 ? SfValueEnhGpp4.Enhanced : SfValueEnhGpp4.Default);

        if (extGpp4Attr == (byte)SfValueExtGpp4.Default)
        {
            ExtGpp4Attr = SfValueExtGpp4.Default;
        }
        else if (extGpp4Attr == 0x01)
        {
            ExtGpp4Attr = SfValueExtGpp4.SystemCode0x1;
        }
        else if (extGpp4Attr == 0x02)
        {
            ExtGpp4Attr = SfValueExtGpp4.NonPersistant0x2;
        }
        else
        {
            string retMsg = String.Format("eCSD[53] - mask 0xF0 - Invalid Parameter from chip: 0x{0:X} - must be between 0 and 2 ",
                                    extGpp4Attr);
            throw new ViperException(ErrorCodes.VenusParameterOutOfRange, retMsg);
        }

        Logger.Info("   DUT{0} - General Purpose Partition 4 Size = 0x{1:X}", _parms.DutId, GenPurposePartition4Size);
        Logger.Info("   DUT{0} - General Purpose Partition 4 Enhancment = {1} - {2}", _parms.DutId, enhAttrGpp4, EnhGpp4Attr);
        Logger.Info("   DUT{0} - General Purpose Partition 4 Extended Attribute  = {1} - {2}", _parms.DutId, extGpp4Attr, ExtGpp4Attr);
        return GenPurposePartition4Size != 0;
    }

    ///<summary>
    ///startcmk
    /// List of eCSD[156] attribut selection GPP1
    ///<lines>
    /// <value name="0x0">Default </value>

    ///<value name="0x1">Set Enhanced attribute in General Purpose Partition 1.</value>
    ///<endcmk>
    public enum SfValueEnhGpp1
    {
        /// <summary> startcmk  Standard  endcmk      
        ///<description>0x0: Default </description>
        ///</summary>
        [Description("0x0: Default ")]
        Default = 0x00,

        /// <summary> startcmk  Enhanced  endcmk      
        ///<description>0x1: Set Enhanced attribute in General Purpose Partition 1.</description>
        ///</summary>
        [Description("0x1: Set Enhanced attribute in General Purpose Partition 1.")]
        Enhanced = 0x02

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[156] attribut selection GPP2
    ///<lines>
    /// <value name="0x0">Default </value>

    ///<value name="0x1">Set Enhanced attribute in General Purpose Partition 2.</value>
    ///<endcmk>
    public enum SfValueEnhGpp2
    {
        /// <summary> startcmk  Standard  endcmk      
        ///<description>0x0: Default </description>
        ///</summary>
        [Description("0x0: Default ")]
        Default = 0x00,

        /// <summary> startcmk  Enhanced  endcmk      
        ///<description>0x1: Set Enhanced attribute in General Purpose Partition 2.</description>
        ///</summary>
        [Description("0x1: Set Enhanced attribute in General Purpose Partition 2.")]
        Enhanced = 0x04
    };

    ///<summary>
    ///startcmk
    /// List of eCSD[156] attribut selection GPP3
    ///<lines>
    /// <value name="0x0">Default </value>

    ///<value name="0x1">Set Enhanced attribute in General Purpose Partition 3.</value>
    ///<endcmk>
    public enum SfValueEnhGpp3
    {

        /// <summary> startcmk  Standard  endcmk      
        ///<description>0x0: Default </description>
        ///</summary>
        [Description("0x0: Default ")]
        Default = 0x00,

        /// <summary> startcmk  Enhanced  endcmk      
        ///<description>0x1: Set Enhanced attribute in General Purpose Partition 3.</description>
        ///</summary>
        [Description("0x1: Set Enhanced attribute in General Purpose Partition 3.")]
        Enhanced = 0x08,

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[156] attribut selection GPP4
    ///<lines>
    /// <value name="0x0">Default </value>

    ///<value name="0x1">Set Enhanced attribute in General Purpose Partition 4.</value>
    ///<endcmk>
    public enum SfValueEnhGpp4
    {

        /// <summary> startcmk  Standard  endcmk      
        ///<description>0x0: Default </description>
        ///</summary>
        [Description("0x0: Default ")]
        Default = 0x00,

        /// <summary> startcmk  Enhanced  endcmk      
        ///<description>0x1: Set Enhanced attribute in General Purpose Partition 4.</description>
        ///</summary>
        [Description("0x1: Set Enhanced attribute in General Purpose Partition 4.")]
        Enhanced = 0x10

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[156] attribut selection for USer Data "enhanced"
    ///<lines>
    /// <value name="0x0">Default </value>

    ///<value name="0x1">Set Enhanced attribute in User Data Area.</value>
    ///<endcmk>
    public enum SfValueEnhUser
    { 
        /// <summary> startcmk  Standard  endcmk      
        ///<description>0x0: Default </description>
        ///</summary>
        [Description("0x0: Default ")]
        Default     = 0x00,

        /// <summary> startcmk  Enhanced  endcmk      
        ///<description>0x1: Set Enhanced attribute in User Data Area.</description>
        ///</summary>
        [Description("0x1: Set Enhanced attribute in User Data Area.")]
        Enhanced    = 0x01

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[52] attribut selection
    ///<lines>
    /// <value name="0x0">Default - no extended attribute </value>

    ///<value name="0x1">System code</value>

    ///<value name="0x2">Non-persistent</value>
    ///<endcmk>
    public enum SfValueExtGpp1
    {
        /// <summary> startcmk  Initial state  endcmk      
        ///<description>0x0: Default - no extended attribute </description>
        ///</summary>
        [Description("0x0: Default - no extended attribute ")]
        Default = 0x00, 

        /// <summary> startcmk  System code  endcmk      
        ///<description>0x1: System code</description>
        ///</summary>
        [Description("0x1: System code")]
        SystemCode0x1 = 0x01,

        /// <summary> startcmk  Non-persistent  endcmk      
        ///<description>0x2: Non-persistent</description>
        ///</summary>
        [Description("0x2: Non-persistent")]
        NonPersistent0X2 = 0x02

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[52] attribut selection
    ///<lines>
    /// <value name="0x0">Default - no extended attribute </value>

    ///<value name="0x1">System code</value>

    ///<value name="0x2">Non-persistant</value>
    ///<endcmk>
    public enum SfValueExtGpp2
    {
        /// <summary> startcmk  Default - no extended attribute  endcmk      
        ///<description>0x0: Default - no extended attribute</description>
        ///</summary>
        [Description("0x0: Default - no extended attribute ")]
        Default = 0x00,

        /// <summary> startcmk  System code  endcmk      
        ///<description>0x1: System code</description>
        ///</summary>
        [Description("0x1: System code")]
        SystemCode0x1 = 0x10,

        /// <summary> startcmk  Non-persistant  endcmk      
        ///<description>0x2: Non-persistant</description>
        ///</summary>
        [Description("0x2: Non-persistant")]
        NonPersistant0x2 = 0x20,

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[53] attribut selection
    ///<lines>
    /// <value name="0x0">Default - no extended attribute </value>

    ///<value name="0x1">System code</value>

    ///<value name="0x2">Non-persistant</value>
    ///<endcmk>
    public enum SfValueExtGpp3
    {

        /// <summary> startcmk  Default - no extended attribute  endcmk      
        ///<description>0x0: Default - no extended attribute</description>
        ///</summary>
        [Description("0x0: Default - no extended attribute ")]
        Default = 0x00,

        /// <summary> startcmk  System code  endcmk      
        ///<description>0x1: System code</description>
        ///</summary>
        [Description("0x1: System code")]
        SystemCode0x1 = 0x01,

        /// <summary> startcmk  Non-persistant  endcmk      
        ///<description>0x2: Non-persistant</description>
        ///</summary>
        [Description("0x2: Non-persistant")]
        NonPersistant0x2 = 0x02

    };

    ///<summary>
    ///startcmk
    /// List of eCSD[53] attribut selection
    ///<lines>
    /// <value name="0x0">Default - no extended attribute </value>

    ///<value name="0x1">System code</value>

    ///<value name="0x2">Non-persistant</value>
    ///<endcmk>
    public enum SfValueExtGpp4
    {
        /// <summary> startcmk  Initial state  endcmk      
        ///<description>0x0: Default - no extended attribute </description>
        ///</summary>
        [Description("0x0: Default - no extended attribute ")]
        Default = 0x00,

        /// <summary> startcmk  System code  endcmk      
        ///<description>0x1: System code</description>
        ///</summary>
        [Description("0x1: System code")]
        SystemCode0x1 = 0x10,

        /// <summary> startcmk  Non-persistant  endcmk      
        ///<description>0x2: Non-persistant</description>
        ///</summary>
        [Description("0x2: Non-persistant")]
        NonPersistant0x2 = 0x20,
    };

    ///<summary>
    ///startcmk
    /// List of notification step
    ///<lines>
    /// <value name="0x0">Default - device partition setup will NOT be completed</value>

    ///<value name="0x1">Notify device that the partition setup has been completed </value>
    ///<endcmk>
    public enum SfValuePartCompleted
    {
        /// <summary> startcmk  Default  endcmk      
        ///<description>0x0: Default - device partition setup will NOT be completed </description>
        ///</summary>
        [Description("0x0: Default - device partition setup will NOT be completed")]
        Default = 0x00,

        /// <summary> startcmk  Select  endcmk      
        ///<description>0x1: Notify device that the partition setup has been completed</description>
        ///</summary>
        [Description("0x1: Notify device that the partition setup has been completed")]
        NotifyDevice0x1 = 0x01,
    };
}
