/*
 * Polls the foreground window's title once a second on a background thread. When the title differs
 * from the last poll, it switches each device to the profile that the device's
 * DynamicProfileConfigs maps to that title. When no profile matches, it switches to the default
 * profile from settings. StartMonitor must be called first: it stores the device collection,
 * builds one DynamicProfileConfigs per device and starts the thread. SetEnabled and ReloadConfig
 * change the enabled flag and the per-device configs that the thread reads.
 */
using ObdaRia.Comunication;
using ObdaRia.Communication;
using ObdaRia.ModelView;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading;

namespace ObdaRia.utilities
{
    public class ActiveWindowHelper
    {
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetWindowText(IntPtr hWnd, System.Text.StringBuilder text, int count);

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        static extern int GetWindowTextLength(IntPtr hWnd);

        /// <summary>
        /// Keeps the text after the last dash without trimming, so "notes.txt - Editor" becomes "
        /// Editor". With no dash, or a dash only at index 0, the title is returned whole.
        /// </summary>
        private string SimplifyTitle(string title)
        {
            // 找最后一个短横线
            int lastDashIndex = title.LastIndexOf('-');
            if (lastDashIndex > 0)
            {
                // 从最后一个短横线后开始截取
                return title.Substring(lastDashIndex + 1);
            }
            return title;
        }
        public string GetCaptionOfActiveWindow()
        {
            string activeWindow = string.Empty;
            IntPtr handle = GetForegroundWindow();
            // The buffer gets one extra slot for the terminating null. If GetWindowText returns 0,
            // for example with no foreground window, the caption stays empty.
            int length = GetWindowTextLength(handle);
            System.Text.StringBuilder sb = new System.Text.StringBuilder(length + 1);
            if (GetWindowText(handle, sb, sb.Capacity) > 0)
            {
                activeWindow = sb.ToString();
            }
            activeWindow = SimplifyTitle(activeWindow);
            return activeWindow;
        }

        ObservableCollection<Device> Devices = null;

        private List<DynamicProfileConfigs> DPCs = new List<DynamicProfileConfigs>();
        /// <summary>
        /// Raised while DPCs is being rebuilt, so the monitor skips matching during the rebuild.
        /// </summary>
        private bool IsReloadingConfig = false;
        private bool IsEnabled = false; 
        public void ReloadConfig()
        {
            IsReloadingConfig = true;
            // The configs are built in a new list that replaces DPCs only when complete, so the
            // monitor thread never enumerates a list that is being changed.
            var dpcs = new List<DynamicProfileConfigs>();
            foreach (var dev in Devices)
            {
                var dpc = new DynamicProfileConfigs(dev.Id);
                dpcs.Add(dpc);
                Trace.WriteLine("为设备" + dev.Id + "加载动态布局配置");
            }
            DPCs = dpcs;
            IsReloadingConfig = false;
        }

        public void StartMonitor(ObservableCollection<Device> devices)
        {
            Devices = devices;
            ReloadConfig();
            var s = new Settings();
            s.Load();
            // The enabled state is read from settings once at start; after that only SetEnabled
            // changes it.
            IsEnabled=s.EnableDynamicProfileSwitching;
            _active_window_monitor_trd = new Thread(monitor_task);
            _active_window_monitor_trd.IsBackground = true;
            _active_window_monitor_trd.Name = "awmt";
            _active_window_monitor_trd.Start();
        }
        public string GetLastActiveWindowCaption()
        {
            return this.LastCaption;
        }
        Thread _active_window_monitor_trd = null;
        string LastCaption = null;
        private void monitor_task()
        {
            // Settings are loaded once when the thread starts, so the default profile used below
            // stays fixed for as long as monitoring runs.
            var settings = new Settings();
            settings.Load();
            while (true)
            {
                string activeWindow = GetCaptionOfActiveWindow();
                // Matching runs only on the first poll or when the title changes, so a profile the
                // user picks by hand is not overridden while the same window stays in front.
                if (LastCaption == null||(!activeWindow.Equals(LastCaption)))
                {
                    if (!IsReloadingConfig&&IsEnabled)
                    {
                        foreach (var dpc in DPCs)
                        {
                            int profileId = dpc.FindProfileByCaption(activeWindow);
                            string deviceId = dpc.GetDeviceId();
                            var dev = FindDeviceById(deviceId);
                            if (dev != null)
                            {
                                // A result above 0 is a match; 0 or less falls back to the default
                                // profile.
                                if (profileId > 0)
                                {
                                    Trace.WriteLine("["+deviceId+"]为了窗口["+activeWindow+"]需要切换布局到:" + profileId.ToString());
                                    dev.SetActiveProfileId(profileId);
                                }
                                else
                                {
                                    Trace.WriteLine("["+deviceId+ "]为了窗口["+activeWindow+"]没有找到布局");
                                    profileId=settings.DynamicProfileSwithingDefaultProfile;
                                    Trace.WriteLine("切换到缺省布局" + profileId.ToString());
                                    dev.SetActiveProfileId(profileId);
                                }

                            }
                        }
                    }

                }
                Thread.Sleep(1000);
                // Recorded after the sleep, so the next comparison is against this poll's title.
                LastCaption = activeWindow;
            }
        }

        private Device FindDeviceById(string id)
        {
            foreach (var dev in Devices)
            {
                // Devices are matched by exact id. A config whose device has left the collection
                // is skipped.
                if (dev.Id== id) return dev;
            }
            return null;
        }

        public void SetEnabled(bool enabled)
        {
            IsEnabled = enabled;
        }
    }
}
