/*
 * Keeps the hosted page in step with the SOLIDWORKS brightness theme and also tells it the add-in
 * version and the diagnostic-logging flag. Start obtains the SldWorks object, then pushes state
 * when navigation completes, when the owner control is shown or focused, and once immediately. A
 * one-second timer pushes again only when the theme preference value differs from _lastTheme. Each
 * push builds a small self-invoking script that calls a window.solvepad handler if one exists and
 * returns 'ok' or 'no-handler'. ExecuteAndLog runs that script on the owner's thread and logs the
 * reply. Diagnostics decides the logging flag once per process from a folder under local
 * application data.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using CADBooster.SolidDna;
using Microsoft.Web.WebView2.Core;
using SolidWorks.Interop.sldworks;

namespace SOLVEpad
{
    /// <summary>
    /// Host-side half of the SOLVEpad SolidWorks interface bridge.
    ///
    /// The page picks light/dark from the SolidWorks brightness theme preference instead of the OS.
    /// This bridge reads the live preference and pushes updates to the page as it changes; whether the
    /// page uses them is up to the page, not a decision made here.
    ///
    /// We POLL the preference rather than subscribing to an Add-in event.
    /// </summary>
    public class SwInterfaceBridge : IDisposable
    {
        private readonly CoreWebView2 _webView;
        private readonly Control _owner;
        /// <summary>
        /// Null until Start and again after Dispose; ReadTheme and ReadHostThemeColors check it and
        /// return their failure sentinels instead of calling into it.
        /// </summary>
        private SldWorks _swApp;

        // ---- theme polling ----
        private System.Windows.Forms.Timer _pollTimer;
        /// <summary>
        /// A theme change in the host reaches the page within about one tick, roughly a second.
        /// </summary>
        private const int PollIntervalMs = 1000;

        // ---- index of the host panel background colour in the theme colour list ----
        private const int HostBgIndex = 0;

        // The theme colours are COLORREF (0x00BBGGRR) values, converted with a plain BGR→RGB byte swap.
        private const bool ColorsAreColorRef = true;

        // SolidWorks user preference holding the brightness theme
        private const int BrightnessThemePreference = 554;

        // last-observed brightness theme value; int.MinValue = not read / read failed
        private int _lastTheme = int.MinValue;

        /// <summary>
        /// Like the export bridge, this only stores references; hooks, the timer and the first push
        /// all wait for Start.
        /// </summary>
        public SwInterfaceBridge(CoreWebView2 webView, Control owner)
        {
            _webView = webView;
            _owner = owner;
        }

        public void Start()
        {
            // If no SldWorks object is available, Start returns before any hook, timer or push, so
            // the page never receives theme, version or diagnostics from this bridge.
            _swApp = SolidWorksEnvironment.Application.UnsafeObject;
            if (_swApp == null)
            {
                Logger.LogDebugSource("SOLVEpad interface bridge: could not get SldWorks from UnsafeObject");
                return;
            }

            // Push the initial theme once the page has loaded, and again whenever our owner control
            // is shown/activated (e.g. the task pane regains focus) as a safety net.
            try { _webView.NavigationCompleted += OnNavigationCompleted; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad interface bridge: NavigationCompleted hook failed - " + ex); }
            if (_owner != null)
            {
                // Both events call the same handler, so each show, hide or focus triggers a full
                // push, including version and diagnostics.
                _owner.VisibleChanged += OnOwnerActivated;
                _owner.GotFocus += OnOwnerActivated;
            }

            // Poll for SW theme changes.
            try
            {
                // A Windows Forms timer raises Tick through the message loop of the thread that
                // created it, so when Start runs on the UI thread, OnPollTick runs there too.
                _pollTimer = new System.Windows.Forms.Timer();
                _pollTimer.Interval = PollIntervalMs;
                _pollTimer.Tick += OnPollTick;
                _pollTimer.Start();
            }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad interface bridge: poll timer start failed - " + ex); }

            // Push the current theme right away as well.
            PushHostTheme();

            Logger.LogDebugSource("SOLVEpad interface bridge: started (polling theme every " + PollIntervalMs + "ms)");
        }

        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Pushed after every navigation so a reloaded page starts with current state.
            PushHostTheme();
        }

        private void OnOwnerActivated(object sender, EventArgs e)
        {
            PushHostTheme();
        }

        /// <summary>
        /// 1s tick: re-read the live theme pref and push only when it changed. This is how the pane
        /// repaints when SolidWorks flips dark/light.
        /// </summary>
        private void OnPollTick(object sender, EventArgs e)
        {
            // A failed read leaves _lastTheme untouched, so the next tick simply tries again.
            int theme = ReadTheme();
            if (theme == int.MinValue) { return; }
            if (theme == _lastTheme) { return; }

            // The first successful read is pushed without a change log line; for example, from the
            // sentinel a read of 2 pushes dark silently, then a later read of 0 logs the change
            // and pushes light.
            bool wasChange = _lastTheme != int.MinValue;
            _lastTheme = theme;
            if (wasChange)
            {
                Logger.LogDebugSource("SOLVEpad interface bridge: brightness theme changed -> " + ThemeName(theme) + " (" + theme + ")");
            }
            PushTheme(theme);
        }

        public void PushHostTheme()
        {
            // If the read below fails, _lastTheme stays at the sentinel, so the next poll tick
            // treats any successful read as new and pushes it.
            _lastTheme = int.MinValue; // force a re-push even if the value is unchanged from last time
            int theme = ReadTheme();
            if (theme != int.MinValue)
            {
                _lastTheme = theme;
                PushTheme(theme);
            }
            // Version and diagnostics are pushed even when the theme could not be read.
            PushAddinVersion();
            PushDiagnostics();
        }

        /// <summary>
        /// Pushes the add-in version so the editor can show it. The version is read from the
        /// SOLVEpad.dll assembly, so the editor shows what's actually installed.
        /// </summary>
        private void PushAddinVersion()
        {
            if (_webView == null) { return; }
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string script =
                "(function(){ " +
                "if (window.solvepad && window.solvepad.onAddinVersion) {" +
                "window.solvepad.onAddinVersion('" + version + "'); " +
                "return 'ok'; " +
                "} return 'no-handler'; " +
                "})()";
            Logger.LogDebugSource("SOLVEpad interface bridge: pushing addin version -> " + version);
            ExecuteAndLog(script);
        }

        /// <summary>
        /// Pushes the diagnostic-logging flag (the %LOCALAPPDATA%\SOLVEpad\logging.enabled switch,
        /// read once per add-in session) so the editor can gate its client-side diagnostic logging.
        /// </summary>
        private void PushDiagnostics()
        {
            if (_webView == null) { return; }
            // The flag is fixed on first use of Diagnostics; creating or deleting the switch file
            // later has no effect until the add-in is loaded again.
            bool logging = Diagnostics.LoggingEnabled;
            string script =
                "(function(){ " +
                "if (window.solvepad && window.solvepad.onDiagnostics) {" +
                "window.solvepad.onDiagnostics({ logging: " + (logging ? "true" : "false") + " }); " +
                "return 'ok'; " +
                "} return 'no-handler'; " +
                "})()";
            ExecuteAndLog(script);
        }

        /// <summary>
        /// Reads the live single-value theme preference from SolidWorks.
        /// Returns int.MinValue if the call fails or the app is unavailable.
        /// </summary>
        private int ReadTheme()
        {
            if (_swApp == null) { return int.MinValue; }
            try
            {
                // The raw integer is returned without a range check; ThemeName maps anything
                // outside 0 to 3 to "unknown".
                return _swApp.GetUserPreferenceIntegerValue(BrightnessThemePreference);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad interface bridge: read theme pref failed - " + ex);
                return int.MinValue;
            }
        }

        /// <summary>
        /// Human-readable name for a single-value theme pref (0..3).
        /// </summary>
        private static string ThemeName(int t)
        {
            switch (t)
            {
                // These names are what the page receives as its theme value, so changing them
                // changes the page-side contract.
                case 0: return "light";
                case 1: return "medium";
                case 2: return "dark";
                case 3: return "mediumLight";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Reads the current theme's interface colours as raw ints and converts each COLORREF 0x00BBGGRR
        /// to a "#rrggbb" CSS string, using the plain BGR→RGB byte swap.
        /// </summary>
        private string[] ReadHostThemeColors()
        {
            if (_swApp == null) { return null; }
            try
            {
                object colorRefValues;
                // The returned count is only logged; the array itself decides how many colours are
                // converted.
                int count = _swApp.GetInterfaceBrightnessThemeColors(out colorRefValues);
                // An out value that is not an array casts to null and is handled like an empty
                // list.
                System.Array arr = colorRefValues as System.Array;
                if (arr == null || arr.Length == 0)
                {
                    Logger.LogDebugSource("SOLVEpad interface bridge: theme colors empty (count=" + count + ")");
                    return null;
                }

                string[] hex = new string[arr.Length];
                for (int i = 0; i < arr.Length; i++)
                {
                    // Worked example: 0x00332211 gives r = 0x11, g = 0x22, b = 0x33, so the CSS
                    // string is "#112233".
                    int cr = Convert.ToInt32(arr.GetValue(i)); // 0x00BBGGRR
                    // COLORREF 0x00BBGGRR → RGB: red is bits 0-7, green 8-15, blue 16-23.
                    int r = (cr >> 0) & 0xFF;
                    int g = (cr >> 8) & 0xFF;
                    int b = (cr >> 16) & 0xFF;
                    hex[i] = "#" + r.ToString("X2") + g.ToString("X2") + b.ToString("X2");
                }
                return hex;
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad interface bridge: read theme colors failed - " + ex);
                // On failure, null is returned and PushTheme still pushes the theme name, with bg
                // null and an empty colour list.
                return null;
            }
        }

        /// <summary>
        /// Pushes the theme name from the single-value pref (authoritative) together with the host
        /// colours, using the host panel background colour as bg when available.
        /// </summary>
        private void PushTheme(int theme)
        {
            // Without a webview nothing is read or logged, not even the theme name.
            if (_webView == null) { return; }

            string[] colors = ReadHostThemeColors();
            Logger.LogDebugSource("SOLVEpad interface bridge: theme=" + ThemeName(theme) + " (" + theme + ")");
            if (colors != null)
            {
                // Log every host colour that was read.
                for (int i = 0; i < colors.Length; i++)
                {
                    Logger.LogDebugSource("SOLVEpad interface bridge: theme[" + i + "] = " + colors[i]);
                }
            }
            string bg = "null";
            string colorsJs = "[]";
            if (colors != null && colors.Length != 0)
            {
                // Falls back to the first colour when the list is shorter than HostBgIndex + 1.
                int hostBgIdx = colors.Length > HostBgIndex ? HostBgIndex : 0;
                // Each value is "#" followed by hex digits, so wrapping it in single quotes needs
                // no escaping.
                bg = "'" + colors[hostBgIdx] + "'";
                string[] quoted = new string[colors.Length];
                for (int i = 0; i < colors.Length; i++) { quoted[i] = "'" + colors[i] + "'"; }
                colorsJs = "[" + string.Join(",", quoted) + "]";
            }
            // For theme 2 and colours #112233 and #445566, this produces onHostTheme({ theme:
            // 'dark', bg: '#112233', colors: ['#112233','#445566'] }).
            string script =
                "(function(){ " +
                "if (window.solvepad && window.solvepad.onHostTheme) {" +
                "window.solvepad.onHostTheme({ theme: '" + ThemeName(theme) + "', bg: " + bg + ", colors: " + colorsJs + " }); " +
                "return 'ok'; " +
                "} return 'no-handler'; " +
                "})()";
            ExecuteAndLog(script);
        }

        /// <summary>
        /// Runs the script on the UI/owner thread and logs the result/fault so a silent failure is
        /// visible in the debug log.
        /// </summary>
        private void ExecuteAndLog(string script)
        {
            Action ui = () =>
            {
                try
                {
                    // ExecuteScriptAsync has to be called on the webview's UI thread, which is why
                    // the call sits inside the marshalled action; the result it yields is
                    // JSON-encoded, so the log shows the string with quotes.
                    _webView.ExecuteScriptAsync(script).ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            Logger.LogDebugSource("SOLVEpad interface bridge: ExecuteScriptAsync faulted - " + task.Exception?.ToString());
                        }
                        else
                        {
                            Logger.LogDebugSource("SOLVEpad interface bridge: JS ack = " + task.Result);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogDebugSource("SOLVEpad interface bridge: ExecuteScriptAsync threw - " + ex);
                }
            };

            // Posted to the owner's thread when off it, run inline otherwise, matching the export
            // bridge.
            if (_owner != null && _owner.InvokeRequired) { _owner.BeginInvoke(ui); }
            else { ui(); }
        }

        public void Dispose()
        {
            // Stop and dispose the theme poll timer first so it can't fire during teardown.
            try
            {
                if (_pollTimer != null)
                {
                    // Stopped, unhooked and disposed before the other hooks come off, so no tick
                    // can start a push during teardown.
                    _pollTimer.Stop();
                    _pollTimer.Tick -= OnPollTick;
                    _pollTimer.Dispose();
                }
            }
            catch { }
            _pollTimer = null;

            try { if (_webView != null) { _webView.NavigationCompleted -= OnNavigationCompleted; } }
            catch { }
            if (_owner != null)
            {
                try { _owner.VisibleChanged -= OnOwnerActivated; } catch { }
                try { _owner.GotFocus -= OnOwnerActivated; } catch { }
            }
            // Cleared last so any handler still running afterwards reads the failure sentinels
            // instead of calling SOLIDWORKS.
            _swApp = null;
            Logger.LogDebugSource("SOLVEpad interface bridge: disposed");
        }
    }

    /// <summary>
    /// Diagnostic logging is OFF by default and is turned on by creating a file matching
    /// logging.enabled* in %LOCALAPPDATA%\SOLVEpad.
    /// </summary>
    public static class Diagnostics
    {
        // Read once per add-in session.
        private static readonly bool _loggingEnabled = ResolveLoggingEnabled();

        /// <summary>
        /// Every read returns the value fixed in the static initializer.
        /// </summary>
        public static bool LoggingEnabled { get { return _loggingEnabled; } }

        /// <summary>
        /// True only when the folder exists and holds at least one file whose name starts with
        /// logging.enabled, such as logging.enabled or logging.enabled.txt; any exception, such as
        /// denied access, means false.
        /// </summary>
        private static bool ResolveLoggingEnabled()
        {
            try
            {
                string dataDir = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SOLVEpad");
                return Directory.Exists(dataDir)
                    && Directory.GetFiles(dataDir, "logging.enabled*").Length > 0;
            }
            catch { return false; }
        }
    }
}
