/*
 * Decides whether a device's stored key files differ from the local copy for that device. Each set
 * of profile_*_key_*.txt files is hashed into a fingerprint, and the pair is classified. Analyze
 * yields a status, and ShouldPrompt weighs it against the last recorded sync state to decide
 * whether to ask the user. ApplySyncFromDevice copies from the device, then deletes local files
 * the device no longer has. UpdateSyncStateAfterDeviceSync records the resulting fingerprints.
 */
using ObdaRia.Comunication;
using ObdaRia.Communication;
using ObdaRia.ModelView;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ObdaRia.utilities
{
    /// <summary>
    /// One-level compare: device <c>{E:\}\configs\*.txt</c> vs <c>{exe}\configs\{device_id}\*.txt</c>.
    /// </summary>
    public sealed class ConfigSyncAnalysis
    {
        public ConfigSyncStatus Status { get; init; }
        public string DeviceFingerprint { get; init; } = "";
        public string PcFingerprint { get; init; } = "";
    }

    internal static class DeviceConfigSyncHelper
    {
        /// <summary>
        /// Only files matching this pattern count toward fingerprints and pruning; other files in
        /// either folder are ignored.
        /// </summary>
        private const string ProfileKeyPattern = "profile_*_key_*.txt";

        public static string ComputeConfigFingerprint(string directory)
        {
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return "";
            // Sorting names ordinally makes the hash independent of the order in which the file
            // system lists files.
            var paths = Directory.GetFiles(directory, ProfileKeyPattern)
                .OrderBy(Path.GetFileName, StringComparer.Ordinal)
                .ToList();
            // A missing or empty folder gives an empty fingerprint, which Analyze reads as having
            // no configuration.
            if (paths.Count == 0)
                return "";
            using var sha = SHA256.Create();
            foreach (var path in paths)
            {
                // Hashing the name before the contents means renaming a file changes the
                // fingerprint even when the bytes are identical.
                byte[] nameBytes = Encoding.UTF8.GetBytes(Path.GetFileName(path));
                sha.TransformBlock(nameBytes, 0, nameBytes.Length, null, 0);
                byte[] data = File.ReadAllBytes(path);
                sha.TransformBlock(data, 0, data.Length, null, 0);
            }
            sha.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
            // The result is the SHA-256 digest written as 64 uppercase hex characters.
            return Convert.ToHexString(sha.Hash!);
        }

        public static string GetPcConfigDirectory(string deviceId)
        {
            if (string.IsNullOrEmpty(deviceId))
                return "";
            return Path.Combine(Utilities.GetExecutableDir(), "configs", deviceId);
        }

        public static string GetDeviceConfigDirectory(Device dev)
        {
            var root = dev.GetDevicePath();
            if (string.IsNullOrEmpty(root))
                return "";
            return Path.Combine(root, "configs");
        }

        public static ConfigSyncAnalysis Analyze(Device dev)
        {
            var pcDir = GetPcConfigDirectory(dev.Id);
            var pcFp = ComputeConfigFingerprint(pcDir);

            var root = dev.GetDevicePath();
            // Without a device volume or an id, the device side cannot be read, but the local
            // fingerprint is still returned.
            if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(dev.Id))
            {
                return new ConfigSyncAnalysis
                {
                    Status = ConfigSyncStatus.NoDeviceVolume,
                    DeviceFingerprint = "",
                    PcFingerprint = pcFp,
                };
            }

            var devCfg = GetDeviceConfigDirectory(dev);
            var devFp = ComputeConfigFingerprint(devCfg);

            ConfigSyncStatus st;
            // The checks run in order. An empty device wins over a missing local copy, so both
            // empty gives DeviceEmpty, and only two non-empty fingerprints are compared.
            if (string.IsNullOrEmpty(devFp))
                st = ConfigSyncStatus.DeviceEmpty;
            else if (string.IsNullOrEmpty(pcFp))
                st = ConfigSyncStatus.PcMissing;
            else if (devFp.Equals(pcFp, StringComparison.Ordinal))
                st = ConfigSyncStatus.InSync;
            else
                st = ConfigSyncStatus.Conflict;

            return new ConfigSyncAnalysis
            {
                Status = st,
                DeviceFingerprint = devFp,
                PcFingerprint = pcFp,
            };
        }

        public static bool ShouldPrompt(ConfigSyncAnalysis analysis, DeviceSyncStateEntry? cached)
        {
            if (analysis.Status == ConfigSyncStatus.InSync
                || analysis.Status == ConfigSyncStatus.DeviceEmpty
                || analysis.Status == ConfigSyncStatus.NoDeviceVolume)
                return false;

            // Once the user chose the local copy, no prompt appears while the device fingerprint
            // stays unchanged, even if local files have changed since.
            if (cached != null && cached.Resolution == ConfigSyncResolution.KeptPc
                && !string.IsNullOrEmpty(cached.DeviceFingerprint)
                && cached.DeviceFingerprint == analysis.DeviceFingerprint)
                return false;

            // The same pair of fingerprints as last recorded means the user already answered for
            // this exact state.
            if (cached != null && cached.DeviceFingerprint == analysis.DeviceFingerprint
                && cached.PcFingerprint == analysis.PcFingerprint)
                return false;

            return analysis.Status == ConfigSyncStatus.PcMissing
                || analysis.Status == ConfigSyncStatus.Conflict;
        }

        public static bool ApplySyncFromDevice(Device dev, Action<Device.Syn2ComputerFileProgress>? reportProgress)
        {
            bool ok = dev.Syn2Computer(reportProgress);
            // Pruning runs only after a successful copy, so a failed copy leaves the local folder
            // as it was.
            if (ok)
                PruneOrphanPcConfigFiles(dev);
            return ok;
        }

        /// <summary>
        /// Removes PC profile_*_key_*.txt files that match the device pattern but are no longer present
        /// on the volume (e.g. renamed defaults).
        /// </summary>
        public static void PruneOrphanPcConfigFiles(Device dev)
        {
            if (string.IsNullOrEmpty(dev.Id))
                return;
            var devDir = GetDeviceConfigDirectory(dev);
            var pcDir = GetPcConfigDirectory(dev.Id);
            if (!Directory.Exists(pcDir))
                return;
            // Names compare case-insensitively, so a device file that differs only in case keeps
            // its local counterpart.
            var keepNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If the device folder is missing, keepNames stays empty and every matching local file
            // is deleted.
            if (Directory.Exists(devDir))
            {
                foreach (var p in Directory.GetFiles(devDir, ProfileKeyPattern))
                    keepNames.Add(Path.GetFileName(p));
            }

            foreach (var pcPath in Directory.GetFiles(pcDir, ProfileKeyPattern))
            {
                if (keepNames.Contains(Path.GetFileName(pcPath)))
                    continue;
                try
                {
                    File.Delete(pcPath);
                }
                catch (Exception ex)
                {
                    // A file that cannot be deleted is logged, and the remaining files are still
                    // processed.
                    Trace.WriteLine("PruneOrphanPcConfigFiles failed: " + pcPath + " " + ex.Message);
                }
            }
        }

        public static void UpdateSyncStateAfterDeviceSync(Settings settings, Device dev)
        {
            if (string.IsNullOrEmpty(dev.Id))
                return;
            // Fingerprints are taken after the copy, so the stored pair matches the current state
            // and ShouldPrompt stays quiet until either side changes.
            var a = Analyze(dev);
            settings.SetSyncState(dev.Id, a.DeviceFingerprint, a.PcFingerprint, ConfigSyncResolution.UsedDevice);
        }
    }
}
