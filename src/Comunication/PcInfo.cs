/*
 * Holds the status JSON meant for the device and writes it to a serial port as "pcs", then a
 * two-byte length (high byte first), then the text. The first OnSentPcInfo call builds and sends
 * the current time in the time zone from the settings. Later calls send only when SetDataReady,
 * called by the pipe service, has stored new JSON since the last send. All state is static, so it
 * is shared by every port and device.
 */
using ObdaRia.Communication;
using ObdaRia.ModelView;
using System;
using System.IO.Ports;
using System.Text.Json;
using System.Text.Json.Serialization;



namespace ObdaRia.Comunication
{
    public class PcInfo
    {
        private static bool FirstCall = true;

        /// <summary>
        /// JsonInclude makes the public field cmd part of the output; System.Text.Json skips fields
        /// by default, and without it the JSON would carry only time.
        /// </summary>
        private class PcStatusOnlyTime
        {
            [JsonInclude]
            public long time { get; set; }

            public void reset()
            {
                time = 0;
            }

            [JsonInclude]
            public int cmd = 1230;
        }
        private static PcStatusOnlyTime pcTime = new PcStatusOnlyTime();

        /// <summary>
        /// Converts the current time to the zone named by Settings.TzId and returns that wall-clock
        /// time as Unix seconds. An unknown zone is logged and returns 0.
        /// </summary>
        static private long GetUnixTime()
        {
            long unixTimeStamp = 0;
            DateTime currentTime = System.DateTime.Now;

            Settings st = new Settings();

            st.Load();
            try
            {
                DateTime localTime = TimeZoneInfo.ConvertTimeBySystemTimeZoneId(currentTime, st.TzId);
                // The zone's wall-clock time is sent as if it were UTC; without the kind set to
                // UTC the cast would apply this machine's own offset.
                unixTimeStamp = ((DateTimeOffset)DateTime.SpecifyKind(localTime, DateTimeKind.Utc)).ToUnixTimeSeconds();
            }
            catch (TimeZoneNotFoundException)
            {
                DevicePort.WriteLog("TimeZoneNotFoundException : " + st.TzId);
            }

            return unixTimeStamp;
        }

        static private string PcInfoJsonString;

        static private bool _data_ready = false;

        static public string GetTimeOnlyJsonString()
        {
            pcTime.time = GetUnixTime();

            return JsonSerializer.Serialize(pcTime);
        }

        /// <summary>
        /// The length counts characters in the string: a 300-character string gives the bytes 1 and
        /// 44. Nothing is written unless the port is open, and write errors are only logged.
        /// </summary>
        public static void Send(SerialPort COMport)
        {
            System.Diagnostics.Trace.WriteLine("Send " + PcInfoJsonString);

            int s = PcInfoJsonString.Length;
            byte[] length = new byte[2];
            length[0] = (byte)(s / 256);
            length[1] = (byte)(s % 256);
            if (COMport != null && COMport.IsOpen)
            {
                try
                {
                    COMport.Write("pcs");
                    COMport.Write(length, 0, 2);
                    COMport.Write(PcInfoJsonString);
                }
                catch (Exception ex)
                {
                    DevicePort.WriteLog("write pcs info exception : " + ex.Message);

                }
            }
        }
        public static void SetDataReady(string pcInfoJsonString)
        {
            PcInfoJsonString = pcInfoJsonString;
            _data_ready = true;
        }
        /// <summary>
        /// After the first call, _data_ready is cleared once the data is sent, so each message
        /// stored by SetDataReady goes out once.
        /// </summary>
        public static void OnSentPcInfo(SerialPort COMport)
        {
            if (FirstCall)
            {
                PcInfoJsonString = GetTimeOnlyJsonString();
                Send(COMport);
                FirstCall = false;
            }
            else
            {
                if (_data_ready)
                {
                    // Cleared before sending, so JSON stored by SetDataReady during Send goes out
                    // on the next call.
                    _data_ready = false;
                    Send(COMport);
                }
            }

        }
    }
}
