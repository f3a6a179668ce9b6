/*
 * Sets up the application process: on startup it claims a named mutex so only one copy runs, loads
 * settings, copies user default files, forces English and, when the loaded setting allows, starts
 * a named-pipe JSON service whose messages are only traced. The pipe's running state is kept in a
 * static flag and announced through a static event, raised true after the service starts and false
 * when it is disposed on exit. Window theming is initialized in the static constructor and
 * attached to the main window after base startup if that window already exists.
 */
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using ObdaRia.Properties;
using ObdaRia.utilities;
using System;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace ObdaRia
{
    // Logic for WPF application.
    public partial class App : Application
    {
        // Run-once mutex control.
        public static Mutex _mutex;

        // Named pipe service instance, shared with the settings window
        internal static NamedPipeJsonService _namedPipeService;

        // Static constructor hooks Window creation events for global theming.
        static App()
        {
            WindowThemeHelper.Initialize();
        }
        // Raised when the named pipe service starts or stops. True = running, False = stopped/failed.
        public static event EventHandler<bool> NamedPipeServiceStatusChanged;

        // Convenience static flag to know current state.
        public static bool NamedPipeServiceRunning { get; private set; } = false;

        // Helper to raise the event and update the static flag.
        public static void RaiseNamedPipeStatus(bool running)
        {
            // The flag is set before handlers run so that a handler reading
            // NamedPipeServiceRunning sees the new value; handlers get a null sender because the
            // event is static.
            NamedPipeServiceRunning = running;
            try
            {
                NamedPipeServiceStatusChanged?.Invoke(null, running);
            }
            catch
            {
                // Swallow handler exceptions so startup/shutdown isn't interrupted.
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Run-once mutex exit control.
            _mutex = new Mutex(true, "nexmacroconfig", out bool firstRun);
            // firstRun is false when another process already owns the mutex; keeping it in a
            // static field holds the reference for the process lifetime.
            if (!firstRun)
            {
                Trace.WriteLine("quit due to multiple instance");

                // Environment.Exit ends the process here, so no later startup step runs for a
                // second copy.
                System.Windows.MessageBox.Show("There is another instatnce already running");

                // Force exit just to be safe
                Environment.Exit(0);
            }

            // load settings to retrieve persisted settings
            Settings settings = new Settings();
            settings.Load();

            // Ensure user defaults are copied (no-op if file exists)
            try
            {
                // A failure is only traced, so startup continues without the copied files.
                Communication.Utilities.EnsureUserDefaultsCopied();
            }
            catch (Exception ex)
            {
                Trace.WriteLine("EnsureUserDefaultsCopied failed: " + ex);
            }

            // Set forced language. Loads Properties.Resource, the English version.
            SetLanguage();

            // start named pipe service at app startup (controlled by settings)
            try
            {
                // If construction or Start throws, the status event is never raised and
                // NamedPipeServiceRunning stays false.
                if (settings.EnableNamedPipeService)
                {
                    _namedPipeService = new NamedPipeJsonService("ezb-macropad");
                    _namedPipeService.MessageReceived += NamedPipe_MessageReceived;
                    _namedPipeService.Start();
                    Trace.WriteLine("NamedPipeJsonService started on app startup");
                    RaiseNamedPipeStatus(true);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to start NamedPipeJsonService on startup: " + ex);
            }

            base.OnStartup(e);

            // Attach the theme helper to the main window, if it already exists
            if (Application.Current.MainWindow != null)
            {
                WindowThemeHelper.Attach(Application.Current.MainWindow);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // stop named pipe service when app exits to ensure clean shutdown
            try
            {
                if (_namedPipeService != null)
                {
                    // The handler is detached before disposal, and status false is raised only
                    // when a service had been created.
                    _namedPipeService.MessageReceived -= NamedPipe_MessageReceived;
                    _namedPipeService.Dispose();
                    _namedPipeService = null;
                    RaiseNamedPipeStatus(false);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error stopping NamedPipeJsonService on exit: " + ex);
            }

            base.OnExit(e);
        }

        // handle pipe messages at app level.
        private void NamedPipe_MessageReceived(object sender, PipeJsonMessageEventArgs e)
        {
            // log raw JSON and dispose parsed JsonDocument to avoid leaking.
            System.Diagnostics.Trace.WriteLine("App NamedPipe msg: " + e.RawJson);
            // Only RawJson is used, so the parsed document is disposed right after logging.
            e.Json.Dispose();
        }

        private void SetLanguage()
        {
            CultureInfo ci = new CultureInfo("en");

            // Setting both the current thread and the default thread cultures makes threads
            // created later use English too.
            Thread.CurrentThread.CurrentCulture = ci;
            Thread.CurrentThread.CurrentUICulture = ci;

            CultureInfo.DefaultThreadCurrentCulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;

            Resource.Culture = ci;
            // OverrideMetadata throws if called twice for the same type, so SetLanguage must run
            // only once per process.
            FrameworkElement.LanguageProperty.OverrideMetadata(typeof(FrameworkElement), new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));
        }

    }

}
