/*
 * Stand-in for CADBooster.SolidDna's application wrapper and task pane. CreateTaskpaneAsync2 fills
 * the icon path format with each icon size the host takes and asks the host for a task pane view;
 * AddControlAsync has the host create the control of a ProgId; Dispose removes the view, which
 * disposes its control.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SolidWorks.Interop.sldworks;

namespace CADBooster.SolidDna
{
    public static class SolidWorksEnvironment
    {
        public static SolidWorksApplication Application { get; internal set; }
    }

    public class SolidWorksApplication
    {
        /// <summary>Icon sizes, in pixels, that the host's task pane takes.</summary>
        private static readonly int[] mIconSizes = { 20, 32, 40, 64, 96, 128 };

        public SolidWorksApplication(SldWorks sldWorks) { UnsafeObject = sldWorks; }

        public SldWorks UnsafeObject { get; }

        public Task<Taskpane> CreateTaskpaneAsync2(string iconPathFormat, string toolTip)
        {
            string[] icons = mIconSizes.Select(size => string.Format(iconPathFormat, size)).ToArray();
            TaskpaneView view = UnsafeObject.CreateTaskpaneView3(icons, toolTip);
            if (view == null) throw new InvalidOperationException("SolidWorks did not create the task pane");
            return Task.FromResult(new Taskpane(view));
        }
    }

    public class Taskpane : IDisposable
    {
        private TaskpaneView mView;

        public Taskpane(TaskpaneView view) { mView = view; }

        public Task<T> AddControlAsync<T>(string progId, string licenseKey = "")
        {
            object control = mView.AddControl(progId, licenseKey);
            if (control == null) throw new InvalidOperationException("SolidWorks could not create the control " + progId);
            return Task.FromResult((T)control);
        }

        public void Dispose()
        {
            mView?.DeleteView();
            mView = null;
        }
    }
}
