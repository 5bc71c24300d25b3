/*
 * Exercises the CRC variants of the 451 algos. One programs a layout and image, one must be given
 * an explicit job type, and one programs a chip and then catches a flipped bit on a later Verify
 * run. Host takes the chip from the caller so that a second host can verify what a first one
 * wrote. It sets the partition step only when a class name is passed.
 */
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using ViperExceptions;
using Xunit;

namespace Emmc450.Tests
{
    public class CrcAlgoTests
    {
        /// <summary>
        /// 3000 bytes fill 5.86 blocks of 512, hence the 6-block reads trimmed back to
        /// Image.Length.
        /// </summary>
        private static readonly byte[] Image = ProgramTests.Pattern(3000, 6);

        private static ProgrammerHost Host(EmmcAlgo algo, SimulatedEmmc chip, EcsdJobOperation job, string partitionClass = null)
        {
            // Job is set in the initializer, so it is in place before AddImage and Init run.
            var host = new ProgrammerHost(algo, chip, TextWriter.Null) { Job = job };
            host.AddImage("User Data Area", Image);
            host.Init();
            if (partitionClass != null)
            {
                host.Set(partitionClass, "Enabled", "true");
                host.Set(partitionClass, "GenPurposePartition1Size", "1");
                host.Set(partitionClass, "PartSettingCompleted", "NotifyDevice0x1");
            }
            return host;
        }

        [Fact]
        public void Algo451CrcProgramsItsPart()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo451Crc());
            var host = Host(new EmmcAlgo451Crc(), chip, EcsdJobOperation.Program, "Emmc450Ecsd52_136_156PartitionConfig");

            Assert.False(host.Validate());
            host.Run();

            // Index 143 holds GPP1 size 1, index 155 holds the completion flag, and the CRC algo's
            // run also leaves 1 at index 185.
            Assert.Equal(1, chip.Ecsd[143]);
            Assert.Equal(1, chip.Ecsd[155]);
            Assert.Equal(1, chip.Ecsd[185]);
            Assert.Equal(Image, chip.Stored(0, 0, 6).Take(Image.Length));
        }

        [Fact]
        public void Algo451CrcNeedsAJobType()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo451Crc());

            // _Default leaves the job unset and Validate reports code 112. The same setup with
            // Verify passes.
            var unset = Host(new EmmcAlgo451Crc(), chip, EcsdJobOperation._Default);
            Assert.True(unset.Validate());
            Assert.Contains(unset.Errors, e => e.Code == 112);

            Assert.False(Host(new EmmcAlgo451Crc(), chip, EcsdJobOperation.Verify).Validate());
        }

        [Fact]
        public void NoEnhancmentCrcProgramsAndChecksByCrc32()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo451NoEnhancmentCrc());
            // 0x05 is the value the NoEnhancement steps accept, as in Algo451Tests.
            chip.Ecsd[160] = 0x05;
            var host = Host(new EmmcAlgo451NoEnhancmentCrc(), chip, EcsdJobOperation.Program, "Emmc450Ecsd52_136_156PartitionConfigNoEnhancement");
            Assert.False(host.Validate());
            host.Run();
            Assert.Equal(Image, chip.Stored(0, 0, 6).Take(Image.Length));
            Assert.Equal(1, chip.Ecsd[143]);

            // Flips bit 4 of byte 7 in block 1 of area 0, which is image byte 519. The verify run
            // below must therefore fail with a message naming CRC32.
            chip.Blocks[0][1][7] ^= 0x10;
            // Reuses the programmed chip and sets no partition step.
            var verify = Host(new EmmcAlgo451NoEnhancmentCrc(), chip, EcsdJobOperation.Verify);
            var e = Assert.Throws<ViperException>(() => verify.Run());
            Assert.Contains("CRC32", e.Message);
        }
    }
}
