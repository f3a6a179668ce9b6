/*
 * Sends one media key, such as play/pause or a volume step. Its combo lists the choices, and
 * Parameter holds the chosen script keyword, such as "MK_PP". Run maps that keyword to a virtual
 * key and presses it on the host through WindowsInput. The config and device scripts write the
 * keyword itself; the config script puts it after an "ACT a" line that KeyCfg parses back into
 * this class.
 */
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using ObdaRia.Properties;
using System.Collections.Generic;
using System.Diagnostics;
using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
    internal class MediaControlAction : KeyAction
    {
        public MediaControlAction(string name)
            : base(name)
        {
            KeyActionType = type_media_control;
            Name = Resource.ActionMediaControl;
            ParameterTitle = Resource.MediaControlTitle;
            ParameterShowButton = false;
            ParameterShowCombo = true;
            ParameterHint = Resource.MediaControlHint;
            ParameterShowCheckbox = false;

            // Each entry ties a shown label to a HID code and a script keyword; this class reads
            // no HidCode, and only the ScriptKeyword strings are matched by _to_vk_code.
            ComboContent = new List<ComboData>();
            ComboContent.Add(new ComboData() { HidCode = 0x00CD, Display = Resource.MCPlay, ScriptKeyword = "MK_PP" });
            ComboContent.Add(new ComboData() { HidCode = 0x00B5, Display = Resource.MCNext, ScriptKeyword = "MK_NEXT" });
            ComboContent.Add(new ComboData() { HidCode = 0x00B6, Display = Resource.MCPrev, ScriptKeyword = "MK_PREV" });
            ComboContent.Add(new ComboData() { HidCode = 0x00B7, Display = Resource.MCStop, ScriptKeyword = "MK_STOP" });
            ComboContent.Add(new ComboData() { HidCode = 0x00E2, Display = Resource.MCMute, ScriptKeyword = "MK_MUTE" });
            ComboContent.Add(new ComboData() { HidCode = 0x00E9, Display = Resource.MCVolUp, ScriptKeyword = "MK_VOLUP" });
            ComboContent.Add(new ComboData() { HidCode = 0x00EA, Display = Resource.MCVolDown, ScriptKeyword = "MK_VOLDOWN" });
        }

        /// <summary>
        /// Matches the keyword exactly and case-sensitively; null or unknown text leaves the code
        /// at 0 and returns false. Example: "MK_VOLUP" gives VOLUME_UP and true.
        /// </summary>
        bool _to_vk_code(string? keyword, out VirtualKeyCode skc)
        {
            VirtualKeyCode result = (VirtualKeyCode)0;

            if (keyword != null)
            {
                if (keyword.Equals("MK_PP"))
                {
                    result = VirtualKeyCode.MEDIA_PLAY_PAUSE;
                }
                else if (keyword.Equals("MK_NEXT"))
                {
                    result = VirtualKeyCode.MEDIA_NEXT_TRACK;
                }
                else if (keyword.Equals("MK_PREV"))
                {
                    result = VirtualKeyCode.MEDIA_PREV_TRACK;
                }
                else if (keyword.Equals("MK_STOP"))
                {
                    result = VirtualKeyCode.MEDIA_STOP;
                }
                else if (keyword.Equals("MK_MUTE"))
                {
                    result = VirtualKeyCode.VOLUME_MUTE;
                }
                else if (keyword.Equals("MK_VOLUP"))
                {
                    result = VirtualKeyCode.VOLUME_UP;
                }
                else if (keyword.Equals("MK_VOLDOWN"))
                {
                    result = VirtualKeyCode.VOLUME_DOWN;
                }
            }
            skc = result;
            return result > 0;
        }

        public override void Run()
        {
            Trace.WriteLine("run " + Parameter);
            // An unknown or empty keyword presses nothing.
            if (_to_vk_code(Parameter, out VirtualKeyCode vkc))
            {
                var inputSimulator = new InputSimulator();
                // KeyPress sends a key down followed by a key up.
                inputSimulator.Keyboard.KeyPress((VirtualKeyCode)vkc);
            }
        }

        public override bool ConstructConfigScript()
        {
            if (Parameter?.Length > 0)
            {
                ClearScript();
                // The keyword after "ACT a " becomes Parameter again on import; the second line is
                // the device script body.
                InsertConfigScriptLine("ACT a " + Parameter);
                InsertConfigScriptLine(Parameter);
                PrintConfigScript();
                return true;
            }
            else
            {
                Trace.WriteLine("invalid： " + Parameter);
            }
            return false;
        }

        public override bool ConstructDeviceScript()
        {
            if (Parameter?.Length > 0)
            {
                ClearDeviceScript();
                // The device script is only the keyword line.
                InsertDeviceScriptLine(Parameter);
                PrintDeviceScript();
                return true;
            }
            else
            {
                Trace.WriteLine("invalid： " + Parameter);
            }
            return false;
        }
    }
}
