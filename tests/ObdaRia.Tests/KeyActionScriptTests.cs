/*
 * The rules the saved key files rest on: each action's SetParameter, ConstructConfigScript and
 * ConstructDeviceScript, and Run on a value it refuses.
 */
using ObdaRia.Model;
using Xunit;

namespace ObdaRia.Tests
{
    public class KeyActionScriptTests
    {
        [Fact]
        public void TextWithAndWithoutTrailingEnter()
        {
            var plain = new TextAction("text");
            plain.SetParameter("Hello");
            Assert.True(plain.ConstructConfigScript());
            Assert.True(plain.ConstructDeviceScript());
            Assert.Equal("ACT 4 Hello\nSTRING Hello\n", plain.ConfigScript);
            Assert.Equal("STRING Hello\n", plain.DeviceScript);
            Assert.False(plain.ParameterCheckboxChecked);

            var withEnter = new TextAction("text");
            withEnter.SetParameter("Hello ENTER");
            Assert.True(withEnter.ParameterCheckboxChecked);
            Assert.True(withEnter.ConstructConfigScript());
            Assert.True(withEnter.ConstructDeviceScript());
            Assert.Equal("ACT 4 Hello ENTER\nSTRING Hello\nENTER\n", withEnter.ConfigScript);
            Assert.Equal("STRING Hello\nENTER\n", withEnter.DeviceScript);
        }

        [Fact]
        public void ShortcutIsParsedAndWrittenBackInFixedOrder()
        {
            var shortcut = new ShortcutAction("shortcut");
            shortcut.SetParameter("ALT CONTROL X");
            shortcut.ParseParameter();
            Assert.Equal("CONTROL ALT X", shortcut.Parameter);
            Assert.True(shortcut.ConstructConfigScript());
            Assert.Equal("ACT 5 CONTROL ALT X\nCONTROL ALT X\n", shortcut.ConfigScript);

            shortcut.AddModifier("SHIFT");
            shortcut.AddKeyStroke("F5");
            Assert.Equal("CONTROL SHIFT ALT F5", shortcut.Parameter);

            // Typed over with other modifiers, the text is parsed afresh.
            shortcut.SetParameter("WINDOWS D");
            shortcut.ParseParameter();
            Assert.Equal("WINDOWS D", shortcut.Parameter);
        }

        [Fact]
        public void MouseMoveWithDrag()
        {
            var move = new MouseMoveAction("mousemove");
            move.SetParameter("100 200 DRAG");
            Assert.True(move.ParameterCheckboxChecked);
            Assert.True(move.ConstructConfigScript());
            Assert.Equal("ACT 8 100 200 DRAG\n", move.ConfigScript);

            var single = new MouseMoveAction("mousemove");
            single.SetParameter("100");
            Assert.False(single.ConstructConfigScript());
        }

        [Fact]
        public void DelayIsWritten()
        {
            var delay = new DelayAction("delay");
            delay.SetParameter("500");
            Assert.True(delay.ConstructConfigScript());
            Assert.True(delay.ConstructDeviceScript());
            Assert.Equal("ACT 7 500\nDelay 500\n", delay.ConfigScript);
            Assert.Equal("DELAY 500\n", delay.DeviceScript);

            var notNumber = new DelayAction("delay");
            notNumber.SetParameter("soon");
            Assert.False(notNumber.ConstructConfigScript());

            var negative = new DelayAction("delay");
            negative.SetParameter("-5");
            Assert.False(negative.ConstructConfigScript());
            negative.Run();
        }

        [Fact]
        public void CloseAppClosesTheProgramAndReadsBackAsClose()
        {
            var close = new CloseAppAction("close");
            close.SetParameter("C:\\Tools\\x.exe");
            Assert.True(close.ConstructConfigScript());
            Assert.Equal("ACT 6 C:\\Tools\\x.exe\nWINDOWS\nDelay 100\nSTRING taskkill /IM x.exe\nENTER\n", close.ConfigScript);
            Assert.IsType<CloseAppAction>(KeyCfg.CreateActionAccordingly(close.ConfigScript[4]));
        }

        [Fact]
        public void InvalidParametersAreRefused()
        {
            var website = new AccessWebSiteAction("website");
            website.SetParameter("localhost");
            Assert.False(website.ConstructConfigScript());

            var cmd = new CmdAction("cmd");
            cmd.SetParameter("");
            Assert.False(cmd.ConstructConfigScript());

            // A control action with nothing picked does nothing when run.
            new ControlAction("control").Run();
        }
    }
}
