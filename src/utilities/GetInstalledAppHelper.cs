/*
 * Lists the programs installed on this PC by their display names, read from the uninstall entries
 * of the registry (per machine, 64 and 32 bit, and per user). DynamicProfileSetup offers the names
 * as window-caption keywords.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace ObdaRia.utilities
{
    public class GetInstalledAppHelper
    {
        public class DynamicFollowingApp
        {
            public string Name { get; set; }
        }

        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

        public List<DynamicFollowingApp> DynamicFollowingApps { get; } = new List<DynamicFollowingApp>();

        /// <summary>
        /// Refills DynamicFollowingApps with each name once, sorted; an unreadable registry view
        /// is skipped.
        /// </summary>
        public void Get()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            var views = new[]
            {
                (RegistryHive.LocalMachine, RegistryView.Registry64),
                (RegistryHive.LocalMachine, RegistryView.Registry32),
                (RegistryHive.CurrentUser, RegistryView.Default),
            };
            foreach (var (hive, view) in views)
            {
                try
                {
                    using RegistryKey root = RegistryKey.OpenBaseKey(hive, view);
                    using RegistryKey uninstall = root.OpenSubKey(UninstallKey);
                    foreach (string sub in uninstall?.GetSubKeyNames() ?? Array.Empty<string>())
                    {
                        using RegistryKey app = uninstall.OpenSubKey(sub);
                        if (app?.GetValue("DisplayName") is string name && name.Trim().Length > 0)
                        {
                            names.Add(name.Trim());
                        }
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("GetInstalledAppHelper: " + hive + " " + view + ": " + ex.Message);
                }
            }
            DynamicFollowingApps.Clear();
            DynamicFollowingApps.AddRange(names.Select(n => new DynamicFollowingApp { Name = n }));
        }
    }
}
