/*
 * Models a close-program action whose parameter is a program path, with a button shown for picking
 * the file. Only the config script is built here: an "ACT 6" header with the path, then Windows, a
 * 100 ms wait, a typed taskkill command for the program's file name and Enter. A null or empty path
 * makes the builder trace and return false.
 */
using System.Diagnostics;

namespace ObdaRia.Model
{
    /// <summary>
    /// 关闭程序动作
    /// </summary>
    public class CloseAppAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public CloseAppAction(string name):
            base(name)
        {
            //设置模块名称
            Name = "关闭程序";
            //设置模块界面的标题名称
            ParameterTitle = "可执行文件地址";
            //打开模块界面的按钮显示
            ParameterShowButton = true;
            //设置模块界面的按钮内容
            ParameterButtonContent = "选择程序";
        }
        /// <summary>
        /// 文件有效检查
        /// </summary>
        /// <returns>true 有效 false 无效</returns>
        public bool isAddressValid()
        {
            // Any non-empty text passes; unlike the website check, no dot is needed.
            return Parameter?.Length > 0;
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
                // "ACT 6" is the id KeyCfg reads back as a close action.
                InsertConfigScriptLine("ACT 6" + " " + Parameter);
                InsertConfigScriptLine("WINDOWS");
                InsertConfigScriptLine("Delay 100");
                // taskkill asks the program, found by its file name, to close.
                InsertConfigScriptLine("STRING" + " " + "taskkill /IM " + Parameter.Substring(Parameter.LastIndexOf("\\") + 1));
                InsertConfigScriptLine("ENTER");

                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid app name ： " + Parameter);
                return false;
            }
        }
        #endregion
    }
}
