/*
 * Tracks which keypads are attached by watching WMI device-change events and re-scanning the
 * serial ports on every insert or removal. Each event runs a full scan through GetUsbPorts, which
 * returns the COM name and PID token of each PnP entity whose DeviceID contains VID_303A.
 * CreateDeviceIfNeeded and RemoveDeviceIfNeeded then compare that scan against _devices, matching
 * on COM name. New or vanished devices are reported to the main window through the WPF dispatcher,
 * while _devices itself is changed on the thread that ran the scan. StartToListenUsbEvent must be
 * called first, and it also does an initial scan so keypads already plugged in are found.
 */
using ObdaRia.Communication;
using ObdaRia.ModelView;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Management;
using System.Xml.Linq;
using static System.Windows.Application;


namespace ObdaRia.Comunication
{
    public class DevicesManager
    {

        /// <summary>
        /// The values match the EventType codes of Win32_DeviceChangeEvent that the WQL query
        /// filters on, so the cast in watcher_EventArrived maps them directly; any other code
        /// matches neither branch and is ignored.
        /// </summary>
        public enum EventType
        {
            Inserted = 2,
            Removed = 3,
        }
        private ManagementEventWatcher _watcher;

        /// <summary>
        /// Known devices, one per COM name; InDevicesList keeps a second scan from adding the same
        /// port twice.
        /// </summary>
        public List<Device> _devices = new List<Device>();

        public PcInfo _pcinfo;

        public void StartToListenUsbEvent()
        {
            _watcher = new ManagementEventWatcher();

            // Only arrival (2) and removal (3) events are delivered, and ManagementEventWatcher
            // raises EventArrived on its own worker thread, not the UI thread.
            var query = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent WHERE EventType = 2 or EventType = 3");
            _watcher.EventArrived += watcher_EventArrived;
            _watcher.Query = query;
            _watcher.Start();

            // Initial scan for keypads that were attached before listening began; these devices
            // get an empty driver name. The lock keeps it from running beside a scan on the
            // watcher's thread.
            lock (_devices)
            {
                CreateDeviceIfNeeded("");
            }
        }

        public void StopListening()
        {
            _watcher?.Stop();
        }

        /// <summary>
        /// Runs on the watcher's thread, so the scan and every change to _devices happen off the UI
        /// thread.
        /// </summary>
        private void watcher_EventArrived(object sender, EventArrivedEventArgs e)
        {
            // Win32_DeviceChangeEvent carries no drive name, so, as in the initial scan, the device
            // gets an empty one; FindDeviceVolume fills it in after authentication.
            string driverName = string.Empty;
            EventType type = (EventType)Convert.ToInt16(e.NewEvent.Properties["EventType"].Value);
            if (EventType.Inserted == type)
            {
                Trace.WriteLine("Insert " + driverName);
                onUsbInserted(driverName);
            }
            else if (EventType.Removed == type)
            {
                Trace.WriteLine("Remove " + driverName);
                onUsbRemoved(driverName);
            }
        }

        private void onUsbInserted(string driveName)
        {
            lock (_devices)
            {
                CreateDeviceIfNeeded(driveName);
            }
        }
        private void onUsbRemoved(string driveName)
        {
            lock (_devices)
            {
                RemoveDeviceIfNeeded(driveName);
            }
        }

        /// <summary>
        /// Reached only through the dispatcher because Application.Current.MainWindow must be used
        /// on the UI thread; the cast throws if the main window is not a MainWindow.
        /// </summary>
        public void onInserted(Device dev)
        {
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            mainWindow.onDeviceInserted(dev);
        }
        public void onRemoved(string comName)
        {
            MainWindow mainWindow = (MainWindow)System.Windows.Application.Current.MainWindow;
            mainWindow.onDeviceRemoved(comName);
        }

        /// <summary>
        /// Keeps only entities whose caption contains "(COM" and whose DeviceID contains VID_303A,
        /// and returns each one's COM name and PID token. It returns null, not an empty list, when
        /// nothing matches, so callers must check for null.
        /// </summary>
        public List<DevicePort.UsbPortInfo> GetUsbPorts()
        {
            bool found = false;
            List<DevicePort.UsbPortInfo> device_list = new();

            using (var searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PnPEntity WHERE Caption like '%(COM%'"))
            {

                using ManagementObjectCollection objCollection = searcher.Get();

                int k = 0;

                foreach (var obj in objCollection)
                {
                    DevicePort.WriteLog(obj.ToString());

                    string deviceId =  obj.GetPropertyValue("DeviceID").ToString();
                    if (deviceId != null && deviceId.Contains("VID_303A"))
                    {
                        Trace.WriteLine("device id = " + deviceId);

                        string usbPid = string.Empty;
                        // Takes the token including its "PID_" prefix and ends it at the next '&',
                        // the next '\\' or the end of the string. For example,
                        // "USB\\VID_303A&PID_1234&MI_00\\6&1" gives "PID_1234".
                        int pidIndex = deviceId.IndexOf("PID_", StringComparison.OrdinalIgnoreCase);
                        if (pidIndex >= 0)
                        {
                            // The search starts 4 characters past "PID_", so the separators that
                            // come before the token are not found.
                            int endIndex = deviceId.IndexOf('&', pidIndex + 4);
                            int backslashIndex = deviceId.IndexOf('\\', pidIndex + 4);
                            int valueEndIndex = deviceId.Length;

                            if (endIndex >= 0)
                            {
                                valueEndIndex = Math.Min(valueEndIndex, endIndex);
                            }

                            if (backslashIndex >= 0)
                            {
                                valueEndIndex = Math.Min(valueEndIndex, backslashIndex);
                            }

                            usbPid = deviceId.Substring(pidIndex, valueEndIndex - pidIndex);
                        }

                        string caption = obj.GetPropertyValue("Caption").ToString();

                        Trace.WriteLine("Found device : " + caption + " [" + deviceId + "]");

                        if (caption != null)
                        {
                            // Keeps the text after the first '(' and drops the last character. For
                            // example, "USB Serial Device (COM7)" becomes "COM7", so the caption
                            // is expected to end with ')'.
                            int index = caption.IndexOf('(');
                            string captionTail = caption.Substring(index + 1);
                            string comName = captionTail.Remove(captionTail.Length - 1);
                            device_list.Add(new DevicePort.UsbPortInfo(comName, usbPid));

                            Trace.WriteLine(k.ToString() + " : " + comName + " [" + usbPid + "]");

                            found = true;
                            k++;
                        }
                    }
                    obj.Dispose();
                }
            }

            if (!found)
                return null;

            return device_list;
        }

        private bool InDevicesList(string comName)
        {
            for (int index = 0; index < _devices.Count; index++)
            {
                if (_devices[index].Com.Equals(comName))
                {
                    Trace.WriteLine("Found " + comName + " in Devices List");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Linear search by COM name within the latest scan; RemoveDeviceIfNeeded uses it to find
        /// devices whose port has gone.
        /// </summary>
        private bool InnexmacroPortsList(string comName, List<DevicePort.UsbPortInfo> list)
        {
            for (int index = 0; index < list.Count; index++)
            {
                if (list[index].Com.Equals(comName))
                {
                    Trace.WriteLine("Found " + comName + " in nexmacro List");
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Refreshes UsbPidToken on devices already known, matching by COM name, so a port that
        /// reappears with a different PID carries the new token. Devices missing from the scan keep
        /// their old token.
        /// </summary>
        private void SyncUsbPidForKnownDevices(List<DevicePort.UsbPortInfo> ports)
        {
            if (ports == null)
                return;

            foreach (Device device in _devices)
            {
                for (int index = 0; index < ports.Count; index++)
                {
                    if (ports[index].Com.Equals(device.Com))
                    {
                        device.UsbPidToken = ports[index].PID;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Adds a Device for each scanned port not yet in _devices, starting it at profile 1 and
        /// key 0, and queues onInserted. Known ports are skipped, so repeated insert events for the
        /// same port create no duplicates.
        /// </summary>
        public void CreateDeviceIfNeeded(string driverName)
        {
            List<DevicePort.UsbPortInfo> ports = GetUsbPorts();

            SyncUsbPidForKnownDevices(ports);

            if (ports != null)
            {
                DevicePort.WriteLog("num of nexmacroPorts : " + ports.Count.ToString());

                for (int index = 0; index < ports.Count; index++)
                {
                    if (!InDevicesList(ports[index].Com))
                    {
                        Device new_dev = new(ports[index].Com, driverName, ports[index].PID);

                        new_dev.ActiveProfileId = 1;
                        new_dev.ActiveKeyId = 0;

                        DevicePort.WriteLog("create device : " + ports[index].Com + " [" + driverName + "] - " + new_dev.GetHashCode().ToString());

                        _devices.Add(new_dev);

                        // BeginInvoke returns at once. The main window is told later, at
                        // Background priority on the UI thread, and by then the device is already
                        // in _devices.
                        Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (System.Action)(() =>
                        {

                            onInserted(new_dev);

                        }));
                    }
                }
            }
        }

        /// <summary>
        /// Stops and drops every known device whose COM port is no longer in the scan, and queues
        /// onRemoved for each of them. A scan that finds no port counts as empty, so unplugging the
        /// last keypad removes it too.
        /// </summary>
        public void RemoveDeviceIfNeeded(string driverName)
        {
            List<DevicePort.UsbPortInfo> ports = GetUsbPorts() ?? new();

            SyncUsbPidForKnownDevices(ports);

            if (ports != null)
            {
                Trace.WriteLine("num of nexmacroPorts : " + ports.Count.ToString());

                // Nothing was removed when every known device's port is still in the scan.
                if (_devices.TrueForAll(device => InnexmacroPortsList(device.Com, ports))) return;

                for (int index = 0; index < _devices.Count; index++)
                {
                    Device dev = _devices[index];

                    if (!InnexmacroPortsList(dev.Com, ports))
                    {
                        Trace.WriteLine("remove device : " + dev.Com + " [" + driverName + "]");

                        // The queued callback runs later on the UI thread and receives the COM
                        // name captured here.
                        string rm_com = dev.Com;

                        Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, (System.Action)(() =>
                        {

                            onRemoved(rm_com);

                        }));

                        _devices.RemoveAt(index);
                        // After RemoveAt the next device moves into this slot, so index steps back
                        // to visit it; without this, that device would be skipped.
                        index--;

                        Trace.WriteLine("stop device : " + dev.Com + " [" + driverName + "]");

                        // Stop runs synchronously on this thread while the UI notification may
                        // still be waiting in the dispatcher queue.
                        dev.Stop();

                        Trace.WriteLine("stopped");                       

                    }
                }
            }
        }
    }
}
