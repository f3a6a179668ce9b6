/*
 * Swapping two profiles' and two keys' files under the per-user data folder, with sides that have
 * no file.
 */
using ObdaRia.Communication;
using ObdaRia.utilities;
using Xunit;

namespace ObdaRia.Tests
{
    /// <summary>
    /// Checks that swapping two profiles' files, or two keys' files, exchanges files under both the
    /// configs and app_icons folders of one device. The first test swaps profiles 1 and 2, then
    /// swaps keys 1 and 2 within profile 2 on the result. The second test blocks one target path so
    /// the swap fails. Each test uses a device folder named with a fresh GUID, so files left by
    /// other tests in the shared folder never show up here.
    /// </summary>
    public class ProfileFileHelperTests
    {
        /// <summary>
        /// Builds &lt;executable
        /// dir&gt;/&lt;folder&gt;/&lt;dev&gt;/profile_&lt;p&gt;_key_&lt;k&gt;&lt;ext&gt;; for
        /// example, PathOf("configs", "d", 1, 2, ".txt") gives .../configs/d/profile_1_key_2.txt.
        /// </summary>
        private static string PathOf(string folder, string dev, int profile, int key, string ext) =>
            Path.Combine(Utilities.GetExecutableDir(), folder, dev, $"profile_{profile}_key_{key}{ext}");

        private static void Write(string path, string text)
        {
            // The device folder is new in every test, so its parent folders are created first;
            // WriteAllText alone would throw.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        [Fact]
        public void SwapsProfilesAndKeysIncludingMissingSides()
        {
            string dev = "swap-" + Guid.NewGuid().ToString("N");
            Write(PathOf("configs", dev, 1, 1, ".txt"), "p1k1");
            Write(PathOf("configs", dev, 2, 1, ".txt"), "p2k1");
            Write(PathOf("configs", dev, 1, 2, ".txt"), "p1k2");
            // Key 2 has a config only in profile 1 and an icon only in profile 2, so both of key
            // 2's swaps have a file on one side only.
            Write(PathOf("app_icons", dev, 2, 2, ".png"), "icon p2k2");

            Assert.True(ProfileFileHelper.SwapProfileFilesOnDisk(dev, 1, 2, 18));
            Assert.Equal("p2k1", File.ReadAllText(PathOf("configs", dev, 1, 1, ".txt")));
            Assert.Equal("p1k1", File.ReadAllText(PathOf("configs", dev, 2, 1, ".txt")));
            // A file with no partner moves across and leaves nothing behind: profile_1_key_2.txt
            // becomes profile_2_key_2.txt, and the profile 2 icon becomes profile 1's.
            Assert.False(File.Exists(PathOf("configs", dev, 1, 2, ".txt")));
            Assert.Equal("p1k2", File.ReadAllText(PathOf("configs", dev, 2, 2, ".txt")));
            Assert.Equal("icon p2k2", File.ReadAllText(PathOf("app_icons", dev, 1, 2, ".png")));
            Assert.False(File.Exists(PathOf("app_icons", dev, 2, 2, ".png")));

            // After the profile swap, profile 2 holds "p1k1" under key 1 and "p1k2" under key 2,
            // so a key swap must exchange these two.
            Assert.True(ProfileFileHelper.SwapKeyFilesOnDisk(dev, 2, 1, 2));
            Assert.Equal("p1k2", File.ReadAllText(PathOf("configs", dev, 2, 1, ".txt")));
            Assert.Equal("p1k1", File.ReadAllText(PathOf("configs", dev, 2, 2, ".txt")));
        }

        [Fact]
        public void FailedSwapLeavesFilesAsTheyWere()
        {
            string dev = "swapfail-" + Guid.NewGuid().ToString("N");
            Write(PathOf("configs", dev, 1, 1, ".txt"), "p1k1");
            Write(PathOf("configs", dev, 2, 1, ".txt"), "p2k1");
            // A folder where key 2's config of profile 2 would go makes that move fail.
            Write(PathOf("configs", dev, 1, 2, ".txt"), "p1k2");
            Directory.CreateDirectory(PathOf("configs", dev, 2, 2, ".txt"));

            // The asserts that follow require that the files are unchanged after a false return,
            // including the key 1 pair that could have been swapped before the blocked move.
            Assert.False(ProfileFileHelper.SwapProfileFilesOnDisk(dev, 1, 2, 2));
            Assert.Equal("p1k1", File.ReadAllText(PathOf("configs", dev, 1, 1, ".txt")));
            Assert.Equal("p2k1", File.ReadAllText(PathOf("configs", dev, 2, 1, ".txt")));
            Assert.Equal("p1k2", File.ReadAllText(PathOf("configs", dev, 1, 2, ".txt")));
        }
    }
}
