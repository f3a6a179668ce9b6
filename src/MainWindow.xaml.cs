/*
 * The main window. It owns the DevicesManager that finds keypads, the collection of connected
 * devices that the list shows and ActiveWindowHelper watches, the ActiveWindowHelper itself and
 * the LocalData of the current selection. The user makes one listed keypad the active device;
 * GetActiveDevice returns it, and once its id is known its display (keys, knobs, profiles) is
 * shown. Clicking a key loads it into the key editor: its actions, alias, HID mode and icon, saved
 * to the keypad one key or the whole layout at a time. Other classes call back through
 * Application.Current.MainWindow: DevicesManager on insert and removal, Device after
 * authentication, and the dynamic profile setup.
 */
using Microsoft.Win32;
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.ModelView;
using ObdaRia.Properties;
using ObdaRia.utilities;
using ObdaRia.View;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ObdaRia
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The KeyCfg.CreateActionAccordingly ids of the action kinds the user can add, in
        /// KeyActionType order (type_access_website to type_open_file).
        /// </summary>
        private const string AddableActionIds = "1b7d2ca98354ef";

        /// <summary>
        /// The same manager is started in Window_Loaded and stopped in Window_Closed. It is handed
        /// to each display as UsbRoutines and to the dynamic profile setup window, and its _devices
        /// list is what Window_Closed walks to stop every device.
        /// </summary>
        private readonly DevicesManager devicesManager = new DevicesManager();

        /// <summary>
        /// The same Device instances as devicesManager._devices, changed on the UI thread only.
        /// </summary>
        private readonly ObservableCollection<Device> Devices = new ObservableCollection<Device>();

        /// <summary>
        /// Monitors the Devices collection from Window_Loaded on. It is reloaded whenever dynamic
        /// profile configs change or a device id becomes known, and it is switched on and off
        /// through onDynamicProfileEnabledUpdated.
        /// </summary>
        private readonly ActiveWindowHelper activeWindowHelper = new ActiveWindowHelper();

        /// <summary>
        /// One instance shared with every display, so profile_id and key_id written by either side
        /// are seen by the other. The editor reads both when it loads keys, changes icons and
        /// saves.
        /// </summary>
        private readonly LocalData localData = new LocalData();

        /// <summary>
        /// Changed only through SetActiveDevice. The async handlers copy it into a local before
        /// awaiting, so switching devices during a save does not redirect the rest of that handler.
        /// </summary>
        private Device activeDevice;

        /// <summary>
        /// Rebuilt on each SetActiveDevice call and null while no device with a known id is active,
        /// which is why callers reach it through ?.
        /// </summary>
        private DeviceDisplayControlBase display;

        /// <summary>
        /// The key loaded into the editor, and the editor's list, which holds the key's own action
        /// instances until Save hands them back through ImportActions.
        /// </summary>
        private KeyCfg activeKey;

        /// <summary>
        /// Replaced by ShowKey for every key, so ui_actions.ItemsSource is reassigned with it;
        /// holding an old reference would edit a list the editor no longer shows.
        /// </summary>
        private ObservableCollection<KeyAction> actions = new ObservableCollection<KeyAction>();

        public MainWindow()
        {
            InitializeComponent();
            ui_devices.ItemsSource = Devices;
            // One sample action per id, in AddableActionIds order, so the combo's index doubles as
            // a position in that string; index 0 stands for '1', the type_access_website kind.
            ui_new_action.ItemsSource = AddableActionIds.Select(id => KeyCfg.CreateActionAccordingly(id)).ToList();
            ui_new_action.SelectedIndex = 0;
            // Starts the editor empty, with no key, no actions and no selected action.
            ShowKey(null);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // USB listening starts only once the window has loaded; the helper then monitors the
            // same collection that insertions are added to.
            devicesManager.StartToListenUsbEvent();
            activeWindowHelper.StartMonitor(Devices);
            GettingStartedWizardWindow.ShowIfNeeded(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Listening stops before the devices do, so no device is added while they are being
            // stopped.
            devicesManager.StopListening();
            // Iterates a ToList snapshot, so the loop is unaffected if stopping a device changes
            // the manager's list.
            foreach (Device dev in devicesManager._devices.ToList())
            {
                dev.Stop();
            }
        }

        /// <summary>
        /// Given to each display as a delegate, so the display reads whichever device is active
        /// now, not the one it was built for.
        /// </summary>
        public Device GetActiveDevice()
        {
            return activeDevice;
        }

        public void onDeviceInserted(Device dev)
        {
            // Devices is shared with the list and the window helper, so an inserted keypad appears
            // in both at once.
            Devices.Add(dev);
        }

        public void onDeviceRemoved(string com)
        {
            // Removal is matched by Com name; a name that is not listed does nothing.
            Device dev = Devices.FirstOrDefault(d => d.Com == com);
            if (dev == null)
            {
                return;
            }
            Devices.Remove(dev);
            if (dev == activeDevice)
            {
                // Removing the active keypad also clears the editor and the display through
                // SetActiveDevice(null).
                SetActiveDevice(null);
            }
        }

        /// <summary>
        /// Comes for every device once its type, version, id and drive are known, also when
        /// authentication failed.
        /// </summary>
        public void onDeviceAuthenticated(Device dev)
        {
            // Id arrives only now, so the dynamic profile rules are loaded again for it.
            activeWindowHelper.ReloadConfig();
            // The first SetActiveDevice call returned early while the id was empty, so calling it
            // again here builds the display now that the id is known.
            if (dev == activeDevice)
            {
                SetActiveDevice(dev);
            }
            // Runs for every authenticated device, active or not, so each keypad gets its own
            // config comparison.
            SyncOnConnect(dev);
        }

        public string GetLastActiveWindowCaption()
        {
            return activeWindowHelper.GetLastActiveWindowCaption();
        }

        public void onDynamicProfileEnabledUpdated(bool enabled)
        {
            activeWindowHelper.SetEnabled(enabled);
        }

        public void onDynamicProfileConfigUpdated(Device dev)
        {
            // The whole config is reloaded; nothing in this method is specific to one device.
            activeWindowHelper.ReloadConfig();
        }

        private void SetAsActiveDevice_Click(object sender, RoutedEventArgs e)
        {
            // Without a Device selected in the list the click does nothing.
            if (ui_devices.SelectedItem is Device dev)
            {
                SetActiveDevice(dev);
            }
        }

        /// <summary>
        /// Makes dev the active device and, once its id is known, shows a fresh display for it
        /// on the device's active profile; null removes the display.
        /// </summary>
        private void SetActiveDevice(Device dev)
        {
            activeDevice = dev;
            ui_active_device.Text = dev == null ? "" : dev.Name + " (" + dev.Com + ")";
            // The editor is cleared first, so it never keeps a key of the previously active
            // device.
            ShowKey(null);
            display = null;
            ui_device_display.Content = null;
            // A device whose id is still empty gets no display; onDeviceAuthenticated calls this
            // again once the id arrives.
            if (dev == null || string.IsNullOrEmpty(dev.Id))
            {
                return;
            }
            // Set before the display is created, so it starts on the keypad's active profile
            // instead of whatever profile was last shown.
            localData.profile_id = dev.ActiveProfileId;
            display = DeviceDisplayControlBase.CreateForDevice(dev);
            // The delegate, the shared LocalData and the manager are all assigned before the
            // display is marked initialized and before any of the update calls below.
            display.GetActiveDevice = GetActiveDevice;
            display.LocalData = localData;
            display.UsbRoutines = devicesManager;
            display.Initialized = true;
            // All five selection events go to one handler, so a key, a knob action or a function
            // key each loads its id into the editor in the same way.
            display.KeyChanged += Display_KeySelected;
            display.KnobLeftClicked += Display_KeySelected;
            display.KnobOkClicked += Display_KeySelected;
            display.KnobRightClicked += Display_KeySelected;
            display.FuncKeyClicked += Display_KeySelected;
            display.ProfileChanged += Display_ProfileChanged;
            display.ProfileSwapped += Display_ProfileSwapped;
            display.KeySwapped += Display_KeySwapped;
            // The display is placed in the window before its profile controls, key display and
            // icons are updated.
            ui_device_display.Content = display;
            display.UpdateProfileControlProperties();
            display.UpdateActiveDeviceDisplayInternal();
            display.UpdateIconInternal();
        }

        private void Display_KeySelected(object sender, int keyId)
        {
            if (activeDevice == null)
            {
                return;
            }
            // The keypad's alias and script replies go to the device's active key.
            activeDevice.ActiveKeyId = keyId;
            // LoadKey pairs this key id with localData.profile_id, so the editor shows the key in
            // the profile LocalData currently holds.
            LoadKey(keyId);
        }

        /// <summary>
        /// The display has already redrawn the new profile's icons; the editor loads its key.
        /// </summary>
        private void Display_ProfileChanged(object sender, int profileId)
        {
            // LoadKey reads localData.profile_id, so this loads the key with the same id in the
            // profile LocalData now holds.
            LoadKey(localData.key_id);
        }

        private async void Display_ProfileSwapped(object sender, ProfileSwapEventArgs e)
        {
            Device dev = activeDevice;
            if (dev == null || !Confirm(Resource.ProfileSwapConfirmContent, Resource.ProfileSwapConfirmCaption))
            {
                return;
            }
            // When SwapProfiles fails, the dynamic profile configs, the helper and the keypad are
            // left untouched.
            if (!dev.SwapProfiles(e.ProfileIdA, e.ProfileIdB))
            {
                MessageBox.Show(Resource.ProfileSwapFailed);
                return;
            }
            // The dynamic profile configs stored under this device id get the same two profile ids
            // swapped, and the helper reloads them so its rules follow the moved profiles.
            new DynamicProfileConfigs(dev.Id).SwapProfileIds(e.ProfileIdA, e.ProfileIdB);
            activeWindowHelper.ReloadConfig();
            // The files on the PC were swapped; the keypad's copies of both profiles are rewritten.
            await SaveLayoutToDevice(dev, e.ProfileIdA, e.ProfileIdB);
            // Icons, the key visual and the editor are refreshed only after both profiles have
            // been written.
            display?.UpdateIconInternal();
            display?.OnProfileSwitchedSyncKeyVisual();
            LoadKey(localData.key_id);
            MessageBox.Show(Resource.ProfileSwapSuccess);
        }

        private async void Display_KeySwapped(object sender, KeySwapEventArgs e)
        {
            Device dev = activeDevice;
            if (dev == null || !Confirm(Resource.KeySwapConfirmContent, Resource.KeySwapConfirmCaption))
            {
                return;
            }
            // When SwapKeys fails nothing is written to the keypad.
            if (!dev.SwapKeys(e.ProfileId, e.KeyIdA, e.KeyIdB))
            {
                MessageBox.Show(Resource.KeySwapFailed);
                return;
            }
            // Only the two swapped keys are written, both in the same profile; swapping keys 3 and
            // 5 in profile 2 gives two save steps instead of a whole layout.
            await SaveKeysToDevice(dev, new List<(int profile, int key)> { (e.ProfileId, e.KeyIdA), (e.ProfileId, e.KeyIdB) });
            display?.UpdateIconInternal();
            LoadKey(localData.key_id);
            MessageBox.Show(Resource.KeySwapSuccess);
        }

        private bool Confirm(string content, string caption)
        {
            // Only an explicit Yes returns true; No or closing the box returns false.
            return MessageBox.Show(content, caption, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Writes the keys to the keypad off the UI thread, since DevicePort.Write blocks, while
        /// the progress window shows which key is being saved.
        /// </summary>
        private async Task SaveKeysToDevice(Device dev, IList<(int profile, int key)> keys)
        {
            var progress = new SaveToDeviceProgressWindow { Owner = this };
            // One step per key, so the window can show how far the save has got.
            progress.SetTotalSteps(keys.Count);
            progress.Show();
            // The whole window is disabled while the save runs, so no other edit or save can start
            // in the meantime.
            IsEnabled = false;
            try
            {
                await Task.Run(() =>
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        int step = i + 1;
                        int key = keys[i].key;
                        // Invoke waits until the UI thread has updated the window, so each report
                        // shows before that key's save begins.
                        Dispatcher.Invoke(() => progress.ReportProgress(step, keys.Count, key));
                        // A key that GetKey cannot find is skipped but still counted as a step.
                        dev.GetKey(keys[i].profile, key)?.SaveToDevice();
                    }
                });
            }
            finally
            {
                // Runs even when a save throws, so the window is re-enabled and the progress
                // closed; the exception then reaches the caller's await.
                IsEnabled = true;
                progress.Close();
            }
        }

        #region Key editor

        private void LoadKey(int keyId)
        {
            KeyCfg key = activeDevice?.GetKey(localData.profile_id, keyId);
            // A missing device or key clears the editor instead of keeping the previous key's
            // data.
            if (key == null)
            {
                ShowKey(null);
                return;
            }
            // The editor is filled by the ShowKey callback that ReadCfgFromDevice is given, not by
            // this method directly.
            key.ReadCfgFromDevice(ShowKey);
        }

        private void ShowKey(KeyCfg key)
        {
            activeKey = key;
            // A new collection is built even for a null key, so the editor never has a null list
            // to bind.
            actions = new ObservableCollection<KeyAction>(key?.Actions ?? new List<KeyAction>());
            ui_actions.ItemsSource = actions;
            ui_alias.Text = key?.Alias ?? "";
            ui_hid_mode.IsChecked = key?.HidModeOn ?? false;
            ui_parameters.DataContext = null;
            // -1 means no action is selected; it stays so until the user picks a row.
            localData.active_action_id = -1;
        }

        private void Actions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedIndex is -1 when the selection is cleared, and a null SelectedItem empties
            // the parameter panel.
            localData.active_action_id = ui_actions.SelectedIndex;
            ui_parameters.DataContext = ui_actions.SelectedItem;
        }

        private void AddAction_Click(object sender, RoutedEventArgs e)
        {
            if (activeKey == null)
            {
                MessageBox.Show(Resource.NoActiveKeyHint, Resource.NoActiveKeyHintCaption);
                return;
            }
            // The editor's list, not the saved key, is measured, so unsaved additions count toward
            // the limit.
            if (actions.Count >= KeyCfg.MAX_ACTIONS_PER_KEY)
            {
                MessageBox.Show(Resource.MaxActionsPerKeyHint);
                return;
            }
            // An empty combo selection gives -1, which is clamped to 0, the first addable kind.
            int kind = Math.Max(ui_new_action.SelectedIndex, 0);
            actions.Add(KeyCfg.CreateActionAccordingly(AddableActionIds[kind]));
            // Selecting the new row raises SelectionChanged, which opens its parameters in the
            // panel.
            ui_actions.SelectedIndex = actions.Count - 1;
        }

        /// <summary>
        /// The row buttons carry their action as DataContext; the context menu acts on the
        /// selected row.
        /// </summary>
        private int ActionIndexOf(object sender)
        {
            // The sender's DataContext is tried first; a sender whose DataContext is not a
            // KeyAction falls back to the selected row, and -1 means neither was found.
            var action = (sender as FrameworkElement)?.DataContext as KeyAction ?? ui_actions.SelectedItem as KeyAction;
            return action == null ? -1 : actions.IndexOf(action);
        }

        private void MoveActionUp_Click(object sender, RoutedEventArgs e)
        {
            int index = ActionIndexOf(sender);
            // The first row cannot move up, so index 0 and -1 both do nothing; the selection
            // follows the moved action.
            if (index > 0)
            {
                actions.Move(index, index - 1);
                ui_actions.SelectedIndex = index - 1;
            }
        }

        private void MoveActionDown_Click(object sender, RoutedEventArgs e)
        {
            int index = ActionIndexOf(sender);
            // The last row cannot move down; for a list of 4, only indices 0 to 2 move.
            if (index >= 0 && index < actions.Count - 1)
            {
                actions.Move(index, index + 1);
                ui_actions.SelectedIndex = index + 1;
            }
        }

        private void DeleteAction_Click(object sender, RoutedEventArgs e)
        {
            int index = ActionIndexOf(sender);
            if (index >= 0)
            {
                actions.RemoveAt(index);
            }
        }

        private void Parameter_LostFocus(object sender, RoutedEventArgs e)
        {
            // The parameter is set only when the text differs, so leaving the field without an
            // edit changes nothing.
            if (ui_parameters.DataContext is KeyAction action && action.Parameter != ui_parameter.Text)
            {
                action.SetParameter(ui_parameter.Text);
            }
        }

        private void ParameterCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared selection has no added items and is ignored, as is a panel without an
            // action or a choice that is not a ComboData.
            if (e.AddedItems.Count == 0 || ui_parameters.DataContext is not KeyAction action
                || e.AddedItems[0] is not KeyAction.ComboData choice)
            {
                return;
            }
            // A shortcut collects modifiers, so the choice is added to it; every other action gets
            // the keyword as its whole parameter.
            if (action is ShortcutAction shortcut)
            {
                shortcut.AddModifier(choice.ScriptKeyword);
            }
            else
            {
                action.SetParameter(choice.ScriptKeyword);
            }
        }

        private void ParameterButton_Click(object sender, RoutedEventArgs e)
        {
            switch (ui_parameters.DataContext)
            {
                case FunctionKeyAction:
                case ShortcutAction:
                    var keyWindow = new SpecialKeySelectionWindow { Owner = this };
                    keyWindow.ShowDialog();
                    // Nothing changes unless the selection window reports a key; a shortcut then
                    // adds a keystroke, while a function key replaces its parameter.
                    if (keyWindow.GetSelectedSpecialKey(out string keyword, out _))
                    {
                        if (ui_parameters.DataContext is ShortcutAction shortcut)
                        {
                            shortcut.AddKeyStroke(keyword);
                        }
                        else
                        {
                            ((KeyAction)ui_parameters.DataContext).SetParameter(keyword);
                        }
                    }
                    break;
                case LaunchAppAction:
                case OpenFileAction:
                    var fileDialog = new OpenFileDialog();
                    // ShowDialog returns bool?, so comparing with true treats both cancel and null
                    // as no choice.
                    if (fileDialog.ShowDialog(this) == true)
                    {
                        ((KeyAction)ui_parameters.DataContext).SetParameter(fileDialog.FileName);
                    }
                    break;
                case OpenFolderAction folderAction:
                    var folderDialog = new OpenFolderDialog();
                    if (folderDialog.ShowDialog(this) == true)
                    {
                        folderAction.SetParameter(folderDialog.FolderName);
                    }
                    break;
            }
        }

        /// <summary>
        /// Adds or removes the trailing keyword the action reads: ENTER for typed text, DRAG for a
        /// mouse move.
        /// </summary>
        private void ParameterCheckbox_Click(object sender, RoutedEventArgs e)
        {
            if (ui_parameters.DataContext is not KeyAction action)
            {
                return;
            }
            // Text actions use the Enter keyword; every other action reaching here uses the drag
            // keyword.
            string keyword = action is TextAction ? TextAction.END_WITH_ENTER : MouseMoveAction.DRAG_MODE_KEY_WORD;
            string parameter = action.Parameter ?? "";
            // The keyword counts only at the very end and after a space, matching what the
            // branches below add and remove.
            bool hasKeyword = parameter.EndsWith(" " + keyword);
            if (((CheckBox)sender).IsChecked == true && !hasKeyword)
            {
                action.SetParameter(parameter + " " + keyword);
            }
            else if (((CheckBox)sender).IsChecked != true && hasKeyword)
            {
                // Removes the keyword and its space: a parameter of 10 characters ending in a
                // space and a 4-character keyword keeps its first 5 characters.
                action.SetParameter(parameter.Substring(0, parameter.Length - keyword.Length - 1));
                // Cleared here on uncheck; the checked branch leaves this flag as it is.
                action.ParameterCheckboxChecked = false;
            }
        }

        private void SelectIcon_Click(object sender, RoutedEventArgs e)
        {
            if (!HasDeviceAndKey())
            {
                return;
            }
            // Only .png files are offered for icons.
            var dialog = new OpenFileDialog { Filter = Resource.IconHintFileFormat + "|*.png" };
            if (dialog.ShowDialog(this) == true)
            {
                // Icons are identified by profile, key and device id, so the same key on another
                // keypad keeps its own icon.
                var icon = new KeyIcon(localData.profile_id, localData.key_id, activeDevice.Id);
                icon.CopyToApp(dialog.FileName);
                display?.UpdateActiveKeyIconInternal(icon);
            }
        }

        private void ClearIcon_Click(object sender, RoutedEventArgs e)
        {
            if (!HasDeviceAndKey())
            {
                return;
            }
            // Deletion is given the device, and the display then clears the icon of the selected
            // key.
            new KeyIcon(localData.profile_id, localData.key_id, activeDevice.Id).Delete(activeDevice);
            display?.ClearKeyIcon(localData.key_id);
        }

        private bool HasDeviceAndKey()
        {
            // The device is checked before the key, so with neither only the device message
            // appears.
            if (activeDevice == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceToConfigHint, Resource.NoActiveDeviceSelectedCaption);
                return false;
            }
            if (activeKey == null)
            {
                MessageBox.Show(Resource.NoActiveKeyHint, Resource.NoActiveKeyHintCaption);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The checks before any save: a device and key, no USB safe mode and a genuine keypad
        /// (CheckNotFakeOne shows its own message). The editor is then written into the key.
        /// </summary>
        private bool PrepareSave()
        {
            if (!HasDeviceAndKey())
            {
                return false;
            }
            // Safe mode is checked before the genuineness check, so a keypad in safe mode gets
            // only the safe mode message.
            if (activeDevice.IsInUsbSafeMode)
            {
                MessageBox.Show(Resource.SafeModeSaveBlockedContent, Resource.SafeModeSaveBlockedCaption);
                return false;
            }
            if (!activeDevice.CheckNotFakeOne())
            {
                return false;
            }
            // The editor's values reach the key only after every check has passed, so a blocked
            // save leaves the key unchanged.
            activeKey.ImportActions(actions);
            activeKey.Alias = ui_alias.Text;
            activeKey.HidModeOn = ui_hid_mode.IsChecked == true;
            return true;
        }

        private async void SaveKey_Click(object sender, RoutedEventArgs e)
        {
            if (!PrepareSave())
            {
                return;
            }
            // Captured before the await, so selecting another key during the save does not change
            // which key is written.
            KeyCfg key = activeKey;
            IsEnabled = false;
            try
            {
                await Task.Run(key.SaveToDevice);
            }
            finally
            {
                IsEnabled = true;
            }
            // Reached only when SaveToDevice did not throw; on a failure the window is still
            // re-enabled by the finally.
            MessageBox.Show(Resource.SaveKeyOnlySuccessText);
        }

        private async void SaveLayout_Click(object sender, RoutedEventArgs e)
        {
            if (!PrepareSave())
            {
                return;
            }
            // Saves every slot of the current profile only, not the other profiles.
            await SaveLayoutToDevice(activeDevice, localData.profile_id);
            MessageBox.Show(Resource.SaveLayoutSuccessText);
        }

        private Task SaveLayoutToDevice(Device dev, params int[] profileIds)
        {
            // Each profile expands to keys 1..GetSaveKeySlotCount in turn: profiles 1 and 2 with 3
            // slots give (1,1), (1,2), (1,3), (2,1), (2,2), (2,3), six steps.
            var keys = profileIds.SelectMany(profile => Enumerable.Range(1, dev.GetSaveKeySlotCount()).Select(key => (profile, key))).ToList();
            return SaveKeysToDevice(dev, keys);
        }

        #endregion

        #region Presets, layouts and dynamic profiles

        private void ImportKeyCfg_Click(object sender, RoutedEventArgs e)
        {
            if (!HasDeviceAndKey())
            {
                return;
            }
            // The dialog receives the device, profile and key it imports into; the reloads below
            // run whatever its result.
            new ImportKeyCfgWindow(activeDevice.Id, localData.profile_id, localData.key_id) { Owner = this }.ShowDialog();
            // The import wrote the key's config and icon files; the editor and display read them again.
            LoadKey(localData.key_id);
            display?.UpdateActiveKeyIconInternal(new KeyIcon(localData.profile_id, localData.key_id, activeDevice.Id));
        }

        private void ExportKeyCfg_Click(object sender, RoutedEventArgs e)
        {
            // Export needs no active device or key.
            new ExportKeyCfgWindow { Owner = this }.ShowDialog();
        }

        private async void ImportLayout_Click(object sender, RoutedEventArgs e)
        {
            Device dev = activeDevice;
            if (dev == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceToConfigHint, Resource.NoActiveDeviceSelectedCaption);
                return;
            }
            // Anything but a true result, such as cancel or closing, leaves the device and editor
            // unchanged.
            if (new ImportProfilePresetsWindow(dev) { Owner = this }.ShowDialog() != true)
            {
                return;
            }
            // The dialog added the profile as the last one and copied the layout's files into it.
            localData.profile_id = dev.GetNumOfProfiles();
            // Each key of the new profile rereads its config file before the layout is written to
            // the keypad.
            dev.GetProfile(localData.profile_id)?.EachKeyDo(key => key.ImportConfigFile());
            display?.UpdateProfileControlProperties();
            display?.UpdateIconInternal();
            display?.OnProfileSwitchedSyncKeyVisual();
            LoadKey(localData.key_id);
            // No success message follows this save, unlike SaveLayout_Click.
            await SaveLayoutToDevice(dev, localData.profile_id);
        }

        private void DynamicProfileSetup_Click(object sender, RoutedEventArgs e)
        {
            // The setup window gets the device manager rather than a single device.
            new DynamicProfileSetup(devicesManager) { Owner = this }.ShowDialog();
        }

        #endregion

        #region Keypad commands, settings, config sync and help

        /// <summary>
        /// The active device, or null after telling the user that none is selected.
        /// </summary>
        private Device RequireActiveDevice()
        {
            if (activeDevice == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceSelected, Resource.NoActiveDeviceSelectedCaption);
            }
            return activeDevice;
        }

        private static char TypeOf(Device dev)
        {
            // '0' stands in for an empty type so the capability checks always get a character.
            return string.IsNullOrEmpty(dev.Type) ? '0' : dev.Type[0];
        }

        private void RgbSettings_Click(object sender, RoutedEventArgs e)
        {
            if (RequireActiveDevice() is Device dev)
            {
                new RGBSettingsWindow(dev) { Owner = this }.ShowDialog();
            }
        }

        private void Rotate_Click(object sender, RoutedEventArgs e)
        {
            if (RequireActiveDevice() is not Device dev)
            {
                return;
            }
            var window = new RotatScreenSelectWindow { Owner = this };
            window.ShowDialog();
            // The window's selection indexes this array: 0 gives rotate_0, 1 gives rotate_90 and 2
            // gives rotate_270; any other value sends nothing.
            char[] rotations = { Device.rotate_0, Device.rotate_90, Device.rotate_270 };
            int selection = window.GetSelection();
            if (selection >= 0 && selection < rotations.Length)
            {
                dev.SetRotate(rotations[selection]);
            }
        }

        private void BrightTheme_Click(object sender, RoutedEventArgs e)
        {
            SetTheme(true);
        }

        private void DarkTheme_Click(object sender, RoutedEventArgs e)
        {
            SetTheme(false);
        }

        private void SetTheme(bool bright)
        {
            if (RequireActiveDevice() is not Device dev)
            {
                return;
            }
            // Theme support is decided by the first character of the type alone.
            if (!Device.SupportsBrightDarkThemeType(TypeOf(dev)))
            {
                MessageBox.Show(Resource.ThememNotSupported);
                return;
            }
            dev.SetBrightTheme(bright);
        }

        private void ClearPairedDongle_Click(object sender, RoutedEventArgs e)
        {
            if (RequireActiveDevice() is not Device dev)
            {
                return;
            }
            // Dongles are refused; only a wired keypad is sent the clear command.
            if (dev.IsDongle())
            {
                MessageBox.Show(Resource.OnlyWiredKeyboardCanClearPairedDongle);
                return;
            }
            dev.ClearPairedDongle();
        }

        private void Upgrade_Click(object sender, RoutedEventArgs e)
        {
            if (RequireActiveDevice() is not Device dev)
            {
                return;
            }
            // The upgrade method is chosen from the type, and the confirmation text matches it.
            bool usbCopy = Device.UsesUsbCopyFirmwareUpgrade(TypeOf(dev));
            if (!Confirm(usbCopy ? Resource.UpgradeFirmwareConfirmUsbCopy : Resource.UpgradeFirmwareConfirm, Resource.UpgradeFirmwareTitle))
            {
                return;
            }
            if (usbCopy)
            {
                dev.UpdateFirmwareViaUsbCopy();
            }
            else
            {
                var settings = new Settings();
                settings.Load();
                // The network upgrade takes the SSID and password from freshly loaded settings.
                dev.UpdateFirmware(settings.Ssid, settings.Pw);
            }
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            new SettingsWindow { Owner = this }.ShowDialog();
        }

        private void GettingStarted_Click(object sender, RoutedEventArgs e)
        {
            GettingStartedWizardWindow.Show(this);
        }

        private async void SynCfgToPc_Click(object sender, RoutedEventArgs e)
        {
            if (RequireActiveDevice() is Device dev && Confirm(Resource.SynCfgToPcConfirmContent, Resource.SynCfgToPcConfirmCaption))
            {
                var settings = new Settings();
                settings.Load();
                // The same path the connect prompt uses, so a manual sync also records the new
                // sync state.
                await SyncFromDevice(dev, settings);
            }
        }

        /// <summary>
        /// Compares the keypad's configs with the PC's copy and asks the user what to do, unless
        /// they agree or the same pair of fingerprints was answered before.
        /// </summary>
        private async void SyncOnConnect(Device dev)
        {
            ConfigSyncAnalysis analysis = DeviceConfigSyncHelper.Analyze(dev);
            // The missing volume warning is shown only for non-dongles and does not stop the
            // check; the prompt may still follow.
            if (analysis.Status == ConfigSyncStatus.NoDeviceVolume && !dev.IsDongle())
            {
                MessageBox.Show(Resource.ConfigSyncNoVolumeWarning);
            }
            var settings = new Settings();
            settings.Load();
            // ShouldPrompt compares the analysis with the stored state for this id, which the
            // branches below update.
            if (!DeviceConfigSyncHelper.ShouldPrompt(analysis, settings.GetSyncState(dev.Id)))
            {
                return;
            }
            // KeepPc and Declined store the current fingerprint pair with their choice; other
            // results record nothing.
            switch (ConfigSyncPromptWindow.Show(this, analysis))
            {
                case ConfigSyncPromptResult.SyncFromDevice:
                    await SyncFromDevice(dev, settings);
                    break;
                case ConfigSyncPromptResult.KeepPc:
                    settings.SetSyncState(dev.Id, analysis.DeviceFingerprint, analysis.PcFingerprint, ConfigSyncResolution.KeptPc);
                    break;
                case ConfigSyncPromptResult.Declined:
                    settings.SetSyncState(dev.Id, analysis.DeviceFingerprint, analysis.PcFingerprint, ConfigSyncResolution.Declined);
                    break;
            }
        }

        /// <summary>
        /// Copies the keypad's configs and icons to the PC off the UI thread with progress, then
        /// records the new state and reloads the keys, the display and the editor.
        /// </summary>
        private async Task SyncFromDevice(Device dev, Settings settings)
        {
            var progress = new SaveToDeviceProgressWindow { Owner = this, Title = Resource.SynCfgToPcProgressTitle };
            // Shows a preparing state with one step until the first file report arrives.
            progress.ReportCopyProgress(0, 1, Resource.SynCfgToPcProgressPreparing);
            progress.Show();
            IsEnabled = false;
            bool ok;
            try
            {
                // File reports from the worker are marshalled to the UI thread, so the window
                // shows each file as it is copied.
                ok = await Task.Run(() => DeviceConfigSyncHelper.ApplySyncFromDevice(dev, file =>
                    Dispatcher.Invoke(() => progress.ReportCopyProgress(file.Current, file.Total, Resource.SynCfgToPcProgressCopying + " " + file.FileName))));
            }
            finally
            {
                IsEnabled = true;
                progress.Close();
            }
            if (!ok)
            {
                // A failed sync records no new state, so the next connect can prompt again.
                MessageBox.Show(Resource.SynCfgToPcFailedContent);
                return;
            }
            DeviceConfigSyncHelper.UpdateSyncStateAfterDeviceSync(settings, dev);
            // The keys are read again so they match the copied configs.
            dev.GetAllKeyCfgs();
            // The display and editor are refreshed only if this device is still active after the
            // await.
            if (dev == activeDevice)
            {
                display?.UpdateIconInternal();
                LoadKey(localData.key_id);
            }
        }

        #endregion
    }
}
