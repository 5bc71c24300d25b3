/*
 * Covers EmmcAlgo450 end to end on a SimulatedEmmc. A Program run writes the partition layout and
 * the images for the user, boot 1 and GPP 1 areas, and later runs on the same chip test
 * re-programming, Verify and Load. Programmed builds that shared starting chip, and Layout sets
 * the partition step fields by name with the completion flag last. In these assertions
 * Stored(area, firstBlock, count) uses area 0 for the user image, 1 for boot 1 and 4 for GPP 1.
 */
using System;
using System.IO;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using ViperExceptions;
using Xunit;
using PC = Emmc450.Emmc450Ecsd52_136_156PartitionConfig;

namespace Emmc450.Tests
{
    public class ProgramTests
    {
        private const string Partition = "Emmc450Ecsd52_136_156PartitionConfig";

        /// <summary>
        /// Byte i is (i * 7 + seed) cut to 8 bits, so seed 5 gives 5, 12, 19, … and i = 36 wraps to
        /// 257 − 256 = 1. Different seeds give different data of the same length.
        /// </summary>
        internal static byte[] Pattern(int length, int seed) =>
            Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();

        private static ProgrammerHost Host(SimulatedEmmc chip, EcsdJobOperation job, params (string region, byte[] data)[] images)
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), chip, TextWriter.Null) { Job = job };
            foreach (var (region, data) in images)
                host.AddImage(region, data);
            host.Init();
            return host;
        }

        /// <summary>
        /// Uses an enhanced user area of 1 and the given GPP1 size. On a verify host the same calls
        /// describe the layout the chip must already have.
        /// </summary>
        private static void Layout(ProgrammerHost host, uint gpp1Size)
        {
            host.Set(Partition, "Enabled", "true");
            host.Set(Partition, "EnhUserDataAreaSize", "1");
            host.Set(Partition, "EnhUSerAttr", "Enhanced");
            host.Set(Partition, "GenPurposePartition1Size", gpp1Size.ToString());
            host.Set(Partition, "PartSettingCompleted", "NotifyDevice0x1");
        }

        private static readonly byte[] UserImage = Pattern(3000, 1);
        private static readonly byte[] BootImage = Pattern(1024, 2);
        private static readonly byte[] GppImage = Pattern(700, 3);

        /// <summary>
        /// Programs a fresh chip with all three images and GPP1 = 1, giving each test an already
        /// partitioned chip.
        /// </summary>
        private static SimulatedEmmc Programmed()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo450());
            var host = Host(chip, EcsdJobOperation.Program,
                ("User Data Area", UserImage), ("Boot Area Partition 1", BootImage), ("General User Partition 1 (max. size)", GppImage));
            Layout(host, 1);
            Assert.False(host.Validate());
            host.Run();
            return chip;
        }

        [Fact]
        public void ProgramWritesLayoutAndData()
        {
            var chip = Programmed();

            // The 3000-byte user image spans 6 blocks. The 1024-byte boot image fills exactly 2,
            // so it is compared without Take. The 700-byte GPP image needs 2 blocks, trimmed.
            Assert.Equal(UserImage, chip.Stored(0, 0, 6).Take(UserImage.Length));
            Assert.Equal(BootImage, chip.Stored(1, 0, 2));
            Assert.Equal(GppImage, chip.Stored(4, 0, 2).Take(GppImage.Length));
            // Enhanced size 1 is at index 140 and GPP1 size at 143. The attribute and the
            // completion flag are both 0x01, at 156 and 155.
            Assert.Equal(1, chip.Ecsd[140]);
            Assert.Equal(1, chip.Ecsd[143]);
            Assert.Equal(0x01, chip.Ecsd[156]);
            Assert.Equal(0x01, chip.Ecsd[155]);
            Assert.True(chip.LayoutApplied);
        }

        [Fact]
        public void SecondProgramRunWithSameLayoutOnlyPowerCycles()
        {
            var chip = Programmed();
            var host = Host(chip, EcsdJobOperation.Program, ("User Data Area", UserImage));
            Layout(host, 1);

            // The chip already holds this layout. The test checks only that Run does not throw and
            // that index 143 still reads 1.
            host.Run();

            Assert.Equal(1, chip.Ecsd[143]);
        }

        [Fact]
        public void VerifyJobRefusesAnotherLayout()
        {
            var chip = Programmed();
            var host = Host(chip, EcsdJobOperation.Verify);
            // GPP1 size 2 against the chip's 1, so the verify run must throw with the write/read
            // mismatch code.
            Layout(host, 2);

            var e = Assert.Throws<ViperException>(() => host.Run());
            Assert.Equal(ErrorCodes.VenusDataWriteReadMismatch, e.Code);
            Assert.Contains("General Purpose Partition 1 size does not match", e.Message);
        }

        [Fact]
        public void VerifyJobChecksLayoutAndData()
        {
            var chip = Programmed();
            var host = Host(chip, EcsdJobOperation.Verify, ("User Data Area", UserImage));
            Layout(host, 1);
            host.Run();

            // Seed 9 differs from the programmed seed 1 at byte 0 (9 against 1), so the mismatch
            // is reported on page 0.
            var other = Host(chip, EcsdJobOperation.Verify, ("User Data Area", Pattern(3000, 9)));
            Layout(other, 1);
            var e = Assert.Throws<ViperException>(() => other.Run());
            Assert.Contains("Verify - Page: 0", e.Message);
        }

        [Fact]
        public void LoadJobReadsLayoutBack()
        {
            var chip = Programmed();
            var host = Host(chip, EcsdJobOperation.Load);

            host.Run();

            // After Load, the partition step's properties equal what Layout set in Programmed.
            var partition = host.Algo.PreRegionOperationsSet2.OfType<PC>().Single();
            Assert.True(partition.Enabled);
            Assert.Equal(1u, partition.GenPurposePartition1Size);
            Assert.Equal(1u, partition.EnhUserDataAreaSize);
            Assert.Equal(PC.SfValueEnhUser.Enhanced, partition.EnhUSerAttr);
            Assert.Equal(PC.SfValuePartCompleted.NotifyDevice0x1, partition.PartSettingCompleted);
        }

        [Fact]
        public void ForeignChipIsRefused()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo450());
            // Inverting one CID byte makes Run throw DeviceIdMismatch. The first user block stays
            // all zero, so the identity check happens before any write.
            chip.Cid[3] ^= 0xFF;
            var host = Host(chip, EcsdJobOperation.Program, ("User Data Area", UserImage));

            var e = Assert.Throws<ViperException>(() => host.Run());
            Assert.Equal(ErrorCodes.DeviceIdMismatch, e.Code);
            Assert.Equal(new byte[512], chip.Stored(0, 0, 1));
        }
    }
}
