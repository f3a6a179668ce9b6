/*
 * Runs a modal eight-page wizard. The static entry points check the stored startup flag and open
 * the window as a dialog over an owner. Back and Next move one page index, and UpdatePage rebuilds
 * the whole view from it: it shows one page's panels, loads title and body text from a key table,
 * starts the looping video of the current page and stops the others. Closing always releases all
 * three videos. It then writes the show-on-startup checkbox back to settings, but only if the last
 * page was reached.
 */
using System;
using System.Windows;

namespace ObdaRia.ModelView
{
    public partial class GettingStartedWizardWindow : Window
    {
        /// <summary>
        /// The indexes must match the order of Pages, and PageCount must equal its length.
        /// UpdatePage indexes Pages directly, and the Next guard stops at PageCount - 1.
        /// </summary>
        private const int PageCount = 8;
        private const int Step1PageIndex = 1;
        private const int Step2PageIndex = 2;
        private const int Step3PageIndex = 3;
        private const int Tip1PageIndex = 4;
        private const int HidModeTipPageIndex = 5;
        private const int Tip3PageIndex = 6;
        private const int Tip4PageIndex = 7;

        /// <summary>
        /// Each entry holds resource keys, not text. A key missing from the resources shows as the
        /// raw key instead of failing.
        /// </summary>
        private static readonly (string titleKey, string bodyKey)[] Pages =
        {
            ("GettingStartedWizardOverviewTitle", "GettingStartedWizardOverviewBody"),
            ("GettingStartedWizardStep1Title", "GettingStartedWizardStep1Body"),
            ("GettingStartedWizardStep2Title", "GettingStartedWizardStep2Body"),
            ("GettingStartedWizardStep3Title", "GettingStartedWizardStep3Body"),
            ("GettingStartedWizardTip1Title", "GettingStartedWizardTip1Body"),
            ("GettingStartedWizardTip2Title", "GettingStartedWizardTip2Body"),
            ("GettingStartedWizardTip3Title", "GettingStartedWizardTip3Body"),
            ("GettingStartedWizardTip4Title", "GettingStartedWizardTip4Body")
        };

        /// <summary>
        /// The Back and Next guards keep this within 0..PageCount-1.
        /// </summary>
        private int _pageIndex;
        private bool _completed;
        /// <summary>
        /// This is set when the last page is shown and never cleared, so going back after that
        /// still lets the preference be saved on close.
        /// </summary>
        private bool _visitedLastPage;

        public GettingStartedWizardWindow()
        {
            InitializeComponent();

            var settings = new Settings();
            settings.Load();
            // The checkbox starts from the stored value, so reaching the end and closing without
            // touching it saves the same value back.
            ShowOnStartupCheckBox.IsChecked = settings.ShowGettingStartedWizardOnStartup;

            _pageIndex = 0;
            UpdatePage();
        }

        /// <summary>Call after the main UI has appeared; shows the wizard only if the user has not dismissed it.</summary>
        public static void ShowIfNeeded(Window owner)
        {
            var settings = new Settings();
            settings.Load();
            // When the flag is false the wizard does not open here; calling Show directly ignores
            // the flag.
            if (!settings.ShowGettingStartedWizardOnStartup)
                return;
            Show(owner);
        }

        public static void Show(Window owner)
        {
            var wnd = new GettingStartedWizardWindow
            {
                Owner = owner
            };
            // This blocks the caller until the wizard closes.
            wnd.ShowDialog();
        }

        /// <summary>
        /// Starts playback of a video (MP4) from the Video folder in the app directory, at once if it is already open or else once it has opened.
        /// </summary>
        private void PlayVideoWhenReady(System.Windows.Controls.MediaElement video, string fileName)
        {
            // If the file is missing, the method returns silently and the panel shows without a
            // video.
            string path = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Video", fileName);
            if (!System.IO.File.Exists(path))
                return;

            var uri = new System.Uri(path, System.UriKind.Absolute);

            // A matching Source with a known duration means this file is already open, so it is
            // rewound and played at once instead of reloaded.
            if (video.Source == uri && video.NaturalDuration.HasTimeSpan)
            {
                Play();
                return;
            }

            void Play()
            {
                video.Position = System.TimeSpan.Zero;
                video.Play();
            }

            // The handler is declared before it is assigned so the lambda can unsubscribe itself
            // and run once per load. Otherwise each return to the page would add another handler.
            System.Windows.RoutedEventHandler onOpened = null;
            onOpened = (_, _) =>
            {
                video.MediaOpened -= onOpened;
                Play();
            };

            // The handler is attached before Source changes, so it is already in place when the
            // open completes.
            video.MediaOpened += onOpened;
            video.Source = uri;
        }

        /// <summary>Stops playback and releases the media so the file is not locked.</summary>
        private static void StopVideo(System.Windows.Controls.MediaElement video)
        {
            // StopVideo also clears Source. Because of that, the next PlayVideoWhenReady call sees
            // a different Source and waits for MediaOpened again.
            video.Stop();
            video.Close();
            video.Source = null;
        }

        /// <summary>Gets a string for the current UI culture, falling back to the key itself.</summary>
        private static string GetResourceString(string key)
        {
            // If Culture is null, ResourceManager uses the current UI culture.
            string? value = Properties.Resource.ResourceManager.GetString(key, Properties.Resource.Culture);
            return value ?? key;
        }

        private void UpdatePage()
        {
            (string titleKey, string bodyKey) = Pages[_pageIndex];
            bool isOverview = _pageIndex == 0;

            PageTitleText.Text = GetResourceString(titleKey);
            // Pages 5 and 6 replace the plain body with their own panels, so PageBodyText is
            // hidden there even though its text is still set.
            bool useHidModeTipLayout = _pageIndex == HidModeTipPageIndex;
            bool useLightTipLayout = _pageIndex == Tip3PageIndex;
            PageBodyText.Text = GetResourceString(bodyKey);
            PageBodyText.Visibility = (useHidModeTipLayout || useLightTipLayout)
                ? Visibility.Collapsed
                : Visibility.Visible;
            Tip2BodyPanel.Visibility = useHidModeTipLayout ? Visibility.Visible : Visibility.Collapsed;
            Tip3BodyPanel.Visibility = useLightTipLayout ? Visibility.Visible : Visibility.Collapsed;
            // The format gets _pageIndex + 1 and PageCount. For example, index 2 is shown as page
            // 3 of 8 in whatever wording the resource uses.
            PageIndicatorText.Text = string.Format(
                GetResourceString("GettingStartedWizardPageIndicator"),
                _pageIndex + 1,
                PageCount);
            BackButton.Visibility = _pageIndex > 0 ? Visibility.Visible : Visibility.Collapsed;
            // This is true only at index 7. The >= comparison also covers any larger value.
            bool isLast = _pageIndex >= PageCount - 1;
            NextButton.Visibility = isLast ? Visibility.Collapsed : Visibility.Visible;
            FinishButton.Visibility = isLast ? Visibility.Visible : Visibility.Collapsed;
            if (isLast)
                _visitedLastPage = true;
            ShowOnStartupCheckBox.Visibility = isLast ? Visibility.Visible : Visibility.Collapsed;
            // The checkbox is disabled as well as hidden, so it cannot be changed on earlier
            // pages.
            ShowOnStartupCheckBox.IsEnabled = isLast;
            OverviewPanel.Visibility = isOverview ? Visibility.Visible : Visibility.Collapsed;

            bool isStep1 = _pageIndex == Step1PageIndex;
            Step1Panel.Visibility = isStep1 ? Visibility.Visible : Visibility.Collapsed;
            if (isStep1)
            {
                // Playback is queued at Loaded priority, so the visibility change above is
                // processed before it starts.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => UpdateStep1Video(true)));
            }
            else
                UpdateStep1Video(false);

            bool isStep2 = _pageIndex == Step2PageIndex;
            Step2Panel.Visibility = isStep2 ? Visibility.Visible : Visibility.Collapsed;
            if (isStep2)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => UpdateStep2Video(true)));
            }
            else
                UpdateStep2Video(false);

            // Step 3 has no video to manage.
            Step3Panel.Visibility = _pageIndex == Step3PageIndex ? Visibility.Visible : Visibility.Collapsed;

            bool isTip1 = _pageIndex == Tip1PageIndex;
            Tip1Panel.Visibility = isTip1 ? Visibility.Visible : Visibility.Collapsed;
            if (isTip1)
            {
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded,
                    new Action(() => UpdateTip1Video(true)));
            }
            else
                UpdateTip1Video(false);

            HidModePanel.Visibility = _pageIndex == HidModeTipPageIndex ? Visibility.Visible : Visibility.Collapsed;

            Tip4Panel.Visibility = _pageIndex == Tip4PageIndex ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateStep1Video(bool play)
        {
            if (!play)
            {
                StopVideo(Step1Video);
                return;
            }

            PlayVideoWhenReady(Step1Video, "GettingStartedWizardStep1.mp4");
        }

        private void Step1Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Rewinding and replaying on end makes the clip loop while the page is shown. Leaving
            // the page calls StopVideo, which ends the loop.
            Step1Video.Position = System.TimeSpan.Zero;
            Step1Video.Play();
        }

        private void UpdateStep2Video(bool play)
        {
            if (!play)
            {
                StopVideo(Step2Video);
                return;
            }

            PlayVideoWhenReady(Step2Video, "GettingStartedWizardStep2.mp4");
        }

        private void Step2Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            Step2Video.Position = System.TimeSpan.Zero;
            Step2Video.Play();
        }

        private void UpdateTip1Video(bool play)
        {
            if (!play)
            {
                StopVideo(Tip1Video);
                return;
            }

            PlayVideoWhenReady(Tip1Video, "GettingStartedWizardTip1.mp4");
        }

        private void Tip1Video_MediaEnded(object sender, RoutedEventArgs e)
        {
            Tip1Video.Position = System.TimeSpan.Zero;
            Tip1Video.Play();
        }

        private void BackButton_Click(object sender, RoutedEventArgs e)
        {
            if (_pageIndex > 0)
            {
                _pageIndex--;
                UpdatePage();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // These guards make extra clicks at either end do nothing, so Pages is never indexed
            // out of range.
            if (_pageIndex < PageCount - 1)
            {
                _pageIndex++;
                UpdatePage();
            }
        }

        private void FinishButton_Click(object sender, RoutedEventArgs e)
        {
            _completed = true;
            // This makes ShowDialog in Show return true.
            DialogResult = true;
            Close();
        }

        protected override void OnClosed(EventArgs e)
        {
            // All three videos are stopped whatever page is current, so none is left open after
            // the window goes. Stopping one already released just repeats the same calls.
            StopVideo(Step1Video);
            StopVideo(Step2Video);
            StopVideo(Tip1Video);

            // This runs on every close, whether by Finish or the title bar. Saving depends only on
            // _visitedLastPage, not on Finish.
            SaveShowOnStartupPreference();
            base.OnClosed(e);
        }

        /// <summary>Saves the checkbox state only after visiting the last page (so opt-out is never saved for users who skip before the end).</summary>
        private void SaveShowOnStartupPreference()
        {
            if (!_visitedLastPage)
                return;

            try
            {
                // Settings are loaded first, and only this one flag is assigned before saving.
                var settings = new Settings();
                settings.Load();
                // An unchecked box or a null state both save as false, which keeps the wizard from
                // appearing at the next startup.
                settings.ShowGettingStartedWizardOnStartup = ShowOnStartupCheckBox.IsChecked ?? false;
                settings.Save();
            }
            catch (Exception ex)
            {
                // A failure is only traced, so closing never throws; the stored preference stays
                // as it was.
                System.Diagnostics.Trace.WriteLine("GettingStartedWizardWindow: failed to save settings: " + ex);
            }
        }
    }
}
