/*
 * Describes one fixed eMMC 4.51 device to a programming driver, with the same build pattern as the
 * other 4.51 algorithm. The constructor sets device fields, and Init derives Parameters, the User
 * and boot regions, and the pre-region, region and post-region operation lists from them. This
 * variant erases with TRIM, programs the User area in MinimumProgrammingPageSize4K units and uses
 * the partition configuration step that takes no enhancement. Validate and Put behave as in the
 * other class: a version check plus list validation, and two read-mode commands passed down to the
 * operations.
 */
using System.Collections.ObjectModel;
using AlgoFoundation;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace Emmc450
{
	public class EmmcAlgo451PartitionOnly : EmmcAlgo450
	{
		public EmmcAlgo451PartitionOnly()
		{
			// FROM HERE WANT TO BE COPIED !!!
			Name = "Standard 4.51 eMMC support";
			EmmcVersion = eMMCVersionType.VERSION_451;
			Keywords = "eMMC 4.51";
			DeviceId = 43504; // 0xA9F0
			MemorySize = "16GByte";
			Manufacturer = ManufacturerList.SanDisk;
			DeviceMenuName = "SDIN7DP4-16G";
			DevicePackage = "TFBGA153";
			AdapterListString = "110008,310008";
			// At 512 bytes per page, 30777344 pages give 15,758,000,128 bytes for the User Data
			// Area.
			NumUserPages = 30777344; // in 512 Bytes
			// 8192 pages of 512 bytes give each boot partition 4,194,304 bytes. A zero count would
			// drop that partition from Init.
			NumBoot1Pages = 8192;
			NumBoot2Pages = 8192;
			// This zero is passed on to Parameters as EnhUserDataAreaMaxSize.
			EnhanceUserAreaMaxSize = 0;
			HighCapWriteProtGroupeSize = 16;
			HighCapEraseUnitSize = 4;
			ChipId = new byte[] {0x45, 0x00, 0x53, 0x45, 0x4D, 0x31, 0x36, 0x47};

			// TRIM is handed to EmmcEraseOperationFull in Init as its erase method.
			EraseMethod = EmmcEraseMethod.TRIM;
			IoVoltage = SdVoltage.VoltageType3p3V;

			PartNamesString = "SDIN7DP4-16G";

			// TO HERE WANT TO BE COPIED !!!
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

			DriverFeature =
				"User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, FW Config, PowerDown Notification";
			FootNotes = "Enable Erase for re-programming to get best device performance";
		}

		/// <summary>
		/// Order matters here: ClockSpeed before Parameters, Parameters before every operation, and
		/// PowerUp and PowerDown before the partition step that receives them.
		/// </summary>
		public override void Init()
		{
			// FROM HERE WANT TO BE COPIED !!!
			EmmcEcsd.Init();

			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

			// With DoubleSpeedLicense the clock is 50 MHz, otherwise 25 MHz. The log only reports
			// which case was taken.
			if (DoubleSpeedLicense)
			{
				SdFpgaDesign.Logger.Info("TurboBoost license available");
			}
			else
			{
				SdFpgaDesign.Logger.Info("No TurboBoost license available.");
			}

			// change for different license key
			ClockSpeed = DoubleSpeedLicense ? SdClock.Clock50Mhz : SdClock.Clock25Mhz;

			// Copies the current device settings into the EmmcParameters object shared by all
			// operations constructed below.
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
				InterfaceDriveStrength = InterfaceDriveStrength,
				BaseAlgoRef = this
			};

			// Here the User region programs in MinimumProgrammingPageSize4K units, the same as the
			// boot regions.
			User = new MemoryRegionV3(
				"User Data Area",
				NumUserPages,
				PageSize,
				0,
				BlankState,
				MinimumProgrammingPageSize4K);

			// Boot regions are created, registered and given operations only when their page count
			// is non-zero. All three guards must stay in step, or a null region would be used.
			if (NumBoot1Pages != 0)
			{
				Boot1 = new EmmcBoot1MemoryRegion("Boot Area Partition 1", NumBoot1Pages, PageSize, 0, BlankState,
					MinimumProgrammingPageSize4K);
			}

			if (NumBoot2Pages != 0)
			{
				Boot2 = new EmmcBoot2MemoryRegion("Boot Area Partition 2", NumBoot2Pages, PageSize, 0, BlankState,
					MinimumProgrammingPageSize4K);
			}

			// Regions are registered in the order User, Boot1, Boot2.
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

			// Operation sequence 1 - common to all Algos
			PreRegionOperations.Add(new EmmcInitCardOperation(SdApi, Parameters, EmmcEcsd));
			// The init-card step must remain first, because the partition step below receives
			// PreRegionOperations[0].
			PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));
			PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));
			EraseOperation = new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod);

			// Operation sequence 2 - Algo specific
			PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfigNoEnhancement(SdApi, Parameters, EmmcEcsd,
				PowerDown, PowerUp, PreRegionOperations[0]));
			PreRegionOperationsSet2.Add(new EmmcEcsd162ResetPinConfig(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcEcsd163BkopsEnable(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcEcsd167WriteRelSetting(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcEcsd169FwConfig(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcEcsd177_178_179BootConfig(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcCheckImagesSizes(SdApi, Parameters, EmmcEcsd));
			PreRegionOperationsSet2.Add(new EmmcPowerDownNotificationSetup(SdApi, Parameters, EmmcEcsd));

			// define memory region operations

			User.Operations.Add(new EmmcWriteOperationNoTurboBoost(SdApi, Parameters));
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

			// Operation sequence 2 - Algo specific
			PostRegionOperationsSet2.Add(new EmmcStandAloneCrc(SdApi, Parameters, EmmcEcsd));
			PostRegionOperationsSet2.Add(new EmmcPowerDownNotification(SdApi, Parameters, EmmcEcsd));
			PostRegionOperationsSet2.Add(new EmmcReadFinalEcsd(SdApi, Parameters, EmmcEcsd));
			// TIL HERE WANT TO BE COPIED !!!
		}

		/// <summary>
		/// The flag starts from OverallValidate. It is set when the version is neither 4.50 nor
		/// 4.51 (error 111) or when ValidateOperations reports a problem, and true means errors
		/// were found.
		/// </summary>
		public override bool Validate(ref Collection<DriverValidationError> errors)
		{
			bool errorsFound = OverallValidate(ref errors);
			if ((EmmcVersion != eMMCVersionType.VERSION_450) &&
					(EmmcVersion != eMMCVersionType.VERSION_451))
			{
				errors.Add(new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
				errorsFound = true;
			}

			// store image sizes
			StoreCurrentImageSizes(MemoryRanges, PageSize);

			// Image sizes are stored above before the four operation lists are validated,
			// regardless of earlier failures.
			if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
					PostRegionOperationsSet2))
			{
				errorsFound = true;
			}

			return errorsFound;
		}

		/// <summary>
		/// Only "algo_read" and "algo_lfm" change Parameters and reach HandDownStringCommand.
		/// Anything else returns "unknown command".
		/// </summary>
		public override string Put(string cmd)
		{
			SdFpgaDesign.Logger.Info("  AlgoEmmc451 --> Put(string cmd) is called with: '{0}'", cmd);

			string result = "unknown command";

			// Both commands reset JobType to _Default. "algo_read" then sets LoadType to
			// ReadToDevice, and "algo_lfm" sets ReadToMasterSettings.
			if (cmd == "algo_read")
			{
				SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for device 'Read' operation");
				Parameters.JobType = EcsdJobOperation._Default;
				// Read from flash
				Parameters.LoadType = LoadOperationFlag.ReadToDevice;
				result = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
						PostRegionOperations, PostRegionOperationsSet2);
			}

			if (cmd == "algo_lfm")
			{
				SdFpgaDesign.Logger.Info("  ALGO --> Setup Algo for 'Load from Master' device read operation");
				Parameters.JobType = EcsdJobOperation._Default;
				// Read from flash
				Parameters.LoadType = LoadOperationFlag.ReadToMasterSettings;
				result = HandDownStringCommand(cmd, PreRegionOperations, PreRegionOperationsSet2,
						PostRegionOperations, PostRegionOperationsSet2);
			}

			return result;
		}
	}
}
