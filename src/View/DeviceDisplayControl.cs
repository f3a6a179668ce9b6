/*
 * Shows a device either as eight key buttons laid over eight icon images or as a row of knob
 * buttons, plus a profile ComboBox, and reports the user's choices to the parent window through
 * events. Every click passes through HighlightBtn, which moves a blue border between buttons and
 * suppresses a repeat click on the current one; the handler then writes LocalData.key_id and
 * raises the matching event. Profile changes update LocalData.profile_id and reload all eight
 * icons through KeyIcon, but only once Initialized is true. UpdateActiveDeviceDisplayInternal
 * chooses the key or knob layout from the first character of the active device's type. The other
 * icon methods address the images by slot number 1 to 8.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.ModelView;
using ObdaRia.Properties;

namespace ObdaRia.View
{
    /// <summary>
    /// Integrated WPF control that displays a device visually (keys/knobs) with key icons
    /// and provides profile switching functionality.
    /// </summary>
    public partial class DeviceDisplayControl : UserControl
    {
        #region Properties

        // Device access and context
        public Func<Device> GetActiveDevice { get; set; }
        public DevicesManager UsbRoutines { get; set; }
        public LocalData LocalData { get; set; }
        /// <summary>
        /// No icons load until this is true, because UpdateIconInternal checks it; profile changes
        /// made before the parent sets it leave the images as they are.
        /// </summary>
        public bool Initialized { get; set; }

        // Button selection tracking
        public Button lastSelectedButton;

        #endregion

        #region Events

        /// <summary>
        /// Raised when a profile is selected from the ComboBox
        /// and the internal selected profile has been updated.
        /// Parent window should respond by updating key previews and navigating to key settings.
        /// </summary>
        public event EventHandler<int> ProfileChanged;

        /// <summary>
        /// Raised when dynamic profile button is clicked.
        /// Parent window should load dynamic profile data and update displays.
        /// </summary>
        public event EventHandler DynamicProfileClicked;

        /// <summary>
        /// Raised when settings icon is clicked.
        /// Parent window should navigate to settings page.
        /// </summary>
        public event EventHandler SettingsClicked;

        /// <summary>
        /// Raised when a key button is clicked.
        /// Parent window should handle key setting navigation (KeyboardSetting, MouseSetting, MacroSetting).
        /// </summary>
        public event EventHandler<int> KeyChanged;

        /// <summary>
        /// Raised when a knob left button is clicked.
        /// </summary>
        public event EventHandler<int> KnobLeftClicked;

        /// <summary>
        /// Raised when a knob center button is clicked.
        /// </summary>
        public event EventHandler<int> KnobOkClicked;

        /// <summary>
        /// Raised when a knob right button is clicked.
        /// </summary>
        public event EventHandler<int> KnobRightClicked;

        /// <summary>
        /// Raised when a function key button is clicked.
        /// </summary>
        public event EventHandler<int> FuncKeyClicked;

        #endregion

        #region Constructor

        public DeviceDisplayControl()
        {
            // Builds the named elements from the layout markup. key_icon_N, key_N and the knob
            // buttons are null until this has run.
            InitializeComponent();
        }

        #endregion

        #region Button Selection & Highlighting

        /// <summary>
        /// Highlights the given button and unhighlights the last selected button.
        /// Returns true if button is already selected (suppress event).
        /// </summary>
        private bool HighlightBtn(Button btn)
        {
            // A null sender counts as already selected, so the caller returns without touching
            // LocalData or raising an event.
            if (btn == null) return true;

            // lastSelectedButton is shared by key and knob buttons, so selecting a knob button
            // also clears a key button's highlight.
            if (lastSelectedButton != null)
            {
                // If this is the same button, don't re-process it
                if (btn.Equals(lastSelectedButton))
                {
                    // A second click on the current button raises nothing, so re-clicking the
                    // selected key has no effect.
                    return true;
                }
                else
                {
                    // Unhighlight the previously selected button
                    lastSelectedButton.BorderBrush = new SolidColorBrush(Colors.LightGray);
                }
            }

            // Highlight this button
            btn.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
            // The reset border above is LightGray, which matches the default the buttons start
            // with in the markup. Returning false tells the caller to go on.
            lastSelectedButton = btn;
            return false;  // Continue processing this button
        }

        #endregion

        #region Profile Selection

        /// <summary>
        /// Handles legacy ComboBox profile selection change event.
        /// Updates LocalData.profile_id, syncs it to the device via GetActiveDevice()
        /// and raises ProfileChanged.
        /// </summary>
        public void OnProfileChanged(object sender, SelectionChangedEventArgs e)
        {
            if (LocalData == null) return;

            var combo = sender as ComboBox;
            // -1 covers both a sender that isn't a ComboBox and a cleared selection.
            int selectedIndex = combo?.SelectedIndex ?? -1;

            if (selectedIndex < 0) return;

            // Index 0 maps to profile 1, so choosing the third entry sets profile_id 3.
            LocalData.profile_id = selectedIndex + 1;  // 1-indexed profiles
            Device device = GetActiveDevice?.Invoke();
            // With no active device, the profile is still stored, the icons are reloaded and the
            // event is raised.
            device?.SetActiveProfileId(LocalData.profile_id);
            // Icons reload before ProfileChanged fires, so handlers find the new profile's images
            // already in place.
            UpdateIconInternal();
            ProfileChanged?.Invoke(this, LocalData.profile_id);
        }

        #endregion

        #region Settings & Navigation

        /// <summary>
        /// Handles dynamic profile button click.
        /// Raises DynamicProfileClicked event for parent window to handle dynamic profile workflow.
        /// </summary>
        public void Dynamic_Profile_Click(object sender, RoutedEventArgs e)
        {
            // The event carries no data; the parent decides what to load.
            DynamicProfileClicked?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Handles settings icon hover.
        /// </summary>
        private void Settings_Hover(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as Image).Width = 16;
        }

        /// <summary>
        /// Handles settings icon mouse leave.
        /// </summary>
        private void Settings_Leave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as Image).Width = 18;
        }

        /// <summary>
        /// Handles settings icon click.
        /// </summary>
        private void Settings_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SettingsClicked?.Invoke(this, EventArgs.Empty);
        }

        #endregion

        #region Knob Event Handlers (Key Selection)

        /// <summary>
        /// Handles knob left button clicked - fires event for parent to handle.
        /// </summary>
        public void OnKnob1Left(object sender, RoutedEventArgs e)
        {
            // Returns when HighlightBtn reports the button as already selected. Otherwise the
            // highlight moves even if LocalData is null, but then no event is raised.
            if (HighlightBtn(sender as Button)) return;
            if (LocalData != null)
            {
                // The knob buttons use fixed slot ids: left 2, OK 3, right 4 and Fn 8. These share
                // the 1 to 8 slot space of the key buttons, so UpdateActiveKeyIconInternal and
                // ClearKeyIcon reach key_icon_2, key_icon_3, key_icon_4 and key_icon_8 for them.
                LocalData.key_id = 2;
                KnobLeftClicked?.Invoke(this, LocalData.key_id);
            }
        }

        /// <summary>
        /// Handles knob center (OK) button clicked - fires event for parent to handle.
        /// </summary>
        public void OnKnob1Ok(object sender, RoutedEventArgs e)
        {
            if (HighlightBtn(sender as Button)) return;
            if (LocalData != null)
            {
                // Fixed slot 3, the same id key button 3 uses.
                LocalData.key_id = 3;
                KnobOkClicked?.Invoke(this, LocalData.key_id);
            }
        }

        /// <summary>
        /// Handles knob right button clicked - fires event for parent to handle.
        /// </summary>
        public void OnKnob1Right(object sender, RoutedEventArgs e)
        {
            if (HighlightBtn(sender as Button)) return;
            if (LocalData != null)
            {
                // Fixed slot 4, the same id key button 4 uses.
                LocalData.key_id = 4;
                KnobRightClicked?.Invoke(this, LocalData.key_id);
            }
        }

        /// <summary>
        /// Handles function key clicked - fires event for parent to handle.
        /// </summary>
        public void OnFuncKey(object sender, RoutedEventArgs e)
        {
            if (HighlightBtn(sender as Button)) return;
            if (LocalData != null)
            {
                // Fixed slot 8, the same id key button 8 uses.
                LocalData.key_id = 8;
                FuncKeyClicked?.Invoke(this, LocalData.key_id);
            }
        }

        #endregion

        #region Key Event Handlers (Key Selection)

        /// <summary>
        /// Handles key button clicked.
        /// Updates LocalData.key_id based on button content then fires event for parent to handle.
        /// Parent determines whether to navigate to KeyboardSetting/MouseSetting/MacroSetting.
        /// </summary>
        public void OnKeyChanged(object sender, RoutedEventArgs e)
        {
            // A null sender or an already selected button stops here, before any state changes.
            if (HighlightBtn(sender as Button)) return;
            if (LocalData == null) return;

            Button btn = sender as Button;
            // The slot id is read from the button's displayed text, so the markup Content values
            // "1" to "8" double as the key ids.
            string content = btn?.Content?.ToString();
            int newKeyId = -1;
            if (content != null && int.TryParse(content, out newKeyId))
            {
                LocalData.key_id = newKeyId;
            }
            else
            {
                // Non-numeric content stores -1, and KeyChanged is still raised with -1, so
                // handlers must accept an invalid id.
                LocalData.key_id = -1;
            }

            KeyChanged?.Invoke(this, LocalData.key_id);
        }

        #endregion

        #region Icon & Display Updates

        /// <summary>
        /// Sets key icon source for a specific device and profile.
        /// Loads the icons through KeyIcon and applies them to all key image elements.
        /// </summary>
        public void SetKeyIconSourceInternal(string deviceId, int profileId)
        {
            // One KeyIcon is built for each slot from 1 to 8 for the given profile and device,
            // however many keys the current layout shows.
            KeyIcon vm_key_icon_1 = new KeyIcon(profileId, 1, deviceId);
            KeyIcon vm_key_icon_2 = new KeyIcon(profileId, 2, deviceId);
            KeyIcon vm_key_icon_3 = new KeyIcon(profileId, 3, deviceId);
            KeyIcon vm_key_icon_4 = new KeyIcon(profileId, 4, deviceId);
            KeyIcon vm_key_icon_5 = new KeyIcon(profileId, 5, deviceId);
            KeyIcon vm_key_icon_6 = new KeyIcon(profileId, 6, deviceId);
            KeyIcon vm_key_icon_7 = new KeyIcon(profileId, 7, deviceId);
            KeyIcon vm_key_icon_8 = new KeyIcon(profileId, 8, deviceId);

            // Each image takes whatever GetBitMapImage returns. Slots whose images are collapsed
            // are assigned too, so they are ready if the layout later shows them.
            key_icon_1.Source = vm_key_icon_1.GetBitMapImage();
            key_icon_2.Source = vm_key_icon_2.GetBitMapImage();
            key_icon_3.Source = vm_key_icon_3.GetBitMapImage();
            key_icon_4.Source = vm_key_icon_4.GetBitMapImage();
            key_icon_5.Source = vm_key_icon_5.GetBitMapImage();
            key_icon_6.Source = vm_key_icon_6.GetBitMapImage();
            key_icon_7.Source = vm_key_icon_7.GetBitMapImage();
            key_icon_8.Source = vm_key_icon_8.GetBitMapImage();
        }

        /// <summary>
        /// Updates the icon for the currently selected key based on LocalData.key_id.
        /// </summary>
        public void UpdateActiveKeyIconInternal(KeyIcon icon)
        {
            // The target image is chosen by the current key_id, so callers must set key_id to the
            // edited slot before passing in its icon.
            if (LocalData == null) return;

            // Ids outside 1 to 8, including -1, change nothing. For ids in range, icon must not be
            // null, because GetBitMapImage is called on it.
            switch (LocalData.key_id)
            {
                case 1:
                    key_icon_1.Source = icon.GetBitMapImage();
                    break;
                case 2:
                    key_icon_2.Source = icon.GetBitMapImage();
                    break;
                case 3:
                    key_icon_3.Source = icon.GetBitMapImage();
                    break;
                case 4:
                    key_icon_4.Source = icon.GetBitMapImage();
                    break;
                case 5:
                    key_icon_5.Source = icon.GetBitMapImage();
                    break;
                case 6:
                    key_icon_6.Source = icon.GetBitMapImage();
                    break;
                case 7:
                    key_icon_7.Source = icon.GetBitMapImage();
                    break;
                case 8:
                    key_icon_8.Source = icon.GetBitMapImage();
                    break;
            }
        }

        /// <summary>
        /// Updates the device display based on active device type.
        /// Shows/hides key and knob buttons, and applies visibility constraints.
        /// </summary>
        public void UpdateActiveDeviceDisplayInternal()
        {
            // Type must be non-empty when present, since its first character picks the branch
            // below.
            Device device = GetActiveDevice?.Invoke();
            if (device == null || device.Type == null) return;

            // Writes the device name and type to the trace listeners each time the layout is
            // refreshed.
            Trace.WriteLine($"active dev {device.Name} {device.Type}");

            // Type characters not listed below leave the layout unchanged.
            switch (device?.Type[0])
            {
                // This type leaves the current layout exactly as it is.
                case '6':
                    break;

                case '1':
                case '4':
                case '7':
                case 'a':
                    // Eight-key layout: all key images and buttons are visible and the knob row is
                    // hidden.
                    key_icon_5.Visibility = key_icon_6.Visibility = key_icon_7.Visibility = key_icon_8.Visibility = System.Windows.Visibility.Visible;
                    key_5.Visibility = key_6.Visibility = key_7.Visibility = key_8.Visibility = System.Windows.Visibility.Visible;
                    btn_border_key.Visibility = System.Windows.Visibility.Visible;
                    btn_border_knob.Visibility = System.Windows.Visibility.Collapsed;
                    break;

                // Four-key layout: slots 5 to 8 are collapsed in both the image grid and the
                // button grid, so only keys 1 to 4 can be clicked.
                case '3':
                case '9':
                case 'c':
                    Trace.WriteLine("device_type_4_key_layout");
                    key_icon_5.Visibility = key_icon_6.Visibility = key_icon_7.Visibility = key_icon_8.Visibility = System.Windows.Visibility.Collapsed;
                    key_5.Visibility = key_6.Visibility = key_7.Visibility = key_8.Visibility = System.Windows.Visibility.Collapsed;
                    btn_border_key.Visibility = System.Windows.Visibility.Visible;
                    btn_border_knob.Visibility = System.Windows.Visibility.Collapsed;
                    break;

                case '2':
                case '8':
                    // Shows the resource message in a modal box that blocks until dismissed, and
                    // changes no visibility.
                    MessageBox.Show(Properties.Resource.CanNotConfigHint);
                    break;

                case '5':
                case 'b':
                    // Hides the whole key button grid rather than single keys, so key_5 to key_8
                    // keep whatever visibility an earlier branch gave them.
                    btn_border_key.Visibility = System.Windows.Visibility.Collapsed;
                    btn_border_knob.Visibility = System.Windows.Visibility.Visible;
                    break;
            }
        }

        /// <summary>
        /// Updates icon based on current selection.
        /// </summary>
        public void UpdateIconInternal()
        {
            // Does nothing until Initialized is set and LocalData exists, so early profile events
            // leave the images untouched.
            if (Initialized && LocalData != null)
            {
                var device = GetActiveDevice?.Invoke();
                // An empty Id skips the reload, and Id must not be null since its Length is read.
                // LocalData.profile_id must already hold the wanted profile, because it is passed
                // through as is.
                if (device != null && device.Id.Length > 0) SetKeyIconSourceInternal(device.Id, LocalData.profile_id);
            }
        }

        #endregion

        #region Key Management

        /// <summary>
        /// Clears the icon image shown for one key (does not touch device raws/actions).
        /// </summary>
        public void ClearKeyIcon(int keyId)
        {
            // Only the image is cleared, and slot ids outside 1 to 8 are ignored. The next
            // SetKeyIconSourceInternal call assigns this image again along with the other seven.
            switch (keyId)
            {
                case 1:
                    key_icon_1.Source = null;
                    break;
                case 2:
                    key_icon_2.Source = null;
                    break;
                case 3:
                    key_icon_3.Source = null;
                    break;
                case 4:
                    key_icon_4.Source = null;
                    break;
                case 5:
                    key_icon_5.Source = null;
                    break;
                case 6:
                    key_icon_6.Source = null;
                    break;
                case 7:
                    key_icon_7.Source = null;
                    break;
                case 8:
                    key_icon_8.Source = null;
                    break;
            }
        }

        #endregion
    }
}
