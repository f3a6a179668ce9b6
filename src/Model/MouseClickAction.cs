/*
 * Clicks, double-clicks or scrolls the mouse when a key fires. The constructor offers five combo
 * choices whose ScriptKeyword becomes the Parameter. Both script builders emit that text once it
 * is non-empty. Run matches the same keywords to InputSimulator calls on the PC, reading a wheel
 * step count that follows the keyword.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
	class MouseClickAction : KeyAction
	{
		public MouseClickAction(string name) : base(name)
		{
			KeyActionType = type_mouse_click;
			Name = Properties.Resource.ActionClickMouse;
			ParameterTitle = Properties.Resource.CMTitle;
			ParameterShowButton = false;
			ParameterHint = Properties.Resource.CMHint;

			ParameterShowCombo = true;
			// Run compares Parameter against these ScriptKeyword strings, so changing one here
			// means changing the matching branch in Run too.
			ComboContent = new List<ComboData>();
			ComboContent.Add(new ComboData { HidCode = 0, Display = Properties.Resource.CMLeft, ScriptKeyword = "LMOUSE" });
			ComboContent.Add(new ComboData { HidCode = 0, Display = Properties.Resource.CMDoubleLeft, ScriptKeyword = "LLMOUSE" });
			ComboContent.Add(new ComboData { HidCode = 0, Display = Properties.Resource.CMRight, ScriptKeyword = "RMOUSE" });
			ComboContent.Add(new ComboData { HidCode = 0, Display = Properties.Resource.CMMiddle, ScriptKeyword = "MMOUSE" });
			ComboContent.Add(new ComboData { HidCode = 0, Display = Properties.Resource.CMWheel, ScriptKeyword = "MOUSE_WHEEL" });

			ParameterShowCheckbox = false;
		}

		public bool isParameterValid()
		{
			// A null Parameter turns this into the lifted comparison null > 0, which is false, so
			// null and empty both fail.
			return Parameter?.Length > 0;
		}

		public override bool ConstructConfigScript()
		{
			if (isParameterValid())
			{
				ClearScript();
				// The config script gets a header line plus the bare keyword, while the device
				// script gets only the keyword.
				InsertConfigScriptLine("ACT 9 " + Parameter);
				InsertConfigScriptLine(Parameter);
				PrintConfigScript();
				return true;
			}
			Trace.WriteLine("invalid parameter ： " + Parameter);
			return false;
		}

        public override bool ConstructDeviceScript()
        {
            if (isParameterValid())
            {
                ClearDeviceScript();
                InsertDeviceScriptLine(Parameter);
                PrintDeviceScript();
                return true;
            }
            Trace.WriteLine("invalid parameter ： " + Parameter);
            return false;
        }

        public override void Run()
        {
            InputSimulator sim = new InputSimulator();
            if (Parameter.Equals("LMOUSE"))
            {
                sim.Mouse.LeftButtonClick();
            } else if (Parameter.Equals("LLMOUSE"))
            {
                sim.Mouse.LeftButtonDoubleClick();
            } else if (Parameter.Equals("RMOUSE"))
            {
                sim.Mouse.RightButtonClick();
            }
            else if (Parameter.Equals("MMOUSE"))
            {
                sim.Mouse.MiddleButtonClick();
            }
            else if (Parameter.Contains("MOUSE_WHEEL"))
            {
                int step = 1;
                // The keyword is stripped and the rest parsed: "MOUSE_WHEEL 3" becomes " 3", is
                // trimmed to "3" and gives step 3. With no number after the keyword, as the combo
                // sets it, the step stays 1.
                if (int.TryParse(Parameter.Replace("MOUSE_WHEEL", "").Trim(), out int count))
                {
                    step = count;
                }
                Trace.WriteLine("滚动鼠标滚轮，步数：" + step);
                sim.Mouse.VerticalScroll(step);
            }
        }
    }
}
