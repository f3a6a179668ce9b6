/*
 * Opens a file when a key fires. The script builders emit a keypad sequence that presses WINDOWS
 * r, waits, types the path and presses ENTER. Run on the PC resolves the path and requires an
 * existing file. It then opens the file through the shell and reports each failure with
 * KeyAction.ShowRunError.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
	using System;
	using System.Diagnostics;
	using System.IO;
	using WindowsInput;
	using WindowsInput.Native;

	public class OpenFileAction : KeyAction
	{
		public OpenFileAction(string name) : base(name)
		{
			this.KeyActionType = type_open_file;
			this.Name = Properties.Resource.ActionOpenFile;
			this.ParameterTitle = Properties.Resource.OpenFileTitle;
			this.ParameterShowButton = true;
			this.ParameterButtonContent = Properties.Resource.OpenFileButtContent;
			this.ParameterHint = Properties.Resource.OpenFileHint;
			this.ParameterShowCheckbox = false;
		}

		public bool isAddressValid()
		{
			// Null and empty fail; a whitespace-only path passes here, though Run returns early on
			// it without any message.
			return this.Parameter?.Length > 0;
		}

		public override bool ConstructConfigScript()
		{
			if (this.isAddressValid())
			{
				this.ClearScript();
				// The config script is the device script with this leading line added, which
				// carries the path.
				this.InsertConfigScriptLine("ACT f " + this.Parameter);
				this.InsertConfigScriptLine("WINDOWS r");
				this.InsertConfigScriptLine("Delay 100");
				this.InsertConfigScriptLine("STRING " + this.Parameter);
				this.InsertConfigScriptLine("ENTER");
				this.PrintConfigScript();
				return true;
			}
			Trace.WriteLine("invalid 文件路径 ： " + this.Parameter);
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
			Trace.WriteLine("invalid 文件路径 ： " + this.Parameter);
			return false;
		}

		public override void Run()
		{
			if (string.IsNullOrWhiteSpace(this.Parameter))
			{
				return;
			}
			string path = this.Parameter.Trim();
			Trace.WriteLine("Open file (shell execute) ： " + path);
			string fullPath;
			try
			{
				// GetFullPath resolves a relative path against the process's current directory and
				// throws on malformed input, which is shown with the trimmed text.
				fullPath = System.IO.Path.GetFullPath(path);
			}
			catch (Exception ex)
			{
				KeyAction.ShowRunError(
					Properties.Resource.OpenFileFailedCaption,
					string.Format(Properties.Resource.OpenFileFailedContent, path, ex.Message));
				return;
			}
			// A missing file is reported by passing both the given and the resolved path to the
			// message.
			if (!System.IO.File.Exists(fullPath))
			{
				KeyAction.ShowRunError(
					Properties.Resource.OpenFileFailedCaption,
					KeyAction.FormatFileNotFoundMessage(path, fullPath));
				return;
			}
			try
			{
				// UseShellExecute opens the file with the program Windows associates with its
				// type, instead of starting it as an executable.
				System.Diagnostics.Process.Start(
					new System.Diagnostics.ProcessStartInfo(fullPath)
					{
						UseShellExecute = true
					});
			}
			catch (Exception ex)
			{
				Trace.WriteLine("OpenFileAction.Run failed: " + ex);
				KeyAction.ShowRunError(
					Properties.Resource.OpenFileFailedCaption,
					string.Format(Properties.Resource.OpenFileFailedContent, fullPath, ex.Message));
			}
		}
	}
}
