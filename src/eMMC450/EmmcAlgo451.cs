namespace Emmc450
{
    using AlgoFoundation;
    using AlbeRo.Viper.DriverBase.Driver;
    using AlbeRo.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;

    /// <summary>
    /// Algo for specific products
    /// </summary>
    public class EmmcAlgo451 : EmmcAlgo450
    {
        /// <summary>
        /// The constructor
        /// </summary>
        public EmmcAlgo451()
            : base()
        {
            // The display name matches the 4.51 sibling driver, so DeviceId and DeviceMenuName are
            // what tell the two apart in the GUI.
            this.Name = "Standard 4.51 eMMC support";
            this.EmmcVersion = eMMCVersionType.EMMC_VERSION_4_5_0_TO_4_5_1_INDICATOR;
            this.Keywords = "eMMC 4.51, FBGA-Code: JWA58";
            // DeviceId feeds CalculateDriverId below, so it must be set before that call.
            this.DeviceId = 37165;
            this.MemorySize = "4GByte";
            this.Manufacturer = ManufacturerList.Micron;
            this.DeviceMenuName = "MTFC4GACAAAM-4M IT";
            this.DevicePackage = "VFBGA153";
            this.AdapterListString = "110008,210008,310008";
            // This is the smallest write unit handed to every memory region created in Init, boot
            // partitions included.
            this.MinimumProgrammingPageSize = 1 * MegaByte;
            this.NumUserPages = 7553024;
            // A zero boot page count here would make Init skip creating, registering and adding
            // operations for that boot region.
            this.NumBoot1Pages = 32768;
            this.NumBoot2Pages = 32768;
            this.EnhanceUserAreaMaxSize = 461;
            this.HighCapWriteProtGroupeSize = 1;
            this.HighCapEraseUnitSize = 8;
            // ChipId is copied into the parameter object in Init, and EmmcIdCheckOperation
            // receives those parameters.
            this.ChipId = new byte[] { 0xfe, 0x00, 0x50, 0x31, 0x58, 0x58, 0x58, 0x58 };
            this.EraseMethod = EmmcEraseMethod.EmmcFullMultiPartEmptyVerify;
            this.IoVoltage = SdVoltage.Voltage_1V8;
            this.PartNamesString = "MTFC4GACAAAM-4M IT";
            this.WriteReliabilitySettingDefaultValue = 0;
            // DriverId is derived from DeviceId, Version, AlgoTypeVersion and AlgoFlavor, so it
            // has to come after DeviceId is assigned.
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);

            this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, Write Reliability Setting, FW Config, PowerDown Notification";
            this.FootNotes = "Enable Erase for re-programming to get best device performance";
            // This second assignment overrides the earlier IoVoltage, and this later value is the
            // one Init copies into the parameters.
            this.IoVoltage = SdVoltage.Voltage_3V3;
            // Init copies this timeout into the parameters, so changing it after Init has run has
            // no effect on EmmcEraseOperationFull.
            this.EraseTimeoutMs = 120000;
        }

        /// <summary>
        /// Implements method from base class.
        /// </summary>
        public override void Init()
        {
            ////  1. Init the chip's ecsd. This must be done prior to generating the algo parameter struct
            EmmcEcsd.Init();
            
            //// 2. Local variables
            this.AdapterIds = this.CreateAdapterListFromAdapterString(this.AdapterListString);
            // Adapter and part lists are rebuilt from their comma-separated strings on every Init,
            // so the constructor strings are the single source.
            this.PartNames = this.CreatePartNamesListFromPartNamesString(this.PartNamesString);

            ////  3. Preparation for creating the parameter struct
            if (DoubleSpeedLicense == true)
            {
                SdFpgaDesign.Logger.Info("TurboBoost license available");
            }
            else
            {
                SdFpgaDesign.Logger.Info("No TurboBoost license available.");
            }

            // The clock is chosen once per Init: 52 MHz with the TurboBoost license, otherwise 26
            // MHz. It is fixed in the parameters from then on.
            this.ClockSpeed = DoubleSpeedLicense == true ? SdClock.Clock52MHz : SdClock.Clock26MHz;

            ////  4. Creating the parameter object
            this.Parameters = new EmmcParameters()
            {
                SdHc = this.SdHc,
                PageSize = this.PageSize,
                DataWidth = (SdDataWidth)this.DataWidth,
                DataMode = this.DataMode,
                ClockSpeed = this.ClockSpeed,
                InitTimeoutMs = this.InitTimeoutMs,
                BusyTimeoutMs = this.BusyTimeoutMs,
                Simulate = this.SimulateDevice,
                IoVoltage = this.IoVoltage,
                IsHsType = this.IsHsType,
                ChipId = this.ChipId,
                BlankState = this.BlankState,
                NumUserPages = this.NumUserPages,
                NumBoot1Pages = this.NumBoot1Pages,
                NumBoot2Pages = this.NumBoot2Pages,
                EraseTimeoutMs = this.EraseTimeoutMs,
                DutId = this.DutId,
                JobType = this.EcsdJobOperation,
                EmmcVersion = this.EmmcVersion,
                EnhUserDataAreaMaxSize = this.EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize = this.HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize = this.HighCapEraseUnitSize,
                WriteReliabilitySettingDefaultValue = this.WriteReliabilitySettingDefaultValue,
                InterfaceDriveStrength = this.InterfaceDriveStrength,
                BaseAlgoRef = this
            };

            /////  5. Instantiating the Memory Regions. Here the region can added/removed/changes as desired
            this.User = new MemoryRegionV3("User Data Area", this.NumUserPages, this.PageSize, 0,
                                             this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            // Boot regions exist only when their page count is non-zero. The same test guards
            // registration and the operation lists, so all three checks must stay in step.
            if (this.NumBoot1Pages != 0)
            {
                this.Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", this.NumBoot1Pages, this.PageSize, 0,
                                                         this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            }

            if (this.NumBoot2Pages != 0)
            {
                this.Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", this.NumBoot2Pages, this.PageSize, 0,
                                                         this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            }

            // Each general user partition is sized with the full user page count as its upper
            // bound, matching the "(max. size)" label.
            this.GeneralUser1 = new EmmcGeneralUser1MemoryRegion("General User Partition 1 (max. size)", this.NumUserPages, this.PageSize, 0,
                                                                  this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser2 = new EmmcGeneralUser2MemoryRegion("General User Partition 2 (max. size)", this.NumUserPages, this.PageSize, 0,
                                                                  this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser3 = new EmmcGeneralUser3MemoryRegion("General User Partition 3 (max. size)", this.NumUserPages, this.PageSize, 0,
                                                                  this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            this.GeneralUser4 = new EmmcGeneralUser4MemoryRegion("General User Partition 4 (max. size)", this.NumUserPages, this.PageSize, 0,
                                                                  this.BlankState, this.MinimumProgrammingPageSize, false, 0);

            ////   6. Finally adding the Memory Regions to the base class public variable inorder to activate the region for the Driver
            //     GUI
            this.MemoryRegions.Add(this.User);
            // Regions are added in this order, and that is the order they appear in the region
            // list.
            if (this.NumBoot1Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot1);
            }

            if (this.NumBoot2Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot2);
            }

            this.MemoryRegions.Add(this.GeneralUser1);
            this.MemoryRegions.Add(this.GeneralUser2);
            this.MemoryRegions.Add(this.GeneralUser3);
            this.MemoryRegions.Add(this.GeneralUser4);

            //// 7. Pre Region Operations
            // Either custom (sole) or standard (base together with custom) 
            this.PowerUp = new EmmcPowerUpOperation(this.SdApi, this.Parameters);
            // PowerUp and PowerDown are kept outside the operation lists because the partition
            // config step receives them directly.
            this.PowerDown = new EmmcPowerDownOperation(this.SdApi, this.Parameters);
            // These three run in list order: card init, then ECSD read, then ID check. Inserting
            // before them shifts the indexes used below.
            this.PreRegionOperations.Add(new EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcIdCheckOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            // The erase step takes EraseMethod from the constructor, here a full multi-part erase
            // with empty verify.
            this.EraseOperation = new EmmcEraseOperationFull(this.SdApi, this.Parameters, this.EmmcEcsd, this.EraseMethod);

            // PreRegionOperations[0] is the EmmcInitCardOperation added above, so reordering that
            // list changes what the partition config receives.
            this.PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(this.SdApi, this.Parameters, this.EmmcEcsd, this.PowerDown, this.PowerUp, this.PreRegionOperations[0]));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            // The image size check sits after all ECSD configuration steps, and it relies on sizes
            // stored by Validate through StoreCurrentImageSizes.
            this.PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(this.SdApi, this.Parameters, this.EmmcEcsd));
            

            ////  8. Slice Operations
            // Either custom (sole) or standard (base together with custom)
            this.User.Operations.Add(new EmmcWriteOperationNoTurboBoost(this.SdApi, this.Parameters));
            // The User region always gets write, read and verify in that order, with no page-count
            // guard.
            this.User.Operations.Add(new EmmcReadOperation(this.SdApi, this.Parameters));
            this.User.Operations.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));
            // This is the same non-zero guard as at creation. Without it, Boot1 would be null
            // here.
            if (this.NumBoot1Pages != 0)
            {
                this.Boot1.Operations.Add(new EmmcBoot1WriteOperation(this.SdApi, this.Parameters));
                this.Boot1.Operations.Add(new EmmcBoot1ReadOperation(this.SdApi, this.Parameters));
                this.Boot1.Operations.Add(new EmmcBoot1VerifyOperation(this.SdApi, this.Parameters));
            }

            if (this.NumBoot2Pages != 0)
            {
                this.Boot2.Operations.Add(new EmmcBoot2WriteOperation(this.SdApi, this.Parameters));
                this.Boot2.Operations.Add(new EmmcBoot2ReadOperation(this.SdApi, this.Parameters));
                this.Boot2.Operations.Add(new EmmcBoot2VerifyOperation(this.SdApi, this.Parameters));
            }

            this.GeneralUser1.Operations.Add(new EmmcGeneralUser1WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser1.Operations.Add(new EmmcGeneralUser1ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser1.Operations.Add(new EmmcGeneralUser1VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new EmmcGeneralUser2WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new EmmcGeneralUser2ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser2.Operations.Add(new EmmcGeneralUser2VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new EmmcGeneralUser3WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new EmmcGeneralUser3ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser3.Operations.Add(new EmmcGeneralUser3VerifyOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new EmmcGeneralUser4WriteOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new EmmcGeneralUser4ReadOperation(this.SdApi, this.Parameters));
            this.GeneralUser4.Operations.Add(new EmmcGeneralUser4VerifyOperation(this.SdApi, this.Parameters));

            ////  9. Post Operations 
            //  Either standard (base together with custom)
            this.PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(this.SdApi, this.Parameters, this.EmmcEcsd));
            // Post operations run CRC first, then power-down notification, then the final ECSD
            // read.
            this.PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
        }

        /// <summary>
        /// Implements method from base class
        /// </summary>
        /// <param name="errors">All Driver Validation Error are stored in this variable</param>
        /// <returns>True if validation fails</returns>
        public override bool Validate(ref System.Collections.ObjectModel.Collection<DriverValidationError> errors)
        {
            // -----------------   this part can be used from here (standard validation) :
            bool validationResult = this.OverallValidate(ref errors);
            // Any version other than 4.5.1 or the 4.50–4.51 indicator is rejected. The return
            // value means failure when true.
            if (this.EmmcVersion != eMMCVersionType.EMMC_VERSION_4_5_1 && this.EmmcVersion != eMMCVersionType.EMMC_VERSION_4_5_0_TO_4_5_1_INDICATOR)
            {
                errors.Add(new DriverValidationError((uint)eMmcDriverValidationError.UnsupportedEmmcVersion, "This Algo supports only version eMMC 4.50/4.51"));
                validationResult = true;
            }

            // Current image sizes are stored before the operations validate, so the size checks
            // see this job's images.
            this.StoreCurrentImageSizes(MemoryRanges, this.PageSize);

            // Operation validation always runs, even after an earlier failure, so every error is
            // collected in one pass.
            if (this.ValidateOperations(ref errors, this.PreRegionOperations,
                                              this.PreRegionOperationsSet2,
                                              this.PostRegionOperations,
                                              this.PostRegionOperationsSet2))
            {
                validationResult = true;
            }

            return validationResult;
        }

        /// <summary>
        /// This application interface command is used to allow private communication between GUI and driver.
        /// "cmd" is defined as pure string and allows arbitrary content. Care must be taken in the
        /// implementation of this function.It's safe to ignore all commands that are not explicitly understood.
        /// Any return value that is not null is treated as a error.
        /// </summary>
        /// <param name="cmd">Put command for this Driver</param>
        /// <returns>For success return null, all other return values are treated as errors</returns>
        public override string Put(string cmd)
        {
            SdFpgaDesign.Logger.Info("  AlgoEmmc451 --> Put(string cmd) is called with: '{0}'", cmd);
            // The default is non-null, so any unrecognised command is reported to the GUI as an
            // error.
            string result = "unknown command";

            // ---- list of commands

            // Label: algo_read
            // Description: This command is used configure the algo into READ mode in order to read a device by a 2nd master which is not connected
            //    to the system bus.
            if (cmd == "algo_read")
            {
                // Here the Algo is toggled into READ mode. This is utilized in a scenario where a 2nd master is reading files from the
                // slave device directly without affecting system setup.
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                // Both commands put the job into _Default. They differ only in LoadType, which
                // decides how the operations treat the load.
                this.Parameters.JobType = EcsdJobOperation._Default;
                this.Parameters.LoadType = LoadOperationFlag.ReadToDevice;
                // The command is also passed to every operation list, and their combined reply
                // becomes the result.
                result = this.HandDownStringCommand(cmd,
                    this.PreRegionOperations,
                    this.PreRegionOperationsSet2,
                    this.PostRegionOperations,
                    this.PostRegionOperationsSet2);
            }

            // Label: algo_lfm
            // Description: This command is used configure the algo into Load from Master (LFM) mode in order decode proper load start offset within boot
            // partition 1. The driver's GUI 'load' command will read out and present the correct buffer content and not from boot area used. 
            if (cmd == "algo_lfm")
            {
                SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                this.Parameters.JobType = EcsdJobOperation._Default;
                // ReadToMasterSettings selects the load-from-master handling described above, instead of
                // disabling the algo.
                this.Parameters.LoadType = LoadOperationFlag.ReadToMasterSettings;
                result = this.HandDownStringCommand(cmd,
                    this.PreRegionOperations,
                    this.PreRegionOperationsSet2,
                    this.PostRegionOperations,
                    this.PostRegionOperationsSet2);
            }

            // Only an exact, case-sensitive match to one of the two labels can change the result
            // from the error string.
            return result;
        }
    }
}
