/*
 * Describes one fixed eMMC 4.51 device to a programming driver. The constructor sets its identity,
 * geometry and erase fields, and Init turns them into an EmmcParameters object, memory regions and
 * ordered operation lists. Pre-region steps get SdApi, the parameters and the shared EmmcEcsd
 * object; the User and boot regions hold write, read and verify steps; post-region steps close the
 * job. Validate checks the version and the operation lists, and Put switches Parameters into one
 * of two read modes before passing the command down.
 */
using System.Collections.ObjectModel;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using AlgoFoundation;
using SdPhy;

namespace Emmc450
{
	public class EmmcAlgo451NoExtAttribute : EmmcAlgo450
	{
		public EmmcAlgo451NoExtAttribute()
		{
			// FROM HERE WANT TO BE COPIED !!!
			Name = "Standard 4.51 eMMC support";
			EmmcVersion = eMMCVersionType.VERSION_451;
			Keywords = "eMMC 4.51, FBGA-Code: HBBSU";
			DeviceId = 31973;
			MemorySize = "16GByte";
			Manufacturer = ManufacturerList.Micron;
			DeviceMenuName = "MTFC16GLWDQ-4M AIT Z";
			DevicePackage = "LBGA100";
			AdapterListString = "110006";
			// Sets the User area's programming unit to 0x200000 bytes (2,097,152). The boot
			// partitions use MinimumProgrammingPageSize4K instead.
			MinimumProgrammingPageSize = 0x200000;
			// At 512 bytes per page, 30343168 pages give 15,535,702,016 bytes for the User Data
			// Area.
			NumUserPages = 30343168; // in 512 Bytes
			// 32768 pages of 512 bytes give each boot partition 16,777,216 bytes. A zero count
			// would leave that partition out of Init entirely.
			NumBoot1Pages = 32768;
			NumBoot2Pages = 32768;
			EnhanceUserAreaMaxSize = 463;
			HighCapWriteProtGroupeSize = 2;
			HighCapEraseUnitSize = 16;
			ChipId = new byte[] {0xFE, 0x00, 0x4D, 0x4D, 0x43, 0x31, 0x36, 0x47};

			EraseMethod = EmmcEraseMethod.EXT_CSD_11_REALISTIC_ERASE;
			IoVoltage = SdVoltage.VoltageType3p3V;

			PartNamesString = "MTFC16GLWDQ-4M AIT Z";

			WriteReliabilitySettingDefaultValue = 0x1F;

			// TO HERE WANT TO BE COPIED !!!
			DriverId = CalculateDriverId(DeviceId, Version, AlgoTypeVersion, AlgoFlavor);

			DriverFeature =
				"User Data Area, Boot Partition 1 & 2 and Boot Configuration, Reset Pin Configuration, Background Debug Operation, Write Reliability Setting, FW Config, PowerDown Notification";
			// Integer division turns 0x200000 into 2048, so the note reads "blocks of 2048 kByte".
			// The string is built once here, so it must come after the page size is assigned.
			FootNotes = $"Enable Erase for re-programming to get best device performance. This support is writing data in blocks of {MinimumProgrammingPageSize / 1024} kByte.";
		}

		/// <summary>
		/// Builds the runtime objects in dependency order: ClockSpeed is chosen before Parameters
		/// copies it, Parameters exists before any operation receives it, and PowerUp and PowerDown
		/// exist before the partition step that is handed them.
		/// </summary>
		public override void Init()
		{
			// FROM HERE WANT TO BE COPIED !!!
			EmmcEcsd.Init();

			AdapterIds = CreateAdapterListFromAdapterString(AdapterListString);
			PartNames = CreatePartNamesListFromPartNamesString(PartNamesString);

			// ClockSpeed becomes 50 MHz when DoubleSpeedLicense is set and 25 MHz otherwise. The
			// log lines only record which case applies.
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

			// Collects the device settings, as they stand at this point, into the EmmcParameters
			// object that every operation created below receives. This includes the 0x1F
			// write-reliability default.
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
				WriteReliabilitySettingDefaultValue = WriteReliabilitySettingDefaultValue,
				InterfaceDriveStrength = InterfaceDriveStrength,
				BaseAlgoRef = this
			};

			// The User region uses the 2 MiB MinimumProgrammingPageSize as its programming unit,
			// while both boot regions use MinimumProgrammingPageSize4K.
			User = new MemoryRegionV3(
				"User Data Area",
				NumUserPages,
				PageSize,
				0,
				BlankState,
				MinimumProgrammingPageSize);

			// A boot region is created only when its page count is non-zero. The same test guards
			// its registration and its operations, so with a zero count Boot1 or Boot2 is never
			// assigned or used here.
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

			// MemoryRegions lists User first, then Boot1 and Boot2 when present.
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
			// The init-card step added just above must stay at index 0, because the partition
			// configuration step below is handed PreRegionOperations[0].
			PreRegionOperations.Add(new EmmcAlgo450ReadEcsd(SdApi, Parameters, EmmcEcsd));
			PreRegionOperations.Add(new EmmcIdCheckOperation(SdApi, Parameters, EmmcEcsd));
			// The erase step is kept outside the pre-region list and uses the
			// EXT_CSD_11_REALISTIC_ERASE method chosen in the constructor.
			EraseOperation = new EmmcEraseOperationFull(SdApi, Parameters, EmmcEcsd, EraseMethod);

			// Operation sequence 2 - Algo specific
			PreRegionOperationsSet2.Add(new Emmc450Ecsd52_136_156PartitionConfig(SdApi, Parameters, EmmcEcsd, PowerDown,
				PowerUp, PreRegionOperations[0]));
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
		/// Returns true when any error was found. OverallValidate's result seeds the flag, a
		/// version other than 4.50 or 4.51 adds error 111, and a true result from
		/// ValidateOperations over the four lists also sets it.
		/// </summary>
		public override bool Validate(ref Collection<DriverValidationError> errors)
		{
			bool errorsFound = OverallValidate(ref errors);
			if ((EmmcVersion != eMMCVersionType.VERSION_450) &&
					(EmmcVersion != eMMCVersionType.VERSION_451))
			{
				errors.Add(
						new DriverValidationError(111, "This Algo supports only version eMMC 4.50/4.51"));
				errorsFound = true;
			}

			// store image sizes
			StoreCurrentImageSizes(MemoryRanges, PageSize);

			// The image sizes above are stored whatever the earlier checks returned, and before
			// the operation lists are validated.
			if (ValidateOperations(ref errors, PreRegionOperations, PreRegionOperationsSet2, PostRegionOperations,
					PostRegionOperationsSet2))
			{
				errorsFound = true;
			}

			return errorsFound;
		}

		/// <summary>
		/// Any command other than "algo_read" or "algo_lfm" returns "unknown command" without
		/// touching Parameters or calling HandDownStringCommand.
		/// </summary>
		public override string Put(string cmd)
		{
			SdFpgaDesign.Logger.Info("  AlgoEmmc451 --> Put(string cmd) is called with: '{0}'", cmd);

			string result = "unknown command";

			// Both recognised commands reset JobType to _Default and differ only in LoadType:
			// ReadToDevice here, ReadToMasterSettings for "algo_lfm". The result is whatever
			// HandDownStringCommand returns.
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
