/*
 * Settings written to the per-user settings file and read back by a new instance.
 */
using ObdaRia.ModelView;
using Xunit;

namespace ObdaRia.Tests
{
    /// <summary>
    /// Saves several settings, records a sync state for one device, then checks that a new instance
    /// loads all of them. SetSyncState is called after Save, so its entry must reach the file by
    /// itself.
    /// </summary>
    public class SettingsTests
    {
        [Fact]
        public void SavedSettingsLoadBackWithSyncState()
        {
            var settings = new Settings();
            settings.Load();
            settings.Ssid = "home";
            settings.Pw = "secret";
            settings.RgbMode = 4;
            settings.ShowGettingStartedWizardOnStartup = false;
            settings.Save();
            settings.SetSyncState("DEV1", "dev-fp", "pc-fp", ConfigSyncResolution.KeptPc);

            var loaded = new Settings();
            loaded.Load();
            Assert.Equal("home", loaded.Ssid);
            Assert.Equal("secret", loaded.Pw);
            Assert.Equal(4, loaded.RgbMode);
            Assert.False(loaded.ShowGettingStartedWizardOnStartup);
            DeviceSyncStateEntry entry = loaded.GetSyncState("DEV1");
            Assert.Equal("dev-fp", entry.DeviceFingerprint);
            Assert.Equal("pc-fp", entry.PcFingerprint);
            Assert.Equal(ConfigSyncResolution.KeptPc, entry.Resolution);
            // A device with no recorded sync state gives null, not an empty entry.
            Assert.Null(loaded.GetSyncState("OTHER"));
        }
    }
}
