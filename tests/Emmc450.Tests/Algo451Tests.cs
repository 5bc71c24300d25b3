/*
 * Runs each 451-family algo through ProgrammerHost against a SimulatedEmmc and checks which
 * partition-config step it accepts. Host builds the chip with a chosen value at eCSD index 160,
 * loads a user image and calls Init before setting the partition step's fields by class name.
 * Those steps sit in the lists Init fills. Validate returning false means it collected no errors.
 * Run then writes the layout and data, or throws a ViperException when the step rejects the chip.
 */
using System;
using System.Collections.ObjectModel;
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
    public class Algo451Tests
    {
        private static ProgrammerHost Host(EmmcAlgo algo, byte partitioningSupport, string partitionClass, string gpp1Size)
        {
            var chip = new SimulatedEmmc(algo);
            // The theory pairs 0x07 with the enhancement-capable step class and 0x05 with the
            // NoEnhancement class.
            chip.Ecsd[160] = partitioningSupport;
            var host = new ProgrammerHost(algo, chip, TextWriter.Null);
            host.AddImage("User Data Area", ProgramTests.Pattern(2000, 5));
            host.Init();
            host.Set(partitionClass, "Enabled", "true");
            host.Set(partitionClass, "GenPurposePartition1Size", gpp1Size);
            host.Set(partitionClass, "PartSettingCompleted", "NotifyDevice0x1");
            return host;
        }

        [Theory]
        [InlineData(typeof(EmmcAlgo451), 0x07, "Emmc450Ecsd52_136_156PartitionConfig")]
        [InlineData(typeof(EmmcAlgo451NoEnhancement), 0x05, "Emmc450Ecsd52_136_156PartitionConfigNoEnhancement")]
        [InlineData(typeof(EmmcAlgo451NoExtAttribute), 0x07, "Emmc450Ecsd52_136_156PartitionConfig")]
        [InlineData(typeof(EmmcAlgo451PartitionOnly), 0x05, "Emmc450Ecsd52_136_156PartitionConfigNoEnhancement")]
        public void ProgramsItsPart(Type algoType, byte partitioningSupport, string partitionClass)
        {
            // Every case asks for a GPP1 size of 2, which is why index 143 is expected to read 2
            // afterwards.
            var host = Host((EmmcAlgo)Activator.CreateInstance(algoType), partitioningSupport, partitionClass, "2");

            Assert.False(host.Validate());
            host.Run();

            Assert.Equal(2, host.Chip.Ecsd[143]);
            Assert.Equal(1, host.Chip.Ecsd[155]);
            // Stored(0, 0, 4) returns the first 4 blocks of area 0, which is 4 × 512 = 2048 bytes.
            // Take(2000) trims the part past the image.
            Assert.Equal(ProgramTests.Pattern(2000, 5), host.Chip.Stored(0, 0, 4).Take(2000));
        }

        [Fact]
        public void NoEnhancementPartitionStepRefusesAChipWithEnhancementSupport()
        {
            var host = Host(new EmmcAlgo451NoEnhancement(), 0x07, "Emmc450Ecsd52_136_156PartitionConfigNoEnhancement", "2");

            // 0x07 has bit 1 (value 2) set where 0x05 does not, and the NoEnhancement step throws
            // naming eCSD[160]. Index 143 still reads 0, so the refusal comes before any layout
            // write.
            var e = Assert.Throws<ViperException>(() => host.Run());
            Assert.Contains("eCSD[160]", e.Message);
            Assert.Equal(0, host.Chip.Ecsd[143]);
        }

        [Fact]
        public void PartitionOnlyRefusesAnEnhancedUserArea()
        {
            var host = Host(new EmmcAlgo451PartitionOnly(), 0x05, "Emmc450Ecsd52_136_156PartitionConfigNoEnhancement", "2");
            host.Set("Emmc450Ecsd52_136_156PartitionConfigNoEnhancement", "EnhUserDataAreaSize", "1");
            host.Set("Emmc450Ecsd52_136_156PartitionConfigNoEnhancement", "EnhUSerAttr", "Enhanced");

            // The enhanced user area size and attribute make Validate report code 140 for the
            // partition-only algo.
            Assert.True(host.Validate());
            Assert.Contains(host.Errors, e => e.Code == 140);
        }
    }
}
