/*
 * Tests the text commands ProgrammerHost.Put passes to the algo, and a chip saved to disk and
 * loaded back. algo_read turns the job into a read, so a later Run fills ReadBack. An unknown
 * command returns a message and leaves parameters and steps as they were.
 */
using System;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using Xunit;

namespace Emmc450.Tests
{
    public class PutTests
    {
        [Fact]
        public void AlgoReadSwitchesTheJobToReadingAndPrintsTheEcsd()
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null) { Job = EcsdJobOperation.Program };
            host.Init();

            // algo_read clears JobType to _Default and sets LoadType to ReadToDevice even though
            // the job was Program.
            Assert.Equal("ok", host.Put("algo_read"));
            Assert.Equal(EcsdJobOperation._Default, host.Algo.Parameters.JobType);
            Assert.Equal(LoadOperationFlag.ReadToDevice, host.Algo.Parameters.LoadType);

            host.Set("EmmcAlgo450ReadEcsd", "Enabled", "true");
            // The eCSD dump goes to Console, not the host's writer. Console.Out is therefore
            // swapped here and restored in finally, so later tests write to the real console
            // again.
            var console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try { host.Run(1); }
            finally { Console.SetOut(console); }
            Assert.Contains("FULL eCSD DATA", log.ToString());
        }

        [Fact]
        public void UnknownCommandChangesNothing()
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null) { Job = EcsdJobOperation.Verify };
            host.Init();

            Assert.Equal("unknown command", host.Put("algo_erase"));
            Assert.Equal(EcsdJobOperation.Verify, host.Algo.Parameters.JobType);
            // The first step in PreRegionOperationsSet2 is still disabled, as Init left it.
            Assert.False(host.Algo.PreRegionOperationsSet2.First().Enabled);
        }

        [Fact]
        public void ChipProgrammedInOneRunIsReadBackInTheNext()
        {
            var image = ProgramTests.Pattern(5000, 4);
            // The second host starts from a chip loaded from this file, not from the same object.
            var file = Path.GetTempFileName();
            var first = new ProgrammerHost(new EmmcAlgo450(), new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null);
            first.AddImage("User Data Area", image);
            first.Init();
            first.Run();
            first.Chip.Save(file);

            var second = new ProgrammerHost(new EmmcAlgo450(), SimulatedEmmc.Load(file), TextWriter.Null);
            second.Init();
            second.Put("algo_read");
            // The argument matches the image size in 512-byte blocks rounded up: 5000 bytes gives
            // 10 here, and 6000 bytes gives 12 in TosTests.
            second.Run(10);
            File.Delete(file);

            Assert.Equal(image, second.ReadBack["User Data Area"].Take(image.Length));
        }
    }
}
