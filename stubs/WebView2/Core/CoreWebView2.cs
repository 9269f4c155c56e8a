// Stand-in for Microsoft.Web.WebView2.Core.CoreWebView2 (Microsoft.Web.WebView2 NuGet package).
// A plain browser stand-in: whatever URL it is sent to, it records the URL and runs the stand-in page
// script solvepad-page.js (beside WebView2.dll) in a fresh Jint engine. Like the real one it is used on
// its UI thread only (other threads get InvalidOperationException), runs scripts and raises its events
// later on that thread (posted, never inside the caller), and completes its tasks there.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Jint.Native.Json;
using Jint.Runtime;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        /// <summary>File name of the stand-in page, looked for beside WebView2.dll.</summary>
        internal const string PageFileName = "solvepad-page.js";

        private readonly WebView2Control _control;
        private readonly CoreWebView2Settings _settings = new CoreWebView2Settings();
        private readonly CoreWebView2Environment _environment;
        private readonly int _uiThreadId;
        private Engine _engine;          // touched on the UI thread only
        private string _source = "about:blank";
        private bool _closed;

        internal CoreWebView2(WebView2Control control, CoreWebView2Environment environment)
        {
            _control = control;
            _environment = environment;
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            _engine = NewEngine();
        }

        // ------------------------------------------------------------------ public API

        public CoreWebView2Settings Settings { get { VerifyAccess(); return _settings; } }

        public CoreWebView2Environment Environment { get { VerifyAccess(); return _environment; } }

        /// <summary>Raised (posted, on the UI thread) after each Navigate or Reload.</summary>
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;

        /// <summary>Raised (posted, on the UI thread) for each chrome.webview.postMessage of the page.</summary>
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>Raised (posted, on the UI thread) for each window.open of the page.</summary>
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        /// <summary>
        /// Records the URL and loads the stand-in page, whatever the URL, into a fresh script engine (the
        /// control's text is cleared, as for a new document); NavigationCompleted follows, posted.
        /// An URL that is not absolute throws ArgumentException, as in WebView2.
        /// </summary>
        public void Navigate(string uri)
        {
            VerifyAccess();
            if (uri == null || !Uri.TryCreate(uri, UriKind.Absolute, out _))
                throw new ArgumentException("The URI must be absolute.", nameof(uri));
            _source = uri;
            LoadPage();
        }

        /// <summary>Loads the stand-in page again at the same URL; NavigationCompleted follows, posted.</summary>
        public void Reload()
        {
            VerifyAccess();
            LoadPage();
        }

        /// <summary>
        /// Runs the script later on the UI thread (never inside this call) in the current page and completes
        /// with its result JSON-encoded: 'ok' gives "\"ok\"", undefined (or anything JSON can't encode) gives
        /// "null". A script that throws also gives "null", as in WebView2; the page prints `error &lt;message&gt;`.
        /// </summary>
        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            VerifyAccess();
            if (javaScript == null) throw new ArgumentNullException(nameof(javaScript));
            var tcs = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try { tcs.SetResult(RunScript(javaScript)); }
                catch (Exception ex) { tcs.SetException(ex); }
            }, () => tcs.TrySetException(ClosedException()));
            return tcs.Task;
        }

        /// <summary>Delivers the text, posted, to the page's chrome.webview 'message' listeners as event.data.</summary>
        public void PostWebMessageAsString(string webMessageAsString)
        {
            VerifyAccess();
            string text = webMessageAsString ?? "";
            Post(() => Deliver(text), null);
        }

        /// <summary>Writes a PNG or JPEG of the control (as it is drawn at that moment) to the stream.</summary>
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            VerifyAccess();
            if (imageStream == null) throw new ArgumentNullException(nameof(imageStream));
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                try
                {
                    using (Bitmap bmp = _control.Snapshot())
                        bmp.Save(imageStream, imageFormat == CoreWebView2CapturePreviewImageFormat.Jpeg ? ImageFormat.Jpeg : ImageFormat.Png);
                    tcs.SetResult(true);
                }
                catch (Exception ex) { tcs.SetException(ex); }
            }, () => tcs.TrySetException(ClosedException()));
            return tcs.Task;
        }

        /// <summary>
        /// Writes a one-page PDF: MediaBox PageWidth*72 x PageHeight*72 points (swapped for landscape), the page's output lines in
        /// Helvetica inside the margins. Completes true when written, false when the file can't be written.
        /// A null settings object means the defaults.
        /// </summary>
        public Task<bool> PrintToPdfAsync(string ResultFilePath, CoreWebView2PrintSettings printSettings = null)
        {
            VerifyAccess();
            var settings = printSettings ?? new CoreWebView2PrintSettings();
            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            Post(() =>
            {
                bool ok;
                try
                {
                    byte[] pdf = MinimalPdf.Build(_control.PageLines(), settings);
                    File.WriteAllBytes(Path.GetFullPath(ResultFilePath), pdf);
                    ok = true;
                }
                catch (Exception) { ok = false; }
                tcs.SetResult(ok);
            }, () => tcs.TrySetException(ClosedException()));
            return tcs.Task;
        }

        // ------------------------------------------------------------------ internals

        /// <summary>Called by the control when it is disposed: later calls throw, pending work is dropped.</summary>
        internal void Close()
        {
            _closed = true;
            _engine = null;
        }

        private void VerifyAccess()
        {
            if (_closed) throw ClosedException();
            if (Thread.CurrentThread.ManagedThreadId != _uiThreadId)
                throw new InvalidOperationException("CoreWebView2 can only be accessed from the UI thread.");
        }

        private static InvalidOperationException ClosedException() =>
            new InvalidOperationException("CoreWebView2 members cannot be accessed after the WebView2 control is disposed.");

        /// <summary>Queues work on the UI thread; onDropped runs if it can't be queued or the control closed meanwhile.</summary>
        private void Post(Action work, Action onDropped)
        {
            Action run = () =>
            {
                if (_closed) { onDropped?.Invoke(); return; }
                work();
            };
            if (!_control.PostToUi(run)) onDropped?.Invoke();
        }

        private Engine NewEngine()
        {
            var engine = new Engine();
            engine.SetValue("__host_print", new Action<string>(PrintLine));
            engine.SetValue("__host_postMessage", new Action<bool, string, string>(OnPagePostMessage));
            engine.SetValue("__host_open", new Action<string>(OnPageWindowOpen));
            engine.Execute("var window = globalThis;");
            return engine;
        }

        private void LoadPage()
        {
            _control.ClearPage();
            PrintLine("navigate " + _source);
            Engine engine = NewEngine();
            _engine = engine;
            string path = Path.Combine(Path.GetDirectoryName(typeof(CoreWebView2).Assembly.Location) ?? ".", PageFileName);
            try
            {
                engine.Execute(File.ReadAllText(path), path);
            }
            catch (Exception ex)
            {
                PrintLine("error stand-in page not loaded (" + path + "): " + Describe(ex));
            }
            Post(() => Raise(NavigationCompleted, new CoreWebView2NavigationCompletedEventArgs(), nameof(NavigationCompleted)), null);
        }

        private string RunScript(string script)
        {
            Engine engine = _engine;
            try
            {
                JsValue value = engine.Evaluate(script);
                JsValue json = new JsonSerializer(engine).Serialize(value, JsValue.Undefined, JsValue.Undefined);
                return json.IsString() ? json.AsString() : "null";
            }
            catch (Exception ex) when (!(ex is OutOfMemoryException))
            {
                PrintLine("error " + Describe(ex));
                return "null";
            }
        }

        private void Deliver(string text)
        {
            try { _engine.Invoke(_engine.Evaluate("window.chrome.webview.__deliver"), text); }
            catch (Exception ex) when (!(ex is OutOfMemoryException)) { PrintLine("error " + Describe(ex)); }
        }

        private static string Describe(Exception ex)
        {
            // A thrown Error reads "ReferenceError: x is not defined"; a thrown non-Error value reads as its string.
            string text = ex is JavaScriptException js ? js.Error.ToString() : null;
            return string.IsNullOrEmpty(text) ? ex.Message : text;
        }

        /// <summary>One output line of the page: standard output (flushed) and the control.</summary>
        private void PrintLine(string text)
        {
            string line = PageOutput.OneLine(text);
            PageOutput.WriteLine(line);
            _control.ShowLine(line);
        }

        private void OnPagePostMessage(bool isString, string text, string json)
        {
            var args = new CoreWebView2WebMessageReceivedEventArgs(json ?? "null", isString ? (text ?? "") : null);
            Post(() => Raise(WebMessageReceived, args, nameof(WebMessageReceived)), null);
        }

        private void OnPageWindowOpen(string url)
        {
            string target = url ?? "";
            if (Uri.TryCreate(_source, UriKind.Absolute, out Uri page) && Uri.TryCreate(page, target, out Uri resolved))
                target = resolved.AbsoluteUri;
            var args = new CoreWebView2NewWindowRequestedEventArgs(target);
            Post(() =>
            {
                Raise(NewWindowRequested, args, nameof(NewWindowRequested));
                if (!args.Handled && !_closed) PrintLine("popup " + args.Uri);
            }, null);
        }

        /// <summary>Each handler runs on its own; one that throws is reported on stderr and the rest still run.</summary>
        private void Raise<T>(EventHandler<T> handlers, T args, string name)
        {
            if (handlers == null || _closed) return;
            foreach (EventHandler<T> h in handlers.GetInvocationList())
            {
                try { h(this, args); }
                catch (Exception ex) { PageOutput.Diagnostic(name + " handler threw " + ex); }
            }
        }
    }
}
