/*
 * The keypad protocol: the command frames Command2Device builds, the reply lines RspFromDevice
 * classifies and the time PcInfo sends.
 */
using System.Text;
using System.Text.Json;
using ObdaRia.Communication;
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using Xunit;

namespace ObdaRia.Tests
{
    /// <summary>
    /// Checks the keypad protocol from both ends. Outgoing frames are the ASCII header "ebf", one
    /// length byte, then a body made of the command character and its arguments. Incoming text
    /// lines are sorted by Parse into a code and out values. The last test checks the time PcInfo
    /// reports against a fixed zone.
    /// </summary>
    public class ProtocolTests
    {
        /// <summary>
        /// Skips the 4-byte header: the 3 characters "ebf" plus the length byte.
        /// </summary>
        private static string Body(byte[] frame) => Encoding.ASCII.GetString(frame, 4, frame.Length - 4);

        [Fact]
        public void CommandFramesCarryHeaderLengthAndArguments()
        {
            var c2d = new Command2Device();

            byte[] plain = c2d.ConstructCmd(Command2Device.c2d_quere_version);
            Assert.Equal("ebf", Encoding.ASCII.GetString(plain, 0, 3));
            // The length byte counts only the body; here the body "5" is 1 byte.
            Assert.Equal(1, plain[3]);
            Assert.Equal("5", Body(plain));

            // A true flag is written as "1", and numeric arguments are joined with '.'. Text after
            // the numbers follows a ':', as in "21.3:Copy".
            Assert.Equal("h1", Body(c2d.ConstructCmd(Command2Device.c2d_set_bright_theme, true)));
            Assert.Equal("92.5", Body(c2d.ConstructCmd(Command2Device.c2d_change_profile, 2, 5)));
            Assert.Equal("21.3:Copy", Body(c2d.ConstructCmd(Command2Device.c2d_add_alias, 1, 3, "Copy")));
            Assert.Equal("nhome.secret", Body(c2d.ConstructCmd(Command2Device.c2d_upgrade_firmware, "home", "secret")));

            byte[] raw = c2d.ConstructCmd(Command2Device.c2d_add_script, 1, 3, new byte[] { 0, 255, 7 });
            // Raw bytes are appended unchanged after "61.3:", so the length byte is 5 + 3 = 8.
            Assert.Equal(raw.Length - 4, raw[3]);
            Assert.Equal("61.3:", Encoding.ASCII.GetString(raw, 4, 5));
            Assert.Equal(new byte[] { 0, 255, 7 }, raw[^3..]);
        }

        [Fact]
        public void ReplyLinesAreClassified()
        {
            var rsp = new RspFromDevice();

            // The value after "=" is returned with the trailing carriage return dropped.
            Assert.Equal(RspFromDevice.rsp_version, rsp.Parse("v=25\r", out string version, out _, out _));
            Assert.Equal("25", version);

            Assert.Equal(RspFromDevice.rsp_has_script, rsp.Parse("d=TEXT hi", out string script, out _, out _));
            Assert.Equal("TEXT hi", script);

            Assert.Equal(RspFromDevice.cmd_key_down_notification, rsp.Parse("ebf.k.2.5", out _, out int profile, out int key));
            Assert.Equal((2, 5), (profile, key));

            // A line that matches no known reply gives the code '0' and empty content.
            Assert.Equal('0', rsp.Parse("boot done", out string content, out _, out _));
            Assert.Equal("", content);
        }

        [Fact]
        public void TimeIsTheWallClockOfTheSettingsZone()
        {
            // The machine zone is set to New York, so the result can only match Tokyo if the
            // settings zone is used. ClearCachedData makes TimeZoneInfo re-read TZ, and finally
            // restores both.
            string machineZone = Environment.GetEnvironmentVariable("TZ");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            TimeZoneInfo.ClearCachedData();
            try
            {
                var settings = new Settings();
                settings.Load();
                settings.TzId = "Asia/Tokyo";
                settings.Save();

                // Tokyo is UTC+9 with no daylight saving, so the expected value is the Unix
                // seconds plus 32400. The ±5 seconds covers the gap between the two clock reads.
                long tokyoWallClock = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 9 * 3600;
                using JsonDocument json = JsonDocument.Parse(PcInfo.GetTimeOnlyJsonString());
                Assert.InRange(json.RootElement.GetProperty("time").GetInt64(), tokyoWallClock - 5, tokyoWallClock + 5);
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", machineZone);
                TimeZoneInfo.ClearCachedData();
            }
        }
    }
}
