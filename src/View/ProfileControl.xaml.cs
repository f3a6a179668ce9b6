/*
 * Draws one button per profile of the active device inside a wrap panel, plus add and delete
 * buttons, and turns clicks, context-menu deletes and drag-and-drop into profile changes. The host
 * supplies GetActiveDevice and LocalData. Every handler reads the device fresh through
 * GetActiveDevice, writes the selected id into LocalData.profile_id and the device, then restyles
 * the buttons and raises ProfileChanged. Buttons are rebuilt on load, on RefreshProfiles and
 * whenever the subscribed device reports a NumOfProfiles change. Swaps are only checked and
 * announced through ProfileSwapped; the subscriber carries them out.
 */
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.Properties;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace ObdaRia.View
{
    /// <summary>
    /// Carries the two 1-based profile ids of a drag-and-drop: ProfileIdA is the dragged button's
    /// profile and ProfileIdB is the one it was dropped on.
    /// </summary>
    public class ProfileSwapEventArgs : EventArgs
    {
        public int ProfileIdA { get; }
        public int ProfileIdB { get; }

        public ProfileSwapEventArgs(int profileIdA, int profileIdB)
        {
            ProfileIdA = profileIdA;
            ProfileIdB = profileIdB;
        }
    }

    public partial class ProfileControl : UserControl
    {
        public event EventHandler<int> ProfileChanged;
        public event EventHandler<ProfileSwapEventArgs> ProfileSwapped;
        public event EventHandler ProfileAdded;

        /// <summary>
        /// Called on every use rather than cached, so a device switch in the host is picked up at
        /// the next click. A null delegate or a null result leaves the control without a device.
        /// </summary>
        public Func<Device> GetActiveDevice { get; set; }
        /// <summary>
        /// Holds the selected profile as the 1-based profile_id. When null, selection, restyling
        /// and ProfileChanged are skipped, but add and delete still change the device.
        /// </summary>
        public LocalData LocalData { get; set; }

        /// <summary>
        /// Maps each 1-based profile id to its button. It is rebuilt from scratch by
        /// RefreshProfileButtons and is used only to restyle the selection.
        /// </summary>
        private Dictionary<int, Button> profileButtons = new Dictionary<int, Button>();

        /// <summary>
        /// Set on left button down and cleared on release or once a drag starts or a drop lands, so
        /// one press starts at most one drag.
        /// </summary>
        private bool _profileDragActive;
        private Point _profileDragStart;
        /// <summary>
        /// Distance in pixels the pointer must move along X or Y from the press point before a drag
        /// begins; a move of 3 by 4 pixels stays a click.
        /// </summary>
        private const double ProfileDragThreshold = 5;
        /// <summary>
        /// Holds the instance the handler is attached to, so detaching still works after
        /// GetActiveDevice starts returning a different device.
        /// </summary>
        private Device _subscribedDevice;

        public ProfileControl()
        {
            InitializeComponent();
            Loaded += ProfileControl_Loaded;
        }

        private void ProfileControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Buttons are built on Loaded rather than in the constructor because the host sets
            // GetActiveDevice and LocalData after construction.
            RefreshProfileButtons();
            if (LocalData != null)
            {
                UpdateProfileButtonVisuals(LocalData.profile_id);
            }

            SubscribeToDevicePropertyChanges();
        }

        private void SubscribeToDevicePropertyChanges()
        {
            // Detaching first means repeated calls never attach the handler twice to one device.
            UnsubscribeFromDevicePropertyChanges();
            var device = GetActiveDevice?.Invoke();
            if (device != null)
            {
                device.PropertyChanged += Device_PropertyChanged;
                _subscribedDevice = device;
            }
        }

        private void UnsubscribeFromDevicePropertyChanges()
        {
            if (_subscribedDevice != null)
            {
                _subscribedDevice.PropertyChanged -= Device_PropertyChanged;
                _subscribedDevice = null;
            }
        }

        private void Device_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Only a change in profile count needs new buttons; other property changes leave the
            // button set as it is.
            if (e.PropertyName == nameof(Device.NumOfProfiles))
            {
                RefreshProfileButtons();
                if (LocalData != null)
                {
                    UpdateProfileButtonVisuals(LocalData.profile_id);
                }
            }
        }

        private void RefreshProfileButtons()
        {
            // Both the map and the panel are emptied, so stale buttons from a larger count cannot
            // keep their handlers or the selection style.
            profileButtons.Clear();
            ProfileButtonsPanel.Children.Clear();

            // Add profile label
            var profileLabel = new Label
            {
                Content = Resource.Profile,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            ProfileButtonsPanel.Children.Add(profileLabel);

            // Add profile buttons for each profile
            var device = GetActiveDevice?.Invoke();
            // Without a device, five placeholder buttons are shown and there is no add or delete
            // button, since those need a device to act on.
            int numProfiles = device?.GetNumOfProfiles() ?? 5;
            
            for (int i = 1; i <= numProfiles; i++)
            {
                CreateProfileButton(i);
            }

            // Add plus and minus buttons
            if (device != null)
            {
                // The profile count is kept between 5 and 25. At 25 the add button is hidden, and
                // at 5 the delete button is hidden. The click handlers check the same limits
                // again.
                if (numProfiles < 25)
                {
                    CreateAddProfileButton();
                }
                if (numProfiles > 5)
                {
                    CreateDeleteProfileButton();
                }
            }
        }

        private static System.Windows.Style FindStyle(string key)
        {
            // Looks the style up in the application resources; a missing key yields null, which
            // leaves the button with its default look.
            return System.Windows.Application.Current.TryFindResource(key) as System.Windows.Style;
        }

        private void CreateProfileButton(int profileId)
        {
            // Tag holds the id as a string. Click, context-menu delete, the drag payload and the
            // drop target all parse it back with int.TryParse.
            var button = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(0),
                Tag = profileId.ToString(),
                Style = FindStyle("ProfileButtonStyle")
            };
            button.Click += OnProfileButtonClick;
            button.MouseRightButtonDown += OnProfileButtonRightClick;
            button.PreviewMouseLeftButtonDown += ProfileButton_PreviewMouseLeftButtonDown;
            button.PreviewMouseMove += ProfileButton_PreviewMouseMove;
            // A press that ends as a plain click leaves no drag pending for a later press elsewhere.
            button.PreviewMouseLeftButtonUp += (s, e) => _profileDragActive = false;
            button.AllowDrop = true;
            button.DragOver += ProfileButton_DragOver;
            button.Drop += ProfileButton_Drop;

            // Each button gets its own menu whose item carries the same id, so right-click delete
            // can remove a profile in the middle, not just the last one.
            var contextMenu = new ContextMenu();
            var deleteMenuItem = new MenuItem
            {
                Header = "Delete Profile",
                Tag = profileId.ToString()
            };
            deleteMenuItem.Click += OnProfileDelete;
            contextMenu.Items.Add(deleteMenuItem);
            button.ContextMenu = contextMenu;

            button.Content = profileId.ToString();
            button.Name = $"ProfileButton{profileId}";

            profileButtons[profileId] = button;
            ProfileButtonsPanel.Children.Add(button);
        }

        private void CreateAddProfileButton()
        {
            var button = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(0),
                Content = "+",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Style = FindStyle("ProfileAddButtonStyle"),
                ToolTip = Resource.AddNewProfileToolTip
            };
            button.Click += OnAddProfileClick;
            ProfileButtonsPanel.Children.Add(button);
        }

        private void CreateDeleteProfileButton()
        {
            var button = new Button
            {
                Width = 32,
                Height = 32,
                Margin = new Thickness(2, 0, 0, 0),
                Padding = new Thickness(0),
                Content = "−",
                FontSize = 16,
                FontWeight = System.Windows.FontWeights.Bold,
                Style = FindStyle("ProfileDeleteButtonStyle"),
                ToolTip = Resource.DeleteLastProfileToolTip
            };
            button.Click += OnDeleteLastProfileClick;
            ProfileButtonsPanel.Children.Add(button);
        }

        private void OnAddProfileClick(object sender, RoutedEventArgs e)
        {
            var device = GetActiveDevice?.Invoke();
            if (device == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceSelected, Resource.NoActiveDeviceSelectedCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (device.GetNumOfProfiles() >= 25)
            {
                MessageBox.Show($"Maximum number of profiles ({25}) reached.", "Limit Reached", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The new profile is taken to be appended, so its id equals the count afterwards; for
            // example, 7 profiles become 8 and profile 8 is selected.
            if (device.AddProfile())
            {
                // Buttons are rebuilt before selecting, so the new id already has a button for
                // UpdateProfileButtonVisuals to restyle.
                RefreshProfileButtons();
                int newProfileId = device.GetNumOfProfiles();
                if (LocalData != null)
                {
                    LocalData.profile_id = newProfileId;
                    device.SetActiveProfileId(newProfileId);
                    UpdateProfileButtonVisuals(newProfileId);
                    ProfileChanged?.Invoke(this, newProfileId);
                }
                // ProfileAdded fires even when LocalData is null, and after the selection events
                // when it is not.
                ProfileAdded?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                MessageBox.Show("Failed to add new profile.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void OnDeleteLastProfileClick(object sender, RoutedEventArgs e)
        {
            var device = GetActiveDevice?.Invoke();
            if (device == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceSelected, Resource.NoActiveDeviceSelectedCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            int numProfiles = device.GetNumOfProfiles();

            if (numProfiles <= 5)
            {
                MessageBox.Show(Resource.CannotDeleteProfileMinCount, Resource.CannotDeleteProfileMinCountCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Ids are 1-based and contiguous, so the last profile's id equals the count.
            int lastProfileId = numProfiles;
            var result = MessageBox.Show(
                string.Format(Resource.DeleteProfileConfirm, lastProfileId),
                Resource.DeleteProfileConfirmCaption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result == MessageBoxResult.Yes)
            {
                if (device.DeleteProfile(lastProfileId))
                {
                    // Deleting the selected profile falls back to profile 1, and a selection above
                    // the deleted id shifts down by one.
                    if (LocalData != null)
                    {
                        if (LocalData.profile_id == lastProfileId)
                        {
                            LocalData.profile_id = 1;
                        }
                        else if (LocalData.profile_id > lastProfileId)
                        {
                            LocalData.profile_id--;
                        }
                    }
                    RefreshProfileButtons();
                    if (LocalData != null)
                    {
                        UpdateProfileButtonVisuals(LocalData.profile_id);
                        ProfileChanged?.Invoke(this, LocalData.profile_id);
                    }
                }
                else
                {
                    MessageBox.Show("Failed to delete profile.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        private void ProfileButton_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Only the start point is recorded here; the drag waits for PreviewMouseMove, so plain
            // clicks still reach Click.
            _profileDragActive = true;
            _profileDragStart = e.GetPosition(null);
        }

        private void ProfileButton_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Also ignores moves with the button released, so hovering after a press that ended
            // elsewhere does not start a drag.
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed || !_profileDragActive)
                return;

            var pos = e.GetPosition(null);

            if (Math.Abs(pos.X - _profileDragStart.X) < ProfileDragThreshold &&
                Math.Abs(pos.Y - _profileDragStart.Y) < ProfileDragThreshold)
                return;

            if (sender is Button btn && btn.Tag != null)
            {
                _profileDragActive = false;
                // DoDragDrop blocks until the drop completes. The payload is the tag string, which
                // DragOver and Drop look for as typeof(string).
                System.Windows.DragDrop.DoDragDrop(btn, btn.Tag, System.Windows.DragDropEffects.Move);
            }
        }

        private void ProfileButton_DragOver(object sender, DragEventArgs e)
        {
            // Only string payloads get the Move effect, so unrelated data dragged over a button is
            // not shown as droppable.
            if (e.Data.GetDataPresent(typeof(string)))
            {
                e.Effects = System.Windows.DragDropEffects.Move;
                e.Handled = true;
            }
        }

        private void ProfileButton_Drop(object sender, DragEventArgs e)
        {
            _profileDragActive = false;

            if (!(sender is Button target) || target.Tag == null)
                return;

            if (!e.Data.GetDataPresent(typeof(string)))
                return;

            // A payload that is not an integer, or a drop on the same button, ends without any
            // effect.
            if (!int.TryParse(e.Data.GetData(typeof(string))?.ToString(), out int sourceId))
                return;

            if (!int.TryParse(target.Tag.ToString(), out int targetId))
                return;

            if (sourceId == targetId)
                return;

            var device = GetActiveDevice?.Invoke();
            // Both ids must lie within 1 and the current count. For example, with 6 profiles,
            // dragging 2 onto 6 passes and raises ProfileSwapped(2, 6).
            if (device == null || sourceId < 1 || targetId < 1
                || sourceId > device.GetNumOfProfiles() || targetId > device.GetNumOfProfiles())
                return;

            ProfileSwapped?.Invoke(this, new ProfileSwapEventArgs(sourceId, targetId));
            e.Handled = true;
        }

        public void OnProfileButtonClick(object sender, RoutedEventArgs e)
        {
            if (LocalData == null)
                return;

            var button = sender as Button;
            if (button?.Tag == null) return;

            if (int.TryParse(button.Tag.ToString(), out int profileId))
            {
                var device = GetActiveDevice?.Invoke();
                // Placeholder buttons shown without a device, and ids past the count, are ignored.
                if (device != null && profileId >= 1 && profileId <= device.GetNumOfProfiles())
                {
                    // LocalData and the device are updated before the event is raised, so
                    // ProfileChanged handlers read the new id.
                    LocalData.profile_id = profileId;
                    device.SetActiveProfileId(LocalData.profile_id);
                    UpdateProfileButtonVisuals(profileId);
                    ProfileChanged?.Invoke(this, LocalData.profile_id);
                }
            }
        }

        public void OnProfileButtonRightClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This is now handled by the ContextMenu
        }

        public void OnProfileDelete(object sender, RoutedEventArgs e)
        {
            var menuItem = sender as MenuItem;
            if (menuItem?.Tag == null) return;

            if (!int.TryParse(menuItem.Tag.ToString(), out int profileId))
                return;

            var device = GetActiveDevice?.Invoke();
            if (device == null)
            {
                MessageBox.Show(Resource.NoActiveDeviceSelected, Resource.NoActiveDeviceSelectedCaption, MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The five-profile floor applies to deleting any profile, not only the last.
            if (device.GetNumOfProfiles() <= 5)
            {
                MessageBox.Show(Resource.CannotDeleteProfileMinCount, Resource.CannotDeleteProfileMinCountCaption, MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var result = MessageBox.Show(
                string.Format(Resource.DeleteProfileConfirm, profileId),
                Resource.DeleteProfileConfirmCaption,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                if (device.DeleteProfile(profileId))
                {
                    if (LocalData != null)
                    {
                        // Example: with profile 6 selected, deleting 3 moves the selection to 5,
                        // deleting 6 resets it to 1, and deleting 7 leaves it at 6.
                        if (LocalData.profile_id == profileId)
                        {
                            LocalData.profile_id = 1;
                        }
                        else if (LocalData.profile_id > profileId)
                        {
                            LocalData.profile_id--;
                        }
                    }
                    RefreshProfileButtons();
                    if (LocalData != null)
                    {
                        UpdateProfileButtonVisuals(LocalData.profile_id);
                        ProfileChanged?.Invoke(this, LocalData.profile_id);
                    }
                }
                else
                {
                    MessageBox.Show("Failed to delete profile.", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }

        public void UpdateProfileButtonVisuals(int selectedProfileId)
        {
            // Both styles are looked up on every call; a missing key gives null and the button
            // falls back to its default look.
            var selectedStyle = FindStyle("ProfileButtonSelectedStyle");
            var defaultStyle = FindStyle("ProfileButtonStyle");

            foreach (var kvp in profileButtons)
            {
                // An id with no button, such as 0, leaves every button in the default style.
                kvp.Value.Style = kvp.Key == selectedProfileId ? selectedStyle : defaultStyle;
            }
        }

        public void RefreshProfiles()
        {
            // Re-subscribes in case the host switched the active device, so the handler sits on
            // the same device that RefreshProfileButtons then reads.
            UnsubscribeFromDevicePropertyChanges();
            SubscribeToDevicePropertyChanges();
            RefreshProfileButtons();
            if (LocalData != null)
            {
                UpdateProfileButtonVisuals(LocalData.profile_id);
            }
        }
    }
}
