/*
 * Edits the links between device profiles and window-title keywords, along with the switching flag
 * and the default profile, in a dialog that first turns switching off on the main window and
 * passes the current flag back when it closes. Choosing a device builds a fresh
 * DynamicProfileConfigs for its Id and subscribes to its profile count. Choosing a profile refills
 * the keyword rows from that config. Save collects the trimmed rows into the config and saves both
 * it and the Settings. A one-second timer tracks the main window's last active caption so it can
 * be copied into a row.
 */
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using WindowsInput.Native;

namespace ObdaRia.ModelView
{
    /// <summary>
    /// DynamicProfileSetup.xaml の相互作用ロジック
    /// </summary>
    public partial class DynamicProfileSetup : Window
    {
        /// <summary>
        /// Get fills DynamicFollowingApps in the constructor, and that list backs Apps_Combo.
        /// </summary>
        GetInstalledAppHelper Iph = new GetInstalledAppHelper();
        private DevicesManager DM;
        /// <summary>
        /// The device chosen in devices_combo, and the only sender that Device_NumOfProfilesChanged
        /// reacts to.
        /// </summary>
        private Device? _device = null;
        private Profile? _profile = null;
        private GetInstalledAppHelper.DynamicFollowingApp? _application;
        /// <summary>
        /// Keyword store of the selected device: saved and replaced on every device change, and
        /// null while no device is selected.
        /// </summary>
        private DynamicProfileConfigs? Dpc;
        private System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// The newest caption seen by the timer, never this window's own title; null until a tick
        /// supplies one.
        /// </summary>
        private string? LastCaption = null;
        /// <summary>
        /// Loaded in the constructor and written to disk here only by Save_click, although close
        /// still hands its unsaved flag to the main window.
        /// </summary>
        private Settings settings = new Settings();
        /// <summary>DPS 利用中はダイアログ表示中の切り替えを止める。</summary>
        private bool _suspendedDpsForDialog;
        /// <summary>現在プロファイル数の変更購読中のデバイス（ウィンドウ終了・別デバイス選択時に解除）。</summary>
        private Device? _subscribedProfileCountDevice;

        public DynamicProfileSetup(DevicesManager dm)

        {
            InitializeComponent();
            DM = dm;
            settings.Load();
            // While this is true, the checkbox handlers leave the main window alone, so switching
            // stays off until Closed reports the final flag.
            _suspendedDpsForDialog = settings.EnableDynamicProfileSwitching;
            if (_suspendedDpsForDialog)
            {
                (Application.Current.MainWindow as MainWindow)?.onDynamicProfileEnabledUpdated(false);
            }

            Closed += DynamicProfileSetup_Closed;
            // Setting true raises Enable_DPS_Checked, which writes the same value back; the
            // suspend flag is true in that case, so the main window is not called.
            DPS_Checkbox.IsChecked = settings.EnableDynamicProfileSwitching;
            devices_combo.ItemsSource = dm._devices;
            if (dm._devices.Count > 0)
            {
                int initialIndex = 0;
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    var selected = mw.GetActiveDevice();
                    if (selected != null)
                    {
                        int idx = dm._devices.IndexOf(selected);
                        if (idx >= 0)
                            initialIndex = idx;
                    }
                }
                // Prefers the main window's active device if it is in the list, else index 0; this
                // raises Devs_Combo_Selection_Changed, which loads profiles and config.
                devices_combo.SelectedIndex = initialIndex;
            }
            Iph.Get();
            Apps_Combo.ItemsSource = Iph.DynamicFollowingApps;
            // Device selection already rebuilt it, but with no devices that never ran, and this
            // call gives the combo its single default entry.
            RebuildDefaultLayerCombo(devices_combo.SelectedItem as Device);
            // When devices exist, the selection handler has already filled the keyword panel.
            if (DM._devices.Count == 0)
                EnsureAtLeastOneKeywordRow();
            StartTimer();
        }

        private void EnsureAtLeastOneKeywordRow()
        {
            if (KeywordRowsPanel.Children.Count == 0)
                AddKeywordEditorRow("");
        }

        private void AddKeywordRowButton_Click(object sender, RoutedEventArgs e) => AddKeywordEditorRow("");

        /// <summary>
        /// Each row is a horizontal StackPanel with the TextBox first and the remove button second.
        /// CollectKeywordsFromEditors and CopyCaptionToKeyWord read Children[0] as the text box, so
        /// that order must hold. The button's Tag points back to its row.
        /// </summary>
        private void AddKeywordEditorRow(string initialText)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 2) };
            var tb = new TextBox
            {
                Width = 180,
                Text = initialText ?? "",
                VerticalContentAlignment = VerticalAlignment.Center
            };
            var remove = new Button
            {
                Content = "×",
                Width = 22,
                Height = 22,
                Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Tag = row
            };
            remove.Click += RemoveKeywordRow_Click;
            row.Children.Add(tb);
            row.Children.Add(remove);
            KeywordRowsPanel.Children.Add(row);
        }

        private void RemoveKeywordRow_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn)
                return;
            // Ignores a button whose row is no longer in the panel, for example after a rebuild
            // cleared it.
            if (btn.Tag is not StackPanel row || !KeywordRowsPanel.Children.Contains(row))
                return;
            KeywordRowsPanel.Children.Remove(row);
            // Removing the last row adds a blank one, so the panel is never left without a field.
            if (KeywordRowsPanel.Children.Count == 0)
                AddKeywordEditorRow("");
        }

        /// <summary>
        /// Clears all rows and adds one per keyword from DynamicProfileConfigs.SplitKeywords, or a
        /// single blank row when that yields nothing.
        /// </summary>
        private void RebuildKeywordEditorsFromStored(string? multilineStored)
        {
            KeywordRowsPanel.Children.Clear();
            var parts = DynamicProfileConfigs.SplitKeywords(multilineStored);
            if (parts.Count == 0)
            {
                AddKeywordEditorRow("");
                return;
            }
            foreach (var p in parts)
                AddKeywordEditorRow(p);
        }

        /// <summary>
        /// Trims each first child and drops blanks, so rows "  a ", "", "b" give ["a", "b"];
        /// duplicates are kept.
        /// </summary>
        private List<string> CollectKeywordsFromEditors()
        {
            var list = new List<string>();
            foreach (var ch in KeywordRowsPanel.Children)
            {
                if (ch is not StackPanel row || row.Children.Count == 0)
                    continue;
                if (row.Children[0] is TextBox tb)
                {
                    var s = (tb.Text ?? "").Trim();
                    if (s.Length > 0)
                        list.Add(s);
                }
            }
            return list;
        }
        private void RebuildDefaultLayerCombo(Device? device)
        {
            // The handler is detached so that clearing and reselecting items cannot write stray
            // values into settings; finally reattaches it even if filling throws.
            Default_Layer_Combo.SelectionChanged -= Default_Layer_Combo_Selection_Changed;
            try
            {
                Default_Layer_Combo.Items.Clear();
                // One entry per profile, with at least one, and exactly one when device is null.
                int num = device?.GetNumOfProfiles() ?? 1;
                if (num < 1)
                    num = 1;
                string prefix = Properties.Resource.Profile + " ";
                for (int i = 0; i < num; i++)
                    Default_Layer_Combo.Items.Add(prefix + (i + 1).ToString());
                int savedLayer = settings.DynamicProfileSwithingDefaultProfile;
                if (savedLayer < 1)
                    savedLayer = 1;
                // Clamps the saved default into 1..count: a saved 5 on a 3-profile device selects
                // index 2 and stores 3.
                if (savedLayer > num)
                    savedLayer = num;
                Default_Layer_Combo.SelectedIndex = savedLayer - 1;
                settings.DynamicProfileSwithingDefaultProfile = savedLayer;
            }
            finally
            {
                Default_Layer_Combo.SelectionChanged += Default_Layer_Combo_Selection_Changed;
            }
        }

        /// <summary>
        /// Stops the timer and drops the device subscription so neither calls into the closed
        /// window, then ends the constructor's suspension with the current flag.
        /// </summary>
        private void DynamicProfileSetup_Closed(object? sender, EventArgs e)
        {
            timer.Stop();
            UnsubscribeDeviceProfileCount();
            (Application.Current.MainWindow as MainWindow)?.onDynamicProfileEnabledUpdated(settings.EnableDynamicProfileSwitching);
        }

        private void UnsubscribeDeviceProfileCount()
        {
            if (_subscribedProfileCountDevice != null)
            {
                _subscribedProfileCountDevice.PropertyChanged -= Device_NumOfProfilesChanged;
                _subscribedProfileCountDevice = null;
            }
        }

        /// <summary>
        /// Reacts only to NumOfProfiles changes from the selected device. The refresh is posted to
        /// this window's dispatcher, so the list and combo are touched on the UI thread whichever
        /// thread raised the event.
        /// </summary>
        private void Device_NumOfProfilesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(Device.NumOfProfiles))
                return;
            if (sender is not Device changed || _device == null || changed != _device)
                return;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ui_profile_list.ItemsSource = _device.GetProfilesInUse();
                RebuildDefaultLayerCombo(_device);
            }));
        }

        private void timer_Tick(object? sender, EventArgs e)
        {
            if (!(Application.Current?.MainWindow is MainWindow mainWindow))
                return;
            string lastCaption = mainWindow.GetLastActiveWindowCaption();
            // "DynamicProfileSetup" is this window's Title, so focusing the dialog keeps the
            // previous caption available to copy.
            if (lastCaption != "DynamicProfileSetup")
            {
                LastCaption = lastCaption;
                ActiveWindowName.Content = LastCaption;
            }
        }

        /// <summary>
        /// Called once from the constructor; each further call would attach another Tick handler.
        /// </summary>
        private void StartTimer()
        {
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Tick += timer_Tick;
            timer.Start();
        }
        /// <summary>
        /// Always records the flag, but forwards it only if switching was off at open; otherwise
        /// Closed delivers it.
        /// </summary>
        public void Enable_DPS_Checked(Object sender, RoutedEventArgs e)
        {
            settings.EnableDynamicProfileSwitching = true;
            if (!_suspendedDpsForDialog)
                (Application.Current.MainWindow as MainWindow)?.onDynamicProfileEnabledUpdated(true);
        }
        public void Enable_DPS_Unchecked(Object sender, RoutedEventArgs e)
        {
            settings.EnableDynamicProfileSwitching = false;
            if (!_suspendedDpsForDialog)
                (Application.Current.MainWindow as MainWindow)?.onDynamicProfileEnabledUpdated(false);
        }
        public void Devs_Combo_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Sequence: unsubscribe from the old device, take the new one from AddedItems or else
            // SelectedItem, subscribe, save the old config, then build a config for the new Id.
            var cb = (ComboBox)sender;
            UnsubscribeDeviceProfileCount();
            _device = (e.AddedItems.Count > 0 ? e.AddedItems[0] as Device : null)
                ?? cb.SelectedItem as Device;
            if (_device != null)
            {
                _device.PropertyChanged += Device_NumOfProfilesChanged;
                _subscribedProfileCountDevice = _device;
            }
            // With no device, the list is cleared and the old config is saved and dropped; the
            // keyword rows and the default combo are left as they were.
            if (_device == null)
            {
                ui_profile_list.ItemsSource = null;
                if (Dpc != null)
                {
                    Dpc.Save();
                    Dpc = null;
                }
                return;
            }
            System.Diagnostics.Trace.WriteLine("dev : " + _device.DriverName + " " + _device.Id);
            ui_profile_list.ItemsSource = _device.GetProfilesInUse();
            if (Dpc != null)
                Dpc.Save();
            Dpc = new DynamicProfileConfigs(_device.Id);
            // Rebuilds the keyword rows from no stored value, since no profile of the new device
            // is selected yet.
            RebuildKeywordEditorsFromStored(null);
            _device.QuereCurrentProfileNum();
            RebuildDefaultLayerCombo(_device);
        }
        /// <summary>
        /// Writes the rows under the selected profile's Id and Name, and only when both a device
        /// and a profile are selected. Rows reach Dpc only through Save_click, while selecting
        /// another profile rebuilds the rows from Dpc.
        /// </summary>
        private void UpdateConfig()
        {
            if (_device != null && _profile != null)
                Dpc.Update(_profile.Id, _profile.Name, CollectKeywordsFromEditors());
        }
        /// <summary>
        /// Picking an installed app replaces all rows with its Name, split through SplitKeywords
        /// like a stored keyword string.
        /// </summary>
        public void Apps_Combo_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            GetInstalledAppHelper.DynamicFollowingApp? value = (GetInstalledAppHelper.DynamicFollowingApp?)((ComboBox)sender).SelectedItem;
            _application = value;
            if (_application?.Name != null)
                RebuildKeywordEditorsFromStored(_application.Name);
        }
        public void Default_Layer_Combo_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Stores a 1-based profile number: index 0 becomes 1. Changes made inside
            // RebuildDefaultLayerCombo skip this handler because it is detached.
            settings.DynamicProfileSwithingDefaultProfile = (((ComboBox)sender).SelectedIndex + 1);
        }
        public void Profile_Selection_Changed(object sender, SelectionChangedEventArgs e)
        {
            var listBox = sender as ListBox;
            _profile = listBox?.SelectedItem as Profile;
            // With no profile or no config, the rows are rebuilt from null.
            if (_profile == null || Dpc == null)
            {
                RebuildKeywordEditorsFromStored(null);
                return;
            }
            string? storedName = Dpc.GetAppNameByProfileId(_profile.Id);
            RebuildKeywordEditorsFromStored(storedName);
        }
        /// <summary>
        /// Pushes the rows into Dpc, saves Dpc and the settings, then passes _device to the main
        /// window, even when it is null.
        /// </summary>
        public void Save_click(object sender, RoutedEventArgs e)
        {
            UpdateConfig();
            if (Dpc != null)
                Dpc.Save();
            settings.Save();
            (Application.Current?.MainWindow as MainWindow)?.onDynamicProfileConfigUpdated(_device);
        }
        /// <summary>
        /// Fills the first blank or whitespace row with the caption and appends a new row only when
        /// every row has text; does nothing before the timer has seen a caption.
        /// </summary>
        public void CopyCaptionToKeyWord(object sender, RoutedEventArgs e)
        {
            if (LastCaption == null)
                return;
            foreach (var ch in KeywordRowsPanel.Children)
            {
                if (ch is not StackPanel row || row.Children.Count == 0)
                    continue;
                if (row.Children[0] is TextBox tb && string.IsNullOrWhiteSpace(tb.Text))
                {
                    tb.Text = LastCaption;
                    return;
                }
            }
            AddKeywordEditorRow(LastCaption);
        }
    }
}
