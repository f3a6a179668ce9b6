/*
 * Runs a serial link to the keypad on two background threads and provides per-user folder helpers.
 * DevicePort owns one SerialPort built from the device's Com name. A write thread sends whatever
 * buffer Write has handed over through a one-slot flag, and a read thread reopens the port when it
 * is down and turns each received line into calls on the shared Device object. Connecting starts a
 * query chain driven by the replies: type, then version and profile count, then id and
 * authentication unless the type and version rule skips them, then key configs. Utilities resolves
 * the install and user data folders, seeds user data from bundled defaults without overwriting
 * anything, and opens folders in Explorer.
 */
using System;
using System.IO;
using System.Text;
using System.IO.Ports;
using System.Threading;
using System.Windows;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using ObdaRia.Comunication;
using ObdaRia.Model;
using ObdaRia.Properties;
using System.Diagnostics;

namespace ObdaRia.Communication
{
    public class DevicePort
    {
        /// <summary>
        /// Null when the device has no Com name; every use checks for that before touching it.
        /// </summary>
        SerialPort _port;

        Device _device;

        /// <summary>
        /// Both thread loops run until _stopped and only touch the port while _connected is true
        /// and the port is open.
        /// </summary>
        Thread _tx_trd;

        Thread _rx_trd;

        /// <summary>
        /// Gate read by both threads; set only through SetSerialConnectionStatus or stop.
        /// </summary>
        bool _connected = false;

        /// <summary>
        /// Once true the thread loops exit; nothing resets it, so a stopped DevicePort cannot be
        /// restarted.
        /// </summary>
        bool _stopped = false;

        /// <summary>
        /// One-slot handoff flag: Write sets it after filling _contentToWrite, and WriteTask clears
        /// it after sending, so at most one buffer is ever pending.
        /// </summary>
        public bool _hasSomethingToWrite = false;

        bool _isChinese = true;

        /// <summary>
        /// Mirrors the link state onto the device. Clearing Version to 0 also stops WriteTask's
        /// idle PcInfo sends, and emptying Id means a reconnect must fetch it again. Connecting
        /// starts the handshake with a device type query, whose 'e' reply ReadTask handles.
        /// </summary>
        public void SetSerialConnectionStatus(bool connected)
        {
            _connected = connected;
            _device.Connected = connected;
            if (!connected)
            {
                WriteLog("SetSerialConnectionStatus:false");
                _device.Version = 0;
                _device.Id = "";
            }
            else
            {
                _device.QuereDeviceType();
            }
        }

        /// <summary>
        /// Buffer handed from Write to WriteTask; it is replaced, not appended to, on each write.
        /// </summary>
        byte[] _contentToWrite = new byte[0];

        /// <summary>
        /// The port is created before the threads start so both see it; both are background threads
        /// and will not keep the process alive.
        /// </summary>
        public DevicePort(Device device)
        {
            _device = device;
            CreateSerialPort();

            _tx_trd = new Thread(WriteTask);
            _tx_trd.IsBackground = true;
            _tx_trd.Name = "tx";
            _tx_trd.Start();

            _rx_trd = new Thread(ReadTask);
            _rx_trd.IsBackground = true;
            _rx_trd.Start();
        }

        /// <summary>
        /// Blocks the caller, polling every 200 ms, until the previous buffer has been sent, then
        /// publishes the new one. The array is kept by reference, so it should not be changed until
        /// it is sent. While the port stays closed the flag is never cleared, and a second Write
        /// waits until the port opens.
        /// </summary>
        public void Write(byte[] content)
        {
            WriteLog("write begin : " + content.Length + " _hasSomethingToWrite = " + _hasSomethingToWrite.ToString());
            while (_hasSomethingToWrite) Thread.Sleep(200);
            _contentToWrite = content;
            _hasSomethingToWrite = true;
            WriteLog("write finished");
        }

        /// <summary>
        /// Returns true when the port is already open or opens now; showHint decides whether a
        /// failure shows a message box. Only the closed-to-open change calls
        /// SetSerialConnectionStatus(true), so an already open port does not restart the handshake.
        /// </summary>
        bool OpenSerialPort(bool showHint)
        {
            if (_port == null)
            {
                Trace.WriteLine(Environment.CurrentManagedThreadId + " - " + "串口还未创建！");
                return false;
            }
            if (!_port.IsOpen)
            {
                try
                {
                    _port.Open();
                }
                catch
                {
                    if (showHint)
                    {
                        MessageBox.Show(Resource.SerialPortFail + _port.PortName + Resource.SerialPortFailHint);
                    }
                    // A failed open still marks the link down and closes the port, so the next
                    // attempt starts from a closed state.
                    SetSerialConnectionStatus(false);
                    _port.Close();
                    Trace.WriteLine(Environment.CurrentManagedThreadId + " - " + "串口连接失败:" + _port.PortName);
                    WriteLog(Environment.CurrentManagedThreadId + " - " + "串口连接失败:" + _port.PortName);
                    return false;
                }
                SetSerialConnectionStatus(true);
                Trace.WriteLine(Environment.CurrentManagedThreadId + " - " + "串口连接成功:" + _port.PortName);
                WriteLog(Environment.CurrentManagedThreadId + " - " + "串口连接成功:" + _port.PortName);
            }
            return true;
        }
        /// <summary>
        /// Sends the pending buffer on each pass, about every 50 ms while connected, and checks
        /// only once a second while not connected.
        /// </summary>
        void WriteTask()
        {
            while (!_stopped)
            {
                if (_connected && _port != null && _port.IsOpen)
                {
                    if (_hasSomethingToWrite)
                    {
                        try
                        {
                            _port.Write(_contentToWrite, 0, _contentToWrite.Length);
                            Trace.WriteLine("DEV << " + Encoding.UTF8.GetString(_contentToWrite));
                        }
                        catch (Exception e)
                        {
                            Trace.WriteLine("写串口失败:" + e.ToString());
                            WriteLog("写串口失败:" + e.ToString());
                        }

                        // Cleared even when the write threw, so a failed buffer is dropped rather
                        // than retried and a waiting Write can go on.
                        _hasSomethingToWrite = false;
                    }
                    else
                    {
                        // With nothing queued and a known version, PcInfo.OnSentPcInfo is given
                        // the port on every idle pass.
                        if (_device.Version != 0)
                        {
                            PcInfo.OnSentPcInfo(_port);
                        }
                    }
                    Thread.Sleep(50);
                }
                else
                {
                    Thread.Sleep(1000);
                }
            }
            WriteLog("write thread ended.");
        }


        /// <summary>
        /// Reads one line per pass and dispatches on the type letter that RspFromDevice.Parse
        /// returns; while the link is down it tries to reopen the port without a message box
        /// instead.
        /// </summary>
        void ReadTask()
        {
            while (!_stopped)
            {
                if (_connected && _port != null && _port.IsOpen)
                {
                    try
                    {

                        // ReadLine blocks until a newline arrives; with the port's default timeout
                        // it can wait indefinitely.
                        string rxline = _port.ReadLine(); // Read answer by different thread.
                        Trace.WriteLine("DEV >> " + rxline + " len=" + rxline.Length);
                        RspFromDevice rspFromDevice = new();
                        char type = rspFromDevice.Parse(rxline, out string content, out int index, out int value);
                        switch (type)
                        {
                            case 'v':
                                // Int32.Parse throws on a non-numeric version; the catch below
                                // logs it and the reply is lost.
                                _device.Version = Int32.Parse(content);
                                // A type starting with '1' and a version below 22 skip the id
                                // query and fetch key configs at once. For example, type "1..."
                                // with version 21 goes straight to GetAllKeyCfgs, while version 22
                                // queries the id, and the 'f' reply fetches the configs later.
                                if (!(_device.Type[0] == '1' && _device.Version < 22))
                                {
                                    _device.QuereDeviceId();
                                }
                                else
                                {
                                    WriteLog("Did not queue device id ver = " + _device.Version);
                                    _device.GetAllKeyCfgs();
                                }
                                break;
                            case 'a':
                                _device.GetActiveKey()?.OnGotAlias(content);
                                break;
                            case 'b':
                                _device.GetActiveKey()?.OnGotAlias("");
                                break;
                            case 'd':
                                // The 'd' line holds the first part of a script. The rest is
                                // read until the port stays quiet for 100 ms, so lines still on
                                // their way are included, and joined to it with a newline.
                                string script = _port.ReadExisting();
                                Thread.Sleep(100);
                                while (_port.BytesToRead > 0)
                                {
                                    script += _port.ReadExisting();
                                    Thread.Sleep(100);
                                }
                                _device.GetActiveKey()?.OnGotScript(content + "\n" + script);
                                break;
                            case 'f':
                                // With the id known, authentication and the key configs are
                                // requested.
                                _device.SetId(content);
                                _device.QuereAuthenticateDevice();
                                _device.GetAllKeyCfgs();
                                break;
                            case 'k':
                                _device.GetKey(index, value)?.OnDeviceKeyDown();
                                break;
                            case 'e':
                                // Start of the handshake chain: the type reply triggers the
                                // version and profile count queries.
                                _device.SetType(content);
                                _device.QuereVersion();
                                _device.QuereCurrentProfileNum();
                                break;
                            case 'g':
                                // The authentication message is shown only when Authenticate fails
                                // and the type's first character is not a wireless dongle type.
                                if (!_device.Authenticate(content) && !Device.IsWirelessDongleType(_device.Type[0]))
                                {
                                    MessageBox.Show(Properties.Resource.AuthFailedContent, Properties.Resource.AuthFailedCaption, MessageBoxButton.OK, MessageBoxImage.Hand, MessageBoxResult.Yes);
                                }
                                break;
                            case 'n':
                                // A non-numeric profile count is ignored.
                                if (int.TryParse(content, out int num_of_profiles))
                                {
                                    Trace.WriteLine("Got profile num : " + num_of_profiles);
                                    _device.OnNumOfProfilesGotFromDevice(num_of_profiles);
                                }
                                break;

                        }

                    }
                    catch (Exception e)
                    {
                        // Any failure while reading or handling a line is logged and the loop goes
                        // on, so one bad reply does not stop the thread.
                        WriteLog("exception : " + e.Message);
                        Trace.WriteLine(Environment.CurrentManagedThreadId + " - " + "读串口失败:" + _port.PortName);
                        WriteLog(Environment.CurrentManagedThreadId + " - " + "读串口失败:" + _port.PortName);
                    }
                }
                else
                {
                    // Reconnect timing: 500 ms, then a silent open, 3 s more on failure, then the
                    // shared 500 ms below, so roughly one attempt every 4 s while the port cannot
                    // open.
                    Thread.Sleep(500);
                    if (!OpenSerialPort(/*no hint*/false))
                    {
                        Thread.Sleep(3000);
                    }
                }
                // Also paces reading while connected: each handled line is followed by a 500 ms
                // pause.
                Thread.Sleep(500);
            }
        }


        /// <summary>
        /// Holds a port name and a PID string exactly as given.
        /// </summary>
        public class UsbPortInfo
        {
            public String Com;
            public String PID;

            public UsbPortInfo(string com, string pID)
            {
                Com = com;
                PID = pID;
            }
        }

        /// <summary>
        /// Static so the threads and callers without an instance can log; output goes only to
        /// Trace.
        /// </summary>
        public static void WriteLog(String content)
        {
            Trace.WriteLine("WriteLog : " + content);
        }
        /// <summary>
        /// Without a Com name no port exists and OpenSerialPort keeps returning false. The encoding
        /// applies to the string reads (ReadLine, ReadExisting); Write sends raw bytes.
        /// </summary>
        public void CreateSerialPort()
        {
            if (_device.Com == null)
                return;
            _port = new SerialPort(_device.Com, 460800);
            _port.Encoding = Encoding.GetEncoding("UTF-8");
            Trace.WriteLine(Environment.CurrentManagedThreadId + " - " + "Create Serial Port : " + _device.Com);
        }
        public string GetDevicePath()
        {
            return _device.GetDevicePath();
        }
        /// <summary>
        /// Closes the port first, which makes a read blocked in ReadTask throw and end, then clears
        /// the flags so both loops exit, and waits for both threads. WriteTask may take up to a
        /// second to notice.
        /// </summary>
        public void stop()
        {
            WriteLog("停止发送接收线程");
            _port?.Close();
            _connected = false;
            _stopped = true;
            try
            {
                _tx_trd?.Join();
                _rx_trd?.Join();
            }
            catch (Exception e)
            {

            }
        }
    }

    /// <summary>
    /// Folder helpers for user data, the install location and Explorer.
    /// </summary>
    internal static class Utilities
    {
        /// <summary>
        /// Despite its name this returns the per-user data folder, creating it if needed: the local
        /// application data folder first, then roaming application data, then the temp folder. The
        /// temp fallback is not inside a try, so a failure there reaches the caller.
        /// </summary>
        public static string GetExecutableDir()
        {
            // Use a writable per-user folder for downloaded presets/settings.
            // Note: Program Files is read-only without admin rights.
            try
            {
                string root =
                    Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "NexMacro_Config");
                if (!Directory.Exists(root))
                {
                    Directory.CreateDirectory(root);
                }
                return root;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("GetExecutableDir LocalApplicationData failed: " + ex);
                try
                {
                    string fallback = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "NexMacro_Config");
                    Directory.CreateDirectory(fallback);
                    return fallback;
                }
                catch (Exception ex2)
                {
                    Trace.WriteLine("GetExecutableDir ApplicationData fallback failed: " + ex2);
                    // Last resort: temp folder so app still runs (settings won't persist).
                    string temp = Path.Combine(Path.GetTempPath(), "NexMacro_Config");
                    Directory.CreateDirectory(temp);
                    return temp;
                }
            }
        }

        /// <summary>
        /// Folder of the executing assembly, or the current directory if it cannot be determined.
        /// </summary>
        public static string GetInstallDir()
        {
            // Cuts at the last backslash, so C:\App\Tool.dll gives C:\App. With no backslash after
            // the first character, as with an empty location, the current directory is returned.
            string? location = Assembly.GetExecutingAssembly().Location;
            int index = location.LastIndexOf('\\');
            if (index > 0)
            {
                return location.Substring(0, index);
            }
            return Environment.CurrentDirectory;
        }

        /// <summary>
        /// Copy default files from install dir to user data dir on first run (only missing files).
        /// </summary>
        public static void EnsureUserDefaultsCopied()
        {
            // Two passes: everything under defaults, presets included, goes to the user defaults
            // folder, then defaults\presets also goes to the user presets folder, so each preset
            // lands in both places. Existing destination files are never overwritten, so edited
            // copies survive.
            try
            {
                string installDir = GetInstallDir();
                string defaultsDir = Path.Combine(installDir, "defaults");
                if (!Directory.Exists(defaultsDir))
                {
                    return; // No defaults bundled
                }

                string userDir = GetExecutableDir();
                string presetsDest = Path.Combine(userDir, "defaults");

                // Copy default files if missing
                foreach (string srcFile in Directory.GetFiles(defaultsDir, "*", SearchOption.AllDirectories))
                {
                    // The relative path comes from stripping the source root and leading
                    // separators; for example, C:\App\defaults\sub\a.json gives sub\a.json.
                    string relPath = srcFile.Substring(defaultsDir.Length).TrimStart('\\', '/');
                    string dstFile = Path.Combine(presetsDest, relPath);
                    string dstDir = Path.GetDirectoryName(dstFile) ?? presetsDest;
                    if (!Directory.Exists(dstDir))
                    {
                        Directory.CreateDirectory(dstDir);
                    }
                    if (!File.Exists(dstFile))
                    {
                        try
                        {
                            // A failed copy is logged and the loop moves on to the next file.
                            File.Copy(srcFile, dstFile);
                            Trace.WriteLine("Copied default: " + relPath + " to user data");
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"Failed copying default {relPath}: {ex}");
                        }
                    }
                }

                // Copy preset zips if missing
                string presetsDefaultDir = Path.Combine(defaultsDir, "presets");
                string presetsDest2 = Path.Combine(userDir, "presets");
                if (Directory.Exists(presetsDefaultDir))
                {
                    foreach (string srcFile in Directory.GetFiles(presetsDefaultDir, "*", SearchOption.AllDirectories))
                    {
                        string relPath = srcFile.Substring(presetsDefaultDir.Length).TrimStart('\\', '/');
                        string dstFile = Path.Combine(presetsDest2, relPath);
                        string dstDir = Path.GetDirectoryName(dstFile) ?? presetsDest2;
                        if (!Directory.Exists(dstDir))
                        {
                            Directory.CreateDirectory(dstDir);
                        }
                        if (!File.Exists(dstFile))
                        {
                            try
                            {
                                File.Copy(srcFile, dstFile);
                                Trace.WriteLine("Copied preset: " + relPath + " to presets folder");
                            }
                            catch (Exception ex)
                            {
                                Trace.WriteLine($"Failed copying preset {relPath}: {ex}");
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures outside the per-file copies, such as listing the folders, end the
                // method but are only logged.
                Trace.WriteLine("EnsureUserDefaultsCopied exception: " + ex);
            }
        }

        /// <summary>
        /// Opens a folder (path is full-normalized) using <c>explorer.exe</c>.
        /// </summary>
        public static bool TryOpenFolderInExplorer(string folderPath, out string errorMessage)
        {
            // errorMessage stays empty on success.
            errorMessage = string.Empty;
            if (string.IsNullOrWhiteSpace(folderPath))
            {
                errorMessage = "Path is empty.";
                return false;
            }
            try
            {
                // Relative paths resolve against the current directory; malformed paths throw and
                // are reported through the catch.
                string full = Path.GetFullPath(folderPath);
                if (!Directory.Exists(full))
                {
                    errorMessage = "Folder does not exist: " + full;
                    return false;
                }

                // The path is quoted so spaces survive; true means the process started, not that a
                // window opened.
                System.Diagnostics.Process.Start(
                    new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + full + "\"",
                        UseShellExecute = true
                    });
                return true;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }

    }
}
