/*
 * Fills the task pane with a WebView2 browser and sets it up once a window handle exists. It then
 * loads the web app and attaches five bridges that all share its CoreWebView2 and this control. A
 * flag keeps set-up to a single run and is cleared on failure, so a later HandleCreated retries.
 * Disposal releases the bridges before the browser.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace SOLVEpad
{
    [Guid("45487580-F15F-4494-B29A-4976D32E1F4F")]
    [ProgId(ProgId)]
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.None)]
    public class MyTaskPaneControl : UserControl
    {
        /// <summary>
        /// Must match the ProgId attribute and the value MyPlugIn passes to AddControlAsync, which
        /// creates this control through COM.
        /// </summary>
        public const string ProgId = "SOLVEpad.TaskPaneControl";

        private readonly WebView2 mWebView;
        private const string AppUrl = "https://app.notesapp.example/?embed=solidworks";
        private SwDimensionBridge mDimensionBridge;
        private SwInterfaceBridge mInterfaceBridge;
        private SwPropertyBridge mPropertyBridge;
        private SwExportBridge mExportBridge;
        private SwMeasureBridge mMeasureBridge;
        private bool mWebViewInitStarted;

        public MyTaskPaneControl()
        {
            Dock = DockStyle.Fill;
            mWebView = new WebView2 { Dock = DockStyle.Fill };
            Controls.Add(mWebView);

            // Set-up waits for a window handle, and HandleCreated can fire again if the handle is
            // recreated, hence the flag.
            HandleCreated += async (_, __) => await InitializeWebViewAsync();
        }

        private async System.Threading.Tasks.Task InitializeWebViewAsync()
        {
            if (mWebViewInitStarted) return;
            // Set before the first await, so a second HandleCreated during set-up returns early
            // instead of creating a second environment.
            mWebViewInitStarted = true;

            try
            {
                // A per-user profile folder, so browser data such as cookies persists between
                // sessions; CreateDirectory does nothing if the folder already exists.
                string userDataFolder = System.IO.Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLVEpad",
                    "WebView2"
                );
                System.IO.Directory.CreateDirectory(userDataFolder);

                // A null browser folder makes WebView2 use the installed runtime.
                var env = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                await mWebView.EnsureCoreWebView2Async(env);
                mWebView.CoreWebView2.Settings.IsPasswordAutosaveEnabled = true;
                mWebView.CoreWebView2.Settings.IsGeneralAutofillEnabled = true;

                // Open target="_blank" links (Privacy/Terms footer anchors) in the user's default
                // browser instead of silently doing nothing. Handle inside the WebViewHost but
                // only launch real http(s) URLs - sv://, mailto:, javascript: must not be handed
                // to the OS shell.
                mWebView.CoreWebView2.NewWindowRequested += (sender, args) =>
                {
                    // Marked handled before the scheme check, so no pop-up window opens for any
                    // link; a mailto or javascript link is simply dropped.
                    args.Handled = true;
                    if (Uri.TryCreate(args.Uri, UriKind.Absolute, out var target) &&
                        (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                    {
                        // The shell opens the URL with the default browser; UseShellExecute is
                        // what lets a URL stand in as the file name.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = target.AbsoluteUri,
                            UseShellExecute = true
                        });
                    }
                };

                // Navigate returns without waiting for the page, so the bridges below start while
                // it loads.
                mWebView.CoreWebView2.Navigate(AppUrl);

                mDimensionBridge = new SwDimensionBridge(mWebView.CoreWebView2, this);
                mDimensionBridge.Start();

                mInterfaceBridge = new SwInterfaceBridge(mWebView.CoreWebView2, this);
                mInterfaceBridge.Start();

                mPropertyBridge = new SwPropertyBridge(mWebView.CoreWebView2, this);
                mPropertyBridge.Start();

                mExportBridge = new SwExportBridge(mWebView.CoreWebView2, this);
                mExportBridge.Start();

                mMeasureBridge = new SwMeasureBridge(mWebView.CoreWebView2, this);
                mMeasureBridge.Start();
            }
            catch (Exception ex)
            {
                // Re-enter on next HandleCreated if init failed, so a transient error
                // doesn't permanently strand the user on the default white WebView2 background.
                mWebViewInitStarted = false;
                MessageBox.Show("WebView2 failed to initialize:\n\n" + ex.Message, "WebView2", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Bridges go first, while the CoreWebView2 they were given is still alive, and
                // each one is null if set-up stopped before reaching it.
                mDimensionBridge?.Dispose();
                mInterfaceBridge?.Dispose();
                mPropertyBridge?.Dispose();
                mExportBridge?.Dispose();
                mMeasureBridge?.Dispose();
                mWebView?.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
