/*
 * Represents one connected keypad as a bindable view model. It holds the identity the device
 * reports (id, type, firmware version, USB PID token), tracks connection and authentication state,
 * and owns 25 Profile objects, of which only the first NumOfProfiles are in use. Commands are
 * built by Command2Device and sent through Write, which drops them unless the DevicePort exists
 * and Connected is true. Authentication needs Id first: QuereAuthenticateDevice computes an
 * HMAC-SHA256 token over the timestamp and Id, and Authenticate compares the device's reply,
 * locates the removable drive, and then queues icon copying on the UI dispatcher. File work goes
 * through the drive root in DriverName: defaults are copied onto the device, and icons and configs
 * are copied back under the executable's folder.
 */
using ObdaRia.Communication;
using ObdaRia.Model;
using ObdaRia.utilities;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;

namespace ObdaRia.Comunication
{
    /// <summary>
    /// Property setters raise OnPropertyChanged only when the value actually changes, so bound
    /// views refresh once per real update.
    /// </summary>
    public class Device : ViewModel
    {
        /// <summary>
        /// Type codes are matched against the first character of Type. After '9' they continue with
        /// 'a' to 'c'. Letters sort above digits in character order, so comparisons such as t &gt;=
        /// '6' in UsesUsbCopyFirmwareUpgrade include every code from '6' through 'c'.
        /// </summary>
        public const char device_type_8_key = '1';
        public const char device_type_wireless_dongle = '2';
        public const char device_type_4_key_wireless = '3';
        public const char device_type_8_key_wireless = '4';
        public const char device_type_single_knob = '5';
        public const char device_type_12_key_2_knob = '6';
        public const char device_type_8_key_v2 = '7';
        public const char device_type_wireless_dongle_v2 = '8';
        public const char device_type_4_key_wireless_v2 = '9';
        public const char device_type_8_key_wireless_v2 = 'a';
        public const char device_type_single_knob_v2 = 'b';
        public const char device_type_4_key = 'c';

        /// <summary>
        /// Compared with the number after the underscore in UsbPidToken. Only this value yields the
        /// safe work mode; anything else, including UsbPidNormalMode or an unreadable token, shows
        /// as normal.
        /// </summary>
        public const int UsbPidSafeMode = 4005;
        public const int UsbPidNormalMode = 4007;

        /// <summary>
        /// Set by Authenticate whether or not the token matched. CheckNotFakeOne uses it to tell a
        /// wrong reply apart from no reply at all.
        /// </summary>
        private bool GotAuthResponseFromDevice = false;
        private string _usbPidToken = "";
        private string _workModeDisplay = "";
        public bool _connected = false;
        public int _version;
        public string _id;
        public string _type;
        public string _name;
        public string _driverName;
        public bool _authenticateResult = false;

        /// <summary>
        /// Expected 32-byte HMAC-SHA256 result, computed when the authentication query is sent.
        /// Authenticate compares the device's reply against its hex form.
        /// </summary>
        public byte[] AuthToken;
        public int NumOfKeys = 8;
        public bool NeedQueueId = false;

        public DevicePort Port;
        /// <summary>
        /// Always 25 slots, allocated in the constructor; NumOfProfiles decides how many of them
        /// count as in use.
        /// </summary>
        private Profile[] profiles;

        /// <summary>
        /// Upper bound for AddProfile and the size of the profiles array.
        /// </summary>
        public const int MAX_PROFILES = 25;
        /// <summary>
        /// Every Profile is created with this many key slots, whatever the device type.
        /// GetSaveKeySlotCountForType returns it for the 12-key-2-knob type and for unknown codes.
        /// </summary>
        public const int MAX_KEY_CONTROLS = 18;

        // Rotate modes: the screen rotations the device accepts.
        public const char rotate_0 = '0';
        /// <summary>
        /// Rotate codes are sent to the device as one-character strings by SetRotate.
        /// </summary>
        public const char rotate_90 = '1';
        public const char rotate_270 = '2';

        /// <summary>
        /// Each layout has an original and a v2 code, and these helpers accept both, so callers
        /// need not list the codes themselves.
        /// </summary>
        public static bool IsWirelessDongleType(char t) =>
            t == device_type_wireless_dongle || t == device_type_wireless_dongle_v2;

        public static bool Is8KeyMacropadType(char t) => t == device_type_8_key || t == device_type_8_key_v2;

        public static bool Is8KeyWirelessType(char t) =>
            t == device_type_8_key_wireless || t == device_type_8_key_wireless_v2;

        public static bool Is4KeyWirelessType(char t) =>
            t == device_type_4_key_wireless || t == device_type_4_key_wireless_v2;

        /// <summary>4-key layout (wireless and wired 4-key types).</summary>
        public static bool Is4KeyLayoutType(char t) => Is4KeyWirelessType(t) || t == device_type_4_key;

        public static bool IsSingleKnobType(char t) =>
            t == device_type_single_knob || t == device_type_single_knob_v2;

        /// <summary>
        /// Only the 8-key wired and 8-key wireless types of both generations, plus the
        /// 12-key-2-knob type, report support for bright and dark themes.
        /// </summary>
        public static bool SupportsBrightDarkThemeType(char t) =>
            Is8KeyMacropadType(t) || Is8KeyWirelessType(t) || t == device_type_12_key_2_knob;

        /// <summary>
        /// Plain character comparison: codes '1' to '5' give false, while '6' to '9' and 'a' to 'c'
        /// give true.
        /// </summary>
        public static bool UsesUsbCopyFirmwareUpgrade(char t) => t >= '6';
        /// <summary>
        /// A 1-based profile number; the default of 0 makes GetActiveProfile return null.
        /// </summary>
        public int ActiveProfileId { get; set; }
        public int ActiveKeyId { get; set; }

        public string Com { get; set; }

        /// <summary>
        /// Full <c>vendor_pid</c> token (e.g. <c>342D_1001</c>).
        /// Separate from <see cref="DriverName"/>. Empty if not read.
        /// </summary>
        public string UsbPidToken
        {
            get => _usbPidToken;
            set
            {
                // Null is stored as an empty string, so TryParseUsbPidNumber never receives null
                // from here.
                var s = value ?? "";
                // Equal values return before notifying. The field starts empty, so the
                // constructor's empty token leaves WorkModeDisplay empty until a real token
                // arrives.
                if (_usbPidToken == s)
                    return;
                _usbPidToken = s;
                OnPropertyChanged(nameof(UsbPidToken));
                RefreshWorkModeDisplay();
            }
        }
        public string WorkModeDisplay
        {
            get => _workModeDisplay;
            private set
            {
                if (_workModeDisplay == value)
                    return;
                _workModeDisplay = value;
                OnPropertyChanged(nameof(WorkModeDisplay));
            }
        }

        private void RefreshWorkModeDisplay()
        {
            // For example, "ABCD_4005" parses to 4005 and shows the safe text, while "ABCD_4007",
            // "ABCD_x" and "" all fall through to the normal text.
            var n = TryParseUsbPidNumber(_usbPidToken);
            if (n == UsbPidSafeMode)
                WorkModeDisplay = Properties.Resource.WorkModeSafe;
            else
                WorkModeDisplay = Properties.Resource.WorkModeNormal;
        }

        /// <summary>
        /// Reads the digits after the first underscore, so "ABCD_4005" yields 4005. Returns null
        /// for blank input, a missing underscore, an underscore as the last character, or a
        /// non-numeric tail such as "ABCD_12x".
        /// </summary>
        private static int? TryParseUsbPidNumber(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
                return null;
            int u = token.IndexOf('_');
            if (u < 0 || u >= token.Length - 1)
                return null;
            // NumberStyles.Integer accepts surrounding whitespace and a leading sign; a null
            // provider means the current culture is used.
            if (int.TryParse(
                    token.AsSpan(u + 1),
                    System.Globalization.NumberStyles.Integer,
                    null,
                    out int code))
                return code;
            return null;
        }

        /// <summary>True when PID is safe mode.</summary>
        public bool IsInUsbSafeMode =>
            TryParseUsbPidNumber(_usbPidToken) == UsbPidSafeMode;

        /// <summary>
        /// A plain auto-property with no change notification of its own; the Connected setter
        /// raises the notification for it.
        /// </summary>
        public string Status { get; set; }

        public bool Connected
        {
            set
            {
                // The localized Status text and both notifications are updated only on a real
                // transition.
                if (_connected != value)
                {
                    _connected = value;
                    Status = _connected ? Properties.Resource.Connected : Properties.Resource.Disconnected;
                    OnPropertyChanged("Status");
                    OnPropertyChanged("Connected");
                }
            }
            get
            {
                return _connected;
            }
        }
        public int Version
        {
            set
            {
                if (_version != value)
                {
                    _version = value;
                    OnPropertyChanged("Version");
                }
            }
            get
            {
                return _version;
            }
        }
        public string Id
        {
            set
            {
                if (_id != value)
                {
                    _id = value;
                    OnPropertyChanged("Id");
                }
            }
            get
            {
                return _id;
            }
        }

        public string Type
        {
            set
            {
                if (_type != value)
                {
                    _type = value;
                    OnPropertyChanged("Type");
                }
            }
            get
            {
                return _type;
            }
        }

        public string Name
        {
            set
            {
                if (_name != value)
                {
                    _name = value;
                    OnPropertyChanged("Name");
                }
            }
            get
            {
                return _name;
            }
        }

        /// <summary>
        /// Root of the device's removable drive as given by DriveInfo.Name, for example "E:\".
        /// Every device file path is built by appending to it, so the trailing separator matters.
        /// </summary>
        public string DriverName
        {
            set
            {
                if (_driverName != value)
                {
                    _driverName = value;
                    OnPropertyChanged("DriverName");
                }
            }
            get
            {
                return _driverName;
            }
        }

        public bool AuthenticateResult
        {
            set
            {
                if (_authenticateResult != value)
                {
                    _authenticateResult = value;
                    OnPropertyChanged("AuthenticateResult");
                }
            }
            get
            {
                return _authenticateResult;
            }
        }
        /// <summary>
        /// Returns DriverName unchanged; it may be null or empty until the constructor or
        /// FindDeviceVolume sets it.
        /// </summary>
        public string GetDevicePath()
        {
            return DriverName;
        }
        /// <summary>
        /// Returns free space only for a ready removable drive of at most 3,200,000 bytes whose
        /// name equals DriverName. Every other case, including an unset DriverName, returns 0.
        /// </summary>
        public long GetAvailableSpace()
        {
            var drives = DriveInfo.GetDrives();
            foreach (DriveInfo driver in drives)
            {
                if(driver.IsReady == true && driver.DriveType == DriveType.Removable)
                {
                    if(driver.TotalSize <= 3200000)
                    {
                        if(DriverName != null && DriverName.Length > 0 && driver.Name.Equals(DriverName))
                        {
                            return driver.AvailableFreeSpace;
                        }
                    }                    
                }
            }
            return 0;           
        }

        private bool ContainIdFile(string volName)
        {
            // With a volume name such as "E:\", this looks for a file named after the device id
            // inside that volume's configs folder.
            var path = volName + "configs\\" + Id;
            Trace.WriteLine(path + (File.Exists(path) ? " Found": " Not Found"));
            return File.Exists(path);
        }

        /// <summary>
        /// Takes the first ready removable drive smaller than 8,096,000 bytes. From firmware 22 on,
        /// or for any type other than the original 8-key, the drive must also hold
        /// configs\&lt;Id&gt;. For 8-key firmware below 22, the first small removable drive is
        /// taken without that check. If no drive qualifies, DriverName keeps its earlier value and
        /// only a log line is written.
        /// </summary>
        public void FindDeviceVolume()
        {
            var drives = DriveInfo.GetDrives();
            foreach(DriveInfo driver in drives)
            {
                if(driver.IsReady == true)
                {
                    DevicePort.WriteLog("[" + driver.Name + "] vol = " + driver.VolumeLabel + " size = " + driver.TotalSize.ToString()
                        + " type = " + driver.DriveType.ToString());
                    
                    if (driver.DriveType == DriveType.Removable && driver.TotalSize < 8096000)
                    {
                        Trace.WriteLine("[" + driver.Name + "] vol = " + driver.VolumeLabel);
                        // Short-circuit order means Type is not indexed when Version is 22 or
                        // higher. For example, Version 21 with a Type starting with '1' takes the
                        // else branch.
                        if(Version >= 22 || Type[0] != device_type_8_key)
                        {
                            if (ContainIdFile(driver.Name))
                            {
                                DriverName = driver.Name;

                                Trace.WriteLine("Match ID and VOl = " + DriverName);
                                DevicePort.WriteLog("Match ID and VOl = " + DriverName);

                                return;
                            }                            
                        }
                        else
                        {
                            Trace.WriteLine("Old version firmware, VOl = " + driver.Name + " guessVol = " + DriverName);
                            DevicePort.WriteLog("Old version firmware, VOl = " + driver.Name + " guessVol = " + DriverName);
                            
                            DriverName = driver.Name;
                            return;
                        }
                    }
                }
            }
            DevicePort.WriteLog("Did not found device volume [" + Id + "] : ver = " + Version +  " name = " + Name);
        }



        public int NumOfProfiles
        {
            private set
            {
                if(_numOfProfiles != value)
                {
                    _numOfProfiles = value;
                    OnPropertyChanged("NumOfProfiles");
                }
            }
            get
            {
                return _numOfProfiles;
            }
        }

        /// <summary>
        /// Maps a type code to the number of key slots saved: '3', '9' and 'c' give 4; the 8-key,
        /// knob and dongle codes give 8; '6' and any unrecognised code give 18.
        /// </summary>
        public static int GetSaveKeySlotCountForType(char deviceTypeChar)
        {
            if (Is4KeyLayoutType(deviceTypeChar))
                return 4;
            if (Is8KeyMacropadType(deviceTypeChar) || Is8KeyWirelessType(deviceTypeChar))
                return 8;
            if (deviceTypeChar == device_type_12_key_2_knob)
                return MAX_KEY_CONTROLS;
            if (IsSingleKnobType(deviceTypeChar))
                return 8;
            if (IsWirelessDongleType(deviceTypeChar))
                return 8;

            return MAX_KEY_CONTROLS;
        }

        /// <summary>
        /// An unset or empty Type gives 8. The constructor's placeholder type starts with 'U', so
        /// it falls through to 18.
        /// </summary>
        public int GetSaveKeySlotCount()
        {
            if (Type == null || Type.Length == 0)
                return 8;
            return GetSaveKeySlotCountForType(Type[0]);
        }

        /// <summary>
        /// The starting count of 5 equals the floor that DeleteProfile enforces.
        /// </summary>
        private int _numOfProfiles = 5;

        /// <summary>
        /// The ASCII bytes of this fixed string form the HMAC-SHA256 key. The device's reply
        /// matches only if it computes with the same bytes.
        /// </summary>
        private byte[] Key = Encoding.ASCII.GetBytes("DEVICE_AUTH_KEY_PLACEHOLDER");


        /// <summary>
        /// Profiles get ids 1 to 25. Type holds a placeholder until SetType runs, so the type
        /// helpers first see an unknown code.
        /// </summary>
        public Device(string com, string driverName, string? usbPidToken = null)
        {
            Com = com;
            DriverName = driverName;
            UsbPidToken = usbPidToken ?? "";

            profiles = new Profile[MAX_PROFILES];
            for(int i = 0; i < MAX_PROFILES; i++)
            {
                profiles[i] = new Profile(this, i + 1, MAX_KEY_CONTROLS);
            }

            Port = new DevicePort(this);
            GotAuthResponseFromDevice = false;
            AuthenticateResult = false;
            Type = "Unknow";
        }

        /// <summary>
        /// Commands go out only while connected; otherwise the buffer is dropped with a log entry.
        /// Port exceptions are logged and never reach the caller, so callers get no signal that a
        /// send did not happen.
        /// </summary>
        public void Write(byte[] content)
        {
            try
            {
                if (Port != null && Connected)
                {
                    Port.Write(content);
                }
                else
                {
                    Trace.WriteLine("Write failed, content lost : " + content);
                    DevicePort.WriteLog("Write failed, content lost : " + content);
                }
            }
            catch(Exception e)
            {
                DevicePort.WriteLog("Port Write Exception : " + e.ToString());
            }
            

        }
        public void QuereVersion()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_quere_version);
            Write(buff);
        }
        public void QuereCurrentProfileNum()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_query_profile_num);
            Write(buff);
        }

        public void SetProfileNumToDevice()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_set_set_profile_num, NumOfProfiles.ToString());
            Write(buff);
        }
        public void QuereDeviceId()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_quere_id);
            Write(buff);
        }
        /// <summary>
        /// The expected token is computed before the query is written, so it is ready when the
        /// reply comes in. It depends on Id, so the device id must already be known. The same
        /// seconds value goes into both the token and the command.
        /// </summary>
        public void QuereAuthenticateDevice()
        {
            DateTimeOffset utcWithOffset = new DateTimeOffset(DateTime.UtcNow);
            long timestamp = utcWithOffset.ToUnixTimeSeconds();

            CalculateAuthToken(timestamp.ToString());
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_authenticate, timestamp.ToString());
            Write(buff);
        }
        public void QuereDeviceType()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_quere_type);
            Write(buff);
        }
        /// <summary>
        /// Only ids 1 to NumOfProfiles resolve. For example, with 5 profiles in use, id 6 returns
        /// null even though slot 6 exists.
        /// </summary>
        public Profile GetActiveProfile()
        {
            if (profiles != null)
            {
                if (ActiveProfileId >= 1 && ActiveProfileId <= NumOfProfiles)
                {
                    return profiles[ActiveProfileId - 1];
                }
            }
            return null;
        }

        public KeyCfg GetActiveKey()
        {
            Trace.WriteLine("Device.GetActiveKey : " + ActiveProfileId.ToString() + "." + ActiveKeyId.ToString());
            Profile p = GetActiveProfile();
            if(p != null)
            {
                return p.GetKey(ActiveKeyId);
            }
            return null;
        }

        public Profile GetProfile(int profile_id)
        {
            if(profiles != null)
            {
                if(profile_id >= 1 && profile_id <= NumOfProfiles)
                {
                    return profiles[profile_id - 1];
                }
            }
            return null;
        }

        public KeyCfg GetKey(int profile_id, int key_id)
        {
            Profile p = GetProfile(profile_id);
            if(p != null)
            {
                return p.GetKey(key_id);
            }
            return null;
        }

        /// <summary>
        /// Visits all 25 allocated slots, not just the ones in use, and does nothing while
        /// NumOfProfiles is 0 or less.
        /// </summary>
        public void EachProfileDo(Action<Profile> onEachProfile)
        {
            if(NumOfProfiles > 0)
            {
                if(profiles != null && profiles.Length > 0)
                {
                    foreach(Profile p in profiles)
                    {
                        onEachProfile(p);
                    }
                }
            }
        }

        /// <summary>
        /// The local id is updated before the change command, so lookups reflect the new profile
        /// even if the write is dropped.
        /// </summary>
        public void SetActiveProfileId(int profile_id)
        {
            ActiveProfileId = profile_id;
            Command2Device c2d = new Command2Device();

            Write(c2d.ConstructCmd(Command2Device.c2d_change_profile, profile_id, 0));
        }

        private void GetKeyCfg(KeyCfg key)
        {
            key.ImportConfigFile();
        }

        private void OnEachProfile(Profile profile)
        {
            profile?.EachKeyDo(GetKeyCfg);
        }

        /// <summary>
        /// Asks every key of every allocated profile, used or not, to import its config file.
        /// </summary>
        public void GetAllKeyCfgs()
        {
           EachProfileDo(OnEachProfile);
        }


        /// <summary>
        /// Sends the wifi configuration command with the SSID and password as its arguments.
        /// </summary>
        public void UpdateFirmware(string ssid, string pw)
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_wifi_config, ssid, pw);
            Write(buff);
        }

        public void UpdateFirmwareViaUsbCopy()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_upgrade_firmware);
            Write(buff);
        }
        public void Stop()
        {
            Port.stop();
        }

        public void SetId(string id)
        {
            Id = id;
        }


        /// <summary>
        /// Only the first character selects the display name. An unknown code keeps its full string
        /// in Type and shows the unknown-type name.
        /// </summary>
        public void SetType(string type)
        {
            Type = type;
            
            switch(type[0])
            {
                case device_type_8_key:
                    Name = Properties.Resource.DevType8Key;
                    break;
                case device_type_wireless_dongle:
                    Name = Properties.Resource.DevTypeDongle;
                    break;
                case device_type_4_key_wireless:
                    Name = Properties.Resource.DevType4KeyWireless;
                    break;
                case device_type_8_key_wireless:
                    Name = Properties.Resource.DevType8KeyWireless;
                    break;
                case device_type_single_knob:
                    Name = Properties.Resource.DevTypeKnob;
                    break;
                case device_type_12_key_2_knob:
                    Name = Properties.Resource.DevType12Key2Knob;
                    break;
                case device_type_8_key_v2:
                    Name = Properties.Resource.DevType8KeyV2;
                    break;
                case device_type_wireless_dongle_v2:
                    Name = Properties.Resource.DevTypeDongleV2;
                    break;
                case device_type_4_key_wireless_v2:
                    Name = Properties.Resource.DevType4KeyWirelessV2;
                    break;
                case device_type_8_key_wireless_v2:
                    Name = Properties.Resource.DevType8KeyWirelessV2;
                    break;
                case device_type_single_knob_v2:
                    Name = Properties.Resource.DevTypeKnobV2;
                    break;
                case device_type_4_key:
                    Name = Properties.Resource.DevType4KeyWired;
                    break;
                default:
                    Name = Properties.Resource.DevTypeUnknown;
                    break;
            }            
        }



        public bool IsDongle()
        {
            // Checks for an empty Type before reading its first character; the constructor's
            // placeholder type is never a dongle.
            return Type != null && Type.Length > 0 && IsWirelessDongleType(Type[0]);
        }

        /// <summary>
        /// Concatenates two arrays into a new one; here it builds the HMAC message.
        /// </summary>
        private byte[] Combine(byte[] first, byte[] second)
        {
            byte[] bytes = new byte[first.Length + second.Length];
            Buffer.BlockCopy(first, 0, bytes, 0, first.Length);
            Buffer.BlockCopy(second, 0, bytes, first.Length, second.Length);
            return bytes;
        }

        /// <summary>
        /// Produces uppercase hex, two characters per byte: { 0x0A, 0xFF } becomes "0AFF", so a
        /// 32-byte HMAC becomes 64 characters.
        /// </summary>
        private String ByteToString(byte[] buff)
        {
            char[] items = new char[buff.Length * 2];
            for (int i = 0; i < buff.Length; i++)
            {
                string tmp = buff[i].ToString("X2");

                items[i * 2] = tmp[0];
                items[i * 2 + 1] = tmp[1];
            }
            return new String(items);
        }

        /// <summary>
        /// The message is the UTF-8 timestamp digits followed directly by the UTF-8 id, with no
        /// separator.
        /// </summary>
        private void CalculateAuthToken(string timestamp)
        {
            using var hmac = new HMACSHA256(Key);

            byte[] b1 = Encoding.UTF8.GetBytes(timestamp);
            byte[] b2 = Encoding.UTF8.GetBytes(Id);

            byte[] buffer = Combine(b1, b2);
            
            AuthToken = hmac.ComputeHash(buffer);
        }

        /// <summary>
        /// The reply is uppercased, so lowercase hex from the device still matches. The volume
        /// search runs whatever the result. onAuthenticated is posted at Background priority, so
        /// the window update and icon copies run later on the UI thread.
        /// </summary>
        public bool Authenticate(string token)
        {
            GotAuthResponseFromDevice = true;
            string tokenRecv = token.ToUpper();
            if (tokenRecv.Equals(ByteToString(AuthToken)))
            {
                Trace.WriteLine("认证成功");
                AuthenticateResult = true;
            }
            else
            {
                DevicePort.WriteLog("认证失败 [" + Id + "] Token mismatch");
                AuthenticateResult = false;
            }

            FindDeviceVolume();
            Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                onAuthenticated();
            }));
            return AuthenticateResult;
        }


        /// <summary>
        /// Notifies the main window first, then provisions default icons, which may reboot the
        /// device.
        /// </summary>
        public void onAuthenticated()
        {
            ((ObdaRia.MainWindow)Application.Current.MainWindow).onDeviceAuthenticated(this);
            CopyIconsToDevice();
        }

        /// <summary>
        /// Returns true only after a matching token. Otherwise it shows one message. If the device
        /// replied with a wrong token, it reports an auth failure. With no reply, it reports
        /// too-low firmware (8-key below 24, or 4-key wireless below 2, with version above 0),
        /// factory mode for version 0, or a warning-level auth failure for anything else. Example:
        /// an 8-key device at version 23 with no reply gets the version-too-low message.
        /// </summary>
        public bool CheckNotFakeOne()
        {
            bool ret = false;
            bool version_too_low = false;
            if (AuthenticateResult)
            {
                ret = true;
            }
            else
            {
                if(GotAuthResponseFromDevice)
                {
                    MessageBox.Show(Properties.Resource.AuthFailedContent, Properties.Resource.AuthFailedCaption,
                                                               MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.Yes);

                }
                else
                {
                    switch (Type[0])
                    {
                        case device_type_8_key:
                        case device_type_8_key_v2:
                            if (Version < 24 && Version > 0)
                                version_too_low = true;
                            break;

                        case device_type_4_key_wireless:
                        case device_type_4_key_wireless_v2:
                            if (Version < 2 && Version > 0)
                                version_too_low = true;
                            break;

                        default:
                            break;
                    }

                    if (version_too_low)
                    {
                        MessageBox.Show(Properties.Resource.VersionTooLow, Properties.Resource.VersionTooLowCaption,
                                                                   MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.Yes);
                    }
                    else if (Version == 0)
                    {
                        MessageBox.Show(Properties.Resource.FactoryMode, Properties.Resource.FactoryModeCaption,
                                                                   MessageBoxButton.OK, MessageBoxImage.Stop, MessageBoxResult.Yes);
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resource.AuthFailedContent, Properties.Resource.AuthFailedCaption,
                                                                   MessageBoxButton.OK, MessageBoxImage.Warning, MessageBoxResult.Yes);
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Dongles show only the name; other devices append the drive root, giving the name
        /// followed by " - E:\".
        /// </summary>
        public override string ToString()
        {
            if (IsWirelessDongleType(Type[0]))
            {
                return Name;
            }
            return Name + " - " + DriverName;
        }

        public Profile[] GetProfiles()
        {
            return profiles;
        }

        /// <summary>First <see cref="NumOfProfiles"/> instances; empty if none / not polled yet.</summary>
        public Profile[] GetProfilesInUse()
        {
            if (profiles == null || NumOfProfiles < 1)
                return Array.Empty<Profile>();
            // Copies references to the first min(NumOfProfiles, 25) profiles into a new array; for
            // example, 7 in use gives ids 1 to 7. The array is new, but the Profile objects are
            // the same instances.
            int n = Math.Min(NumOfProfiles, profiles.Length);
            var r = new Profile[n];
            Array.Copy(profiles, 0, r, 0, n);
            return r;
        }

        public int GetNumOfProfiles()
        {
            return NumOfProfiles;
        }

        /// <summary>
        /// Stored as reported, with no range check.
        /// </summary>
        public void OnNumOfProfilesGotFromDevice(int num)
        {
            NumOfProfiles = num;
        }


        /// <summary>
        /// Raises the count and sends it to the device, so the next preallocated slot becomes in
        /// use.
        /// </summary>
        public bool AddProfile()
        {
            if (NumOfProfiles >= MAX_PROFILES)
                return false;
            NumOfProfiles++;
            SetProfileNumToDevice();
            return true;
        }

        /// <summary>
        /// Refuses to go below 5 profiles or to delete an id outside 1 to NumOfProfiles. Only the
        /// count shrinks; the active id is adjusted so it stays in range.
        /// </summary>
        public bool DeleteProfile(int profileId)
        {
            if (NumOfProfiles <= 5)
                return false;
            if (profileId < 1 || profileId > NumOfProfiles)
                return false;

            NumOfProfiles--;
            // Example: deleting 3 while 5 is active makes 4 active, and deleting the active
            // profile falls back to 1. Both cases send the change to the device before the new
            // count.
            if (ActiveProfileId == profileId)
            {
                ActiveProfileId = 1;
                SetActiveProfileId(1);
            }
            else if (ActiveProfileId > profileId)
            {
                ActiveProfileId--;
                SetActiveProfileId(ActiveProfileId);
            }

            SetProfileNumToDevice();
            return true;
        }

        /// <summary>
        /// Files on disk are swapped first, and memory changes only if that succeeds, so a failed
        /// disk swap leaves memory untouched.
        /// </summary>
        public bool SwapProfiles(int profileIdA, int profileIdB)
        {
            if (profileIdA == profileIdB)
                return false;
            if (profiles == null || string.IsNullOrEmpty(Id))
                return false;
            if (profileIdA < 1 || profileIdB < 1 || profileIdA > NumOfProfiles || profileIdB > NumOfProfiles)
                return false;

            if (!ProfileFileHelper.SwapProfileFilesOnDisk(Id, profileIdA, profileIdB, MAX_KEY_CONTROLS))
                return false;

            int ia = profileIdA - 1;
            int ib = profileIdB - 1;
            Profile tmp = profiles[ia];
            profiles[ia] = profiles[ib];
            profiles[ib] = tmp;
            // Each Profile keeps its own id, so after the swap the ids are rewritten to match the
            // slots. For example, swapping 2 and 4 moves the object at index 1 to index 3 and
            // gives it id 4.
            profiles[ia].SetProfileId(profileIdA);
            profiles[ib].SetProfileId(profileIdB);
            return true;
        }

        /// <summary>
        /// Swaps two key slots in a profile (files on disk and in memory).
        /// </summary>
        public bool SwapKeys(int profileId, int keyIdA, int keyIdB)
        {
            if (keyIdA == keyIdB)
                return false;
            if (profiles == null || string.IsNullOrEmpty(Id))
                return false;
            Profile p = GetProfile(profileId);
            if (p == null)
                return false;
            // As with profiles, the disk files are swapped before the in-memory keys; the result
            // is the Profile's own swap result.
            if (!ProfileFileHelper.SwapKeyFilesOnDisk(Id, profileId, keyIdA, keyIdB))
                return false;
            return p.SwapKeys(keyIdA, keyIdB);
        }

        /// <summary>
        /// Sends the reboot command. CopyIconsToDevice calls it after a first-time icon copy.
        /// </summary>
        public void Reboot()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_reboot);
            Write(buff);
        }

        /// <summary>
        /// Only the dark theme needs a file: bg_dark.bin is copied from the defaults folder under
        /// the current working directory when the device lacks it. The bright theme copies nothing,
        /// and a null path skips everything.
        /// </summary>
        public void CopyThemeBgFileToDevice(bool is_bright_theme)
        {
            if(GetDevicePath() is string driverpath)
            {
                if(is_bright_theme == false)
                {
                    if (!File.Exists(driverpath + "app_icons\\bg_dark.bin"))
                    {
                        File.Copy(".\\defaults\\bg_dark.bin", driverpath + "app_icons\\bg_dark.bin");
                    }
                }
                
            }            
        }
        /// <summary>
        /// The background file is put in place before the command, so it is already on the drive
        /// when the theme switches.
        /// </summary>
        public void SetBrightTheme(bool is_bright_theme)
        {
            CopyThemeBgFileToDevice(is_bright_theme);
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_set_bright_theme, is_bright_theme);
            Write(buff);
        }

        public void ClearPairedDongle()
        {
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_clear_paired_dongle);
            Write(buff);
        }

        /// <summary>
        /// need_reboot is captured before any copy, from whether profile.png was absent, so the
        /// reboot happens only on first provisioning. Only 8-key wired and wireless types get
        /// icons. Missing files are copied and existing ones are left alone, and wireless.png is
        /// added only for the wireless 8-key types.
        /// </summary>
        public void CopyIconsToDevice()
        {
            if (GetDevicePath() is string driverpath)
            {
                bool need_reboot = !File.Exists(driverpath + "app_icons\\profile.png");

                Trace.WriteLine("copy to " + driverpath + "app_icons\\profile.png need reboot = " + need_reboot);

                try
                {
                    if (Is8KeyMacropadType(Type[0]) || Is8KeyWirelessType(Type[0]))
                    {
                        if (!File.Exists(driverpath + "app_icons\\profile.png"))
                        {
                            File.Copy(".\\defaults\\profile.png", driverpath + "app_icons\\profile.png");
                        }

                        if (!File.Exists(driverpath + "app_icons\\clock.png"))
                        {
                            File.Copy(".\\defaults\\clock.png", driverpath + "app_icons\\clock.png");
                        }

                        if (!File.Exists(driverpath + "app_icons\\cpu.png"))
                        {
                            File.Copy(".\\defaults\\cpu.png", driverpath + "app_icons\\cpu.png");
                        }

                        if (!File.Exists(driverpath + "app_icons\\gpu.png"))
                        {
                            File.Copy(".\\defaults\\gpu.png", driverpath + "app_icons\\gpu.png");
                        }

                        if (!File.Exists(driverpath + "app_icons\\bg_dark.bin"))
                        {
                            File.Copy(".\\defaults\\bg_dark.bin", driverpath + "app_icons\\bg_dark.bin");
                        }

                        if (!File.Exists(driverpath + "app_icons\\msc.png"))
                        {
                            File.Copy(".\\defaults\\msc.png", driverpath + "app_icons\\msc.png");
                        }

                        if (Is8KeyWirelessType(Type[0]) && !File.Exists(driverpath + "app_icons\\wireless.png"))
                        {
                            File.Copy(".\\defaults\\wireless.png", driverpath + "app_icons\\wireless.png");
                        }

                        if(need_reboot == true)
                        {
                            Reboot();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any copy error stops the remaining copies and skips the reboot; the
                    // exception is only traced.
                    Trace.WriteLine(ex);
                }
            }
        }

        /// <summary>
        /// Deletes an existing target first, because File.Copy without the overwrite flag fails
        /// when the destination exists. Errors are traced and give false, so the caller carries on
        /// with the next file and can still report the failure.
        /// </summary>
        private bool OverideCopy(string src, string dst)
        {
            Trace.WriteLine("OverideCopy : " + src + " -> " + dst);
            try
            {
                if (File.Exists(dst))
                {
                    File.Delete(dst);
                }
                File.Copy(src, dst);
            }
            catch(Exception ex)
            {
                Trace.WriteLine(ex);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Progress for one file: Current is 1-based, Total is the number of files collected, and
        /// IsIcon is true for png files from app_icons.
        /// </summary>
        public readonly struct Syn2ComputerFileProgress
        {
            public int Current { get; init; }
            public int Total { get; init; }
            public string FileName { get; init; }
            public bool IsIcon { get; init; }
        }

        public void Syn2Computer()
        {
            Syn2Computer(null);
        }

        /// <returns>false when no device path or id is set, or when copying fails.</returns>
        public bool Syn2Computer(Action<Syn2ComputerFileProgress>? reportProgress)
        {
            // The property pattern rejects both null and empty paths.
            if (GetDevicePath() is not { Length: > 0 } driverpath || string.IsNullOrEmpty(Id))
                return false;
            string root = Utilities.GetExecutableDir();
            // Files are collected first, so Total is known before the first progress report; icons
            // come before configs.
            var pairs = new List<(string Src, string Dst, bool IsIcon)>();
            try
            {
                string iconSrcRoot = Path.Combine(driverpath, "app_icons");
                // Destinations sit under the executable's folder and are keyed by device id, as
                // app_icons\<Id>\*.png and configs\<Id>\*.txt. Both folders are created even when
                // the device has no matching source folder.
                string iconDstRoot = Path.Combine(root, "app_icons", Id);
                Directory.CreateDirectory(iconDstRoot);
                if (Directory.Exists(iconSrcRoot))
                {
                    // Only top-level png files are taken; subfolders are not searched.
                    foreach (string file in Directory.GetFiles(iconSrcRoot, "*.png"))
                        pairs.Add((file, Path.Combine(iconDstRoot, Path.GetFileName(file)), true));
                }

                string configSrc = Path.Combine(driverpath, "configs");
                string configDst = Path.Combine(root, "configs", Id);
                Directory.CreateDirectory(configDst);
                if (Directory.Exists(configSrc))
                {
                    foreach (string file in Directory.GetFiles(configSrc, "*.txt"))
                        pairs.Add((file, Path.Combine(configDst, Path.GetFileName(file)), false));
                }

                int total = pairs.Count;
                bool copied = true;
                for (int i = 0; i < pairs.Count; i++)
                {
                    (string Src, string Dst, bool IsIcon) item = pairs[i];
                    // Reported before each copy. For example, 3 icons and 5 configs give Current 1
                    // to 8 of 8, with IsIcon true for the first three.
                    reportProgress?.Invoke(new Syn2ComputerFileProgress
                    {
                        Current = i + 1,
                        Total = total > 0 ? total : 1,
                        FileName = Path.GetFileName(item.Src),
                        IsIcon = item.IsIcon,
                    });
                    Trace.WriteLine("Syn2Computer : " + item.Src + " -> " + item.Dst);
                    copied &= OverideCopy(item.Src, item.Dst);
                }

                return copied;
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Syn2Computer failed: " + ex);
                return false;
            }
        }

        public void SetRgbColor(System.Windows.Media.Color color)
        {
            Trace.WriteLine("setrgb: " + color.ToString());
            string rgbc;
            // RGB becomes six hex digits and alpha is appended in decimal. R 255, G 128, B 0, A
            // 255 gives "FF8000255", while A 0 gives "FF80000", so the string length varies with
            // alpha.
            rgbc = BitConverter.ToString(new byte[] { color.R, color.G, color.B }).Replace("-", string.Empty);
            rgbc += color.A.ToString();
            Trace.WriteLine(rgbc);
            Command2Device c2d = new Command2Device();
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_rgb_color, rgbc);
            Write(buff);
        }

        public void SetRgbMode(int mode_idx)
        {
            Trace.WriteLine(" mode_idx =" + mode_idx.ToString());
            Command2Device c2d = new Command2Device();
            // The mode index is sent as decimal text.
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_rgb_mode, mode_idx.ToString());
            Write(buff);
        }

        public void SetRotate(char rotate_idx)
        {
            Command2Device c2d = new Command2Device();
            // The rotate code character, such as rotate_90's '1', is sent as a one-character
            // string.
            byte[] buff = c2d.ConstructCmd(Command2Device.c2d_set_rotate_mode, rotate_idx.ToString());
            Write(buff);
        }
    }
}
