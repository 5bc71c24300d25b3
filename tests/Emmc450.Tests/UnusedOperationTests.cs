/*
 * Builds partition and cache steps by hand from the initialized algo's SdApi, Parameters, EmmcEcsd
 * and power callbacks. It appends them to PreRegionOperationsSet2 and runs the default Program
 * job. Host accepts a prepared chip, so the cache test can use one whose eCSD refuses the cache.
 */
using System.IO;
using AlbeRo.Viper.DriverInterface.Driver;
using eMMC;
using Emmc450;
using SdPhy;
using ViperExceptions;
using Xunit;

namespace Emmc450.Tests
{
    /// <summary>Operation classes no algo creates, each run on the chip as an algo would join it.</summary>
    public class UnusedOperationTests
    {
        private static ProgrammerHost Host(SimulatedEmmc chip = null)
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), chip ?? new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null);
            host.Init();
            return host;
        }

        [Fact]
        public void SkipPreCheckProgramsAGppLayout()
        {
            var host = Host();
            var algo = host.Algo;
            // Properties are set after construction. Of the partition sizes, only GPP2 is non-zero
            // here.
            var op = new Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck(algo.SdApi, algo.Parameters, algo.EmmcEcsd, algo.PowerDown, algo.PowerUp, algo.PreRegionOperations[0])
            {
                Enabled = true,
                GenPurposePartition2Size = 3,
                PartSettingCompleted = Emmc450Ecsd52_136_156PartitionConfigSkipPreCheck.SfValuePartCompleted.NotifyDevice0x1,
            };
            // Appended after Init, so it joins the steps Init already placed in the list.
            algo.PreRegionOperationsSet2.Add(op);

            host.Run();

            // GPP2 size 3 lands at index 146 and the completion flag at 155, and the chip reports
            // the layout applied.
            Assert.Equal(3, host.Chip.Ecsd[146]);
            Assert.Equal(1, host.Chip.Ecsd[155]);
            Assert.True(host.Chip.LayoutApplied);
        }

        [Fact]
        public void No154to143ProgramsAnEnhancedUserAreaAndCompletes()
        {
            var host = Host();
            var algo = host.Algo;
            var op = new Emmc450Ecsd52_136_156_No154to143PartitionConfig(algo.SdApi, algo.Parameters, algo.EmmcEcsd, algo.PowerDown, algo.PowerUp, algo.PreRegionOperations[0])
            {
                Enabled = true,
                EnhUserDataAreaSize = 2,
                EnhUSerAttr = Emmc450Ecsd52_136_156_No154to143PartitionConfig.SfValueEnhUser.Enhanced,
                PartSettingCompleted = Emmc450Ecsd52_136_156_No154to143PartitionConfig.SfValuePartCompleted.NotifyDevice0x1,
            };
            algo.PreRegionOperationsSet2.Add(op);

            host.Run();

            // Enhanced size 2 is at index 140, the attribute is 1 at 156, and the completion flag
            // is at 155.
            Assert.Equal(2, host.Chip.Ecsd[140]);
            Assert.Equal(1, host.Chip.Ecsd[156]);
            Assert.Equal(1, host.Chip.Ecsd[155]);
        }

        [Fact]
        public void EnableCacheSetsCacheControlAndFailsWhenRefused()
        {
            var host = Host();
            host.Algo.PreRegionOperationsSet2.Add(new EmmcEnableCache(host.Algo.SdApi, host.Algo.Parameters, host.Algo.EmmcEcsd));
            host.Run();
            // A default chip accepts the cache, leaving index 33 at 1.
            Assert.Equal(1, host.Chip.Ecsd[33]);

            var chip = new SimulatedEmmc(new EmmcAlgo450());
            // With indices 249 and 250 zeroed, the same step makes Run throw
            // SdProgamrOperationFailed.
            chip.Ecsd[249] = chip.Ecsd[250] = 0;
            var refusing = Host(chip);
            refusing.Algo.PreRegionOperationsSet2.Add(new EmmcEnableCache(refusing.Algo.SdApi, refusing.Algo.Parameters, refusing.Algo.EmmcEcsd));
            var e = Assert.Throws<ViperException>(() => refusing.Run());
            Assert.Equal(ErrorCodes.SdProgamrOperationFailed, e.Code);
        }
    }
}
