/*
 * Connects a running SolidWorks session to a WebView2 page in both directions. SolidWorks events
 * (selection, clear, rebuild, file load, destroy) run inside SafeHandler, become small JavaScript
 * calls on window.solvepad, and go out through ExecuteAndLog, which moves each call onto the host
 * control's thread. Messages from the page reach OnWebMessage and are sent by prefix to the
 * refresh, open, locate, select, link-report and screenshot handlers, which answer by script call
 * or by a posted string. The link registry in _links, guarded by _linkLock, is filled only by
 * "links:" reports and is read by the regen diff, refresh replies and the relink search. Repeated
 * handler failures set _disabled, after which handlers and pushes return at once.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.Threading;
using CADBooster.SolidDna;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Microsoft.Web.WebView2.Core;

namespace SOLVEpad
{
    /// <summary>
    /// Watches for a newly selected dimension on the active SolidWorks doc (part, assembly or
    /// drawing) and pushes it to the web view as a card:
    /// { swName, suggestedAlias, value, decimals, units, sourcePath, sourceName, componentName }.
    /// </summary>
    public partial class SwDimensionBridge : IDisposable
    {
        /// <summary>
        /// "Who sent it, and what was it pointing at" trail, one JSON object per line,
        /// appended to [LocalAppData]/SOLVEpad/captures.jsonl; no-op when diagnostic
        /// logging is off (Diagnostics.LoggingEnabled).
        /// </summary>
        private static readonly object _captureLogLock = new object();

        /// <summary>
        /// Receives every script push and posted string message; when it is null, ExecuteAndLog and
        /// HandleFeedbackShot return without doing anything.
        /// </summary>
        private readonly CoreWebView2 _webView;
        /// <summary>
        /// When this is null, or its handle does not exist yet, pushes run on the calling thread
        /// and the regen diff is replaced by a blanket model-changed push.
        /// </summary>
        private readonly Control _owner; // WebView2 host control, used for UI-thread marshalling
        /// <summary>
        /// Every SolidWorks lookup goes through this reference; Dispose sets it to null, after
        /// which the find helpers return null at their first check.
        /// </summary>
        private SldWorks _swApp;

        // Current doc event subscriptions, torn down when the active doc changes.
        private Action _detachDocHandler;          // unsubscribes the selection handlers
        // Every doc-destroy subscription (Active plus every FileLoad-opened doc) as a
        // live unhook; torn down on Dispose. (The Part/Assembly/Drawing variant families
        // carry distinct COM delegate types, hence one Action per doc.)
        private readonly List<Action> _destroyDetachers = new List<Action>();
        // Every regen subscription as a live unhook, one per tracked doc. Torn down on Dispose.
        private readonly List<Action> _regenDetachers = new List<Action>();

        // ---- Debounced regen -> "model changed" push ----
        // A rebuild can fire its regen notification several times. A 250ms debounce
        // coalesces a burst into one UI-thread diff of the linked dimensions.
        private System.Threading.Timer _regenTimer;
        /// <summary>
        /// Example: notifications at 0, 100 and 200 ms each push the one-shot due time out again,
        /// so the diff runs once, about 450 ms after the first notification.
        /// </summary>
        private const int RegenDebounceMs = 250;

        // Set true after an uncaught-handler spiral; once disabled, this bridge stops
        // attaching to new docs and no-ops all handlers for the rest of the session.
        private bool _disabled;

        // Failure budget: after this many consecutive handler exceptions, disable self.
        private int _failureCount;
        /// <summary>
        /// One counter is shared by all handlers, and any handler that completes resets it to zero,
        /// so only five failures in a row with no success between them disable the bridge.
        /// </summary>
        private const int MaxConsecutiveFailures = 5;

        // Link registry reported by the web view ("links:"), keyed by SW dimension name.
        private readonly object _linkLock = new object();
        /// <summary>
        /// Keys compare case-insensitively, so two reported names that differ only in letter case
        /// share one entry and the later record wins.
        /// </summary>
        private readonly Dictionary<string, LinkEntry> _links = new Dictionary<string, LinkEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores the two references and attaches no events, so none of the handlers below run
        /// until they are subscribed.
        /// </summary>
        public SwDimensionBridge(CoreWebView2 webView, Control owner)
        {
            _webView = webView;
            _owner = owner;
        }

        // ---------------- uncaught-exception containment ----------------

        /// <summary>
        /// Runs an event handler body with a top-level try/catch. Log once, increment the
        /// failure counter, and disable self if the budget is exceeded. NEVER rethrows -- a
        /// thrown exception out of a COM event handler can propagate back through the
        /// SolidWorks UI thread and destabilise the app.
        /// </summary>
        private int SafeHandler(string where, Func<int> body)
        {
            // Once disabled, returning 0 keeps the int result that the COM event signature expects
            // without running the body.
            if (_disabled) return 0;
            try
            {
                int h = body();
                _failureCount = 0; // a clean run resets the strike counter
                return h;
            }
            catch (Exception ex)
            {
                // The exception is swallowed and SolidWorks still receives 0; OnHandlerError
                // decides whether this failure trips the breaker.
                OnHandlerError(where, ex);
                return 0;
            }
        }

        /// <summary>Void-return overload of SafeHandler for plain event handlers.</summary>
        private void SafeHandler(string where, Action body)
        {
            // Same gate as the int overload; the RunRegenDiff, OnWebMessage and DoLocate bodies
            // run through this one.
            if (_disabled) return;
            try
            {
                body();
                _failureCount = 0;
            }
            catch (Exception ex)
            {
                OnHandlerError(where, ex);
            }
        }

        private void OnHandlerError(string where, Exception ex)
        {
            // The full exception text, stack trace included, is logged before the strike is
            // counted.
            Logger.LogDebugSource("SOLVEpad bridge: handler '" + where + "' failed - " + ex, new EventId(), null);
            _failureCount++;
            // Example: four failures followed by a success reset the count to 0; five failures in
            // a row reach the limit and disable the bridge.
            if (_failureCount >= MaxConsecutiveFailures)
                DisableSelf("too many consecutive handler failures (" + _failureCount + ")");
        }

        /// <summary>
        /// Detach all subscriptions and stop doing work for the rest of this session.
        /// Last-resort circuit breaker so a broken bridge can never crash the app.
        /// </summary>
        private void DisableSelf(string reason)
        {
            // Guards against a second call, so the reason is logged and events are detached only
            // once.
            if (_disabled) return;
            Logger.LogDebugSource("SOLVEpad bridge: DISABLING bridge - " + reason, new EventId(), null);
            // The flag is set before detaching, so any handler that fires during the detach
            // already sees the bridge as disabled and returns.
            _disabled = true;
            DetachAllEvents();
        }

        // --- attach to the currently active document ---

        /// <summary>Active-document-changed handler: re-attach to the new active doc.</summary>
        private int OnActiveModelChanged()
        {
            // AttachToActiveDoc runs inside SafeHandler, so a failure while re-attaching counts
            // toward the breaker instead of reaching SolidWorks.
            return SafeHandler("OnActiveModelChanged", () =>
            {
                Logger.LogDebugSource("SOLVEpad bridge: active document changed", new EventId(), null);
                AttachToActiveDoc();
                return 0;
            });
        }

        /// <summary>
        /// UserSelectionPostNotify handler - the main event we listen for.
        /// Resolves the selected object, formats the payload, pushes to the web view.
        /// </summary>
        private int OnSelectionPostNotify()
        {
            return SafeHandler("OnSelectionPostNotify", () =>
            {
                // With no active document or no selection manager the method returns before
                // PushDismissCard, so an existing card stays on screen.
                ModelDoc2 doc = _swApp.IActiveDoc2;
                if (doc == null) return 0;
                SelectionMgr sel = doc.SelectionManager as SelectionMgr;
                if (sel == null) return 0;
                // The mark -1 asks for every selection mark; the same mark is passed to each
                // per-index call below.
                int count = sel.GetSelectedObjectCount2(-1);
                Logger.LogDebugSource("SOLVEpad bridge: selection changed, " + count + " object(s) selected", new EventId(), null);

                bool found = false;
                for (int i = 1; i <= count; i++) // SelectionMgr is 1-based
                {
                    // Only the first dimension found is used: the loop breaks after pushing it, so
                    // with several dimensions selected the lowest index wins.
                    if (sel.GetSelectedObjectType3(i, -1) == (int)swSelectType_e.swSelDIMENSIONS)
                    {
                        DisplayDimension dd = sel.GetSelectedObject6(i, -1) as DisplayDimension;
                        Dimension dim = dd == null ? null : dd.GetDimension2(0);
                        // A selected display dimension that yields no Dimension object is skipped,
                        // and the search moves on to the next selected item.
                        if (dim == null) continue;

                        // The number of decimal places the user displays this dimension
                        // with — per-dimension when available, falling back to the
                        // doc-wide setting.
                        int decimals;
                        try
                        {
                            decimals = dd.GetPrimaryPrecision2();
                            if (decimals == -2) // per-dim "document default"
                                decimals = doc.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision, 0);
                        }
                        catch
                        {
                            // An exception from either precision read lands here and becomes the
                            // default of 3 in the clamp below.
                            decimals = -1;
                        }
                        // Example: -1 from the catch or 9 from an unusual setting both become 3,
                        // keeping pushed decimals within 0..8, the same range RunRegenDiff
                        // accepts.
                        if (decimals < 0 || decimals > 8) decimals = 3;

                        // The suggested alias (user can rename) is the SW name up to the '@'.
                        string full = dim.FullName;
                        string alias = string.IsNullOrEmpty(full) ? "dim" : full.Split('@')[0];

                        // Angular dimensions are valued in the doc's angular unit, not
                        // through the linear factor.
                        bool isAngularDim = false;
                        // If reading the display type throws, the dimension is handled as linear.
                        try { isAngularDim = (dd.Type2 == (int)swDimensionType_e.swAngularDimension); }
                        catch { }

                        double value;
                        string units;
                        double systemValue;
                        if (isAngularDim)
                        {
                            value = dim.Value; // the number the user reads on the dim
                            int angUnit;
                            try
                            {
                                angUnit = doc.Extension.GetUserPreferenceInteger(
                                    (int)swUserPreferenceIntegerValue_e.swUnitsAngular, 0);
                            }
                            catch
                            {
                                angUnit = -1;
                            }
                            // Only an explicit radians setting is labelled rad; degrees, any other
                            // angle unit and a failed preference read all take the deg branch.
                            if (angUnit == (int)swAngleUnit_e.swRADIANS)
                            {
                                units = "rad";
                                systemValue = dim.Value;
                            }
                            else
                            {
                                units = "deg";
                                // Example: a shown 90 gives a systemValue of about 1.5708;
                                // systemValue is only logged and written to the capture file,
                                // never sent in the card.
                                systemValue = dim.Value * (Math.PI / 180.0);
                            }
                        }
                        else
                        {
                            value = dim.Value; // the number the user reads on the dim
                            string unitLabel;
                            // The factor converts metres to display units, so dividing goes back:
                            // 25.4 shown in mm over a factor of 1000 gives a systemValue of
                            // 0.0254.
                            double linFactor = GetLinearUnitFactor(doc, out unitLabel);
                            units = unitLabel;
                            // The zero check keeps the division finite; with a zero factor the
                            // shown value itself would be recorded.
                            systemValue = linFactor != 0.0 ? value / linFactor : value;
                        }

                        // Source identification: the owning component's file when the dim
                        // lives in a component; on a drawing the drawing file itself
                        // (falling back to the component's).
                        string compName = "";
                        // The component is read at the same selection index, so it belongs to this
                        // dimension; a dimension outside any component gives null and an empty
                        // component name.
                        Component2 comp = sel.GetSelectedObjectsComponent3(i, -1) as Component2;
                        if (comp != null) compName = comp.Name2 ?? "";
                        string path;
                        // On a drawing the drawing's own file is the source, and the component's
                        // path is used only while the drawing has no path yet.
                        if (doc is DrawingDoc)
                        {
                            path = doc.GetPathName() ?? "";
                            if (string.IsNullOrEmpty(path) && comp != null)
                                path = comp.GetPathName() ?? "";
                        }
                        else if (comp != null)
                            path = comp.GetPathName() ?? "";
                        else
                            path = doc.GetPathName() ?? ""; // unsaved doc -> ""
                        // File name only; fallback: the owner suffix of the full name.
                        string sourceName = !string.IsNullOrEmpty(path) ? Path.GetFileName(path) : ((string.IsNullOrEmpty(full)) ? "" : full.Substring(full.LastIndexOf('@') + 1));

                        Logger.LogDebugSource(
                            "SOLVEpad bridge: dimension found name=" + full +
                            " systemValue=" + systemValue.ToString("R", CultureInfo.InvariantCulture) +
                            " displayValue=" + value.ToString("R", CultureInfo.InvariantCulture) +
                            " units=" + units +
                            " decimals=" + decimals +
                            " angular=" + isAngularDim +
                            " component=" + (string.IsNullOrEmpty(compName) ? "(top-level)" : compName) +
                            " sourcePath=" + (string.IsNullOrEmpty(path) ? "(unsaved)" : path),
                            new EventId(), null);

                        // LogCapture writes only when diagnostic logging is on, and it runs before
                        // the push, so a capture line is written even when the page has no
                        // handler.
                        LogCapture(full, alias, systemValue, value, units, path, sourceName, compName);

                        // The card carries the shown value and its unit label, not systemValue;
                        // decimals go with it so the page can format at the same precision.
                        PushDimension(full, alias, value, units, path, sourceName, compName, decimals);
                        found = true;
                        break;
                    }
                }
                // Reached when no dimension was pushed, including when every selected dimension
                // failed to yield a Dimension object.
                if (!found)
                {
                    // Selection no longer contains a dimension -> dismiss the card.
                    PushDismissCard();
                }
                return 0;
            });
        }

        /// <summary>
        /// ClearSelectionsNotify handler -> push onDismissCard so the card disappears
        /// immediately.
        /// </summary>
        private int OnClearSelections()
        {
            // Clearing the selection dismisses the card at once, without waiting for a selection
            // notification that finds no dimension.
            return SafeHandler("OnClearSelections", () =>
            {
                Logger.LogDebugSource("SOLVEpad bridge: selection cleared -> dismiss card", new EventId(), null);
                PushDismissCard();
                return 0;
            });
        }

        // --- regen + type-aware refresh ---

        /// <summary>
        /// Factor that transforms SW's metre-based system length into the active linear
        /// display unit (multiply system m by this to get display units): mm=1000,
        /// cm=100, m=1, in=1/0.0254, ft=1/0.3048.
        /// Unknown enum values default to units="m", factor=1 (no scaling, no crash), and
        /// are logged.
        /// </summary>
        private static double GetLinearUnitFactor(ModelDoc2 doc, out string label)
        {
            int enumVal;
            try
            {
                enumVal = doc.Extension.GetUserPreferenceInteger(
                    (int)swUserPreferenceIntegerValue_e.swUnitsLinear, 0);
            }
            catch
            {
                // A failed preference read is treated like an unknown unit: label m and factor 1,
                // but without the log line.
                label = "m";
                return 1.0;
            }
            switch ((swLengthUnit_e)enumVal)
            {
                case swLengthUnit_e.swMM:     label = "mm"; return 1000.0;
                case swLengthUnit_e.swCM:     label = "cm"; return 100.0;
                case swLengthUnit_e.swMETER:  label = "m";  return 1.0;
                // Example: 1 / 0.0254 is about 39.37, so a system length of 0.0254 m shows as 1
                // inch.
                case swLengthUnit_e.swINCHES: label = "in"; return 1.0 / 0.0254;
                case swLengthUnit_e.swFEET:   label = "ft"; return 1.0 / 0.3048;
                // Any unit with no case above keeps metres, so values still arrive unscaled; the
                // log line records which enum value was seen.
                default:
                    Logger.LogDebugSource(
                        "SOLVEpad bridge: unmapped linear unit enum=" + enumVal + " (left in metres)",
                        new EventId(), null);
                    label = "m";
                    return 1.0;
            }
        }

        /// <summary>
        /// RegenPostNotify2: the feature argument is ignored — regens are debounced and
        /// coalesced into one UI-thread diff.
        /// </summary>
        private int OnRegenPostNotify(object feature)
        {
            // The feature argument is never read; each notification only pushes the debounce timer
            // out, so the diff runs once after the burst ends.
            return SafeHandler("OnRegenPostNotify", () =>
            {
                RestartRegenTimer();
                return 0;
            });
        }

        /// <summary>Drawing variant — a drawing regen feeds the same pipeline.</summary>
        private int OnDrawingRegenPost()
        {
            return SafeHandler("OnDrawingRegenPost", () =>
            {
                RestartRegenTimer();
                return 0;
            });
        }

        /// <summary>Debounce: every regen notification restarts the coalescing timer.</summary>
        private void RestartRegenTimer()
        {
            // The timer is created on the first regen and reused afterwards; Timeout.Infinite as
            // the period makes each start fire only once.
            if (_regenTimer == null)
                _regenTimer = new System.Threading.Timer(_ => OnRegenSettled(), null, RegenDebounceMs, Timeout.Infinite);
            else
                _regenTimer.Change(RegenDebounceMs, Timeout.Infinite);
        }

        /// <summary>
        /// Regen burst settled (fires on a threadpool thread). Marshal to the UI thread:
        /// ExecuteScriptAsync must run on the WebView2 owner thread. NEVER
        /// mutate bridge/COM state from the timer callback directly.
        /// </summary>
        private void OnRegenSettled()
        {
            try
            {
                // A disable that happened during the wait drops the settled burst entirely.
                if (_disabled) return;
                // With a live host handle the diff runs on the UI thread through BeginInvoke;
                // without one, the COM reads are skipped and every card is told to re-check
                // instead.
                if (_owner != null && _owner.IsHandleCreated)
                    _owner.BeginInvoke(new Action(() => SafeHandler("RunRegenDiff", RunRegenDiff)));
                else
                    PushModelChanged();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: regen-settled dispatch failed - " + ex, new EventId(), null);
                try { PushModelChanged(); } catch { /* last resort: re-read everything */ }
            }
        }

        /// <summary>
        /// Smart regen (UI thread): re-read each linked dimension and push only the ones
        /// whose value moved at displayed precision — each becomes a stale card.
        /// </summary>
        private void RunRegenDiff()
        {
            try
            {
                // The registry is copied under the lock and then walked without it, so a links
                // report arriving during the COM reads cannot change the collection being
                // iterated.
                KeyValuePair<string, LinkEntry>[] entries;
                lock (_linkLock)
                    entries = new List<KeyValuePair<string, LinkEntry>>(_links).ToArray();
                if (entries.Length == 0)
                {
                    // No registry yet (no "links:" report this session): keep the old
                    // safe behaviour — every linked dimension re-checks itself.
                    Logger.LogDebugSource("SOLVEpad bridge: regen diff - no link registry, falling back to blanket stale",
                        new EventId(), null);
                    PushModelChanged();
                    return;
                }
                // flagged counts stale notices sent and skipped counts entries left alone; both
                // feed only the summary log line.
                int flagged = 0, skipped = 0;
                foreach (var kv in entries)
                {
                    string swName = kv.Key;
                    LinkEntry prev = kv.Value;
                    try
                    {
                        if (string.Equals(prev.Kind, "customprop", StringComparison.OrdinalIgnoreCase))
                        {
                            skipped++; // parked — never re-read, never stale
                            continue;
                        }
                        // FindOpenDocForDim matches by the name's owner and type, so only a home
                        // document that is actually open is read.
                        var owner = FindOpenDocForDim(swName);
                        if (owner == null)
                        {
                            skipped++; // home closed — the next open re-checks
                            continue;
                        }
                        // Mass-property links have no dimension to compare: let the card re-check.
                        if (string.Equals(prev.Kind, "massprop", StringComparison.OrdinalIgnoreCase))
                        {
                            PushDimensionStale(swName);
                            flagged++;
                            continue;
                        }
                        Dimension dim = ResolveDimByName(owner, swName);
                        // Parsed is false when the reported value was not a number; Value is then
                        // 0, so a comparison would mean nothing and the card is flagged instead.
                        if (dim == null || !prev.Parsed)
                        {
                            // Vanished or an unreadable snapshot: the connection is suspect.
                            PushDimensionStale(swName);
                            flagged++;
                            continue;
                        }
                        // The live value is compared with the value the page reported for this
                        // card, at that card's own decimals.
                        double cur = dim.Value;
                        int dec = prev.Decimals;
                        // Out-of-range decimals fall back to 3, the same clamp used when the card
                        // was first pushed.
                        if (dec < 0 || dec > 8) dec = 3;
                        // Compare at displayed precision with an explicit InvariantCulture
                        // (never the thread culture — de-DE would make "3,500" != "3.500").
                        string curText = cur.ToString("F" + dec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        // Example: at 2 decimals a stored 3.499 and a current 3.501 both read
                        // "3.50" and are not flagged; a current 3.51 reads "3.51" and is.
                        string prevText = prev.Value.ToString("F" + dec.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                        if (!string.Equals(curText, prevText, StringComparison.Ordinal))
                        {
                            Logger.LogDebugSource("SOLVEpad bridge: regen diff - " + swName +
                                " moved " + prevText + " -> " + curText, new EventId(), null);
                            PushDimensionStale(swName);
                            flagged++;
                        }
                    }
                    catch (Exception exE)
                    {
                        // One unreadable entry never aborts the rest of the diff — and the
                        // card still gets a stale notice (false alarm > silent break).
                        Logger.LogDebugSource("SOLVEpad bridge: regen diff - '" + swName + "' unreadable, flagging stale - " + exE.Message,
                            new EventId(), null);
                        // The stale push is itself guarded, so a failing push cannot stop the loop
                        // over the remaining links.
                        try { PushDimensionStale(swName); flagged++; } catch { }
                    }
                }
                Logger.LogDebugSource("SOLVEpad bridge: regen diff - " + entries.Length + " link(s), " +
                    flagged + " flagged, " + skipped + " skipped", new EventId(), null);
            }
            catch (Exception ex)
            {
                // Total failure: the old behaviour is the safety net — every card re-checks.
                Logger.LogDebugSource("SOLVEpad bridge: regen diff failed, falling back to blanket stale - " + ex,
                    new EventId(), null);
                try { PushModelChanged(); } catch { }
            }
        }

        // --- source-part refresh round-trip ---

        /// <summary>
        /// "links:" report — the list of every saved card's connection facts. The diff
        /// only ever flags entries in this list (unlinked cards can never drift).
        /// </summary>
        private void HandleLinksReport(string body)
        {
            // A new dictionary is built first and swapped in under the lock, so readers holding
            // the lock see either the old registry or the complete new one.
            var next = new Dictionary<string, LinkEntry>(StringComparer.OrdinalIgnoreCase);
            if (!string.IsNullOrEmpty(body))
            {
                // Records are split on U+001E and fields on U+001F: name, kind, value, decimals
                // and an optional home path. Records with fewer than four fields or an empty name
                // are dropped.
                foreach (string rec in body.Split('\u001E'))
                {
                    string[] f = rec.Split('\u001F');
                    // 5-field records end with the card's stored homePath; 4-field records stay valid.
                    if (f.Length >= 4 && !string.IsNullOrEmpty(f[0]))
                    {
                        double v;
                        // A value that does not parse leaves v at 0 and Parsed false, which
                        // RunRegenDiff treats as suspect and flags stale.
                        bool parsed = double.TryParse(f[2], NumberStyles.Float,
                            CultureInfo.InvariantCulture, out v);
                        int dec;
                        // Unparsable decimals become 3; a parsed value outside 0..8 is stored as
                        // is and clamped only when compared.
                        if (!int.TryParse(f[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out dec))
                            dec = 3;
                        string homePath = f.Length >= 5 ? f[4] : "";
                        // A repeated name overwrites the earlier record, so the last occurrence in
                        // the report wins.
                        next[f[0]] = new LinkEntry { Kind = f[1] ?? "", Value = v, Decimals = dec, Parsed = parsed, HomePath = homePath };
                    }
                }
            }
            lock (_linkLock)
            {
                // The whole registry is replaced, so an empty report clears it and the next regen
                // falls back to the blanket model-changed push.
                _links.Clear();
                foreach (var kv in next) _links[kv.Key] = kv.Value;
            }
            Logger.LogDebugSource("SOLVEpad bridge: link registry updated, " + next.Count + " link(s)", new EventId(), null);
        }

        /// <summary>Push one per-dimension stale notice to Designer.js.</summary>
        private void PushDimensionStale(string swName)
        {
            // swName passes through JsonString, so quotes, backslashes and control characters in
            // the name are escaped inside the script's string literal.
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onDimensionStale) " +
              "{window.solvepad.onDimensionStale({ swName: " + JsonString(swName) + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>Push the model-changed signal (full re-read) to Designer.js.</summary>
        private void PushModelChanged()
        {
            // Every push script checks that window.solvepad and the named handler exist and
            // returns 'ok' or 'no-handler', which ExecuteAndLog writes to the log as the JS ack.
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onModelChanged) " +
              "{window.solvepad.onModelChanged(); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>Push the dismiss-card signal to Designer.js.</summary>
        private void PushDismissCard()
        {
            // Sent both when a new selection holds no dimension and when the selection is cleared.
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onDismissCard) " +
              "{window.solvepad.onDismissCard(); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>
        /// DestroyNotify2 on a tracked doc. Only a real destroy pushes onModelClosed;
        /// any other destroy type is left untouched.
        /// </summary>
        private int OnDocDestroy(ModelDoc2 doc, int destroyType)
        {
            return SafeHandler("OnDocDestroy", () =>
            {
                if (destroyType != (int)swDestroyNotifyType_e.swDestroyNotifyDestroy)
                    return 0;
                if (doc == null) return 0;
                // The path basename is preferred; an unsaved document falls back to its title with
                // the dirty mark and extension stripped by BaseName. With neither, nothing is
                // pushed.
                string title = BaseName(SafeGetPathName(doc));
                if (string.IsNullOrEmpty(title)) title = BaseName(SafeGetTitle(doc));
                Logger.LogDebugSource("SOLVEpad bridge: destroy -> " + (string.IsNullOrEmpty(title) ? "(unknown)" : title), new EventId(), null);
                if (!string.IsNullOrEmpty(title)) PushModelState("onModelClosed", title, TypeNameOfDoc(doc));
                return 0;
            });
        }

        private static string SafeGetPathName(ModelDoc2 doc)
        {
            // Any exception from the call yields "", which every caller treats as an unknown path.
            try { return doc.GetPathName(); } catch { return ""; }
        }

        private static string SafeGetTitle(ModelDoc2 doc)
        {
            try { return doc.GetTitle(); } catch { return ""; }
        }

        /// <summary>
        /// FileLoad notify (docTitle, docPath) -> tell the web view a model opened and
        /// start watching the loaded doc.
        /// </summary>
        private int OnDocumentLoad(string docTitle, string docPath)
        {
            return SafeHandler("OnDocumentLoad", () =>
            {
                // The path is preferred over the title for the pushed name; an empty name skips
                // the push, but the document is still looked up for watchers.
                string title = !string.IsNullOrEmpty(docPath) ? BaseName(docPath) : BaseName(docTitle);
                Logger.LogDebugSource("SOLVEpad bridge: document load -> " + (string.IsNullOrEmpty(title) ? "(unknown)" : title), new EventId(), null);
                if (!string.IsNullOrEmpty(title))
                    PushModelState("onModelOpened", title, TypeNameFromPathOrTitle(docPath, docTitle));
                // Track the freshly opened doc right away (covers external opens too).
                ModelDoc2 doc = FindOpenDocByPathOrTitle(docPath, docTitle);
                if (doc != null)
                {
                    AttachDestroyWatcher(doc);   // closed-for-good -> stale instead of frozen
                    AttachRegenWatcher(doc);     // rebuild notifications for every tracked doc
                }
                else
                {
                    Logger.LogDebugSource("SOLVEpad bridge: could not resolve loaded doc to attach watchers", new EventId(), null);
                }
                return 0;
            });
        }

        private ModelDoc2 FindOpenDocByPathOrTitle(string docPath, string docTitle)
        {
            if (_swApp == null) return null;
            // Example: a load whose path ends in Bracket.SLDPRT gives owner "Bracket" and required
            // type 1, so an assembly with the same stem is not matched.
            string owner = !string.IsNullOrEmpty(docPath) ? BaseName(docPath) : BaseName(docTitle);
            int requiredType = TypeFromName(TypeNameFromPathOrTitle(docPath, docTitle));
            // An empty owner returns before any document is enumerated.
            if (string.IsNullOrEmpty(owner)) return null;
            try
            {
                // GetDocuments lists every open document; the first that matches both owner and
                // type is returned.
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                    foreach (object o in docs)
                    {
                        ModelDoc2 d = o as ModelDoc2;
                        if (d != null && DocMatchesOwner(d, owner, requiredType)) return d;
                    }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: enumerate open docs (load) failed - " + ex, new EventId(), null);
            }
            // If enumeration threw, returned no array or found no match, the active document gets
            // a last check under the same rules.
            ModelDoc2 active = _swApp.IActiveDoc2;
            if (active != null && DocMatchesOwner(active, owner, requiredType)) return active;
            return null;
        }

        /// <summary>
        /// Trim + strip trailing asterisks/spaces (unsaved-doc dirty flag) + extension.
        /// </summary>
        private static string BaseName(string fileOrTitle)
        {
            if (string.IsNullOrEmpty(fileOrTitle)) return "";
            // Example: "Bracket.SLDPRT *" trims to "Bracket.SLDPRT" and returns "Bracket"; a name
            // that Path rejects keeps its trimmed form with extension.
            string t = fileOrTitle.Trim().TrimEnd('*', ' ');
            try { t = Path.GetFileNameWithoutExtension(t); } catch { }
            return t;
        }

        /// <summary>Push a model open/close signal to the Designer.</summary>
        private void PushModelState(string handler, string name, string type)
        {
            // handler is spliced in as a bare member name, unescaped; the callers here pass only
            // the fixed names onModelOpened and onModelClosed.
            string script =
              "(function(){ if (window.solvepad && window.solvepad." + handler + ") {window.solvepad." + handler +
              "({ name: " + JsonString(name) + ", type: " + JsonString(type ?? "") + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>WebMessageReceived from the web view — dispatch by message prefix.</summary>
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            SafeHandler("OnWebMessage", () =>
            {
                string msg = null;
                // TryGetWebMessageAsString throws for a message that is not a string; the JSON
                // form is then used, and JSON text never begins with one of the prefixes below.
                try { msg = args.TryGetWebMessageAsString(); } catch { }
                if (string.IsNullOrEmpty(msg))
                {
                    try { msg = args.WebMessageAsJson; } catch { }
                }
                if (string.IsNullOrEmpty(msg)) return;
                Logger.LogDebugSource("SOLVEpad bridge: web message <- " + msg, new EventId(), null);
                // Prefixes are matched ordinally in this order; an unknown prefix is logged and
                // ignored. The two shot requests must match exactly, with nothing after the colon.
                if (msg.StartsWith("refresh:", StringComparison.Ordinal))
                    HandleRefresh(msg.Substring("refresh:".Length));
                else if (msg.StartsWith("links:", StringComparison.Ordinal))
                    HandleLinksReport(msg.Substring("links:".Length));
                else if (msg.StartsWith("open:", StringComparison.Ordinal))
                    HandleOpen(msg.Substring("open:".Length));
                else if (msg.StartsWith("locate:", StringComparison.Ordinal))
                    HandleLocate(msg.Substring("locate:".Length));
                else if (msg.StartsWith("select:", StringComparison.Ordinal))
                    HandleSelect(msg.Substring("select:".Length));
                else if (msg == "feedbackshot:")
                    HandleFeedbackShot();
                else if (msg == "modelshot:")
                    HandleModelShot();
            });
        }

        /// <summary>
        /// Designer asked us to validate a linked dimension. Resolve the source doc by its
        /// dimension-name owner (fall back to the active doc), read the dim fresh, and reply
        /// via onDimensionValue. Every failure still replies ok:false so the card resolves
        /// either way.
        /// </summary>
        private void HandleRefresh(string swName)
        {
            try
            {
                // FindOpenDocForDim returns the active document when the name has no owner suffix,
                // so owner-less names are read from whatever is active.
                ModelDoc2 doc = FindOpenDocForDim(swName);
                // Home closed (or never open): an explicit result, not an error.
                if (doc == null)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: refresh - source part not open: " + swName, new EventId(), null);
                    ReplyRefresh(swName, false, 0.0, "", 0, "part_closed");
                    return;
                }
                // homeVisible stays true unless the home can be read; any failure while finding it
                // leaves the reply marked visible.
                bool homeVisible = true;
                try
                {
                    // The home doc's Visible flag rides the reply.
                    ModelDoc2 home = doc;
                    string homePath = null;
                    lock (_linkLock)
                    {
                        LinkEntry entry;
                        // The home path from the last links report, when present, picks the
                        // document whose Visible flag is reported, which may differ from the one
                        // matched by name.
                        if (_links.TryGetValue(swName, out entry)) homePath = entry.HomePath;
                    }
                    if (!string.IsNullOrEmpty(homePath))
                    {
                        try
                        {
                            ModelDoc2 byName = _swApp.IGetOpenDocumentByName2(homePath);
                            if (byName != null) home = byName;
                        }
                        catch { }
                    }
                    homeVisible = home.Visible;
                }
                catch { }
                // The value is read from the document matched by name, not from the home found by
                // path above.
                Dimension dim = ResolveDimByName(doc, swName);
                if (dim == null)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: refresh - dimension not found in open model: " + swName, new EventId(), null);
                    ReplyRefresh(swName, false, 0.0, "", 0, "not_found");
                    return;
                }
                // IsAngularDimension treats a failed read as linear, which then takes the
                // document's linear unit label.
                bool isAngularDim = IsAngularDimension(dim);
                double value = dim.Value;
                string units;
                if (isAngularDim)
                {
                    // Labelled like the card: rad only for an explicit radians setting.
                    units = doc.Extension.GetUserPreferenceInteger((int)swUserPreferenceIntegerValue_e.swUnitsAngular, 0) == (int)swAngleUnit_e.swRADIANS ? "rad" : "deg";
                }
                else
                {
                    // Only the label is used; the factor is discarded because dim.Value is sent as
                    // read.
                    GetLinearUnitFactor(doc, out units);
                }
                // Decimals come from the document's linear precision preference, clamped to 0..8
                // with 3 as default.
                int decimals = ReadDimPrecision(doc);

                Logger.LogDebugSource(
                    "SOLVEpad bridge: refresh " + swName +
                    " value=" + value.ToString("R", CultureInfo.InvariantCulture) +
                    " units=" + units +
                    " decimals=" + decimals +
                    " angular=" + isAngularDim,
                    new EventId(), null);

                // Success carries no reason; failures send part_closed, not_found, or no reason
                // when an exception escaped.
                ReplyRefresh(swName, true, value, units, decimals, null, homeVisible);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: refresh failed - " + ex, new EventId(), null);
                ReplyRefresh(swName, false, 0.0, "", 0);
            }
        }

        /// <summary>
        /// Designer asked us to open a card's source part. Find the doc by its path first,
        /// then by the dimension-name owner; else OpenDoc6 by path. Make it active.
        /// </summary>
        private void HandleOpen(string body)
        {
            // The body is the stored path, optionally followed by U+001F and the dimension name;
            // without a separator the whole body is the path and swName stays empty.
            string path = body ?? "";
            string swName = "";
            int sep = path.IndexOf('\u001F');
            if (sep >= 0)
            {
                swName = path.Substring(sep + 1);
                path = path.Substring(0, sep);
            }
            try
            {
                ModelDoc2 doc = null;
                if (!string.IsNullOrEmpty(path))
                {
                    // An open document is looked for by exact path first, then by the name's
                    // owner, so an open copy is activated instead of being opened again.
                    try { doc = _swApp.IGetOpenDocumentByName2(path); } catch { }
                }
                if (doc == null && !string.IsNullOrEmpty(swName))
                    doc = FindOpenDocForDim(swName);

                if (doc != null)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: open - already open, activating: " + swName, new EventId(), null);
                    // A hidden open document is made visible before activation; a failure here
                    // does not stop the activation.
                    try { if (!doc.Visible) doc.Visible = true; } catch { }
                    ActivateDoc(doc);
                    string title = BaseName(SafeGetPathName(doc));
                    if (string.IsNullOrEmpty(title)) title = BaseName(SafeGetTitle(doc));
                    // The page gets the same onModelOpened signal that OnDocumentLoad sends after
                    // a fresh load.
                    if (!string.IsNullOrEmpty(title))
                        PushModelState("onModelOpened", title, TypeNameOfDoc(doc));
                    return;
                }

                // No stored path, or a file that is no longer there: the card is marked
                // disconnected and the reply may carry a relink suggestion from the open
                // documents.
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    Logger.LogDebugSource("SOLVEpad bridge: open - no usable path for " + swName + " ('" + path + "')" + (string.IsNullOrEmpty(path) ? " (none stored)" : " (file missing/moved)"), new EventId(), null);
                    PushLinkState(swName, "disconnected");
                    PushOpenResult(swName, path, false, "not_found", FindRelinkSuggestion(swName));
                    return;
                }

                int errs = 0, warns = 0;
                // The silent option keeps dialogs from appearing; errs is a bit field tested below
                // when nothing opened.
                ModelDoc2 opened = _swApp.OpenDoc6(path, DocTypeFromPath(path),
                    (int)swOpenDocOptions_e.swOpenDocOptions_Silent, "", ref errs, ref warns);
                if (opened == null)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: open failed (errors=" + errs + ") path=" + path, new EventId(), null);
                    PushLinkState(swName, "disconnected");
                    // Only the file-not-found bit earns not_found and a relink suggestion; any
                    // other load error reports open_failed without one.
                    bool notFound = (errs & (int)swFileLoadError_e.swFileNotFoundError) != 0;
                    PushOpenResult(swName, path, false, notFound ? "not_found" : "open_failed", notFound ? FindRelinkSuggestion(swName) : null);
                    return;
                }
                Logger.LogDebugSource("SOLVEpad bridge: opened " + path, new EventId(), null);
                ActivateDoc(opened);
                // No push here: OpenDoc6 fires FileLoadNotify, and OnDocumentLoad pushes
                // onModelOpened.
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: open threw - " + ex, new EventId(), null);
                // An exception anywhere still answers the page: disconnected first, then
                // open_failed with no suggestion.
                PushLinkState(swName, "disconnected");
                PushOpenResult(swName, path, false, "open_failed");
            }
        }

        private void PushOpenResult(string swName, string path, bool ok, string reason, RelinkSuggestion suggest = null)
        {
            // An empty name pushes nothing, which covers an open body that had no separator.
            if (string.IsNullOrEmpty(swName)) return;
            string suggestJson = "";
            // Matched and Total tell the page how strong the suggestion is, e.g. 3 of 4 linked
            // dimension names resolved in the candidate.
            if (suggest != null && !string.IsNullOrEmpty(suggest.Path))
                suggestJson = ", suggestion: { path: " + JsonString(suggest.Path) +
                    ", file: " + JsonString(Path.GetFileName(suggest.Path)) +
                    ", matched: " + suggest.Matched.ToString(CultureInfo.InvariantCulture) +
                    ", total: " + suggest.Total.ToString(CultureInfo.InvariantCulture) + " }";
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onOpenResult) " +
              "{window.solvepad.onOpenResult({ swName: " + JsonString(swName) +
              ", path: " + JsonString(path ?? "") + ", ok: " + (ok ? "true" : "false") +
              ", reason: " + JsonString(reason ?? "") + suggestJson + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>
        /// Result of FindRelinkSuggestion: the candidate file plus how many required dimension
        /// names it resolved out of how many were sought.
        /// </summary>
        private class RelinkSuggestion
        {
            public string Path;
            public int Matched;
            public int Total;
        }

        /// <summary>
        /// When the home file is gone, look among the open documents for the one that
        /// resolves the most of the dimension names our links know for this model
        /// (same doc type, never the home's own name). A tie yields no suggestion; the
        /// single best candidate is offered for a human "use this file?" prompt.
        /// </summary>
        private RelinkSuggestion FindRelinkSuggestion(string swName)
        {
            try
            {
                if (_swApp == null || string.IsNullOrEmpty(swName)) return null;
                int at = swName.LastIndexOf('@');
                if (at <= 0) return null;
                string dimName = swName.Substring(0, at);
                if (dimName.IndexOf('@') < 0) return null;
                string owner = OwnerModelName(swName);
                int ownerType = OwnerDocType(swName);
                var required = new List<string>();
                // Every linked name with the same owner model adds its dimension part, so
                // candidates are scored on all cards tied to this model, not only the asking one.
                lock (_linkLock)
                    foreach (string key in _links.Keys)
                        if (string.Equals(OwnerModelName(key), owner, StringComparison.OrdinalIgnoreCase))
                        {
                            // Type gate: a part may share its stem with an assembly;
                            // links whose type is unknown (0) pass.
                            int keyType = OwnerDocType(key);
                            if (ownerType != 0 && keyType != 0 && keyType != ownerType) continue;
                            int p = key.LastIndexOf('@');
                            if (p > 0)
                            {
                                string n = key.Substring(0, p);
                                if (n.IndexOf('@') >= 0 && !required.Contains(n)) required.Add(n);
                            }
                        }
                if (!required.Contains(dimName)) required.Add(dimName); // the asking card itself
                string best = null;
                int bestScore = 0;
                bool tie = false;
                object[] docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                {
                    foreach (object o in docs)
                    {
                        ModelDoc2 cand = o as ModelDoc2;
                        if (cand == null) continue;
                        try
                        {
                            // A candidate must share the owner's type when that type is known,
                            // must be saved, and must not carry the missing home's own base name.
                            if (ownerType != 0 && cand.GetType() != ownerType) continue;
                            string candPath = SafeGetPathName(cand);
                            if (string.IsNullOrEmpty(candPath)) continue;
                            string candBase = BaseName(candPath);
                            if (!string.IsNullOrEmpty(owner) && string.Equals(candBase, owner, StringComparison.OrdinalIgnoreCase)) continue;
                            int score = 0;
                            foreach (string r in required)
                            {
                                try
                                {
                                    // Each required name the candidate resolves as a Dimension
                                    // adds one point; a lookup that throws simply scores nothing.
                                    if (cand.Parameter(r) is Dimension) score++;
                                }
                                catch { }
                            }
                            if (score == 0) continue;
                            // Example: candidates scoring 3, 2 and 3 end with best 3 and tie set,
                            // so nothing is suggested; a later higher score would clear the tie.
                            if (score > bestScore)
                            {
                                bestScore = score;
                                best = candPath;
                                tie = false;
                            }
                            else if (score == bestScore)
                            {
                                tie = true;
                            }
                        }
                        catch { }
                    }
                }
                // No candidate with at least one match, or a tie at the top, returns null so the
                // page is never offered an ambiguous file.
                if (best == null || tie)
                {
                    if (tie)
                        Logger.LogDebugSource("SOLVEpad bridge: relink suggestion tie at score " + bestScore + "/" + required.Count
                            + " — staying silent for " + swName, new EventId(), null);
                    return null;
                }
                Logger.LogDebugSource("SOLVEpad bridge: relink suggestion " + BaseName(best)
                    + " (" + bestScore + "/" + required.Count + " dims) for " + swName, new EventId(), null);
                return new RelinkSuggestion { Path = best, Matched = bestScore, Total = required.Count };
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: relink suggestion sweep failed - " + ex.Message, new EventId(), null);
                return null;
            }
        }

        /// <summary>
        /// "locate:" from the card: show a file picker near the stored path on the UI
        /// thread, then report the human's choice (or cancel) via onLocateResult.
        /// </summary>
        private void HandleLocate(string body)
        {
            string path = body ?? "";
            string swName = "";
            int sep = path.IndexOf('\u001F');
            if (sep >= 0) { swName = path.Substring(sep + 1); path = path.Substring(0, sep); }
            Action showDialog = () => SafeHandler("DoLocate", () => DoLocate(path, swName));
            try
            {
                // The file dialog runs on the host control's thread: queued there when called from
                // another thread, inline otherwise.
                if (_owner != null && _owner.InvokeRequired) _owner.BeginInvoke(showDialog);
                else showDialog();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: locate marshal failed - " + ex.Message, new EventId(), null);
                // If queuing fails, the page still receives onLocateResult with ok false and an
                // empty new path.
                PushLocateResult(swName, path, "", false);
            }
        }

        private void DoLocate(string oldPath, string swName)
        {
            string ext = "";
            try { ext = Path.GetExtension(oldPath ?? ""); } catch { }
            if (string.IsNullOrEmpty(ext) && !string.IsNullOrEmpty(swName))
            {
                // No extension on the stored path: infer it from the owner's type suffix.
                string owner = swName.Substring(swName.LastIndexOf('@') + 1).ToLowerInvariant();
                if (owner.EndsWith(".part")) ext = ".sldprt";
                else if (owner.EndsWith(".assembly")) ext = ".sldasm";
                else if (owner.EndsWith(".drawing")) ext = ".slddrw";
            }
            string filter;
            // Each known type lists its own filter first and all three types second; an unknown
            // type offers only the combined filter.
            switch ((ext ?? "").ToLowerInvariant())
            {
                case ".sldprt":
                    filter = "SolidWorks Parts (*.sldprt)|*.sldprt|All SolidWorks files (*.sldprt;*.sldasm;*.slddrw)|*.sldprt;*.sldasm;*.slddrw";
                    break;
                case ".sldasm":
                    filter = "SolidWorks Assemblies (*.sldasm)|*.sldasm|All SolidWorks files (*.sldprt;*.sldasm;*.slddrw)|*.sldprt;*.sldasm;*.slddrw";
                    break;
                case ".slddrw":
                    filter = "SolidWorks Drawings (*.slddrw)|*.slddrw|All SolidWorks files (*.sldprt;*.sldasm;*.slddrw)|*.sldprt;*.sldasm;*.slddrw";
                    break;
                default:
                    filter = "SolidWorks files (*.sldprt;*.sldasm;*.slddrw)|*.sldprt;*.sldasm;*.slddrw";
                    break;
            }
            // Start in the nearest existing ancestor of the old folder, else Documents.
            string dir = "";
            try
            {
                // The walk climbs parent folders until one exists, e.g. a deleted project
                // subfolder falls back to its surviving parent; with no existing ancestor,
                // Documents is used.
                string d = Path.GetDirectoryName(oldPath ?? "");
                while (!string.IsNullOrEmpty(d) && !Directory.Exists(d)) d = Path.GetDirectoryName(d);
                dir = d ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(dir)) dir = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

            using (var dlg = new OpenFileDialog())
            {
                dlg.Title = "Locate " + (string.IsNullOrEmpty(oldPath) ? "file" : Path.GetFileName(oldPath));
                dlg.Filter = filter;
                // CheckFileExists makes the dialog accept only an existing file, so a picked path
                // existed when it was returned.
                dlg.CheckFileExists = true;
                dlg.InitialDirectory = dir;
                // The dialog is owned by the host control; OK reports the chosen file, and any
                // other result reports a cancel with an empty path.
                bool picked = dlg.ShowDialog(_owner) == DialogResult.OK;
                Logger.LogDebugSource("SOLVEpad bridge: locate " + (picked ? "picked " + dlg.FileName : "cancelled") + " for " + swName, new EventId(), null);
                PushLocateResult(swName, oldPath, picked ? dlg.FileName : "", picked);
            }
        }

        private void PushLocateResult(string swName, string oldPath, string newPath, bool ok)
        {
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onLocateResult) " +
              "{window.solvepad.onLocateResult({ swName: " + JsonString(swName ?? "") +
              ", oldPath: " + JsonString(oldPath ?? "") +
              ", path: " + JsonString(newPath ?? "") + ", ok: " + (ok ? "true" : "false") + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>Activate a doc via its actual title (ActivateDoc3 matches that, not the filename).</summary>
        private void ActivateDoc(ModelDoc2 doc)
        {
            try
            {
                int errs = 0;
                // ActivateDoc3 is given the window title, and an empty title skips the call
                // entirely; activation failures are only logged.
                string title = SafeGetTitle(doc);
                if (!string.IsNullOrEmpty(title))
                    _swApp.ActivateDoc3(title, false, (int)swRebuildOnActivation_e.swDontRebuildActiveDoc, ref errs);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: activate failed - " + ex.Message, new EventId(), null);
            }
        }

        /// <summary>OpenDoc6 doc-type constant from the file extension (part/assembly/drawing).</summary>
        private static int DocTypeFromPath(string path)
        {
            string ext = "";
            try { ext = (Path.GetExtension(path) ?? "").ToLowerInvariant(); } catch { }
            // Any other extension, including none, opens as a part.
            if (ext == ".sldasm") return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (ext == ".slddrw") return (int)swDocumentTypes_e.swDocDRAWING;
            return (int)swDocumentTypes_e.swDocPART;
        }

        /// <summary>Push a per-card link state (connected/disconnected/stale) to Designer.js.</summary>
        private void PushLinkState(string swName, string state)
        {
            // An empty name pushes nothing, matching PushOpenResult.
            if (string.IsNullOrEmpty(swName)) return;
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onLinkState) " +
              "{window.solvepad.onLinkState({ swName: " + JsonString(swName) + ", state: " + JsonString(state) + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>
        /// Capture the web view's own rendering as PNG (no browser permission prompt) and
        /// reply with raw base64 on the "feedbackshot:" prefix.
        /// </summary>
        private async void HandleFeedbackShot()
        {
            // async void means exceptions cannot reach the caller, so every failure is caught here
            // and answered with feedbackshot:error.
            try
            {
                if (_webView == null)
                    return;
                using (var ms = new MemoryStream())
                {
                    await _webView.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);
                    string b64 = Convert.ToBase64String(ms.ToArray());
                    // The reply is a posted string message rather than a script call, and the PNG
                    // base64 follows the prefix directly.
                    _webView.PostWebMessageAsString("feedbackshot:" + b64);
                    Logger.LogDebugSource("SOLVEpad bridge: feedback capture pushed (" + b64.Length + " chars)", new EventId(), null);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: feedback capture failed - " + ex, new EventId(), null);
                try { _webView?.PostWebMessageAsString("feedbackshot:error"); } catch { }
            }
        }

        /// <summary>
        /// Render the active SolidWorks document in its current view to a PNG and push the
        /// raw base64 back over the WebView2 message channel on the "modelshot:" prefix.
        /// </summary>
        private void HandleModelShot()
        {
            string tmpPath = null;
            try
            {
                ModelDoc2 doc = _swApp.IActiveDoc2;
                // With no active document the page receives a separate nodoc error.
                if (doc == null) { _webView?.PostWebMessageAsString("modelshot:error:nodoc"); return; }
                // Width is fixed at 1600; height follows the view's shape and stays 1000 when no
                // shape can be read.
                const int shotW = 1600;
                int shotH = 1000;
                try
                {
                    ModelView mv = doc.IActiveView as ModelView;
                    bool shaped = false;
                    if (mv != null)
                    {
                        try // the SW 3D view window's own client rect
                        {
                            IntPtr viewHwnd = (IntPtr)mv.GetViewHWndx64();
                            Win32Rect vr;
                            if (viewHwnd != IntPtr.Zero && GetClientRect(viewHwnd, out vr)
                                && vr.Right - vr.Left > 50 && vr.Bottom - vr.Top > 50)
                            {
                                // Example: a 1200x800 client area gives r of about 0.667 and a
                                // height of 1067; results are clamped to 200..2400.
                                double r = (double)(vr.Bottom - vr.Top) / (vr.Right - vr.Left);
                                shotH = Math.Max(200, Math.Min(2400, (int)Math.Round(shotW * r)));
                                shaped = true;
                            }
                        }
                        catch { /* fall through to the coarse heuristic */ }
                        // The frame size is used only when the window rectangle was unusable,
                        // including a side of 50 pixels or less, and its height is clamped to
                        // 200..1600.
                        if (!shaped && mv.FrameWidth > 0 && mv.FrameHeight > 0)
                        {
                            double ratio = (double)mv.FrameHeight / mv.FrameWidth;
                            shotH = Math.Max(200, Math.Min(1600, (int)Math.Round(shotW * ratio)));
                        }
                    }
                }
                catch { /* keep the 1600x1000 fallback */ }
                // Each shot gets a unique temp name, and the finally block removes the file
                // whatever happens.
                tmpPath = Path.Combine(Path.GetTempPath(), "solvepad-modelshot-" + Guid.NewGuid().ToString("N") + ".bmp");
                bool ok = doc.SaveBMP(tmpPath, shotW, shotH);
                if (!ok) { Logger.LogDebugSource("SOLVEpad bridge: SaveBMP returned false", new EventId(), null); _webView?.PostWebMessageAsString("modelshot:error"); return; }
                // SaveBMP writes a bitmap file that is re-encoded as PNG in memory; the using
                // closes the file before the finally deletes it.
                using (var bmp = new Bitmap(tmpPath))
                using (var ms = new MemoryStream())
                {
                    bmp.Save(ms, ImageFormat.Png);
                    _webView?.PostWebMessageAsString("modelshot:" + Convert.ToBase64String(ms.ToArray()));
                }
                Logger.LogDebugSource("SOLVEpad bridge: model capture pushed (" + shotW + "x" + shotH + ")", new EventId(), null);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: model capture failed - " + ex, new EventId(), null);
                try { _webView?.PostWebMessageAsString("modelshot:error"); } catch { }
            }
            finally { if (tmpPath != null) { try { File.Delete(tmpPath); } catch { } } }
        }

        /// <summary>True only for angular dims.</summary>
        private static bool IsAngularDimension(Dimension dim)
        {
            // Compares the dimension's GetType() parameter-type code with the angular one; any
            // exception counts as not angular.
            try { return dim.GetType() == (int)swDimensionParamType_e.swDimensionParamTypeDoubleAngular; }
            catch { return false; }
        }

        /// <summary>
        /// A saved card's live reach: the open document matching the dimension name's
        /// owner (suffix after '@'), matched by path basename or title, case-insensitively.
        /// With no owner in the name, the active doc.
        /// </summary>
        private ModelDoc2 FindOpenDocForDim(string swName)
        {
            if (_swApp == null) return null;

            string owner = OwnerModelName(swName);
            int requiredType = OwnerDocType(swName);
            if (string.IsNullOrEmpty(owner))
            {
                // No owner to match: the active doc.
                return _swApp.IActiveDoc2;
            }

            try
            {
                object[] docs = _swApp.GetDocuments() as object[];
                // When enumeration succeeds its answer is final: no match returns null without
                // consulting the active document.
                if (docs != null)
                {
                    foreach (object o in docs)
                    {
                        ModelDoc2 d = o as ModelDoc2;
                        if (d != null && DocMatchesOwner(d, owner, requiredType)) return d;
                    }
                    return null; // nothing open owns it
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: enumerate open docs failed - " + ex, new EventId(), null);
            }
            // Reached only when enumeration threw or gave no array; the active document then gets
            // the same owner and type test.
            ModelDoc2 active = _swApp.IActiveDoc2;
            if (active != null && DocMatchesOwner(active, owner, requiredType)) return active;
            return null;
        }

        /// <summary>
        /// Dimension-name owner type from the "@owner.ext" suffix (1 = part,
        /// 2 = assembly, 3 = drawing); 0 when there is no suffix. Used to keep
        /// a part and its same-named assembly apart at lookup time.
        /// </summary>
        private static int OwnerDocType(string swName)
        {
            if (string.IsNullOrEmpty(swName)) return 0;
            int at = swName.LastIndexOf('@');
            string owner = at >= 0 && at < swName.Length - 1 ? swName.Substring(at + 1) : swName;
            int dot = owner.LastIndexOf('.');
            if (dot <= 0 || dot >= owner.Length - 1) return 0;
            switch (owner.Substring(dot + 1).ToLowerInvariant())
            {
                // Both the dimension-name suffix and the file extension are accepted; these codes
                // are compared directly with ModelDoc2.GetType() in DocMatchesOwner and
                // FindRelinkSuggestion.
                case "part": case "sldprt": return (int)swDocumentTypes_e.swDocPART;
                case "assembly": case "sldasm": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case "drawing": case "slddrw": return (int)swDocumentTypes_e.swDocDRAWING;
                default: return 0;
            }
        }

        /// <summary>Doc-type name from a live document ("" when unknown).</summary>
        private static string TypeNameOfDoc(ModelDoc2 d)
        {
            try
            {
                // Any other type, or a failed read, gives "", which the page receives as an empty
                // type.
                switch ((swDocumentTypes_e)d.GetType())
                {
                    case swDocumentTypes_e.swDocPART: return "part";
                    case swDocumentTypes_e.swDocASSEMBLY: return "assembly";
                    case swDocumentTypes_e.swDocDRAWING: return "drawing";
                }
            }
            catch { }
            return "";
        }

        /// <summary>Doc-type name from the load notify's path (preferred) or title extension.</summary>
        private static string TypeNameFromPathOrTitle(string path, string title)
        {
            string name = string.IsNullOrEmpty(path) ? (title ?? "") : path;
            string ext = "";
            // The dirty mark is trimmed before taking the extension, so a title such as
            // "Bracket.SLDPRT *" still gives part.
            try { ext = (Path.GetExtension(name.Trim().TrimEnd('*', ' ')) ?? "").ToLowerInvariant(); } catch { }
            if (ext == ".sldprt") return "part";
            if (ext == ".sldasm") return "assembly";
            if (ext == ".slddrw") return "drawing";
            return "";
        }

        /// <summary>Doc-type name -> numeric key (0 = unknown/unused).</summary>
        private static int TypeFromName(string typeName)
        {
            // Uses the same 1, 2, 3 codes as OwnerDocType, so both can feed the DocMatchesOwner
            // type gate.
            if (typeName == "part") return (int)swDocumentTypes_e.swDocPART;
            if (typeName == "assembly") return (int)swDocumentTypes_e.swDocASSEMBLY;
            if (typeName == "drawing") return (int)swDocumentTypes_e.swDocDRAWING;
            return 0;
        }

        /// <summary>DocMatchesOwner with an optional strict doc-type gate (0 = none).</summary>
        private static bool DocMatchesOwner(ModelDoc2 d, string owner, int requiredType)
        {
            if (requiredType != 0)
            {
                // An unreadable type does not reject the document; the name test alone decides.
                try { if (d.GetType() != requiredType) return false; }
                catch { /* type unreadable: fall through to the name match */ }
            }
            return DocMatchesOwner(d, owner);
        }

        /// <summary>
        /// True when an open doc's path basename (extension stripped, case-insensitive)
        /// or its title (dirty "*" stripped, with or without extension) matches the
        /// dimension-name owner.
        /// </summary>
        private static bool DocMatchesOwner(ModelDoc2 d, string owner)
        {
            try
            {
                string path = d.GetPathName();
                // Example: owner "Bracket" matches a path ending in Bracket.SLDPRT; an unsaved
                // document skips straight to the title test.
                if (!string.IsNullOrEmpty(path) && string.Equals(Path.GetFileNameWithoutExtension(path), owner, StringComparison.OrdinalIgnoreCase))
                    return true;
                string title = d.GetTitle();
                if (!string.IsNullOrEmpty(title))
                {
                    title = title.TrimEnd('*', ' ');
                    // The title is compared both without and with its extension, so
                    // "Bracket.SLDPRT" and a plain "Bracket" title both match owner "Bracket".
                    if (string.Equals(Path.GetFileNameWithoutExtension(title), owner, StringComparison.OrdinalIgnoreCase) || string.Equals(title, owner, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>Model name part of a dimension-name suffix, without its ".ext".</summary>
        private static string OwnerModelName(string swName)
        {
            if (string.IsNullOrEmpty(swName)) return "";
            int at = swName.LastIndexOf('@');
            string owner = at >= 0 && at < swName.Length - 1 ? swName.Substring(at + 1) : swName;
            int dot = owner.LastIndexOf('.');
            if (dot > 0) owner = owner.Substring(0, dot);
            return owner;
        }

        /// <summary>
        /// Resolve a dimension by handing the whole card name to SolidWorks' own
        /// resolver (IModelDoc2.Parameter); if that fails, retry with the last
        /// '@' suffix stripped.
        /// </summary>
        private static Dimension ResolveDimByName(ModelDoc2 doc, string swName)
        {
            if (doc == null || string.IsNullOrEmpty(swName)) return null;
            var dim = doc.Parameter(swName) as Dimension;
            if (dim == null)
            {
                int simpAt = swName.LastIndexOf('@');
                if (simpAt > 0)
                    dim = doc.Parameter(swName.Substring(0, simpAt)) as Dimension;
            }
            return dim;
        }

        /// <summary>
        /// "select:" from Designer.js — resolve the saved dimension name in its live
        /// home document and select it there; if the home is open but not active, ask
        /// the Designer instead of switching silently.
        /// </summary>
        private void HandleSelect(string swName)
        {
            // An empty name returns before any lookup; a closed home is only logged, with no reply
            // to the page.
            if (string.IsNullOrEmpty(swName)) return;
            try
            {
                ModelDoc2 doc = FindOpenDocForDim(swName);
                if (doc == null)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: select - source part not open: " + swName, new EventId(), null);
                    return;
                }
                // A background home is not activated; the page is told which file holds the
                // dimension so it can ask before switching.
                if (!IsActiveDoc(doc))
                {
                    string file = BaseName(SafeGetPathName(doc));
                    if (string.IsNullOrEmpty(file)) file = BaseName(SafeGetTitle(doc));
                    Logger.LogDebugSource("SOLVEpad bridge: select - source open but not active: " + swName, new EventId(), null);
                    PushSelectInactive(swName, file);
                    return;
                }

                ModelDocExtension ext = doc.Extension;
                bool ok = false;
                try
                {
                    // Append is false, so the current selection is replaced; the full name is
                    // tried first and the suffix-trimmed name second, the same order as
                    // ResolveDimByName.
                    ok = ext.SelectByID2(swName, "DIMENSION", 0.0, 0.0, 0.0,
                        false, 0, null, (int)swSelectOption_e.swSelectOptionDefault);
                }
                catch (Exception exSel)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: SelectByID2 (full) threw - " + exSel.Message, new EventId(), null);
                }
                if (!ok)
                {
                    int simpAt = swName.LastIndexOf('@');
                    if (simpAt > 0)
                    {
                        string simpName = swName.Substring(0, simpAt);
                        try
                        {
                            ok = ext.SelectByID2(simpName, "DIMENSION", 0.0, 0.0, 0.0,
                                false, 0, null, (int)swSelectOption_e.swSelectOptionDefault);
                        }
                        catch (Exception exTrim)
                        {
                            Logger.LogDebugSource("SOLVEpad bridge: SelectByID2 (trimmed) threw - " + exTrim.Message, new EventId(), null);
                        }
                    }
                }
                Logger.LogDebugSource("SOLVEpad bridge: select dimension " + swName + " -> " + ok, new EventId(), null);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: select dimension failed - " + ex.Message, new EventId(), null);
            }
        }

        /// <summary>True when the given doc is the currently active SolidWorks doc (path or title).</summary>
        private bool IsActiveDoc(ModelDoc2 doc)
        {
            if (doc == null) return false;
            try
            {
                ModelDoc2 active = _swApp.IActiveDoc2;
                if (active == null) return false;
                string a = SafeGetPathName(active);
                string d = SafeGetPathName(doc);
                // Paths decide when both documents are saved; otherwise titles are compared as
                // returned, without trimming.
                if (!string.IsNullOrEmpty(a) && !string.IsNullOrEmpty(d))
                    return string.Equals(a, d, StringComparison.OrdinalIgnoreCase);
                return string.Equals(SafeGetTitle(active), SafeGetTitle(doc), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Home doc open but in the background; the designer asks instead of switching silently.</summary>
        private void PushSelectInactive(string swName, string file)
        {
            string script =
              "(function(){ if (window.solvepad && window.solvepad.onSelectInactive) " +
              "{window.solvepad.onSelectInactive({ swName: " + JsonString(swName) + ", file: " + JsonString(file ?? "") + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        /// <summary>Dimension precision from the doc pref (0..8); default 3 if the pref is unavailable.</summary>
        private static int ReadDimPrecision(ModelDoc2 doc)
        {
            try
            {
                int p = doc.Extension.GetUserPreferenceInteger(
                    (int)swUserPreferenceIntegerValue_e.swDetailingLinearDimPrecision, 0);
                // Example: a preference of 10 or -1 returns 3; a preference of 4 returns 4.
                return (p < 0 || p > 8) ? 3 : p;
            }
            catch { return 3; }
        }

        /// <summary>Reply to a refresh with the model's value via onDimensionValue.</summary>
        private void ReplyRefresh(string swName, bool ok, double value, string units, int decimals, string reason = null, bool homeVisible = true)
        {
            // The reason field and its trailing comma appear only when a reason is given, so the
            // JSON stays valid either way.
            string reasonJson = string.IsNullOrEmpty(reason) ? "" : "\"reason\":" + JsonString(reason) + ",";
            // value uses round-trip, invariant-culture formatting, so the number is exact and
            // never carries a comma decimal separator.
            string payload =
              "{\"swName\":" + JsonString(swName) +
              ",\"ok\":" + (ok ? "true" : "false") +
              "," + reasonJson + "\"homeVisible\":" + (homeVisible ? "true" : "false") +
              ",\"value\":" + value.ToString("R", CultureInfo.InvariantCulture) +
              ",\"decimals\":" + decimals.ToString(CultureInfo.InvariantCulture) +
              ",\"units\":" + JsonString(units) + "}";

            string script =
              "(function(){ if (window.solvepad && window.solvepad.onDimensionValue) " +
              "{window.solvepad.onDimensionValue(" + payload + "); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        // --- payload push ---

        /// <summary>camelCase keys of the SW->web "dimension" JSON contract.</summary>
        private void PushDimension(string swName, string suggestedAlias,
            double value, string units,
            string sourcePath, string sourceName, string componentName,
            int decimals)
        {
            // Numbers use round-trip, invariant-culture formatting so the JSON is exact and uses a
            // dot; strings go through JsonString, which turns null into the literal null.
            string payload =
                "{\"swName\":" + JsonString(swName) +
                ",\"suggestedAlias\":" + JsonString(suggestedAlias) +
                ",\"value\":" + value.ToString("R", CultureInfo.InvariantCulture) +
                ",\"decimals\":" + decimals.ToString(CultureInfo.InvariantCulture) +
                ",\"units\":" + JsonString(units) +
                ",\"sourcePath\":" + JsonString(sourcePath) +
                ",\"sourceName\":" + JsonString(sourceName) +
                ",\"componentName\":" + JsonString(componentName) + "}";

            Logger.LogDebugSource("SOLVEpad bridge: pushing payload -> " + payload, new EventId(), null);

            // return 'delivered' so the host logs the actual ack instead of an invisible undefined.
            string script =
                "(function(){" +
                "if (window.solvepad && window.solvepad.onDimensionSelected) " +
                "{window.solvepad.onDimensionSelected(" + payload + "); return 'delivered'; }" +
                "return 'no-handler'; })()";

            ExecuteAndLog(script);
        }

        /// <summary>
        /// ExecuteScriptAsync MUST run on the UI thread that owns the WebView2 control.
        /// SolidWorks selection notifications land on the SW COM thread; calling
        /// ExecuteScriptAsync from there silently fails. Marshal first via _owner.
        /// Also log the ack so the JS-side return value is visible in the SW log.
        /// </summary>
        private void ExecuteAndLog(string script)
        {
            // A disabled bridge or a missing web view sends nothing and logs nothing.
            if (_disabled || _webView == null) return;
            Action pingJs = () =>
            {
                try
                {
                    // The continuation only logs: the fault text, or the script's return value as
                    // JSON text, e.g. "ok" in quotes.
                    _webView.ExecuteScriptAsync(script).ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            Logger.LogDebugSource("SOLVEpad bridge: ExecuteScriptAsync faulted - " + (task.Exception == null ? "" : task.Exception.ToString()),
                                new EventId(), null);
                        else
                            Logger.LogDebugSource("SOLVEpad bridge: JS ack = " + task.Result, new EventId(), null);
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogDebugSource("SOLVEpad bridge: ExecuteScriptAsync threw - " + ex, new EventId(), null);
                }
            };
            try
            {
                // BeginInvoke queues the push and returns at once, so pushes from another thread
                // run later in the order queued; on the UI thread they run inline.
                if (_owner != null && _owner.InvokeRequired)
                    _owner.BeginInvoke(pingJs);
                else
                    pingJs();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: dispatch failed - " + ex, new EventId(), null);
            }
        }

        // --- per-event capture logging ---

        private static string CaptureLogPath
        {
            get
            {
                // Rebuilt on every access; the JSON-lines file sits in a SOLVEpad folder under
                // local application data.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SOLVEpad", "captures.jsonl");
            }
        }

        private void LogCapture(string swName, string alias, double systemValue, double displayValue,
            string units, string sourcePath, string sourceName, string componentName)
        {
            if (!Diagnostics.LoggingEnabled) return; // privacy gate — no user provenance to disk by default
            try
            {
                // Each line is one JSON object stamped with a UTC time in the round-trip "o"
                // format, which keeps fractional seconds.
                string ts = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture);
                string line =
                    "{\"ts\":" + JsonString(ts) +
                    ",\"swName\":" + JsonString(swName) +
                    ",\"alias\":" + JsonString(alias) +
                    ",\"systemValue\":" + systemValue.ToString("R", CultureInfo.InvariantCulture) +
                    ",\"displayValue\":" + displayValue.ToString("R", CultureInfo.InvariantCulture) +
                    ",\"units\":" + JsonString(units) +
                    ",\"sourcePath\":" + JsonString(sourcePath) +
                    ",\"sourceName\":" + JsonString(sourceName) +
                    ",\"componentName\":" + JsonString(componentName) + "}";
                // The static lock serialises appends from every bridge instance in this process so
                // lines do not interleave; a write failure is logged and otherwise ignored.
                lock (_captureLogLock)
                    File.AppendAllText(CaptureLogPath, line + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad bridge: capture log write failed - " + ex, new EventId(), null);
            }
        }

        // ---------------- JSON helpers ----------------

        private static string JsonString(string s)
        {
            // Null becomes the bare literal null; any other text is quoted and escaped.
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':  sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n");  break;
                    case '\r': sb.Append("\\r");  break;
                    case '\t': sb.Append("\\t");  break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            sb.Append('"');
            return sb.ToString();
        }

        public void Dispose()
        {
            // The application reference is dropped only after the subscriptions have been
            // detached.
            DetachAllEvents();
            _swApp = null;
            Logger.LogDebugSource("SOLVEpad bridge: disposed", new EventId(), null);
        }

        /// <summary>
        /// Reads the client area of the SolidWorks view window to shape the model screenshot.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool GetClientRect(IntPtr hWnd, out Win32Rect lpRect);

        /// <summary>
        /// One registry entry as reported by the page; being a struct, the copies taken for the
        /// regen diff are unaffected by later reports.
        /// </summary>
        private struct LinkEntry
        {
            /// <summary>
            /// customprop and massprop get special handling in RunRegenDiff; any other kind is
            /// compared as a dimension.
            /// </summary>
            public string Kind;
            public double Value;
            public int Decimals;
            /// <summary>
            /// False when the reported value did not parse; Value is then 0.
            /// </summary>
            public bool Parsed;
            /// <summary>
            /// Empty for four-field records; HandleRefresh uses it to choose whose Visible flag is
            /// reported.
            /// </summary>
            public string HomePath;
        }

        /// <summary>
        /// Sequential layout with four ints matches the Win32 RECT that GetClientRect fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Rect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
