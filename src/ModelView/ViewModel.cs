/*
 * Holds the app's user settings and a per-device record of config-sync conflict choices, stored as
 * one JSON object in a settings file under the local app data folder. Load fills the instance from
 * that file, first copying an older file from the current working directory when only that one
 * exists. Save serializes the whole object, and SetSyncState saves right away. Some properties
 * raise change notifications through the ViewModel base so bound views update. Callers create a
 * Settings, call Load, change values, then Save; saving without loading overwrites the file with
 * defaults.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Diagnostics;


namespace ObdaRia.ModelView
{
    // Stored per device info. Fingerprints let us decide whether the file
    // changed since the user last resolved a device-conflict.
    public class DeviceSyncStateEntry
    {
        /// <summary>
        /// Defaults to an empty string, so an entry read from JSON without this key still has a
        /// non-null fingerprint.
        /// </summary>
        [JsonInclude]
        public string DeviceFingerprint { get; set; } = "";
        [JsonInclude]
        public string PcFingerprint { get; set; } = "";
        [JsonInclude]
        public ConfigSyncResolution Resolution { get; set; }

        /// <summary>
        /// The public parameterless constructor lets System.Text.Json create entries when it reads
        /// the DeviceSyncState dictionary.
        /// </summary>
        public DeviceSyncStateEntry() { }
    }

    public abstract class ViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The event is copied to a local first, so a handler removed between the check and the
        /// call cannot cause a null invocation.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class Settings : ModelView.ViewModel
    {
        /// <summary>
        /// Public backing fields without [JsonInclude] are skipped by System.Text.Json, so only the
        /// property appears in the file.
        /// </summary>
        public string _Ssid;
        [JsonInclude]
        public string Ssid {
            get { return _Ssid; }
            set {
                // Notifies only on a real change, so Load assigning an equal value raises no
                // event.
                if (_Ssid != value) { 
                    _Ssid = value;
                    OnPropertyChanged("Ssid");
                }
            }
        }

        public string _Pw;
        [JsonInclude]
        public string Pw
        {
            get { return _Pw; }
            set
            {
                if(_Pw != value)
                {
                    _Pw = value;
                    OnPropertyChanged("Pw");
                }
            }
        }


        /// <summary>
        /// These are plain fields, which System.Text.Json skips unless they are marked
        /// [JsonInclude]; they raise no change notification.
        /// </summary>
        [JsonInclude]
        public int RgbMode;

        [JsonInclude]
        public byte RgbColorR;

        [JsonInclude]
        public byte RgbColorG;

        [JsonInclude]
        public byte RgbColorB;

        [JsonInclude]
        public byte RgbColorA;



        [JsonInclude]
        public bool EnableDynamicProfileSwitching;

        /// <summary>
        /// Set to 1 when no settings file exists.
        /// </summary>
        [JsonInclude]
        public int DynamicProfileSwithingDefaultProfile;

        [JsonInclude]
        public string TzId;

        /// <summary>
        /// This is an index into the table in GetPcinfoRefreshFreqInSec, not a number of seconds.
        /// </summary>
        [JsonInclude]
        public int PcinfoFreshFrequencyIndex;

        public bool _AutoStart;
        [JsonInclude]
        public bool AutoStart
        {
            get { return _AutoStart; }
            set
            {
                if (_AutoStart != value)
                {
                    _AutoStart = value;
                    OnPropertyChanged("AutoStart");
                }
            }
        }

        public bool _AutoResetDeviceWhenLaunch;
        [JsonInclude]
        public bool AutoResetDeviceWhenLaunch
        {
            get { return _AutoResetDeviceWhenLaunch; }
            set
            {
                if (_AutoResetDeviceWhenLaunch != value)
                {
                    _AutoResetDeviceWhenLaunch = value;
                    OnPropertyChanged("AutoResetDeviceWhenLaunch");
                }
            }
        }

        /// <summary>
        /// This backing field is also marked [JsonInclude], so it is written to JSON beside the
        /// property with the same value.
        /// </summary>
        [JsonInclude]
        public bool _EnableNamedPipeService;
        [JsonInclude]
        public bool EnableNamedPipeService {
            get { return _EnableNamedPipeService; }
            set
            {
                if (_EnableNamedPipeService != value)
                {
                    _EnableNamedPipeService = value;
                    OnPropertyChanged("EnableNamedPipeService");
                }
            }
        }

        /// <summary>First-run / tutorial toggle; migrates legacy inverse key from settings.txt when missing.</summary>
        [JsonInclude]
        public bool ShowGettingStartedWizardOnStartup { get; set; } = true;

        /// <summary>
        /// Defaults to true; Load reads this key straight from the raw JSON, so an older file
        /// without it keeps the toolbar shown.
        /// </summary>
        [JsonInclude]
        public bool ShowMainToolbar { get; set; } = true;

        /// <summary>Last config sync outcome per device - used to suppress the
        /// conflict dialog when the user already picked a "neither/local wins"
        /// resolution for the same fingerprints.</summary>
        [JsonInclude]
        public Dictionary<string, DeviceSyncStateEntry> DeviceSyncState { get; set; }
            = new Dictionary<string, DeviceSyncStateEntry>();

        // No longer save setting inside app directory, instead we save settings to
        // C:\Users\<user>\AppData\Local\NexMacro Config\settings.txt
        // so that user does not need to have admin right to run the app

        // 旧版配置：位于当前工作目录
        private string GetLegacySavedFilePath()
        {
            // Relative to the current working directory, so which older file is found depends on
            // where the app was started from.
            return Path.Combine(Directory.GetCurrentDirectory(), "settings.txt");
        }

        /// <summary>
        /// Creates the folder on every call, so Save and Load can assume it exists; CreateDirectory
        /// does nothing when it already exists.
        /// </summary>
        private string getSavedFilePath()
        {
            string savedDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "NexMacro Config");
            Directory.CreateDirectory(savedDirectory);
            return Path.Combine(savedDirectory, "settings.txt");
        }


        /// <summary>
        /// Overwrites the whole file with every included member of this instance. Failures such as
        /// missing write access are only traced, so the caller is not told that the save failed.
        /// </summary>
        public void Save()
        {
            try
            {
                var path = getSavedFilePath();
                string jsonString = JsonSerializer.Serialize(this);
                File.WriteAllText(path, jsonString);
                Trace.WriteLine("save : " + path);
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Settings.Save failed (permissions or disk): " + ex);
            }
        }

        public void Load()
        {
            string savedPath = getSavedFilePath();
            string legacyPath = GetLegacySavedFilePath();
            // Migration runs only when the new file is missing. It copies rather than moves, so
            // the older file stays, and overwrite false keeps any file that appeared in the
            // meantime.
            if (!File.Exists(savedPath) && File.Exists(legacyPath))
            {
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(savedPath));
                    File.Copy(legacyPath, savedPath, overwrite: false);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Migrate settings file failed: " + ex);
                }
            }

            // Unlike Save, the read and parse here are not wrapped in try, so an unreadable or
            // malformed file makes Load throw.
            if (File.Exists(savedPath))
            {
                string text = File.ReadAllText(savedPath);
                // Deserialize returns a new object, so values are copied into this one field by
                // field; a newly added setting must also be copied here or it is saved but never
                // reloaded.
                Settings inst = JsonSerializer.Deserialize<Settings>(text);
                Ssid = inst.Ssid;
                Pw = inst.Pw;
                PcinfoFreshFrequencyIndex = inst.PcinfoFreshFrequencyIndex;
                AutoStart = inst.AutoStart;
                TzId = inst.TzId;
                // Example: a file written without TzId gives null here, which falls back to the
                // machine's local time zone ID.
                if (TzId == null)
                {
                    TzId = TimeZoneInfo.Local.Id;
                }
                EnableDynamicProfileSwitching = inst.EnableDynamicProfileSwitching;
                DynamicProfileSwithingDefaultProfile = inst.DynamicProfileSwithingDefaultProfile;
                AutoResetDeviceWhenLaunch = inst.AutoResetDeviceWhenLaunch;
                RgbMode = inst.RgbMode;
                RgbColorR = inst.RgbColorR;
                RgbColorG = inst.RgbColorG;
                RgbColorB = inst.RgbColorB;
                RgbColorA = inst.RgbColorA;
                EnableNamedPipeService = inst.EnableNamedPipeService;
                // A null dictionary from JSON becomes empty, so GetSyncState and SetSyncState can
                // index it without a null check.
                DeviceSyncState = inst.DeviceSyncState ?? new Dictionary<string, DeviceSyncStateEntry>();

                // These two flags are read from the raw JSON so that a missing key can be told
                // apart from a stored value. GetBoolean throws if the stored value is not true or
                // false.
                using (JsonDocument doc = JsonDocument.Parse(text))
                {
                    JsonElement root = doc.RootElement;
                    ShowMainToolbar = root.TryGetProperty("ShowMainToolbar", out JsonElement st) ? st.GetBoolean() : true;
                    if (root.TryGetProperty(
                            "ShowGettingStartedWizardOnStartup",
                            out JsonElement gp))
                    {
                        ShowGettingStartedWizardOnStartup = gp.GetBoolean();
                    }
                    else if (root.TryGetProperty(
                                 "GettingStartedWizardDontShowAgain",
                                 out JsonElement legacy))
                    {
                        // The older key is inverted: GettingStartedWizardDontShowAgain true gives
                        // ShowGettingStartedWizardOnStartup false.
                        ShowGettingStartedWizardOnStartup = !legacy.GetBoolean();
                    }
                    else
                    {
                        ShowGettingStartedWizardOnStartup = true;
                    }
                }
            }
            else
            {
                // No file exists: white at full alpha, mode 0, refresh disabled, default profile
                // 1. Nothing is written to disk until Save is called.
                Ssid = "";
                Pw = "";
                PcinfoFreshFrequencyIndex = 0; // no pcinfo support
                AutoStart = false;
                TzId = TimeZoneInfo.Local.Id;
                EnableDynamicProfileSwitching = false;
                DynamicProfileSwithingDefaultProfile = 1;
                AutoResetDeviceWhenLaunch = false;
                EnableNamedPipeService = false;
                ShowMainToolbar = true;
                ShowGettingStartedWizardOnStartup = true;
                RgbMode = 0;
                RgbColorR = 255;
                RgbColorG = 255;
                RgbColorB = 255;
                RgbColorA = 255;
                DeviceSyncState = new Dictionary<string, DeviceSyncStateEntry>();
            }
        }

        // Lookup last-known sync state for a device. Returns null when we've
        // never resolved a conflict for it.
        public DeviceSyncStateEntry GetSyncState(string deviceId)
        {
            // A null or empty ID returns null, the same as a device with no entry, since
            // TryGetValue leaves v null on a miss.
            if (string.IsNullOrEmpty(deviceId)) return null;
            DeviceSyncState.TryGetValue(deviceId, out var v);
            return v;
        }

        /// <summary>
        /// Adds or replaces the device's entry and saves at once, so any other unsaved changes on
        /// this instance are written too. deviceId must not be null, or the dictionary indexer
        /// throws.
        /// </summary>
        public void SetSyncState(string deviceId, string deviceFingerprint, string pcFingerprint,
            ConfigSyncResolution resolution)
        {
            DeviceSyncState[deviceId] = new DeviceSyncStateEntry
            {
                DeviceFingerprint = deviceFingerprint,
                PcFingerprint = pcFingerprint,
                Resolution = resolution,
            };
            Save();
        }

        /// <summary>
        /// Maps the stored index to seconds: 0 to 0 (disabled), 1 to 3, 2 to 10, 3 to 30, 4 to 60;
        /// any other index also gives 0.
        /// </summary>
        public int GetPcinfoRefreshFreqInSec()
        {
            int secs = 0; // disabled
            switch (PcinfoFreshFrequencyIndex)
            {
                case 0:
                    secs = 0;
                    break;
                case 1:
                    secs = 3;
                    break;
                case 2:
                    secs = 10;
                    break;
                case 3:
                    secs = 30;
                    break;
                case 4:
                    secs = 60;
                    break;
                default:
                    break;
            }

            return secs;
        }
    }
}
