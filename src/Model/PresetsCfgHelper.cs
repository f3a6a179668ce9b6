/*
 * The key setups of one preset category folder, presets\<category>: each .txt config there, with
 * the .png icon of the same name beside it, is one Cfg whose DevId is the category name. The list
 * is built once in the constructor, so indexes stay stable. CopyTo copies the chosen config and
 * icon to a key of a device under the data root, as MyCfgHelper.CopyTo does for saved setups.
 */
using ObdaRia.Communication;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObdaRia.Model
{
    internal class PresetsCfgHelper
    {
        private readonly List<Cfg> PresetCfgFiles = new List<Cfg>();

        public PresetsCfgHelper(string presetsDir, string dirName)
        {
            string dir = Path.Combine(presetsDir, dirName);
            if (!Directory.Exists(dir))
            {
                return;
            }
            foreach (string cfgFile in Directory.GetFiles(dir, "*.txt").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                PresetCfgFiles.Add(new Cfg(dirName, cfgFile, Path.ChangeExtension(cfgFile, ".png")));
            }
        }

        public List<Cfg> GetCfgs() { return PresetCfgFiles; }

        /// <summary>
        /// Returns -1 for an out-of-range index or a failed copy, which is traced, and 0 otherwise.
        /// A preset without an icon leaves the key without one.
        /// </summary>
        public int CopyTo(string dst_dev_id, int dst_profile_id, int dst_key_id, int src_cfg_idx)
        {
            if (src_cfg_idx < 0 || src_cfg_idx >= PresetCfgFiles.Count)
            {
                System.Diagnostics.Trace.WriteLine("Index out of bound " + src_cfg_idx.ToString());
                return -1;
            }
            Cfg src_cfg = PresetCfgFiles[src_cfg_idx];
            string root = Utilities.GetExecutableDir();
            string name = "profile_" + dst_profile_id + "_key_" + dst_key_id;
            try
            {
                string cfgDir = Directory.CreateDirectory(Path.Combine(root, MyCfgHelper.CFG_DIR, dst_dev_id)).FullName;
                File.Copy(src_cfg.FileName, Path.Combine(cfgDir, name + ".txt"), overwrite: true);

                string iconDir = Directory.CreateDirectory(Path.Combine(root, MyCfgHelper.ICON_DIR, dst_dev_id)).FullName;
                string dst_icon_path = Path.Combine(iconDir, name + ".png");
                File.Delete(dst_icon_path);
                if (File.Exists(src_cfg.IconFileName))
                {
                    File.Copy(src_cfg.IconFileName, dst_icon_path);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                return -1;
            }
            return 0;
        }
    }
}
