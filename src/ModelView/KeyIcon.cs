/*
 * Manages one key's PNG icon for a given profile, key and device ID. It keeps one copy under an
 * app_icons folder beside the executable, with one subfolder per device ID, and another copy under
 * app_icons on the device volume. Every path method rebuilds its path from the three fields and
 * creates the local folders on demand, so callers need no setup call. CopyToApp fills the local
 * copy from a chosen file, CopyToDevice pushes it to the device, GetBitMapImage reads it back for
 * display, and Delete removes both copies. File errors are logged or traced and never thrown to
 * the caller.
 */
using System;
using System.IO;
using System.Linq;

namespace ObdaRia.ModelView
{
    // for handling app icon
    // when app edits a key, 
    // 1) create a app icon for that key, write to app directory such as app_icons/<dev_id>/profile_1_key_2.png (dev_id is used because different devices may have the same name)
    // 2) copy the app icon to device,such as \app_icons\profile_1_key_2.png
    // app has to verify if any icon exist, if not, it needs to create a default icon for each key in each profile, and 
    // copy them to device
    public class KeyIcon
    {
        /// <summary>
        /// Set only by the constructor; together they fix one local file and one device file, so
        /// two instances built with the same values address the same icon.
        /// </summary>
        private int ProfileId;
        private int KeyId;
        private string DevId;

        public KeyIcon(int profileId, int keyId, string dev_id)
        {
            this.ProfileId = profileId;
            this.KeyId = keyId;
            this.DevId = dev_id;
        }

        /// <summary>
        /// Example: profile 1, key 2 gives profile_1_key_2.png; the device ID is left out of the
        /// name and only picks the local folder.
        /// </summary>
        public string GetFileName()
        {
            return "profile_"+ ProfileId.ToString() + "_key_" + KeyId.ToString()+".png";
        }

        /// <summary>
        /// Creates app_icons and then app_icons\&lt;DevId&gt; beside the executable when they are
        /// missing, so every method that builds a local path also makes sure those folders exist.
        /// </summary>
        public string GetFileDirectory()
        {
            string dir = ObdaRia.Communication.Utilities.GetExecutableDir();
            dir = dir + "\\app_icons";

            // first level dir does not exist
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
                System.Diagnostics.Trace.WriteLine("create " + dir);
            }

            // second level dir
            dir = dir + "\\" + DevId;
            if (!System.IO.Directory.Exists(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
                System.Diagnostics.Trace.WriteLine("create " + dir);
            }

            return dir;
        }

        public string GetFilePath()
        {
            return GetFileDirectory() + "\\" + GetFileName();
        }

        // whether icon file exists
        public bool FileExists()
        {
            return File.Exists(GetFilePath());
        }

        /// <summary>
        /// Returns null both when the local file is missing and when loading throws, so a caller
        /// cannot tell the two cases apart.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage GetBitMapImage()
        {
            System.Windows.Media.Imaging.BitmapImage ret;
            if (FileExists())
            {
                try
                {
                    string uri = GetFileDirectory() + "\\" + GetFileName();

                    System.Windows.Media.Imaging.BitmapImage bit = new System.Windows.Media.Imaging.BitmapImage();

                    bit.BeginInit();
                    // Needed to force the BitmapImage to reload the image from disk, this line must be before the "UriSource" line
                    bit.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.None;
                    // This line makes sure all BitmapImage's that use the same file URI are different instances and not the same (from cache).
                    bit.UriCachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.BypassCache);
                    // Load the whole image at EndInit so the file is not kept locked.
                    bit.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    // Ignore any image already held in the image cache.
                    bit.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreImageCache;
                    // Finally we are ready to load the Uri into this instance
                    bit.UriSource = new Uri(uri);
                    bit.EndInit();

                    ret = bit;
                }
                catch
                {
                    ret = null;
                }
            }
            else
            {
                return null;
            }

            return ret;
        }

        
        /// <summary>
        /// Returns 0 when the local file is missing, so the space check in CopyToDevice then only
        /// needs free space above zero.
        /// </summary>
        public long GetFileSize()
        {
            string file = GetFilePath();
            if (!File.Exists(file))
            {
                System.Diagnostics.Trace.WriteLine("File [" + file + "] NOT exist! ");
                return 0L;
            }

            FileInfo info = new FileInfo(file);
            System.Diagnostics.Trace.WriteLine("File [" + file + "] length = " + info.Length.ToString());

            return info.Length;
        }

        /// <summary>
        /// The device path is built by appending app_icons\ straight to GetDevicePath's result, so
        /// that result must end with a separator; for example, E:\ gives
        /// E:\app_icons\profile_1_key_2.png. Both early returns only log. File.Copy does not create
        /// app_icons on the device, so that folder must already exist there.
        /// </summary>
        public void CopyToDevice(ObdaRia.Comunication.Device dev)
        {
            string volName = dev.GetDevicePath();

            if (volName == null)
            {
                ObdaRia.Communication.DevicePort.WriteLog("Did not copy to dev : volName = "+volName+" avail = " + dev.GetAvailableSpace().ToString());
                return;
            }

            // The check uses <=, so an icon exactly as large as the free space is also skipped.
            if (dev.GetAvailableSpace() <= GetFileSize())
            {
                ObdaRia.Communication.DevicePort.WriteLog("Did not copy to dev : volName = "+volName+" avail = " + dev.GetAvailableSpace().ToString());
                return;
            }

            string devicePath = volName + "app_icons\\" + GetFileName();
            System.Diagnostics.Trace.WriteLine("devicePath = " + devicePath);
            ObdaRia.Communication.DevicePort.WriteLog("devicePath = " + devicePath);

            try
            {
                // The old file is deleted first because File.Copy without the overwrite flag
                // throws when the target exists.
                if (File.Exists(devicePath))
                {
                    File.Delete(devicePath);
                }
                // copy to device
                File.Copy(GetFilePath(), devicePath);
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
                ObdaRia.Communication.DevicePort.WriteLog("CopyToDevice exception : " + e.ToString());
            }
        }


        public void DeleteFromDevice(ObdaRia.Comunication.Device dev)
        {
            // dev is read with ?., so a null device does not throw at this line. Without a device
            // path nothing is deleted; any file error below is only traced.
            string volName = dev?.GetDevicePath();
            if (string.IsNullOrEmpty(volName))
            {
                return;
            }
            string devicePath = volName + "app_icons\\" + GetFileName();
            System.Diagnostics.Trace.WriteLine("devicePath = " + devicePath);

            try
            {
                if (File.Exists(devicePath))
                {
                    File.Delete(devicePath);
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        // 复制自 FullPathOfIconFile 到 app 目录
        public void CopyToApp(string FullPathOfIconFile)
        {
            string tdir = GetFileDirectory();

            try
            {
                // The old local icon is removed before copying. If the copy then fails, for
                // example because the source is missing, the key is left with no local icon and
                // the error is only logged.
                if (File.Exists(GetFilePath()))
                {
                    File.Delete(GetFilePath());
                }
                // copy to app directory
                File.Copy(FullPathOfIconFile, GetFilePath());
            }
            catch (Exception e)
            {
                ObdaRia.Communication.DevicePort.WriteLog(e.ToString());
            }
        }

        /// <summary>
        /// Removes only the icon file; the per-device folder is kept.
        /// </summary>
        public void DeleteFromApp()
        {
            string dir = GetFileDirectory();

            try
            {
                if (File.Exists(GetFilePath()))
                {
                    File.Delete(GetFilePath());
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Trace.WriteLine(e);
            }
        }

        // 先删除app目录文件，再删除device上的
        public void Delete(ObdaRia.Comunication.Device dev)
        {
            // Both calls swallow their exceptions, so the device copy is still removed even when
            // the local delete fails.
            DeleteFromApp();
            DeleteFromDevice(dev);
        }

    }
}
