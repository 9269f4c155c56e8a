/*
 * Connects a page hosted in WebView2 to the open SOLIDWORKS model. The page posts short string
 * verbs; OnWebMessage sends each one to a handler that reads the selection, measures it, mints
 * persistent references, reselects or re-measures stored references, or deselects one item by
 * index. Every result goes back as a JSON object passed to window.solvepad.onMeasureValues through
 * Push, which runs the script on the owner's UI thread. The page's reply feeds a watchdog that
 * disarms once an armed page stops handling pushes. While armed, selection and active-document
 * callbacks push fresh values, and rebuild callbacks are debounced per document path by timers and
 * reported as mdirty events.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using CADBooster.SolidDna;
using Microsoft.Web.WebView2.Core;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Control = System.Windows.Forms.Control;

namespace SOLVEpad
{
    public partial class SwMeasureBridge : IDisposable
    {
        /// <summary>
        /// Target of every Push; when it is null, Push returns without doing anything.
        /// </summary>
        private readonly CoreWebView2 _webView;
        /// <summary>
        /// Control whose thread owns the WebView. Push and OnPushAck use BeginInvoke on it whenever
        /// they are called from another thread, such as a regen timer callback or a task
        /// continuation.
        /// </summary>
        private readonly Control _owner;
        /// <summary>
        /// Application object behind every document lookup. DumpOrCleared, HandleDeselect,
        /// IsActiveDoc and PushCleared treat a null value as no active document.
        /// </summary>
        private SldWorks _swApp;

        /// <summary>
        /// These four verbs must match exactly. The three prefixed verbs below carry a payload
        /// after the final colon and are matched with StartsWith.
        /// </summary>
        private const string VerbMeasureNow = "measure:now";
        private const string VerbArm = "measure:arm";
        private const string VerbDisarm = "measure:disarm";
        private const string VerbMint = "measure:mint";
        private const string VerbVerifyPrefix = "measure:verify:";
        private const string VerbSelectPrefix = "measure:select:";
        private const string VerbDeselectPrefix = "measure:deselect:";
        /// <summary>
        /// Number of consecutive pushes the page leaves to console.log while armed before OnPushAck
        /// disarms. For example, with the sequence handled, console, console, the bridge disarms on
        /// the second console reply.
        /// </summary>
        private const int DeadManThreshold = 2;

        /// <summary>
        /// True while selection and document callbacks should push live values; every callback
        /// checks it before doing any work.
        /// </summary>
        private bool _armed;
        private Action _detachDocHandler;
        /// <summary>
        /// Quiet period, in milliseconds, after the last rebuild notification for a path before
        /// mdirty is pushed.
        /// </summary>
        private const int RegenDebounceMs = 250;

        /// <summary>
        /// Count of consecutive 'console' replies. Any handled reply resets it, and so does each
        /// navigation.
        /// </summary>
        private int _consoleAckStreak;
        /// <summary>
        /// Set once the current page has handled at least one push. A page whose script has not yet
        /// registered its handler is therefore never disarmed for console replies.
        /// </summary>
        private bool _armWatchdogEligible;

        private readonly List<Action> _regenDetachers = new List<Action>();
        /// <summary>
        /// Holds one pending debounce timer per document path. Paths compare case-insensitively, as
        /// in FindOpenDoc. DebounceRegen adds entries; OnRegenSettled removes and disposes them.
        /// </summary>
        private readonly Dictionary<string, System.Threading.Timer> _regenTimers =
            new Dictionary<string, System.Threading.Timer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards _regenTimers, because timer callbacks run on thread-pool threads while rebuild
        /// callbacks arrive on the caller's thread.
        /// </summary>
        private readonly object _regenLock = new object();

        public SwMeasureBridge(CoreWebView2 webView, Control owner)
        {
            _webView = webView;
            _owner = owner;
        }

        /// <summary>
        /// A new page has not yet shown that it handles pushes, so both watchdog fields are reset.
        /// An armed bridge is disarmed with Disarm(false), the same call the watchdog uses; the
        /// page's own disarm verb uses Disarm(true).
        /// </summary>
        private void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            _armWatchdogEligible = false;
            _consoleAckStreak = 0;

            if (_armed)
            {
                Logger.LogDebugSource(
                    "SOLVEpad measure bridge: pane navigated while armed — auto-disarm");
                Disarm(false);
            }
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            // Reads the plain string form first. A non-string message falls back to its JSON text,
            // which never begins with a verb, so it matches nothing and is dropped.
            try
            {
                string s = null;
                try { s = args.TryGetWebMessageAsString(); } catch { }
                if (string.IsNullOrEmpty(s))
                {
                    try
                    {
                        string json = args.WebMessageAsJson;
                        if (!string.IsNullOrEmpty(json)) s = json;
                    }
                    catch { }
                }
                if (string.IsNullOrEmpty(s)) return;

                // Exact verbs are tested before the prefixes. An unknown verb is ignored without a
                // log entry, and the outer catch keeps any handler exception from escaping into
                // the WebView event.
                if (s.Equals(VerbMeasureNow, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- " + s);
                    Dump();
                }
                else if (s.Equals(VerbArm, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- " + s);
                    Arm();
                }
                else if (s.Equals(VerbDisarm, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- " + s);
                    Disarm(true);
                }
                else if (s.Equals(VerbMint, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- " + s);
                    HandleMint();
                }
                else if (s.StartsWith(VerbSelectPrefix, StringComparison.Ordinal))
                {
                    // Select and verify bodies carry base64 references and can be long, so only
                    // their length is logged.
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- measure:select (" +
                                          s.Length + " chars)");
                    HandleSelect(s.Substring(VerbSelectPrefix.Length));
                }
                else if (s.StartsWith(VerbVerifyPrefix, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- measure:verify (" +
                                          s.Length + " chars)");
                    HandleVerify(s.Substring(VerbVerifyPrefix.Length));
                }
                else if (s.StartsWith(VerbDeselectPrefix, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: web message <- " + s);
                    HandleDeselect(s.Substring(VerbDeselectPrefix.Length));
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnWebMessage failed - " + ex);
            }
        }

        /// <summary>
        /// Callback for a change of active document. It does nothing unless armed; otherwise it
        /// re-hooks through AttachToActiveDoc and pushes values or cleared for the new document. It
        /// always returns 0, and exceptions are logged rather than rethrown.
        /// </summary>
        private int OnActiveModelChanged()
        {
            try
            {
                if (!_armed) return 0;
                Logger.LogDebugSource("SOLVEpad measure bridge: active document changed — re-hooking");
                AttachToActiveDoc();
                DumpOrCleared();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnActiveModelChanged failed - " + ex);
            }
            return 0;
        }

        /// <summary>
        /// Dump already pushes cleared when nothing is selected, so an empty selection here still
        /// yields a valid event.
        /// </summary>
        private int OnSelectionPostNotify()
        {
            try { if (_armed) Dump(); }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnSelectionPostNotify failed - " + ex);
            }
            return 0;
        }

        /// <summary>
        /// DumpOrCleared checks the count first, so a change to an empty selection pushes cleared
        /// without creating a Measure.
        /// </summary>
        private int OnSelectionChanged()
        {
            try { if (_armed) DumpOrCleared(); }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnSelectionChanged failed - " + ex);
            }
            return 0;
        }

        /// <summary>
        /// Nothing is left to measure, so this pushes cleared directly instead of counting the
        /// selection.
        /// </summary>
        private int OnClearSelections()
        {
            try { if (_armed) PushCleared(); }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnClearSelections failed - " + ex);
            }
            return 0;
        }

        /// <summary>
        /// Removes one selection entry by the 1-based index the page sends; for example, "3"
        /// deselects the third item. Input that is not an integer, or is below 1, is logged and
        /// ignored.
        /// </summary>
        private void HandleDeselect(string arg)
        {
            try
            {
                int idx;
                if (!int.TryParse((arg ?? "").Trim(), NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out idx) || idx < 1)
                {
                    Logger.LogDebugSource(
                        "SOLVEpad measure bridge: deselect ignored — bad index '" + arg + "'");
                    return;
                }

                ModelDoc2 doc = _swApp != null ? _swApp.IActiveDoc2 : null;
                if (doc == null) { PushError("no-active-doc"); return; }
                SelectionMgr sm = doc.ISelectionManager;

                // If the count cannot be read it stays 0, so any index takes the resync path
                // below.
                int count = 0;
                try { count = sm.GetSelectedObjectCount2(-1); } catch { }

                // An index beyond the live count means the page's list is stale. The page gets a
                // fresh dump instead, and nothing is deselected.
                if (idx > count)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: deselect index " + idx +
                                          " > count " + count + " — resyncing");
                    DumpOrCleared();
                    return;
                }

                int result = 0;
                // Mark -1 addresses the selection regardless of mark, matching the counting call
                // above. A throw leaves result at 0, and 0 is what gets logged.
                try { result = sm.DeSelect2(idx, -1); }
                catch (Exception exDe)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: DeSelect2 threw - " + exDe.Message);
                }
                Logger.LogDebugSource("SOLVEpad measure bridge: deselect index " + idx +
                                      " -> removed " + result);

                // Only an armed bridge pushes the refreshed list; when unarmed the model changes
                // without any message to the page.
                if (_armed) DumpOrCleared();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: HandleDeselect failed - " + ex);
            }
        }

        /// <summary>
        /// Chooses between a full measurement and a cleared event. A null document or a failed
        /// count is treated as zero and gives cleared.
        /// </summary>
        private void DumpOrCleared()
        {
            ModelDoc2 doc = _swApp != null ? _swApp.IActiveDoc2 : null;
            int count = 0;
            try
            {
                if (doc != null)
                    count = doc.ISelectionManager.GetSelectedObjectCount2(-1);
            }
            catch { }
            if (count > 0) Dump();
            else PushCleared();
        }

        // ---------------- dump ----------------

        private void Dump()
        {
            DumpCore(mint: false);
        }

        private void HandleMint()
        {
            DumpCore(mint: true);
        }

        /// <summary>
        /// Builds either a values event or, with mint set, a minted event that also carries
        /// persistent references. Both use the same selection read and the same measurement.
        /// </summary>
        private void DumpCore(bool mint)
        {
            ModelDoc2 doc = _swApp.IActiveDoc2;
            if (doc == null) { PushError("no-active-doc"); return; }

            // Title and path fall back to empty strings when unreadable, so the source fields are
            // always present in the JSON.
            string source = "";
            try { source = doc.GetTitle() ?? ""; } catch { }
            string sourcePath = "";
            try { sourcePath = doc.GetPathName() ?? ""; } catch { }

            SelectionMgr sm = null;
            int count = 0;
            var typeNames = new List<string>();
            var refs = new List<string>();
            bool allLinkable = true;
            // Walks selection indices 1 through count. Each type number becomes its swSelectType_e
            // member name, such as swSelFACES. When minting, refs stays parallel to the entities:
            // refs[i-1] belongs to entity i.
            try
            {
                sm = doc.ISelectionManager;
                count = sm.GetSelectedObjectCount2(-1);
                for (int i = 1; i <= count; i++)
                {
                    int typeInt = sm.GetSelectedObjectType3(i, -1);
                    string tn;
                    try { tn = ((swSelectType_e)typeInt).ToString(); }
                    catch { tn = "type" + typeInt.ToString(CultureInfo.InvariantCulture); }
                    typeNames.Add(tn);

                    if (mint)
                    {
                        // A failed or empty persist reference is stored as an empty string and
                        // clears linkable. For example, with three entities where the second
                        // fails, refs is ["…","","…"] and linkable is false.
                        string refB64 = "";
                        try
                        {
                            object en = sm.GetSelectedObject6(i, -1);
                            if (en != null)
                            {
                                byte[] blob = doc.Extension.GetPersistReference3(en) as byte[];
                                if (blob != null && blob.Length > 0)
                                    refB64 = Convert.ToBase64String(blob);
                            }
                        }
                        catch (Exception exRef)
                        {
                            Logger.LogDebugSource(
                                "SOLVEpad measure bridge: persist ref failed for entity " + i + " - " + exRef.Message);
                        }
                        refs.Add(refB64);
                        if (refB64.Length == 0) allLinkable = false;
                    }
                }
            }
            catch (Exception exSel)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: selection read failed - " + exSel);
            }

            // An empty selection pushes cleared even when minting, so a minted event is never sent
            // with no entities.
            if (count == 0)
            {
                PushCleared();
                return;
            }

            // Calculate(null) measures the current selection. If CreateMeasure or Calculate
            // throws, calcError keeps the message; if meas stays null, every property lambda below
            // throws and is written as null.
            Measure meas = null;
            bool ok = false;
            string calcError = null;
            try
            {
                meas = (Measure)doc.Extension.CreateMeasure();
                if (meas == null) { PushError("create-measure-null"); return; }
                ok = meas.Calculate(null);
            }
            catch (Exception exCalc)
            {
                calcError = exCalc.Message;
                Logger.LogDebugSource("SOLVEpad measure bridge: Calculate threw - " + exCalc);
            }

            // Field order is event, then linkable and refs when minting, then ok, then calcError
            // when present, then source, sourcePath, selectionCount, entities and the measure
            // properties. All properties are written even when ok is false.
            var sb = new StringBuilder(1024);
            sb.Append('{');
            AppendJson(sb, "event", mint ? "minted" : "values");
            sb.Append(',');
            if (mint)
            {
                AppendJson(sb, "linkable", allLinkable);
                sb.Append(',');
                AppendJsonRaw(sb, "refs", ToJsonArray(refs));
                sb.Append(',');
            }
            AppendJson(sb, "ok", ok);
            sb.Append(',');
            if (calcError != null)
            {
                AppendJson(sb, "calcError", calcError);
                sb.Append(',');
            }
            AppendJson(sb, "source", source);
            sb.Append(',');
            AppendJson(sb, "sourcePath", sourcePath);
            sb.Append(',');
            AppendJson(sb, "selectionCount", count);
            sb.Append(',');
            AppendJsonRaw(sb, "entities", ToJsonArray(typeNames));
            sb.Append(',');

            // Each AppendProp helper ends with a comma, so a field written by AppendJson must come
            // last to close the object without a trailing comma.
            AppendProp(sb, "X", () => meas.X);
            AppendProp(sb, "Y", () => meas.Y);
            AppendProp(sb, "Z", () => meas.Z);
            AppendProp(sb, "DeltaX", () => meas.DeltaX);
            AppendProp(sb, "DeltaY", () => meas.DeltaY);
            AppendProp(sb, "DeltaZ", () => meas.DeltaZ);
            AppendProp(sb, "Length", () => meas.Length);
            AppendProp(sb, "Area", () => meas.Area);
            AppendProp(sb, "Perimeter", () => meas.Perimeter);
            AppendProp(sb, "Distance", () => meas.Distance);
            AppendProp(sb, "NormalDistance", () => meas.NormalDistance);
            AppendProp(sb, "Angle", () => meas.Angle);
            AppendProp(sb, "TotalArea", () => meas.TotalArea);
            AppendProp(sb, "TotalLength", () => meas.TotalLength);
            AppendProp(sb, "CenterDistance", () => meas.CenterDistance);
            AppendProp(sb, "Radius", () => meas.Radius);
            AppendProp(sb, "Diameter", () => meas.Diameter);
            AppendProp(sb, "ArcLength", () => meas.ArcLength);
            AppendProp(sb, "ChordLength", () => meas.ChordLength);
            AppendProp(sb, "Projection", () => meas.Projection);
            AppendProp(sb, "Normal", () => meas.Normal);
            AppendProp(sb, "SpericalCenterDistance", () => meas.SpericalCenterDistance);
            AppendPropBool(sb, "IsParallel", () => meas.IsParallel);
            AppendPropBool(sb, "IsPerpendicular", () => meas.IsPerpendicular);
            AppendPropBool(sb, "IsIntersect", () => meas.IsIntersect);
            AppendPropBool(sb, "IsConcentricSpheres", () => meas.IsConcentricSpheres);
            AppendPropInt(sb, "LengthDecimalPlaces", () => meas.LengthDecimalPlaces);
            AppendPropInt(sb, "AngleDecimalPlaces", () => meas.AngleDecimalPlaces);
            // Labels the numeric values as raw system units: meters for lengths and radians for
            // angles.
            AppendJson(sb, "units", "raw system units (m / rad)");
            sb.Append('}');

            Push(sb.ToString());
        }

        /// <summary>
        /// The body is the source path, a U+001F separator, then base64 references joined by '|'.
        /// Reselection happens only when that document is open and active; otherwise the page is
        /// told the source is inactive.
        /// </summary>
        private void HandleSelect(string body)
        {
            try
            {
                string[] parts = body.Split(new char[] { '\x1F' });
                // A body with no separator, or with no references, returns without pushing
                // anything.
                if (parts.Length < 2) return;
                string sourcePath = parts[0];
                string[] refs = parts[1].Length > 0 ? parts[1].Split(new char[] { '|' }) : new string[0];
                if (refs.Length == 0) return;

                ModelDoc2 target = FindOpenDoc(sourcePath);
                if (target == null)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: select - source doc not open: " + sourcePath);
                    return;
                }
                if (!IsActiveDoc(target))
                {
                    string activeTitle = "";
                    try { activeTitle = target.GetTitle() ?? ""; } catch { }
                    Logger.LogDebugSource("SOLVEpad measure bridge: select - source open but not active: " + sourcePath);
                    // Sends the target document's title in the file field, so the page can name
                    // the document the user must activate.
                    Push("{\"event\":\"selectInactive\",\"file\":\"" + Escape(activeTitle) + "\"}");
                    return;
                }

                ModelDocExtension ext = target.Extension;
                List<object> resolved = new List<object>();
                foreach (string rb64 in refs)
                {
                    object obj = null;
                    try
                    {
                        byte[] blob = Convert.FromBase64String(rb64);
                        int rerr;
                        // A reference counts as resolved only when an object comes back and the
                        // error code is 0; any other reference is skipped.
                        object raw = ext.GetObjectByPersistReference3(blob, out rerr);
                        if (raw != null && rerr == 0) obj = raw;
                    }
                    catch (Exception exR)
                    {
                        Logger.LogDebugSource("SOLVEpad measure bridge: select ref threw - " + exR.Message);
                    }
                    if (obj != null) resolved.Add(obj);
                }

                // The user's selection is cleared only after at least one reference has resolved.
                // A link that cannot resolve at all therefore leaves the current selection
                // untouched.
                if (resolved.Count == 0)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: select - no refs resolved");
                    return;
                }

                SelectionMgr sm = target.ISelectionManager;
                // After clearing, Select4(true, sd) appends each entity to the selection. Objects
                // that are not Entity are silently left out, so selected can be lower than
                // resolved.Count, as the log line shows.
                target.ClearSelection2(true);
                SelectData sd = sm.CreateSelectData();
                int selected = 0;
                foreach (object obj in resolved)
                {
                    try
                    {
                        Entity ent = obj as Entity;
                        if (ent != null && ent.Select4(true, sd)) selected++;
                    }
                    catch (Exception exSel)
                    {
                        Logger.LogDebugSource("SOLVEpad measure bridge: select reselect failed - " + exSel.Message);
                    }
                }
                Logger.LogDebugSource("SOLVEpad measure bridge: selected " + selected + "/" + resolved.Count + " measured entities");
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: HandleSelect failed - " + ex);
            }
        }

        /// <summary>
        /// When both documents have a saved path, the paths are compared case-insensitively.
        /// Otherwise the titles are compared, which covers unsaved documents. Any failure returns
        /// false.
        /// </summary>
        private bool IsActiveDoc(ModelDoc2 doc)
        {
            if (doc == null) return false;
            try
            {
                ModelDoc2 active = _swApp != null ? _swApp.IActiveDoc2 : null;
                if (active == null) return false;
                string aPath = "";
                string dPath = "";
                try { aPath = active.GetPathName() ?? ""; } catch { }
                try { dPath = doc.GetPathName() ?? ""; } catch { }
                if (!string.IsNullOrEmpty(aPath) && !string.IsNullOrEmpty(dPath))
                    return string.Equals(aPath, dPath, StringComparison.OrdinalIgnoreCase);
                string aTitle = "";
                string dTitle = "";
                try { aTitle = active.GetTitle() ?? ""; } catch { }
                try { dTitle = doc.GetTitle() ?? ""; } catch { }
                return string.Equals(aTitle, dTitle, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>
        /// The body fields are U+001F-separated: the id comes from field 0, the measure key from 1,
        /// the path from 3 and the '|'-joined references from 4. Results are reported as statuses:
        /// too few fields gives calcFail with an empty id, no references or any unresolvable
        /// reference gives dangling, a closed document gives noDoc, a failed measurement gives
        /// calcFail, and success gives ok with the value. Unlike select, the document need not be
        /// active.
        /// </summary>
        private void HandleVerify(string body)
        {
            string id = "";
            try
            {
                string[] p = body.Split(new char[] { '\x1F' });
                if (p.Length < 5) { PushVerify(id, "calcFail", 0, false); return; }

                id = p[0];
                string measureType = p[1];
                string sourcePath = p[3];
                string[] refs = p[4].Length > 0 ? p[4].Split(new char[] { '|' }) : new string[0];
                if (refs.Length == 0) { PushVerify(id, "dangling", 0, false); return; }

                ModelDoc2 target = FindOpenDoc(sourcePath);
                if (target == null) { PushVerify(id, "noDoc", 0, false); return; }

                ModelDocExtension ext = target.Extension;
                var resolved = new List<object>();
                foreach (string rb64 in refs)
                {
                    object obj = null;
                    try
                    {
                        byte[] blob = Convert.FromBase64String(rb64);
                        int rerr;
                        object raw = ext.GetObjectByPersistReference3(blob, out rerr);
                        if (raw == null || rerr != 0)
                        {
                            Logger.LogDebugSource("SOLVEpad measure bridge: verify ref failed, err=" + rerr);
                            obj = null;
                        }
                        else
                        {
                            obj = raw;
                        }
                    }
                    catch (Exception exR)
                    {
                        Logger.LogDebugSource("SOLVEpad measure bridge: verify ref threw - " + exR.Message);
                    }
                    // Resolution is all or nothing: one bad reference ends verification as
                    // dangling, unlike HandleSelect, which skips failures.
                    if (obj == null) { PushVerify(id, "dangling", 0, false); return; }
                    resolved.Add(obj);
                }

                SelectionMgr sm = target.ISelectionManager;
                double value = 0;
                bool hasValue = false;
                bool calcOk = false;

                // Measuring requires reselecting the stored entities, which replaces the user's
                // selection. The current entities and their marks are therefore saved here and
                // restored in the finally block.
                var snapEntities = new List<object>();
                var snapMarks = new List<int>();
                try
                {
                    int snapCount = sm.GetSelectedObjectCount2(-1);
                    for (int i = 1; i <= snapCount; i++)
                    {
                        object e = sm.GetSelectedObject6(i, -1);
                        if (e == null) continue;
                        snapEntities.Add(e);
                        snapMarks.Add(sm.GetSelectedObjectMark(i));
                    }
                }
                catch (Exception exSnap)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: verify selection snapshot failed - " + exSnap.Message);
                }

                try
                {
                    try
                    {
                        target.ClearSelection2(true);
                        SelectData sd = sm.CreateSelectData();
                        int selected = 0;
                        foreach (object obj in resolved)
                        {
                            try
                            {
                                Entity ent = obj as Entity;
                                if (ent != null && ent.Select4(true, sd)) selected++;
                            }
                            catch (Exception exSel)
                            {
                                Logger.LogDebugSource("SOLVEpad measure bridge: verify reselect failed - " + exSel.Message);
                            }
                        }

                        // Measures only when every resolved entity was selected, so a partial set
                        // is never measured under the stored key.
                        if (selected == resolved.Count)
                        {
                            Measure meas = (Measure)ext.CreateMeasure();
                            if (meas != null) calcOk = meas.Calculate(null);
                            if (calcOk && meas != null)
                            {
                                // TryReadKey returns false for an unknown key, and that later
                                // becomes calcFail.
                                hasValue = TryReadKey(meas, measureType, out value);
                            }
                        }
                    }
                    catch (Exception exM)
                    {
                        Logger.LogDebugSource("SOLVEpad measure bridge: verify measure block threw - " + exM.Message);
                    }
                }
                finally
                {
                    // Runs even when measurement throws. It clears the selection and reselects
                    // each saved entity with its original mark; saved objects that are not Entity
                    // are not restored.
                    try
                    {
                        target.ClearSelection2(true);
                        if (snapEntities.Count > 0)
                        {
                            SelectData sd = sm.CreateSelectData();
                            for (int i = 0; i < snapEntities.Count; i++)
                            {
                                try
                                {
                                    Entity e = snapEntities[i] as Entity;
                                    if (e == null) continue;
                                    // Marks were added in step with entities, so the index guard
                                    // only applies if the snapshot loop stopped between the two
                                    // Add calls.
                                    sd.Mark = i < snapMarks.Count ? snapMarks[i] : 0;
                                    e.Select4(true, sd);
                                }
                                catch { }
                            }
                        }
                    }
                    catch (Exception exRestore)
                    {
                        Logger.LogDebugSource("SOLVEpad measure bridge: verify selection restore failed - " + exRestore.Message);
                    }
                }
                if (!calcOk)
                {
                    PushVerify(id, "calcFail", 0, false);
                    return;
                }
                // A key with no value, NaN, infinity or exactly -1 is reported as calcFail with no
                // value field.
                if (!hasValue || double.IsNaN(value) || double.IsInfinity(value) || value == -1)
                {
                    PushVerify(id, "calcFail", 0, false);
                    return;
                }
                PushVerify(id, "ok", value, true);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: HandleVerify failed - " + ex);
                PushVerify(id, "calcFail", 0, false);
            }
        }

        /// <summary>
        /// Finds an open document whose full path equals path, ignoring case. An empty path returns
        /// null, and open documents without a saved path never match.
        /// </summary>
        private ModelDoc2 FindOpenDoc(string path)
        {
            try
            {
                if (string.IsNullOrEmpty(path)) return null;
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs == null) return null;
                foreach (object o in docs)
                {
                    ModelDoc2 d = o as ModelDoc2;
                    if (d == null) continue;
                    string p = null;
                    try { p = d.GetPathName(); } catch { }
                    if (!string.IsNullOrEmpty(p) &&
                        string.Equals(p, path, StringComparison.OrdinalIgnoreCase))
                        return d;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: FindOpenDoc failed - " + ex.Message);
            }
            return null;
        }

        /// <summary>
        /// Maps a key to one Measure property, using the same names DumpCore writes, so the page
        /// can send back a key it received. Matching is case-sensitive. An unknown key, or a getter
        /// that throws, returns false with v set to 0.
        /// </summary>
        private static bool TryReadKey(Measure m, string key, out double v)
        {
            v = 0;
            try
            {
                switch (key)
                {
                    case "X": v = m.X; return true;
                    case "Y": v = m.Y; return true;
                    case "Z": v = m.Z; return true;
                    case "DeltaX": v = m.DeltaX; return true;
                    case "DeltaY": v = m.DeltaY; return true;
                    case "DeltaZ": v = m.DeltaZ; return true;
                    case "Length": v = m.Length; return true;
                    case "Area": v = m.Area; return true;
                    case "Perimeter": v = m.Perimeter; return true;
                    case "Distance": v = m.Distance; return true;
                    case "NormalDistance": v = m.NormalDistance; return true;
                    case "Angle": v = m.Angle; return true;
                    case "TotalArea": v = m.TotalArea; return true;
                    case "TotalLength": v = m.TotalLength; return true;
                    case "CenterDistance": v = m.CenterDistance; return true;
                    case "Radius": v = m.Radius; return true;
                    case "Diameter": v = m.Diameter; return true;
                    case "ArcLength": v = m.ArcLength; return true;
                    case "ChordLength": v = m.ChordLength; return true;
                    case "Projection": v = m.Projection; return true;
                    case "Normal": v = m.Normal; return true;
                    case "SpericalCenterDistance": v = m.SpericalCenterDistance; return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// For example, PushVerify("m1","ok",0.025,true) pushes
        /// {"event":"mverify","id":"m1","status":"ok","value":0.025}. The value field appears only
        /// when hasValue is true.
        /// </summary>
        private void PushVerify(string id, string status, double value, bool hasValue)
        {
            var sb = new StringBuilder(160);
            sb.Append('{');
            AppendJson(sb, "event", "mverify");
            sb.Append(',');
            AppendJson(sb, "id", id);
            sb.Append(',');
            AppendJson(sb, "status", status);
            if (hasValue)
            {
                sb.Append(",");
                // The "R" format with invariant culture keeps a '.' decimal separator and a value
                // that round-trips exactly, whatever the host locale.
                sb.Append("\"value\":").Append(value.ToString("R", CultureInfo.InvariantCulture));
            }
            sb.Append('}');
            Push(sb.ToString());
        }

        /// <summary>
        /// Getter delegates let each Measure read run inside a helper's try block, so one failing
        /// property writes null instead of aborting the whole event.
        /// </summary>
        private delegate double DGet();
        private delegate bool BGet();
        private delegate int IGet();

        /// <summary>
        /// NaN and infinity are not valid JSON numbers, so they are written as null, just like a
        /// getter that throws. A comma is always appended after the value.
        /// </summary>
        private static void AppendProp(StringBuilder sb, string name, DGet get)
        {
            double v; bool ok = true;
            try { v = get(); }
            catch { v = 0; ok = false; }
            sb.Append('"').Append(name).Append("\":");
            if (!ok || double.IsNaN(v) || double.IsInfinity(v)) sb.Append("null");
            else sb.Append(v.ToString("R", CultureInfo.InvariantCulture));
            sb.Append(',');
        }

        private static void AppendPropBool(StringBuilder sb, string name, BGet get)
        {
            sb.Append('"').Append(name).Append("\":");
            try { sb.Append(get() ? "true" : "false"); }
            catch { sb.Append("null"); }
            sb.Append(',');
        }

        private static void AppendPropInt(StringBuilder sb, string name, IGet get)
        {
            sb.Append('"').Append(name).Append("\":");
            try { sb.Append(get().ToString(CultureInfo.InvariantCulture)); }
            catch { sb.Append("null"); }
            sb.Append(',');
        }

        /// <summary>
        /// Writes "name":"escaped value" with no separator; callers add the commas between fields.
        /// </summary>
        private static void AppendJson(StringBuilder sb, string name, string value)
        {
            sb.Append('"').Append(name).Append("\":\"").Append(Escape(value)).Append('"');
        }
        private static void AppendJson(StringBuilder sb, string name, bool value)
        {
            sb.Append('"').Append(name).Append("\":").Append(value ? "true" : "false");
        }
        private static void AppendJson(StringBuilder sb, string name, int value)
        {
            sb.Append('"').Append(name).Append("\":").Append(value.ToString(CultureInfo.InvariantCulture));
        }
        /// <summary>
        /// rawJson is inserted as is, so it must already be valid JSON, such as the output of
        /// ToJsonArray.
        /// </summary>
        private static void AppendJsonRaw(StringBuilder sb, string name, string rawJson)
        {
            sb.Append('"').Append(name).Append("\":").Append(rawJson);
        }
        /// <summary>
        /// For example, ["swSelFACES","swSelEDGES"]; an empty list gives [].
        /// </summary>
        private static string ToJsonArray(List<string> items)
        {
            var sb = new StringBuilder(64);
            sb.Append('[');
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append('"').Append(Escape(items[i])).Append('"');
            }
            sb.Append(']');
            return sb.ToString();
        }

        /// <summary>
        /// Escapes backslash and double quote, drops CR and turns LF into \n. For example, say
        /// "hi"\r\n becomes say \"hi\"\n. Null or empty input returns "".
        /// </summary>
        private static string Escape(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            return s.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n");
        }

        private void PushEvent(string evt)
        {
            Push("{\"event\":\"" + Escape(evt) + "\",\"ok\":true}");
        }

        /// <summary>
        /// The cleared event carries the active document's title, or an empty string when there is
        /// no document or the title cannot be read.
        /// </summary>
        private void PushCleared()
        {
            string src = "";
            try
            {
                ModelDoc2 doc = _swApp != null ? _swApp.IActiveDoc2 : null;
                if (doc != null) src = doc.GetTitle() ?? "";
            }
            catch { }
            Push("{\"event\":\"cleared\",\"ok\":true,\"source\":\"" + Escape(src) + "\"}");
        }

        /// <summary>
        /// Errors are sent as a values event with ok false, so the page's single values handler
        /// receives them too.
        /// </summary>
        private void PushError(string code)
        {
            Logger.LogDebugSource("SOLVEpad measure bridge: error - " + code);
            Push("{\"event\":\"values\",\"ok\":false,\"error\":\"" + Escape(code) + "\"}");
        }

        /// <summary>
        /// The payload is spliced into the script as an object literal, so it must be valid JSON
        /// built by the helpers above. The script returns 'ok' when the page handler exists;
        /// otherwise it logs the payload to the console and returns 'console'.
        /// </summary>
        private void Push(string payloadJson)
        {
            if (_webView == null) return;
            Logger.LogDebugSource("SOLVEpad measure bridge: push -> " + payloadJson);
            string script =
                "(function(){ var p = " + payloadJson + "; " +
                "if (window.solvepad && window.solvepad.onMeasureValues) { window.solvepad.onMeasureValues(p); return 'ok'; } " +
                "console.log('[SOLVEpad measure spike]', p); return 'console'; })()";
            Action execute = () =>
            {
                try
                {
                    // ExecuteScriptAsync returns its result JSON-encoded, so 'ok' arrives with
                    // quotes around it; that is why OnPushAck searches with IndexOf. This
                    // continuation can run off the UI thread, so OnPushAck marshals again.
                    _webView.ExecuteScriptAsync(script).ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                        {
                            Logger.LogDebugSource(
                                "SOLVEpad measure bridge: ExecuteScriptAsync faulted - " +
                                task.Exception?.ToString());
                            return;
                        }
                        Logger.LogDebugSource("SOLVEpad measure bridge: JS ack = " + task.Result);
                        OnPushAck(task.Result);
                    });
                }
                catch (Exception exExec)
                {
                    Logger.LogDebugSource("SOLVEpad measure bridge: ExecuteScriptAsync threw - " + exExec);
                }
            };
            // Pushes from regen timers arrive on thread-pool threads and are posted to the owner's
            // thread; calls already on that thread run immediately.
            if (_owner != null && _owner.InvokeRequired)
                _owner.BeginInvoke(execute);
            else
                execute();
        }

        /// <summary>
        /// Watchdog. A handled reply marks the page eligible and resets the streak. A console reply
        /// counts only while the bridge is armed and eligible. Any other reply, or a faulted
        /// script, neither counts nor resets.
        /// </summary>
        private void OnPushAck(string ackJson)
        {
            bool handled = ackJson != null && ackJson.IndexOf("ok", StringComparison.Ordinal) >= 0;
            bool console = ackJson != null && ackJson.IndexOf("console", StringComparison.Ordinal) >= 0;
            if (!handled && !console) return;

            Action apply = () =>
            {
                if (handled)
                {
                    _armWatchdogEligible = true;
                    _consoleAckStreak = 0;
                    return;
                }

                if (!_armed || !_armWatchdogEligible) return;

                _consoleAckStreak++;
                // Example with the threshold of 2: one handled push, then two console replies in a
                // row disarms the bridge; a handled reply between them resets the count to 0.
                if (_consoleAckStreak >= DeadManThreshold)
                {
                    Logger.LogDebugSource(
                        "SOLVEpad measure bridge: dead-man — " + _consoleAckStreak +
                        " consecutive un-handled pushes while armed; auto-disarm");
                    Disarm(false);
                }
            };

            try
            {
                if (_owner != null && _owner.InvokeRequired)
                    _owner.BeginInvoke(apply);
                else
                    apply();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: watchdog update failed - " + ex);
            }
        }

        /// <summary>
        /// Attaches a rebuild watcher to the loaded document, found by path. When no open document
        /// has that path, it falls back to the active document.
        /// </summary>
        private int OnDocLoadedForRegen(string docTitle, string docPath)
        {
            try
            {
                ModelDoc2 doc = FindOpenDoc(docPath) ?? _swApp.IActiveDoc2;
                if (doc != null) AttachRegenWatcher(doc);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad measure bridge: OnDocLoadedForRegen failed - " + ex.Message);
            }
            return 0;
        }

        private int OnRegenPart(object feature)
        {
            // Part, assembly and drawing rebuilds all funnel into the same debounce, keyed by the
            // active document's path.
            DebounceRegen(_swApp.IActiveDoc2);
            return 0;
        }

        private int OnRegenAsm(object feature)
        {
            DebounceRegen(_swApp.IActiveDoc2);
            return 0;
        }

        private int OnRegenDrw()
        {
            DebounceRegen(_swApp.IActiveDoc2);
            return 0;
        }

        /// <summary>
        /// Documents without a path are ignored. Example: rebuilds at 0, 100 and 200 ms create a
        /// timer at 0 and push it back at 100 and 200, so it fires at 450 ms with a single mdirty.
        /// </summary>
        private void DebounceRegen(ModelDoc2 doc)
        {
            string path = "";
            try { if (doc != null) path = doc.GetPathName() ?? ""; } catch { }
            if (string.IsNullOrEmpty(path)) return;

            lock (_regenLock)
            {
                System.Threading.Timer t;
                if (_regenTimers.TryGetValue(path, out t))
                {
                    t.Change(RegenDebounceMs, System.Threading.Timeout.Infinite);
                    return;
                }
                _regenTimers[path] = new System.Threading.Timer(
                    _ => OnRegenSettled(path), null, RegenDebounceMs, System.Threading.Timeout.Infinite);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. It removes and disposes the timer under the lock so that
        /// the next rebuild creates a fresh one, then pushes outside the lock so Push's marshalling
        /// never holds _regenLock.
        /// </summary>
        private void OnRegenSettled(string path)
        {
            lock (_regenLock)
            {
                System.Threading.Timer t;
                if (_regenTimers.TryGetValue(path, out t))
                {
                    try { t.Dispose(); } catch { }
                    _regenTimers.Remove(path);
                }
            }
            PushRegen(path);
        }

        /// <summary>
        /// Pushes {"event":"mdirty","path":"…"} with the path escaped, so the page can flag the
        /// links for that document.
        /// </summary>
        private void PushRegen(string path)
        {
            var sb = new StringBuilder(128);
            sb.Append('{');
            AppendJson(sb, "event", "mdirty");
            sb.Append(',');
            AppendJson(sb, "path", path);
            sb.Append('}');
            Push(sb.ToString());
        }
    }
}
