/*
 * Finds the profile layouts the import dialog offers: folders holding profile_1_key_<k>.txt files,
 * as ProfileLayoutImporter reads them. System layouts ship with the program under
 * defaults\layouts\<title> and are copied into the data root by Utilities.EnsureUserDefaultsCopied;
 * the user's own are profile 1 of each device under configs\<device id> on this PC, whose icons
 * stay in app_icons\<device id>.
 */
using ObdaRia.Communication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObdaRia.Model
{
    public static class ProfileLayoutPresetScanner
    {
        public static List<ProfileLayoutPresetInfo> ScanSystemPresets()
        {
            return Scan(Path.Combine(Utilities.GetExecutableDir(), "defaults", "layouts"), false);
        }

        public static List<ProfileLayoutPresetInfo> ScanMyLayoutsFromConfigs()
        {
            return Scan(Path.Combine(Utilities.GetExecutableDir(), MyCfgHelper.CFG_DIR), true);
        }

        /// <summary>
        /// One layout per subfolder that holds at least one profile 1 key config, titled by the
        /// folder name; for a device folder that name is also the icon device id.
        /// </summary>
        private static List<ProfileLayoutPresetInfo> Scan(string dir, bool iconsFromDevice)
        {
            var list = new List<ProfileLayoutPresetInfo>();
            if (!Directory.Exists(dir))
            {
                return list;
            }
            foreach (string sub in Directory.GetDirectories(dir).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (Directory.GetFiles(sub, "profile_1_key_*.txt").Length == 0)
                {
                    continue;
                }
                string name = Path.GetFileName(sub);
                list.Add(new ProfileLayoutPresetInfo
                {
                    Title = name,
                    SourceDirectory = sub,
                    IconDeviceId = iconsFromDevice ? name : null,
                });
            }
            return list;
        }
    }
}
