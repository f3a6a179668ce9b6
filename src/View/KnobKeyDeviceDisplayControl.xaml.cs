/*
 * Maps the panel's twelve key buttons and six knob-action buttons to key ids 1 to 18 and stores
 * the chosen id in LocalData.key_id. A blue border marks the selection, and the id is passed on
 * through the base-class callbacks. Icon images named key_icon_1 to key_icon_18 are looked up by
 * name and filled from a KeyIcon built for the active device id and profile. lastSelectedButton is
 * shared by the click handlers and the profile-switch resync, which rebuilds the highlight from
 * key_id.
 */
using ObdaRia.ModelView;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObdaRia.View
{
    public partial class KnobKeyDeviceDisplayControl : DeviceDisplayControlBase
    {
        /// <summary>
        /// The one button that has the DeepSkyBlue border, or null when nothing is marked. It is
        /// written by HighlightBtn and by OnProfileSwitchedSyncKeyVisual.
        /// </summary>
        public Button? lastSelectedButton = null;
        /// <summary>
        /// Knob ids follow the twelve keys: 12 + 1 = 13 is knob 1 Left, and 12 + 6 = 18 is knob 2
        /// Right. This matches the switch in OnProfileSwitchedSyncKeyVisual and the images
        /// key_icon_13 to key_icon_18.
        /// </summary>
        private int KnobBaseIndex = 12;

        public KnobKeyDeviceDisplayControl()
        {
            InitializeComponent();
            InitializeProfileControl();
            this.Loaded += KnobKeyDeviceDisplayControl_Loaded;
        }

        private void KnobKeyDeviceDisplayControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Hands the device getter and LocalData to the profile control once the control has
            // loaded. Profile id 3 is used when LocalData is null.
            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
            // Only keys 1 to 12 are wired for drag and drop, so the knob buttons are left out.
            WireKeyButtonsForDragDrop(1, 12);
        }

        #region Button Events

        /// <summary>
        /// Returns true to tell the caller to stop, either when the sender is not a Button or when
        /// the already marked button is clicked again, so a repeat click raises nothing. Otherwise
        /// it greys the previous button, marks this one blue, records it and returns false.
        /// </summary>
        private bool HighlightBtn(Button? btn)
        {
            if (btn == null)
                return true;

            if (lastSelectedButton != null)
            {
                if (btn.Equals(lastSelectedButton))
                {
                    return true;
                }
                else
                {
                    lastSelectedButton.BorderBrush = new SolidColorBrush(Colors.LightGray);
                }
            }
            btn.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
            lastSelectedButton = btn;
            return false;
        }

        // Key press event for knob1
        public void OnKnob1Left(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                LocalData.key_id = KnobBaseIndex + 1;
                OnKnobLeftClicked(LocalData.key_id);
            }
        }

        // Key press event for knob1
        public void OnKnob1Ok(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                LocalData.key_id = KnobBaseIndex + 2;
                OnKnobOkClicked(LocalData.key_id);
            }
        }

        // Key press event for knob1
        public void OnKnob1Right(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                LocalData.key_id = KnobBaseIndex + 3;
                OnKnobRightClicked(LocalData.key_id);
            }
        }

        // Key press event for knob2
        public void OnKnob2Left(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                // Knob 2 uses the same base callbacks as knob 1, so only the id (16 here versus
                // 13) tells the two knobs apart.
                LocalData.key_id = KnobBaseIndex + 4;
                OnKnobLeftClicked(LocalData.key_id);
            }
        }

        // Key press event for knob2
        public void OnKnob2Ok(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                LocalData.key_id = KnobBaseIndex + 5;
                OnKnobOkClicked(LocalData.key_id);
            }
        }

        // Key press event for knob2
        public void OnKnob2Right(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn))
                return;

            if (LocalData != null)
            {
                LocalData.key_id = KnobBaseIndex + 6;
                OnKnobRightClicked(LocalData.key_id);
            }
        }

        /// <summary>
        /// The border moves before the LocalData check, so with null LocalData the highlight
        /// changes but no id is stored or raised.
        /// </summary>
        public void OnKeyChanged(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;

            if (HighlightBtn(btn))
                return;

            if (LocalData == null)
                return;

            string? content = btn?.Content?.ToString();
            int newKeyId = -1;

            // The id comes from the button's Content text, "1" to "12" in the layout. Content that
            // is missing or not numeric stores -1, and -1 is still raised.
            if (content != null && int.TryParse(content, out newKeyId))
                LocalData.key_id = newKeyId;
            else
                LocalData.key_id = -1;

            RaiseKeyChanged(LocalData.key_id);
        }

        #endregion

        public override void SetKeyIconSourceInternal(string deviceId, int profileId)
        {
            // Reloads all 18 images, knob actions included, from a KeyIcon for each id. Any name
            // with no matching Image is skipped.
            for (int i = 1; i <= 18; i++)
            {
                var iconModel = new KeyIcon(profileId, i, deviceId);
                var image = FindName($"key_icon_{i}") as Image;
                if (image != null)
                {
                    image.Source = iconModel.GetBitMapImage();
                }
            }
        }

        public override void UpdateActiveKeyIconInternal(KeyIcon icon)
        {
            if (LocalData == null)
                return;

            // Key ids 1 to 12 and the knob actions 13 to 18 each have an image.
            if (LocalData.key_id >= 1 && LocalData.key_id <= 18)
            {
                int keyId = LocalData.key_id;
                var imageName = $"key_icon_{keyId}";
                var image = FindName(imageName) as Image;
                if (image != null)
                    image.Source = icon.GetBitMapImage();
            }
        }

        public override void UpdateActiveDeviceDisplayInternal()
        {
            var device = GetActiveDevice?.Invoke();
            // The three layout borders start Collapsed in the markup, and they become visible only
            // after this check finds a device with a Type.
            if (device == null || device.Type == null)
                return;
            Trace.WriteLine("active knob+key dev " + device.Name + " " + device.Type);

            btn_border_knob.Visibility = System.Windows.Visibility.Visible;
            btn_border_key.Visibility = System.Windows.Visibility.Visible;
            icon_border_key.Visibility = System.Windows.Visibility.Visible;

            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
        }

        public override void UpdateIconInternal()
        {
            if (Initialized)
            {
                if (LocalData != null)
                {
                    var device = GetActiveDevice?.Invoke();

                    // No icons are loaded when there is no device or its Id is empty.
                    if (device != null && device.Id.Length > 0)
                        SetKeyIconSourceInternal(device.Id, LocalData.profile_id);
                }
            }
        }

        public override void OnProfileSwitchedSyncKeyVisual()
        {
            if (LocalData == null)
                return;

            // Clearing this first means the next click on the button that was marked before is not
            // swallowed by HighlightBtn's same-button check.
            lastSelectedButton = null;
            var lightGray = new SolidColorBrush(Colors.LightGray);

            // Reset 12 key buttons
            for (int i = 1; i <= 12; i++)
            {
                if (FindName($"key_{i}") is Button keyBtn)
                {
                    keyBtn.BorderBrush = lightGray;
                }
            }

            // Reset the 6 knob buttons
            knob_1_left.BorderBrush = lightGray;
            knob_1_ok.BorderBrush = lightGray;
            knob_1_right.BorderBrush = lightGray;
            knob_2_left.BorderBrush = lightGray;
            knob_2_ok.BorderBrush = lightGray;
            knob_2_right.BorderBrush = lightGray;

            // Highlight the active button based on key_id
            int currentKeyId = LocalData.key_id;
            Button? activeBtn = null;

            if (currentKeyId >= 1 && currentKeyId <= 12)
            {
                if (FindName($"key_{currentKeyId}") is Button keyBtn)
                    activeBtn = keyBtn;
            }
            else
            {
                // Ids outside 1 to 12 map to the knob buttons, for example key_id 15 picks
                // knob_1_right. Any other value, such as -1, selects nothing.
                activeBtn = currentKeyId switch
                {
                    13 => knob_1_left,
                    14 => knob_1_ok,
                    15 => knob_1_right,
                    16 => knob_2_left,
                    17 => knob_2_ok,
                    18 => knob_2_right,
                    _ => null
                };
            }

            // This checks the button's own Visibility property. If it is not Visible, nothing is
            // marked and lastSelectedButton stays null.
            if (activeBtn != null && activeBtn.Visibility == System.Windows.Visibility.Visible)
            {
                activeBtn.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
                lastSelectedButton = activeBtn;
            }
        }

        /// <summary>
        /// Clears the image of a key (1 to 12) or of a knob action (13 to 18).
        /// </summary>
        public override void ClearKeyIcon(int keyId)
        {
            // For the 12 main keys, keyId is 1-12, and for the knob actions 13-18
            if (keyId >= 1 && keyId <= 18)
            {
                var imageName = $"key_icon_{keyId}";
                if (FindName(imageName) is Image img)
                {
                    img.Source = null;
                }
            }
        }
    }
}
