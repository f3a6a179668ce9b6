/*
 * Modal prompt for device-versus-PC config sync that picks its layout from the analysis status. A
 * conflict shows use-device, keep-PC and cancel buttons; any other status shows sync-now and
 * not-now buttons. The static Show method is the only way in: it blocks on ShowDialog and then
 * returns Result. Each button sets Result before closing; closing from the title bar leaves Result
 * at its default value.
 */
using System.Windows;

using ObdaRia.Properties;
using ObdaRia.utilities;

namespace ObdaRia.ModelView
{
    public partial class ConfigSyncPromptWindow : Window
    {
        public ConfigSyncPromptResult Result { get; private set; }

        /// <summary>
        /// Private so every use goes through Show, which sets the owner and reads Result after the
        /// dialog closes.
        /// </summary>
        private ConfigSyncPromptWindow(ConfigSyncAnalysis analysis)
        {
            InitializeComponent();

            // Only Conflict gets the three-button layout; every other status falls through to the
            // first-connect layout.
            if (analysis.Status == ConfigSyncStatus.Conflict)
            {
                Title = Resource.ConfigSyncConflictTitle;
                TitleText.Text = Resource.ConfigSyncConflictTitle;
                ContentText.Text = Resource.ConfigSyncConflictContent;
                FirstConnectButtons.Visibility = Visibility.Collapsed;
                ConflictButtons.Visibility = Visibility.Visible;
                UseDeviceButton.Content = Resource.ConfigSyncUseDevice;
                KeepPcButton.Content = Resource.ConfigSyncKeepPc;
                CancelButton.Content = Resource.ConfigSyncCancel;
            }
            else
            {
                Title = Resource.ConfigSyncFirstConnectTitle;
                TitleText.Text = Resource.ConfigSyncFirstConnectTitle;
                ContentText.Text = Resource.ConfigSyncFirstConnectContent;
                SyncNowButton.Content = Resource.ConfigSyncNow;
                NotNowButton.Content = Resource.ConfigSyncNotNow;
            }
        }

        public static ConfigSyncPromptResult Show(Window owner, ConfigSyncAnalysis analysis)
        {
            var window = new ConfigSyncPromptWindow(analysis) { Owner = owner };
            window.ShowDialog();
            // DialogResult is true only for SyncFromDevice, while KeepPc and Declined both give
            // false, so callers must read Result rather than the ShowDialog return value.
            return window.Result;
        }

        private void SyncNowButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConfigSyncPromptResult.SyncFromDevice;
            DialogResult = true;
            Close();
        }

        private void NotNowButton_Click(object sender, RoutedEventArgs e)
        {
            // Not now and Cancel both map to Declined, so callers cannot tell which layout was
            // dismissed.
            Result = ConfigSyncPromptResult.Declined;
            DialogResult = false;
            Close();
        }

        private void UseDeviceButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConfigSyncPromptResult.SyncFromDevice;
            DialogResult = true;
            Close();
        }

        private void KeepPcButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConfigSyncPromptResult.KeepPc;
            DialogResult = false;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Result = ConfigSyncPromptResult.Declined;
            DialogResult = false;
            Close();
        }
    }
}
