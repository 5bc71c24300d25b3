namespace Emmc450
{
    using System.Collections.ObjectModel;
    using AlgoFoundation;
    using AlbeRo.Viper.DriverBase.Driver;
    using AlbeRo.Viper.DriverInterface.Driver;
    using eMMC;
    using SdPhy;

    /// <summary>
    /// Algo for testing
    /// </summary>
    public class EmmcAlgo451NoEnhancement : EmmcAlgo450
    {
        /// <summary>
        /// The constructor
        /// </summary>
        public EmmcAlgo451NoEnhancement()
            : base()
        {
            // The display name is the same as the other 4.51 driver, so this one is told apart by
            // DeviceId and DeviceMenuName.
            this.Name = "Standard 4.51 eMMC support";
            this.EmmcVersion = eMMCVersionType.EMMC_VERSION_4_5_0_TO_4_5_1_INDICATOR;
            this.Keywords = "eMMC 4.51";
            this.DeviceId = 39525;
            this.MemorySize = "64GByte";
            this.Manufacturer = ManufacturerList.SanDisk;
            this.DeviceMenuName = "SDIN8DE4-64G";
            this.DevicePackage = "TFBGA153";
            this.AdapterListString = "110008,310008";
            // This 64 KiB minimum write unit is passed to every region created in Init.
            this.MinimumProgrammingPageSize = 64 * KiloByte;
            this.NumUserPages = 122142720;
            this.NumBoot1Pages = 8192;
            this.NumBoot2Pages = 8192;
            // This value goes into EnhUserDataAreaMaxSize in the parameters.
            this.EnhanceUserAreaMaxSize = 1863;
            this.HighCapWriteProtGroupeSize = 32;
            this.HighCapEraseUnitSize = 1;
            // ChipId reaches EmmcIdCheckOperation through the parameter object.
            this.ChipId = new byte[] { 0x45, 0x00, 0x53, 0x45, 0x4D, 0x36, 0x34, 0x47 };
            this.EraseMethod = EmmcEraseMethod.EmmcMultiPartEmptyVerify;
            this.IoVoltage = SdVoltage.Voltage_3V3;
            // Two part numbers map to this one driver. Init splits the string into PartNames.
            this.PartNamesString = "SDIN8DE4-64G-Q,SDIN8DE4-64G-XA";
            this.WriteReliabilitySettingDefaultValue = 0x1F;
            this.EraseTimeoutMs = 140000;
            // DriverId depends on DeviceId, so it must stay after that assignment.
            this.DriverId = this.CalculateDriverId(this.DeviceId, this.Version, this.AlgoTypeVersion, this.AlgoFlavor);
            this.DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification, CRC32-Verify";
            this.FootNotes = "Enable Erase for re-programming to get best device performance";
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
            // The lists are rebuilt from the constructor strings on each Init.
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

            // The clock is 52 MHz with the TurboBoost license and 26 MHz without it. It is fixed
            // into the parameters that follow.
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
                InterfaceDriveStrength = this.InterfaceDriveStrength,
                BaseAlgoRef = this
            };

            /////  5. Instantiating the Memory Regions. Here the region can added/removed/changes as desired
            this.User = new MemoryRegionV3("User Data Area", this.NumUserPages, this.PageSize, 0,
                                             this.BlankState, this.MinimumProgrammingPageSize, false, 0);
            // Boot regions are created only for a non-zero page count. The registration and
            // operation blocks repeat the same test.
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

            ////   6. Finally adding the Memory Regions to the base class public variable inorder to activate the region for the Driver GUI
            this.MemoryRegions.Add(this.User);
            // Only the user and boot regions are registered here, so no general user partitions
            // are offered for this device.
            if (this.NumBoot1Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot1);
            }

            if (this.NumBoot2Pages != 0)
            {
                this.MemoryRegions.Add(this.Boot2);
            }
           
            //// 7. Pre Region Operations
            // Either custom (sole) or standard (base together with custom) 
            this.PowerUp = new EmmcPowerUpOperation(this.SdApi, this.Parameters);
            this.PowerDown = new EmmcPowerDownOperation(this.SdApi, this.Parameters);
            // Order matters: index 0 is card init, index 1 is the ECSD read, and index 2 is the ID
            // check.
            this.PreRegionOperations.Add(new EmmcInitCardOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperations.Add(new EmmcIdCheckOperation(this.SdApi, this.Parameters, this.EmmcEcsd));
            // This erase uses EmmcMultiPartEmptyVerify, the method chosen in the constructor.
            this.EraseOperation = new EmmcEraseOperationFull(this.SdApi, this.Parameters, this.EmmcEcsd, this.EraseMethod);

            // PreRegionOperations[0] is the card init added above. Reordering that list
            // changes what this step receives.
            this.PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigNoEnhancement(this.SdApi, this.Parameters, this.EmmcEcsd, this.PowerDown, this.PowerUp, this.PreRegionOperations[0])); 
            this.PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(this.SdApi, this.Parameters, this.EmmcEcsd));
            // No write-reliability step is listed in this driver, though the feature text still
            // matches the ones that are listed.
            this.PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(this.SdApi, this.Parameters, this.EmmcEcsd));
            // The image size check depends on sizes that Validate stores before the operations are
            // validated.
            this.PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(this.SdApi, this.Parameters, this.EmmcEcsd));
            this.PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(this.SdApi, this.Parameters, this.EmmcEcsd));
            
            ////  8. Slice Operations
            // Either custom (sole) or standard (base together with custom)
            this.User.Operations.Add(new EmmcWriteOperationNoTurboBoost(this.SdApi, this.Parameters));
            // User write, read and verify are always added in this order.
            this.User.Operations.Add(new EmmcReadOperation(this.SdApi, this.Parameters));
            this.User.Operations.Add(new EmmcVerifyOperation(this.SdApi, this.Parameters));
            // This is the same non-zero guard as at creation, so Boot1 is never null here.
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

            ////  9. Post Operations 
            //  Either standard (base together with custom)
            this.PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(this.SdApi, this.Parameters, this.EmmcEcsd));
            // Post steps run CRC, then power-down notification, then the final ECSD read.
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
            // Only 4.5.1 or the 4.50–4.51 indicator passes. True means validation failed.
            if (this.EmmcVersion != eMMCVersionType.EMMC_VERSION_4_5_1 && this.EmmcVersion != eMMCVersionType.EMMC_VERSION_4_5_0_TO_4_5_1_INDICATOR)
            {
                errors.Add(new DriverValidationError((uint)eMmcDriverValidationError.UnsupportedEmmcVersion, "This Algo supports only version eMMC 4.50/4.51"));
                validationResult = true;
            }

            // Image sizes must be stored before ValidateOperations runs.
            this.StoreCurrentImageSizes(MemoryRanges, this.PageSize);

            // This always runs, so errors from every list are gathered in the same call.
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
            SdFpgaDesign.Logger.Info("  AlgoEmmc451 --> Put(string cmd) is called with: '{0}'",cmd);
            // Any command not matched below returns this non-null error text.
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
                // _Default with ReadToDevice sets the algo up for read-only access by a second
                // master.
                this.Parameters.JobType = EcsdJobOperation._Default;
                this.Parameters.LoadType = LoadOperationFlag.ReadToDevice;
                // The command is forwarded to all operation lists, and their reply replaces the
                // error text.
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
                // ReadToMasterSettings differs from algo_read only in LoadType.
                this.Parameters.LoadType = LoadOperationFlag.ReadToMasterSettings;
                result = this.HandDownStringCommand(cmd,
                    this.PreRegionOperations,
                    this.PreRegionOperationsSet2,
                    this.PostRegionOperations,
                    this.PostRegionOperationsSet2);
            }

            // The result is null only if the forwarded operations return null for a recognised
            // command.
            return result;
        }
    }
}
