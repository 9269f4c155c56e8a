/*
 * Stand-in for the SolidWorks task pane API: CreateTaskpaneView3 makes a pane from icon paths and a
 * tooltip and shows it at the right of the stand-in's main window; AddControl creates the control
 * of a ProgId from the loaded assemblies and docks it; DeleteView removes the pane and disposes
 * its control.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace SolidWorks.Interop.sldworks
{
    public partial class SldWorks
    {
        /// <summary>Where task panes are shown; set by the stand-in's main window.</summary>
        internal Control TaskpaneHost { get; set; }

        public TaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip)
        {
            if (TaskpaneHost == null) return null;
            return new TaskpaneView(TaskpaneHost, ImageList as string[] ?? new string[0], ToolTip);
        }
    }

    public class TaskpaneView
    {
        private readonly string mToolTip;
        private Panel mPane;
        private Control mControl;

        internal TaskpaneView(Control host, string[] icons, string toolTip)
        {
            mToolTip = toolTip;
            mPane = new Panel { Dock = DockStyle.Fill };
            var header = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            int shown = 0;
            foreach (string icon in icons.Where(File.Exists))
            {
                header.Controls.Add(new PictureBox { Image = Image.FromFile(icon), SizeMode = PictureBoxSizeMode.Zoom, Size = new Size(20, 20) });
                shown++;
            }
            header.Controls.Add(new Label { Text = toolTip, AutoSize = true });
            mPane.Controls.Add(header);
            host.Controls.Add(mPane);
            Console.WriteLine("taskpane \"" + toolTip + "\" shown with " + shown + " of " + icons.Length + " icons");
        }

        public object AddControl(string ProgId, string LicenseKey)
        {
            if (mPane == null) return null;
            Type type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => typeof(Control).IsAssignableFrom(t) &&
                    (t.GetCustomAttributes(typeof(ProgIdAttribute), false).Cast<ProgIdAttribute>().Any(p => p.Value == ProgId) || t.FullName == ProgId));
            if (type == null) return null;
            mControl = (Control)Activator.CreateInstance(type);
            mControl.Dock = DockStyle.Fill;
            mPane.Controls.Add(mControl);
            mControl.BringToFront();
            Console.WriteLine("taskpane \"" + mToolTip + "\" hosts " + type.FullName);
            return mControl;
        }

        public bool DeleteView()
        {
            if (mPane == null) return false;
            mPane.Parent?.Controls.Remove(mPane);
            mControl?.Dispose();
            mPane.Dispose();
            mPane = null;
            mControl = null;
            Console.WriteLine("taskpane \"" + mToolTip + "\" deleted");
            return true;
        }
    }
}
