/*
 * Moves the cursor to an absolute screen position, optionally as a left-button drag. The Parameter
 * is "x y" or "x y DRAG", and SetParameter derives the DragModeOn flag and the checkbox from it.
 * ConstructConfigScript writes the Parameter out. Run parses the coordinates, presses the left
 * button through user32 mouse_event when dragging, moves with InputSimulator, then releases.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using WindowsInput;
using WindowsInput.Native;

namespace ObdaRia.Model
{
	class MouseMoveAction : KeyAction
	{
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Auto, CallingConvention = System.Runtime.InteropServices.CallingConvention.StdCall)]
        public static extern void mouse_event(uint dwFlags, uint dx, uint dy, uint cButtons, uint dwExtraInfo);
        
        /// <summary>
        /// With only button flags, mouse_event ignores dx and dy, so passing the cursor position
        /// presses or releases the button where the cursor already is.
        /// </summary>
        public void DoMouseEvent(uint EVT)
        {
            uint X = (uint)System.Windows.Forms.Cursor.Position.X;
            uint Y = (uint)System.Windows.Forms.Cursor.Position.Y;
            mouse_event(EVT, X, Y, 0, 0);
        }

        /// <summary>
        /// Win32 mouse_event button flags; Run sends only the left pair.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x02;
        private const int MOUSEEVENTF_LEFTUP = 0x04;
        private const int MOUSEEVENTF_RIGHTDOWN = 0x08;
        private const int MOUSEEVENTF_RIGHTUP = 0x10;
        
        private bool DragModeOn = false;
        public const string DRAG_MODE_KEY_WORD = "DRAG";
        
        public MouseMoveAction(string name) : base(name)
		{
			KeyActionType = type_mouse_move;
			Name = Properties.Resource.ActionMoveMouse;
			ParameterTitle = Properties.Resource.MMTitle;
			ParameterShowButton = false;
			ParameterHint = Properties.Resource.MMHint;

			ParameterShowCheckbox = true;
			ParameterCheckboxContent = Properties.Resource.MMCheckBotContent;
		}

		public bool isParameterValid()
		{
			// Needs a space, so at least two tokens; whether they are numbers is left to
			// ParseParameter.
			return Parameter?.Length > 0 && Parameter.Contains(' ');
		}

		public override bool ConstructConfigScript()
		{
			if (isParameterValid())
			{
				ClearScript();
				InsertConfigScriptLine("ACT 8 " + Parameter);
				PrintConfigScript();
				return true;
			}
			Trace.WriteLine("invalid parameter ： " + Parameter);
			return false;
		}

        /// <summary>
        /// Splits on single spaces: "100 200 DRAG" gives x 100 and y 200 and sets DragModeOn. A
        /// third token other than DRAG leaves the flag as it was. Four or more tokens, or a
        /// non-numeric x or y, return false.
        /// </summary>
        private bool ParseParameter(out int x, out int y)
        {
            x = 0;
            y = 0;
            if (Parameter?.Length > 0 && Parameter.Contains(' '))
            {
                string[] tokens = Parameter.Split(" ");
                Trace.WriteLine("token len = " + tokens.Length);
                if (tokens.Length == 2)
                {
                    return Int32.TryParse(tokens[0], out x) && Int32.TryParse(tokens[1], out y);
                }
                else if (tokens.Length == 3)
                {
                    Trace.WriteLine(tokens[0] + tokens[1] + tokens[2]);
                    if (!Int32.TryParse(tokens[0], out x) || !Int32.TryParse(tokens[1], out y))
                    {
                        return false;
                    }
                    if (tokens[2].Equals(DRAG_MODE_KEY_WORD))
                    {
                        DragModeOn = true;
                    }
                    return true;
                }
            }
            return false;
        }

        public void MoveMouse(InputSimulator sim, double xpos, double ypos)
        {
            int width = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width;
            int height = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Height;


            // Scales pixels to the 0 to 65535 absolute range that MoveMouseTo takes, measured
            // against the primary screen only. For example, x 960 on a 1920-wide screen gives 960
            // * 65535 / 1920 = 32767.5, about mid-screen.
            double dx = xpos * 65535 / width;
            double dy = ypos * 65535 / height;
            sim.Mouse.MoveMouseTo(dx, dy);
        }

        public override void Run()
        {
            
            InputSimulator sim = new InputSimulator();

            int x, y;
            if (ParseParameter(out x, out y))
            {
                Trace.WriteLine("Mouse move to : " + x + "," + y + (DragModeOn ? " drag" : " no drag"));
                // The button goes down before the move and up after it, so the move happens with
                // the left button held.
                if (DragModeOn)
                {
                    DoMouseEvent(MOUSEEVENTF_LEFTDOWN);
                }
                MoveMouse(sim, x, y);
                if (DragModeOn)
                {
                    DoMouseEvent(MOUSEEVENTF_LEFTUP); // Now the left button is released                   
                }
            }
            else
            {
                Trace.WriteLine("invalid parameter : " + Parameter);
            }
        }

        public override void SetParameter(string p)
        {
            base.SetParameter(p);
            // 参数里有 DRAG 字符串
            DragModeOn = Parameter.Contains(DRAG_MODE_KEY_WORD);

            if (DragModeOn)
            {
                ParameterCheckboxChecked = true;
            }
            Trace.WriteLine("ParameterCheckboxChecked = " + ParameterCheckboxChecked);
            
        }

    }
}
