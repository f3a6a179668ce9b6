/*
 * The main window. It owns the DevicesManager that finds keypads, the collection of connected
 * devices that the list shows and ActiveWindowHelper watches, the ActiveWindowHelper itself and
 * the LocalData of the current selection. The user makes one listed keypad the active device;
 * GetActiveDevice returns it. Other classes call back through Application.Current.MainWindow:
 * DevicesManager on insert and removal, Device after authentication, and the dynamic profile
 * setup.
 */
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.ModelView;
using ObdaRia.utilities;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;

namespace ObdaRia
{
    public partial class MainWindow : Window
    {
        private readonly DevicesManager devicesManager = new DevicesManager();

        /// <summary>
        /// The same Device instances as devicesManager._devices, changed on the UI thread only.
        /// </summary>
        private readonly ObservableCollection<Device> Devices = new ObservableCollection<Device>();

        private readonly ActiveWindowHelper activeWindowHelper = new ActiveWindowHelper();

        private readonly LocalData localData = new LocalData();

        private Device activeDevice;

        public MainWindow()
        {
            InitializeComponent();
            ui_devices.ItemsSource = Devices;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            devicesManager.StartToListenUsbEvent();
            activeWindowHelper.StartMonitor(Devices);
            GettingStartedWizardWindow.ShowIfNeeded(this);
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            devicesManager.StopListening();
            foreach (Device dev in devicesManager._devices.ToList())
            {
                dev.Stop();
            }
        }

        public Device GetActiveDevice()
        {
            return activeDevice;
        }

        public void onDeviceInserted(Device dev)
        {
            Devices.Add(dev);
        }

        public void onDeviceRemoved(string com)
        {
            Device dev = Devices.FirstOrDefault(d => d.Com == com);
            if (dev == null)
            {
                return;
            }
            Devices.Remove(dev);
            if (dev == activeDevice)
            {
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
            ui_devices.Items.Refresh();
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
            activeWindowHelper.ReloadConfig();
        }

        private void SetAsActiveDevice_Click(object sender, RoutedEventArgs e)
        {
            if (ui_devices.SelectedItem is Device dev)
            {
                SetActiveDevice(dev);
            }
        }

        private void SetActiveDevice(Device dev)
        {
            activeDevice = dev;
            ui_active_device.Text = dev == null ? "" : dev.Name + " (" + dev.Com + ")";
        }
    }
}
