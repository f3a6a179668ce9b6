/*
 * Classifies one line from the device and pulls out its content, or the profile and key of a
 * key-down report. A reply of the form "x=..." returns its first character x; a line containing
 * "ebf" is split on '.' and checked for a key-down report. Any other line returns '0'.
 */
#define TRACE
using System.Diagnostics;

namespace ObdaRia.Comunication
{
    class RspFromDevice
    {
        public const char rsp_version = 'v';
        public const char rsp_has_alias = 'a';
        public const char rsp_no_alias = 'b';
        public const char rsp_key_config = 'c';
        public const char rsp_has_script = 'd';
        public const char rsp_device_type = 'e';
        public const char rsp_device_id = 'f';
        public const char rsp_authenticate_device = 'g';
        public const char rsp_profile_num = 'n';
        public const char cmd_key_down_notification = 'k';

        public const string cmd_pre_header = "ebf";

        /// <summary>
        /// The line must have at least two characters. Most types drop the last character, so
        /// "v=1.2X" gives "1.2", while rsp_has_script keeps everything after '='.
        /// </summary>
        public char Parse(string rsp, out string content, out int profile_id, out int key_id)
        {
            char rsp_type = '0';
            char x = rsp[0];
            int len = rsp.Length - 2;

            content = "";
            profile_id = 0;
            key_id = 0;

            if (rsp[1] == '=')
            {
                rsp_type = x;

                switch (x)
                {
                    case rsp_has_alias:
                    case rsp_key_config:
                    case rsp_device_type:
                    case rsp_device_id:
                    case rsp_authenticate_device:
                    case rsp_profile_num:
                    case rsp_version:
                        content = rsp[2..(2 + len - 1)];
                        break;
                    case rsp_has_script:
                        content = rsp[2..(2 + len)];
                        break;
                } 
            }
            else if(rsp.Contains(cmd_pre_header))
            {
                // For example, "ebf.k.2.5" gives profile 2 and key 5; words[1] must exist, and
                // int.Parse throws on text that is not a number.
                string[] words = rsp.Split('.');
                
                var cmd = words[1];
                if (cmd.Equals("k"))
                {
                    profile_id = int.Parse(words[2]);
                    key_id = int.Parse(words[3]);
                    
                    Trace.WriteLine("KEY DOWN " + profile_id.ToString() + "." + key_id.ToString());

                    rsp_type = cmd_key_down_notification;
                }
            }

            return rsp_type;
        }
    }
}
