/*
 * Copying a layout folder's profile 1 files into another profile of a device.
 */
using ObdaRia.Communication;
using ObdaRia.Model;
using Xunit;

namespace ObdaRia.Tests
{
    /// <summary>
    /// Builds a temporary layout folder holding profile 1's files for keys 1 and 3, plus one
    /// profile 2 file. It copies that folder into profile 4 of a fresh device and checks where each
    /// file ends up. Profile 1's files are renamed to profile 4, with .txt files going to configs
    /// and .png files going to app_icons. Files of other profiles are not copied.
    /// </summary>
    public class ProfileLayoutImporterTests
    {
        [Fact]
        public void CopiesProfileOneFilesIntoTheTargetProfile()
        {
            string layout = Path.Combine(Path.GetTempPath(), "layout-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(layout);
            File.WriteAllText(Path.Combine(layout, "profile_1_key_1.txt"), "Alias=Play");
            File.WriteAllText(Path.Combine(layout, "profile_1_key_1.png"), "icon");
            File.WriteAllText(Path.Combine(layout, "profile_1_key_3.txt"), "Alias=Next");
            File.WriteAllText(Path.Combine(layout, "profile_2_key_2.txt"), "Alias=Other");
            string dev = "import-" + Guid.NewGuid().ToString("N");

            ProfileLayoutImporter.CopyToDevice(layout, dev, 4);

            string root = Utilities.GetExecutableDir();
            string configs = Path.Combine(root, "configs", dev);
            Assert.Equal("Alias=Play", File.ReadAllText(Path.Combine(configs, "profile_4_key_1.txt")));
            Assert.Equal("Alias=Next", File.ReadAllText(Path.Combine(configs, "profile_4_key_3.txt")));
            Assert.Equal("icon", File.ReadAllText(Path.Combine(root, "app_icons", dev, "profile_4_key_1.png")));
            // The configs folder must hold exactly the two renamed .txt files, with no profile_2
            // file and no .png. Order() sorts the names so the comparison does not depend on the
            // order GetFiles returns.
            Assert.Equal(new[] { "profile_4_key_1.txt", "profile_4_key_3.txt" },
                Directory.GetFiles(configs).Select(Path.GetFileName).Order());
        }
    }
}
