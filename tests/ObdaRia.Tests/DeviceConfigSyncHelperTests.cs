/*
 * The rules the config sync on connect rests on: the config folder fingerprint and when the user
 * is asked.
 */
using ObdaRia.ModelView;
using ObdaRia.utilities;
using Xunit;

namespace ObdaRia.Tests
{
    public class DeviceConfigSyncHelperTests
    {
        [Fact]
        public void FingerprintFollowsKeyFilesOnly()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fp-" + Guid.NewGuid().ToString("N"));
            Assert.Equal("", DeviceConfigSyncHelper.ComputeConfigFingerprint(dir));

            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "profile_1_key_1.txt"), "Alias=A");
            string first = DeviceConfigSyncHelper.ComputeConfigFingerprint(dir);
            Assert.NotEqual("", first);

            File.WriteAllText(Path.Combine(dir, "notes.txt"), "ignored");
            File.WriteAllText(Path.Combine(dir, "profile_1_key_1.png"), "ignored");
            Assert.Equal(first, DeviceConfigSyncHelper.ComputeConfigFingerprint(dir));

            File.WriteAllText(Path.Combine(dir, "profile_1_key_1.txt"), "Alias=B");
            Assert.NotEqual(first, DeviceConfigSyncHelper.ComputeConfigFingerprint(dir));
        }

        private static ConfigSyncAnalysis Analysis(ConfigSyncStatus status) =>
            new ConfigSyncAnalysis { Status = status, DeviceFingerprint = "DEV", PcFingerprint = "PC" };

        private static DeviceSyncStateEntry Cached(string device, string pc, ConfigSyncResolution resolution) =>
            new DeviceSyncStateEntry { DeviceFingerprint = device, PcFingerprint = pc, Resolution = resolution };

        [Fact]
        public void ShouldPromptRules()
        {
            Assert.False(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.InSync), null));
            Assert.False(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.DeviceEmpty), null));
            Assert.False(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.NoDeviceVolume), null));

            Assert.True(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.Conflict), null));
            Assert.True(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.PcMissing), null));

            // Keeping the PC copy holds while the device is unchanged, whatever the PC side does.
            Assert.False(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.Conflict), Cached("DEV", "OLD", ConfigSyncResolution.KeptPc)));
            Assert.True(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.Conflict), Cached("NEW", "PC", ConfigSyncResolution.KeptPc)));

            // Any answer to the same pair is not asked again; a changed pair is.
            Assert.False(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.Conflict), Cached("DEV", "PC", ConfigSyncResolution.Declined)));
            Assert.True(DeviceConfigSyncHelper.ShouldPrompt(Analysis(ConfigSyncStatus.Conflict), Cached("DEV", "OLD", ConfigSyncResolution.Declined)));
        }
    }
}
