/*
 * Launches a program given by its path, and emits scripts that type that program's file name. Run
 * starts the path as a process on the host. The config script puts an "ACT 2" line, which KeyCfg
 * parses back into this class, in front of the device script lines.
 */
using ObdaRia.Communication;
using ObdaRia.Comunication;
using ObdaRia.ModelView;
using ObdaRia.Properties;
using System;
using System.Diagnostics;

namespace ObdaRia.Model
{
    class LaunchAppAction : KeyAction
    {
        public LaunchAppAction(string name)
            : base(name)
        {
            KeyActionType = type_launch_app;
            Name = Resource.ActionLaunchApp;
            ParameterTitle = Resource.LaunchAppTitle;
            ParameterShowButton= true;
            ParameterButtonContent= Resource.LaunchAppButtContent;
            ParameterHint = Resource.LaunchAppHint;
            ParameterShowCheckbox= false;
        }
        /// <summary>
        /// Only checks that some text is set; it does not check that the path exists.
        /// </summary>
        public bool isAddressValid()
        {
            return Parameter?.Length > 0;
        }
        public override bool ConstructConfigScript()
        {
            if (isAddressValid() == true)
            {
                ClearScript();
                // "ACT 2 " plus the path is the line that KeyCfg.ImportConfigFile reads; the lines
                // after it repeat the device script.
                InsertConfigScriptLine("ACT 2 " + Parameter);
                InsertConfigScriptLine("WINDOWS");
                InsertConfigScriptLine("Delay 20");
                // Takes the text after the last backslash: "C:\Tools\x.exe" gives "x.exe", and
                // with no backslash LastIndexOf returns -1, so the whole path is kept.
                string appName = Parameter.Substring(Parameter.LastIndexOf("\\") + 1);
                InsertConfigScriptLine("STRING " + appName);
                InsertConfigScriptLine("ENTER");
                PrintConfigScript();
                return true;
            }
            else
            {
                Trace.WriteLine("invalid app name ： " + Parameter);
            }
            return false;
        }
        public override bool ConstructDeviceScript()
        {
            if (isAddressValid() == true)
            {
                ClearDeviceScript();
                InsertDeviceScriptLine("WINDOWS");
                InsertDeviceScriptLine("Delay 20");
                string appName = Parameter.Substring(Parameter.LastIndexOf("\\") + 1);
                InsertDeviceScriptLine("STRING " + appName);
                InsertDeviceScriptLine("ENTER");
                PrintDeviceScript();
                return true;
            }
            else
            {
                Trace.WriteLine("invalid app name ： " + Parameter);
            }
            return false;
        }
        /// <summary>
        /// The path goes straight to Process.Start, and errors it throws are not caught here.
        /// </summary>
        public override void Run()
        {
            if (isAddressValid() == true)
            {
                Trace.WriteLine("Run ： " + Parameter);
                using System.Diagnostics.Process process = new System.Diagnostics.Process();
                process.StartInfo.FileName = Parameter;
                process.Start();
            }
            else
            {
                Trace.WriteLine("invalid app name ： " + Parameter);
            }
        }
    }
}
