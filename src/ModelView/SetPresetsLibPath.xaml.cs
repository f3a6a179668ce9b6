/*
 * Dialog for choosing the presets library folder. It starts with a presets folder beside the
 * executable, lets Locate replace it with a folder the user picks, and closes from OK with
 * DialogResult true.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// SetPresetsLibPath.xaml 的交互逻辑
    /// </summary>
    public partial class SetPresetsLibPath : Window
    {
        private string Path;

        public SetPresetsLibPath()
        {
            InitializeComponent();
            // set to presets under app dir
            Path = System.IO.Path.Combine(ObdaRia.Communication.Utilities.GetExecutableDir(), "presets");
            ui_path.Text = Path;
        }

        private void Locate_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog();

            // A cancelled picker leaves the previous path and text unchanged.
            if (dialog.ShowDialog() == true)
            {
                Path = dialog.FolderName;
                ui_path.Text = Path;
            }
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }
    }
}
