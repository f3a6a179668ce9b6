/*
 * The dynamic profile rules: swapping two profiles' rules, and matching a window caption.
 */
using ObdaRia.ModelView;
using Xunit;

namespace ObdaRia.Tests
{
    public class DynamicProfileConfigsTests
    {
        private static string NewDeviceId() => "dpc-" + Guid.NewGuid().ToString("N");

        [Fact]
        public void SwapProfileIdsMovesRulesAndSaves()
        {
            string dev = NewDeviceId();
            var configs = new DynamicProfileConfigs(dev);
            configs.Update(1, "Editor", new[] { "Notepad" });
            configs.Update(2, "Game", new[] { "Halo" });
            configs.Update(3, "Mail", new[] { "Outlook" });

            configs.SwapProfileIds(1, 2);

            var reloaded = new DynamicProfileConfigs(dev);
            Assert.Equal(2, reloaded.FindProfileByCaption("Notepad"));
            Assert.Equal(1, reloaded.FindProfileByCaption("Halo"));
            Assert.Equal(3, reloaded.FindProfileByCaption("Outlook"));
        }
    }
}
