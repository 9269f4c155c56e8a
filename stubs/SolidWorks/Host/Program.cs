/*
 * Stand-in for the SolidWorks program, and the start program of SOLVEpad. It shows a plain main
 * window, loads the add-in DLL named on the command line (SOLVEpad.dll beside this program by
 * default), opens the model files named after it as documents open before the add-in loads, finds
 * its ComVisible add-in class with a Guid and connects it through ISwAddin on the
 * UI thread, the way SolidWorks connects an add-in. It then reads the user's actions from standard
 * input, one a line, echoes each and runs it on the UI thread once earlier work has settled. End of
 * input or quit disconnects the add-in and exits 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.Host
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            string dllPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLVEpad.dll");
            var app = new SldWorks();
            var window = new MainWindow(app);
            var actions = new UserActions(app, window);
            ISwAddin addIn = null;
            var connected = new ManualResetEvent(false);

            window.Shown += (_, __) =>
            {
                foreach (string model in args.Skip(1))
                {
                    try { app.UserOpen(Path.GetFullPath(model)); }
                    catch (Exception ex) { Console.WriteLine("error: " + ex.Message); }
                }
                try
                {
                    addIn = LoadAddIn(Path.GetFullPath(dllPath));
                    addIn.ConnectToSW(app, 1);
                    Console.WriteLine("add-in " + addIn.GetType().FullName + " connected");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: add-in not loaded: " + ex.Message);
                }
                window.Refresh(app.Describe());
                connected.Set();
            };

            var reader = new Thread(() =>
            {
                connected.WaitOne();
                string line;
                while ((line = Console.In.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    WaitIdle(window);
                    Console.WriteLine("> " + line);
                    if (line == "quit") break;
                    if (line.StartsWith("wait ") || line == "wait")
                    {
                        int ms;
                        if (int.TryParse(line.Substring(4).Trim(), out ms) && ms >= 0) Thread.Sleep(ms);
                        else Console.WriteLine("error: wait takes milliseconds");
                        continue;
                    }
                    if (line.StartsWith("dialog ")) { AnswerDialog(window, actions, line.Substring(7).Trim()); continue; }
                    window.Invoke((Action)(() => actions.Run(line)));
                }
                WaitIdle(window);
                window.Invoke((Action)(() =>
                {
                    try { addIn?.DisconnectFromSW(); Console.WriteLine("add-in disconnected"); }
                    catch (Exception ex) { Console.WriteLine("error: disconnect failed: " + ex.Message); }
                    window.Close();
                }));
            }) { IsBackground = true, Name = "user actions" };
            reader.Start();

            Application.Run(window);
            Console.Out.Flush();
            return 0;
        }

        /// <summary>
        /// Finds the add-in class as SolidWorks would through its registration: a public, ComVisible
        /// class with a Guid that implements ISwAddin.
        /// </summary>
        private static ISwAddin LoadAddIn(string dllPath)
        {
            Assembly assembly = Assembly.LoadFrom(dllPath);
            Type type = assembly.GetTypes().FirstOrDefault(t =>
                t.IsPublic && t.IsClass && !t.IsAbstract && typeof(ISwAddin).IsAssignableFrom(t) &&
                t.GetCustomAttributes(typeof(GuidAttribute), false).Length > 0 &&
                t.GetCustomAttributes(typeof(ComVisibleAttribute), false).Cast<ComVisibleAttribute>().Any(c => c.Value));
            if (type == null) throw new InvalidOperationException("no ComVisible ISwAddin class with a Guid in " + dllPath);
            return (ISwAddin)Activator.CreateInstance(type);
        }

        /// <summary>
        /// A dialog may open a moment after the action that asks for it, and Mono's file dialog may
        /// still be filling in when it shows: wait for it to settle, answer, and answer again while
        /// it stays open.
        /// </summary>
        private static void AnswerDialog(MainWindow window, UserActions actions, string answer)
        {
            Form dialog = null;
            for (int tries = 0; tries < 200 && (dialog = (Form)window.Invoke((Func<Form>)actions.OpenDialog)) == null; tries++)
                Thread.Sleep(50);
            for (int attempt = 0; attempt < 5; attempt++)
            {
                Thread.Sleep(300);
                WaitIdle(window);
                bool firstTry = attempt == 0;
                window.Invoke((Action)(() => actions.AnswerDialog(dialog, answer, firstTry)));
                for (int tries = 0; tries < 20 && dialog != null && (bool)window.Invoke((Func<bool>)(() => dialog.Visible)); tries++)
                    Thread.Sleep(50);
                if (dialog == null || !(bool)window.Invoke((Func<bool>)(() => dialog.Visible))) return;
            }
        }

        /// <summary>
        /// Waits until the UI thread has run everything already queued (scripts, page messages,
        /// continuations) and gone idle, so actions see the effects of the ones before them.
        /// </summary>
        private static void WaitIdle(Form window)
        {
            for (int round = 0; round < 3; round++)
            {
                var idle = new ManualResetEvent(false);
                EventHandler onIdle = null;
                onIdle = (_, __) => { Application.Idle -= onIdle; idle.Set(); };
                try { window.BeginInvoke((Action)(() => Application.Idle += onIdle)); }
                catch (InvalidOperationException) { return; }
                idle.WaitOne(2000);
            }
        }
    }
}
