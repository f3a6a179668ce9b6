/*
 * Lets the user edit the tool's saved settings and applies some of them at once. The constructor
 * loads the settings, binds them to the panel and fills the time zone and refresh lists. Save
 * copies the list choices back, writes everything, brings the JSON message service in line with
 * the saved flag and closes the window. The start-with-Windows box writes or removes a per-user
 * Run registry entry directly. The service box saves and starts or stops the service as soon as it
 * is toggled.
 */
using ObdaRia.Comunication;
using ObdaRia.Properties;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO.Ports;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;


namespace ObdaRia.ModelView
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public Settings _settings = new();
        /// <summary>
        /// Null while the service is not running; start creates it only when it is null, and stop
        /// sets it back to null. It is the one service of the program, which App starts at
        /// startup, so every settings window starts and stops that same instance.
        /// </summary>
        private static NamedPipeJsonService? _namedPipeService
        {
            get { return App._namedPipeService; }
            set { App._namedPipeService = value; }
        }

        public SettingsWindow()
        {
            InitializeComponent();
            _settings.Load();

            // When the loaded service flag is true, this binding ticks its box, which raises
            // Checked and so saves and starts the service during construction.
            ui_settings.DataContext = _settings;
            ui_settings_pcinfo_refresh.SelectedIndex = _settings.PcinfoFreshFrequencyIndex;

            ReadOnlyCollection<TimeZoneInfo> allTimeZones = TimeZoneInfo.GetSystemTimeZones();
            ui_settings_timezone.ItemsSource = allTimeZones;

            // Throws if the stored id is not a time zone known to this machine; IndexOf gives -1
            // when there is no match, which leaves the list with nothing selected.
            TimeZoneInfo currentTimeZone = TimeZoneInfo.FindSystemTimeZoneById(_settings.TzId);
            int tzIdx = allTimeZones.IndexOf(currentTimeZone);
            ui_settings_timezone.SelectedIndex = tzIdx;
        }

        private void Save_Button_Click(object sender, RoutedEventArgs e)
        {
            _settings.PcinfoFreshFrequencyIndex = ui_settings_pcinfo_refresh.SelectedIndex;
            
            var timeZones = TimeZoneInfo.GetSystemTimeZones();
            // Relies on this list having the same order as the one given to the combo in the
            // constructor, so the combo index picks the same zone.
            var selectedTimeZone = timeZones[ui_settings_timezone.SelectedIndex];
            _settings.TzId = selectedTimeZone.Id;

            _settings.Save();

            // Update named pipe service state
            if (_settings.EnableNamedPipeService)
            {
                // Either call does nothing when the service is already in the wanted state, since
                // start skips an existing instance and stop skips a null one.
                StartNamedPipeService();
            }
            else
            {
                StopNamedPipeService();
            }

            Close();
        }

        private void Auto_Start_Checked(object sender, RoutedEventArgs e)
        {
            using var startupKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
            var pathToExe = Environment.ProcessPath;

            Trace.WriteLine("Auto_Start_Checked path=" + pathToExe);

            // Windows runs the commands listed under this key at user logon; the value name must
            // match the one deleted in Auto_Start_Unchecked.
            startupKey?.SetValue("NexMacro Config", pathToExe);
        }

        private void Auto_Start_Unchecked(object sender, RoutedEventArgs e)
        {
            try
            {
                using var startupKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", true);
                // Passing false makes a missing value a no-op instead of an exception; any other
                // registry error is only logged.
                startupKey?.DeleteValue("NexMacro Config", false);
            }
            catch(Exception ex)
            {
                Trace.WriteLine("Auto_Start_Unchecked registry: " + ex);
            }
            Trace.WriteLine("Auto_Start_Unchecked");
        }

        private void Auto_Reset_Checked(object sender, RoutedEventArgs e)
        {
            // Changes only the in-memory setting; it is written to disk by the next Save.
            _settings.AutoResetDeviceWhenLaunch = true;
            Trace.WriteLine("Auto_Reset_Checked");
        }

        private void Auto_Reset_Unchecked(object sender, RoutedEventArgs e)
        {
            _settings.AutoResetDeviceWhenLaunch = false;
            Trace.WriteLine("Auto_Reset_Unchecked");
        }

        private void NamedPipe_Checked(object sender, RoutedEventArgs e)
        {
            // Unlike the other options, this is saved at once and takes effect without waiting for
            // the Save button.
            _settings.EnableNamedPipeService = true;
            _settings.Save();
            StartNamedPipeService();
        }

        private void NamedPipe_Unchecked(object sender, RoutedEventArgs e)
        {
            _settings.EnableNamedPipeService = false;
            _settings.Save();
            StopNamedPipeService();
        }

        private void StartNamedPipeService()
        {
            try
            {
                if (_namedPipeService == null)
                {
                    _namedPipeService = new NamedPipeJsonService("ezb-macropad");
                    _namedPipeService.MessageReceived += NamedPipe_MessageReceived;
                    _namedPipeService.Start();
                    Trace.WriteLine("Named pipe service started");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to start named pipe service: " + ex);
            }
        }

        private async void StopNamedPipeService()
        {
            try
            {
                if (_namedPipeService != null)
                {
                    // Cleared before the await, so a start while this stop is pending builds a
                    // fresh instance instead of keeping the one being stopped.
                    NamedPipeJsonService service = _namedPipeService;
                    _namedPipeService = null;
                    service.MessageReceived -= NamedPipe_MessageReceived;
                    // Callers do not wait: control returns to them at this await, so
                    // Save_Button_Click can close the window before the stop completes.
                    await service.StopAsync();
                    service.Dispose();
                    Trace.WriteLine("Named pipe service stopped");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to stop named pipe service: " + ex);
            }
        }

        private void NamedPipe_MessageReceived(object? sender, PipeJsonMessageEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine($"NamedPipe msg: {e.RawJson}");
            // The parsed JSON is disposed here once it is logged, so it must not be read after
            // this handler returns.
            e.Json.Dispose();
        }
    }
}
