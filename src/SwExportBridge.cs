/*
 * Turns a save-as-PDF request posted by the hosted page into a PDF file on disk. Start subscribes
 * OnWebMessage to the WebView2 message event. Matching messages are parsed by HandleExport, which
 * runs DoExport on the owner control's thread. DoExport shows the save dialog, builds page
 * settings through BuildPrintSettings and calls PrintToPdfAsync. Back on the UI thread, it then
 * either reports the failure or opens the file. Every exit from DoExport (cancel, fault, false
 * result or success) ends in NotifyDone, and SafeHandler wraps each callback so exceptions are
 * logged rather than reaching the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using CADBooster.SolidDna;
using Microsoft.Web.WebView2.Core;

namespace SOLVEpad
{
    /// <summary>
    /// Host-side half of the SOLVEpad native PDF export.
    ///
    /// The page posts a tiny version-1 protocol over chrome.webview.postMessage:
    ///
    ///   exportpdf:{size}:{orientation}:{base64utf8(filename)}   (size = "letter"|"a4", orientation = "portrait"|"landscape")
    ///
    /// We handle it on the UI thread:
    ///   1. open a standard Windows file-save dialog (default extension .pdf, user can change folder/name);
    ///   2. decide a WebView2 print layout (page dimensions, portrait or landscape) and build a
    ///      <see cref="CoreWebView2PrintSettings"/> with header/footer suppressed and backgrounds printed;
    ///   3. call <see cref="CoreWebView2.PrintToPdfAsync"/> to render the current page to that file;
    ///   4. on success, ask the OS to open the PDF so the user sees the result immediately;
    ///   5. always finish with <see cref="NotifyDone"/>, which clears the page's print footnote.
    /// </summary>
    public class SwExportBridge : IDisposable
    {
        /// <summary>
        /// Every export step runs against this instance; Start and NotifyDone do nothing when it is
        /// null.
        /// </summary>
        private readonly CoreWebView2 _webView;
        private readonly Control _owner;

        /// <summary>
        /// Matched ordinally and case-sensitively, so any posted string not starting with exactly
        /// this text is ignored by OnWebMessage.
        /// </summary>
        private const string ExportPrefix = "exportpdf:";
        private const double LetterWidthIn = 8.5;
        private const double LetterHeightIn = 11.0;
        private const double A4WidthIn = 8.27;   // 210 mm
        private const double A4HeightIn = 11.69; // 297 mm
        /// <summary>
        /// Applied to all four sides, so portrait Letter leaves a content area of 8.5 - 1.5 = 7 by
        /// 11 - 1.5 = 9.5 inches.
        /// </summary>
        private const double MarginIn = 0.75;

        /// <summary>
        /// Only stores the references; nothing is subscribed until Start is called, so messages
        /// posted before that are not handled.
        /// </summary>
        public SwExportBridge(CoreWebView2 webView, Control owner)
        {
            _webView = webView;
            _owner = owner;
        }

        public void Start()
        {
            // Without a webview the handler is never attached, so export requests are silently
            // ignored for the life of this object.
            if (_webView == null)
            {
                Logger.LogDebugSource("SOLVEpad export bridge: no CoreWebView2, not starting");
                return;
            }
            // A failure to attach is only logged, and the started line below is still written.
            try { _webView.WebMessageReceived += OnWebMessage; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad export bridge: WebMessageReceived hook failed - " + ex); }
            Logger.LogDebugSource("SOLVEpad export bridge: started");
        }

        /// <summary>
        /// Runs a handler body behind a blanket try/catch and logs any exception, so a single failing
        /// message or export never escapes into the host.
        /// </summary>
        private void SafeHandler(string where, Action body)
        {
            // The exception stops at this point, so a body that fails midway gets no second chance
            // to call NotifyDone; each body has to leave the page consistent before anything that
            // can throw.
            try { body(); }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad export bridge: handler '" + where + "' failed - " + ex); }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            SafeHandler("OnWebMessage", () =>
            {
                string msg = null;
                // TryGetWebMessageAsString throws when the page posted a non-string value; the
                // empty catch turns that into null, which the next check drops.
                try { msg = args.TryGetWebMessageAsString(); } catch { }
                if (string.IsNullOrEmpty(msg)) { return; }
                if (!msg.StartsWith(ExportPrefix, StringComparison.Ordinal)) { return; }

                Logger.LogDebugSource("SOLVEpad export bridge: web message <- " + msg);
                // Only the text after the prefix goes on; for example,
                // "exportpdf:a4:landscape:<b64>" hands "a4:landscape:<b64>" to HandleExport.
                HandleExport(msg.Substring(ExportPrefix.Length));
            });
        }

        /// <summary>
        /// Parses the version-1 payload, base64-decodes the filename, then opens the Save dialog on the
        /// UI thread and drives PrintToPdfAsync from there.
        /// </summary>
        private void HandleExport(string payload)
        {
            // Defaults stand whenever a piece is missing, empty or fails to decode; a payload of
            // "::" yields Letter, portrait and the default name.
            string size = "letter";
            string orientation = "portrait";
            string fileName = "SOLVEpad Export";

            try
            {
                // exportpdf:{size}:{orientation}:{base64}
                string[] pieces = payload.Split(new[] { ':' }, 3);
                // Size and orientation are not validated here; BuildPrintSettings treats anything
                // other than "a4" as Letter and anything other than "landscape" as portrait.
                if (pieces.Length >= 1 && !string.IsNullOrEmpty(pieces[0])) { size = pieces[0]; }
                if (pieces.Length >= 2 && !string.IsNullOrEmpty(pieces[1])) { orientation = pieces[1]; }
                if (pieces.Length >= 3 && !string.IsNullOrEmpty(pieces[2]))
                {
                    try
                    {
                        // Invalid base64 throws a FormatException, which the inner catch logs
                        // while keeping the default name; a decoded name that trims to empty also
                        // keeps the default.
                        byte[] bytes = Convert.FromBase64String(pieces[2]);
                        string decoded = Encoding.UTF8.GetString(bytes).Trim();
                        if (!string.IsNullOrEmpty(decoded)) { fileName = decoded; }
                    }
                    catch (Exception ex) { Logger.LogDebugSource("SOLVEpad export bridge: filename decode failed - " + ex); }
                }
            }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad export bridge: payload parse failed - " + ex); }

            // Runs after decoding, so whichever name survived, decoded or default, is made usable
            // as a file name before the dialog sees it.
            fileName = SanitizeFileName(fileName);

            // DoExport shows a modal dialog, so it is posted to the owner's thread with
            // BeginInvoke when the event arrived elsewhere, and otherwise runs inline on the
            // current thread.
            Action ui = () => { SafeHandler("DoExport", () => { DoExport(size, orientation, fileName); }); };
            if (_owner != null && _owner.InvokeRequired) { _owner.BeginInvoke(ui); }
            else { ui(); }
        }

        /// <summary>
        /// Runs on the UI thread. Shows the Save dialog, then renders the page to the chosen path via
        /// <see cref="CoreWebView2.PrintToPdfAsync"/>, opens the PDF on success, and signals the page.
        /// </summary>
        private void DoExport(string size, string orientation, string fileName)
        {
            string targetPath;
            using (SaveFileDialog dlg = new SaveFileDialog())
            {
                dlg.Title = "Save PDF";
                dlg.Filter = "PDF files (*.pdf)|*.pdf";
                dlg.DefaultExt = "pdf";
                dlg.AddExtension = true;
                // Only a base name is suggested; with AddExtension and DefaultExt set, the dialog
                // appends ".pdf" when the user types no extension.
                dlg.FileName = fileName;
                // Starts in the user's Documents folder on every export, whatever folder was used
                // last time.
                dlg.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

                // Cancelling still calls NotifyDone so the page's print-only element is removed
                // even though no PDF is made.
                if (dlg.ShowDialog(_owner) != DialogResult.OK)
                {
                    Logger.LogDebugSource("SOLVEpad export bridge: user cancelled save dialog");
                    NotifyDone();
                    return;
                }
                // Captured before the dialog is disposed; the same path is used by the print call
                // and the open-on-complete step.
                targetPath = dlg.FileName;
            }

            // Settings are built only after the user confirmed a path, so a cancelled export never
            // creates any.
            CoreWebView2PrintSettings settings = BuildPrintSettings(size, orientation);

            // The continuation is not tied to the UI thread, so its work is wrapped in an action
            // and marshalled back at the end of the lambda before any MessageBox or script call.
            _webView.PrintToPdfAsync(targetPath, settings).ContinueWith(task =>
            {
                Action after = () => SafeHandler("AfterPrint", () =>
                {
                    // IsFaulted is checked before Result so Result is never read on a faulted
                    // task, where it would throw.
                    if (task.IsFaulted)
                    {
                        Logger.LogDebugSource("SOLVEpad export bridge: PrintToPdfAsync faulted - " + task.Exception?.ToString());
                        MessageBox.Show(_owner,
                            "SOLVEpad couldn't create the PDF. Please try again.",
                            "Export PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        NotifyDone();
                        return;
                    }

                    // A false result means WebView2 reported failure without an exception; the
                    // user sees the same warning as for a fault.
                    if (!task.Result)
                    {
                        Logger.LogDebugSource("SOLVEpad export bridge: PrintToPdfAsync returned false");
                        MessageBox.Show(_owner,
                            "SOLVEpad couldn't create the PDF. Please try again.",
                            "Export PDF", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        NotifyDone();
                        return;
                    }

                    Logger.LogDebugSource("SOLVEpad export bridge: PDF written -> " + targetPath);

                    // Open it in whatever app is registered for .pdf so the user gets immediate proof.
                    try
                    {
                        ProcessStartInfo psi = new ProcessStartInfo();
                        psi.FileName = targetPath;
                        // Shell execution is what lets a document path rather than a program be
                        // started, so the file opens in whatever handler Windows has registered
                        // for PDF.
                        psi.UseShellExecute = true;
                        Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        // Non-fatal: the file exists, the user can open it themselves.
                        Logger.LogDebugSource("SOLVEpad export bridge: open-on-complete failed - " + ex);
                    }

                    // Reached whether or not the PDF could be opened, since the file was written
                    // in both cases.
                    NotifyDone();
                });

                // Same marshalling rule as in HandleExport: posted to the owner's thread when off
                // it, run inline otherwise.
                if (_owner != null && _owner.InvokeRequired) { _owner.BeginInvoke(after); }
                else { after(); }
            });
        }

        /// <summary>
        /// Page size + orientation applied to the PDF. WebView2 takes page width/height in inches,
        /// so A4 = 8.27 × 11.69 and Letter = 8.5 × 11, turned by Orientation for landscape. Margins are
        /// uniform MarginIn on all four sides.
        /// </summary>
        private CoreWebView2PrintSettings BuildPrintSettings(string size, string orientation)
        {
            // The settings object comes from the webview's own environment, so this needs a live
            // CoreWebView2.
            CoreWebView2PrintSettings settings = _webView.Environment.CreatePrintSettings();

            // Case-insensitive: "A4" and "a4" both select A4, and any other text, including
            // misspellings, falls back to Letter.
            bool isA4 = string.Equals(size, "a4", StringComparison.OrdinalIgnoreCase);
            bool isLandscape = string.Equals(orientation, "landscape", StringComparison.OrdinalIgnoreCase);

            double w = isA4 ? A4WidthIn : LetterWidthIn;
            double h = isA4 ? A4HeightIn : LetterHeightIn;

            if (isLandscape)
            {
                // Landscape keeps the portrait dimensions and sets Orientation, which turns the
                // page; for example, A4 landscape becomes 11.69 wide by 8.27 high.
                try { settings.Orientation = CoreWebView2PrintOrientation.Landscape; } catch { }
            }
            else
            {
                try { settings.Orientation = CoreWebView2PrintOrientation.Portrait; } catch { }
            }

            // With the uniform margins, A4 landscape leaves 11.69 - 1.5 = 10.19 by 8.27 - 1.5 =
            // 6.77 inches for content.
            settings.PageWidth = w;
            settings.PageHeight = h;
            settings.MarginTop = MarginIn;
            settings.MarginBottom = MarginIn;
            settings.MarginLeft = MarginIn;
            settings.MarginRight = MarginIn;

            // Print background colors/images, and never stamp a header/footer (date, URL, page#).
            try { settings.ShouldPrintBackgrounds = true; } catch { }
            // Each setter has its own try, so a failure setting backgrounds does not skip
            // suppressing the header and footer.
            try { settings.ShouldPrintHeaderAndFooter = false; } catch { }

            return settings;
        }

        /// <summary>
        /// Called when the export finished, was cancelled or failed: removes the page's print footnote
        /// element (id=_print_footnote), if present. Safe to call multiple times.
        /// </summary>
        private void NotifyDone()
        {
            if (_webView == null) { return; }
            try
            {
                // The script is not awaited and its returned 'ok' is discarded; a missing element
                // is simply skipped, so repeated calls have no further effect.
                _webView.ExecuteScriptAsync("(function(){ try { var f = document.getElementById('_print_footnote'); if (f) f.remove(); } catch(e){} return 'ok'; })()");
            }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad export bridge: NotifyDone script threw - " + ex); }
        }

        /// <summary>
        /// Strips path-illegal characters from a suggested filename and bounds its length so the Save
        /// dialog never chokes on a weird document title.
        /// </summary>
        private static string SanitizeFileName(string name)
        {
            // Null, empty or whitespace-only names go straight to the default.
            if (string.IsNullOrWhiteSpace(name)) { return "SOLVEpad Export"; }
            char[] invalid = Path.GetInvalidFileNameChars();
            // Each illegal character becomes a space rather than being removed, so "a/b" becomes
            // "a b".
            for (int i = 0; i < invalid.Length; i++) { name = name.Replace(invalid[i], ' '); }
            name = name.Trim();
            // Trimmed again because the cut at 120 characters can end on a space.
            if (name.Length > 120) { name = name.Substring(0, 120).Trim(); }
            // A name made only of illegal characters, such as "???", turns into spaces, trims to
            // empty and falls back to the default.
            return string.IsNullOrEmpty(name) ? "SOLVEpad Export" : name;
        }

        public void Dispose()
        {
            // After unsubscribing, no new export messages are handled; an export already in
            // progress still runs to completion.
            try { if (_webView != null) { _webView.WebMessageReceived -= OnWebMessage; } }
            catch { }
            Logger.LogDebugSource("SOLVEpad export bridge: disposed");
        }
    }
}
