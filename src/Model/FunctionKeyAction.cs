/*
 * Models a key action that presses one named key: F1 to F24, keypad keys, and navigation and
 * editing keys. Run turns Parameter into a virtual key code through _special_to_vk_code and
 * presses it once with InputSimulator. The builders never validate. ConstructConfigScript writes
 * an "ACT d" header with Parameter and then Parameter as the body. ConstructDeviceScript writes
 * Parameter alone. Both always return true. SetParameter only passes the value on to the base
 * class.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WindowsInput;
using WindowsInput.Native;


namespace ObdaRia.Model
{
    internal class FunctionKeyAction : KeyAction
    {

        /// <summary>
        /// 构造
        /// </summary>
        public FunctionKeyAction(string name) :
            base(name)
        {
            //设置关键字 ACT d
            KeyActionType = KeyAction.type_function_key;
            //设置模块名称
            Name = Properties.Resource.ActionFunctionalKeyInput;
            //设置模块界面的标题名称
            ParameterTitle = Properties.Resource.ActionFunctionalKeyInputTitle;
            //设置模块界面的按钮内容
            ParameterShowButton = true;
            // This action shows the parameter button, with its own button label and hint text.
            ParameterButtonContent = Properties.Resource.ActionFunctionalKeyInputButtContent;
            ParameterHint = Properties.Resource.ActionFunctionalKeyInputHint;
            //关闭模块界面的选择框显示
            ParameterShowCheckbox = false;
        }

        #region interface KeyAction
        string _keyStroke = "";


        /// <summary>
        /// Compares stroke with fixed names by exact, case-sensitive equality, so "f5" or " F5"
        /// does not match; a null stroke throws at the first Equals call.
        /// </summary>
        private bool _special_to_vk_code(string stroke, out VirtualKeyCode skc)    
        {
            VirtualKeyCode vkc = (VirtualKeyCode)0;

            // Keypad names map onto Windows virtual keys: KP_ENTER and ENTER both become RETURN,
            // KP_MINUS and KP_DOT use the keypad's own subtract and decimal keys, and KP_EQUAL,
            // which has none, the OEM plus key.
            if (stroke.Equals("NUMLOCK"))
            {
                vkc = VirtualKeyCode.NUMLOCK;
            }
            else if (stroke.Equals("KP_SLASH"))
            {
                vkc = VirtualKeyCode.DIVIDE;
            }
            else if (stroke.Equals("KP_ASTERISK"))
            {
                vkc = VirtualKeyCode.MULTIPLY;
            }
            else if (stroke.Equals("KP_MINUS"))
            {
                vkc = VirtualKeyCode.SUBTRACT;
            }
            else if (stroke.Equals("KP_PLUS"))
            {
                vkc = VirtualKeyCode.ADD;
            }
            else if (stroke.Equals("KP_ENTER"))
            {
                vkc = VirtualKeyCode.RETURN;
            }
            else if (stroke.Equals("KP_1"))
            {
                vkc = VirtualKeyCode.NUMPAD1;
            }
            else if (stroke.Equals("KP_2"))
            {
                vkc = VirtualKeyCode.NUMPAD2;
            }
            else if (stroke.Equals("KP_3"))
            {
                vkc = VirtualKeyCode.NUMPAD3;
            }
            else if (stroke.Equals("KP_4"))
            {
                vkc = VirtualKeyCode.NUMPAD4;
            }
            else if (stroke.Equals("KP_5"))
            {
                vkc = VirtualKeyCode.NUMPAD5;
            }
            else if (stroke.Equals("KP_6"))
            {
                vkc = VirtualKeyCode.NUMPAD6;
            }
            else if (stroke.Equals("KP_7"))
            {
                vkc = VirtualKeyCode.NUMPAD7;
            }
            else if (stroke.Equals("KP_8"))
            {
                vkc = VirtualKeyCode.NUMPAD8;
            }
            else if (stroke.Equals("KP_9"))
            {
                vkc = VirtualKeyCode.NUMPAD9;
            }
            else if (stroke.Equals("KP_0"))
            {
                vkc = VirtualKeyCode.NUMPAD0;
            }
            else if (stroke.Equals("KP_DOT"))
            {
                vkc = VirtualKeyCode.DECIMAL;
            }
            else if (stroke.Equals("KP_EQUAL"))
            {
                vkc = VirtualKeyCode.OEM_PLUS;
            }
            else if (stroke.Equals("F1"))
            {
                // F1 to F24 map one to one onto the same-named virtual keys.
                vkc = VirtualKeyCode.F1;
            }
            else if (stroke.Equals("F2"))
            {
                vkc = VirtualKeyCode.F2;
            }
            else if (stroke.Equals("F3"))
            {
                vkc = VirtualKeyCode.F3;
            }
            else if (stroke.Equals("F4"))
            {
                vkc = VirtualKeyCode.F4;
            }
            else if (stroke.Equals("F5"))
            {
                vkc = VirtualKeyCode.F5;
            }
            else if (stroke.Equals("F6"))
            {
                vkc = VirtualKeyCode.F6;
            }
            else if (stroke.Equals("F7"))
            {
                vkc = VirtualKeyCode.F7;
            }
            else if (stroke.Equals("F8"))
            {
                vkc = VirtualKeyCode.F8;
            }
            else if (stroke.Equals("F9"))
            {
                vkc = VirtualKeyCode.F9;
            }
            else if (stroke.Equals("F10"))
            {
                vkc = VirtualKeyCode.F10;
            }
            else if (stroke.Equals("F11"))
            {
                vkc = VirtualKeyCode.F11;
            }
            else if (stroke.Equals("F12"))
            {
                vkc = VirtualKeyCode.F12;
            }
            else if (stroke.Equals("F13"))
            {
                vkc = VirtualKeyCode.F13;
            }
            else if (stroke.Equals("F14"))
            {
                vkc = VirtualKeyCode.F14;
            }
            else if (stroke.Equals("F15"))
            {
                vkc = VirtualKeyCode.F15;
            }
            else if (stroke.Equals("F16"))
            {
                vkc = VirtualKeyCode.F16;
            }
            else if (stroke.Equals("F17"))
            {
                vkc = VirtualKeyCode.F17;
            }
            else if (stroke.Equals("F18"))
            {
                vkc = VirtualKeyCode.F18;
            }
            else if (stroke.Equals("F19"))
            {
                vkc = VirtualKeyCode.F19;
            }
            else if (stroke.Equals("F20"))
            {
                vkc = VirtualKeyCode.F20;
            }
            else if (stroke.Equals("F21"))
            {
                vkc = VirtualKeyCode.F21;
            }
            else if (stroke.Equals("F22"))
            {
                vkc = VirtualKeyCode.F22;
            }
            else if (stroke.Equals("F23"))
            {
                vkc = VirtualKeyCode.F23;
            }
            else if (stroke.Equals("F24"))
            {
                vkc = VirtualKeyCode.F24;
            }
            else if (stroke.Equals("TAB"))
            {
                vkc = VirtualKeyCode.TAB;
            }
            else if (stroke.Equals("SPACE"))
            {
                vkc = VirtualKeyCode.SPACE;
            }
            else if (stroke.Equals("ENTER"))
            {
                vkc = VirtualKeyCode.RETURN;
            }
            else if (stroke.Equals("ESC"))
            {
                vkc = VirtualKeyCode.ESCAPE;
            }
            else if (stroke.Equals("BACKSPACE"))
            {
                vkc = VirtualKeyCode.BACK;
            }
            else if (stroke.Equals("HOME"))
            {
                vkc = VirtualKeyCode.HOME;
            }
            else if (stroke.Equals("END"))
            {
                vkc = VirtualKeyCode.END;
            }
            else if (stroke.Equals("PAGEUP"))
            {
                // Windows names some keys differently: PAGEUP is PRIOR, PAGEDOWN is NEXT,
                // BACKSPACE is BACK, and PRINTSCREEN is SNAPSHOT.
                vkc = VirtualKeyCode.PRIOR;
            }
            else if (stroke.Equals("PAGEDOWN"))
            {
                vkc = VirtualKeyCode.NEXT;
            }
            else if (stroke.Equals("DELETE"))
            {
                vkc = VirtualKeyCode.DELETE;
            }
            else if (stroke.Equals("INSERT"))
            {
                vkc = VirtualKeyCode.INSERT;
            }
            else if (stroke.Equals("PRINTSCREEN"))
            {
                vkc = VirtualKeyCode.SNAPSHOT;
            }
            else if (stroke.Equals("UP"))
            {
                vkc = VirtualKeyCode.UP;
            }
            else if (stroke.Equals("DOWN"))
            {
                vkc = VirtualKeyCode.DOWN;
            }
            else if (stroke.Equals("LEFT"))
            {
                vkc = VirtualKeyCode.LEFT;
            }
            else if (stroke.Equals("RIGHT"))
            {
                vkc = VirtualKeyCode.RIGHT;
            }

            skc = vkc;
            // A code of 0 means no branch matched; this is the only case that returns false, and
            // it writes the unmatched name to the trace.
            bool res = (int)vkc > 0;
            if (res == false)
            {
                Trace.WriteLine("No matching : " + stroke);
            }
            return res;
        }


        /// <summary>
        /// 为本机动作直接运行
        /// </summary>
        public override void Run()
        {
            // Parameter is traced before the lookup, so an unknown key name shows up twice in the
            // trace: here and as "No matching".
            Trace.WriteLine("run " + Parameter);

            // Example: Parameter "F13" gives VirtualKeyCode.F13, and "PAGEUP" gives PRIOR; either
            // is sent as a single press and release.
            if (_special_to_vk_code(Parameter, out VirtualKeyCode skc) == true)
            {
                InputSimulator keybd = new InputSimulator();
                Trace.WriteLine("key_code = " + skc);
                // KeyPress sends a down and an up for one key only; no modifier is held, so a
                // combination like Ctrl+F5 is never produced here.
                keybd.Keyboard.KeyPress(skc);
            }
            else
            {
                Trace.WriteLine("no valid functional key");
            }
        }

        /// <summary>
        /// 为配置端构建动作脚本
        /// </summary>
        public override bool ConstructConfigScript()
        {
            // A null or empty Parameter still yields the header "ACT d " and an empty body line,
            // and the method still returns true.
            ClearScript();
            InsertConfigScriptLine("ACT d" + " " + Parameter);
            InsertConfigScriptLine(Parameter);
            PrintConfigScript();

            return true;
        }
        /// <summary>
        /// 为硬件端构建动作脚本
        /// </summary>
        public override bool ConstructDeviceScript()
        {
            // The device script is the single Parameter line, the same key name that Run looks up.
            ClearDeviceScript();
            InsertDeviceScriptLine(Parameter);

            PrintDeviceScript();

            return true;
        }
        #endregion

        /// <summary>
        /// Overridden with no change in behaviour; the value is handed straight to the base
        /// SetParameter.
        /// </summary>
        public override void SetParameter(string p)
        {
            base.SetParameter(p);
        }
    }
}
