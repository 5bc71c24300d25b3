// The start: does the host's part for one algo on one chip, through ProgrammerHost.
using System;
using System.Collections.Generic;
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using ViperExceptions;

static class Program
{
    /// <summary>
    /// Every argument error throws with this text as its message, so a missing class name or a
    /// missing option value prints the whole usage line through the first catch and ends with exit
    /// code 2.
    /// </summary>
    private const string Usage = "usage: <AlgoClass> [--chip FILE] [--ecsd IDX=VAL] [--job Program|Verify|Load|Ignore] " +
        "[--set Operation.Property=value]... [--user FILE] [--boot1 FILE] [--boot2 FILE] [--gpp1..--gpp4 FILE] [--erase] " +
        "[--put algo_read|algo_lfm --pages N --out FILE]";

    /// <summary>
    /// Maps each image option to the region name passed to host.AddImage with the file's bytes. The
    /// option switch falls through to this table, so an option found in neither place is rejected
    /// as unknown.
    /// </summary>
    private static readonly Dictionary<string, string> Regions = new Dictionary<string, string>
    {
        ["--user"] = "User Data Area",
        ["--boot1"] = "Boot Area Partition 1",
        ["--boot2"] = "Boot Area Partition 2",
        ["--gpp1"] = "General User Partition 1 (max. size)",
        ["--gpp2"] = "General User Partition 2 (max. size)",
        ["--gpp3"] = "General User Partition 3 (max. size)",
        ["--gpp4"] = "General User Partition 4 (max. size)",
    };

    /// <summary>
    /// Exit code 2 means a bad argument or a file or format error during setup, 1 means failed
    /// validation or a ViperException, and 0 means success. The finally block also runs for the 1
    /// and 0 returns, so the eCSD dump and the chip save happen even when validation fails.
    /// </summary>
    static int Main(string[] args)
    {
        ProgrammerHost host;
        string chipFile = null, put = null, outFile = null;
        int pages = 0;
        try
        {
            if (args.Length == 0)
                throw new ArgumentException(Usage);
            // The class name is looked up in the assembly that holds EmmcAlgo450, with "Emmc450."
            // put in front; for example, "EmmcAlgo450" resolves to Emmc450.EmmcAlgo450.
            var type = typeof(EmmcAlgo450).Assembly.GetType("Emmc450." + args[0]);
            if (type == null || !typeof(EmmcAlgo).IsAssignableFrom(type))
                throw new ArgumentException($"no algo class '{args[0]}'");
            var algo = (EmmcAlgo)Activator.CreateInstance(type);
            var opt = new List<(string, string)>();
            // --erase is the only option without a value. Every other option takes the next
            // argument, and a last option with no argument after it throws the usage error.
            for (int i = 1; i < args.Length; i++)
                opt.Add(args[i] == "--erase" ? (args[i], null) : (args[i], i + 1 < args.Length ? args[++i] : throw new ArgumentException(Usage)));

            // When --chip is absent, Find returns a default tuple, so chipFile is null.
            chipFile = opt.Find(o => o.Item1 == "--chip").Item2;
            // A path that does not exist yet gives a fresh chip, and the finally block saves it to
            // that path. A later run with the same --chip path then continues from the saved
            // state.
            var chip = chipFile != null && File.Exists(chipFile) ? SimulatedEmmc.Load(chipFile) : new SimulatedEmmc(algo);
            host = new ProgrammerHost(algo, chip);
            var settings = new List<string>();
            // Options are applied in command-line order, all before host.Init. So --ecsd edits the
            // chip's eCSD before Init runs.
            foreach (var (name, value) in opt)
            {
                switch (name)
                {
                    case "--chip": break;
                    case "--ecsd":
                        var (index, val) = Split(value, '=');
                        // A "0x" prefix selects base 16, otherwise base 10; "--ecsd 179=0x48"
                        // stores 72 in Ecsd[179]. The byte cast keeps only the low 8 bits, so 300
                        // becomes 44.
                        chip.Ecsd[int.Parse(index)] = (byte)Convert.ToInt32(val, val.StartsWith("0x") ? 16 : 10);
                        break;
                    case "--job": host.Job = Enum.Parse<EcsdJobOperation>(value); break;
                    // --set values are held back and applied only after host.Init, in their
                    // command-line order.
                    case "--set": settings.Add(value); break;
                    case "--erase": host.Erase = true; break;
                    case "--put": put = value; break;
                    case "--pages": pages = int.Parse(value); break;
                    case "--out": outFile = value; break;
                    default:
                        if (!Regions.TryGetValue(name, out var region))
                            throw new ArgumentException($"unknown option '{name}'");
                        host.AddImage(region, File.ReadAllBytes(value));
                        break;
                }
            }
            host.Init();
            foreach (var setting in settings)
            {
                // Both splits are at the first separator, so "Erase.Enabled=true" gives operation
                // "Erase", property "Enabled" and value "true". A target of "A.B.C" gives
                // operation "A" and property "B.C".
                var (target, value) = Split(setting, '=');
                var (operation, property) = Split(target, '.');
                host.Set(operation, property, value);
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IOException || e is NotSupportedException)
        {
            Console.Error.WriteLine(e.Message);
            return 2;
        }

        try
        {
            // A true result from Validate ends the run with exit code 1 before Put or Run is
            // called.
            if (host.Validate())
                return 1;
            if (put != null)
                Console.WriteLine($"Put(\"{put}\") returned: {host.Put(put) ?? "null"}");
            // The page count is passed on only together with --put; otherwise it is 0.
            host.Run(put != null ? pages : 0);
            // Only the "User Data Area" read-back is written to the --out file; when it has no
            // entry, nothing is written.
            if (outFile != null && host.ReadBack.TryGetValue("User Data Area", out var data))
                File.WriteAllBytes(outFile, data);
            return 0;
        }
        catch (ViperException e)
        {
            Console.WriteLine($"FAILED ({e.Code}): {e.Message}");
            return 1;
        }
        finally
        {
            // The three hex dumps take (array, offset, length), covering bytes 52-53, 136-156 and
            // 160-179.
            var ecsd = host.Chip.Ecsd;
            Console.WriteLine($"eCSD[52-53]   {Convert.ToHexString(ecsd, 52, 2)}");
            Console.WriteLine($"eCSD[136-156] {Convert.ToHexString(ecsd, 136, 21)}");
            Console.WriteLine($"eCSD[160-179] {Convert.ToHexString(ecsd, 160, 20)}");
            if (chipFile != null)
                host.Chip.Save(chipFile);
        }
    }

    private static (string, string) Split(string text, char at)
    {
        int i = text.IndexOf(at);
        // A result of i <= 0 rejects both a missing separator and an empty left side. The right
        // side may be empty: "5=" gives ("5", "").
        if (i <= 0)
            throw new ArgumentException($"expected '{at}' in '{text}'");
        return (text.Substring(0, i), text.Substring(i + 1));
    }
}
