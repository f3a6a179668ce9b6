/*
 * Models a key action that runs a command line. Run starts cmd.exe on this PC with the text. Both
 * scripts instead make the keypad open PowerShell through the Windows key and then type the text.
 * Every path needs a non-empty Parameter; otherwise it only traces, and the builders return false.
 */
using System.Diagnostics;

namespace ObdaRia.Model
{
    internal class CmdAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public CmdAction(string name) :
            base(name)
        {
            //设置关键字 ACT b
            KeyActionType = KeyAction.type_cmd;
            //设置模块名称
            Name = Properties.Resource.ActionCmdLine;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ActionCmdLineTitle;
            //关闭模块界面的按钮显示
            ParameterShowButton = false;
            //设置模块界面的提示
            ParameterHint = Properties.Resource.ActionCmdLineHint;
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
        }

        #region interface KeyAction
        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            if (Parameter?.Length > 0)
            {
                Trace.WriteLine("Run ： " + Parameter);
                // /K keeps the console open after the command finishes, so the output stays
                // visible; no output is redirected.
                using var p = new Process
                {
                    StartInfo = new ProcessStartInfo("cmd.exe", "/K "+Parameter)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = false,
                        RedirectStandardError = false,
                        CreateNoWindow = false,
                    }
                };
                p.Start();
            }
            else
            {
                Trace.WriteLine("invalid parameter ： " + Parameter);
            }
        }

        /// <summary>
        /// 为配置端构建动作脚本
        /// </summary>
        public override bool ConstructConfigScript()
        {
            if (Parameter?.Length > 0)
            {
                ClearScript();
                // After the "ACT b" header, the config script presses Windows, types powershell,
                // presses Enter, then types the command and presses Enter, with no wait in
                // between.
                InsertConfigScriptLine("ACT b" + " " + Parameter);
                InsertConfigScriptLine("WINDOWS");
                InsertConfigScriptLine("STRING powershell");
                InsertConfigScriptLine("ENTER");
                InsertConfigScriptLine("STRING" + " " + Parameter);
                InsertConfigScriptLine("ENTER");
                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid text ： " + Parameter);
                return false;
            }
        }
        /// <summary>
        /// 为硬件端构建动作脚本
        /// </summary>
        public override bool ConstructDeviceScript()
        {
            if (Parameter?.Length > 0)
            {
                ClearDeviceScript();
                InsertDeviceScriptLine("WINDOWS");
                InsertDeviceScriptLine("STRING powershell");
                InsertDeviceScriptLine("ENTER");
                // Only the device script waits, 500 ms, between launching PowerShell and typing
                // the command.
                InsertDeviceScriptLine("DELAY 500");
                InsertDeviceScriptLine("STRING" + " " + Parameter);
                InsertDeviceScriptLine("ENTER");
                PrintDeviceScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid text ： " + Parameter);
                return false;
            }
        }
        #endregion
    }
}
