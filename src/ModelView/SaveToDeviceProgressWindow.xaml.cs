/*
 * Progress dialog for saving to the device: a green fill inside a bordered track grows with the
 * fraction of steps done, and a text line names the current key or a status message. The last step
 * and the total are kept in fields, so the fill can be redrawn when the window loads or the bar is
 * resized.
 */
using System.Windows;

namespace ObdaRia.ModelView
{
    public partial class SaveToDeviceProgressWindow : Window
    {
        private int _lastStep;
        private int _totalSteps = 1;

        public SaveToDeviceProgressWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            // Redraws on resize so the fill keeps the same fraction of the new width.
            BarHost.SizeChanged += (_, _) => ApplyProgressWidth(_lastStep);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ApplyProgressWidth(_lastStep);
        }

        public void SetTotalSteps(int total)
        {
            // Totals of zero or less become 1, so the division in ApplyProgressWidth never divides
            // by zero.
            _totalSteps = total > 0 ? total : 1;
            _lastStep = 0;
            KeyStatusLine.Text = ObdaRia.Properties.Resource.SaveToDeviceProgressPreparing;
            ApplyProgressWidth(0);
        }

        public void ReportProgress(int current, int total, int keyIndex1Based)
        {
            _totalSteps = total > 0 ? total : 1;
            _lastStep = current;
            KeyStatusLine.Text = string.Format(ObdaRia.Properties.Resource.SaveToDeviceProgressSavingKey, keyIndex1Based);
            KeyStatusLine.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            ApplyProgressWidth(current);
        }

        /// <summary>Device log message plus progress bar for the current file.</summary>
        public void ReportCopyProgress(int current, int total, string statusMessage)
        {
            _totalSteps = total > 0 ? total : 1;
            _lastStep = current;
            KeyStatusLine.Text = statusMessage;
            KeyStatusLine.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0));
            ApplyProgressWidth(current);
        }

        private void ApplyProgressWidth(int currentStep)
        {
            // Subtracts 4 pixels for the 2-pixel border on each side, matching the fill's margin.
            // Before layout, ActualWidth is 0, so nothing is drawn until OnLoaded or SizeChanged
            // calls again.
            double inner = System.Math.Max(0, BarHost.ActualWidth - 4);
            if (inner <= 0)
            {
                return;
            }

            int total = _totalSteps > 0 ? _totalSteps : 1;
            // The fraction is clamped to 0..1; for example, a 204-pixel host at step 3 of 12 gives
            // inner 200, fraction 0.25 and a fill 50 pixels wide.
            double frac = System.Math.Min(1.0, System.Math.Max(0.0, (double)currentStep / total));
            ProgressFill.Width = inner * frac;
        }
    }
}
