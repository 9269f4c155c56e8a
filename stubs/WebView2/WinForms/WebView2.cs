// Stand-in for Microsoft.Web.WebView2.WinForms.WebView2 (Microsoft.Web.WebView2 NuGet package): a WinForms
// control that shows the stand-in page's output as text (a read-only multi-line TextBox filling it).
// CoreWebView2 is null until EnsureCoreWebView2Async completes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox _text;
        private readonly List<string> _lines = new List<string>();
        private readonly int _uiThreadId;
        private SynchronizationContext _uiContext;
        private Task _initializing;

        public WebView2()
        {
            _uiThreadId = Thread.CurrentThread.ManagedThreadId;
            _uiContext = SynchronizationContext.Current;
            _text = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                Dock = DockStyle.Fill,
                BackColor = Color.White,
            };
            Controls.Add(_text);
        }

        /// <summary>Null until EnsureCoreWebView2Async has completed.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>
        /// Call on the UI thread. Completes later (posted) with CoreWebView2 set; a second call returns the
        /// same task.
        /// </summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
            if (Thread.CurrentThread.ManagedThreadId != _uiThreadId)
                throw new InvalidOperationException("EnsureCoreWebView2Async must be called on the UI thread.");
            if (_initializing != null) return _initializing;
            if (!(_uiContext is WindowsFormsSynchronizationContext)) _uiContext = SynchronizationContext.Current;

            var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _initializing = tcs.Task;
            CoreWebView2Environment env = environment;
            Action create = () =>
            {
                try
                {
                    if (IsDisposed) throw new ObjectDisposedException(nameof(WebView2));
                    if (env == null) env = CoreWebView2Environment.CreateAsync().Result;
                    CoreWebView2 = new CoreWebView2(this, env);
                    tcs.SetResult(true);
                }
                catch (Exception ex) { tcs.SetException(ex); }
            };
            if (!PostToUi(create)) tcs.SetException(new InvalidOperationException(
                "The WebView2 stand-in needs a window handle or a UI SynchronizationContext to initialize."));
            return tcs.Task;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }

        // ------------------------------------------------------------------ used by CoreWebView2

        /// <summary>
        /// Queues work on the UI thread, first in first out: through the thread's WindowsFormsSynchronizationContext
        /// captured when the control was made, else Control.BeginInvoke once a handle exists. False when it can't.
        /// </summary>
        internal bool PostToUi(Action work)
        {
            if (IsDisposed || Disposing) return false;
            if (_uiContext is WindowsFormsSynchronizationContext)
            {
                try { _uiContext.Post(_ => work(), null); return true; }
                catch (InvalidOperationException) { }
            }
            if (IsHandleCreated)
            {
                try { BeginInvoke(work); return true; }
                catch (InvalidOperationException) { }
            }
            return false;
        }

        internal void ShowLine(string line)
        {
            _lines.Add(line);
            _text.AppendText(line + System.Environment.NewLine);
        }

        internal void ClearPage()
        {
            _lines.Clear();
            _text.Text = "";
        }

        internal IList<string> PageLines() => _lines.ToArray();

        /// <summary>
        /// An image of the control (at least 1 x 1 pixels): the page text as the control shows it, the last
        /// lines that fit, black on white in the text box's font. Drawn here rather than by DrawToBitmap,
        /// which under Mono leaves out the text box's text.
        /// </summary>
        internal Bitmap Snapshot()
        {
            int w = Math.Max(1, Width), h = Math.Max(1, Height);
            var bmp = new Bitmap(w, h);
            using (Graphics g = Graphics.FromImage(bmp))
            using (var format = new StringFormat(StringFormatFlags.NoWrap) { Trimming = StringTrimming.EllipsisCharacter })
            {
                g.Clear(Color.White);
                Font font = _text.Font;
                int lineHeight = Math.Max(1, font.Height);
                int fit = Math.Max(1, (h - 4) / lineHeight);
                float y = 2;
                for (int i = Math.Max(0, _lines.Count - fit); i < _lines.Count; i++, y += lineHeight)
                    g.DrawString(_lines[i], font, Brushes.Black, new RectangleF(2, y, Math.Max(1, w - 4), lineHeight + 3), format);
            }
            return bmp;
        }
    }
}
