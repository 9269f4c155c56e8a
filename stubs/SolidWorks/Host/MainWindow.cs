/*
 * Stand-in for the SolidWorks main window: the active document with its selection on the left and
 * the task pane area docked at the right.
 */
using System.Drawing;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.Host
{
    internal class MainWindow : Form
    {
        private readonly TextBox mDocument;

        public MainWindow(SldWorks app)
        {
            Text = "SolidWorks (stand-in)";
            Size = new Size(1000, 700);
            mDocument = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
            var taskpaneArea = new Panel { Dock = DockStyle.Right, Width = 420, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(mDocument);
            Controls.Add(taskpaneArea);
            app.TaskpaneHost = taskpaneArea;
        }

        public void Refresh(string description)
        {
            mDocument.Text = description.Replace("\n", "\r\n");
        }
    }
}
