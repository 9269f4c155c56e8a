/*
 * The event-wiring part of SwPropertyBridge: Start, TrySubscribeSave, DisableSelf and Dispose.
 * Start takes the SldWorks object from SolidDna, hooks OnWebMessage to the browser and, when
 * SolidWorks is there, OnCommandCloseNotify and OnFileOpenNotify2 to the application, then watches
 * the documents already open. TrySubscribeSave hooks OnFileSaveNotify on one document's
 * FileSaveNotify (the event lives on PartDoc, AssemblyDoc and DrawingDoc), keyed by path, or by
 * title while the document is unsaved, so no document is watched twice and one save gives one
 * stale notice. Every hook is kept as a live unhook; DisableSelf and Dispose run them all.
 */
using System;
using System.Collections.Generic;
using CADBooster.SolidDna;
using SolidWorks.Interop.sldworks;

namespace SOLVEpad
{
    public partial class SwPropertyBridge
    {
        /// <summary>
        /// Unhooks for what Start attached (the web message handler and the two application
        /// events), run and cleared by DetachAllEvents.
        /// </summary>
        private readonly List<Action> _detachers = new List<Action>();

        /// <summary>
        /// One save watch per key of _saveSubscribed: the document the hook sits on and its
        /// unhook. A document closed and opened again under the same path is a new object, so its
        /// watch moves to the new one instead of staying on the closed one.
        /// </summary>
        private readonly Dictionary<string, SaveWatch> _saveWatches = new Dictionary<string, SaveWatch>(StringComparer.OrdinalIgnoreCase);

        private sealed class SaveWatch
        {
            public ModelDoc2 Doc;
            public Action Detach;
        }

        public void Start()
        {
            // A null SldWorks is logged but does not stop the web hook: the handlers already read
            // _swApp with null-conditional access, so pull requests still get no_active_doc and
            // refreshes part_closed back on the page.
            try { _swApp = SolidWorksEnvironment.Application?.UnsafeObject; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: could not get SldWorks - " + ex); }
            if (_swApp == null)
                Logger.LogDebugSource("SOLVEpad prop bridge: could not get SldWorks from UnsafeObject, answering without a document");

            if (_webView != null)
            {
                try
                {
                    var webView = _webView;
                    webView.WebMessageReceived += OnWebMessage;
                    _detachers.Add(() => webView.WebMessageReceived -= OnWebMessage);
                }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: WebMessageReceived hook failed - " + ex); }
            }
            else
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: no CoreWebView2, requests will not be received");
            }

            var app = _swApp;
            if (app != null)
            {
                // The unhooks hold this SldWorks, so they still work after Dispose clears _swApp.
                try
                {
                    app.CommandCloseNotify += OnCommandCloseNotify;
                    _detachers.Add(() => app.CommandCloseNotify -= OnCommandCloseNotify);
                }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: CommandCloseNotify hook failed - " + ex); }
                try
                {
                    app.FileOpenNotify2 += OnFileOpenNotify2;
                    _detachers.Add(() => app.FileOpenNotify2 -= OnFileOpenNotify2);
                }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: FileOpenNotify2 hook failed - " + ex); }
            }

            // Documents opened later arrive through OnFileOpenNotify2.
            SubscribeSaveOnOpenDocs();

            Logger.LogDebugSource("SOLVEpad prop bridge: started (" + _saveWatches.Count + " open doc(s) watched for save)");
        }

        /// <summary>
        /// Hooks OnFileSaveNotify on doc's FileSaveNotify unless a watch under the same key already
        /// sits on this very document. The key is the path, or the title without its trailing *
        /// and spaces while the document is unsaved; a document with neither is skipped. Nothing
        /// is hooked once the bridge is disabled.
        /// </summary>
        private void TrySubscribeSave(ModelDoc2 doc)
        {
            if (doc == null || _disabled) return;
            try
            {
                string key = SafeGetPathName(doc);
                if (string.IsNullOrEmpty(key)) key = (SafeGetTitle(doc) ?? "").TrimEnd('*', ' ');
                if (string.IsNullOrEmpty(key))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: document has no path or title, not watched for save");
                    return;
                }

                if (_saveWatches.TryGetValue(key, out var existing))
                {
                    if (ReferenceEquals(existing.Doc, doc)) return;
                    // Same path, new document object (closed and opened again): move the watch.
                    try { existing.Detach(); }
                    catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: FileSaveNotify unhook failed for '" + key + "' - " + ex); }
                    _saveWatches.Remove(key);
                    _saveSubscribed.Remove(key);
                }

                Action detach = null;
                if (doc is PartDoc part)
                {
                    part.FileSaveNotify += OnFileSaveNotify;
                    detach = () => part.FileSaveNotify -= OnFileSaveNotify;
                }
                else if (doc is AssemblyDoc assembly)
                {
                    assembly.FileSaveNotify += OnFileSaveNotify;
                    detach = () => assembly.FileSaveNotify -= OnFileSaveNotify;
                }
                else if (doc is DrawingDoc drawing)
                {
                    drawing.FileSaveNotify += OnFileSaveNotify;
                    detach = () => drawing.FileSaveNotify -= OnFileSaveNotify;
                }
                if (detach == null)
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: '" + key + "' is not a part, assembly or drawing, not watched for save");
                    return;
                }

                _saveWatches[key] = new SaveWatch { Doc = doc, Detach = detach };
                _saveSubscribed.Add(key);
                Logger.LogDebugSource("SOLVEpad prop bridge: watching FileSaveNotify on '" + key + "'");
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: TrySubscribeSave failed - " + ex);
            }
        }

        /// <summary>
        /// Circuit breaker called by SafeHandler: stops all work for the rest of the session.
        /// </summary>
        private void DisableSelf(string reason)
        {
            // A second call does nothing. The flag goes up before the unhooks, so a handler raised
            // meanwhile already returns at its first check.
            if (_disabled) return;
            _disabled = true;
            Logger.LogDebugSource("SOLVEpad prop bridge: DISABLING bridge - " + reason);
            DetachAllEvents();
        }

        /// <summary>
        /// Runs every unhook Start and TrySubscribeSave kept and clears them, so a second call
        /// finds nothing left to do.
        /// </summary>
        private void DetachAllEvents()
        {
            foreach (var detach in _detachers)
            {
                try { detach(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: unhook failed - " + ex); }
            }
            _detachers.Clear();

            foreach (var watch in _saveWatches.Values)
            {
                try { watch.Detach(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad prop bridge: FileSaveNotify unhook failed - " + ex); }
            }
            _saveWatches.Clear();
            _saveSubscribed.Clear();
        }

        public void Dispose()
        {
            // The application reference is dropped only after the unhooks have run, like the
            // other bridges.
            DetachAllEvents();
            _swApp = null;
            Logger.LogDebugSource("SOLVEpad prop bridge: disposed");
        }
    }
}
