/*
 * Opens a folder when a key fires. Its script builders emit the same WINDOWS r, delay, type-path,
 * ENTER sequence as the file action. Run on the PC resolves the path and requires an existing
 * directory. It then hands the path to Utilities.TryOpenFolderInExplorer and shows any failure
 * with KeyAction.ShowRunError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using WindowsInput;
	using WindowsInput.Native;
	using ObdaRia.Communication;

	public class OpenFolderAction : KeyAction
	{
		public OpenFolderAction(string name) : base(name)
		{
			this.KeyActionType = type_open_folder;
			this.Name = Properties.Resource.ActionOpenFolder;
			this.ParameterTitle = Properties.Resource.OFTitle;
			this.ParameterShowButton = true;
			this.ParameterButtonContent = Properties.Resource.OFButtContent;
			this.ParameterHint = Properties.Resource.OFHint;
			this.ParameterShowCheckbox = false;
		}

		public bool isAddressValid()
		{
			// Null and empty fail; whitespace-only passes here but Run ignores it.
			return this.Parameter?.Length > 0;
		}

		public override bool ConstructConfigScript()
		{
			if (this.isAddressValid())
			{
				this.ClearScript();
				// Only this header line sets the folder config script apart from the device
				// script, and only its ACT token differs from the file action's.
				this.InsertConfigScriptLine("ACT 3 " + this.Parameter);
				this.InsertConfigScriptLine("WINDOWS r");
				this.InsertConfigScriptLine("Delay 100");
				this.InsertConfigScriptLine("STRING " + this.Parameter);
				this.InsertConfigScriptLine("ENTER");
				this.PrintConfigScript();
				return true;
			}
			Trace.WriteLine("invalid 文件夹路径 ： " + this.Parameter);
			return false;
		}

		public override bool ConstructDeviceScript()
		{
			if (this.isAddressValid())
			{
				this.ClearDeviceScript();
				this.InsertDeviceScriptLine("WINDOWS r");
				this.InsertDeviceScriptLine("Delay 100");
				this.InsertDeviceScriptLine("STRING " + this.Parameter);
				this.InsertDeviceScriptLine("ENTER");
				this.PrintDeviceScript();
				return true;
			}
			Trace.WriteLine("invalid 文件夹路径 ： " + this.Parameter);
			return false;
		}

		public override void Run()
		{
			if (string.IsNullOrWhiteSpace(this.Parameter))
			{
				return;
			}
			string path = this.Parameter.Trim();
			Trace.WriteLine("Folder ： " + path);
			string fullPath;
			try
			{
				// Relative paths resolve against the process's current directory; a malformed path
				// throws and is shown with the trimmed text.
				fullPath = System.IO.Path.GetFullPath(path);
			}
			catch (Exception ex)
			{
				KeyAction.ShowRunError(
					Properties.Resource.OpenFolderFailedCaption,
					string.Format(Properties.Resource.OpenFolderFailedContent, path, ex.Message));
				return;
			}
			// The check uses Directory.Exists, so a path that names a file fails here.
			if (!System.IO.Directory.Exists(fullPath))
			{
				KeyAction.ShowRunError(
					Properties.Resource.OpenFolderFailedCaption,
					KeyAction.FormatFolderNotFoundMessage(path, fullPath));
				return;
			}
			string err;
			// On a false return, err carries the reason, which goes to both the trace and the
			// dialog.
			if (!Utilities.TryOpenFolderInExplorer(fullPath, out err))
			{
				Trace.WriteLine("OpenFolderAction.Run failed: " + err);
				KeyAction.ShowRunError(
					Properties.Resource.OpenFolderFailedCaption,
					string.Format(Properties.Resource.OpenFolderFailedContent, fullPath, err));
			}
		}
	}
}
