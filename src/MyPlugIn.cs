/*
 * Registers the add-in with SolidWorks through SolidDNA. On connection it creates a task pane that
 * uses icons from the assembly's folder, then hosts MyTaskPaneControl in it by ProgId. The pane is
 * kept in a field until disconnection, when it is disposed.
 */
using System;
using System.Runtime.InteropServices;
using CADBooster.SolidDna;

namespace SOLVEpad
{
    [Guid("EC902FBC-A993-480B-8BFF-16CFED4A37D0")]
    [ComVisible(true)]
    // ReSharper disable once InconsistentNaming
    public class MyPlugIn : SolidPlugIn
    {
        /// <summary>
        /// Stays null until CreateTaskpaneAsync2 succeeds, so it is also null if connecting failed.
        /// </summary>
        private Taskpane mTaskpane;

        public override string AddInTitle => "SOLVEpad";
        public override string AddInDescription => "SOLVEpad notes and calculations, right where you are.";

        public override async void ConnectedToSolidWorks()
        {
            try
            {
                Logger.LogDebugSource("SOLVEpad: starting ConnectedToSolidWorks");

                // Holds a format string with a {0} placeholder, not a single file name, and is
                // handed as such to CreateTaskpaneAsync2.
                string iconPathFormat = System.IO.Path.Combine(
                    System.IO.Path.GetDirectoryName(typeof(MyPlugIn).Assembly.Location),
                    "icon{0}.png"
                );
                Logger.LogDebugSource("SOLVEpad: icon path format = " + iconPathFormat);

                mTaskpane = await SolidWorksEnvironment.Application.CreateTaskpaneAsync2(iconPathFormat, "SOLVEpad");
                Logger.LogDebugSource("SOLVEpad: taskpane created");

                await mTaskpane.AddControlAsync<MyTaskPaneControl>(MyTaskPaneControl.ProgId);
                Logger.LogDebugSource("SOLVEpad: control added successfully");
            }
            catch (Exception ex)
            {
                // Any failure along the way is only logged, so SolidWorks keeps running without
                // the pane.
                Logger.LogDebugSource("SOLVEpad: EXCEPTION - " + ex);
            }
        }

        public override void DisconnectedFromSolidWorks()
        {
            // The null-conditional call is needed because the pane may never have been created.
            mTaskpane?.Dispose();
            mTaskpane = null;
        }
    }
}
