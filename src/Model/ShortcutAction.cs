/*
 * Presses a keyboard shortcut made of up to four modifiers plus one key. The Parameter string is
 * the shared form, e.g. "CONTROL SHIFT F5". AddModifier and AddKeyStroke set private flags and the
 * key, then SynParameter rebuilds Parameter from them, and ParseParameter goes the other way. Run
 * parses Parameter, turns each part into a virtual key code and sends them through InputSimulator,
 * while the script builders write the text into the keypad scripts.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using WindowsInput;
using WindowsInput.Native;
using ObdaRia.Properties;

namespace ObdaRia.Model
{
	public class ShortcutAction : KeyAction
	{
		public const int MaxModifierKeyStroke = 6;

		/// <summary>
		/// WINDOWS and COMMAND share one flag, so either one is written back as WINDOWS.
		/// </summary>
		bool _has_modifier_ctrl = false;
		bool _has_modifier_alt = false;
		bool _has_modifier_shift = false;
		bool _has_modifier_windows_or_command = false;

        /// <summary>
        /// Each brace token below is paired with a one-character sc_ value; ReplaceModifier swaps
        /// the tokens for those characters.
        /// </summary>
        const string str_modifier_ctrl_left = "{lctrl}";
		const string str_modifier_shift_left = "{lshift}";
		const string str_modifier_alt_left = "{lalt}";
		const string str_modifier_meta_left = "{lgui}";
		const string str_modifier_ctrl_right = "{rctrl}";
		const string str_modifier_shift_right = "{rshift}";
		const string str_modifier_alt_right = "{ralt}";
		const string str_modifier_meta_right = "{rgui}";

		const string sc_modifier_ctrl_left = "à";
		const string sc_modifier_shift_left = "á";
		const string sc_modifier_alt_left = "â";
		const string sc_modifier_meta_left = "ã";
		const string sc_modifier_ctrl_right = "ä";
		const string sc_modifier_shift_right = "å";
		const string sc_modifier_alt_right = "æ";
		const string sc_modifier_meta_right = "ç";


		/// <summary>
		/// The same pairing for navigation, function and editing keys, applied by ReplaceSpecial.
		/// </summary>
		const string str_arrow_up = "{arrowup}";
		const string str_arrow_down = "{arrowdown}";
		const string str_arrow_left = "{arrowleft}";
		const string str_arrow_right = "{arrowright}";
		const string str_page_down = "{pagedown}";
		const string str_end = "{end}";
		const string str_delete = "{delete}";
		const string str_page_up = "{pageup}";
		const string str_home = "{home}";
		const string str_insert = "{insert}";
		const string str_pause = "{pause}";
		const string str_scroll_lock = "{scrolllock}";
		const string str_print_scr = "{prtscr}";
		const string str_f12 = "{f12}";
		const string str_f11 = "{f11}";
		const string str_f10 = "{f10}";
		const string str_f9 = "{f9}";
		const string str_f8 = "{f8}";
		const string str_f7 = "{f7}";
		const string str_f6 = "{f6}";
		const string str_f5 = "{f5}";
		const string str_f4 = "{f4}";
		const string str_f3 = "{f3}";
		const string str_f2 = "{f2}";
		const string str_f1 = "{f1}";
		const string str_enter = "{enter}";
		const string str_escape = "{escape}";
		const string str_backspace = "{bkspace}";
		const string str_tab = "{tab}";
		const string str_space = "{space}";

		const string sc_arrow_up = "Ò";
		const string sc_arrow_down = "Ñ";
		const string sc_arrow_left = "Ð";
		const string sc_arrow_right = "Ï";
		const string sc_page_down = "Î";
		const string sc_end = "Í";
		const string sc_delete = "Ì";
		const string sc_page_up = "Ë";
		const string sc_home = "Ê";
		const string sc_insert = "É";
		const string sc_pause = "È";
		const string sc_scroll_lock = "Ç";
		const string sc_print_scr = "Æ";
		const string sc_f12 = "Å";
		const string sc_f11 = "Ä";
		const string sc_f10 = "Ã";
		const string sc_f9 = "Â";
		const string sc_f8 = "Á";
		const string sc_f7 = "À";
		const string sc_f6 = "¿";
		const string sc_f5 = "¾";
		const string sc_f4 = "½";
		const string sc_f3 = "¼";
		const string sc_f2 = "»";
		const string sc_f1 = "º";
		const string sc_enter = "¨";
		const string sc_escape = "©";
		const string sc_backspace = "ª";
		const string sc_tab = "«";
		const string sc_space = "¬";

		/// <summary>
		/// VkKeyScan gives the virtual key for a character under the current keyboard layout in its
		/// low byte, and the needed shift state in its high byte.
		/// </summary>
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]
		internal static extern short VkKeyScan(char ch);

		/// <summary>
		/// Each Replace works on the previous result, and every token is swapped wherever it
		/// occurs.
		/// </summary>
		private string ReplaceModifier(string input)
		{
			string output;
			output = input.Replace(str_modifier_ctrl_left, sc_modifier_ctrl_left);
			output = output.Replace(str_modifier_shift_left, sc_modifier_shift_left);
			output = output.Replace(str_modifier_alt_left, sc_modifier_alt_left);
			output = output.Replace(str_modifier_meta_left, sc_modifier_meta_left);
			output = output.Replace(str_modifier_ctrl_right, sc_modifier_ctrl_right);
			output = output.Replace(str_modifier_shift_right, sc_modifier_shift_right);
			output = output.Replace(str_modifier_alt_right, sc_modifier_alt_right);
			output = output.Replace(str_modifier_meta_right, sc_modifier_meta_right);
			return output;
		}

		/// <summary>
		/// The closing brace keeps "{f1}" from matching inside "{f12}", so the order of these
		/// replacements does not change the result.
		/// </summary>
		private string ReplaceSpecial(string input)
		{
			string output;
			output = input.Replace(str_arrow_up, sc_arrow_up);
			output = output.Replace(str_arrow_down, sc_arrow_down);
			output = output.Replace(str_arrow_left, sc_arrow_left);
			output = output.Replace(str_arrow_right, sc_arrow_right);
			output = output.Replace(str_page_down, sc_page_down);
			output = output.Replace(str_end, sc_end);
			output = output.Replace(str_delete, sc_delete);
			output = output.Replace(str_page_up, sc_page_up);
			output = output.Replace(str_home, sc_home);
			output = output.Replace(str_insert, sc_insert);
			output = output.Replace(str_pause, sc_pause);
			output = output.Replace(str_scroll_lock, sc_scroll_lock);
			output = output.Replace(str_print_scr, sc_print_scr);
			output = output.Replace(str_f12, sc_f12);
			output = output.Replace(str_f11, sc_f11);
			output = output.Replace(str_f10, sc_f10);
			output = output.Replace(str_f9, sc_f9);
			output = output.Replace(str_f8, sc_f8);
			output = output.Replace(str_f7, sc_f7);
			output = output.Replace(str_f6, sc_f6);
			output = output.Replace(str_f5, sc_f5);
			output = output.Replace(str_f4, sc_f4);
			output = output.Replace(str_f3, sc_f3);
			output = output.Replace(str_f2, sc_f2);
			output = output.Replace(str_f1, sc_f1);
			output = output.Replace(str_enter, sc_enter);
			output = output.Replace(str_escape, sc_escape);
			output = output.Replace(str_backspace, sc_backspace);
			output = output.Replace(str_tab, sc_tab);
			output = output.Replace(str_space, sc_space);
			return output;
		}

		/// <summary>
		/// Name of the one non-modifier key, such as "A" or "F5"; it stays empty until AddKeyStroke
		/// or ParseParameter sets it.
		/// </summary>
		string _keyStroke = "";

		public ShortcutAction(string name) : base(name)
		{
			KeyActionType = type_shortcut;
			Name = Properties.Resource.ActionShortcutKey;
			ParameterTitle = Properties.Resource.SKTitle;
			ParameterShowButton = true;
			ParameterButtonContent = Properties.Resource.SKButtContent;
			ParameterHint = Properties.Resource.SKHint;
			ParameterShowCombo = true;
			ComboContent = new List<ComboData>();
			// WINDOWS and COMMAND share a HidCode and set the same flag in AddModifier.
			ComboContent.Add(new ComboData { HidCode = 0xe0, Display = "CTRL", ScriptKeyword = "CONTROL" });
			ComboContent.Add(new ComboData { HidCode = 0xe1, Display = "SHIFT", ScriptKeyword = "SHIFT" });
			ComboContent.Add(new ComboData { HidCode = 0xe2, Display = "ALT", ScriptKeyword = "ALT" });
			ComboContent.Add(new ComboData { HidCode = 0xe3, Display = "WINDOWS[WIN]", ScriptKeyword = "WINDOWS" });
			ComboContent.Add(new ComboData { HidCode = 0xe3, Display = "COMMAND[MAC]", ScriptKeyword = "COMMAND" });
			ParameterShowCheckbox = false;
		}

		/// <summary>
		/// 将组合板的键码转为系统虚拟键码
		/// </summary>
		/// <param name="stroke">当前按键具体名字</param>
		/// <param name="skc">输出参数，具体虚拟按键码，不知道的话会是 0</param>
		/// <returns>知道返回 true 不知道返回 false</returns>
		private bool _special_to_vk_code(string stroke, out VirtualKeyCode skc)
		{
			// Matching is exact and case-sensitive, so "f5" or "Enter" fall through with vk still
			// 0.
			VirtualKeyCode vk = (VirtualKeyCode)0;

			if (stroke.Equals("NUMLOCK"))
			{
				vk = VirtualKeyCode.NUMLOCK;
			}
			else if (stroke.Equals("KP_SLASH"))
			{
				vk = VirtualKeyCode.DIVIDE;
			}
			else if (stroke.Equals("KP_ASTERISK"))
			{
				vk = VirtualKeyCode.MULTIPLY;
			}
			else if (stroke.Equals("KP_MINUS"))
			{
				vk = VirtualKeyCode.SUBTRACT;
			}
			else if (stroke.Equals("KP_PLUS"))
			{
				vk = VirtualKeyCode.ADD;
			}
			else if (stroke.Equals("KP_ENTER"))
			{
				vk = VirtualKeyCode.RETURN;
			}
			else if (stroke.Equals("KP_1"))
			{
				vk = VirtualKeyCode.NUMPAD1;
			}
			else if (stroke.Equals("KP_2"))
			{
				vk = VirtualKeyCode.NUMPAD2;
			}
			else if (stroke.Equals("KP_3"))
			{
				vk = VirtualKeyCode.NUMPAD3;
			}
			else if (stroke.Equals("KP_4"))
			{
				vk = VirtualKeyCode.NUMPAD4;
			}
			else if (stroke.Equals("KP_5"))
			{
				vk = VirtualKeyCode.NUMPAD5;
			}
			else if (stroke.Equals("KP_6"))
			{
				vk = VirtualKeyCode.NUMPAD6;
			}
			else if (stroke.Equals("KP_7"))
			{
				vk = VirtualKeyCode.NUMPAD7;
			}
			else if (stroke.Equals("KP_8"))
			{
				vk = VirtualKeyCode.NUMPAD8;
			}
			else if (stroke.Equals("KP_9"))
			{
				vk = VirtualKeyCode.NUMPAD9;
			}
			else if (stroke.Equals("KP_0"))
			{
				vk = VirtualKeyCode.NUMPAD0;
			}
			else if (stroke.Equals("KP_DOT"))
			{
				vk = VirtualKeyCode.DECIMAL;
			}
			else if (stroke.Equals("KP_EQUAL"))
			{
				vk = VirtualKeyCode.OEM_PLUS;// It has no KP_EQUAL
			}
			else if (stroke.Equals("F1"))
			{
				vk = VirtualKeyCode.F1;
			}
			else if (stroke.Equals("F2"))
			{
				vk = VirtualKeyCode.F2;
			}
			else if (stroke.Equals("F3"))
			{
				vk = VirtualKeyCode.F3;
			}
			else if (stroke.Equals("F4"))
			{
				vk = VirtualKeyCode.F4;
			}
			else if (stroke.Equals("F5"))
			{
				vk = VirtualKeyCode.F5;
			}
			else if (stroke.Equals("F6"))
			{
				vk = VirtualKeyCode.F6;
			}
			else if (stroke.Equals("F7"))
			{
				vk = VirtualKeyCode.F7;
			}
			else if (stroke.Equals("F8"))
			{
				vk = VirtualKeyCode.F8;
			}
			else if (stroke.Equals("F9"))
			{
				vk = VirtualKeyCode.F9;
			}
			else if (stroke.Equals("F10"))
			{
				vk = VirtualKeyCode.F10;
			}
			else if (stroke.Equals("F11"))
			{
				vk = VirtualKeyCode.F11;
			}
			else if (stroke.Equals("F12"))
			{
				vk = VirtualKeyCode.F12;
			}
			else if (stroke.Equals("TAB"))
			{
				vk = VirtualKeyCode.TAB;
			}
			else if (stroke.Equals("SPACE"))
			{
				vk = VirtualKeyCode.SPACE;
			}
			else if (stroke.Equals("ENTER"))
			{
				vk = VirtualKeyCode.RETURN;
			}
			else if (stroke.Equals("ESC"))
			{
				vk = VirtualKeyCode.ESCAPE;
			}
			else if (stroke.Equals("BACKSPACE"))
			{
				vk = VirtualKeyCode.BACK;
			}
			else if (stroke.Equals("HOME"))
			{
				vk = VirtualKeyCode.HOME;
			}
			else if (stroke.Equals("END"))
			{
				vk = VirtualKeyCode.END;
			}
			else if (stroke.Equals("PAGEUP"))
			{
				vk = VirtualKeyCode.PRIOR;
			}
			else if (stroke.Equals("PAGEDOWN"))
			{
				vk = VirtualKeyCode.NEXT;
			}
			else if (stroke.Equals("DELETE"))
			{
				vk = VirtualKeyCode.DELETE;
			}
			else if (stroke.Equals("INSERT"))
			{
				vk = VirtualKeyCode.INSERT;
			}
			else if (stroke.Equals("PRINTSCREEN"))
			{
				vk = VirtualKeyCode.SNAPSHOT;
			}
			else if (stroke.Equals("UP"))
			{
				vk = VirtualKeyCode.UP;
			}
			else if (stroke.Equals("DOWN"))
			{
				vk = VirtualKeyCode.DOWN;
			}
			else if (stroke.Equals("LEFT"))
			{
				vk = VirtualKeyCode.LEFT;
			}
			else if (stroke.Equals("RIGHT"))
			{
				vk = VirtualKeyCode.RIGHT;
			}

			// Assign the output parameter
			skc = vk;

			// The enum compares by its underlying value, and every matched code is above 0, so the
			// result is true exactly when a branch matched.
			if (!(vk > 0))
			{
				Trace.WriteLine("No matching : " + stroke);
			}

			// Return true for matched
			return vk > 0;
		}

		private bool _to_vk_code(string stroke, out VirtualKeyCode kc)
		{
			bool found = false;
			// A single character is looked up for the current layout and only the low byte is
			// kept, so "a" and "A" give the same key and the shift bit is dropped; a character the
			// layout lacks gives -1 and no key. Names of two or more characters go to the table
			// above.
			if (stroke.Length == 1)
			{
				char c = stroke[0];
				short scan = VkKeyScan(c);
				kc = (VirtualKeyCode)(scan & 0xff);
				found = scan != -1;
			}
			else
			{
				found = _special_to_vk_code(stroke, out kc);
			}
			return found;
		}
		public override void Run()
		{
			Trace.WriteLine("run " + this.Parameter);
			// Parameter is parsed first so the flags and key match the stored text before any key
			// codes are built.
			this.ParseParameter();
			List<VirtualKeyCode> modifier = new List<VirtualKeyCode>();
			// Modifiers are gathered in the order ALT (MENU), CTRL, SHIFT, WINDOWS, which differs
			// from the text order GetModifierPart writes.
			if (_has_modifier_alt)
			{
				modifier.Add( VirtualKeyCode.MENU );
			}
			if (_has_modifier_ctrl)
			{
				modifier.Add(VirtualKeyCode.CONTROL);
			}
			if (_has_modifier_shift)
			{
				modifier.Add(VirtualKeyCode.SHIFT);
			}
			if (_has_modifier_windows_or_command)
			{
				modifier.Add(VirtualKeyCode.LWIN);
			}
			Trace.WriteLine("Num of modifier = " + modifier.Count);
			List<VirtualKeyCode> key = new List<VirtualKeyCode>();
			VirtualKeyCode kc;
			// An empty _keyStroke has length 0, takes the table path, matches nothing and leaves
			// the key list empty.
			if (_to_vk_code(_keyStroke, out kc))
			{
				key.Add(kc);
			} else
			{
				Trace.WriteLine("no key");
			}
			Trace.Write("Modifier = ");
			foreach (VirtualKeyCode kc1 in modifier)
			{
				Trace.Write(kc1.ToString()+" ");
			}
			Trace.Write("Key = ");
			foreach (VirtualKeyCode kc1 in key)
			{
				Trace.Write(kc1.ToString() + " ");
			}
			Trace.WriteLine("");
			InputSimulator sim = new InputSimulator();
			// Empty lists are passed as null rather than as empty arrays. "CONTROL C" sends
			// CONTROL with the C key, and a lone "F5" sends F5 with no modifiers.
			sim.Keyboard.ModifiedKeyStroke(modifier.Count > 0 ? modifier.ToArray() : null, key.Count > 0 ? key.ToArray() : null );
		}

		/// <summary>
		/// Writes each set modifier and a space in the fixed order CONTROL, SHIFT, ALT, WINDOWS, so
		/// "ALT CONTROL X" rebuilds as "CONTROL ALT X".
		/// </summary>
		private string GetModifierPart()
		{
			string output = "";
			if (_has_modifier_ctrl)
			{
				output += "CONTROL ";
			}
			if (_has_modifier_shift)
			{
				output += "SHIFT ";
			}
			if (_has_modifier_alt)
			{
				output += "ALT ";
			}
			if (_has_modifier_windows_or_command)
			{
				output += "WINDOWS ";
			}
			return output;
		}

		/// <summary>
		/// Counts flags, not tokens, so a modifier named twice counts once.
		/// </summary>
		public int GetModifierNum()
		{
			int num_of_modifier = 0;
			if (_has_modifier_ctrl)
			{
				num_of_modifier++;
			}
			if (_has_modifier_shift)
			{
				num_of_modifier++;
			}
			if (_has_modifier_alt)
			{
				num_of_modifier++;
			}
			if (_has_modifier_windows_or_command)
			{
				num_of_modifier++;
			}
			Trace.WriteLine("GetModifierNum = " + num_of_modifier);
			return num_of_modifier;
		}

		/// <summary>
		/// Names other than the four modifier words leave the flags untouched, which lets
		/// ParseParameter pass every token here, the key included. Flags are cleared only by
		/// ParseParameter. Each call rewrites Parameter through SynParameter.
		/// </summary>
		public void AddModifier(string modifier)
		{
			if (modifier.Equals("CONTROL"))
			{
				_has_modifier_ctrl = true;
			} else if (modifier.Equals("SHIFT"))
			{
				_has_modifier_shift = true;
			} else if (modifier.Equals("ALT"))
			{
				_has_modifier_alt = true;
			} else if (modifier.Equals("WINDOWS") || modifier.Equals("COMMAND"))
			{
				_has_modifier_windows_or_command = true;
			}

			SynParameter();
		}

		public void AddKeyStroke(string keyStroke)
		{
			// Replaces any earlier key, then rebuilds Parameter with the current modifiers.
			_keyStroke = keyStroke;
			SynParameter();
			Trace.WriteLine("Add key " + keyStroke + " Parameter = " + Parameter);
		}

		private string GetKeyStrokePart()
		{
			return _keyStroke;
		}

		/// <summary>
		/// Parameter becomes the modifier part plus the key: ctrl and shift flags with key "F5"
		/// give "CONTROL SHIFT F5", and with no key the text ends in a space.
		/// </summary>
		public void SynParameter()
		{
			Parameter = GetModifierPart();
			Parameter += GetKeyStrokePart();
		}

		/// <summary>
		/// Reverses SynParameter. The flags are cleared, every token goes to AddModifier, and the
		/// key is taken as the token right after the modifiers: "CONTROL SHIFT F5" sets two flags,
		/// so tokens[2] is "F5". The position comes from the count of set flags, so it lands on the
		/// key only when each modifier appears once and before the key.
		/// </summary>
		public void ParseParameter()
		{
			Trace.WriteLine("ParseParameter : " + this.Parameter);
			// Flags from an earlier parameter would shift the key's position and add modifiers
			// the text no longer has.
			_has_modifier_ctrl = false;
			_has_modifier_alt = false;
			_has_modifier_shift = false;
			_has_modifier_windows_or_command = false;
			string[] tokens = this.Parameter.Split(" ");
			int index = 0;
			foreach (string token in tokens)
			{
				Trace.WriteLine("token[" + index + "] : " + token);
				AddModifier(token);
				index++;
			}
			int num_of_modifier = GetModifierNum();
			// A trailing space, as SynParameter leaves when no key is set, gives an empty last
			// token that becomes the key. A parameter of only modifiers with no trailing space,
			// such as "CONTROL", indexes past the end and throws IndexOutOfRangeException.
			string stroke = tokens[num_of_modifier];
			AddKeyStroke(stroke);
		}

		/// <summary>
		/// Always succeeds. It writes a header line with the stored Parameter, then the same
		/// shortcut rebuilt from the flags and key in the fixed modifier order.
		/// </summary>
		public override bool ConstructConfigScript()
		{
			string parameter = "";
			ClearScript();
			InsertConfigScriptLine("ACT 5 " + this.Parameter);
			parameter += GetModifierPart();
			parameter += GetKeyStrokePart();
			InsertConfigScriptLine(parameter);
			PrintConfigScript();
			return true;
		}

		/// <summary>
		/// Always succeeds; the device script holds the stored Parameter text as it is.
		/// </summary>
		public override bool ConstructDeviceScript()
		{
			ClearDeviceScript();
			Trace.WriteLine("Device Script : " + this.Parameter);
			InsertDeviceScriptLine(this.Parameter);
			PrintDeviceScript();
			return true;
		}

		/// <summary>
		/// Only stores the text; the flags and key update when ParseParameter runs, which Run does
		/// first.
		/// </summary>
		public override void SetParameter(string p)
		{
			base.SetParameter(p);
		}
	}
}
