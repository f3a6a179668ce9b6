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

        [Fact]
        public void UpdateAndFindProfileByCaption()
        {
            var configs = new DynamicProfileConfigs(NewDeviceId());
            configs.Update(1, "Editor", new[] { "Notepad", "Word" });
            configs.Update(2, "Browser", new[] { "Chrome" });
            configs.Update(3, "Docs", new[] { "word" });

            // "word" went to profile 3, taking profile 1's whole rule with it.
            Assert.Equal(3, configs.FindProfileByCaption("Report - Word"));
            Assert.Equal(0, configs.FindProfileByCaption("Untitled - Notepad"));
            // Both remaining rules match; the earlier one in the list wins.
            Assert.Equal(2, configs.FindProfileByCaption("Word docs in Chrome"));
            Assert.Equal(0, configs.FindProfileByCaption("Calculator"));
        }
    }
}
