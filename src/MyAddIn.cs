/*
 * Registers the add-in through SolidDna, adds a file logger before connecting when diagnostic
 * logging is switched on, and names the plug-in that SolidDna should load.
 */
using CADBooster.SolidDna;
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SOLVEpad
{
    [Guid("0D56DCD1-A158-4D42-90C5-0FF15AC09AA0"), ComVisible(true)]
    public class MyAddIn : SolidAddIn
    {

        public override void PreConnectToSolidWorks()
        {
            // Diagnostic logging is off unless logging.enabled exists under %LOCALAPPDATA%\SOLVEpad\
            // (read by Diagnostics.LoggingEnabled).
            if (!Diagnostics.LoggingEnabled) { return; }

            // Add the file logger in the same LOCALAPPDATA folder.
            string logDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVEpad");
            // CreateDirectory does nothing if the folder exists, and here it always does, because
            // LoggingEnabled is true only when that folder holds a logging.enabled file.
            Directory.CreateDirectory(logDir);
            Logger.AddFileLogger<MyAddIn>(Path.Combine(logDir, "solvepad-log.txt"),
                new FileLoggerConfiguration());
        }

        public override void PreLoadPlugIns()
        {
            // This is where you declare the PlugIn you want to load.
            // This is only a wrapper around the the standard ISwAddin interface.
            PlugInIntegration.AddPlugInToLoad<MyPlugIn>();
        }

        //   Default SolidWorks Add-in Methods
        public override void ApplicationStartup()
        {
        }
    }
}
