/*
 * The event-wiring part of SwDimensionBridge. Start takes the SldWorks object, hooks the page's
 * messages (OnWebMessage) and the application's active-document and document-load notifications
 * (OnActiveModelChanged, OnDocumentLoad), attaches the selection handlers to the active document and
 * watches close and rebuild on every document already open. AttachToActiveDoc moves the selection
 * and clear handlers to the newly active part, assembly or drawing, keeping their unhook in
 * _detachDocHandler. AttachDestroyWatcher and AttachRegenWatcher hook DestroyNotify2 and the
 * kind's regen notification once per document, remembered in _destroyWatched and _regenWatched,
 * with each unhook kept in _destroyDetachers or _regenDetachers. DetachAllEvents, used by
 * DisableSelf and Dispose, runs and clears every unhook, takes off the application and browser
 * hooks and stops the regen debounce timer.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CADBooster.SolidDna;
using SolidWorks.Interop.sldworks;

namespace SOLVEpad
{
    public partial class SwDimensionBridge
    {
        /// <summary>
        /// Documents whose DestroyNotify2 is hooked, compared by reference, so the active-document
        /// attach and the load notification for the same document hook it only once and one close
        /// gives one onModelClosed. Entries stay until DetachAllEvents, like the unhooks in
        /// _destroyDetachers; a document opened again after a close is a new object and is watched
        /// afresh.
        /// </summary>
        private readonly HashSet<ModelDoc2> _destroyWatched = new HashSet<ModelDoc2>();
        /// <summary>
        /// Documents whose regen notification is hooked, compared by reference, so one rebuild
        /// restarts the debounce once per notification instead of once per duplicate hook.
        /// </summary>
        private readonly HashSet<ModelDoc2> _regenWatched = new HashSet<ModelDoc2>();

        public void Start()
        {
            // Without a SldWorks object nothing is hooked, so no handler of this bridge ever runs.
            _swApp = SolidWorksEnvironment.Application.UnsafeObject;
            if (_swApp == null)
            {
                Logger.LogDebugSource("SOLVEpad bridge: could not get SldWorks from UnsafeObject", new EventId(), null);
                return;
            }

            // Each hook is tried on its own, so a failure is logged and the rest still attach.
            try { if (_webView != null) _webView.WebMessageReceived += OnWebMessage; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: WebMessageReceived hook failed - " + ex, new EventId(), null); }
            try { _swApp.ActiveModelDocChangeNotify += OnActiveModelChanged; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: ActiveModelDocChangeNotify hook failed - " + ex, new EventId(), null); }
            try { _swApp.DocumentLoadNotify2 += OnDocumentLoad; }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: DocumentLoadNotify2 hook failed - " + ex, new EventId(), null); }

            try { AttachToActiveDoc(); }
            catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: attach to active document failed - " + ex, new EventId(), null); }

            // Documents opened before the bridge started never send a load notification, so their
            // close and rebuild watchers are attached here; the active one is already destroy-watched
            // and is skipped by the watcher's own check.
            int watched = 0;
            try
            {
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                    foreach (object o in docs)
                    {
                        ModelDoc2 doc = o as ModelDoc2;
                        if (doc == null) continue;
                        try
                        {
                            AttachDestroyWatcher(doc);
                            AttachRegenWatcher(doc);
                            watched++;
                        }
                        catch (Exception exDoc)
                        {
                            Logger.LogDebugSource("SOLVEpad bridge: watching open document failed - " + exDoc, new EventId(), null);
                        }
                    }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: enumerate open docs (start) failed - " + ex, new EventId(), null);
            }

            Logger.LogDebugSource("SOLVEpad bridge: started (" + watched + " open document(s) watched)", new EventId(), null);
        }

        /// <summary>
        /// Moves the selection and clear handlers to the active document and destroy-watches it.
        /// Exceptions other than a failed unhook are left to the caller, so from
        /// OnActiveModelChanged they count toward the failure budget.
        /// </summary>
        private void AttachToActiveDoc()
        {
            // A disabled bridge stays detached; DetachAllEvents has already run the last unhook.
            if (_disabled) return;

            // The previous document's handlers come off first, so only one document ever sends
            // selection notices; an unhook that throws (document already gone) is only logged.
            Action previous = _detachDocHandler;
            _detachDocHandler = null;
            if (previous != null)
            {
                try { previous(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: detach from previous document failed - " + ex.Message, new EventId(), null); }
            }

            if (_swApp == null) return;
            ModelDoc2 doc = _swApp.IActiveDoc2;
            if (doc == null)
            {
                Logger.LogDebugSource("SOLVEpad bridge: no active document to attach to", new EventId(), null);
                return;
            }

            // The events live on the document kinds, each with its own delegate types, so each
            // kind gets its own hook and matching unhook.
            if (doc is PartDoc part)
            {
                part.UserSelectionPostNotify += OnSelectionPostNotify;
                part.ClearSelectionsNotify += OnClearSelections;
                _detachDocHandler = () =>
                {
                    part.UserSelectionPostNotify -= OnSelectionPostNotify;
                    part.ClearSelectionsNotify -= OnClearSelections;
                };
            }
            else if (doc is AssemblyDoc assembly)
            {
                assembly.UserSelectionPostNotify += OnSelectionPostNotify;
                assembly.ClearSelectionsNotify += OnClearSelections;
                _detachDocHandler = () =>
                {
                    assembly.UserSelectionPostNotify -= OnSelectionPostNotify;
                    assembly.ClearSelectionsNotify -= OnClearSelections;
                };
            }
            else if (doc is DrawingDoc drawing)
            {
                drawing.UserSelectionPostNotify += OnSelectionPostNotify;
                drawing.ClearSelectionsNotify += OnClearSelections;
                _detachDocHandler = () =>
                {
                    drawing.UserSelectionPostNotify -= OnSelectionPostNotify;
                    drawing.ClearSelectionsNotify -= OnClearSelections;
                };
            }
            else
            {
                Logger.LogDebugSource("SOLVEpad bridge: active document is not a part, assembly or drawing", new EventId(), null);
                return;
            }
            Logger.LogDebugSource("SOLVEpad bridge: attached to " + SafeGetTitle(doc), new EventId(), null);

            // The active document is destroy-watched too (a no-op when it already is).
            AttachDestroyWatcher(doc);
        }

        /// <summary>
        /// DestroyNotify2 on the document reaches OnDocDestroy with the document and the destroy
        /// type; one unhook per document goes into _destroyDetachers.
        /// </summary>
        private void AttachDestroyWatcher(ModelDoc2 doc)
        {
            if (_disabled || doc == null) return;
            if (_destroyWatched.Contains(doc)) return; // one close gives one notice

            Action detach;
            if (doc is PartDoc part)
            {
                DPartDocEvents_DestroyNotify2EventHandler h = destroyType => OnDocDestroy(doc, destroyType);
                part.DestroyNotify2 += h;
                detach = () => part.DestroyNotify2 -= h;
            }
            else if (doc is AssemblyDoc assembly)
            {
                DAssemblyDocEvents_DestroyNotify2EventHandler h = destroyType => OnDocDestroy(doc, destroyType);
                assembly.DestroyNotify2 += h;
                detach = () => assembly.DestroyNotify2 -= h;
            }
            else if (doc is DrawingDoc drawing)
            {
                DDrawingDocEvents_DestroyNotify2EventHandler h = destroyType => OnDocDestroy(doc, destroyType);
                drawing.DestroyNotify2 += h;
                detach = () => drawing.DestroyNotify2 -= h;
            }
            else
            {
                return;
            }
            _destroyWatched.Add(doc);
            _destroyDetachers.Add(detach);
            Logger.LogDebugSource("SOLVEpad bridge: destroy watcher on " + SafeGetTitle(doc), new EventId(), null);
        }

        /// <summary>
        /// RegenPostNotify2 on a part or assembly reaches OnRegenPostNotify, RegenPostNotify on a
        /// drawing reaches OnDrawingRegenPost; one unhook per document goes into _regenDetachers.
        /// </summary>
        private void AttachRegenWatcher(ModelDoc2 doc)
        {
            if (_disabled || doc == null) return;
            if (_regenWatched.Contains(doc)) return; // one rebuild gives one notice

            Action detach;
            if (doc is PartDoc part)
            {
                part.RegenPostNotify2 += OnRegenPostNotify;
                detach = () => part.RegenPostNotify2 -= OnRegenPostNotify;
            }
            else if (doc is AssemblyDoc assembly)
            {
                assembly.RegenPostNotify2 += OnRegenPostNotify;
                detach = () => assembly.RegenPostNotify2 -= OnRegenPostNotify;
            }
            else if (doc is DrawingDoc drawing)
            {
                drawing.RegenPostNotify += OnDrawingRegenPost;
                detach = () => drawing.RegenPostNotify -= OnDrawingRegenPost;
            }
            else
            {
                return;
            }
            _regenWatched.Add(doc);
            _regenDetachers.Add(detach);
            Logger.LogDebugSource("SOLVEpad bridge: regen watcher on " + SafeGetTitle(doc), new EventId(), null);
        }

        /// <summary>
        /// Runs and clears every unhook, takes off the application and browser hooks and stops the
        /// regen timer. Safe to call twice (DisableSelf, then Dispose).
        /// </summary>
        private void DetachAllEvents()
        {
            Action docHandler = _detachDocHandler;
            _detachDocHandler = null;
            if (docHandler != null)
            {
                try { docHandler(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: selection unhook failed - " + ex.Message, new EventId(), null); }
            }

            // Each unhook runs on its own, so a document that is already gone does not keep the
            // others attached.
            foreach (Action detach in _destroyDetachers.ToArray())
            {
                try { detach(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: destroy unhook failed - " + ex.Message, new EventId(), null); }
            }
            _destroyDetachers.Clear();
            _destroyWatched.Clear();

            foreach (Action detach in _regenDetachers.ToArray())
            {
                try { detach(); }
                catch (Exception ex) { Logger.LogDebugSource("SOLVEpad bridge: regen unhook failed - " + ex.Message, new EventId(), null); }
            }
            _regenDetachers.Clear();
            _regenWatched.Clear();

            if (_swApp != null)
            {
                try { _swApp.ActiveModelDocChangeNotify -= OnActiveModelChanged; } catch { }
                try { _swApp.DocumentLoadNotify2 -= OnDocumentLoad; } catch { }
            }
            try { if (_webView != null) _webView.WebMessageReceived -= OnWebMessage; } catch { }

            // A pending debounce is cancelled with the timer, so no diff runs after teardown.
            System.Threading.Timer timer = _regenTimer;
            _regenTimer = null;
            if (timer != null)
            {
                try { timer.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
                try { timer.Dispose(); } catch { }
            }
            Logger.LogDebugSource("SOLVEpad bridge: events detached", new EventId(), null);
        }
    }
}
