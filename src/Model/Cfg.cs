/*
 * Describes one profile while the program runs: device id, config file path, icon path, a title
 * read from the config file, and the loaded icon bitmap. The constructor fills in the title first
 * and then loads the icon. Both helpers fail softly. A missing or unreadable config file leaves
 * Title as String.Empty. A missing or unloadable icon file leaves IconBitmap null. Each of these
 * failures writes a trace line.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Cache;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
namespace ObdaRia.Model
{
    /// 抽象profile，除编辑区，是程序运行期的抽象
    public class Cfg
    {
        //设备ID
        public string DevId;
        //配置文件路径
        public string FileName;
        //图标文件路径
        public string IconFileName;

        //图标
        public BitmapImage IconBitmap;
        //标题
        public string Title = String.Empty;

        public Cfg(string devId,string fileName, string iconFileName)
        {
            DevId = devId; 
            FileName = fileName;
            IconFileName = iconFileName;
            ParseTitle();
            IconBitmap = GenerateBitMapImage(); //故意先设置名字，再加载图片，因图片指示灯需要重绘名字

        }
        /// <summary>
        /// 获取完整配置文件路径，此方法多余
        /// </summary>
        /// <returns></returns>
        public string GetFilePath()
        {
            return FileName;
        }

        /// <summary>
        /// 构建图标
        /// </summary>
        /// <returns></returns>
        public BitmapImage GenerateBitMapImage()
        {
            BitmapImage tmp;
            if (File.Exists(IconFileName))
            {
                try
                {
                    var uriSource = new BitmapImage();
                    uriSource.BeginInit();
                    uriSource.CacheOption = BitmapCacheOption.None;
                    uriSource.UriCachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
                    // OnLoad is the option in effect at EndInit, so the whole file is read during
                    // EndInit and not held open afterwards; IgnoreImageCache and the BypassCache
                    // policy make a changed icon at the same path load fresh.
                    uriSource.CacheOption = BitmapCacheOption.OnLoad;
                    uriSource.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    // new Uri needs an absolute path here; a relative path throws
                    // UriFormatException, which the catch turns into a null icon.
                    uriSource.UriSource = new Uri(IconFileName);
                    uriSource.EndInit();
                    return tmp = uriSource;
                }
                catch (Exception)
                {
                    return tmp = null;
                }
            }
            else
            {
                Trace.WriteLine("icon文件不存在：" + IconFileName);
                return null;
            }
        }

        /// <summary>
        /// 利用配置文件生成该配置文件的名字
        /// </summary>
        /// <returns></returns>
        public bool ParseTitle()
        {
            if (!File.Exists(GetFilePath()))
            {
                Trace.WriteLine(GetFilePath() + " not exists!");
                return false;
            }
            string[] lines;
            try
            {
                lines = File.ReadAllLines(GetFilePath());
            }
            catch (System.Exception e)
            {
                Trace.WriteLine("import file failed : " + GetFilePath());
                return false;
            }
            foreach (string line in lines)
            {
                // Lines of six characters or fewer are skipped first, so the Substring(0, 4) below
                // never sees a line shorter than four characters.
                if (line.Length <= 6)
                {
                    continue;
                }
                // Lines whose first four characters contain "ACT " are action headers and are
                // never searched for the title.
                if (line.Substring(0, 4).Contains("ACT ") == true)
                {
                    continue;//忽略动作
                }
                string l = line.TrimStart();
                if (l.Length < 5)
                {
                    continue;
                }
                // The first line that starts with "Alias" in any case, after leading spaces, and
                // has text after '=' sets Title. Example: "  alias = Work" gives "Work"; "Alias ="
                // is skipped because '=' is its last character.
                if (l.StartsWith("Alias", StringComparison.OrdinalIgnoreCase))
                {
                    int pos = l.IndexOf('=');
                    if ((pos >= 0) && (pos < l.Length - 1))
                    {
                        Title = l.Substring(pos + 1).Trim();
                        return true;
                    }
                }
            }
            // When no line matches, the method returns false and Title keeps its previous value,
            // String.Empty after construction.
            return false;
        }
    }
}
