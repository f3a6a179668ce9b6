/*
 * Holds the settings of one key on one profile of one device and moves them between memory, local
 * files and the keypad. ImportConfigFile and LoadAliasFromConfigFile read a per-key text file
 * under configs\, first moving an older file out of scripts\ if needed; ExportConfigFile writes
 * Alias=, HidMode= and each action's config script back to that file. SaveToDevice exports that
 * file, builds a device script under scripts\, copies the config, the script and the icon to the
 * keypad's storage path, and sends HID-mode and alias commands. The Actions list is shared state:
 * the UI fills it through ImportActions or AddAction, the file loaders rebuild it, and
 * OnDeviceKeyDown runs it in order.
 */
using ObdaRia.Communication;
using ObdaRia.Model;
using System;
using System.Collections.Generic;
using System.IO;

namespace ObdaRia.Model
{
    public class KeyCfg
    {
        /// <summary>
        /// Both ImportConfigFile and ImportActions apply this cap, and they drop extra actions
        /// without notice.
        /// </summary>
        public const int MAX_ACTIONS_PER_KEY = 64;

        private int _key_id;
        private int _profile_id;
        private Profile? _profile;
        /// <summary>
        /// Set by ReadCfgFromDevice and called back once the file is loaded.
        /// </summary>
        private Action<KeyCfg>? _notifyUiCfgUpdated = null;
        private ObdaRia.Comunication.Device _device;

        public string? Alias { get; set; }
        public string? ConfigScripts { get; set; }
        public string? DeviceScripts { get; set; }

        public bool HidModeOn { get; set; }
        public int ProfileId { get { return _profile_id; } }

        public void SetProfileId(int profileId)
        {
            _profile_id = profileId;
        }

        public void SetKeyId(int keyId)
        {
            _key_id = keyId;
        }

        /// <summary>
        /// Maps null or empty to an empty string; any other text, whitespace included, is returned
        /// unchanged.
        /// </summary>
        public static string NormalizeAlias(string? alias)
        {
            if (string.IsNullOrEmpty(alias))
            {
                return "";
            }

            return alias;
        }

        /// <summary>
        /// Order matters: actions run, and their scripts are written, in list order.
        /// </summary>
        public List<KeyAction> Actions = new List<KeyAction>();

        public KeyCfg(Profile profile, int keyId, int profileId, ObdaRia.Comunication.Device dev)
        {
            _profile = profile;
            _key_id = keyId;
            _profile_id = profileId;
            _device = dev;
            Alias = "";
            ConfigScripts = "";
        }

        /// <summary>
        /// Without a device id the files go straight into configs\ beside the executable; with one
        /// they go into configs\&lt;device id&gt;\.
        /// </summary>
        string GetConfigFileDirectory()
        {
            string dir = _device.Id != null ? $"configs\\{_device.Id}" : "configs";
            return $"{Communication.Utilities.GetExecutableDir()}\\{dir}";
        }
        string GetConfigFilePath()
        {
            return $"{GetConfigFileDirectory()}\\{ConstructFileName()}";
        }
        /// <summary>
        /// Example: profile 2, key 7 gives "profile_2_key_7.txt", and the same name is used under
        /// configs\ and scripts\, both locally and on the keypad.
        /// </summary>
        string ConstructFileName()
        {
            return $"profile_{_profile_id}_key_{_key_id}.txt";
        }
        string ConstructIconName()
        {
            return $"profile_{_profile_id}_key_{_key_id}.png";
        }
        string GetDeviceScriptFileDirectory()
        {
            string dir = $"scripts\\{_device.Id}";
            return $"{Communication.Utilities.GetExecutableDir()}\\{dir}";
        }
        string GetDeviceScriptFilePath()
        {
            return $"{GetDeviceScriptFileDirectory()}\\{ConstructFileName()}";
        }
        /// <summary>
        /// Unlike GetConfigFilePath, this always puts the device id segment in the path.
        /// </summary>
        string GetDeviceCfgFilePath()
        {
            return $"{Communication.Utilities.GetExecutableDir()}\\configs\\{_device.Id}\\{ConstructFileName()}";
        }
        string GetDeviceIconFileDirectory()
        {
            string dir = $"app_icons\\{_device.Id}";
            return $"{Communication.Utilities.GetExecutableDir()}\\{dir}";
        }
        string GetDeviceIconFilePath()
        {
            return $"{GetDeviceIconFileDirectory()}\\{ConstructIconName()}";
        }
        /// <summary>
        /// A line qualifies only if it has more than six characters and its first four are "ACT ";
        /// the fifth character is the action id. Example: "ACT 2 C:\Tools\x.exe" gives '2'. Any
        /// other line gives '0', which ImportConfigFile treats as no action.
        /// </summary>
        char GetActionId(string line)
        {
            if ((line.Length > 6) && line.Substring(0, 4).Contains("ACT "))
            {
                return line.Substring(4, 1)[0];
            }
            return '0';
        }
        /// <summary>
        /// Maps a file id character to a new action instance; unknown ids return null and the
        /// caller skips the line. These ids must match the "ACT x" prefixes that the subclasses
        /// write.
        /// </summary>
        internal static KeyAction? CreateActionAccordingly(char act_id)
        {
            KeyAction? ka = null;
            switch (act_id)
            {
                case '1':
                    ka = new AccessWebSiteAction("website");
                    break;
                case '2':
                    ka = new LaunchAppAction("app");
                    break;
                case '3':
                    ka = new OpenFolderAction("folder");
                    break;
                case 'f':
                    ka = new OpenFileAction("openfile");
                    break;
                case '4':
                    ka = new TextAction("text");
                    break;
                case '5':
                    ka = new ShortcutAction("shortcut");
                    break;
                case '6':
                    ka = new CloseAppAction("close");
                    break;
                case '7':
                    ka = new DelayAction("delay");
                    break;
                case '8':
                    ka = new MouseMoveAction("mousemove");
                    break;
                case '9':
                    ka = new MouseClickAction("mouseclick");
                    break;
                case 'a':
                    ka = new MediaControlAction("media");
                    break;
                case 'b':
                    ka = new CmdAction("cmd");
                    break;
                case 'c':
                    ka = new ChangeProfileAction("layer");
                    break;
                case 'd':
                    ka = new FunctionKeyAction("functionkey");
                    break;
                case 'e':
                    ka = new ControlAction("functionkey");
                    break;
            }
            return ka;
        }
        /// <summary>
        /// Failures are only logged, so later writes into the directory fail on their own and are
        /// caught there.
        /// </summary>
        void CreateDirIfNotExists(string dir)
        {
            try
            {
                if (Directory.Exists(dir) == false)
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception e)
            {
                DevicePort.WriteLog("CreateDirIfNotExists : exception " + e.ToString());
            }
        }
        /// <summary>
        /// Rewrites the local config file from scratch: the old file is deleted, then Alias=,
        /// HidMode= and every action's non-empty config script are written. ConfigScripts is
        /// rebuilt alongside as the concatenation of those scripts.
        /// </summary>
        public void ExportConfigFile()
        {
            string executableDir = Communication.Utilities.GetExecutableDir();
            CreateDirIfNotExists(executableDir + $"\\configs");
            if (_device.Id != null)
            {
                CreateDirIfNotExists(executableDir + $"\\configs\\{_device.Id}");
            }

            try
            {
                File.Delete(GetConfigFilePath());
                ConfigScripts = "";
                StreamWriter configStream = new StreamWriter(GetConfigFilePath());
                string normAlias = NormalizeAlias(Alias);
                // Alias is stored back in normalized form so memory matches the file.
                Alias = normAlias;
                configStream.WriteLine("Alias=" + normAlias);
                // bool.ToString writes "True" or "False", which ImportConfigFile reads back with
                // bool.TryParse.
                configStream.WriteLine("HidMode=" + HidModeOn.ToString());
                foreach (KeyAction action in Actions)
                {
                    // Actions whose build fails, or that build nothing, leave no line in the file,
                    // so they are missing after the next import.
                    if (action.ConstructConfigScript())
                    {
                        if (action.ConfigScript != null && action.ConfigScript.Length > 0)
                        {
                            WriteConfigScriptToStream(configStream, action.ConfigScript);
                            ConfigScripts += action.ConfigScript;
                        }
                    }
                }
                configStream.Close();
            }
            catch (Exception e)
            {
                // Any I/O error ends the export and is only traced.
                System.Diagnostics.Trace.WriteLine("Exception: " + e.Message);
            }
        }

        /// <summary>For keys that predate the per-key <c>configs/</c> file, load once from legacy <c>scripts/</c> so alias/actions stay consistent before the next save.</summary>
        void EnsureLocalConfigFileCopiedFromLegacy()
        {
            string executableDir = Communication.Utilities.GetExecutableDir();
            CreateDirIfNotExists(executableDir + "\\configs");
            string configPath = GetConfigFilePath();
            // Once the file exists at the new location there is nothing to do, so the move happens
            // at most once per key.
            if (File.Exists(configPath))
            {
                return;
            }

            // Without a device id there is no per-device folder to move into.
            if (_device.Id == null)
            {
                return;
            }

            CreateDirIfNotExists(executableDir + $"\\configs\\{_device.Id}");
            // The legacy file sat directly in scripts\, with no device segment.
            string legacyPath = executableDir + $"\\scripts\\{ConstructFileName()}";
            if (File.Exists(legacyPath))
            {
                System.Diagnostics.Trace.WriteLine("copy " + legacyPath + " to " + configPath);
                // Copying and then deleting moves the file; errors here are not caught in this
                // method and reach both loaders outside their try blocks.
                File.Copy(legacyPath, configPath);
                File.Delete(legacyPath);
            }
        }

        /// <summary>
        /// Loads only the alias: the first line holding "Alias=" wins, and Actions and HidModeOn
        /// are left untouched. Alias stays "" when the file is missing or unreadable.
        /// </summary>
        public void LoadAliasFromConfigFile()
        {
            Alias = "";
            EnsureLocalConfigFileCopiedFromLegacy();
            string configPath = GetConfigFilePath();
            if (!File.Exists(configPath))
            {
                return;
            }

            try
            {
                string[] lines = File.ReadAllLines(configPath);
                foreach (string line in lines)
                {
                    if (line.Contains("Alias"))
                    {
                        int aliasIndex = line.IndexOf("Alias=");
                        if (aliasIndex != -1)
                        {
                            // Adding 6 skips the "Alias=" prefix itself; for example, "Alias=Mute"
                            // gives "Mute".
                            Alias = line.Substring(aliasIndex + 6);
                            Alias = NormalizeAlias(Alias);
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine("LoadAliasFromConfigFile failed : " + configPath + " " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds Actions, Alias and HidModeOn from the config file and returns true; a missing
        /// or unreadable file clears all three and returns false.
        /// </summary>
        public bool ImportConfigFile()
        {
            string configPath = GetConfigFilePath();
            EnsureLocalConfigFileCopiedFromLegacy();
            if (!File.Exists(configPath))
            {
                Actions.Clear();
                Alias = "";
                HidModeOn = false;
                return false;
            }

            string[] lines;
            try
            {
                lines = File.ReadAllLines(configPath);
            }
            catch
            {
                System.Diagnostics.Trace.WriteLine("import file failed : " + configPath);
                Actions.Clear();
                Alias = "";
                HidModeOn = false;
                return false;
            }

            // State is cleared only after the read succeeded, so the lines below fill an empty
            // key.
            Actions.Clear();
            Alias = "";
            HidModeOn = false;
            foreach (string line in lines)
            {
                char id = GetActionId(line);
                // Any character above '0' counts as an id here, and all valid ids ('1' to '9', 'a'
                // to 'f') qualify; other characters get null below and are skipped.
                if (id > '0')
                {
                    if (Actions.Count >= MAX_ACTIONS_PER_KEY)
                    {
                        break;
                    }
                    KeyAction? keyAction = CreateActionAccordingly(id);
                    if (keyAction != null)
                    {
                        // The parameter is everything from index 6, after "ACT x ". The extra
                        // script lines an action writes after its ACT line are skipped unless they
                        // contain "Alias" or start with "HidMode=".
                        keyAction.SetParameter(line.Substring(6));
                        Actions.Add(keyAction);
                    }
                }
                else if (line.Contains("Alias"))
                {
                    int aliasIndex = line.IndexOf("Alias=");
                    if (aliasIndex != -1)
                    {
                        // There is no break here, so if several lines hold "Alias=" the last one
                        // wins.
                        Alias = line.Substring(aliasIndex + 6);
                        Alias = NormalizeAlias(Alias);
                    }
                }
                else if (line.StartsWith("HidMode=", StringComparison.OrdinalIgnoreCase))
                {
                    // 8 is the length of "HidMode="; the prefix match above ignores case.
                    string v = line.Substring(8).Trim();
                    if (bool.TryParse(v, out bool b))
                    {
                        HidModeOn = b;
                    }
                    else
                    {
                        // A flag stored as a number still loads: "1" means on, and any other text
                        // that bool.TryParse rejects means off.
                        HidModeOn = v.Equals("1", StringComparison.Ordinal);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Reads the local config file, not the keypad, then calls gotCfg synchronously with this
        /// key, whether or not a file was found.
        /// </summary>
        public void ReadCfgFromDevice(Action<KeyCfg> gotCfg)
        {
            _notifyUiCfgUpdated = gotCfg;
            ImportConfigFile();
            _notifyUiCfgUpdated?.Invoke(this);
        }

        /// <summary>
        /// The keypad's alias is only traced; the alias from the local file is kept.
        /// </summary>
        public void OnGotAlias(string alias)
        {
            System.Diagnostics.Trace.WriteLine("OnGotAlias (ignored, using local config file) : " + alias);
        }

        public void OnGotScript(string script)
        {
            System.Diagnostics.Trace.WriteLine("OnGotScript : " + script);
            // The next ExportConfigFile overwrites this value again.
            ConfigScripts = script;
        }

        /// <summary>
        /// Runs every action in list order on the calling thread; an exception from one action
        /// stops the actions after it.
        /// </summary>
        public void OnDeviceKeyDown()
        {
            System.Diagnostics.Trace.WriteLine("OnDeviceKeyDown : key = " + this.GetHashCode() + "dev = " + _device.GetHashCode() + " " + _device.Name);
            foreach (KeyAction action in Actions)
            {
                action.Run();
            }
        }

        public void AddAction(KeyAction action)
        {
            Actions.Add(action);
        }

        /// <summary>
        /// Copies the local config file to configs\ on the keypad, replacing any existing copy, but
        /// only when a device path exists and GetAvailableSpace reports more than 2048.
        /// </summary>
        void SaveConfigToDevice()
        {
            string? devicePath = _device.GetDevicePath();
            if (devicePath != null && _device.GetAvailableSpace() > 2048)
            {
                string savePath = devicePath + $"configs\\{ConstructFileName()}";
                System.Diagnostics.Trace.WriteLine("SaveConfigToDevice: devicePath = " + savePath);
                try
                {
                    if (File.Exists(savePath))
                    {
                        File.Delete(savePath);
                    }
                    File.Copy(GetConfigFilePath(), savePath);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                }
            }
        }
        /// <summary>
        /// Regenerates the local device script for this key from each action's device script,
        /// skipping actions that build nothing and dropping blank lines.
        /// </summary>
        void GenerateDeviceScript()
        {
            GetDeviceScriptFileDirectory();
            string executableDir = Communication.Utilities.GetExecutableDir();
            CreateDirIfNotExists(executableDir + $"\\scripts");
            if (_device.Id != null)
            {
                CreateDirIfNotExists(executableDir + $"\\scripts\\{_device.Id}");
            }
            else
            {
                CreateDirIfNotExists(executableDir + $"\\scripts\\unknown");
            }
            string deviceScriptPath = GetDeviceScriptFilePath();
            try
            {
                if (File.Exists(deviceScriptPath))
                {
                    File.Delete(deviceScriptPath);
                }
                DeviceScripts = "";
                // The old file was deleted above, so the writer starts from an empty file.
                StreamWriter streamWriter = new StreamWriter(deviceScriptPath);
                foreach (KeyAction action in Actions)
                {
                    if (action.ConstructDeviceScript())
                    {
                        if (action.DeviceScript != null && action.DeviceScript.Length > 0)
                        {
                            WriteConfigScriptToStream(streamWriter, action.DeviceScript);
                            DeviceScripts += action.DeviceScript;
                        }
                    }
                }
                streamWriter.Close();
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine("Exception: " + e.Message);
                DevicePort.WriteLog("deviceScriptPath = " + deviceScriptPath);
                DevicePort.WriteLog("GenerateDeviceScript Exception: " + e.Message);
            }
        }
        void SaveScriptToDevice()
        {
            // The script is built first so the file copied below is current.
            GenerateDeviceScript();
            if (_device != null)
            {
                string? devicePath = _device.GetDevicePath();
                DevicePort.WriteLog("[" + devicePath + "] ");
                // The device path is joined without a separator, so it must end with one; for
                // example, "E:\" gives "E:\scripts\profile_1_key_2.txt".
                string save_path = devicePath + $"scripts\\{ConstructFileName()}";
                try
                {
                    if (File.Exists(save_path))
                    {
                        File.Delete(save_path);
                    }
                    File.Copy(GetDeviceScriptFilePath(), save_path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                    DevicePort.WriteLog("copy to dev failed : " + e.Message.ToString());
                }
            }
        }
        void SaveIconToDevice()
        {
            if (_device != null)
            {
                string? devicePath = _device.GetDevicePath();
                System.Diagnostics.Trace.WriteLine("[" + devicePath + "] ");
                if (devicePath?.Length > 0)
                {
                    string? savePath = devicePath + $"app_icons\\{ConstructIconName()}";
                    string iconFilePath = GetDeviceIconFilePath();
                    System.Diagnostics.Trace.WriteLine("SaveIconToDevice : " + iconFilePath + " -> " + savePath);
                    try
                    {
                        // A key with no local icon also loses its icon on the keypad, which keeps
                        // the two in step.
                        if (File.Exists(iconFilePath) == false)
                        {
                            if (File.Exists(savePath))
                            {
                                File.Delete(savePath);
                            }
                        }
                        else
                        {
                            if (File.Exists(savePath))
                            {
                                File.Delete(savePath);
                            }
                            File.Copy(iconFilePath, savePath);
                        }
                    }
                    catch (Exception e)
                    {
                        System.Diagnostics.Trace.WriteLine(e);
                        DevicePort.WriteLog("copy to dev failed : " + e.Message.ToString());
                    }
                }
                else
                {
                    DevicePort.WriteLog("Does not find device storage driver");
                }
            }
        }
        /// <summary>
        /// Copies the config file that ExportConfigFile wrote under configs\&lt;device id&gt; to
        /// configs\ on the keypad, replacing any copy already there.
        /// </summary>
        void SaveCfgFileToDevice()
        {
            if (_device != null)
            {
                string? devicePath = _device.GetDevicePath();
                DevicePort.WriteLog("[" + devicePath + "] ");
                string save_path = devicePath + $"configs\\{ConstructFileName()}";
                System.Diagnostics.Trace.WriteLine(GetDeviceCfgFilePath() + " -> " + save_path);
                try
                {
                    if (File.Exists(save_path))
                    {
                        File.Delete(save_path);
                    }
                    File.Copy(GetDeviceCfgFilePath(), save_path);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.WriteLine(e);
                    DevicePort.WriteLog("copy to dev failed : " + e.Message.ToString());
                }
            }
        }
        /// <summary>
        /// A non-empty alias is sent as UTF-8 bytes with the add command; an empty one sends the
        /// delete command, so clearing the alias on screen also clears it on the keypad.
        /// </summary>
        void SaveAliasToDevice()
        {
            string normAlias = NormalizeAlias(Alias);
            Alias = normAlias;
            Command2Device c2d = new Command2Device();
            byte[] cmd;
            if (!string.IsNullOrEmpty(normAlias))
            {
                cmd = c2d.ConstructCmd(Command2Device.c2d_add_alias, _profile_id, _key_id, System.Text.Encoding.UTF8.GetBytes(normAlias));
            }
            else
            {
                cmd = c2d.ConstructCmd(Command2Device.c2d_del_alias, _profile_id, _key_id);
            }
            _device.Write(cmd);
        }

        /// <summary>Always clears the HID mode of the key on the device, then sets it when <see cref="HidModeOn"/> is enabled.</summary>
        void SaveHidModeToDevice()
        {
            Command2Device c2d = new Command2Device();
            _device.Write(c2d.ConstructCmd(Command2Device.c2d_reset_hid_mode, _profile_id, _key_id));
            if (HidModeOn)
            {
                _device.Write(c2d.ConstructCmd(Command2Device.c2d_set_hid_mode, _profile_id, _key_id));
            }
        }

        /// <summary>
        /// Order matters: ExportConfigFile must run before SaveCfgFileToDevice, which copies the
        /// file it writes, and SaveScriptToDevice builds its own script before copying. The
        /// HID-mode and alias commands go through _device.Write rather than through the storage
        /// path.
        /// </summary>
        public void SaveToDevice()
        {
            SaveIconToDevice();
            ExportConfigFile();
            SaveHidModeToDevice();
            SaveCfgFileToDevice();
            SaveScriptToDevice();
            SaveAliasToDevice();
        }

        /// <summary>
        /// Replaces Actions with the UI's own instances, not copies, and keeps at most
        /// MAX_ACTIONS_PER_KEY of them in the given order.
        /// </summary>
        public void ImportActions(System.Collections.ObjectModel.ObservableCollection<KeyAction> actions)
        {
            Actions.Clear();
            foreach (KeyAction action in actions)
            {
                if (Actions.Count >= MAX_ACTIONS_PER_KEY)
                {
                    break;
                }
                Actions.Add(action);
                System.Diagnostics.Trace.WriteLine("add " + action.Name + " " + action.Parameter + " " + this.GetHashCode());
            }
        }

        /// <summary>
        /// Copies a script line by line and drops empty lines; for example, "ACT a MK_PP\nMK_PP\n"
        /// writes two lines.
        /// </summary>
        static void WriteConfigScriptToStream(StreamWriter sw, string configScript)
        {
            using StringReader reader = new StringReader(configScript);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                if (line.Length > 0)
                {
                    sw.WriteLine(line);
                }
            }
        }
    }
}
