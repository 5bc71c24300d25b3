/*
 * Checks EmmcAlgo450Tos: it programs the user area and boot 1, sets eCSD index 220 to 0x01,
 * verifies by CRC and reads back through EmmcReadOperationTos. Host adds the boot 1 image only
 * when asked. This lets one test add it after Init and still expect index 220 to be set.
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
    public class TosTests
    {
        /// <summary>
        /// 6000 bytes need 12 blocks (11.7 rounded up), matching Stored(0, 0, 12) and Run(12).
        /// </summary>
        private static readonly byte[] UserImage = ProgramTests.Pattern(6000, 7);

        private static ProgrammerHost Host(SimulatedEmmc chip, EcsdJobOperation job, bool withBoot1)
        {
            var host = new ProgrammerHost(new EmmcAlgo450Tos(), chip, TextWriter.Null) { Job = job };
            host.AddImage("User Data Area", UserImage);
            if (withBoot1)
                host.AddImage("Boot Area Partition 1", ProgramTests.Pattern(512, 8));
            host.Init();
            return host;
        }

        private static SimulatedEmmc Programmed()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo450Tos());
            var host = Host(chip, EcsdJobOperation.Program, true);
            Assert.False(host.Validate());
            host.Run();
            return chip;
        }

        [Fact]
        public void ProgramsUserAndBoot1WithBoot1WriteReliability()
        {
            var chip = Programmed();

            Assert.Equal(0x01, chip.Ecsd[220]);
            Assert.Equal(UserImage, chip.Stored(0, 0, 12).Take(UserImage.Length));
            Assert.Equal(ProgramTests.Pattern(512, 8), chip.Stored(1, 0, 1));
        }

        [Fact]
        public void Boot1ImageLoadedAfterInitStillGetsWriteReliability()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo450Tos());
            var host = Host(chip, EcsdJobOperation.Program, false);
            // Added after Init, yet index 220 must still be set by the run.
            host.AddImage("Boot Area Partition 1", ProgramTests.Pattern(512, 8));

            Assert.False(host.Validate());
            host.Run();

            Assert.Equal(0x01, chip.Ecsd[220]);
        }

        [Fact]
        public void ToshibaVerifyRefusesAChangedUserByte()
        {
            var chip = Programmed();
            // Flips bit 0 of byte 100 in block 3, which is image byte 3 × 512 + 100 = 1636. The
            // verify host carries no boot image and still fails with the CRC mismatch code.
            chip.Blocks[0][3][100] ^= 0x01;
            var host = Host(chip, EcsdJobOperation.Verify, false);

            var e = Assert.Throws<ViperException>(() => host.Run());
            Assert.Equal(ErrorCodes.FailVerificationCrcMistmatch, e.Code);
        }

        [Fact]
        public void AlgoReadReadsTheUserImageThroughTheToshibaRead()
        {
            var chip = Programmed();
            var host = Host(chip, EcsdJobOperation.Program, false);

            Assert.Equal("ok", host.Put("algo_read"));
            host.Run(12);

            // After algo_read, the user region's second operation is the Toshiba read, and
            // ReadBack holds the programmed image.
            Assert.IsType<EmmcReadOperationTos>(host.Algo.User.Operations[1]);
            Assert.Equal(UserImage, host.ReadBack["User Data Area"].Take(UserImage.Length));
        }
    }
}
