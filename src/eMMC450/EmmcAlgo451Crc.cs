/*
 * Describes one 4.51 eMMC device to the programming framework and builds the pipeline of
 * operations that drives it. The constructor fills in fixed device data. Init copies those fields
 * into one shared EmmcParameters object and creates the user and boot memory regions. It then
 * queues the pre-region steps, the write/read/verify steps for each region and a closing
 * post-region step, all bound to the same SdApi, Parameters and EmmcEcsd. Validate gathers errors
 * from its own checks and from every pre-region step. Put needs the Parameters built by Init; it
 * adjusts them for read jobs and forwards the command through the pre- and post-region lists.
 */
namespace Emmc450
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using AlbeRo.Viper.DriverBase.Driver;
    using AlbeRo.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;


    /// <summary>
    /// Overrides Init, Validate and Put without calling the base versions, so the regions, steps
    /// and checks listed here are the ones this device uses.
    /// </summary>
    public class EmmcAlgo451Crc : EmmcAlgo450
    {
        public EmmcAlgo451Crc()
        {
            ReleaseStatus = DriverReleaseStatus.NoRestrictions;
            Name = "Standard 4.51 eMMC support";
            EmmcVersion = eMMCVersionType.eMMCVersion451;
            AlgoFlavor = 0x000000;
            AlgoTypeVersion = 0x08;
            Version = 0x04;
            Keywords = "eMMC 4.51, FBGA-Code: JWA58";
            DeviceId = 0x912D;
            MemorySize = "4GByte";
            Manufacturer = AlgoFoundation.ManufacturerList.Micron;
            DeviceMenuName = "MTFC4GACAAAM-4M IT";
            DevicePackage = "VFBGA153";
            AdapterListString = "110008,310008";
            // 16 * 1024 = 16384; the same value is passed to every memory region built in Init.
            MinimumProgrammingPageSize = 16 * 1024;
            // 7553024 pages of 512 bytes (PageSize) gives 3,867,148,288 bytes of user area. Each
            // boot partition is 32 * 1024 pages * 512 = 16 MiB. A boot count of 0 makes Init skip
            // that region and its steps.
            NumUserPages = 7553024;
            NumBoot1Pages = 32 * 1024;
            NumBoot2Pages = 32 * 1024;

            EnhanceUserAreaMaxSize = 461;
            HighCapWriteProtGroupeSize = 1;
            HighCapEraseUnitSize = 8;

            ChipId = new byte[] { 0xFE, 0x00, 0x50, 0x31, 0x58, 0x58, 0x58, 0x58 };
            EraseMethod = EmmcEraseMethod.EraseWithTrimEnableAndPurge;
            IoVoltage = SdVoltage.Voltage270To360V;
            PartNamesString = "MTFC4GACAAAM-4M IT";
            WriteReliabilitySettingDefaultValue = 0x00;
            // Packs the IDs into one number: DeviceId moves up 40 bits, Version 32 bits,
            // AlgoTypeVersion 20 bits and AlgoFlavor 8 bits. Here 0x912D, 0x04, 0x08 and 0 give
            // 0x912D0400800000. The fields stay apart only while AlgoFlavor and AlgoTypeVersion
            // are below 0x1000.
            DriverId = (DeviceId * 0x10000000000) + (Version * 0x100000000) + (AlgoTypeVersion * 0x100000) + (AlgoFlavor * 0x100);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, Write Reliability Setting";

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

            // Validate reports error 112 while this is still _Default, and Init copies it into
            // Parameters.JobType.
            EcsdJobOperation = eMMC.EcsdJobOperation._Default;


            BlanckCheck = false;
            BlankState = 0;

            AlgoVersioning = new AlgoFoundation.AlgoVersioning("eMMC_CRC_Std", "1.2.0.11");
        }

        public override void Init()
        {
            EmmcEcsd.Init();

            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            // Copies the field values as they stand when Init runs. Every step below gets this one
            // object, so Put later changes JobType and LoadType on Parameters itself, not on the
            // fields.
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

            // Every later use of Boot1 and Boot2 in this method sits behind the same nonzero
            // check.
            User = new MemoryRegionV3("User Data Area", NumUserPages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }
            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState, MinimumProgrammingPageSize, false, 0);
            }

            // Regions are added in the order User, Boot1, Boot2.
            MemoryRegions.Add(User);
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }
            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }

            // These are built before the pre-region list because the partition-config step
            // receives both.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // Steps run in the order they are added. The card-init step must stay at index 0,
            // because the partition-config step below is handed PreRegionOperations[0].
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod));
            // Gets PowerDown, PowerUp and the card-init step, so it depends on the entries already
            // created above it.
            PreRegionOperations.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));
            PreRegionOperations.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcSetHighSpeedModeOperation(SdApi, Parameters, EmmcEcsd));

            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcReadOperation(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperation(SdApi, Parameters));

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

            PostRegionOperations.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
        }


        /// <summary>
        /// Returns true when any error was added and false when the job passes. No check stops
        /// early, so one call collects the errors from every pre-region step.
        /// </summary>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {
            bool retVal = false;

            if (EcsdJobOperation == eMMC.EcsdJobOperation._Default)
            {
                errors.Add(new DriverValidationError(112, "eCSD operation setting - please select a valid Processing type for this job."));
                retVal = true;
            }

            // The constructor sets 4.51, so this fails only if EmmcVersion is changed to something
            // other than 4.50 or 4.51.
            if ((EmmcVersion != eMMCVersionType.eMMCVersion450) && (EmmcVersion != eMMCVersionType.eMMCVersion451))
            {
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
                retVal = true;
            }

            int preOpNum = PreRegionOperations.Count();
            for (int opIndex = 0; opIndex < preOpNum; opIndex++)
            {
                if (PreRegionOperations[opIndex].Validate(errors))
                {
                    retVal = true;
                }
            }
            
            return retVal;
        }

        // Handles pre and post operations string commands
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc451 --> Put(string cmd) is called with: '{0}'", cmd);
            string result = "unknown command";

            // The two commands differ only in LoadType, and both reset JobType to _Default. Any
            // other command returns "unknown command" without reaching the steps.
            if (cmd == "algo_read")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                Parameters.JobType = eMMC.EcsdJobOperation._Default;
                Parameters.LoadType = eMMC.LoadOperationFlag.ReadToDevice;
                result = HandDownStringCommand(cmd);
            }
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                Parameters.JobType = eMMC.EcsdJobOperation._Default;
                Parameters.LoadType = eMMC.LoadOperationFlag.ReadToMasterSettings;
                result = HandDownStringCommand(cmd);
            }

            return result;
        }

        /// <summary>
        /// Merges the replies: the result starts as "unknown command", becomes "ok" at the first
        /// "ok", and becomes "fail" at the first "fail". For example, replies "unknown command",
        /// "ok", "fail" give "ok", then "fail", and every remaining pre- and post-region step is
        /// skipped.
        /// </summary>
        private string HandDownStringCommand(string cmd)
        {
            string result = "unknown command";

            // pre operations
            int preOpNum = PreRegionOperations.Count();
            for (int opIndex = 0; opIndex < preOpNum && result != "fail"; opIndex++)
            {
                string opReqResult = PreRegionOperations[opIndex].Put(cmd);
                // Replies other than "ok" or "fail" leave the result unchanged.
                switch (opReqResult)
                {
                    case "ok":
                        if (result == "unknown command")
                        {
                            result = "ok";
                        }
                        break;
                    case "fail": // fail happend
                        result = "fail";
                        break;
                }
            }

            // post operations
            int postOpNum = PostRegionOperations.Count();
            // This condition also holds when a pre-region step has already failed, so no
            // post-region step is asked after a failure.
            for (int opIndex = 0; opIndex < postOpNum && result != "fail"; opIndex++)
            {
                string opReqResult = PostRegionOperations[opIndex].Put(cmd);
                switch (opReqResult)
                {
                    case "ok":
                        if (result == "unknown command")
                        {
                            result = "ok";
                        }
                        break;
                    case "fail":
                        result = "fail";
                        break;
                }
            }

            return result;

        }
    }
}
