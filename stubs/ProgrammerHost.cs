// Stand-in for the host program's run of an algo on one socket: the sequence a device-programmer
// host follows (Init, settings, Validate, power up, the operation lists, the regions' operations
// over the image in slices, power down). The example and the tests both run algos through it.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using SdPhy;

namespace AlbeRo.Viper.DriverInterface.Driver
{
    public class ProgrammerHost
    {
        /// <summary>Slices handed to an operation at once.</summary>
        private const int SlicesPerChunk = 64;

        public ProgrammerHost(EmmcAlgo algo, SimulatedEmmc chip, TextWriter log = null)
        {
            Algo = algo;
            Chip = chip;
            Log = log ?? Console.Out;
            algo.SdApi = chip;
        }

        public EmmcAlgo Algo { get; }
        public SimulatedEmmc Chip { get; }
        public TextWriter Log { get; }
        public EcsdJobOperation Job { get; set; } = EcsdJobOperation.Program;
        public bool Erase { get; set; }
        public Collection<DriverValidationError> Errors { get; } = new Collection<DriverValidationError>();
        /// <summary>What the read operations produced, per region name.</summary>
        public Dictionary<string, byte[]> ReadBack { get; } = new Dictionary<string, byte[]>();

        /// <summary>The host's image for a region, given before Validate.</summary>
        public void AddImage(string regionName, byte[] data, long startSlice = 0) =>
            Algo.MemoryRanges.Add(new MemoryRange(regionName, startSlice, data));

        public void Init()
        {
            Step("Init");
            Algo.EcsdJobOperation = Job;
            Algo.Init();
            if (Job == EcsdJobOperation.Load)
                Algo.Parameters.LoadType = LoadOperationFlag.QC;
        }

        /// <summary>Sets a setting of the algo's operation of that class name, as the host GUI does.</summary>
        public void Set(string operation, string property, string value)
        {
            var op = Operations().FirstOrDefault(o => o.GetType().Name == operation)
                ?? throw new ArgumentException($"no operation '{operation}' in {Algo.GetType().Name}");
            var prop = op.GetType().GetProperty(property)
                ?? throw new ArgumentException($"no setting '{property}' in {operation}");
            prop.SetValue(op, TypeDescriptor.GetConverter(prop.PropertyType).ConvertFromInvariantString(
                value.StartsWith("0x") ? Convert.ToInt64(value, 16).ToString() : value));
        }

        /// <summary>True when the job has errors; every error is in Errors.</summary>
        public bool Validate()
        {
            var errors = Errors;
            bool failed = Algo.Validate(ref errors);
            foreach (var error in errors)
                Log.WriteLine("  validation: " + error);
            return failed;
        }

        public string Put(string cmd)
        {
            Step("Put " + cmd);
            return Algo.Put(cmd);
        }

        /// <summary>The job on the chip in the socket; readPages > 0 runs the read operations over that many user pages.</summary>
        public void Run(int readPages = 0)
        {
            Step("Power up");
            Algo.PowerUp.Run();
            try
            {
                RunList(Algo.PreRegionOperations);
                if (Erase && Algo.EraseOperation != null)
                    RunOne(Algo.EraseOperation, force: true);
                RunList(Algo.PreRegionOperationsSet2);
                foreach (var region in Algo.MemoryRegions)
                    RunRegion(region, readPages);
                RunList(Algo.PostRegionOperations);
                RunList(Algo.PostRegionOperationsSet2);
            }
            finally
            {
                Step("Power down");
                Algo.PowerDown.Run();
            }
        }

        private IEnumerable<object> Operations() =>
            Algo.PreRegionOperations.Concat(Algo.PreRegionOperationsSet2).Concat(Algo.PostRegionOperations)
                .Concat(Algo.PostRegionOperationsSet2).Append(Algo.EraseOperation).Cast<object>()
                .Concat(Algo.MemoryRegions.SelectMany(r => r.Operations)).Where(o => o != null);

        private void RunList(Collection<IRun> list)
        {
            foreach (var op in list)
                RunOne(op);
        }

        /// <summary>An optional step runs when enabled; a Load job runs them all, as it reads their settings.</summary>
        private void RunOne(IRun op, bool force = false)
        {
            if (op.Optional && !op.Enabled && !force && Job != EcsdJobOperation.Load)
                return;
            Step(op.Name.Trim());
            op.Run();
        }

        private void RunRegion(MemoryRegionV3 region, int readPages)
        {
            byte[] image = Image(region);
            foreach (var op in region.Operations.Where(o => !o.Optional || o.Enabled))
            {
                if (op is IProduceDataV3 reader && readPages > 0 && region.PartitionAccess == 0)
                {
                    var data = new byte[readPages * region.SliceSizeBytes];
                    Stream(region, op, data, slice => reader.Read(slice));
                    ReadBack[region.Name] = data;
                }
                else if (op is IConsumeDataV3 consumer && image != null && readPages == 0
                    && (Job != EcsdJobOperation.Load && (Job != EcsdJobOperation.Verify || !op.ModifiesDevice)))
                {
                    Chip.LoadSiteImage(region.PartitionAccess, image);
                    Stream(region, op, image, slice => { consumer.BeginWrite(slice); consumer.EndWrite(slice); });
                }
            }
        }

        /// <summary>The region's image padded with the blank state to whole minimum programming units.</summary>
        private byte[] Image(MemoryRegionV3 region)
        {
            var ranges = Algo.MemoryRanges.Where(r => r.RegionName == region.Name).ToList();
            if (ranges.Count == 0)
                return null;
            long end = ranges.Max(r => r.StartSlice * region.SliceSizeBytes + r.Data.Length);
            long unit = Math.Max(region.MinimumProgrammingSize, region.SliceSizeBytes);
            var image = new byte[(end + unit - 1) / unit * unit];
            Array.Fill(image, (byte)region.BlankState);
            foreach (var range in ranges)
                range.Data.CopyTo(image, range.StartSlice * region.SliceSizeBytes);
            return image;
        }

        private void Stream(MemoryRegionV3 region, IRegionOperation op, byte[] data, Action<IMultiSlice> each)
        {
            Step($"{region.Name}: {op.Name}");
            int slices = data.Length / region.SliceSizeBytes;
            op.BeginRange(region, 0);
            for (int first = 0; first < slices; first += SlicesPerChunk)
            {
                var slice = new Slice(Math.Min(SlicesPerChunk, slices - first), region.SliceSizeBytes, first);
                Array.Copy(data, (long)first * region.SliceSizeBytes, slice.Data, 0, slice.Data.Length);
                each(slice);
                Array.Copy(slice.Data, 0, data, (long)first * region.SliceSizeBytes, slice.Data.Length);
            }
            op.EndRange(null);
        }

        private void Step(string what) => Log.WriteLine("== " + what);

        private class Slice : IMultiSlice
        {
            public Slice(int count, int sliceSize, long offset)
            {
                NumberOfSlices = count;
                Data = new byte[count * sliceSize];
                SliceOffset = offset;
            }

            public int NumberOfSlices { get; }
            public byte[] Data { get; }
            public long SliceOffset { get; }
        }
    }
}
