/*
 * Drives EmmcAlgo450's eCSD setting steps through Program, Verify and Load runs on one chip. It
 * then checks Validate's error list and an image for an area the chip lacks. Host applies each
 * setting after Init from a "Class.Property=Value" string, so tests can list settings as plain
 * text.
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
    /// <summary>The eCSD byte settings, power-down notification and image checks EmmcAlgo450 runs around its regions.</summary>
    public class SettingTests
    {
        private static ProgrammerHost Host(SimulatedEmmc chip, EcsdJobOperation job, params string[] settings)
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), chip, TextWriter.Null) { Job = job };
            host.Init();
            foreach (var setting in settings)
            {
                // Splitting on both '.' and '=' gives three parts. For example,
                // "EmmcEcsd162ResetPinConfig.RstFunction=1" becomes class, property and "1".
                var parts = setting.Split('.', '=');
                host.Set(parts[0], parts[1], parts[2]);
            }
            return host;
        }

        /// <summary>
        /// The same array is replayed for Verify, so that run compares the chip against exactly
        /// what Program wrote.
        /// </summary>
        private static readonly string[] BootSettings =
        {
            "EmmcEcsd177_178_179BootConfig.Enabled=true", "EmmcEcsd177_178_179BootConfig.BootPartitionConfig=0x48",
            "EmmcEcsd162ResetPinConfig.Enabled=true", "EmmcEcsd162ResetPinConfig.RstFunction=1",
            "EmmcPowerDownNotificationSetup.Enabled=true",
        };

        [Fact]
        public void ProgramWritesSettingsThenVerifyAndLoadReadThemBack()
        {
            var chip = new SimulatedEmmc(new EmmcAlgo450());
            Host(chip, EcsdJobOperation.Program, BootSettings).Run();
            Assert.Equal(0x48, chip.Ecsd[179]);
            Assert.Equal(1, chip.Ecsd[162]);
            // The power-down notification setup leaves 0x02 at index 34.
            Assert.Equal(0x02, chip.Ecsd[34]);

            Host(chip, EcsdJobOperation.Verify, BootSettings).Run();

            // Load with no settings reads the boot step back from the chip.
            var load = Host(chip, EcsdJobOperation.Load);
            load.Run();
            var boot = load.Algo.PreRegionOperationsSet2.OfType<EmmcEcsd177_178_179BootConfig>().Single();
            Assert.True(boot.Enabled);
            Assert.Equal(0x48, boot.BootPartitionConfig);

            // Index 163 was never written by Program, so Verify throws naming that byte.
            var other = Host(chip, EcsdJobOperation.Verify, "EmmcEcsd163BkopsEnable.Enabled=true", "EmmcEcsd163BkopsEnable.BkopsEnable=1");
            var e = Assert.Throws<ViperException>(() => other.Run());
            Assert.Contains("eCSD[163] does not match", e.Message);
        }

        [Fact]
        public void ValidateCollectsEveryError()
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null);
            // 40000 blocks for GPP1 and 0x2001 (8193) blocks for boot 1 add to the bad inputs
            // below. Validate must report codes 143, 155, 102 and 179 together, not stop at the
            // first.
            host.AddImage("General User Partition 1 (max. size)", new byte[40000 * 512]);
            host.AddImage("Boot Area Partition 1", new byte[0x2001 * 512]);
            host.Init();
            host.Set("Emmc450Ecsd52_136_156PartitionConfig", "Enabled", "true");
            host.Set("Emmc450Ecsd52_136_156PartitionConfig", "GenPurposePartition1Size", "1");
            host.Set("EmmcEcsd177_178_179BootConfig", "BootPartitionConfig", "0x07");

            Assert.True(host.Validate());
            var codes = host.Errors.Select(e => e.Code).ToList();
            Assert.Contains(143, codes);
            Assert.Contains(155, codes);
            Assert.Contains(102, codes);
            Assert.Contains(179, codes);
        }

        [Fact]
        public void ImageForAPartitionTheChipLacksFailsTheRun()
        {
            var host = new ProgrammerHost(new EmmcAlgo450(), new SimulatedEmmc(new EmmcAlgo450()), TextWriter.Null);
            host.AddImage("General User Partition 1 (max. size)", new byte[512]);
            host.Init();

            // A one-block GPP1 image on a chip with no GPP1 layout only adds a "Note:" entry, and
            // Validate still returns false. The failure comes at Run, as ImageTooLarge.
            Assert.False(host.Validate());
            Assert.Contains(host.Errors, e => e.Message.StartsWith("Note:"));
            var e = Assert.Throws<ViperException>(() => host.Run());
            Assert.Equal(ErrorCodes.ImageTooLarge, e.Code);
        }
    }
}
