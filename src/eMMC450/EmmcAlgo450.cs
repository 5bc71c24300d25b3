/*
 * Sets up the driver for one 4.50 eMMC part. The constructor fixes the device description and
 * geometry. Init turns those values into one shared EmmcParameters object, a set of memory regions
 * and ordered operation lists. Validate checks the eMMC version and the configured operations. Put
 * switches the shared parameters into a read job before passing the command down. Every operation
 * built in Init receives the same Parameters and EmmcEcsd instances, so a later change to
 * Parameters.JobType or LoadType from Put is seen by all of them.
 */
using AlgoEmmc;
using AlgoFoundation;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;
using System.Collections.ObjectModel;
using ViperExceptions;

namespace Emmc450
{
    public class EmmcAlgo450 : EmmcAlgo
    {
        /// <summary>
        /// These values are defaults for the part. Init reads many of them (page counts, ChipId,
        /// EraseMethod, IoVoltage, WriteReliabilitySettingDefaultValue), so changing one here
        /// changes the regions and operations Init builds.
        /// </summary>
        public EmmcAlgo450()
            : base()
        {
            Name = @"Standard 4.50 eMMC support";
            EmmcVersion = eMMCVersionType.Version450;
            Keywords = "eMMC 4.50";
            DeviceId = 0x7C5C;
            MemorySize = "16GByte";
            Manufacturer = ManufacturerList.Toshiba;
            DeviceMenuName = "THGBMAG7B2JBAAM";
            DevicePackage = @"VFBGA169";
            AdapterListString = "110004,310004";
            // 0x1000 is 4096. Init passes this same minimum to every memory region it creates.
            MinimumProgrammingPageSize = 0x1000;
            // 0x1D5A000 is 0x1D5A * 0x1000, which gives 7514 * 4096 = 30,777,344 pages. Init uses
            // it as the size of the user area and also of each of the four general user
            // partitions.
            NumUserPages = 0x1D5A000;
            // 0x2000 is 8192 pages per boot partition. A zero here would make Init skip creating,
            // listing and attaching operations for that boot region.
            NumBoot1Pages = 0x2000;
            NumBoot2Pages = 0x2000;
            EnhanceUserAreaMaxSize = 470;
            HighCapWriteProtGroupeSize = 4;
            HighCapEraseUnitSize = 8;
            ChipId = new byte[] { 0x11, 0x00, 0x30, 0x31, 0x36, 0x47, 0x39, 0x33 };
            EraseMethod = EmmcEraseMethod.EraseWithSecureTrim;
            IoVoltage = SdVoltage.V18;
            PartNamesString = "THGBMAG7B2JBAAM";
            WriteReliabilitySettingDefaultValue = 0x00;
            // DriverId is derived from DeviceId, so it has to be computed after DeviceId is
            // assigned above.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration" +
                ", Reset Pin Configuration" +
                ", Background Debug Operation" +
                ", FW Config" +
                ", PowerDown Notification";
            FootNotes = @"Enable Erase for re-programming to get best device performance";
        }

        /// <summary>
        /// Exposed for Run and Factory access as a hex value. Init copies this byte by value into
        /// Parameters, so a change made after Init does not reach the operations.
        /// </summary>
        [Configurable("WR_REL_SET", ConfigurationAccess.Run | ConfigurationAccess.Factory, "eCSD[167] - HEX ", ConfigurationPresentation.Hex)]
        public byte WriteReliabilitySettingDefaultValue { get; set; }

        public override void Init()
        {
            // The shared eCSD holder is initialised before it is handed to any operation below.
            EmmcEcsd.Init();
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            else
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");

            // Without the license the clock drops to 1 MHz. This value is then copied into
            // Parameters.
            ClockSpeed = DoubleSpeedLicense ? SdClock.Maximum : SdClock.b1MHz;

            // This one Parameters instance is shared by every operation created below. BaseAlgoRef
            // lets those operations reach back to this driver.
            Parameters = new EmmcParameters
            {
                SdHc = SdHc,
                PageSize = PageSize,
                DataWidth = (SdDataWidth)DataWidth,
                DataMode = DataMode,
                ClockSpeed = ClockSpeed,
                InitTimeoutMs = InitTimeoutMs,
                BusyTimeoutMs = BusyTimeoutMs,
                Simulate = SimulateDevice,
                IoVoltage = IoVoltage,
                IsHsType = IsHsType,
                ChipId = ChipId,
                BlankState = BlankState,
                NumUserPages = NumUserPages,
                NumBoot1Pages = NumBoot1Pages,
                NumBoot2Pages = NumBoot2Pages,
                EraseTimeoutMs = EraseTimeoutMs,
                DutId = DutId,
                JobType = EcsdJobOperation,
                EmmcVersion = EmmcVersion,
                EnhUserDataAreaMaxSize = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = HighCapEraseUnitSize,
                WriteReliabilitySettingDefaultValue= WriteReliabilitySettingDefaultValue,
                InterfaceDriveStrength = InterfaceDriveStrength,
                BaseAlgoRef = this
            };

            // Boot regions stay unassigned when their page count is zero. The same zero checks are
            // repeated when listing regions and adding operations, so all three places must agree.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            if (NumBoot1Pages != 0)
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            if (NumBoot2Pages != 0)
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize);

            // Each general user partition is sized with NumUserPages, the maximum the user area
            // can give.
            GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);
            GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize);

            // Regions are listed in this order: user area, then any boot partitions, then general
            // user partitions 1 to 4.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
                MemoryRegions.Add(Boot1);
            if (NumBoot2Pages != 0)
                MemoryRegions.Add(Boot2);
            MemoryRegions.Add(GeneralUser1);
            MemoryRegions.Add(GeneralUser2);
            MemoryRegions.Add(GeneralUser3);
            MemoryRegions.Add(GeneralUser4);

            // Power operations are created first because the partition configuration operation
            // below takes them as arguments.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // before region ops

            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));

            // The eCSD is read after the card is initialised and before the ID check, into the
            // shared EmmcEcsd buffer.
            PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));

            PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));
            // The erase operation uses the EraseMethod chosen in the constructor.
            EraseOperation = new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod);


            // PreRegionOperations[0] is the EmmcInitCardOperation added first above. Reordering
            // PreRegionOperations would hand this operation a different step.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Operations for main data

            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters, 0));
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));
            // The same zero-page condition used when the boot regions were created. This keeps
            // operations from being attached to a region that was never built.
            if (NumBoot1Pages != 0)
            {
                Boot1.Operations.Add(new EmmcBoot1WriteOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1ReadOperation(SdApi, Parameters));
                Boot1.Operations.Add(new EmmcBoot1VerifyOperation(SdApi, Parameters));
            }
            if (NumBoot2Pages != 0)
            {
                Boot2.Operations.Add(new EmmcBoot2WriteOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2ReadOperation(SdApi, Parameters));
                Boot2.Operations.Add(new EmmcBoot2VerifyOperation(SdApi, Parameters));
            }

            GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(SdApi, Parameters));
            GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(SdApi, Parameters));

            GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(SdApi, Parameters));
            GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(SdApi, Parameters));

            GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(SdApi, Parameters));
            GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(SdApi, Parameters));

            GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(SdApi, Parameters));
            GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(SdApi, Parameters));

            // after region ops

            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));

            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));

            // Reading the final eCSD is the last post-region step, after the power-down
            // notification.
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }

        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            // Errors follow a true-means-failure convention. The base result is kept, and the
            // checks below can only set it to true, never clear it.
            var error = OverallValidate(ref errors); // This is the base validate function
            // Any version other than 4.50 or 4.51 adds error 111, even if the base validation
            // passed.
            if (EmmcVersion != eMMCVersionType.Version450 && EmmcVersion != eMMCVersionType.Version451)
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
                error = true;
            }
            // Image sizes are stored from the current memory ranges and page size before the
            // operation lists are validated.
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Any failing operation list marks the whole validation as failed.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2,
                PostRegionOperations, PostRegionOperationsSet2)) error = true;

            return error;
        }

        /// <summary>
        /// Only two commands are recognised. Each sets JobType to default and picks a LoadType
        /// before forwarding the command to all four operation lists. Any other command returns
        /// "unknown command" and leaves Parameters untouched.
        /// </summary>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc450 --> Put(string cmd) is called with: '{0}'", cmd);
            string ret = "unknown command";

            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = EcsdJobOperation._Default;
                // The only difference between the two commands is the LoadType: ReadToDevice here,
                // ReadToMasterSettings for "algo_lfm".
                Parameters.LoadType = LoadOperationFlag.ReadToDevice;
                ret = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
                    PostRegionOperations, PostRegionOperationsSet2);
            }

            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = EcsdJobOperation._Default;
                Parameters.LoadType = LoadOperationFlag.ReadToMasterSettings;
                ret = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
                    PostRegionOperations, PostRegionOperationsSet2);
            }

            return ret;
        }
    }
}
