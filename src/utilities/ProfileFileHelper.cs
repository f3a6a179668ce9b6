/*
 * Swaps the per-key files of two profiles, or of two keys in one profile, under the per-user data
 * root: configs\<id>\, scripts\<id>\ and app_icons\<id>\ profile_P_key_K files. Where only one
 * side has a file it moves to the other side. A failure puts back every file already moved and
 * returns false, so Device changes its profiles in memory only after a complete swap.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace ObdaRia.utilities
{
    public static class ProfileFileHelper
    {
        public static bool SwapProfileFilesOnDisk(string deviceId, int profileA, int profileB, int keyCount)
        {
            var pairs = new List<(string a, string b)>();
            for (int key = 1; key <= keyCount; key++)
            {
                pairs.AddRange(KeyFilePairs(deviceId, profileA, key, profileB, key));
            }
            return SwapAll(pairs);
        }

        public static bool SwapKeyFilesOnDisk(string deviceId, int profileId, int keyA, int keyB)
        {
            return SwapAll(KeyFilePairs(deviceId, profileId, keyA, profileId, keyB));
        }

        private static IEnumerable<(string a, string b)> KeyFilePairs(string deviceId, int profileA, int keyA, int profileB, int keyB)
        {
            string root = Communication.Utilities.GetExecutableDir();
            foreach (var (folder, ext) in new[] { ("configs", ".txt"), ("scripts", ".txt"), ("app_icons", ".png") })
            {
                string dir = Path.Combine(root, folder, deviceId);
                yield return (Path.Combine(dir, $"profile_{profileA}_key_{keyA}{ext}"), Path.Combine(dir, $"profile_{profileB}_key_{keyB}{ext}"));
            }
        }

        private static bool SwapAll(IEnumerable<(string a, string b)> pairs)
        {
            var done = new List<(string a, string b)>();
            try
            {
                foreach (var pair in pairs)
                {
                    SwapFiles(pair.a, pair.b);
                    done.Add(pair);
                }
                return true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ProfileFileHelper: swap failed, restoring: " + ex);
                // Swapping a pair again restores it, so the finished pairs are undone in reverse.
                for (int i = done.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        SwapFiles(done[i].a, done[i].b);
                    }
                    catch (Exception ex2)
                    {
                        Trace.WriteLine("ProfileFileHelper: restore failed: " + ex2);
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Exchanges two files through a temporary name; a failed step undoes the steps before it
        /// and rethrows.
        /// </summary>
        private static void SwapFiles(string a, string b)
        {
            bool hasA = File.Exists(a);
            bool hasB = File.Exists(b);
            if (hasA && hasB)
            {
                string tmp = a + ".swap";
                File.Move(a, tmp);
                try
                {
                    File.Move(b, a);
                }
                catch
                {
                    File.Move(tmp, a);
                    throw;
                }
                try
                {
                    File.Move(tmp, b);
                }
                catch
                {
                    File.Move(a, b);
                    File.Move(tmp, a);
                    throw;
                }
            }
            else if (hasA)
            {
                File.Move(a, b);
            }
            else if (hasB)
            {
                File.Move(b, a);
            }
        }
    }
}
