/*
 * Models a key action that switches the keypad's active profile. A combo offers next, previous and
 * profiles 1 to 5. ConstructConfigScript writes an "ACT c" header with Parameter and then
 * Parameter itself as the body. ConstructDeviceScript writes Parameter alone. Run acts only when
 * Parameter parses as an integer: it queues work on the UI dispatcher, and that work sends a
 * change-profile command with the number to the main window's active device.
 */
using ObdaRia.Comunication;
using ObdaRia.Communication;
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Threading;


namespace ObdaRia.Model
{
    internal class ChangeProfileAction : KeyAction
    {
        /// <summary>
        /// 构造
        /// </summary>
        public ChangeProfileAction(string name):
            base(name)
        {
            //设置关键字 ACT c
            KeyActionType = KeyAction.type_change_profile;
            //设置模块名称
            Name = Properties.Resource.ActionChangeProfile;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ChangeProfileTitle;
            //关闭模块界面的按钮显示
            ParameterShowButton = false;
            //设置模块界面的提示
            ParameterHint = Properties.Resource.ChangeProfileHint;
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
            //设置下拉菜单可见
            ParameterShowCombo = true;
            //设置下拉菜单内容
            ComboContent = new System.Collections.Generic.List<ComboData>();
            // Each entry pairs its shown text with a script keyword; the numbered entries carry
            // the profile number after GOTO_PROFILE.
            ComboContent.Add(new ComboData() { Display = "NEXT", ScriptKeyword = "NEXT_PROFILE" });
            ComboContent.Add(new ComboData() { Display = "PREV", ScriptKeyword = "PREV_PROFILE" });
            ComboContent.Add(new ComboData() { Display = "1", ScriptKeyword = "GOTO_PROFILE 1" });
            ComboContent.Add(new ComboData() { Display = "2", ScriptKeyword = "GOTO_PROFILE 2" });
            ComboContent.Add(new ComboData() { Display = "3", ScriptKeyword = "GOTO_PROFILE 3" });
            ComboContent.Add(new ComboData() { Display = "4", ScriptKeyword = "GOTO_PROFILE 4" });
            ComboContent.Add(new ComboData() { Display = "5", ScriptKeyword = "GOTO_PROFILE 5" });
        }

        /// <summary>
        /// 通知按键本身切换层
        /// </summary>
        private void NotifyDeviceChangeProfile(int profile_id)
        {
            // Reads the main window and its active device, which in WPF needs the UI thread; Run
            // guarantees this by calling through the dispatcher.
            var main_wnd = (MainWindow)Application.Current.MainWindow;
            var active_dev = main_wnd.GetActiveDevice();
            var c2d_cmd = new Command2Device();

            // With no active device the method returns without building or writing anything.
            if (active_dev == null)
            {
                return;
            }
            //通讯
            active_dev.Write(c2d_cmd.ConstructCmd(Command2Device.c2d_change_profile, profile_id, 0));
        }

        #region interface KeyAction
        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            // Only whole-number text such as "2" goes on; text like "NEXT_PROFILE" or
            // "GOTO_PROFILE 2" fails int.TryParse, so Run just traces.
            if (int.TryParse(Parameter, out int profile_id))
            {
                Trace.WriteLine("Run ： " + Parameter);
                // 通知选中按键本身切换层
                Application.Current.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Queued at Background priority, so the command is sent after pending UI work;
                    // the lambda captures the parsed profile_id.
                    NotifyDeviceChangeProfile(profile_id);
                }));
            }
            else
            {
                Trace.WriteLine("invalid parameter ： " + profile_id);
            }
        }

        /// <summary>
        /// 检查层有效性
        /// </summary>
        /// <returns>true 有效 false 无效</returns>
        public bool isLayerValid()
        {
            // Always true, so both builders always succeed and emit Parameter as it stands, even
            // when it is null or empty.
            return true;
        }

        /// <summary>
        /// 为配置端构建动作脚本
        /// </summary>
        public override bool ConstructConfigScript()
        {
            if (isLayerValid() == true)
            {
                ClearScript();
                // The header carries the keyword "ACT c" plus Parameter, and the next line repeats
                // Parameter as the script body.
                InsertConfigScriptLine("ACT c " + Parameter);
                InsertConfigScriptLine(Parameter);
                PrintConfigScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid Profile ： " + Parameter);
                return false;
            }
        }
        /// <summary>
        /// 为硬件端构建动作脚本
        /// </summary>
        public override bool ConstructDeviceScript()
        {
            if (isLayerValid() == true)
            {
                // The device script is the single Parameter line with no header.
                ClearDeviceScript();
                //ACT c 2
                InsertDeviceScriptLine(Parameter);

                PrintDeviceScript();

                return true;
            }
            else
            {
                Trace.WriteLine("invalid Profile ： " + Parameter);
                return false;
            }
        }
        #endregion
    }
}
