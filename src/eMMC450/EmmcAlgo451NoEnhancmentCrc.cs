/*
 * Describes a second 4.51 eMMC device and builds its pipeline with the same constructor-then-Init
 * pattern as EmmcAlgo451Crc. The user area uses CRC32 write/read/verify steps, and partition setup
 * uses a variant without enhancement. A stand-alone CRC step is queued before the power-down
 * notification, and no write-reliability step is added. Init copies the device fields into one
 * shared EmmcParameters object that every region and step receives. Validate checks the job type
 * and eMMC version, then asks every pre- and post-region step to validate. Put is not overridden
 * here, so command handling comes from the base class.
 */
namespace Emmc450
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlbeRo.Viper.DriverBase.Driver;
    using AlbeRo.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;

    public class EmmcAlgo451NoEnhancmentCrc : EmmcAlgo451
    {
        public EmmcAlgo451NoEnhancmentCrc()
        {
            ReleaseStatus = DriverReleaseStatus.NoRestrictions;
            Name = "Standard 4.51 eMMC support";
            EmmcVersion = eMMCVersionType.eMMCVersion451;
            AlgoFlavor = 0x000000;
            AlgoTypeVersion = 0x08;
            Version = 0x04;
            Keywords = "eMMC 4.51";
            DeviceId = 0x9A65;
            MemorySize = "64GByte";
            Manufacturer = AlgoFoundation.ManufacturerList.SanDisk;
            DeviceMenuName = "SDIN8DE4-64G";
            DevicePackage = "TFBGA153";
            AdapterListString = "110008,310008";
            // 64 * 1024 = 65536, passed to every memory region built in Init.
            MinimumProgrammingPageSize = 64 * 1024;
            // 119280 * 1024 = 122,142,720 pages of 512 bytes gives 62,537,072,640 bytes of user
            // area. Each boot partition is 8 * 1024 * 512 = 4 MiB.
            NumUserPages = 119280 * 1024;
            NumBoot1Pages = 8 * 1024;
            NumBoot2Pages = 8 * 1024;

            EnhanceUserAreaMaxSize = 1863;
            HighCapWriteProtGroupeSize = 32;
            HighCapEraseUnitSize = 1;

            ChipId = new byte[] { 0x45, 0x00, 0x53, 0x45, 0x4D, 0x36, 0x34, 0x47 };

            EraseMethod = EmmcEraseMethod.EraseWithTrimEnableAndPurge; 
            IoVoltage = SdVoltage.Voltage160To195V;
            PartNamesString = "SDIN8DE4-64G-Q,SDIN8DE4-64G-XA";

            // Same packing as EmmcAlgo451Crc: 0x9A65, 0x04, 0x08 and 0 give 0x9A650400800000.
            DriverId = (DeviceId * 0x10000000000) + (Version * 0x100000000) + (AlgoTypeVersion * 0x100000) + (AlgoFlavor * 0x100);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation";

            IsEmmc = true;
            IsHsType = false;

            FootNotes = "Enable Erase for re-programming to get best device performance";
            SdHc = true;
            InitTimeoutMs = 2000;
            BusyTimeoutMs = 1000;
            EraseTimeoutMs = 90000;

            PageSize = 512;
            DataWidth = 8;
            DataMode = SdDataMode.Sdr;
            ClockSpeed = SdClock.Clock26MHz;

            // Starts as _Default so Validate rejects the job until a processing type has been
            // chosen.
            EcsdJobOperation = eMMC.EcsdJobOperation._Default;


            BlanckCheck = false;
            BlankState = 0;

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("eMMC_CRC_Std", "1.2.0.12");
        }

        public override void Init()
        {
            EmmcEcsd.Init();

            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Copies the field values as they stand now; the regions and steps below all share
            // this one object.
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
                GenPurposePartSize1 = 0,
                GenPurposePartSize2 = 0,
                GenPurposePartSize3 = 0,
                GenPurposePartSize4 = 0,
                BaseAlgoRef = this
            };

            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            // Every use of Boot1 and Boot2 in this method is guarded by the same nonzero
            // page-count checks.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }
            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }

            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }
            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }

            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // The card-init step must stay at index 0, because the partition-config step below
            // receives PreRegionOperations[0].
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod));
            // Takes the power operations built above and the card-init step at index 0.
            PreRegionOperations.Add(new Emmc450Ecsd52_136_156PartitionConfigNoEnhancement(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperations.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));

            // No write-reliability step sits between the BKOPS and boot-config steps, which
            // matches DriverFeature and the missing WriteReliabilitySettingDefaultValue.
            PreRegionOperations.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcSetHighSpeedModeOperation(SdApi, Parameters, EmmcEcsd));

            // Only the user area gets the CRC32 variants; the boot partitions keep the plain
            // write/read/verify steps.
            User.Operations.Add(new EmmcWriteOperationCrc32(SdApi, Parameters));
            User.Operations.Add(new EmmcReadOperationCrc32(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperationCrc32(SdApi, Parameters));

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

            // List order makes the stand-alone CRC step run before the power-down notification.
            PostRegionOperations.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            PostRegionOperations.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        }


        /// <summary>
        /// Returns true when any error was added. Unlike EmmcAlgo451Crc, this also validates the
        /// post-region steps, which include the CRC step.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            SdFpgaDesign.Logger.Info(" Validation 4.51 + extra CRC ");
            bool retVal = false;

            if (EcsdJobOperation == eMMC.EcsdJobOperation._Default)
            {
                errors.Add(new DriverValidationError(112, "eCSD operation setting - please select a valid Processing type for this job."));
                retVal = true;
            }

            if ((EmmcVersion != eMMCVersionType.eMMCVersion450) && (EmmcVersion != eMMCVersionType.eMMCVersion451))
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
                retVal = true;
            }

            int preOpNum = PreRegionOperations.Count();
            int postOpNum = PostRegionOperations.Count();
            for (int opIndex = 0; opIndex < preOpNum; opIndex++)
            {
                if (PreRegionOperations[opIndex].Validate(errors))
                {
                    retVal = true;
                }
            }
            // Runs after all pre-region checks, even if some failed, so every error is reported in
            // one pass.
            for (int opIndex = 0; opIndex < postOpNum; opIndex++)
            {
                if (PostRegionOperations[opIndex].Validate(errors))
                {
                    retVal = true;
                }
            }
            return retVal;
        }
    }
}
