/*
 * The stand-in's typed user actions. Each line names an action and its arguments; model actions go
 * to the SldWorks stand-in, which raises the events SolidWorks raises for them, and page actions
 * run in the hosted page as the user's own doing there. A bad action prints one line and is skipped.
 *   open <path> | activate <title> | close | select <item> [<item> ...] | clear | set <dimension> <value>
 *   rebuild | save | properties | theme <0-3> [#rrggbb ...] | post <message> | link <url>
 *   script <javascript> | reload | dialog <file name>|cancel|ok | wait <ms> | quit
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;
using SolidWorks.Interop.sldworks;

namespace SolidWorks.Host
{
    internal class UserActions
    {
        /// <summary>The File > Properties (Summary Information) command.</summary>
        private const int FileSummaryInfoCommand = 963;

        private readonly SldWorks mApp;
        private readonly MainWindow mWindow;

        public UserActions(SldWorks app, MainWindow window)
        {
            mApp = app;
            mWindow = window;
        }

        public void Run(string line)
        {
            int space = line.IndexOf(' ');
            string verb = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            try
            {
                switch (verb)
                {
                    case "open": Need(rest); mApp.UserOpen(rest); break;
                    case "activate": Need(rest); mApp.UserActivate(rest); break;
                    case "close": mApp.UserClose(); break;
                    case "select": Need(rest); mApp.UserSelect(words); break;
                    case "clear": mApp.UserClear(); break;
                    case "set":
                        if (words.Length != 2) throw new ArgumentException("set takes a dimension and a value");
                        mApp.UserSetDimension(words[0], double.Parse(words[1], CultureInfo.InvariantCulture));
                        break;
                    case "rebuild": mApp.UserRebuild(); break;
                    case "save": mApp.UserSave(); break;
                    case "properties": mApp.UserCloseCommand(FileSummaryInfoCommand); break;
                    case "theme": Theme(words); break;
                    case "post": RunInPage("chrome.webview.postMessage(" + HttpUtility.JavaScriptStringEncode(Regex.Replace(rest, @"\\x([0-9a-fA-F]{2})", m => ((char)Convert.ToInt32(m.Groups[1].Value, 16)).ToString()), true) + ")"); break;
                    case "link": Need(rest); RunInPage("window.open(" + HttpUtility.JavaScriptStringEncode(rest, true) + ", '_blank')"); break;
                    case "script": Need(rest); RunInPage(rest); break;
                    case "reload": Browser().GetType().GetMethod("Reload").Invoke(Browser(), null); break;
                    default: throw new ArgumentException("unknown action '" + verb + "'");
                }
            }
            catch (Exception ex)
            {
                if (ex is TargetInvocationException && ex.InnerException != null) ex = ex.InnerException;
                Console.WriteLine("error: " + ex.Message);
            }
            mWindow.Refresh(mApp.Describe());
        }

        private static void Need(string argument)
        {
            if (argument.Length == 0) throw new ArgumentException("this action needs an argument");
        }

        /// <summary>Colours are given as the user sees them (#rrggbb) and kept as COLORREF 0x00BBGGRR.</summary>
        private void Theme(string[] words)
        {
            int theme;
            if (words.Length == 0 || !int.TryParse(words[0], out theme) || theme < 0 || theme > 3)
                throw new ArgumentException("theme takes 0 to 3 and optional #rrggbb colours");
            int[] colorRefs = null;
            if (words.Length > 1)
            {
                colorRefs = words.Skip(1).Select(w =>
                {
                    int rgb;
                    if (w.Length != 7 || w[0] != '#' || !int.TryParse(w.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out rgb))
                        throw new ArgumentException("not a #rrggbb colour: " + w);
                    return ((rgb >> 16) & 0xFF) | (rgb & 0xFF00) | ((rgb & 0xFF) << 16);
                }).ToArray();
            }
            mApp.SetTheme(theme, colorRefs);
        }

        /// <summary>The page's browser: the CoreWebView2 of the WebView2 control inside the task pane.</summary>
        private object Browser()
        {
            Control view = Find(mApp.TaskpaneHost, c => c.GetType().Name == "WebView2");
            object core = view?.GetType().GetProperty("CoreWebView2")?.GetValue(view);
            if (core == null) throw new InvalidOperationException("no page is loaded in a task pane");
            return core;
        }

        private void RunInPage(string script)
        {
            object core = Browser();
            core.GetType().GetMethod("ExecuteScriptAsync").Invoke(core, new object[] { script });
        }

        private static Control Find(Control root, Func<Control, bool> match)
        {
            if (root == null) return null;
            if (match(root)) return root;
            foreach (Control child in root.Controls)
            {
                Control found = Find(child, match);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>The open modal dialog, if any.</summary>
        public Form OpenDialog()
        {
            return Application.OpenForms.Cast<Form>().LastOrDefault(f => f != mWindow && f.Visible);
        }

        /// <summary>
        /// Answers a dialog as the user would: cancel, ok, or a file name typed into a file dialog
        /// and accepted. Only the first try of an answer says what the dialog showed.
        /// </summary>
        public void AnswerDialog(Form dialog, string answer, bool firstTry)
        {
            try
            {
                if (dialog == null) throw new InvalidOperationException("no dialog is open");
                Control name = Find(dialog, c => c.GetType() == typeof(ComboBox) && ((ComboBox)c).DropDownStyle != ComboBoxStyle.DropDownList);
                if (firstTry) Console.WriteLine("dialog \"" + dialog.Text + "\"" + (name != null ? " file name \"" + name.Text + "\"" : ""));
                if (answer == "cancel" || answer == "ok")
                {
                    var button = Find(dialog, c => c is Button && c.Text.Replace("&", "").Trim().Equals(answer, StringComparison.OrdinalIgnoreCase)) as Button;
                    if (button != null) button.PerformClick();
                    else { dialog.DialogResult = answer == "ok" ? DialogResult.OK : DialogResult.Cancel; dialog.Close(); }
                    return;
                }
                if (name == null) throw new InvalidOperationException("the dialog has no file name box");
                name.Text = answer;
                var accept = Find(dialog, c => c is Button && new[] { "Save", "Open", "OK" }.Contains(c.Text.Replace("&", "").Trim())) as Button;
                if (accept == null) throw new InvalidOperationException("the dialog has no Save or Open button");
                accept.PerformClick();
            }
            catch (Exception ex)
            {
                Console.WriteLine("error: " + ex.Message);
            }
            mWindow.Refresh(mApp.Describe());
        }
    }
}
