// Stand-in for the eMMC library the algos build on: the EmmcAlgo base with its lists, regions,
// settings and helper methods, the shared parameters and eCSD buffers, and the library's enums.
// Written from the algos' calls; only the members they use.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Logger;
using AlbeRo.Viper.DriverBase.Driver;
using AlbeRo.Viper.DriverInterface.Driver;
using AlgoFoundation;
using SdPhy;

namespace eMMC
{
    /// <summary>What the eCSD operations do with their settings in this job.</summary>
    public enum EcsdJobOperation
    {
        _Default,
        Ignore,
        Program,
        Verify,
        Load,
    }

    /// <summary>Which read a Load job (or a read Put) is.</summary>
    public enum LoadOperationFlag
    {
        QC,
        ReadToDevice,
        ReadToMasterSettings,
    }

    public enum eMMCVersionType
    {
        Version450,
        Version451,
        EMMC_VERSION_4_5_0_TO_4_5_1_INDICATOR = Version450,
        EMMC_VERSION_4_5_1 = Version451,
        VERSION_450 = Version450,
        VERSION_451 = Version451,
        eMMCVersion450 = Version450,
        eMMCVersion451 = Version451,
        EmmcSpecVersion450 = Version450,
        EmmcSpecVersion451 = Version451,
    }

    public enum eMmcDriverValidationError : uint
    {
        UnsupportedEmmcVersion = 111,
    }

    public enum EmmcEraseMethod
    {
        EraseWithSecureTrim,
        EmmcFullMultiPartEmptyVerify,
        EmmcMultiPartEmptyVerify,
        EXT_CSD_11_REALISTIC_ERASE,
        TRIM,
        EraseWithTrimEnableAndPurge,
        ZeroOut,
    }

    public enum SdDataWidth
    {
        Width8 = 8,
    }

    public enum SdDataMode
    {
        Sdr,
    }

    /// <summary>eMMC bus commands; the value is the command index.</summary>
    public enum EmmcCommand : uint
    {
        Cmd0GoIdleState = 0,
        Cmd1SendOpCond = 1,
        Cmd2AllSendCid = 2,
        Cmd3SetRelativeAddr = 3,
        Cmd6SwitchFunc = 6,
        Cmd7SelectCard = 7,
        Cmd8SendExtCsd = 8,
        Cmd12StopTrans = 12,
        Cmd13SendStatus = 13,
        ReadMultiBlock = 18,
        WriteMultiBlock = 25,
        Cmd35EraseGroupStart = 35,
        Cmd36EraseGroupEnd = 36,
        Cmd38Erase = 38,
    }

    /// <summary>The chip's registers as the operations last read them.</summary>
    public class EmmcEcsdAndCo
    {
        public byte[] EcsdData { get; } = new byte[512];
        public byte[] EcsdTempData { get; } = new byte[512];
        /// <summary>CID as card init read it, most significant byte first.</summary>
        public byte[] Cid { get; } = new byte[16];

        public void Init()
        {
            Array.Clear(EcsdData);
            Array.Clear(EcsdTempData);
            Array.Clear(Cid);
        }
    }

    /// <summary>One instance per Init, shared by every operation of the algo.</summary>
    public class EmmcParameters
    {
        public bool SdHc { get; set; }
        public int PageSize { get; set; }
        public SdDataWidth DataWidth { get; set; }
        public SdDataMode DataMode { get; set; }
        public SdClock ClockSpeed { get; set; }
        public int InitTimeoutMs { get; set; }
        public int BusyTimeoutMs { get; set; }
        public bool Simulate { get; set; }
        public SdVoltage IoVoltage { get; set; }
        public bool IsHsType { get; set; }
        public byte[] ChipId { get; set; }
        public int BlankState { get; set; }
        public int NumUserPages { get; set; }
        public int NumBoot1Pages { get; set; }
        public int NumBoot2Pages { get; set; }
        public int EraseTimeoutMs { get; set; }
        public int DutId { get; set; }
        public EcsdJobOperation JobType { get; set; }
        public LoadOperationFlag LoadType { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public int EnhUserDataAreaMaxSize { get; set; }
        public int HighCapWriteProtGroupeSize { get; set; }
        public int HighCapEraseUnitSize { get; set; }
        public byte WriteReliabilitySettingDefaultValue { get; set; }
        public int InterfaceDriveStrength { get; set; }
        /// <summary>Socket signals the algo uses.</summary>
        public string[] PinResourceFilter { get; set; }
        /// <summary>The site can switch the socket's supply off and on again.</summary>
        public bool IsPowerCyclingSupported { get; set; } = true;
        public EmmcAlgo BaseAlgoRef { get; set; }
        /// <summary>CMD3/CMD7/CMD13 argument: the relative card address in bits 31-16.</summary>
        public uint Rca { get; set; } = 0x00010000;
        /// <summary>User area pages left once the partition setup is applied.</summary>
        public long UsableUserPartitionSize { get; set; }
        /// <summary>General-purpose partition sizes in pages, as the older partition classes hand them on.</summary>
        public long GenPurposePartSize1 { get; set; }
        public long GenPurposePartSize2 { get; set; }
        public long GenPurposePartSize3 { get; set; }
        public long GenPurposePartSize4 { get; set; }
    }

    /// <summary>Base of the eMMC algos: device data, settings, regions and operation lists.</summary>
    public abstract class EmmcAlgo
    {
        protected static readonly FENBENOLogger Logger = FENBENOLogManager.GetCurrentClassLogger();
        public const int KiloByte = 1024;
        public const int MegaByte = 1024 * KiloByte;
        public const int MinimumProgrammingPageSize4K = 4 * KiloByte;

        public string Name { get; set; }
        public eMMCVersionType EmmcVersion { get; set; }
        public string Keywords { get; set; }
        public long DeviceId { get; set; }
        public string MemorySize { get; set; }
        public ManufacturerList Manufacturer { get; set; }
        public string DeviceMenuName { get; set; }
        public string DevicePackage { get; set; }
        public string AdapterListString { get; set; }
        public string PartNamesString { get; set; }
        public long Version { get; set; } = 4;
        public long AlgoTypeVersion { get; set; } = 8;
        public long AlgoFlavor { get; set; }
        public long DriverId { get; set; }
        public string DriverFeature { get; set; }
        public string FootNotes { get; set; }
        public int MinimumProgrammingPageSize { get; set; } = MinimumProgrammingPageSize4K;
        public int NumUserPages { get; set; }
        public int NumBoot1Pages { get; set; }
        public int NumBoot2Pages { get; set; }
        public int EnhanceUserAreaMaxSize { get; set; }
        public int HighCapWriteProtGroupeSize { get; set; }
        public int HighCapEraseUnitSize { get; set; }
        public byte[] ChipId { get; set; }
        public EmmcEraseMethod EraseMethod { get; set; }
        public SdVoltage IoVoltage { get; set; }
        public int EraseTimeoutMs { get; set; } = 90000;
        public int InitTimeoutMs { get; set; } = 2000;
        public int BusyTimeoutMs { get; set; } = 1000;
        public bool SdHc { get; set; } = true;
        public bool IsHsType { get; set; }
        public bool IsEmmc { get; set; }
        public bool BlanckCheck { get; set; }
        public DriverReleaseStatus ReleaseStatus { get; set; }
        public AlgoVersioning AlgoVersioning { get; set; }
        public int PageSize { get; set; } = 512;
        public int DataWidth { get; set; } = 8;
        public SdDataMode DataMode { get; set; } = SdDataMode.Sdr;
        public SdClock ClockSpeed { get; set; }
        /// <summary>The job's eCSD processing type, copied into Parameters.JobType by Init.</summary>
        public EcsdJobOperation EcsdJobOperation { get; set; }
        public int BlankState { get; set; }
        public bool SimulateDevice { get; set; }
        public int DutId { get; set; }
        public int InterfaceDriveStrength { get; set; }
        /// <summary>Socket signals the algo uses.</summary>
        public string[] PinResourceFilter { get; set; }
        /// <summary>The site can switch the socket's supply off and on again.</summary>
        public bool IsPowerCyclingSupported { get; set; } = true;

        /// <summary>
        /// The TurboBoost (double speed) licence. The licence server is not part of this site, so
        /// the licence is never granted.
        /// </summary>
        public bool DoubleSpeedLicense => false;

        public Collection<int> AdapterIds { get; set; }
        public Collection<string> PartNames { get; set; }

        public EmmcEcsdAndCo EmmcEcsd { get; } = new EmmcEcsdAndCo();
        public ISdApi SdApi { get; set; }
        public EmmcParameters Parameters { get; set; }

        public MemoryRegionV3 User { get; set; }
        public EmmcBoot1MemoryRegion Boot1 { get; set; }
        public EmmcBoot2MemoryRegion Boot2 { get; set; }
        public EmmcGeneralUser1MemoryRegion GeneralUser1 { get; set; }
        public EmmcGeneralUser2MemoryRegion GeneralUser2 { get; set; }
        public EmmcGeneralUser3MemoryRegion GeneralUser3 { get; set; }
        public EmmcGeneralUser4MemoryRegion GeneralUser4 { get; set; }
        /// <summary>A region learns the size of the host's image for it when it joins this list.</summary>
        public Collection<MemoryRegionV3> MemoryRegions { get; }
        /// <summary>The host's image, set before Validate.</summary>
        public Collection<MemoryRange> MemoryRanges { get; set; } = new Collection<MemoryRange>();

        public IRun PowerUp { get; set; }
        public IRun PowerDown { get; set; }
        public IRun EraseOperation { get; set; }
        public Collection<IRun> PreRegionOperations { get; } = new Collection<IRun>();
        public Collection<IRun> PreRegionOperationsSet2 { get; } = new Collection<IRun>();
        public Collection<IRun> PostRegionOperations { get; } = new Collection<IRun>();
        public Collection<IRun> PostRegionOperationsSet2 { get; } = new Collection<IRun>();

        /// <summary>Pages of image data for each general-purpose partition, set by StoreCurrentImageSizes.</summary>
        public long ActualImageSizesGeneralUser1 { get; set; }
        public long ActualImageSizesGeneralUser2 { get; set; }
        public long ActualImageSizesGeneralUser3 { get; set; }
        public long ActualImageSizesGeneralUser4 { get; set; }

        protected EmmcAlgo()
        {
            MemoryRegions = new RegionList(this);
        }

        private class RegionList : Collection<MemoryRegionV3>
        {
            private readonly EmmcAlgo _algo;

            public RegionList(EmmcAlgo algo)
            {
                _algo = algo;
            }

            protected override void InsertItem(int index, MemoryRegionV3 region)
            {
                region.ImageSize = ImagePages(region, _algo.MemoryRanges, region.SliceSizeBytes);
                base.InsertItem(index, region);
            }
        }

        public abstract void Init();
        public abstract bool Validate(ref Collection<DriverValidationError> errors);
        public abstract string Put(string cmd);

        public long CalculateDriverId(long deviceId, long version, long algoTypeVersion, long algoFlavor)
        {
            return (deviceId * 0x10000000000) + (version * 0x100000000) + (algoTypeVersion * 0x100000) + (algoFlavor * 0x100);
        }

        public Collection<int> CreateAdapterListFromAdapterString(string adapters)
        {
            return new Collection<int>(Split(adapters).Select(int.Parse).ToList());
        }

        public Collection<string> CreatePartNamesListFromPartNamesString(string partNames)
        {
            return new Collection<string>(Split(partNames).ToList());
        }

        private static IEnumerable<string> Split(string list)
        {
            return (list ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length != 0);
        }

        /// <summary>Checks the host's image against the regions: each range must lie inside a region.</summary>
        public bool OverallValidate(ref Collection<DriverValidationError> errors)
        {
            bool error = false;
            foreach (var range in MemoryRanges)
            {
                var region = MemoryRegions.FirstOrDefault(r => r.Name == range.RegionName);
                if (region == null)
                {
                    errors.Add(new DriverValidationError(101, $"Image data for unknown region '{range.RegionName}'"));
                    error = true;
                }
                else if (range.StartSlice + Pages(range.Data.Length, region.SliceSizeBytes) > region.NumSlices)
                {
                    errors.Add(new DriverValidationError(102, $"Image data exceeds region '{region.Name}' of 0x{region.NumSlices:X} pages"));
                    error = true;
                }
            }
            return error;
        }

        /// <summary>Sets each region's ImageSize and ActualImageSizesGeneralUser1..4, in pages.</summary>
        public bool StoreCurrentImageSizes(Collection<MemoryRange> ranges, int pageSize)
        {
            foreach (var region in MemoryRegions)
                region.ImageSize = ImagePages(region, ranges, pageSize);
            ActualImageSizesGeneralUser1 = GeneralUser1?.ImageSize ?? 0;
            ActualImageSizesGeneralUser2 = GeneralUser2?.ImageSize ?? 0;
            ActualImageSizesGeneralUser3 = GeneralUser3?.ImageSize ?? 0;
            ActualImageSizesGeneralUser4 = GeneralUser4?.ImageSize ?? 0;
            return false;
        }

        private static long ImagePages(MemoryRegionV3 region, Collection<MemoryRange> ranges, int pageSize) =>
            ranges.Where(r => r.RegionName == region.Name).Select(r => r.StartSlice + Pages(r.Data.Length, pageSize)).DefaultIfEmpty(0).Max();

        private static long Pages(long bytes, int pageSize) => (bytes + pageSize - 1) / pageSize;

        /// <summary>Validates every operation of every list; all errors are collected.</summary>
        public bool ValidateOperations(ref Collection<DriverValidationError> errors, params Collection<IRun>[] lists)
        {
            bool error = false;
            foreach (var op in lists.SelectMany(l => l))
                error |= op.Validate(errors);
            return error;
        }

        /// <summary>
        /// Hands a string command to every operation: "ok" if one accepted it, "fail" as soon as
        /// one failed, otherwise "unknown command".
        /// </summary>
        public string HandDownStringCommand(string cmd, params Collection<IRun>[] lists)
        {
            string result = "unknown command";
            foreach (var op in lists.SelectMany(l => l))
            {
                string reply = op.Put(cmd);
                if (reply == "fail")
                    return "fail";
                if (reply == "ok")
                    result = "ok";
            }
            return result;
        }
    }

    public class EmmcBoot1MemoryRegion : MemoryRegionV3
    {
        public EmmcBoot1MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 1;
    }

    public class EmmcBoot2MemoryRegion : MemoryRegionV3
    {
        public EmmcBoot2MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 2;
    }

    public class EmmcGeneralUser1MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser1MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 4;
    }

    public class EmmcGeneralUser2MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser2MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 5;
    }

    public class EmmcGeneralUser3MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser3MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 6;
    }

    public class EmmcGeneralUser4MemoryRegion : MemoryRegionV3
    {
        public EmmcGeneralUser4MemoryRegion(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
            : base(name, numSlices, sliceSizeBytes, baseAddress, blankState, minimumProgrammingSizeSlices) { }

        public override int PartitionAccess => 7;
    }
}

namespace AlgoSdCardBasic
{
    /// <summary>Constants of the eMMC driver.</summary>
    public static class EmmcDriver
    {
        /// <summary>SWITCH_ERROR, bit 7 of the card status (ResponseData[0]).</summary>
        public const byte REG_SWITCH_ERROR = 0x80;
        public const int EXT_CSD_BLOCK_SIZE = 512;
    }
}
