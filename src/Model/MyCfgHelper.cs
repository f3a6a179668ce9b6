/*
 * Builds an in-memory list of per-key config files by scanning RootDir\configs, treating each
 * subdirectory as a device id and every file under it as one key config. Each config's icon path
 * is derived from it by text substitution. Later calls index into that list: CopyTo duplicates a
 * config and its icon under another device, profile and key name, and Export packs one config and
 * its icon into a zip in the export directory. GetSubDirs and GetFilesUnderDir return counts and
 * leave their results in DeviceIds and KeyCfgFiles. The constructor reads those fields immediately
 * after each call, so the scan must run in that order.
 */
using ObdaRia.Communication;

using ICSharpCode.SharpZipLib.Zip;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ObdaRia.Model
{
    /// <summary>
    /// 基于 cfg 文件的 MyCfgHelper
    /// </summary>
    internal class MyCfgHelper
    {
        /// <summary>
        /// Also serves as the search text that is swapped for ICON_DIR when icon paths are derived.
        /// </summary>
        public const string CFG_DIR = "configs";
        public const string ICON_DIR = "app_icons";
        public const string EXPORT_DIR = "export";
        /// <summary>
        /// 用于存储所有 cfg 文件的列表
        /// </summary>
        private List<Cfg> AllDevicesKeyCfgFiles = new List<Cfg>();

        public List<Cfg> GetCfgs() { return AllDevicesKeyCfgFiles; }
        public string GetCfgPath() { return RootDir + "\\" + CFG_DIR; }

        //用于保存路径部件
        private string RootDir;

        /// <summary>
        /// 设备ID列表，每个设备ID对应一个子目录，子目录下保存有 cfg 文件
        /// </summary>
        private string[] DeviceIds;

        public MyCfgHelper()
        {
            //1. 获取可执行程序的根目录
            RootDir = Utilities.GetExecutableDir();

            //1.5 创建导出目录；没权限时可能不可写，不影响启动扫描 configs
            string exportDir = RootDir + "\\" + EXPORT_DIR;
            // A failure here is only traced, so the constructor still goes on to scan configs.
            try
            {
                if (!Directory.Exists(exportDir))
                {
                    Directory.CreateDirectory(exportDir);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("MyCfgHelper: cannot create export dir (permissions?): " + ex);
            }

            //2. 获取根目录下的子目录，每个子目录代表设备id，尊重一下鸿蒙和安卓的命名风格
            //以后当使用过 ObdaRia PC 版本后，会出现新的设备目录
            if (GetSubDirs(GetCfgPath()) > 0) //获得1个以上设备目录返回真
            {
                //遍历设备子目录，获取 cfg 文件列表
                foreach (var dev_id in DeviceIds)
                {
                    // This call overwrites KeyCfgFiles with this device's files, and the inner
                    // loop reads it straight away.
                    if (GetFilesUnderDir(dev_id) > 0)
                    {
                        //Traverse keyCfgFiles, store all cfg files in AllDevicesKeyCfgFiles
                        foreach (var cfg in KeyCfgFiles)
                        {
                            //19.2 去掉最后一级子目录名 dev_id  产生设备名字符串
                            int idx = dev_id.LastIndexOf('\\');
                            // Keeps the last path segment, for example "...\configs\dev1" gives
                            // "dev1". With no backslash, idx is -1 and the whole string is kept.
                            string dev_name = dev_id.Substring(idx + 1);

                            // Only the configs folder under RootDir is swapped. For example
                            // "...\configs\dev1\profile_0_key_0.txt" becomes
                            // "...\app_icons\dev1\profile_0_key_0.png". The icon file is not
                            // checked for existence here.
                            string icon_cfg = RootDir + "\\" + ICON_DIR + cfg.Substring(GetCfgPath().Length);
                            icon_cfg = icon_cfg.Replace(".txt", ".png");
                            Cfg new_cfg = new Cfg(dev_name, cfg, icon_cfg);
                            AllDevicesKeyCfgFiles.Add(new_cfg);
                        }
                    }
                }
            }

            System.Diagnostics.Trace.WriteLine("NUM of cfg files : " + AllDevicesKeyCfgFiles.Count().ToString());
        }

        private string[] KeyCfgFiles;//设备目录下的所有 cfg 文件名称及绝对路径字符串
        /// <summary>
        /// 扫描当前路径 dir 下的所有文件路径，
        /// 文件数组存储在 KeyCfgFiles 中
        /// </summary>
        private int GetFilesUnderDir(string dir)
        {
            KeyCfgFiles = Directory.GetFiles(dir, "", SearchOption.AllDirectories);

            if (KeyCfgFiles == null)
                return 0;

            return KeyCfgFiles.Count();
        }

        /// <summary>
        /// 列出当前路径 dir 下的所有子目录，每个子目录对应一个设备ID
        /// 然后存储在 DeviceIds 数组中
        /// </summary>
        private int GetSubDirs(string dir)
        {
            System.Diagnostics.Trace.WriteLine("GetCfgZipFiles under " + dir);

            try
            {
                // If the configs directory can't be read, the empty catch leaves DeviceIds null,
                // so 0 is returned and the constructor adds no entries.
                DeviceIds = Directory.GetDirectories(dir, "", SearchOption.AllDirectories);
            }
            catch
            {
                ;
            }

            if (DeviceIds == null)
                return 0;

            return DeviceIds.Count();
        }

        ///<summary>
        /// 根据 profile_id 和 key_id 生成配置文件名
        /// </summary>
        private string GenerateCfgFileName(int profile_id, int key_id)
        {
            // For profile 2, key 5 this gives "profile_2_key_5.txt"; the icon name below differs
            // only in its extension.
            return "profile_" + profile_id.ToString() + "_key_" + key_id.ToString() + ".txt";
        }

        ///<summary>
        /// 根据 profile_id 和 key_id 生成图标文件名
        /// </summary>
        private string GenerateIconFileName(int profile_id, int key_id)
        {
            return "profile_" + profile_id.ToString() + "_key_" + key_id.ToString() + ".png";
        }

        /// <summary>
        /// Returns -1 for an out-of-range index or a failed copy, which is traced, and 0 otherwise.
        /// </summary>
        public int CopyTo(string dst_dev_id, int dst_profile_id, int dst_key_id, int src_cfg_idx)
        {
            //src_cfg_idx is out of range, return -1
            if (src_cfg_idx < 0 || src_cfg_idx >= AllDevicesKeyCfgFiles.Count())
            {
                System.Diagnostics.Trace.WriteLine("Index out of bound " + src_cfg_idx.ToString());
                return -1;
            }

            // The destination path is the dst_dev_id folder under configs or app_icons with the
            // generated file name. The target directory must already exist, or File.Copy throws
            // into the catch.
            Cfg src_cfg = AllDevicesKeyCfgFiles[src_cfg_idx];

            //1.设备ID不同，复制目标设备ID图标文件夹和配置文件夹下的文件
            try
            {
                System.Diagnostics.Trace.WriteLine(src_cfg.DevId);
                //拷贝配置文件
                string dst_cfg_path = GetCfgPath() + "\\" + dst_dev_id + "\\" + GenerateCfgFileName(dst_profile_id, dst_key_id);

                System.Diagnostics.Trace.WriteLine(src_cfg.FileName + "->" + dst_cfg_path);

                //删除已存在文件
                if (File.Exists(dst_cfg_path))
                {
                    // Removed first because File.Copy without an overwrite flag throws when the
                    // target exists.
                    File.Delete(dst_cfg_path);
                }

                File.Copy(src_cfg.FileName, dst_cfg_path);

                //拷贝图标文件
                string dst_icon_path = RootDir + "\\" + ICON_DIR + "\\" + dst_dev_id + "\\" + GenerateIconFileName(dst_profile_id, dst_key_id);

                System.Diagnostics.Trace.WriteLine(src_cfg.IconFileName + "->" + dst_icon_path);

                //删除已存在文件
                if (File.Exists(dst_icon_path))
                {
                    File.Delete(dst_icon_path);
                }

                // The config is copied before the icon, so if this step throws, the config copy
                // stays in place without its icon.
                File.Copy(src_cfg.IconFileName, dst_icon_path);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e.ToString());
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// Out-of-range indexes return silently. All file errors are caught and traced, so the
        /// caller gets no failure signal.
        /// </summary>
        public void Export(int idx)
        {
            //1.idx 超出范围直接返回
            if (idx < 0 || idx >= AllDevicesKeyCfgFiles.Count())
                return;

            //2.当前 index 在范围内时做压缩
            var cfg = AllDevicesKeyCfgFiles[idx];
            if (cfg != null)
            {
                try
                {
                    //Zip 前去掉 title 中的非法文件字符
                    string valid_title = cfg.Title.Split(Path.GetInvalidFileNameChars()).Aggregate((string s, string s1) => { return s + s1; });
                    System.Diagnostics.Trace.WriteLine(cfg.Title + " --> " + valid_title);

                    //在根目录下创建导出目录并拷贝
                    string export_dir = RootDir + "\\" + EXPORT_DIR;
                    Directory.CreateDirectory(export_dir);

                    string dst_cfg_path = export_dir + "\\" + valid_title + ".txt";

                    // A copy left in the export directory by an earlier export is replaced, so
                    // the zip holds this config's current files.
                    File.Copy(cfg.FileName, dst_cfg_path, true);

                    string dst_icon_path = export_dir + "\\" + valid_title + ".png";
                    File.Copy(cfg.IconFileName, dst_icon_path, true);

                    string[] zip_files = new string[] { dst_cfg_path, dst_icon_path };
                    // Produces export\<title>.zip; File.Create in ZipMultiFiles replaces any zip
                    // of the same name.
                    ZipMultiFiles(export_dir, zip_files, valid_title);

                    //删除导出的 txt 文件
                    File.Delete(dst_cfg_path);
                }
                catch (Exception ex)
                {
                    // Only the exported .txt copy is deleted afterwards; the .png copy stays in
                    // the export directory until the next export replaces it.
                    System.Diagnostics.Trace.WriteLine("MyCfgHelper.Export failed (permissions or disk): " + ex);
                }
            }
        }

        /// <summary>
        /// Each file is stored under its bare file name, so the zip is flat, and two inputs with
        /// the same name become duplicate entries.
        /// </summary>
        public static void ZipMultiFiles(string dirwhereZip, string[] filenames, string zipfName)
        {
            //生成Zip压缩文件
            using (ZipOutputStream s = new ZipOutputStream(File.Create(dirwhereZip + "\\" + zipfName + ".zip")))
            {
                s.SetLevel(9); // 0 - store only to 9 - means best compression
                byte[] buffer = new byte[4096];
                //添加ZIP实体，并且把源文件循环写入到压缩文件中去

                foreach (string file in filenames)
                {
                    string filenametoZip = Path.GetFileName(file);
                    ZipEntry entry = new ZipEntry(filenametoZip);
                    entry.DateTime = DateTime.Now;
                    s.PutNextEntry(entry);

                    using (FileStream fs = File.OpenRead(file))
                    {
                        int sourceBytes;
                        do
                        {
                            // The loop ends after a read returns 0, at end of file; that last
                            // zero-length Write adds nothing.
                            sourceBytes = fs.Read(buffer, 0, buffer.Length);
                            s.Write(buffer, 0, sourceBytes);
                        } while (sourceBytes > 0);
                    }
                }

                // Finish writes the zip's central directory, without which the archive cannot be
                // opened.
                s.Finish();
                s.Close();
            }
        }
    }
}
