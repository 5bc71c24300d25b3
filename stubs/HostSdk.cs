// Stand-in for the device-programmer host SDK that loads the algos: the driver interfaces, the
// validation error, the configuration attribute, the exception, the logger and the memory region.
// Written from the algos' calls; only the members they use.
using System;
using System.Collections.ObjectModel;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    /// <summary>String and data commands a host hands to an operation.</summary>
    public interface IOperation
    {
        byte[] GetData(byte[] dat);
        byte[] PutData(byte[] dat);
        string Get(string msg);
        string Put(string cmd);
    }

    /// <summary>A step the host runs once per device. True from Validate/Test means errors.</summary>
    public interface IRun : IOperation
    {
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        bool RunSerial { get; }
        void Run();
        bool Validate(Collection<DriverValidationError> errors);
        bool Test(Collection<DriverValidationError> errors);
    }

    /// <summary>What the host calls on every operation of a memory region, for each range of data.</summary>
    public interface IRegionOperation
    {
        bool Optional { get; }
        bool Enabled { get; set; }
        string Name { get; }
        bool ModifiesDevice { get; }
        long SliceSize { get; }
        void BeginRange(IMemoryRegion region, long startSliceIndex);
        void EndRange(int[] rangeCrc);
        bool Validate(Collection<DriverValidationError> errors);
    }

    /// <summary>A region operation that reads the device: it fills each slice's Data.</summary>
    public interface IProduceDataV3 : IRegionOperation
    {
        void Read(IMultiSlice dataSlice);
    }

    /// <summary>A region operation that takes the host's image: written or compared.</summary>
    public interface IConsumeDataV3 : IRegionOperation
    {
        void BeginWrite(IMultiSlice slice);
        void EndWrite(IMultiSlice slice);
    }

    public interface IMemoryRegion
    {
        int SliceSizeBytes { get; }
    }

    /// <summary>Consecutive slices of one region: SliceOffset is the first slice's index in it.</summary>
    public interface IMultiSlice
    {
        int NumberOfSlices { get; }
        byte[] Data { get; }
        long SliceOffset { get; }
    }

    public class DriverValidationError
    {
        public DriverValidationError(long code, string message)
        {
            Code = code;
            Message = message;
        }

        public long Code { get; }
        public string Message { get; }
        public override string ToString() => $"{Code}: {Message}";
    }

    /// <summary>Part of the host's image: the bytes for one region from a slice index on.</summary>
    public class MemoryRange
    {
        public MemoryRange(string regionName, long startSlice, byte[] data)
        {
            RegionName = regionName;
            StartSlice = startSlice;
            Data = data;
        }

        public string RegionName { get; }
        public long StartSlice { get; }
        public byte[] Data { get; }
    }

    /// <summary>A memory region of the device as the host shows and streams it.</summary>
    public class MemoryRegionV3 : IMemoryRegion
    {
        public MemoryRegionV3(string name, int numSlices, int sliceSizeBytes, long baseAddress, int blankState,
            int minimumProgrammingSizeSlices, bool isReadProtected = false, ulong crcValue = 0)
        {
            Name = name;
            NumSlices = numSlices;
            SliceSizeBytes = sliceSizeBytes;
            BlankState = blankState;
            MinimumProgrammingSize = minimumProgrammingSizeSlices;
        }

        public string Name { get; }
        public int NumSlices { get; }
        public int SliceSizeBytes { get; }
        public int BlankState { get; }
        /// <summary>Smallest unit the host writes, in bytes.</summary>
        public int MinimumProgrammingSize { get; }
        /// <summary>Size of the host's image for this region, in slices.</summary>
        public long ImageSize { get; set; }
        /// <summary>eCSD[179] PARTITION_ACCESS value that selects this region on the device.</summary>
        public virtual int PartitionAccess => 0;
        public Collection<IRegionOperation> Operations { get; } = new Collection<IRegionOperation>();
    }

    /// <summary>Error codes of ViperException; the values only label the failure.</summary>
    public enum ErrorCodes
    {
        CommandFailed = 1,
        VenusDataCouldNotBeProcessed,
        VenusDataWriteReadMismatch,
        VenusParameterOutOfRange,
        VenusParameterRunTimeValueInvalid,
        SwitchError,
        DeviceIdMismatch,
        ImageTooLarge,
        CommandTimeout = VenusDataCouldNotBeProcessed,
        VerifyError = VenusDataWriteReadMismatch,
        InvalidAccessRegisterSetting = VenusParameterRunTimeValueInvalid,
        SdInvalidCardState = VenusParameterRunTimeValueInvalid,
        InvalidEcsdSetting = VenusParameterOutOfRange,
        FailVerificationCrcMistmatch = 100,
        FailBecauseDeviceWindowed,
        SdProgamrOperationFailed,
        OperationUnsupported = VenusParameterRunTimeValueInvalid,
        PartitionNotSupported = VenusParameterRunTimeValueInvalid,
        TimeoutError = VenusDataCouldNotBeProcessed,
        PackedCommandFailed = VenusDataWriteReadMismatch,
        OutOfRangeOrInvalidLocation = VenusParameterOutOfRange,
        UnsupportedFeature = VenusParameterRunTimeValueInvalid,
        EmmcCardSettingCanNotBeDone = VenusParameterRunTimeValueInvalid,
        InvalidResponse = VenusDataCouldNotBeProcessed,
        DeviceInvalidMultBlockRead = VenusDataWriteReadMismatch,
    }
}

namespace AlbeRo.Viper.DriverBase.Driver
{
    public enum DriverReleaseStatus
    {
        NoRestrictions,
    }
}

namespace ViperExceptions
{
    using AlbeRo.Viper.DriverInterface.Driver;

    public class ViperException : Exception
    {
        public ViperException(ErrorCodes code, string message) : base(message)
        {
            Code = code;
        }

        public ErrorCodes Code { get; }
    }
}

namespace AlgoFoundation
{
    /// <summary>Who may change a setting; the values only label it for the host GUI.</summary>
    [Flags]
    public enum ConfigurationAccess
    {
        Run = 1,
        Factory = 2,
        Calibration = 4,
        ReleaseBuild = 8,
        ManualAndReadOnly = 16,
        NoProgrammingRequired = 32,
        Augmentor_800 = 64,
        ReadWrite = ReleaseBuild,
        ReadOnly = ManualAndReadOnly,
        ReadWriteLocalAccess = ReleaseBuild,
        ReadOnlyLocalAccess = ReleaseBuild,
        ReadOnlyGuiAccess = ManualAndReadOnly,
        Any = ReleaseBuild,
        Default = ReleaseBuild,
    }

    public enum ConfigurationPresentation
    {
        Default,
        Hex,
        Hexadecimal = Hex,
    }

    /// <summary>Marks a property the host shows and sets as a job setting.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ConfigurableAttribute : Attribute
    {
        public ConfigurableAttribute(string name, ConfigurationAccess access, string info = null)
        {
            Name = name;
            Access = access;
            Info = info;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string info, ConfigurationPresentation presentation)
            : this(name, access, info)
        {
            Presentation = presentation;
        }

        public ConfigurableAttribute(string name, ConfigurationAccess access, string info, string category,
            ConfigurationPresentation presentation = ConfigurationPresentation.Default)
            : this(name, access, info, presentation)
        {
            CategoryName = category;
        }

        public string Name { get; }
        public ConfigurationAccess Access { get; }
        public string Info { get; set; }
        public string CategoryName { get; set; }
        public ConfigurationPresentation Presentation { get; set; }
    }

    /// <summary>Name and version of an algo family, as the older SDK records them.</summary>
    public class AlgoVersioning
    {
        public AlgoVersioning(string name, string version)
        {
            Name = name;
            Version = version;
        }

        public string Name { get; }
        public string Version { get; }
    }

    public enum ManufacturerList
    {
        Toshiba,
        Micron,
        SanDisk,
    }
}

namespace AlbeRo.Logger
{
    public class FENBENOLogger
    {
        public void Info(string message) => Console.WriteLine(message);

        public void Info(string format, params object[] args) => Console.WriteLine(format, args);
    }

    public static class FENBENOLogManager
    {
        public static FENBENOLogger GetCurrentClassLogger() => new FENBENOLogger();
    }
}

// Namespaces the algos import from the host SDK and its libraries but use nothing from: one
// marker each, so that their using directives resolve.
namespace AlgoEmmc { internal static class NamespaceMarker { } }
namespace AlbeRo.Viper.DriverBase { internal static class NamespaceMarker { } }
namespace AlbeRo.Viper.DriverInterface { internal static class NamespaceMarker { } }
