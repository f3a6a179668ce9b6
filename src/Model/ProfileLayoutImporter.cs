/*
 * Copies a preset layout into one profile of a device. For keys 1 to 18 it copies the preset's
 * profile 1 text and PNG files into the executable's configs and app_icons folders for that
 * device, renaming them for the destination profile.
 */
using System.IO;
using System.Linq;
using System.Windows;
using ObdaRia.Communication;

namespace ObdaRia.Model
{
	using System.IO;
	using ObdaRia.Communication;

	/// <summary>
	/// Copies factory layout files from a source directory into the app profile folders for a device.
	/// </summary>
	public static class ProfileLayoutImporter
	{
		public static void CopyToDevice(string sourceDirectory, string dstDevId, int dstProfileId, string iconDeviceId = null)
		{
			string root = Utilities.GetExecutableDir();
			string configDir = System.IO.Path.Combine(root, MyCfgHelper.CFG_DIR, dstDevId);
			string iconDir = System.IO.Path.Combine(root, MyCfgHelper.ICON_DIR, dstDevId);
			System.IO.Directory.CreateDirectory(configDir);
			System.IO.Directory.CreateDirectory(iconDir);

			// A non-empty iconDeviceId takes the icons from that device's app_icons folder instead
			// of the preset folder.
			string iconSourceDir = !string.IsNullOrEmpty(iconDeviceId)
				? System.IO.Path.Combine(root, MyCfgHelper.ICON_DIR, iconDeviceId)
				: sourceDirectory;

			for (int k = 1; k <= Comunication.Device.MAX_KEY_CONTROLS; k++)
			{
				string srcCfg = System.IO.Path.Combine(sourceDirectory, $"profile_1_key_{k}.txt");
				string dstCfg = System.IO.Path.Combine(configDir, $"profile_{dstProfileId}_key_{k}.txt");
				// Missing sources are skipped and existing targets are overwritten; for example,
				// key 3 into profile 2 copies profile_1_key_3.txt to profile_2_key_3.txt.
				if (System.IO.File.Exists(srcCfg))
				{
					System.IO.File.Copy(srcCfg, dstCfg, overwrite: true);
				}

				string srcIcon = System.IO.Path.Combine(iconSourceDir, $"profile_1_key_{k}.png");
				string dstIcon = System.IO.Path.Combine(iconDir, $"profile_{dstProfileId}_key_{k}.png");
				if (System.IO.File.Exists(srcIcon))
				{
					System.IO.File.Copy(srcIcon, dstIcon, overwrite: true);
				}
			}
		}
	}
}
