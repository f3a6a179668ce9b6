/*
 * Turns the key's parameter text into keystrokes and into two script forms, a config script and a
 * device script. An optional trailing ENTER keyword becomes a separate Return press or ENTER line.
 * ParseParameter is the one place that splits the text from that keyword, so Run and both script
 * builders always agree on where the text ends. SetParameter only ever ticks the checkbox; it
 * never clears it.
 */
using System;

using ObdaRia.Properties;

using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
    public class TextAction : KeyAction
    {
        /// <summary>
        /// Matched case-sensitively against the very end of Parameter, so "Hi enter" or "ENTER Hi"
        /// counts as plain text.
        /// </summary>
        public const string END_WITH_ENTER = "ENTER";

        public TextAction(string name) : base(name)
        {
            KeyActionType = KeyAction.type_input_text;
            Name = Resource.ActionInputText;

            ParameterTitle = Resource.ITTitle;
            ParameterShowButton = false;
            ParameterHint = Resource.ITHint;

            ParameterShowCheckbox = true;
            ParameterCheckboxContent = Resource.ITCheckboxContent;

        }

        private void ParseParameter(out string TextWithoutReturn, out bool NeedReturn)
        {
            if (Parameter.EndsWith(END_WITH_ENTER))
            {
                int index = Parameter.LastIndexOf(END_WITH_ENTER);
                // The character just before the keyword is dropped too, as the separator. For "Hi
                // ENTER", index is 3 and Substring(0, 2) gives "Hi". For "ENTER" alone, Math.Max
                // keeps the length at 0, so the text is empty.
                string tmpStr = Parameter.Substring(0, Math.Max(index - 1, 0));
                TextWithoutReturn = tmpStr;
                NeedReturn = true;
                System.Diagnostics.Trace.WriteLine("Parameter_without_enter_keyword = " + tmpStr);
            }
            else
            {
                TextWithoutReturn = Parameter;
                NeedReturn = false;
            }
        }

        public override void Run()
        {
            string textWithoutReturn;
            bool needReturn;
            ParseParameter(out textWithoutReturn, out needReturn);

            InputSimulator sim = new InputSimulator();
            // The text is typed first and Return is pressed only after it, so the Enter lands at
            // the end of the typed text.
            sim.Keyboard.TextEntry(textWithoutReturn);
            if (needReturn)
            {
                sim.Keyboard.KeyPress(VirtualKeyCode.RETURN);
            }
        }



        public override bool ConstructConfigScript()
        {
            // Null or empty Parameter makes the null-conditional comparison false, so nothing is
            // written and false is returned.
            if (Parameter?.Length > 0)
            {
                string textWithoutReturn;
                bool needReturn;
                ParseParameter(out textWithoutReturn, out needReturn);

                // The previous script lines are cleared first, so rebuilding never appends a
                // second copy.
                ClearScript();

                //ACT 4 <文本>
                //ACT 4 Hello, World!

                //STRING <细细的文本，不带动作类型>
                //STRING Hello, World!

                //Append actions to file
                InsertConfigScriptLine("ACT 4 " + Parameter);

                // Unlike the ACT line above, which carries the raw Parameter including any ENTER
                // suffix, this line carries only the stripped text.
                InsertConfigScriptLine("STRING " + textWithoutReturn);

                //有尾部 ENTER
                if (needReturn)
                {
                    InsertConfigScriptLine(END_WITH_ENTER);
                }

                PrintConfigScript();
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("invalid text ： " + Parameter);
                return false;
            }

            return true;
        }

        public override bool ConstructDeviceScript()
        {
            if (Parameter?.Length > 0)
            {
                string textWithoutReturn;
                bool needReturn;
                ParseParameter(out textWithoutReturn, out needReturn);

                ClearDeviceScript();

                //纯文本，不包含特殊字符，如换行
                //STRING <细细的文本>
                //STRING Hello, World!

                //Append actions to file
                InsertDeviceScriptLine("STRING " + textWithoutReturn);

                //有尾部 ENTER
                if (needReturn)
                {
                    // The device script has no ACT line; it holds only the STRING line and the
                    // optional ENTER line.
                    InsertDeviceScriptLine(END_WITH_ENTER);
                }

                PrintDeviceScript();
            }
            else
            {
                System.Diagnostics.Trace.WriteLine("invalid text ： " + Parameter);
                return false;
            }

            return true;
        }

        public override void SetParameter(string p)
        {
            base.SetParameter(p);
            if (Parameter.EndsWith(END_WITH_ENTER))
            {
                // The checkbox is set when the keyword is present but not reset when it is absent,
                // so a checked box stays checked.
                ParameterCheckboxChecked = true;
            }
        }
    }
}
