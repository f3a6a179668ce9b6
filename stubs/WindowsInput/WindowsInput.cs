/*
 * Stand-in for the InputSimulator package, which NuGet does not serve here. Only the members the
 * program calls: InputSimulator with Keyboard (KeyPress, TextEntry, ModifiedKeyStroke) and Mouse
 * (clicks, wheel, absolute moves). Each call sends real input through user32 SendInput.
 */
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput
{
    public class InputSimulator
    {
        public KeyboardSimulator Keyboard { get; } = new KeyboardSimulator();

        public MouseSimulator Mouse { get; } = new MouseSimulator();
    }

    public class KeyboardSimulator
    {
        const uint KEYEVENTF_KEYUP = 0x0002;
        const uint KEYEVENTF_UNICODE = 0x0004;

        public KeyboardSimulator KeyPress(VirtualKeyCode keyCode)
        {
            NativeInput.Send(Key(keyCode, false), Key(keyCode, true));
            return this;
        }

        public KeyboardSimulator TextEntry(string text)
        {
            var inputs = new List<NativeInput.INPUT>();
            foreach (char c in text)
            {
                inputs.Add(NativeInput.Keyboard(0, c, KEYEVENTF_UNICODE));
                inputs.Add(NativeInput.Keyboard(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP));
            }
            NativeInput.Send(inputs.ToArray());
            return this;
        }

        // Holds the modifiers down, presses and releases each key, then releases the modifiers
        // in reverse order. Either list may be null.
        public KeyboardSimulator ModifiedKeyStroke(IEnumerable<VirtualKeyCode> modifierKeyCodes, IEnumerable<VirtualKeyCode> keyCodes)
        {
            var modifiers = modifierKeyCodes?.ToList() ?? new List<VirtualKeyCode>();
            var inputs = modifiers.Select(m => Key(m, false)).ToList();
            foreach (var k in keyCodes ?? Enumerable.Empty<VirtualKeyCode>())
            {
                inputs.Add(Key(k, false));
                inputs.Add(Key(k, true));
            }
            inputs.AddRange(Enumerable.Reverse(modifiers).Select(m => Key(m, true)));
            NativeInput.Send(inputs.ToArray());
            return this;
        }

        static NativeInput.INPUT Key(VirtualKeyCode keyCode, bool up)
        {
            return NativeInput.Keyboard((ushort)keyCode, 0, up ? KEYEVENTF_KEYUP : 0);
        }
    }

    public class MouseSimulator
    {
        const uint MOVE = 0x0001, LEFTDOWN = 0x0002, LEFTUP = 0x0004, RIGHTDOWN = 0x0008, RIGHTUP = 0x0010;
        const uint MIDDLEDOWN = 0x0020, MIDDLEUP = 0x0040, WHEEL = 0x0800, ABSOLUTE = 0x8000;
        const int WHEEL_DELTA = 120;

        public MouseSimulator LeftButtonClick()
        {
            NativeInput.Send(NativeInput.Mouse(0, 0, 0, LEFTDOWN), NativeInput.Mouse(0, 0, 0, LEFTUP));
            return this;
        }

        public MouseSimulator LeftButtonDoubleClick()
        {
            LeftButtonClick();
            return LeftButtonClick();
        }

        public MouseSimulator RightButtonClick()
        {
            NativeInput.Send(NativeInput.Mouse(0, 0, 0, RIGHTDOWN), NativeInput.Mouse(0, 0, 0, RIGHTUP));
            return this;
        }

        public MouseSimulator MiddleButtonClick()
        {
            NativeInput.Send(NativeInput.Mouse(0, 0, 0, MIDDLEDOWN), NativeInput.Mouse(0, 0, 0, MIDDLEUP));
            return this;
        }

        // Positive steps scroll up, one step being one wheel notch.
        public MouseSimulator VerticalScroll(int scrollAmountInClicks)
        {
            NativeInput.Send(NativeInput.Mouse(0, 0, scrollAmountInClicks * WHEEL_DELTA, WHEEL));
            return this;
        }

        // Coordinates run from 0 to 65535 across the primary screen.
        public MouseSimulator MoveMouseTo(double absoluteX, double absoluteY)
        {
            NativeInput.Send(NativeInput.Mouse((int)Math.Truncate(absoluteX), (int)Math.Truncate(absoluteY), 0, MOVE | ABSOLUTE));
            return this;
        }
    }

    static class NativeInput
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct KEYBDINPUT
        {
            public ushort wVk;
            public ushort wScan;
            public uint dwFlags;
            public uint time;
            public IntPtr dwExtraInfo;
        }

        // MOUSEINPUT is the largest member of the native union, so it sets the size.
        [StructLayout(LayoutKind.Explicit)]
        internal struct InputUnion
        {
            [FieldOffset(0)] public MOUSEINPUT mi;
            [FieldOffset(0)] public KEYBDINPUT ki;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct INPUT
        {
            public uint type;
            public InputUnion u;
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

        internal static INPUT Keyboard(ushort vk, ushort scan, uint flags)
        {
            return new INPUT { type = 1, u = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = scan, dwFlags = flags } } };
        }

        internal static INPUT Mouse(int dx, int dy, int data, uint flags)
        {
            return new INPUT { type = 0, u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, mouseData = data, dwFlags = flags } } };
        }

        internal static void Send(params INPUT[] inputs)
        {
            if (inputs.Length > 0)
            {
                SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
            }
        }
    }
}
