/*
 * Shows a knob panel that reuses the eight-image grid but fills only images 2, 3, 4 and 8 and
 * hides the rest, with one row of four transparent buttons. Each button handler runs HighlightBtn,
 * writes a fixed id into LocalData.key_id and calls the matching base click notification. Device
 * changes show both borders, refresh the profile control and reload the icons. After a profile
 * switch, OnProfileSwitchedSyncKeyVisual maps the stored key id back to its button and restores
 * the highlight through lastSelectedButton.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using ObdaRia.Properties;

namespace ObdaRia.View
{
    /// <summary>
    /// Knob panel: left, OK and right are keys 2–4, the function key is 8.
    /// </summary>
    public partial class KnobDeviceDisplayControl : DeviceDisplayControlBase
    {
        /// <summary>
        /// Button whose border is currently blue; null means none.
        /// </summary>
        public Button lastSelectedButton = null;

        public KnobDeviceDisplayControl()
        {
            InitializeComponent();
            InitializeProfileControl();

            Loaded += KnobDeviceDisplayControl_Loaded;
        }

        /// <summary>
        /// Hands the device accessor and data to the profile control, using profile 3 when there is
        /// no data.
        /// </summary>
        private void KnobDeviceDisplayControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
        }

        /// <summary>
        /// Same contract as the key pad: true means stop (null sender or repeat click); false means
        /// the highlight moved to btn.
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
        /// The id is fixed at 2 whatever the sender; the OK, right and function handlers follow the
        /// same steps with ids 3, 4 and 8.
        /// </summary>
        public void OnKnob1Left(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn)) return;
            if (LocalData != null)
            {
                LocalData.key_id = 2;
                OnKnobLeftClicked(LocalData.key_id);
            }
        }

        public void OnKnob1Ok(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn)) return;
            if (LocalData != null)
            {
                LocalData.key_id = 3;
                OnKnobOkClicked(LocalData.key_id);
            }
        } 

        public void OnKnob1Right(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn)) return;
            if (LocalData != null)
            {
                LocalData.key_id = 4;
                OnKnobRightClicked(LocalData.key_id);
            }
        }   

        public void OnFuncKey(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (HighlightBtn(btn)) return;
            if (LocalData != null)
            {
                LocalData.key_id = 8;
                OnFuncKeyClicked(LocalData.key_id);
            }
        }

        /// <summary>
        /// Loads icons for ids 2, 3, 4 and 8 and hides images 1, 5, 6 and 7 on every call; nothing
        /// in this class makes them visible again.
        /// </summary>
        public override void SetKeyIconSourceInternal(string deviceId, int profileId)
        {
            var iconKey2 = new KeyIcon(profileId, 2, deviceId);
            var iconKey3 = new KeyIcon(profileId, 3, deviceId);
            var iconKey4 = new KeyIcon(profileId, 4, deviceId);
            var iconKey8 = new KeyIcon(profileId, 8, deviceId);

            key_icon_2.Source = iconKey2.GetBitMapImage();
            key_icon_3.Source = iconKey3.GetBitMapImage();
            key_icon_4.Source = iconKey4.GetBitMapImage();
            key_icon_8.Source = iconKey8.GetBitMapImage();

            key_icon_1.Visibility = Visibility.Hidden;
            key_icon_5.Visibility = Visibility.Hidden;
            key_icon_6.Visibility = Visibility.Hidden;
            key_icon_7.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Only ids 2, 3, 4 and 8 update an image; 5–7 are explicit no-ops and any other id falls
        /// through unchanged.
        /// </summary>
        public override void UpdateActiveKeyIconInternal(KeyIcon icon)
        {
            if (LocalData == null) return;
            switch (LocalData.key_id)
            {
                case 2: key_icon_2.Source = icon.GetBitMapImage(); break;
                case 3: key_icon_3.Source = icon.GetBitMapImage(); break;
                case 4: key_icon_4.Source = icon.GetBitMapImage(); break;
                case 8: key_icon_8.Source = icon.GetBitMapImage(); break;
                case 5:
                case 6:
                case 7: break;
            }
        }
        
        /// <summary>
        /// Unlike the key pad, the device type is only logged, never used to choose a layout; both
        /// borders are always shown.
        /// </summary>
        public override void UpdateActiveDeviceDisplayInternal()
        {
            var dev = GetActiveDevice?.Invoke();
            if (dev == null || dev.Type == null) return;

            Trace.WriteLine("active knob dev " + dev.Name + " " + dev.Type);
            this.btn_border_knob.Visibility = Visibility.Visible;
            this.icon_border_key.Visibility = Visibility.Visible;
            if (ProfileControlInstance != null)
            {
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.UpdateProfileButtonVisuals(LocalData?.profile_id ?? 3);
            }
            // Icons reload right here, so a device change shows the new device's images.
            UpdateIconInternal();
        }

        public override void UpdateIconInternal()
        {
            // Icons load only when initialized, with data and a device whose Id is non-empty.
            if (!Initialized || LocalData == null) return;
            var dev = GetActiveDevice?.Invoke();
            if (dev != null && dev.Id.Length > 0)
            {
                SetKeyIconSourceInternal(dev.Id, LocalData.profile_id);
            }
        }

        /// <summary>
        /// Resets the four knob borders to gray, then maps key_id to its button (2 left, 3 OK, 4
        /// right, 8 function) and highlights it if visible. Any other id, such as 5, maps to null
        /// and leaves nothing selected.
        /// </summary>
        public override void OnProfileSwitchedSyncKeyVisual()
        {
            if (LocalData == null) return;
            lastSelectedButton = null;
            var gray = new SolidColorBrush(Colors.LightGray);
            knob_1_left.BorderBrush = gray;
            knob_1_ok.BorderBrush = gray;
            knob_1_right.BorderBrush = gray;
            funckey.BorderBrush = gray;
            Button btn = LocalData.key_id switch
            {
                2 => knob_1_left,
                3 => knob_1_ok,
                4 => knob_1_right,
                8 => funckey,
                _ => null
            };
            if (btn != null && btn.Visibility == Visibility.Visible)
            {
                btn.BorderBrush = new SolidColorBrush(Colors.DeepSkyBlue);
                lastSelectedButton = btn;
            }
        }

        /// <summary>
        /// Clears only the images this panel uses; other ids are ignored.
        /// </summary>
        public override void ClearKeyIcon(int keyId)
        {
            switch (keyId)
            {
                case 2: key_icon_2.Source = null; break;
                case 3: key_icon_3.Source = null; break;
                case 4: key_icon_4.Source = null; break;
                case 8: key_icon_8.Source = null; break;
                case 5:
                case 6:
                case 7: break;
            }
        }
    }
}
