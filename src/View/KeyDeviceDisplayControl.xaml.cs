/*
 * Shows an eight-key pad as a 2×4 grid of icon images with a matching grid of transparent buttons
 * numbered 1–8 laid over it, so clicking over an icon selects that key. A click runs HighlightBtn,
 * writes the button's number into LocalData.key_id and raises the key-changed notification. Icon
 * loading, single-icon updates and clearing all address images key_icon_1..8 by that same number.
 * UpdateActiveDeviceDisplayInternal picks the visible layout from the device type, and
 * OnProfileSwitchedSyncKeyVisual puts the highlight back on the stored key after a profile switch.
 * The lastSelectedButton field is the selection state those two paths share.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using ObdaRia.Properties;

namespace ObdaRia.View
{
    public partial class KeyDeviceDisplayControl : DeviceDisplayControlBase
    {
        /// <summary>
        /// Button whose border is currently blue; null means no key is highlighted, so the next
        /// click always counts as a new selection.
        /// </summary>
        public Button lastSelectedButton = null;

        public KeyDeviceDisplayControl()
        {
            InitializeComponent();
            InitializeProfileControl();
            // Handing the device accessor and data to the profile control waits until Loaded
            // instead of happening in the constructor.
            Loaded += KeyDeviceDisplayControl_Loaded;
        }

        private void KeyDeviceDisplayControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                // With no LocalData the profile control is shown as profile 3.
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
            // Covers key ids 1 through 8, the full range of buttons in this layout.
            WireKeyButtonsForDragDrop(1, 8);
        }

        /// <summary>
        /// Returns true when the caller should stop: a null sender, or a click on the already
        /// highlighted button. Otherwise it resets the previous button to light gray, makes btn
        /// blue and returns false. Example: key_2 selected, click key_5 → key_2 gray, key_5 blue,
        /// false; clicking key_5 again returns true, so no repeated key-changed event.
        /// </summary>
        private bool HighlightBtn(Button btn)
        {
            if (btn == null) return true;
            if (lastSelectedButton != null)
            {
                if (btn.Equals(lastSelectedButton))
                    return true;
                lastSelectedButton.BorderBrush = new SolidColorBrush(Colors.LightGray);
            }
        
            btn.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
            lastSelectedButton = btn;
            return false;
        }

        public override void OnProfileChanged(object sender, SelectionChangedEventArgs e)
        {
            base.OnProfileChanged(sender, e);
        }

        /// <summary>
        /// The button's Content is its key number ("1".."8", hidden by the transparent foreground),
        /// parsed into key_id; content that is not a number gives -1. The highlight moves before
        /// the LocalData check, so with no data the border still changes but nothing is stored or
        /// raised.
        /// </summary>
        public void OnKeyChanged(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn)) return;
            if (LocalData == null) return;
            var text = btn?.Content?.ToString();
            if (text != null && int.TryParse(text, out int kn))
                LocalData.key_id = kn;
            else
                LocalData.key_id = -1;
            // Raised even when key_id is -1.
            RaiseKeyChanged(LocalData.key_id);
        }

        /// <summary>
        /// Builds a KeyIcon for each key from profile, key number and device id and puts its bitmap
        /// in the matching image; all eight load even when keys 5–8 are hidden.
        /// </summary>
        public override void SetKeyIconSourceInternal(string deviceId, int profileId)
        {
            var icon1 = new KeyIcon(profileId, 1, deviceId);
            var icon2 = new KeyIcon(profileId, 2, deviceId);
            var icon3 = new KeyIcon(profileId, 3, deviceId);
            var icon4 = new KeyIcon(profileId, 4, deviceId);
            var icon5 = new KeyIcon(profileId, 5, deviceId);
            var icon6 = new KeyIcon(profileId, 6, deviceId);
            var icon7 = new KeyIcon(profileId, 7, deviceId);
            var icon8 = new KeyIcon(profileId, 8, deviceId);
            
            key_icon_1.Source = icon1.GetBitMapImage();
            key_icon_2.Source = icon2.GetBitMapImage();
            key_icon_3.Source = icon3.GetBitMapImage();
            key_icon_4.Source = icon4.GetBitMapImage();
            key_icon_5.Source = icon5.GetBitMapImage();
            key_icon_6.Source = icon6.GetBitMapImage();
            key_icon_7.Source = icon7.GetBitMapImage();
            key_icon_8.Source = icon8.GetBitMapImage();
        }

        /// <summary>
        /// Replaces only the image of the selected key; a key_id outside 1..8, such as -1, leaves
        /// every image unchanged.
        /// </summary>
        public override void UpdateActiveKeyIconInternal(KeyIcon icon)
        {
            if (LocalData == null) return;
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
                default:
                    return;
            }
        }
        
        /// <summary>
        /// Does nothing without an active device that has a Type.
        /// </summary>
        public override void UpdateActiveDeviceDisplayInternal()
        {
            var dev = GetActiveDevice?.Invoke();
            if (dev == null || dev.Type == null)
            {
                return;
            }

            Trace.WriteLine("active dev " + dev.Name + " " + dev.Type);
            // The first character of Type selects the layout: '1', '4', '7', 'a' show all eight
            // keys; '3', '9', 'c' hide keys 5–8; '5' and '6' keep the current visibility; '2' and
            // '8' show a hint and stop. Any other character changes nothing but still refreshes
            // the profile control.
            switch (dev?.Type[0])
            {
                case '5':
                    break;
                case '6':
                    break;
                case '1':
                case '4':
                case '7':
                case 'a':
                    key_icon_5.Visibility = Visibility.Visible;
                    key_icon_6.Visibility = Visibility.Visible;
                    key_icon_7.Visibility = Visibility.Visible;
                    key_icon_8.Visibility = Visibility.Visible;
                    key_5.Visibility = Visibility.Visible;
                    key_6.Visibility = Visibility.Visible;
                    key_7.Visibility = Visibility.Visible;
                    key_8.Visibility = Visibility.Visible;
                    btn_border_key.Visibility = Visibility.Visible;
                    break;

                case '3': // device_type_4_key_layout
                case '9':
                case 'c':
                    Trace.WriteLine("device_type_4_key_layout");
                    // Hidden rather than Collapsed keeps the cells in the UniformGrid, so keys 1–4
                    // stay in the top row at their usual size.
                    key_icon_5.Visibility = Visibility.Hidden;
                    key_icon_6.Visibility = Visibility.Hidden;
                    key_icon_7.Visibility = Visibility.Hidden;
                    key_icon_8.Visibility = Visibility.Hidden;
                    key_5.Visibility = Visibility.Hidden;
                    key_6.Visibility = Visibility.Hidden;
                    key_7.Visibility = Visibility.Hidden;
                    key_8.Visibility = Visibility.Hidden;
                    btn_border_key.Visibility = Visibility.Visible;
                    break;

                case '2':
                case '8':
                    MessageBox.Show(Properties.Resource.CanNotConfigHint);
                    // Returning here skips the profile control refresh below.
                    return;
            }
            // Same hand-over as in the Loaded handler, repeated so a device change reaches the
            // profile control.
            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
        }

        public override void UpdateIconInternal()
        {
            // Initialized is the flag the host sets once the display is set up; icons load only
            // after that, with data present and a device with a non-empty Id.
            if (!Initialized || LocalData == null) return;
            var dev = GetActiveDevice?.Invoke();
            if (dev != null)
            {
                if (dev.Id?.Length > 0)
                {
                    SetKeyIconSourceInternal(dev.Id, LocalData.profile_id);
                }
            }
        }

        /// <summary>
        /// Turns all eight borders gray by looking each button up by name, then highlights the
        /// button for LocalData.key_id if it is in 1..8 and visible. Example: key_id 6 on a
        /// four-key layout finds key_6 hidden, so nothing is highlighted and lastSelectedButton
        /// stays null.
        /// </summary>
        public override void OnProfileSwitchedSyncKeyVisual()
        {
            if (LocalData == null) return;
            // Cleared first so no stale button stays selected when the stored key is out of range
            // or hidden.
            lastSelectedButton = null;
            var gray = new SolidColorBrush(Colors.LightGray);
            for (int i = 1; i <= 8; i++)
            {
                var b = FindName("key_" + i) as Button;
                if (b != null)
                    b.BorderBrush = gray;
            }

            int key = LocalData.key_id;
            if (key >= 1 && key <= 8)
            {
                var b = FindName("key_" + key) as Button;
                if (b != null && b.Visibility == Visibility.Visible)
                {
                    b.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
                    lastSelectedButton = b;
                }
            }
        }

        /// <summary>
        /// Empties one key's image; ids outside 1..8 are ignored.
        /// </summary>
        public override void ClearKeyIcon(int keyId)
        {
            switch (keyId)
            {
                case 1: key_icon_1.Source = null; break;
                case 2: key_icon_2.Source = null; break;
                case 3: key_icon_3.Source = null; break;
                case 4: key_icon_4.Source = null; break;
                case 5: key_icon_5.Source = null; break;
                case 6: key_icon_6.Source = null; break;
                case 7: key_icon_7.Source = null; break;
                case 8: key_icon_8.Source = null; break;
            }
        }

    }
}
