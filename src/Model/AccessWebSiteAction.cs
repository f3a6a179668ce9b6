using System.Diagnostics;
using System.Windows;

namespace ObdaRia.Model
{
    /// <summary>
    /// 访问网址动作
    /// </summary>
    public class AccessWebSiteAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public AccessWebSiteAction(string name):
            base(name)
        {
            //设置关键字
            KeyActionType = KeyAction.type_access_website;
            //设置模块名称
            Name = Properties.Resource.ActionAcessWetsiteName;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ActionAcessWetsiteParameterTitle;
            //关闭模块界面的按钮显示
            ParameterShowButton = false;
            //设置模块界面的提示
            ParameterHint = Properties.Resource.ActionAcessWetsiteParameterHint;
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
        }
        /// <summary>
        /// 访问的网址有效检查
        /// </summary>
        /// <returns>true 有效 false 无效</returns>
        public bool isAddressValid()
        {
            // Valid means non-null, non-empty and containing at least one dot; for a null
            // Parameter the null-conditional yields null, and null > 0 is false. Example:
            // "example.com" passes, "localhost" fails.
            return Parameter?.Length > 0 && Parameter.Contains('.');
        }

        #region interface KeyAction
        /// <summary>
        /// 为配置端构建动作脚本
        /// </summary>
        public override bool ConstructConfigScript()
        {
            if (isAddressValid())
            {
                ClearScript();
                // The header stores the action keyword and the raw address; the lines after it are
                // the keystrokes: Windows+R, a 100 ms wait, typing the address, then Enter.
                InsertConfigScriptLine("ACT 1" + " " + Parameter);
                InsertConfigScriptLine("WINDOWS" + " " + "r");
                InsertConfigScriptLine("Delay 100");
                InsertConfigScriptLine("STRING" + " " + Parameter);
                InsertConfigScriptLine("ENTER");

                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid www ： " + Parameter);
                return false;
            }
        }

        /// <summary>
        /// 为硬件端构建动作脚本
        /// </summary>
        public override bool ConstructDeviceScript()
        {
            if (isAddressValid())
            {
                ClearDeviceScript();
                InsertDeviceScriptLine("WINDOWS" + " " + "r");
                InsertDeviceScriptLine("Delay 200");
                InsertDeviceScriptLine("STRING" + " " + "https://" + Parameter);
                InsertDeviceScriptLine("Delay 200");
                InsertDeviceScriptLine("ENTER");

                PrintDeviceScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid www ： " + Parameter);
                return false;
            }
        }

        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            if (isAddressValid())
            {
                Trace.WriteLine("BROWSER ： " + Parameter);
                using var p = new Process
                {
                    StartInfo = new ProcessStartInfo("explorer.exe", "http://" + Parameter)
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
                Trace.WriteLine("invalid www： " + Parameter);
            }
        }
        #endregion
    }
}
