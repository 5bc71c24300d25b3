/*
 * Calls EmmcAlgo450.Validate directly, with no host or chip, after Init has created the partition
 * step. Validate returns true when it added errors. A complete job gives false with an empty
 * collection, and a GPP size without NotifyDevice0x1 gives true with code 155.
 */
using System.Collections.ObjectModel;
using System.Linq;
using AlbeRo.Viper.DriverInterface.Driver;
using Emmc450;
using Xunit;

namespace Emmc450.Tests
{
    public class ValidateTests
    {
        private static (EmmcAlgo450 algo, Emmc450Ecsd52_136_156PartitionConfig partition) InitAlgo()
        {
            var algo = new EmmcAlgo450();
            algo.Init();
            // Single() also fails the test unless Init created exactly one partition step of this
            // class.
            return (algo, algo.PreRegionOperationsSet2.OfType<Emmc450Ecsd52_136_156PartitionConfig>().Single());
        }

        [Fact]
        public void CleanJobPasses()
        {
            var (algo, partition) = InitAlgo();
            partition.Enabled = true;
            partition.GenPurposePartition1Size = 2;
            partition.PartSettingCompleted = Emmc450Ecsd52_136_156PartitionConfig.SfValuePartCompleted.NotifyDevice0x1;
            var errors = new Collection<DriverValidationError>();

            Assert.False(algo.Validate(ref errors));
            Assert.Empty(errors);
        }

        [Fact]
        public void GppSizeWithoutCompletionFlagIsRefused()
        {
            var (algo, partition) = InitAlgo();
            partition.Enabled = true;
            partition.GenPurposePartition1Size = 2;
            var errors = new Collection<DriverValidationError>();

            Assert.True(algo.Validate(ref errors));
            Assert.Contains(errors, e => e.Code == 155);
        }
    }
}
