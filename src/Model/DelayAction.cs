/*
 * Models a wait step given in milliseconds; any path acts only if Parameter parses as an int that
 * is not negative. Run sleeps the calling thread for that long. ConstructConfigScript emits an
 * "ACT 7" header and a "Delay" line. ConstructDeviceScript emits a single "DELAY" line.
 */
using System.Diagnostics;
using System.Threading;

namespace ObdaRia.Model
{
    class DelayAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public DelayAction(string name) :
            base(name)
        {
            //设置关键字 ACT 7
            KeyActionType = KeyAction.type_delay;
            //设置模块名称
            Name = Properties.Resource.ActionWait;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ActionWaitTitle;
            //关闭模块界面的按钮显示
            ParameterShowButton = false;
            //设置模块界面的提示
            ParameterHint = Properties.Resource.ActionWaitHint;
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
        }

        #region interface KeyAction
        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            // Negative values are refused, since Thread.Sleep waits forever for -1 and throws for
            // any other.
            if (int.TryParse(Parameter, out int delay) && delay >= 0)
            {
                Trace.WriteLine("Run ： " + Parameter);
                Trace.WriteLine("Delay = " + delay);
                // Blocks the calling thread.
                Thread.Sleep(delay);
            }
            else
            {
                Trace.WriteLine("invalid parameter ： " + Parameter);
            }
        }

        /// <summary>
        /// 检查延时有效性
        /// </summary>
        /// <returns>true 有效 false 无效</returns>
        public bool isDelayValid()
        {
            // Accepts int text of zero or more and allows surrounding spaces; "-5", "1.5" and
            // "500ms" fail.
            return int.TryParse(Parameter, out int delay) && delay >= 0;
        }
        /// <summary>
        /// 为配置端构建动作脚本
        /// </summary>
        public override bool ConstructConfigScript()
        {
            if (isDelayValid() == true)
            {
                ClearScript();
                InsertConfigScriptLine("ACT 7" + " " + Parameter);
                // Example: Parameter "300" gives "ACT 7 300" and "Delay 300" here, and "DELAY 300"
                // in the device script.
                InsertConfigScriptLine("Delay" + " " + Parameter);
                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid 延时 ： " + Parameter);
                return false;
            }
        }
        /// <summary>
        /// 为硬件端构建动作脚本
        /// </summary>
        public override bool ConstructDeviceScript()
        {
            if (isDelayValid() == true)
            {
                ClearDeviceScript();
                InsertDeviceScriptLine("DELAY" + " " + Parameter);
                PrintDeviceScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid 延时 ： " + Parameter);
                return false;
            }
        }
        #endregion
    }
}
