/*
 * Base model for one key action: it holds a display name, a bindable parameter, editor-layout
 * properties and two script buffers that subclasses fill. A subclass sets its type and editor
 * layout in its constructor, receives its parameter through SetParameter, and overrides Run,
 * ConstructConfigScript and ConstructDeviceScript. KeyCfg calls the Construct methods and then
 * reads ConfigScript or DeviceScript, and it calls Run when the key fires. Each property setter
 * raises change notification only when the value actually changes. Shared helpers build not-found
 * messages and show warnings on the UI thread from any thread.
 */
using ObdaRia.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;

namespace ObdaRia.Model
{
    public class KeyAction : ModelView.ViewModel
    {
        /// <summary>
        /// Set by each subclass constructor from the type_ constants below.
        /// </summary>
        public int KeyActionType;
        public string _Name { get; set; }

        /// <summary>
        /// These kind numbers for KeyActionType are separate from the single-character ids that
        /// KeyCfg reads from "ACT" lines, so launch app is 5 here but '2' in a saved file.
        /// </summary>
        public static readonly int type_access_website = 1;
        public static readonly int type_cmd = 2;
        public static readonly int type_delay = 3;
        public static readonly int type_function_key = 4;
        public static readonly int type_launch_app = 5;
        public static readonly int type_change_profile = 6;
        public static readonly int type_media_control = 7;
        public static readonly int type_mouse_click = 8;
        public static readonly int type_mouse_move = 9;
        public static readonly int type_open_folder = 10;
        public static readonly int type_shortcut = 11;
        public static readonly int type_input_text = 12;
        public static readonly int type_control = 13;
        public static readonly int type_open_file = 14;

        /// <summary>
        /// One choice in an action's combo list: the shown text, plus a HID code and a script
        /// keyword tied to it.
        /// </summary>
        public class ComboData
        {
            public int Id { get; set; }
            public string? Display { get; set; }

            public ushort HidCode { get; set; }

            public string? ScriptKeyword { get; set; }
        }

        /// <summary>
        /// Lines are joined with a bare "\n"; KeyCfg later splits them again with StringReader,
        /// which accepts "\n" as a line end.
        /// </summary>
        private const string NEW_LINE = "\n";

        public KeyAction(string name)
        {
            _Name = name;
        }

        /// <summary>
        /// Like every property below, the setter raises OnPropertyChanged with its own name only
        /// when the value differs, so setting the same value again causes no UI refresh.
        /// </summary>
        public string Name
        {
            get { return _Name; }
            set
            {
                if(_Name != value)
                {
                    _Name = value;
                    OnPropertyChanged("Name");
                }
            }
        }
        public string? _parameterTitle;
        public string? ParameterTitle
        {
            get { return _parameterTitle; }
            set
            {
                if (_parameterTitle != value)
                {
                    _parameterTitle = value;
                    OnPropertyChanged("ParameterTitle");
                }
            }
        }
        public string? _parameterHint;
        public string? ParameterHint
        {
            get { return _parameterHint; }
            set
            {
                if (_parameterHint != value)
                {
                    _parameterHint = value;
                    OnPropertyChanged("ParameterHint");
                }
            }
        }
        public string? _Parameter;
        public string? Parameter
        {
            get { return _Parameter; }
            set
            {
                if (_Parameter != value)
                {
                    _Parameter = value;
                    OnPropertyChanged("Parameter");
                }
            }
        }

        public bool _ParameterShowButton;
        public bool ParameterShowButton
        {
            get { return _ParameterShowButton; }
            set
            {
                if (_ParameterShowButton != value)
                {
                    _ParameterShowButton = value;
                    OnPropertyChanged("ParameterShowButton");
                }
            }
        }
        public string? _ParameterButtonContent;
        public string? ParameterButtonContent
        {
            get { return _ParameterButtonContent; }
            set
            {
                if (_ParameterButtonContent != value)
                {
                    _ParameterButtonContent = value;
                    OnPropertyChanged("ParameterButtonContent");
                }
            }
        }
        public bool _ParameterShowCombo;
        public bool ParameterShowCombo
        {
            get { return _ParameterShowCombo; }
            set
            {
                if (_ParameterShowCombo != value)
                {
                    _ParameterShowCombo = value;
                    OnPropertyChanged("ParameterShowCombo");
                }
            }
        }
        public bool _ParameterCheckboxChecked;
        public bool ParameterCheckboxChecked
        {
            get { return _ParameterCheckboxChecked; }
            set
            {
                if (_ParameterCheckboxChecked != value)
                {
                    _ParameterCheckboxChecked = value;
                    OnPropertyChanged("ParameterCheckboxChecked");
                }
            }
        }

        public List<ComboData>? _ComboContent;
        public List<ComboData>? ComboContent
        {
            get { return _ComboContent; }
            set
            {
                if(_ComboContent != value)
                {
                    _ComboContent = value;
                    OnPropertyChanged("ComboContent");
                }
            }
        }
        public bool _ParameterShowCheckbox;
        public bool ParameterShowCheckbox
        {
            get { return _ParameterShowCheckbox; }
            set
            {
                if (_ParameterShowCheckbox != value)
                {
                    _ParameterShowCheckbox = value;
                    OnPropertyChanged("ParameterShowCheckbox");
                }
            }
        }
        public string? _ParameterCheckboxContent;
        public string? ParameterCheckboxContent
        {
            get { return _ParameterCheckboxContent; }
            set
            {
                if (_ParameterCheckboxContent != value)
                {
                    _ParameterCheckboxContent = value;
                    OnPropertyChanged("ParameterCheckboxContent");
                }
            }
        }
        /// <summary>
        /// Sets an empty string rather than null, so the Parameter?.Length checks in subclasses
        /// read 0 and the action counts as invalid.
        /// </summary>
        public void Clear()
        {
            Parameter = "";
        }

        /// <summary>
        /// The base only traces; KeyCfg.OnDeviceKeyDown calls this on every action, so a subclass
        /// without an override does nothing when the key fires.
        /// </summary>
        public virtual void Run()
        {
            Trace.WriteLine("virtural func run");
        }

        /// <summary>Shows a warning message box; when called off the UI thread it is queued to the UI dispatcher.</summary>
        protected static void ShowRunError(string caption, string body)
        {
            // A local function lets the same call run inline or be queued to the dispatcher.
            void show()
            {
                MessageBox.Show(body, caption, MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // With no running Application, or when already on the UI thread, the box shows at once
            // and blocks the caller; otherwise BeginInvoke queues it and returns immediately.
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Normal, (Action)show);
            }
            else
            {
                show();
            }
        }

        /// <summary>Invalid or missing file path; configured text is trimmed into the message.</summary>
        protected static string FormatFileNotFoundMessage(string configuredPath, string fullPath)
        {
            return FormatPathNotFoundMessage(Resource.OpenFileNotFoundContent, Resource.OpenFileNotFoundWithConfiguredContent, configuredPath, fullPath);
        }

        /// <summary>Invalid or missing folder path; configured text is trimmed into the message.</summary>
        protected static string FormatFolderNotFoundMessage(string configuredPath, string fullPath)
        {
            return FormatPathNotFoundMessage(Resource.OpenFolderNotFoundContent, Resource.OpenFolderNotFoundWithConfiguredContent, configuredPath, fullPath);
        }

        private static string FormatPathNotFoundMessage(string singlePathFormat, string configuredAndResolvedFormat, string configuredPath, string fullPath)
        {
            // Whitespace around the configured path is dropped before it is compared and shown.
            string cfg = configuredPath.Trim();
            // Example: configured " C:\a.txt " trims to "C:\a.txt"; if that equals the resolved
            // path ignoring case, only one path is shown, otherwise the resolved path fills {0}
            // and the configured text fills {1}.
            if (string.Equals(cfg, fullPath, StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(singlePathFormat, fullPath);
            }
            return string.Format(configuredAndResolvedFormat, fullPath, cfg);
        }

        /// <summary>
        /// KeyCfg.ImportConfigFile passes the text after the "ACT x " prefix here; subclasses may
        /// override to parse it.
        /// </summary>
        public virtual void SetParameter(string para)
        {
            Parameter = para;
        }

        /// <summary>
        /// Returning true with no script is allowed, because KeyCfg skips a null or empty
        /// ConfigScript; such an action writes nothing to the config file.
        /// </summary>
        public virtual bool ConstructConfigScript()
        {
            Trace.WriteLine("virtural func ConstructConfigScript");
            return true;
        }
        public string? ConfigScript { get; set; }
        /// <summary>
        /// Subclasses call this before inserting lines; without it each rebuild would append to the
        /// previous script.
        /// </summary>
        protected void ClearScript()
        {
            ConfigScript = "";
        }
        protected void InsertConfigScriptLine(string line)
        {
            // ConfigScript may still be null here, but string concatenation treats null as empty,
            // so the first line still lands correctly.
            ConfigScript += line;
            ConfigScript += NEW_LINE;
        }

        public void PrintConfigScript()
        {
        }
        /// <summary>
        /// Same contract as ConstructConfigScript, but for the script that KeyCfg copies to the
        /// keypad.
        /// </summary>
        public virtual bool ConstructDeviceScript()
        {
            Trace.WriteLine("virtural func ConstructDeviceScript");
            return true;
        }
        public string? DeviceScript { get; set; }
        protected void ClearDeviceScript()
        {
            DeviceScript = "";
        }
        protected void InsertDeviceScriptLine(string line)
        {
            DeviceScript += line;
            DeviceScript += NEW_LINE;
        }
        /// <summary>
        /// Writes the whole DeviceScript to trace output; subclasses call it after building the
        /// script.
        /// </summary>
        public void PrintDeviceScript()
        {
            Trace.WriteLine(DeviceScript);
        }
    }
}
