/*
 * Hosts a device's key display and turns profile, click and drag gestures into events for a parent
 * window. InitializeProfileControl connects a named profile picker. When the profile changes,
 * icons are refreshed through virtual hooks that derived layouts override, and the change is then
 * re-raised. All key buttons wired for drag-and-drop share one drag flag: a press records a start
 * point, and moving past a threshold starts a drag that carries the key's slot id. Dropping onto
 * another key checks both ids against the active device before raising KeySwapped. CreateForDevice
 * picks the derived layout from the first character of the device type.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.ModelView;

namespace ObdaRia.View
{
    /// <summary>
    /// Base class for device display controls.
    /// Provides shared wiring for device access, profile swapping, and key visual updates.
    /// </summary>
    public class DeviceDisplayControlBase : UserControl
    {
        #region Properties

        /// <summary>
        /// The delegate may be null, and so may the device it returns. Every use here checks both,
        /// and each call reads whichever device is active at that moment.
        /// </summary>
        public Func<Device> GetActiveDevice { get; set; }
        public DevicesManager UsbRoutines { get; set; }
        public LocalData LocalData { get; set; }
        public bool Initialized { get; set; }
        /// <summary>
        /// Null until InitializeProfileControl finds an element named ProfileControl. Every use
        /// checks for null, so layouts without one skip all profile wiring.
        /// </summary>
        protected ProfileControl ProfileControlInstance { get; set; }

        #endregion

        #region Events

        /// <summary>
        /// Raised when the selected profile has changed.
        /// </summary>
        public event EventHandler<int> ProfileChanged;

        /// <summary>
        /// Raised when two profiles have been swapped in the ProfileControl.
        /// </summary>
        public event EventHandler<ProfileSwapEventArgs> ProfileSwapped;

        /// <summary>
        /// Raised when one key is dropped onto another key.
        /// </summary>
        public event EventHandler<KeySwapEventArgs> KeySwapped;

        /// <summary>
        /// Raised when a key button is clicked.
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

        /// <summary>
        /// Protected so that only derived layouts, such as the ones CreateForDevice returns, can be
        /// constructed.
        /// </summary>
        protected DeviceDisplayControlBase()
        {
        }

        #endregion

        #region Profile Control Management

        /// <summary>
        /// Initializes the ProfileControl with device access.
        /// Called by derived classes after InitializeComponent.
        /// </summary>
        protected void InitializeProfileControl()
        {
            // The picker is looked up by name, so this must run after InitializeComponent has
            // built the element tree. If nothing is named ProfileControl, no profile events are
            // forwarded.
            ProfileControlInstance = FindName("ProfileControl") as ProfileControl;
            if (ProfileControlInstance != null)
            {
                // The current delegate and LocalData values are copied into the picker here.
                // GetActiveDevice and LocalData must therefore be set before this call, and later
                // reassignments reach the picker only through UpdateProfileControlProperties.
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                // Handlers are attached on every call, so this must run once per control;
                // otherwise each picker event is forwarded more than once.
                ProfileControlInstance.ProfileChanged += ProfileControl_ProfileChanged;
                ProfileControlInstance.ProfileSwapped += ProfileControl_ProfileSwapped;
                ProfileControlInstance.ProfileAdded += ProfileControl_ProfileAdded;
                ProfileControlInstance.RefreshProfiles();
            }
        }

        private void ProfileControl_ProfileAdded(object sender, EventArgs e)
        {
            // A newly added profile appears in the picker only after its list is rebuilt.
            ProfileControlInstance?.RefreshProfiles();
        }

        /// <summary>
        /// Updates ProfileControl properties and refreshes the profile list.
        /// Call this when device or context changes.
        /// </summary>
        public void UpdateProfileControlProperties()
        {
            if (ProfileControlInstance != null)
            {
                // The values are copied again because the picker keeps its own references from
                // InitializeProfileControl.
                ProfileControlInstance.GetActiveDevice = GetActiveDevice;
                ProfileControlInstance.LocalData = LocalData;
                ProfileControlInstance.RefreshProfiles();
            }
        }

        private void ProfileControl_ProfileChanged(object sender, int profileId)
        {
            // Icons for the new profile are redrawn before subscribers hear of the change. In this
            // base class the hook does nothing, so only overriding layouts redraw.
            UpdateIconInternal();
            ProfileChanged?.Invoke(this, profileId);
        }

        private void ProfileControl_ProfileSwapped(object sender, ProfileSwapEventArgs e)
        {
            // Forwarded unchanged, with this control as the sender.
            ProfileSwapped?.Invoke(this, e);
        }

        #endregion

        #region Virtual Methods (Device-Specific Behavior)

        /// <summary>
        /// Sets the key icon source based on device and profile.
        /// </summary>
        public virtual void SetKeyIconSourceInternal(string deviceId, int profileId) { }

        /// <summary>
        /// Updates the icon for the currently selected key.
        /// </summary>
        public virtual void UpdateActiveKeyIconInternal(KeyIcon icon) { }

        /// <summary>
        /// Updates device display based on active device type.
        /// </summary>
        public virtual void UpdateActiveDeviceDisplayInternal() { }

        /// <summary>
        /// Updates icon based on current selection.
        /// </summary>
        public virtual void UpdateIconInternal() { }

        /// <summary>
        /// Clears the image for one key (e.g. when raw profile changes on another profile slot).
        /// </summary>
        public virtual void ClearKeyIcon(int keyId) { }

        /// <summary>
        /// Called after a profile button swap succeeds so LEDs, key stacks, and action keys match
        /// device RAM. Subclasses that own the LED picker override this.
        /// </summary>
        public virtual void OnProfileSwitchedSyncKeyVisual() { }

        #endregion

        #region Profile Selection

        /// <summary>
        /// Handles legacy ComboBox profile selection change event.
        /// </summary>
        public virtual void OnProfileChanged(object sender, SelectionChangedEventArgs e)
        {
            // Without LocalData there is nowhere to store the profile, so the change is ignored.
            if (LocalData == null) return;

            var combo = sender as ComboBox;
            // A sender that isn't a ComboBox, or a cleared selection, yields -1 and is ignored.
            int selectedIndex = combo?.SelectedIndex ?? -1;

            if (selectedIndex < 0) return;

            // For example, SelectedIndex 2 becomes profile_id 3. If a device is active it is told
            // of the new profile, but icons and the event go ahead even without one.
            LocalData.profile_id = selectedIndex + 1; // 1-indexed profiles
            Device device = GetActiveDevice?.Invoke();
            device?.SetActiveProfileId(LocalData.profile_id);
            UpdateIconInternal();
            ProfileChanged?.Invoke(this, LocalData.profile_id);
        }

        #endregion

        #region Key Press Events

        /// <summary>
        /// These helpers let derived layouts raise this class's events, since a C# event can be
        /// invoked only by the class that declares it.
        /// </summary>
        protected void OnKnobLeftClicked(int keyId) => KnobLeftClicked?.Invoke(this, keyId);
        protected void OnKnobOkClicked(int keyId) => KnobOkClicked?.Invoke(this, keyId);
        protected void OnKnobRightClicked(int keyId) => KnobRightClicked?.Invoke(this, keyId);
        protected void OnFuncKeyClicked(int keyId) => FuncKeyClicked?.Invoke(this, keyId);
        protected void RaiseKeyChanged(int keyId) => KeyChanged?.Invoke(this, keyId);

        #endregion

        #region Drag-and-Drop Key Swap

        /// <summary>
        /// Data format used for key drag-and-drop.
        /// </summary>
        internal const string KeySwapDragFormat = "KeySwapSlotId";

        /// <summary>
        /// One flag is shared by every wired key button. It is set on press and cleared on release or
        /// once a drag starts or a drop lands, so a move without a fresh press never starts a drag.
        /// </summary>
        private bool _keyDragActive;
        private Point _keyDragStart;
        /// <summary>
        /// Distance in device-independent units that either axis must reach before a press becomes
        /// a drag. Smaller jitter leaves the normal click intact.
        /// </summary>
        private const double KeyDragThreshold = 5;

        /// <summary>
        /// Enables drag-and-drop on a key button and stores the slot ID string (e.g. "3") in its Tag.
        /// </summary>
        protected void WireKeyButtonForDragDrop(Button btn, int keyId)
        {
            // The slot id is stored as text, and KeyButton_Drop parses it back, so the Tag must
            // stay a decimal slot number.
            btn.Tag = keyId.ToString();
            btn.AllowDrop = true;
            btn.PreviewMouseLeftButtonDown += KeyButton_PreviewMouseLeftButtonDown;
            btn.PreviewMouseMove += KeyButton_PreviewMouseMove;
            // A press that ends as a plain click leaves no drag pending for a later press elsewhere.
            btn.PreviewMouseLeftButtonUp += (s, e) => _keyDragActive = false;
            btn.DragOver += KeyButton_DragOver;
            btn.Drop += KeyButton_Drop;
        }

        /// <summary>
        /// Wires drag-and-drop for a range of keys found by name (key_1 through key_N).
        /// Called from constructors after InitializeComponent.
        /// </summary>
        protected void WireKeyButtonsForDragDrop(int firstKeyId, int lastKeyId)
        {
            // The range is inclusive, so (1, 8) wires key_1 to key_8. Ids with no Button named
            // key_ plus the id are skipped silently.
            for (int i = firstKeyId; i <= lastKeyId; i++)
            {
                if (FindName("key_" + i) is Button btn)
                {
                    WireKeyButtonForDragDrop(btn, i);
                }
            }
        }

        /// <summary>
        /// Records the start position. Does NOT mark the event as handled, so OnKeyChanged
        /// (Button.Click) still fires for a normal press-release.
        /// </summary>
        private void KeyButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _keyDragActive = true;
            // The position is taken relative to the window root rather than the button, so the
            // threshold check compares points in one fixed frame.
            _keyDragStart = e.GetPosition(null);
        }

        /// <summary>
        /// Once the mouse moves past the threshold, starts a drag operation carrying the key slot ID.
        /// </summary>
        private void KeyButton_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            // Moves made with the button up, or after a drag has already started, are ignored.
            if (e.LeftButton != MouseButtonState.Pressed || !_keyDragActive) return;

            Point current = e.GetPosition(null);
            // For example, a start at (100,100) and a move to (104,103) stays a click. A move to
            // (105,100) starts the drag, because 5 is not under the threshold.
            if (Math.Abs(current.X - _keyDragStart.X) < KeyDragThreshold &&
                Math.Abs(current.Y - _keyDragStart.Y) < KeyDragThreshold)
                return;

            var btn = sender as Button;
            if (btn?.Tag == null) return;

            // The flag is cleared before DoDragDrop, which runs its own loop until the drag ends,
            // so moves during that loop cannot start a second drag.
            _keyDragActive = false;
            // The payload is the source button's Tag string, stored under this class's own format
            // name so only wired key buttons recognise it.
            var dragData = new DataObject(KeySwapDragFormat, btn.Tag);
            DragDrop.DoDragDrop(btn, dragData, DragDropEffects.Move);
        }

        /// <summary>
        /// Tells WPF the drop target accepts key-swap drags.
        /// </summary>
        private void KeyButton_DragOver(object sender, DragEventArgs e)
        {
            // Data in any other format is not claimed here and keeps its default effects.
            if (e.Data.GetDataPresent(KeySwapDragFormat))
            {
                e.Effects = DragDropEffects.Move;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Reads the dragged and target key IDs, validates, and raises KeySwapped.
        /// Does NOT set LocalData.key_id.
        /// </summary>
        private void KeyButton_Drop(object sender, DragEventArgs e)
        {
            // The flag is reset first so that a drop rejected below still ends the drag state.
            _keyDragActive = false;

            if (LocalData == null) return;
            var targetBtn = sender as Button;
            if (targetBtn?.Tag == null) return;
            if (!e.Data.GetDataPresent(KeySwapDragFormat)) return;

            // Both ids come from strings. Anything that doesn't parse as an integer ends the drop
            // without an event.
            if (!int.TryParse(e.Data.GetData(KeySwapDragFormat)?.ToString(), out int draggedKeyId))
                return;
            if (!int.TryParse(targetBtn.Tag.ToString(), out int dropTargetKeyId))
                return;
            // Dropping a key onto itself is not treated as a swap.
            if (draggedKeyId == dropTargetKeyId) return;

            var device = GetActiveDevice?.Invoke();
            int profileId = LocalData.profile_id;
            // profile_id is 1-based, so valid ids run from 1 to the device's profile count. With 4
            // profiles, 0 and 5 are both rejected.
            if (device == null || profileId < 1 || profileId > device.GetNumOfProfiles()) return;

            // Both keys must lie within the device's saved key slot range.
            int maxValidKeySlot = device.GetSaveKeySlotCount();
            // For example, with a slot count of 8, dragging key 3 onto key 9 is rejected, while
            // key 3 onto key 7 passes.
            bool draggedRange = draggedKeyId >= 1 && draggedKeyId <= maxValidKeySlot;
            bool targetRange = dropTargetKeyId >= 1 && dropTargetKeyId <= maxValidKeySlot;
            if (!draggedRange || !targetRange) return;

            // Only the event is raised here, and the subscriber performs the actual swap. Handled
            // is set only on this accepted path.
            KeySwapped?.Invoke(this, new KeySwapEventArgs(profileId, draggedKeyId, dropTargetKeyId));
            e.Handled = true;
        }

        #endregion

        #region Factory

        /// <summary>
        /// Factory method to create the appropriate control based on device type.
        /// </summary>
        public static DeviceDisplayControlBase CreateForDevice(Device device)
        {
            // A missing device, or a null or empty type, falls back to the key layout.
            if (device == null || device.Type == null || device.Type.Length == 0)
                return new KeyDeviceDisplayControl();

            // Only the first character of Type selects the layout. A Type starting with '6' yields
            // KnobKeyDeviceDisplayControl, and any unlisted character yields the key layout.
            switch (device.Type[0])
            {
                case Device.device_type_single_knob:
                case Device.device_type_single_knob_v2:
                    return new KnobDeviceDisplayControl();
                case Device.device_type_12_key_2_knob:
                    return new KnobKeyDeviceDisplayControl();
                default:
                    return new KeyDeviceDisplayControl();
            }
        }

        #endregion
    }
}
