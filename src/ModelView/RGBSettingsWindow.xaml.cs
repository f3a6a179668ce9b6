/*
 * Dialog that edits the RGB lighting mode and colour. On opening it loads the saved values into
 * the colour picker and the mode list. On Save it writes them back to settings and then sends them
 * to the device. Each handler creates and loads a fresh Settings, so saved fields this dialog does
 * not touch stay unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// RGBSettingWindow.xaml 的交互逻辑
    /// </summary>
    public partial class RGBSettingsWindow : Window
    {
        /// <summary>
        /// May be null; Save_Click then only stores the values in settings.
        /// </summary>
        private ObdaRia.Comunication.Device Dev;

        public RGBSettingsWindow(ObdaRia.Comunication.Device dev)
        {
            InitializeComponent();
            Dev = dev;

            Settings settings = new Settings();
            settings.Load();

            System.Diagnostics.Trace.WriteLine("mode = " + settings.RgbMode.ToString() + " color = " + settings.RgbColorR.ToString() + " " + settings.RgbColorG.ToString()
                + " " + settings.RgbColorB.ToString() + " " + settings.RgbColorA.ToString());

            // The saved mode is used directly as the list index; RgbMode 0, the default when there
            // is no settings file, selects the first entry.
            ui_mode.SelectedIndex = settings.RgbMode;
            main.Color.RGB_R = settings.RgbColorR;
            main.Color.RGB_G = settings.RgbColorG;
            main.Color.RGB_B = settings.RgbColorB;
            main.Color.A = settings.RgbColorA;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("selectedcolor = "+ main.SelectedColor.ToString());
            System.Diagnostics.Trace.WriteLine("mode = "+ui_mode.SelectedIndex.ToString() + " "+ui_mode.SelectedValue?.ToString());

            Settings settings = new Settings();

            // Load runs before the assignments because Save writes the whole object, and an
            // unloaded instance would overwrite the other settings with defaults.
            settings.Load();
            settings.RgbColorR = main.SelectedColor.R;
            settings.RgbColorG = main.SelectedColor.G;
            settings.RgbColorB = main.SelectedColor.B;
            settings.RgbColorA = main.SelectedColor.A;
            settings.RgbMode = ui_mode.SelectedIndex;
            settings.Save();

            // Settings are saved before the device calls, so the choice persists even when no
            // device is attached.
            Dev?.SetRgbMode(ui_mode.SelectedIndex);
            Dev?.SetRgbColor(main.SelectedColor);
        }

        private void OnModeChanged(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Trace.WriteLine("OnModeChanged idx = "+ui_mode.SelectedIndex.ToString());
        }
    }
}
