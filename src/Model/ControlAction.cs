/*
 * Models a key action for media and system control keys picked from a combo. Run maps the browser
 * keywords to virtual key codes and presses them with InputSimulator. Keywords without a mapping
 * fall back to launching a process for power or calculator, and to the browser key for browser.
 * Both scripts carry Parameter unchanged, the config one after an "ACT e" header.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WindowsInput;
using WindowsInput.Native;


namespace ObdaRia.Model
{
    internal class ControlAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public ControlAction(string name) :
            base(name)
        {
            //设置关键字 ACT e
            KeyActionType = KeyAction.type_control;
            //设置模块名称
            Name = Properties.Resource.ActionControl;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ActionControlInputTitle;
            //设置模块界面的提示
            ParameterHint = Properties.Resource.ActionControlHint;
            //设置下拉菜单可见
            ParameterShowCombo = true;
            //设置下拉菜单内容
            ComboContent = new System.Collections.Generic.List<ComboData>();
            // Each entry pairs a HID code and a localized label with a ScriptKeyword; Run and
            // _to_vk_code compare Parameter against these same keyword strings.
            ComboContent.Add(new ComboData() { HidCode = 0x30, Display = Properties.Resource.CC_POWER, ScriptKeyword = "CC_POWER" });
            ComboContent.Add(new ComboData() { HidCode = 0xE3, Display = Properties.Resource.CC_CALCULATOR, ScriptKeyword = "CC_CALCULATOR" });
            ComboContent.Add(new ComboData() { HidCode = 0xE3, Display = Properties.Resource.CC_BROWSER, ScriptKeyword = "CC_BROWSER" });
            ComboContent.Add(new ComboData() { HidCode = 0xE0, Display = Properties.Resource.CC_SEARCH, ScriptKeyword = "CC_SEARCH" });
            ComboContent.Add(new ComboData() { HidCode = 0xE1, Display = Properties.Resource.CC_HOME, ScriptKeyword = "CC_HOME" });
            ComboContent.Add(new ComboData() { HidCode = 0xE2, Display = Properties.Resource.CC_BACK, ScriptKeyword = "CC_BACK" });
            ComboContent.Add(new ComboData() { HidCode = 0xE3, Display = Properties.Resource.CC_FORWARD, ScriptKeyword = "CC_FORWARD" });
            ComboContent.Add(new ComboData() { HidCode = 0xE3, Display = Properties.Resource.CC_BR_STOP, ScriptKeyword = "CC_BR_STOP" });
            ComboContent.Add(new ComboData() { HidCode = 0xE3, Display = Properties.Resource.CC_REFRESH, ScriptKeyword = "CC_REFRESH" });
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
        }

        /// <summary>
        /// Returns true with a key code only for the browser keywords; null or any other text
        /// leaves the code at 0 and returns false, sending Run into its else branch. CC_BOOKMARKS
        /// has a mapping here even though the combo does not list it.
        /// </summary>
        private bool _to_vk_code(string keyword, out VirtualKeyCode skc)   //转vk
        {
            VirtualKeyCode vkc = (VirtualKeyCode)0;
            if (keyword != null)
            {
                if (keyword.Equals("CC_SEARCH"))
                {
                    vkc = VirtualKeyCode.BROWSER_SEARCH;
                }
                else if (keyword.Equals("CC_HOME"))
                {
                    vkc = VirtualKeyCode.BROWSER_HOME;
                }
                else if (keyword.Equals("CC_BACK"))
                {
                    vkc = VirtualKeyCode.BROWSER_BACK;
                }
                else if (keyword.Equals("CC_FORWARD"))
                {
                    vkc = VirtualKeyCode.BROWSER_FORWARD;
                }
                else if (keyword.Equals("CC_BR_STOP"))
                {
                    vkc = VirtualKeyCode.BROWSER_STOP;
                }
                else if (keyword.Equals("CC_REFRESH"))
                {
                    vkc = VirtualKeyCode.BROWSER_REFRESH;
                }
                else if (keyword.Equals("CC_BOOKMARKS"))
                {
                    vkc = VirtualKeyCode.BROWSER_FAVORITES;
                }
            }

            skc = vkc;
            return (int)vkc > 0;
        }

        #region interface KeyAction
        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            Trace.WriteLine("run " + Parameter);

            // Example: Parameter "CC_BACK" maps to BROWSER_BACK, which is pressed and released
            // once.
            if (_to_vk_code(Parameter, out VirtualKeyCode skc)==true)
            {
                InputSimulator keybd = new InputSimulator();
                Trace.WriteLine("kc=" + skc);
                keybd.Keyboard.KeyPress(skc);
            }
            else
            {
                // Reached for CC_POWER, CC_CALCULATOR, CC_BROWSER and any unknown text; unknown
                // text, or no selection at all, matches no branch and does nothing.
                string kw = Parameter ?? "";
                // shutdown /s /t 0 powers the PC off with no delay, and no console window is
                // created.
                if (kw.Equals("CC_POWER"))     //关机
                {
                    // 创建一个新的进程启动信息
                    var startInfo = new ProcessStartInfo("shutdown", "/s /t 0")
                    {
                        CreateNoWindow = true, // 不创建窗口
                        UseShellExecute = false // 不使用操作系统的shell来启动进程
                    };

                    // 创建并启动进程
                    Process.Start(startInfo);
                }
                else if (kw.Equals("CC_CALCULATOR"))     //计算器
                {
                    Process.Start("calc");
                }
                else if (kw.Equals("CC_BROWSER"))     //浏览器
                {
                    // The browser key of a keyboard: Windows opens the default web browser.
                    new InputSimulator().Keyboard.KeyPress(VirtualKeyCode.BROWSER_HOME);
                }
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
                // The config script holds the "ACT e" header and then the keyword as its body.
                InsertConfigScriptLine("ACT e"+ " " + Parameter);
                InsertConfigScriptLine(Parameter);
                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid： " + Parameter);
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
                // The device script is only the keyword line, with no header.
                InsertDeviceScriptLine(Parameter);

                PrintDeviceScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid： " + Parameter);
                return false;
            }
        }
        #endregion
    }
}
