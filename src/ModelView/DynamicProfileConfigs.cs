/*
 * Keeps one device's rules that map window-caption keywords to profile ids, stored as a JSON list
 * in a per-device file under the user's local application data. The constructor loads that file,
 * first copying over a legacy file from the working directory if only that one exists. Update
 * normalizes keywords, takes them away from other profiles' rules, replaces this profile's rule
 * and saves. FindProfileByCaption returns the first rule whose keyword occurs in the caption, so
 * list order decides between overlapping rules. The Delete methods change memory only;
 * SwapProfileIds and Update also save.
 */
using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Linq;
using System.Runtime.CompilerServices;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// I added Trace.writeline() to help, especially when only used in .net framework,
    /// it's visual studio's output window can see the debug message
    /// </summary>
    public class DynamicProfileConfigs : ViewModel
    {
        /// <summary>
        /// Used as the file name of both the current and the legacy rule files.
        /// </summary>
        private string DevId;
        /// <summary>
        /// 指定APP，当APP是当前焦点窗口的时候会使用指定Profile
        /// </summary>

        public class Mapping
        {
            /// <summary>
            /// 本条规则的多个兼容名，换行分隔，命中任意一行即匹配
            /// </summary>
            public string AppName { get; set; }

            /// <summary>
            /// 目标 Profile 的数字 ID（存储不变，QuickPanel 等界面展示可逐步迁移为名称）
            /// </summary>
            public int ProfileId { get; set; }

            /// <summary>
            /// 预留：导入分享码等场景携带的同款名称（非 UI 键位列表标题）
            /// </summary>
            public string ProfileName { get; set; }
        }

        /// <summary>
        /// Only this list is serialized: Save writes it directly as a JSON array, and Load reads it
        /// back the same way.
        /// </summary>
        [JsonInclude]
        public List<Mapping>? Mappings { get; set; }

        /// <summary>构造函数 传设备Id</summary>
        /// <param name="devId"></param>
        public DynamicProfileConfigs(string devId)
        {
            DevId = devId;
            Load();
        }

        public string GetDeviceId()
        {
            return DevId;
        }

        ///<summary>
        /// Returns the AppName property string
        /// </summary>
        public string GetAppNameByProfileId(int ProfileId)
        {
            // Returns the stored string of the first matching rule, which may hold several
            // keywords separated by newlines.
            if (Mappings == null) return null;

            foreach (var m in Mappings)
            {
                if (m.ProfileId == ProfileId)
                {
                    return m.AppName;
                }
            }
            return null;
        }

        private string GetLegacyBaseDir()
        {
            // Resolved against the current working directory, which need not be the executable's
            // directory.
            return Path.Combine(Directory.GetCurrentDirectory(), "dynamic_profile");
        }

        /// <summary>
        /// 保存路径放在本地应用数据目录下
        /// </summary>
        private string GetUserDataBaseDir()
        {
            // The per-device file ends up as <LocalAppData>\NexMacro
            // Config\dynamic_profile\<DevId>.txt.
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NexMacro Config", "dynamic_profile");
        }

        private void CreateDirIfNotExists(string dir)
        {
            // Errors are swallowed; a missing directory then shows up as a failed write caught in
            // Save, or as an empty rule list in Load.
            try
            {
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception)
            {
            }
        }

        private string getSavedFilePath()
        {
            //23.9 文件输出到用户数据目录下的子目录
            var dir = GetUserDataBaseDir();
            CreateDirIfNotExists(dir);
            return Path.Combine(dir, $"{DevId}.txt");
        }

        public void DeleteByAppName(string app_name)
        {
            // Matches the whole stored string, newlines included, with case-sensitive equality.
            Mappings?.RemoveAll(x => x.AppName == app_name);
        }

        /// <summary>
        /// 移除所有指向该 Profile 的规则行（一条规则可能含多个关键字行）
        /// </summary>
        public void DeleteByProfileId(int profile_id)
        {
            Mappings?.RemoveAll(x => x.ProfileId == profile_id);
        }

        /// <summary>
        /// 交换两个Profile的动态规则中所有对应的Profile Id
        /// </summary>
        public void SwapProfileIds(int profileIdA, int profileIdB)
        {
            // The else-if stops a rule just moved from A to B from being moved back. Profile ids
            // [1, 2, 3] with A=1 and B=2 become [2, 1, 3].
            if (profileIdA == profileIdB || Mappings == null) return;
            foreach (var mapping in Mappings)
            {
                if (mapping.ProfileId == profileIdA)
                {
                    mapping.ProfileId = profileIdB;
                }
                else if (mapping.ProfileId == profileIdB)
                {
                    mapping.ProfileId = profileIdA;
                }
            }

            //保存并直接刷新内存数据，免得要重启设备才能刷新设备切换 profile 规则表
            Save();
        }

        ///<summary>
        /// 更新单个动态规则，热键用来切换的Profile，不同键可以设置切换到相同的Profile上
        /// 20260712 本条规则的所有窗口名兼容关键字会覆盖这个 profile 之前的规则。
        /// 例如：之前 Halo 配置了能识别 Halo.exe，现在 Halo Infinite.exe Halo 配置了多个关键字： Halo.exe  和 Halo Infinite.exe
        /// 那配置后只有 Halo Infinite.exe 能命中 Halo，而 Halo.exe 会被覆盖
        /// </summary>
        /// <param name="profile_id">目标布局 Id</param>
        /// <param name="profile_name">目标布局名称（写入存储，便于导出与兜底展示）</param>
        /// <param name="keywords">多个窗口名兼容关键字</param>
        public void Update(int profile_id, string profile_name, IEnumerable<string> keywords)
        {
            Mappings ??= new List<Mapping>();

            // Trims, drops blanks and removes case-insensitive duplicates, keeping the first
            // spelling. [" Halo.exe ", "halo.exe", "", "Game"] becomes ["Halo.exe", "Game"].
            var normalized = (keywords ?? Enumerable.Empty<string>())
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Where(k => k.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            foreach (var kw in normalized)
            {
                // Removes the whole rule of any other profile that holds the keyword, including
                // that rule's other keywords. A keyword therefore maps to at most one profile.
                Mappings.RemoveAll(m => m.ProfileId != profile_id &&
                    SplitKeywords(m.AppName).Any(line =>
                        line.Equals(kw, StringComparison.OrdinalIgnoreCase)));
            }

            // This profile's old rule goes next, so the new keyword set replaces it instead of
            // adding to it.
            DeleteByProfileId(profile_id);

            // An empty keyword list therefore just deletes this profile's rule and saves.
            if (normalized.Count == 0)
            {
                Save();
                return;
            }

            // Appended at the end, so rules already in the list win in FindProfileByCaption when
            // keywords overlap.
            Mappings.Add(new Mapping
            {
                AppName = JoinKeywords(normalized),
                ProfileId = profile_id,
                ProfileName = profile_name,
            });

            Trace.WriteLine("Update : \"" + JoinKeywords(normalized) + "\" --> " + profile_id + "[" + profile_name + "]");

            Save();
        }

        ///<summary>
        /// 保存
        /// </summary>
        public void Save()
        {
            try
            {
                string filePath = getSavedFilePath();
                if (System.IO.File.Exists(filePath))
                {
                    System.IO.File.Delete(filePath);
                }
                // A null list is written as an empty JSON array, so the next Load gets an empty
                // list.
                string jsonString = JsonSerializer.Serialize(Mappings ?? new List<Mapping>());
                System.IO.File.WriteAllText(filePath, jsonString);
                Trace.WriteLine("save : " + System.IO.File.ReadAllText(filePath));
            }
            catch (Exception ex)
            {
                Trace.WriteLine("DynamicProfileConfigs.Save failed (permissions or disk): " + ex);
            }
        }

        /// <summary>
        /// 从文件中加载动态规则
        /// </summary>
        private bool Load()
        {
            var saved_file_path = getSavedFilePath();
            string legacyPath = Path.Combine(GetLegacyBaseDir(), $"{DevId}.txt");

            // Migration runs only when the new file is missing; the legacy file is left in place,
            // and a failed copy just leads to the existence check below.
            if (!File.Exists(saved_file_path) && File.Exists(legacyPath))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(saved_file_path)!);
                    File.Copy(legacyPath, saved_file_path, overwrite: false);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Migrate dynamic profile config failed: " + e.ToString());
                }
            }

            bool is_load = File.Exists(saved_file_path);
            if (is_load)
            {
                string jsonString = System.IO.File.ReadAllText(saved_file_path);
                // A file holding JSON null gives a null result, which is replaced by an empty list
                // so Mappings is never null after loading.
                Mappings = JsonSerializer.Deserialize<List<Mapping>>(jsonString)
                    ?? new List<Mapping>();
            }
            else
            {
                Mappings = new List<Mapping>();
            }

            return is_load;
        }

        /// <summary>
        /// 当前窗口为传入的 ActiveWindowCaption 串，是否可以开启指定 Profile
        /// </summary>
        public int FindProfileByCaption(string ActiveWindowCaption)
        {
            // 0 means no rule matched.
            if (Mappings == null) return 0;

            foreach (var mapping in Mappings)
            {
                foreach (var keyword in SplitKeywords(mapping.AppName))
                {
                    if (keyword.Length == 0) continue;
                    // A case-insensitive substring test: the caption "Halo Infinite - Settings"
                    // matches the keyword "halo infinite".
                    if (ActiveWindowCaption.Contains(keyword, StringComparison.OrdinalIgnoreCase))
                    {
                        Trace.WriteLine(ActiveWindowCaption + " 找到匹配布局：" + mapping.ProfileId + "关键字=" + keyword);
                        return mapping.ProfileId;
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// 按换行拆分存储串为关键字列表（保存时使用换行符连接）
        /// </summary>
        public static List<string> SplitKeywords(string? stored)
        {
            if (string.IsNullOrWhiteSpace(stored))
                return new List<string>();

            // Splitting on both '\r' and '\n' with empty entries removed handles either line
            // ending: "a\r\nb" gives ["a", "b"].
            return stored
                .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToList();
        }

        /// <summary>
        /// 将关键字列表写入 AppName 存储格式
        /// </summary>
        public static string JoinKeywords(IEnumerable<string> keywords)
        {
            // Joined with "\n" only; SplitKeywords reverses this, and duplicates are dropped
            // case-insensitively, keeping the first spelling.
            return string.Join("\n",
                keywords.Where(k => !string.IsNullOrWhiteSpace(k))
                        .Select(k => k.Trim())
                        .Where(k => k.Length > 0)
                        .Distinct(StringComparer.OrdinalIgnoreCase));
        }
    }
}
