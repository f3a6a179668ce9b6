/*
 * Builds the byte frames sent to the keypad: "ebf", then one length byte, then an ASCII body made
 * of the command character and its arguments. Every overload writes '0' at index 3 as a
 * placeholder, and that byte is then overwritten with the length of everything after the four-byte
 * prefix.
 */
using System;
using System.Text;

namespace ObdaRia.Communication
{
    internal class Command2Device
    {
        internal static readonly char c2d_key_config = '0';
        internal static readonly char c2d_rgb_color = '1';
        internal static readonly char c2d_add_alias = '2';
        internal static readonly char c2d_del_alias = '3';
        internal static readonly char c2d_wifi_config = '4';
        internal static readonly char c2d_quere_version = '5';
        internal static readonly char c2d_add_script = '6';
        internal static readonly char c2d_del_script = '7';
        internal static readonly char c2d_quere_config = '8';
        internal static readonly char c2d_change_profile = '9';
        internal static readonly char c2d_set_hid_mode = 'a';
        internal static readonly char c2d_reset_hid_mode = 'b';
        internal static readonly char c2d_reboot = 'c';
        internal static readonly char c2d_reset = 'd';
        internal static readonly char c2d_quere_type = 'e';
        internal static readonly char c2d_quere_id = 'f';
        internal static readonly char c2d_authenticate = 'g';
        internal static readonly char c2d_set_bright_theme = 'h';
        internal static readonly char c2d_clear_paired_dongle = 'i';
        internal static readonly char c2d_rgb_mode = 'j';
        internal static readonly char c2d_set_rotate_mode = 'k';
        internal static readonly char c2d_query_profile_num = 'l';
        internal static readonly char c2d_set_set_profile_num = 'm';
        internal static readonly char c2d_upgrade_firmware = 'n';

        internal static readonly char c2d_restore_to_last_version = 'z';

        private const string magic_header_cmd = "ebf";
        private const string magic_header_pcs = "pcs";

        /// <summary>
        /// For example, ConstructCmd('5') gives "ebf05", five bytes, and byte 3 becomes 1. The
        /// length must fit in one byte, so the body is limited to 255 characters.
        /// </summary>
        private byte[] _construct(string input)
        {
            byte[] inputArray = Encoding.ASCII.GetBytes(input);
            byte payload_length = (byte)(input.Length - 4);
            inputArray[3] = payload_length;

            return inputArray;
        }
        public byte[] ConstructCmd(char cmd)
        {
            return _construct(magic_header_cmd + "0" + cmd);
        }
        public byte[] ConstructCmd(char cmd, bool v)
        {
            // The flag is sent as the character '1' or '0', not as a byte value.
            return _construct(magic_header_cmd + "0" + cmd + (v?'1':'0'));
        }

        public byte[] ConstructCmd(char cmd, string timestamp)
        {
            return _construct(magic_header_cmd + "0" + cmd + timestamp);
        }

        public byte[] ConstructCmd(char cmd, int profile_id, int key_id)
        {
            // The arguments are written as "profile.key"; profile 2 and key 5 give the body cmd +
            // "2.5".
            return _construct(magic_header_cmd + "0" + cmd + profile_id.ToString() + "." + key_id.ToString());
        }

        public byte[] ConstructCmd(char cmd, int profile_id, int key_id, string param)
        {
            return _construct(magic_header_cmd + "0" + cmd + profile_id.ToString() + "." + key_id.ToString() + ":" + param);
        }

        /// <summary>
        /// Appends raw bytes so binary data is not passed through ASCII encoding. For example, cmd
        /// '6', profile 1, key 3 and 10 bytes give the text "ebf061.3:" (9 characters), so the
        /// length byte is 9 - 4 + 10 = 15.
        /// </summary>
        public byte[] ConstructCmd(char cmd, int profile_id, int key_id, byte[] bytes)
        {
            string firstPart = magic_header_cmd + "0" + cmd + profile_id.ToString() + "." + key_id.ToString() + ":";
            byte[] firstPartByte = Encoding.ASCII.GetBytes(firstPart);
            byte[] target_array = new byte[firstPartByte.Length + bytes.Length];

            Buffer.BlockCopy(firstPartByte, 0, target_array, 0, firstPartByte.Length);
            Buffer.BlockCopy(bytes, 0, target_array, firstPartByte.Length, bytes.Length);

            byte payload_length = (byte)(firstPart.Length - 4 + bytes.Length);
            target_array[3] = payload_length;

            return target_array;
        }

        /// <summary>
        /// The SSID and password are joined by '.', with no escaping, in one body.
        /// </summary>
        public byte[] ConstructCmd(char cmd, string ssid, string pw)
        {
            return _construct(magic_header_cmd + "0" + cmd + ssid + "." + pw);
        }
    }
}
