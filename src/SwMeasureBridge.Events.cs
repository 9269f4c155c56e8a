/*
 * Event wiring of the measure bridge (the other part of SwMeasureBridge). Start takes the SldWorks
 * object, hooks the page's messages and navigations, the change of active document and the load
 * of each document, and watches rebuilds of the documents already open. Arm and Disarm switch the
 * live selection pushes on and off: Arm hooks the selection callbacks of the active part, assembly
 * or drawing and tells the page, Disarm unhooks them and answers only the page's own request.
 * AttachRegenWatcher hooks the rebuild callback of each document once, whatever its kind, and
 * keeps the unhook in _regenDetachers. Dispose takes every hook off and drops the pending
 * debounce timers. Every step logs its failure instead of letting it reach SOLIDWORKS.
 */
using System;
using System.Collections.Generic;
using CADBooster.SolidDna;
using SolidWorks.Interop.sldworks;

namespace SOLVEpad
{
    public partial class SwMeasureBridge
    {
        /// <summary>
        /// Documents that already carry a rebuild watcher, compared by reference, so a document
        /// reported again (already open at Start and then loaded, or loaded twice) keeps a single
        /// watcher and one rebuild burst gives one mdirty. A document closed and opened again is
        /// a new object whose events are not the old one's, so it gets a watcher of its own; an
        /// unsaved document keeps its watcher when it is saved under a path later.
        /// </summary>
        private readonly HashSet<ModelDoc2> _regenWatched = new HashSet<ModelDoc2>();

        public void Start()
        {
            // Like the interface bridge: without a SldWorks object nothing is hooked, so the page's
            // measure verbs go unanswered for the life of this object.
            _swApp = SolidWorksEnvironment.Application.UnsafeObject;
            if (_swApp == null)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: could not get SldWorks from UnsafeObject");
                return;
            }

            try { _webView.WebMessageReceived += OnWebMessage; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad measure bridge: WebMessageReceived hook failed - " + ex); }
            try { _webView.NavigationCompleted += OnNavigationCompleted; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad measure bridge: NavigationCompleted hook failed - " + ex); }

            try { _swApp.ActiveModelDocChangeNotify += OnActiveModelChanged; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad measure bridge: ActiveModelDocChangeNotify hook failed - " + ex); }
            try { _swApp.DocumentLoadNotify2 += OnDocLoadedForRegen; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad measure bridge: DocumentLoadNotify2 hook failed - " + ex); }

            // Documents opened before the add-in started never raise DocumentLoadNotify2, so their
            // rebuilds are watched from here.
            int watched = 0;
            try
            {
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                {
                    foreach (object o in docs)
                    {
                        ModelDoc2 d = o as ModelDoc2;
                        if (d == null) continue;
                        AttachRegenWatcher(d);
                        watched++;
                    }
                }
            }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad measure bridge: open documents scan failed - " + ex); }

            Logger.LogDebugSource("SOLVEpad measure bridge: started (" + watched + " open documents watched for rebuilds)");
        }

        /// <summary>
        /// Arming again is harmless: AttachToActiveDoc drops the previous hooks before adding new
        /// ones. The page first gets armed, then the active document's values, or cleared when
        /// nothing is selected or no document is open.
        /// </summary>
        private void Arm()
        {
            try
            {
                _armed = true;
                AttachToActiveDoc();
                Logger.LogDebugSource("SOLVEpad measure bridge: armed");
                PushEvent("armed");
                DumpOrCleared();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: Arm failed - " + ex);
            }
        }

        /// <summary>
        /// byPage is true for the page's own disarm verb, which is answered with disarmed. False is
        /// the automatic disarm after a navigation or by the dead-man watchdog; the page is not
        /// told, because a new page never asked to be armed and a page that stopped handling pushes
        /// would not see the answer.
        /// </summary>
        private void Disarm(bool byPage)
        {
            try
            {
                _armed = false;
                DetachDocHandler();
                Logger.LogDebugSource("SOLVEpad measure bridge: disarmed (" +
                                      (byPage ? "page request" : "automatic") + ")");
                if (byPage) PushEvent("disarmed");
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: Disarm failed - " + ex);
            }
        }

        /// <summary>
        /// Moves the selection callbacks to the active document: the previous document's hooks come
        /// off first, so only one document at a time pushes selections. With no active document,
        /// or one of another kind, nothing is hooked until the next change of active document.
        /// </summary>
        private void AttachToActiveDoc()
        {
            DetachDocHandler();
            try
            {
                ModelDoc2 doc = _swApp != null ? _swApp.IActiveDoc2 : null;
                if (doc == null) return;

                // The part, assembly and drawing events carry distinct delegate types, so each
                // kind is hooked and unhooked on its own.
                if (doc is PartDoc part)
                {
                    part.UserSelectionPostNotify += OnSelectionPostNotify;
                    part.NewSelectionNotify += OnSelectionChanged;
                    part.ClearSelectionsNotify += OnClearSelections;
                    _detachDocHandler = () =>
                    {
                        part.UserSelectionPostNotify -= OnSelectionPostNotify;
                        part.NewSelectionNotify -= OnSelectionChanged;
                        part.ClearSelectionsNotify -= OnClearSelections;
                    };
                }
                else if (doc is AssemblyDoc asm)
                {
                    asm.UserSelectionPostNotify += OnSelectionPostNotify;
                    asm.NewSelectionNotify += OnSelectionChanged;
                    asm.ClearSelectionsNotify += OnClearSelections;
                    _detachDocHandler = () =>
                    {
                        asm.UserSelectionPostNotify -= OnSelectionPostNotify;
                        asm.NewSelectionNotify -= OnSelectionChanged;
                        asm.ClearSelectionsNotify -= OnClearSelections;
                    };
                }
                else if (doc is DrawingDoc drw)
                {
                    drw.UserSelectionPostNotify += OnSelectionPostNotify;
                    drw.NewSelectionNotify += OnSelectionChanged;
                    drw.ClearSelectionsNotify += OnClearSelections;
                    _detachDocHandler = () =>
                    {
                        drw.UserSelectionPostNotify -= OnSelectionPostNotify;
                        drw.NewSelectionNotify -= OnSelectionChanged;
                        drw.ClearSelectionsNotify -= OnClearSelections;
                    };
                }
                else
                {
                    return;
                }

                string title = "";
                try { title = doc.GetTitle() ?? ""; } catch { }
                Logger.LogDebugSource("SOLVEpad measure bridge: selection hooks on " + title);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: AttachToActiveDoc failed - " + ex);
            }
        }

        /// <summary>
        /// Runs and forgets the current selection unhook. A document that has already closed may
        /// refuse the unhook; that is logged and the handler is dropped all the same.
        /// </summary>
        private void DetachDocHandler()
        {
            Action detach = _detachDocHandler;
            _detachDocHandler = null;
            if (detach == null) return;
            try { detach(); }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: selection unhook failed - " + ex.Message);
            }
        }

        /// <summary>
        /// Hooks the rebuild callback matching the document's kind. The callbacks themselves report
        /// the active document's path, so a rebuild of any watched document ends in DebounceRegen.
        /// </summary>
        private void AttachRegenWatcher(ModelDoc2 doc)
        {
            if (doc == null) return;
            if (_regenWatched.Contains(doc)) return;
            try
            {
                Action detach;
                if (doc is PartDoc part)
                {
                    part.RegenPostNotify2 += OnRegenPart;
                    detach = () => part.RegenPostNotify2 -= OnRegenPart;
                }
                else if (doc is AssemblyDoc asm)
                {
                    asm.RegenPostNotify2 += OnRegenAsm;
                    detach = () => asm.RegenPostNotify2 -= OnRegenAsm;
                }
                else if (doc is DrawingDoc drw)
                {
                    drw.RegenPostNotify += OnRegenDrw;
                    detach = () => drw.RegenPostNotify -= OnRegenDrw;
                }
                else
                {
                    return;
                }
                _regenDetachers.Add(detach);
                _regenWatched.Add(doc);

                string path = "";
                try { path = doc.GetPathName() ?? ""; } catch { }
                Logger.LogDebugSource("SOLVEpad measure bridge: watching rebuilds of " + path);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: AttachRegenWatcher failed - " + ex);
            }
        }

        public void Dispose()
        {
            // Callbacks come off first, so no message, selection or rebuild can start work during
            // teardown.
            try
            {
                if (_webView != null)
                {
                    _webView.WebMessageReceived -= OnWebMessage;
                    _webView.NavigationCompleted -= OnNavigationCompleted;
                }
            }
            catch { }
            if (_swApp != null)
            {
                try { _swApp.ActiveModelDocChangeNotify -= OnActiveModelChanged; } catch { }
                try { _swApp.DocumentLoadNotify2 -= OnDocLoadedForRegen; } catch { }
            }

            _armed = false;
            DetachDocHandler();

            foreach (Action detach in _regenDetachers)
            {
                try { detach(); } catch { }
            }
            _regenDetachers.Clear();
            _regenWatched.Clear();

            // Pending debounce timers are dropped without firing, so no mdirty is pushed once the
            // bridge is gone.
            lock (_regenLock)
            {
                foreach (System.Threading.Timer t in _regenTimers.Values)
                {
                    try { t.Dispose(); } catch { }
                }
                _regenTimers.Clear();
            }

            // Cleared last, as in the interface bridge, so a handler still running afterwards sees
            // no active document.
            _swApp = null;
            Logger.LogDebugSource("SOLVEpad measure bridge: disposed");
        }
    }
}
