using System;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc250;
using AlgoFoundation;

namespace Emmc450
{
    /// <summary>
    /// The EmmcAlgo450Tos class represents emmc driver specific to Toshiba device 4.50/4.51.
    ///</summary>
    public class EmmcAlgo450Tos : EmmcAlgo450
    {
        #region props
        /// <summary>
        /// Indicates the Starting address of bootable image in the flash, equal to 0.
        /// </summary>
        [Configurable("First Image Memory Address", ConfigurationAccess.NoProgrammingRequired)]
        public uint FirstImageMemoryAddress { get; set; }
        #endregion

        #region constructor
        /// <summary>
        /// Constructor for Toshiba algo specific
        /// </summary>
        public EmmcAlgo450Tos() : base()
        {
            // Identity and geometry of this one Toshiba part; Init copies these values into the
            // parameters and memory regions, so they must be set before Init runs.
            Name = "Toshiba 4.50 eMMC support";
            EmmcVersion = eMMCVersionType.EmmcSpecVersion450;
            Keywords = "eMMC 4.50";
            // Composite device id: 1280 * 27 + 224 = 34784. It also feeds CalculateDriverId below,
            // so changing it changes the driver id.
            DeviceId = (1280 * 27) + 224;
            MemorySize = "32GByte";
            Manufacturer = ManufacturerList.Toshiba;
            DeviceMenuName = "THGBMAG8B4JBAAM";
            DevicePackage = "VFBGA169"; 
            AdapterListString = "110004,310004";
            // User area size in pages; with 512-byte pages that is 61071360 * 512 = 31268536320
            // bytes, the "32GByte" part.
            NumUserPages = 61071360;
            NumBoot1Pages = 8192;
            NumBoot2Pages = 8192;
            EnhanceUserAreaMaxSize = 932;
            HighCapWriteProtGroupeSize = 4;
            HighCapEraseUnitSize = 8;
            ChipId = new byte[] { 0x11, 0x00, 0x30, 0x33, 0x32, 0x47, 0x39, 0x35 };
            EraseMethod = EmmcEraseMethod.ZeroOut;
            IoVoltage = SdPhy.SdVoltage.Fmmc18;
            PartNamesString = "THGBMAG8B4JBAAM";
            WriteReliabilitySettingDefaultValue = 0;
            // Must stay after DeviceId is assigned, because the id is derived from it.
            DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);
            DriverFeature = "User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";
            FootNotes = "Enable Erase for re-programming to get best device performance";
            PinResourceFilter = new string[] { "CMD", "DATA0", "DATA1", "DATA2", "DATA3", "DATA4", "DATA5", "DATA6", "DATA7" };
        }
        #endregion

        #region methods
        /// <summary>
        /// This method define all above operation
        /// Also write all ecsd writes here.
        /// </summary>
        public override void Init()
        {
            // Read EMMC Specification reference number from EmmcEcsd.cs class once.
            EmmcEcsd.Init();
            //Split up the string into adapter list.
            AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
            // The part-name list is built from the string set in the constructor, so a later
            // change to PartNamesString only takes effect on the next Init.
            PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

            if (DoubleSpeedLicense)
                Logger.Info("TurboBoost license available");
            else
                Logger.Info("No TurboBoost license available.");
            // The faster clock is chosen only when the double-speed license is present; it must be
            // set before Parameters is built, which copies ClockSpeed.
            ClockSpeed = DoubleSpeedLicense ? SdPhy.SdClock.Clock45MHZ : SdPhy.SdClock.Clock22MHZ;

            // Create the eMMC Parameters
            Parameters = new EmmcParameters
            {
                SdHc                        = SdHc,
                PageSize                    = PageSize,
                DataWidth                   = (SdDataWidth)DataWidth,
                DataMode                    = DataMode,
                ClockSpeed                  = ClockSpeed,
                InitTimeoutMs               = InitTimeoutMs,
                BusyTimeoutMs               = BusyTimeoutMs,
                Simulate                    = SimulateDevice,
                IoVoltage                   = IoVoltage,
                IsHsType                    = IsHsType,
                ChipId                      = ChipId,
                BlankState                  = BlankState,
                NumUserPages                = NumUserPages,
                NumBoot1Pages               = NumBoot1Pages,
                NumBoot2Pages               = NumBoot2Pages,
                EraseTimeoutMs              = EraseTimeoutMs,
                DutId                       = DutId,
                JobType                     = EcsdJobOperation,
                EmmcVersion                 = EmmcVersion,
                EnhUserDataAreaMaxSize      = EnhanceUserAreaMaxSize,
                HighCapWriteProtGroupeSize  = HighCapWriteProtGroupeSize,
                HighCapEraseUnitSize        = HighCapEraseUnitSize,
                WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
                InterfaceDriveStrength      = InterfaceDriveStrength,
                BaseAlgoRef                 = this,

            };

            // Create the MemoryRegions
            User = new MemoryRegionV3(name: "User Data Area", numSlices: NumUserPages, sliceSizeBytes: PageSize, baseAddress: 0,
                blankState: BlankState, minimumProgrammingSizeSlices: EmmcAlgo.MinimumProgrammingPageSize4K, isReadProtected: false, crcValue: 0UL);

            // A zero page count means the part has no such boot partition, and the region is left
            // null; every later use checks the count or null first.
            if (NumBoot1Pages != 0)
            {
                Boot1 = new EmmcBoot1MemoryRegion(name: "Boot Area Partition 1", numSlices: NumBoot1Pages, sliceSizeBytes: PageSize, baseAddress: 0,
                    blankState: BlankState, minimumProgrammingSizeSlices: EmmcAlgo.MinimumProgrammingPageSize4K, isReadProtected: false, crcValue: 0UL);
            }

            if (NumBoot2Pages != 0)
            {
                Boot2 = new EmmcBoot2MemoryRegion(name: "Boot Area Partition 2", numSlices: NumBoot2Pages, sliceSizeBytes: PageSize, baseAddress: 0,
                    blankState: BlankState, minimumProgrammingSizeSlices: EmmcAlgo.MinimumProgrammingPageSize4K, isReadProtected: false, crcValue: 0UL);
            }

            // Register the MemoryRegions with the driver
            // NOTE: these have to be registered in the same sequential order as the memReg.MediaBlockBase order
            MemoryRegions.Add(User);
            // Registration order must follow the media block base order: User, then Boot1, then
            // Boot2.
            if (NumBoot1Pages != 0)
            {
                MemoryRegions.Add(Boot1);
            }
            if (NumBoot2Pages != 0)
            {
                MemoryRegions.Add(Boot2);
            }

            // The partition-config step below receives these power operations, so both must exist
            // before it is created.
            PowerUp = new EmmcPowerUpOperation(SdApi, Parameters);
            PowerDown = new EmmcPowerDownOperation(SdApi, Parameters);

            // Operations that the driver will execute before reading / writing media blocks
            PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
            // The ECSD has to be read after card init and before the id check and the set-2 steps,
            // which act on its contents.
            PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));
            PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));

            EraseOperation = new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod);

            // Index 0 is the init-card operation added above; this step reuses it to bring the
            // card up again after power cycling, so it must stay first in the list.
            PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown, PowerUp, PreRegionOperations[0]));

            // Script
            PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));

            // FW config is added only when the feature flag is set and the setup can power cycle
            // the device.
            if ((Algo.FeaturesTOS.Ecsd169 == true) && (IsPowerCyclingSupported))
            {
                PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
            }

            PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
            // Write reliability for each boot partition that exists; the step acts only when the
            // partition carries an image at run time, as the image may be loaded after Init.
            if (Boot1 != null)
            {
                PreRegionOperationsSet2.Add(new Emmc450Ecsd220BootDataWriteReliability(SdApi, Parameters, EmmcEcsd, Boot1));
            }
            if (Boot2 != null)
            {
                PreRegionOperationsSet2.Add(new Emmc450Ecsd220BootDataWriteReliability(SdApi, Parameters, EmmcEcsd, Boot2));
            }
            PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
            PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

            // Operations that the driver will execute on each Media Block
            User.Operations.Add(new EmmcWriteOperation(SdApi, Parameters));
            // The Toshiba read and verify steps each run a check readout before their first range,
            // so later checksum results start from a known state.
            User.Operations.Add(new EmmcReadOperationTos(SdApi, Parameters));
            User.Operations.Add(new EmmcVerifyOperationTos(SdApi, Parameters));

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

            // Operations that the driver will execute after reading / writing media blocks
            PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
            // Ordered after the stand-alone CRC, and the final ECSD read comes last so it sees the
            // settings made by the earlier steps.
            PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
            PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
        }
        /// <summary>
        /// Validate the scripter parameters passed in.
        /// </summary>
        /// <param name="errors">container of errors(if any) </param>
        /// <returns>true or false</returns>
        public override bool Validate(ref Collection<DriverValidationError> errors)
        {

            //get default state.
            var errorsFound = OverallValidate(ref errors);
            //inject driver specific code
            if ((EmmcVersion != eMMCVersionType.EmmcSpecVersion450) && (EmmcVersion != eMMCVersionType.EmmcSpecVersion451))
            {
                // The return value is true when errors were found, not when validation passed.
                errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
                errorsFound = true;
            }

            // Records the current image sizes before the operations are validated, so their checks
            // see the loaded image.
            StoreCurrentImageSizes(MemoryRanges, PageSize);

            // Each listed operation reports its own errors; any single one marks the whole
            // validation as failed.
            if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2))
            {
                errorsFound = true;
            }
            //Return true if errors were found, false otherwise
            return errorsFound;
        }
        /// <summary>
        /// Handle Device specific Put commands
        /// </summary>
        /// <param name="cmd">input command in string format.</param>
        /// <returns>A string, command specific.</returns>
        public override string Put(string cmd)
        {
            Logger.Info("  AlgoEmmc450 --> Put(string cmd) is called with: '{0}'", cmd);
            string retVal = "unknown command";

            // Any command other than the two below is not passed on and returns "unknown command".
            if (cmd == "algo_read")
            {
                Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
                //Skip EXT_CSD read, because the device is in boot partition configuration, hence no need for EXT_CSD read.

                Parameters.JobType = EcsdJobOperation._Default;
                // Read and load-from-master differ only in LoadType; both skip the ECSD job.
                Parameters.LoadType = LoadOperationFlag.ReadToDevice; //Override enum

                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }
            if (cmd == "algo_lfm")
            {
                Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
                //Skip EXT_CSD read, because the device is in boot partition configuration, hence no need for EXT_CSD read.
                Parameters.JobType = EcsdJobOperation._Default;
                Parameters.LoadType = LoadOperationFlag.ReadToMasterSettings; //Override enum

                retVal = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations, PostRegionOperationsSet2);
            }

            return retVal;
        }
        #endregion
    }
}
