using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using CADBooster.SolidDna;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace SOLVEpad
{
    public partial class SwPropertyBridge : IDisposable
    {
        /// <summary>
        /// Receives every script the bridge emits; when null, ExecuteAndLog returns without
        /// sending, so requests are still read but produce no reply.
        /// </summary>
        private readonly CoreWebView2 _webView;
        /// <summary>
        /// Used only to marshal script execution onto its UI thread through InvokeRequired and
        /// BeginInvoke; when null, scripts run on whatever thread raised the request.
        /// </summary>
        private readonly System.Windows.Forms.Control _owner;
        /// <summary>
        /// Every read goes through _swApp with null-conditional access, so while it is null the
        /// pull handlers reply no_active_doc, refresh handlers reply part_closed and the notify
        /// handlers do nothing.
        /// </summary>
        private SldWorks _swApp;

        /// <summary>
        /// Checked at the top of SafeHandler and ExecuteAndLog; once true, no request is handled
        /// and no script is sent.
        /// </summary>
        private bool _disabled = false;
        /// <summary>
        /// Counts failures in a row: SafeHandler resets it to 0 after any body that completes, so
        /// four failures, a success, then four more leave it at 4 and never reach the limit.
        /// </summary>
        private int _failureCount = 0;
        private const int MaxConsecutiveFailures = 5;

        // Web-side request prefixes (panel -> SolidWorks).
        private const string PrefixPullMass = "pull:mass";
        private const string PrefixPullPropList = "pull:proplist";
        /// <summary>
        /// Compared with StartsWith; it does not capture pull:proplist, whose tenth character is l
        /// rather than a colon, and that request is matched exactly before this test anyway.
        /// </summary>
        private const string PrefixPullProp = "pull:prop:";
        private const string PrefixRefreshMass = "refreshmass:";
        private const string PrefixRefreshProp = "refreshprop:";

        /// <summary>
        /// OnCommandCloseNotify acts only when the closing command id equals this value.
        /// </summary>
        private const int SwCommandFileSummaryInfo = 963;

        // Docs we have already subscribed FileSaveNotify on, so a re-open
        // of the same path during the session does not double-subscribe.
        private readonly HashSet<string> _saveSubscribed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only stores the two references; nothing is read from SolidWorks or posted to the panel
        /// here.
        /// </summary>
        public SwPropertyBridge(CoreWebView2 webView, System.Windows.Forms.Control owner)
        {
            _webView = webView;
            _owner = owner;
        }

        /// <summary>
        /// Runs body unless the bridge is disabled and catches any exception it throws, so nothing
        /// escapes into the WebView2 or SolidWorks caller. A completed body clears the failure
        /// counter. A failure is logged under the where label, and the fifth in a row (counts 1, 2,
        /// 3, 4, 5 with no success between) calls DisableSelf with the count in its message.
        /// </summary>
        private void SafeHandler(string where, Action body)
        {
            if (_disabled) return;
            try
            {
                body();
                _failureCount = 0;
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: handler '" + where + "' failed - " + ex);
                _failureCount++;
                if (_failureCount >= MaxConsecutiveFailures)
                {
                    DisableSelf("too many consecutive handler failures (" + _failureCount + ")");
                }
            }
        }

        /// <summary>
        /// Walks every document SolidWorks reports as open and passes each ModelDoc2 to
        /// TrySubscribeSave; entries that are not ModelDoc2 are skipped and a null array ends the
        /// walk at once. An exception is logged and swallowed, so it also stops the remaining
        /// documents from being visited.
        /// </summary>
        private void SubscribeSaveOnOpenDocs()
        {
            try
            {
                var docs = _swApp?.GetDocuments() as object[];
                if (docs == null) return;
                foreach (var o in docs)
                {
                    var d = o as ModelDoc2;
                    if (d != null) TrySubscribeSave(d);
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: SubscribeSaveOnOpenDocs failed - " + ex);
            }
        }

        // ----- Web -> SolidWorks handler -----
        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            SafeHandler("OnWebMessage", () =>
            {
                string src = null;
                // TryGetWebMessageAsString throws when the panel posted a non-string value, so the
                // JSON form is tried next; JSON text such as an object literal will not match any
                // prefix below and is ignored.
                try { src = args.TryGetWebMessageAsString(); } catch { /* non-string message; fall back below */ }
                if (string.IsNullOrEmpty(src))
                {
                    try { src = args.WebMessageAsJson; } catch { /* no json repr; ignore */ }
                }
                if (string.IsNullOrEmpty(src)) return;

                if (src.Equals(PrefixPullMass, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: web message <- " + src);
                    HandlePullMass();
                }
                else if (src.Equals(PrefixPullPropList, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: web message <- " + src);
                    HandlePullPropList();
                }
                else if (src.StartsWith(PrefixPullProp, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: web message <- " + src);
                    HandlePullProp(src.Substring(PrefixPullProp.Length));
                }
                else if (src.StartsWith(PrefixRefreshMass, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: web message <- " + src);
                    HandleRefreshMass(src.Substring(PrefixRefreshMass.Length));
                }
                else if (src.StartsWith(PrefixRefreshProp, StringComparison.Ordinal))
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: web message <- " + src);
                    HandleRefreshProp(src.Substring(PrefixRefreshProp.Length));
                }
            });
        }

        // ----- SolidWorks -> Web handlers -----
        private int OnCommandCloseNotify(int command, int reason)
        {
            // Returns 0 whatever the body did, including when the bridge is disabled. Only the
            // command whose id equals SwCommandFileSummaryInfo leads to a stale notice, and that
            // notice names the active document, since the notification arguments carry no
            // document.
            SafeHandler("OnCommandCloseNotify", () =>
            {
                if (command != SwCommandFileSummaryInfo) return;

                ModelDoc2 doc = _swApp?.IActiveDoc2;
                if (doc == null) return;

                Logger.LogDebugSource("SOLVEpad prop bridge: Summary Information closed — marking customprop links stale");
                EmitCustomPropsStale(doc);
            });
            return 0;
        }

        private int OnFileSaveNotify(string fileName)
        {
            SafeHandler("OnFileSaveNotify", () =>
            {
                // fileName is not consulted; the stale notice names whichever document is active
                // when the notification arrives.
                ModelDoc2 doc = _swApp?.IActiveDoc2;
                if (doc == null) return;

                Logger.LogDebugSource("SOLVEpad prop bridge: file saved — marking customprop links stale");
                EmitCustomPropsStale(doc);
            });
            return 0;
        }

        private int OnFileOpenNotify2(string fileName)
        {
            SafeHandler("OnFileOpenNotify2", () =>
            {
                // Prefers the document opened under fileName and falls back to the active one when
                // that lookup gives null; whichever is found goes to TrySubscribeSave.
                ModelDoc2 doc = _swApp?.IGetOpenDocumentByName2(fileName);
                if (doc == null) doc = _swApp?.IActiveDoc2;
                if (doc != null) TrySubscribeSave(doc);
            });
            return 0;
        }

        // =====================================================================
        // Pull Mass
        // =====================================================================
        private void HandlePullMass()
        {
            // Answers pull:mass for the active document only. A missing document, a type other
            // than part or assembly, or a failed mass read each give an ok false reply with a
            // reason. Otherwise a single onSwValue call carries all four scalars, each with SI and
            // document-unit values, plus one shared decimals count.
            ModelDoc2 doc = _swApp?.IActiveDoc2;
            if (doc == null)
            {
                ReplyMassUnavailable("no_active_doc");
                return;
            }
            int docType = doc.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                ReplyMassUnavailable("not_a_part");
                return;
            }

            string owner = OwnerOf(doc);
            string sourcePath = SafeGetPathName(doc);

            var s = ReadMassScalars(doc);
            if (s == null)
            {
                ReplyMassUnavailable("massprop_failed");
                return;
            }

            string ext = ExtFor(docType);

            // Numbers are written with the invariant culture, so a comma decimal separator in the
            // user's locale cannot break the JSON.
            var json = "{\"ok\":true,\"kind\":\"mass\"," +
                       "\"source\":" + JsonString(owner) + "," +
                       "\"sourcePath\":" + JsonString(sourcePath) + "," +
                       "\"decimals\":" + s.Decimals.ToString(CultureInfo.InvariantCulture) + "," +
                       "\"scalars\":[" +
                       MassScalarJson("Mass", "mass", s.MassG, "g", s.DocMass, s.MassUnit, owner, ext) + "," +
                       MassScalarJson("Volume", "vol", s.VolumeMM3, "mm³", s.DocVol, s.VolUnit, owner, ext) + "," +
                       MassScalarJson("SurfaceArea", "area", s.AreaMM2, "mm²", s.DocArea, s.AreaUnit, owner, ext) + "," +
                       MassScalarJson("Density", "density", s.DensityGmm3, "g/mm³", s.DocDensity, s.DensityUnit, owner, ext) +
                       "]}";

            EmitOnSwValue(json);
        }

        // ----- Per-link refreshmass:<swName> -----
        private void HandleRefreshMass(string swName)
        {
            // Finds the document by the owner part of swName rather than taking the active one, so
            // a link still refreshes while its document is open but not in front. Every failure
            // reply echoes swName with zero values and the 4-decimal default, so the panel can
            // still match it to the link.
            ModelDoc2 doc = FindOpenDocForOwner(swName);
            if (doc == null)
            {
                ReplyMassRefresh(swName, ok: false, value: 0, units: "", docValue: 0, docUnits: "", decimals: 4, reason: "part_closed");
                return;
            }
            int docType = doc.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                ReplyMassRefresh(swName, ok: false, value: 0, units: "", docValue: 0, docUnits: "", decimals: 4, reason: "not_a_part");
                return;
            }

            var s = ReadMassScalars(doc);
            if (s == null)
            {
                ReplyMassRefresh(swName, ok: false, value: 0, units: "", docValue: 0, docUnits: "", decimals: 4, reason: "massprop_failed");
                return;
            }

            string leading = LeadingToken(swName);
            double val; string units; double docVal; string docUnits;
            switch (leading)
            {
                case "Mass":         val = s.MassG;       units = "g";    docVal = s.DocMass;    docUnits = s.MassUnit; break;
                case "Volume":       val = s.VolumeMM3;   units = "mm³";  docVal = s.DocVol;     docUnits = s.VolUnit; break;
                case "SurfaceArea":  val = s.AreaMM2;     units = "mm²";  docVal = s.DocArea;    docUnits = s.AreaUnit; break;
                case "Density":      val = s.DensityGmm3; units = "g/mm³"; docVal = s.DocDensity; docUnits = s.DensityUnit; break;
                default:
                    ReplyMassRefresh(swName, ok: false, value: 0, units: "", docValue: 0, docUnits: "", decimals: 4, reason: "unknown_scalar");
                    return;
            }
            // A null reason leaves the reason field out of the reply entirely.
            ReplyMassRefresh(swName, ok: true, value: val, units: units, docValue: docVal, docUnits: docUnits, decimals: s.Decimals, reason: null);
        }

        // Recognised document-unit ladders. Each entry is { label, factor } where
        // factor is "document value = SI value × factor".
        private struct UnitDef { public string Label; public double Factor; }

        // Pick the ladder entry whose factor matches the SW(doc)/SW(system) ratio.
        // Returns -1 if no entry matches within a 0.1% tolerance.
        private static int MatchUnit(double ratio, UnitDef[] table)
        {
            // Non-finite or non-positive ratios never match. Otherwise the first entry whose
            // relative gap is under 1e-3 wins: for a ratio of 1000 against MassUnits, mg gives
            // |1000/1e6 - 1| = 0.999 and g gives 0, so index 1 is returned. Entries in each ladder
            // differ by far more than 0.1%, so at most one can match.
            if (double.IsNaN(ratio) || double.IsInfinity(ratio) || ratio <= 0d) return -1;
            for (int i = 0; i < table.Length; i++)
            {
                double rel = ratio / table[i].Factor - 1d;
                if (rel < 0) rel = -rel;
                if (rel < 1e-3) return i;
            }
            return -1;
        }

        // Ladders for mass, volume and surface area.
        private static readonly UnitDef[] MassUnits = new[]
        {
            new UnitDef { Label = "mg", Factor = 1e6 },
            new UnitDef { Label = "g",  Factor = 1000d },
            new UnitDef { Label = "kg", Factor = 1d },
            new UnitDef { Label = "lb", Factor = 2.20462262184878 },
        };
        /// <summary>
        /// A document unit whose ratio is not within tolerance of an entry here leaves DocVol at 0
        /// and VolUnit empty, and also prevents a document-unit density.
        /// </summary>
        private static readonly UnitDef[] VolumeUnits = new[]
        {
            new UnitDef { Label = "mm³",  Factor = 1e9 },
            new UnitDef { Label = "cm³",  Factor = 1e6 },
            new UnitDef { Label = "m³",   Factor = 1d },
            new UnitDef { Label = "in³",  Factor = 61023.7440947323 },
            new UnitDef { Label = "ft³",  Factor = 35.3146667214886 },
        };
        /// <summary>
        /// Area plays no part in density, so a match here only fills DocArea and AreaUnit.
        /// </summary>
        private static readonly UnitDef[] AreaUnits = new[]
        {
            new UnitDef { Label = "nm²",  Factor = 1e18 },
            new UnitDef { Label = "µm²",  Factor = 1e12 },
            new UnitDef { Label = "mm²",  Factor = 1e6 },
            new UnitDef { Label = "cm²",  Factor = 1e4 },
            new UnitDef { Label = "m²",   Factor = 1d },
            new UnitDef { Label = "µin²", Factor = 1.5500031000062e15 },
            new UnitDef { Label = "mil²", Factor = 1.5500031000062e9 },
            new UnitDef { Label = "in²",  Factor = 1550.0031000062 },
            new UnitDef { Label = "ft²",  Factor = 10.7639104167097 },
        };

        // The scalar bundle we both push up (Pull Mass) and answer a refresh with.
        private sealed class MassScalars
        {
            /// <summary>
            /// Filled on every successful read as plain products of the system-unit values, e.g.
            /// 0.25 kg becomes MassG 250.
            /// </summary>
            public double MassG, VolumeMM3, AreaMM2, DensityGmm3;
            public double DocMass, DocVol, DocArea, DocDensity;   // 0 when unresolved
            // Doc-unit labels per quantity. Empty when unresolved.
            public string MassUnit = "", VolUnit = "", AreaUnit = "", DensityUnit = "";
            // Decimal places from this document's unit preferences (0..12).
            // Defaults to 4 if the user-pref read fails.
            public int Decimals = 4;
        }

        // Read MassProperty: SI first, then a Use-System-Units=false pass
        // to recover the document's own unit via back-computed factors, with a
        // fallback to the SI value when no factor matches a recognised unit within 0.1%.
        private MassScalars ReadMassScalars(ModelDoc2 doc)
        {
            try
            {
                // Any exception outside the inner guarded blocks, including from creating the mass
                // property or reading the SI values, makes the method return null, which both
                // callers report as massprop_failed.
                IMassProperty mp = doc.Extension.CreateMassProperty();
                if (mp == null)
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: CreateMassProperty returned null");
                    return null;
                }
                // Forces system units before the SI reads; if setting the flag throws, the reads
                // go ahead in whatever mode the object is already in.
                try { mp.UseSystemUnits = true; } catch { }

                // SI baseline:
                //   Mass         kg     -> g       x 1000
                //   SurfaceArea  m^2    -> mm^2    x 1e6
                //   Volume       m^3    -> mm^3    x 1e9
                //   Density      kg/m^3 -> g/mm^3  x 1000 / 1e9
                double massKg = mp.Mass;
                double volM3 = mp.Volume;
                double areaM2 = mp.SurfaceArea;
                double densKgM3 = mp.Density;

                // Example: densKgM3 of 7850 gives DensityGmm3 = 7850 × 1000 / 1e9 = 7.85e-6.
                var s = new MassScalars
                {
                    MassG = massKg * 1000d,
                    VolumeMM3 = volM3 * 1e9,
                    AreaMM2 = areaM2 * 1e6,
                    DensityGmm3 = densKgM3 * 1000d / 1e9
                };

                // Doc-units pass: SW returns each value in the active document's
                // own unit when UseSystemUnits is false. Back-compute the SW->doc
                // ratio per quantity and match against the recognised ladders; on no
                // match leave the Doc* fields at 0.
                try
                {
                    // The same object is read again after the flag flip; each value divided by its
                    // SI counterpart gives the document-per-SI ratio, e.g. 250 against 0.25 kg
                    // gives 1000, which MatchUnit resolves to g.
                    mp.UseSystemUnits = false;
                    double swMass = mp.Mass;
                    double swVol  = mp.Volume;
                    double swArea = mp.SurfaceArea;

                    // SI values at or below 1e-12 are not matched, which avoids dividing by zero
                    // for an empty body; those quantities keep a 0 doc value and an empty label.
                    int mIdx = massKg > 1e-12 ? MatchUnit(swMass / massKg, MassUnits)   : -1;
                    int vIdx = volM3  > 1e-12 ? MatchUnit(swVol  / volM3,  VolumeUnits) : -1;
                    int aIdx = areaM2 > 1e-12 ? MatchUnit(swArea / areaM2, AreaUnits)   : -1;

                    // The doc value is recomputed as SI value times the matched factor rather than
                    // taken from swMass, so it agrees exactly with the chosen label.
                    if (mIdx >= 0) { s.MassUnit = MassUnits[mIdx].Label; s.DocMass = massKg * MassUnits[mIdx].Factor; }
                    if (vIdx >= 0) { s.VolUnit  = VolumeUnits[vIdx].Label; s.DocVol = volM3 * VolumeUnits[vIdx].Factor; }
                    if (aIdx >= 0) { s.AreaUnit = AreaUnits[aIdx].Label; s.DocArea = areaM2 * AreaUnits[aIdx].Factor; }

                    // Density in the doc unit = SI density scaled by the mass and
                    // volume unit factors.
                    if (mIdx >= 0 && vIdx >= 0)
                    {
                        // Needs both a mass and a volume match; with g and cm³, 7850 kg/m³ becomes
                        // 7850 × 1000 / 1e6 = 7.85 g/cm³.
                        s.DensityUnit = MassUnits[mIdx].Label + "/" + VolumeUnits[vIdx].Label;
                        s.DocDensity = densKgM3 * MassUnits[mIdx].Factor / VolumeUnits[vIdx].Factor;
                    }
                }
                catch (Exception ex)
                {
                    // The SI values stay in place; only doc-unit fields not yet assigned when the
                    // failure happened keep their 0 and empty defaults.
                    Logger.LogDebugSource("SOLVEpad prop bridge: doc-units pass failed (raw-only fallback) - " + ex);
                }

                // Decimals comes from this document's own user prefs so the panel's
                // rounding matches what the user set in Tools ▸ Options ▸ Document
                // Properties ▸ Units ▸ Basic (Length, Decimals), which is
                // swUnitsLinearDecimalPlaces in swUserPreferenceIntegerValue_e.
                try
                {
                    int d = doc.Extension.GetUserPreferenceInteger(
                        (int)swUserPreferenceIntegerValue_e.swUnitsLinearDecimalPlaces, 0);
                    // Values outside 0 to 12 are replaced by 4, the same default used when the
                    // read throws.
                    if (d < 0 || d > 12) d = 4;
                    s.Decimals = d;
                }
                catch { /* leave the 4-decimal default */ }

                return s;
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: ReadMassScalars failed - " + ex);
                return null;
            }
        }

        // JSON shape carries the SI value/units alongside the doc-unit value and
        // doc-unit label so the panel can show the document's unit.
        private static string MassScalarJson(string propToken, string aliasSuffix, double value, string units, double docValue, string docUnits, string owner, string ext)
        {
            string swName = propToken + "@" + owner + ext;
            string alias = SanitizeAlias(owner) + "_" + aliasSuffix;
            return "{\"prop\":" + JsonString(propToken) +
                   ",\"swName\":" + JsonString(swName) +
                   ",\"suggestedAlias\":" + JsonString(alias) +
                   ",\"value\":" + value.ToString("R", CultureInfo.InvariantCulture) +
                   ",\"units\":" + JsonString(units) +
                   ",\"docValue\":" + docValue.ToString("R", CultureInfo.InvariantCulture) +
                   ",\"docUnits\":" + JsonString(docUnits) + "}";
        }

        // =====================================================================
        // Pull Properties (document-level, config-agnostic)
        // =====================================================================
        private void HandlePullPropList()
        {
            // Lists every document-level custom property of the active part or assembly in one
            // onPropList call. A failed or empty property read still gives ok true with an empty
            // keys array, because ReadPropKeys returns an empty list rather than null.
            ModelDoc2 doc = _swApp?.IActiveDoc2;
            if (doc == null)
            {
                ReplyPropListUnavailable("no_active_doc");
                return;
            }
            int docType = doc.GetType();
            if (docType != (int)swDocumentTypes_e.swDocPART && docType != (int)swDocumentTypes_e.swDocASSEMBLY)
            {
                ReplyPropListUnavailable("not_a_part");
                return;
            }

            var keys = ReadPropKeys(doc);
            string source = OwnerOf(doc);
            string ext = ExtFor(docType);

            var sb = new StringBuilder();
            sb.Append("{\"ok\":true,\"kind\":\"proplist\",\"source\":").Append(JsonString(source)).Append(",\"keys\":[");
            for (int i = 0; i < keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                var k = keys[i];
                // numeric is decided from the resolved text, e.g. 12.5 is numeric and 12.5 mm is
                // not. Unlike the mass scalars, suggestedAlias is built from the key alone,
                // without the owner name.
                bool numeric = LooksNumeric(k.Resolved);
                sb.Append("{")
                  .Append("\"key\":").Append(JsonString(k.Name)).Append(',')
                  .Append("\"swName\":").Append(JsonString(k.Name + "@" + source + ext)).Append(',')
                  .Append("\"suggestedAlias\":").Append(JsonString(SanitizeAlias(k.Name))).Append(',')
                  .Append("\"value\":").Append(JsonString(k.Resolved)).Append(',')
                  .Append("\"numeric\":").Append(numeric ? "true" : "false")
                  .Append("}");
            }
            sb.Append("]}");

            EmitOnPropList(sb.ToString());
        }

        // ----- pull:prop:<KEY> on the active doc -----
        private void HandlePullProp(string key)
        {
            ModelDoc2 doc = _swApp?.IActiveDoc2;
            if (doc == null)
            {
                ReplyPropRefresh(KeyToSwName(null, key), ok: false, value: "", numeric: false, reason: "no_active_doc");
                return;
            }
            string source = OwnerOf(doc);
            string ext = ExtFor(doc.GetType());
            string swName = key + "@" + source + ext;

            var p = ReadOneProp(doc, key);
            if (!p.Found)
            {
                ReplyPropRefresh(swName, ok: false, value: "", numeric: false, reason: "not_found");
                return;
            }

            // A found property goes out as a full prop record through EmitOnSwValue, while a miss
            // goes through ReplyPropRefresh, so success and failure replies carry different field
            // sets.
            var json = "{\"ok\":true,\"kind\":" + JsonString("prop") +
                       ",\"key\":" + JsonString(key) +
                       ",\"swName\":" + JsonString(swName) +
                       ",\"suggestedAlias\":" + JsonString(SanitizeAlias(key)) +
                       ",\"value\":" + JsonString(p.Resolved) +
                       ",\"numeric\":" + (LooksNumeric(p.Resolved) ? "true" : "false") +
                       ",\"source\":" + JsonString(source) + "}";
            EmitOnSwValue(json);
        }

        // ----- Per-link refreshprop:<KEY>@<doc> -----
        private void HandleRefreshProp(string swName)
        {
            ModelDoc2 doc = FindOpenDocForOwner(swName);
            if (doc == null)
            {
                ReplyPropRefresh(swName, ok: false, value: "", numeric: false, reason: "part_closed");
                return;
            }
            string key = LeadingToken(swName);
            var p = ReadOneProp(doc, key);
            if (!p.Found)
            {
                ReplyPropRefresh(swName, ok: false, value: "", numeric: false, reason: "not_found");
                return;
            }
            ReplyPropRefresh(swName, ok: true, value: p.Resolved, numeric: LooksNumeric(p.Resolved), reason: null);
        }

        // ---------- Custom property helpers ----------
        // Document-level CustomPropertyManager only (config-agnostic).
        // Per-config props are out of scope.
        private static CustomPropertyManager DocLevelMgr(ModelDoc2 doc)
        {
            // Any exception becomes null, which both readers treat as a document with no
            // properties.
            try { return doc.Extension.get_CustomPropertyManager(""); }
            catch { return null; }
        }

        /// <summary>
        /// Keeps the order GetNames gives, skips null or empty names and resolves each value as it
        /// is listed. A failure part-way keeps the entries already added and returns them.
        /// </summary>
        private List<PropEntry> ReadPropKeys(ModelDoc2 doc)
        {
            var list = new List<PropEntry>();
            try
            {
                CustomPropertyManager mgr = DocLevelMgr(doc);
                if (mgr == null) return list;

                string[] names = mgr.GetNames() as string[];
                if (names != null)
                {
                    foreach (var name in names)
                    {
                        if (string.IsNullOrEmpty(name)) continue;
                        list.Add(new PropEntry { Name = name, Resolved = ResolveProp(mgr, name) });
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: ReadPropKeys failed - " + ex);
            }
            return list;
        }

        /// <summary>
        /// Found is true only when the key appears in GetNames, compared without regard to case, so
        /// a missing property is reported as not found rather than as an empty value. The value is
        /// then fetched using the caller's spelling of the key.
        /// </summary>
        private PropRead ReadOneProp(ModelDoc2 doc, string key)
        {
            try
            {
                CustomPropertyManager mgr = DocLevelMgr(doc);
                if (mgr == null) return new PropRead { Found = false };

                bool exists = false;
                string[] names = mgr.GetNames() as string[];
                if (names != null)
                {
                    foreach (var n in names)
                    {
                        if (string.Equals(n, key, StringComparison.OrdinalIgnoreCase)) { exists = true; break; }
                    }
                }
                if (!exists) return new PropRead { Found = false };

                return new PropRead { Found = true, Resolved = ResolveProp(mgr, key) };
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: ReadOneProp failed - " + ex);
                return new PropRead { Found = false };
            }
        }

        private static string ResolveProp(CustomPropertyManager mgr, string name)
        {
            // Get6 returns the raw value AND the resolved (evaluated) value
            // in one call; prefer the resolved form.
            try
            {
                // Falls back to Get5 when Get6 throws, and returns the raw text when the resolved
                // text is empty. If both calls fail the result is an empty string, which
                // LooksNumeric reports as not numeric.
                mgr.Get6(name, false, out string val, out string resolved, out bool wasResolved, out bool linkProp);
                return string.IsNullOrEmpty(resolved) ? (val ?? "") : resolved;
            }
            catch
            {
                try
                {
                    mgr.Get5(name, false, out string val, out string resolved, out bool wasResolved);
                    return string.IsNullOrEmpty(resolved) ? (val ?? "") : resolved;
                }
                catch (Exception ex)
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: ResolveProp failed for '" + name + "' - " + ex);
                    return "";
                }
            }
        }

        // ---------- JS emitters ----------
        private void EmitOnSwValue(string payload)
        {
            // payload is spliced into the script as a JavaScript object literal, so it must
            // already be valid JSON. The wrapper returns ok or no-handler, which ExecuteAndLog
            // logs, so a panel without window.solvepad.onSwValue drops the message without error.
            string script = "(function(){ if (window.solvepad && window.solvepad.onSwValue) {window.solvepad.onSwValue(" +
                            payload + "); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        private void EmitOnPropList(string payload)
        {
            // Same wrapper as EmitOnSwValue but calling onPropList; both list results and list
            // failures go through it.
            string script = "(function(){ if (window.solvepad && window.solvepad.onPropList) {window.solvepad.onPropList(" +
                            payload + "); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        private void EmitCustomPropsStale(ModelDoc2 doc)
        {
            // The payload holds only the owner name from OwnerOf, e.g. Bracket for a document
            // saved as Bracket.SLDPRT, with no token or extension.
            string owner = OwnerOf(doc);
            string script = "(function(){ if (window.solvepad && window.solvepad.onCustomPropsStale) {window.solvepad.onCustomPropsStale({ name: " +
                            JsonString(owner) + " }); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        private void ReplyMassUnavailable(string reason)
        {
            // Failure replies carry only kind and reason, with no source or swName.
            EmitOnSwValue("{\"ok\":false,\"kind\":\"mass\",\"reason\":" + JsonString(reason) + "}");
        }

        private void ReplyPropListUnavailable(string reason)
        {
            EmitOnPropList("{\"ok\":false,\"kind\":\"proplist\",\"reason\":" + JsonString(reason) + "}");
        }

        private void ReplyMassRefresh(string swName, bool ok, double value, string units,
            double docValue, string docUnits, int decimals, string reason)
        {
            // reasonField carries its own trailing comma, so leaving it out for a null or empty
            // reason still gives valid JSON before value. Here decimals travels with each
            // single-scalar reply.
            string reasonField = string.IsNullOrEmpty(reason) ? "" : "\"reason\":" + JsonString(reason) + ",";
            var json = "{\"kind\":\"mass\",\"swName\":" + JsonString(swName) +
                       ",\"ok\":" + (ok ? "true" : "false") +
                       "," + reasonField +
                       "\"value\":" + value.ToString("R", CultureInfo.InvariantCulture) +
                       ",\"units\":" + JsonString(units) +
                       ",\"docValue\":" + docValue.ToString("R", CultureInfo.InvariantCulture) +
                       ",\"docUnits\":" + JsonString(docUnits) +
                       ",\"decimals\":" + decimals.ToString(CultureInfo.InvariantCulture) + "}";
            // Builds the same wrapper as EmitOnSwValue inline, so refresh replies reach the same
            // onSwValue handler and are told apart by kind and swName.
            string script = "(function(){ if (window.solvepad && window.solvepad.onSwValue) {window.solvepad.onSwValue(" +
                            json + "); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        private void ReplyPropRefresh(string swName, bool ok, string value, bool numeric, string reason)
        {
            // value is always sent as a JSON string even when numeric is true, e.g. "12.5"
            // together with numeric true.
            string reasonField = string.IsNullOrEmpty(reason) ? "" : "\"reason\":" + JsonString(reason) + ",";
            var json = "{\"kind\":\"prop\",\"swName\":" + JsonString(swName) +
                       ",\"ok\":" + (ok ? "true" : "false") +
                       "," + reasonField +
                       "\"value\":" + JsonString(value) +
                       ",\"numeric\":" + (numeric ? "true" : "false") + "}";
            string script = "(function(){ if (window.solvepad && window.solvepad.onSwValue) {window.solvepad.onSwValue(" +
                            json + "); return 'ok'; } return 'no-handler'; })()";
            ExecuteAndLog(script);
        }

        // ---------- Token helpers ----------
        private static string OwnerModelName(string swName)
        {
            if (string.IsNullOrEmpty(swName)) return "";
            int at = swName.LastIndexOf('@');
            string rest = (at >= 0 && at < swName.Length - 1) ? swName.Substring(at + 1) : swName;
            int dot = rest.LastIndexOf('.');
            if (dot > 0) rest = rest.Substring(0, dot);
            return rest;
        }

        private static string LeadingToken(string swName)
        {
            if (string.IsNullOrEmpty(swName)) return "";
            int at = swName.IndexOf('@');
            return at > 0 ? swName.Substring(0, at) : swName;
        }

        private ModelDoc2 FindOpenDocForOwner(string swName)
        {
            // An empty owner falls back to the active document. When the open-document array is
            // obtained, only a match from it is returned and null means the document is closed;
            // the active document is checked only when enumeration throws or yields no array.
            if (_swApp == null) return null;
            string owner = OwnerModelName(swName);
            if (string.IsNullOrEmpty(owner)) return _swApp.IActiveDoc2;

            try
            {
                var docs = _swApp.GetDocuments() as object[];
                if (docs != null)
                {
                    foreach (var o in docs)
                    {
                        var d = o as ModelDoc2;
                        if (d == null) continue;
                        if (DocMatchesOwner(d, owner) && DocMatchesType(d, swName)) return d;
                    }
                    return null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: enumerate open docs failed - " + ex);
            }

            var active = _swApp.IActiveDoc2;
            return (active != null && DocMatchesOwner(active, owner) && DocMatchesType(active, swName)) ? active : null;
        }

        private static bool DocMatchesType(ModelDoc2 d, string swName)
        {
            // A .Part, .Assembly or .Drawing suffix (any case), as ExtFor writes it, must name the
            // document's own type, so a same-named drawing or assembly is passed over; any other
            // suffix, or an unreadable type, lets the name decide.
            try
            {
                string ext = Path.GetExtension(swName.Substring(swName.LastIndexOf('@') + 1)).ToLowerInvariant();
                if (ext != ".part" && ext != ".assembly" && ext != ".drawing") return true;
                return ExtFor(d.GetType()).ToLowerInvariant() == ext;
            }
            catch { return true; }
        }

        private static bool DocMatchesOwner(ModelDoc2 d, string owner)
        {
            try
            {
                // Tries the saved path's file name first, then the window title with trailing *
                // and spaces removed, e.g. Bracket.SLDPRT * becomes Bracket.SLDPRT and matches
                // owner Bracket. The whole trimmed title is also compared, so owner Bracket.v2
                // matches title Bracket.v2. All comparisons ignore case, and an exception gives
                // false unless a match was already returned.
                string path = d.GetPathName();
                if (!string.IsNullOrEmpty(path) &&
                    string.Equals(Path.GetFileNameWithoutExtension(path), owner, StringComparison.OrdinalIgnoreCase))
                    return true;

                string title = d.GetTitle();
                if (!string.IsNullOrEmpty(title))
                {
                    title = title.TrimEnd('*', ' ');
                    if (string.Equals(Path.GetFileNameWithoutExtension(title), owner, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(title, owner, StringComparison.OrdinalIgnoreCase))
                        return true;
                }
            }
            catch { /* match what we can */ }
            return false;
        }

        private static string OwnerOf(ModelDoc2 doc)
        {
            // Uses the saved file name without extension, else the title with trailing * and
            // spaces trimmed, else the literal model. This must agree with OwnerModelName and
            // DocMatchesOwner, or refresh requests cannot find the document again.
            string path = SafeGetPathName(doc);
            if (!string.IsNullOrEmpty(path)) return Path.GetFileNameWithoutExtension(path);
            string title = SafeGetTitle(doc);
            if (!string.IsNullOrEmpty(title)) return Path.GetFileNameWithoutExtension(title.TrimEnd('*', ' '));
            return "model";
        }

        private static string ExtFor(int docType)
        {
            // Anything other than assembly or drawing, including an unknown type, gets .Part.
            // OwnerModelName strips this suffix again; DocMatchesType checks it against the type.
            switch (docType)
            {
                case (int)swDocumentTypes_e.swDocASSEMBLY: return ".Assembly";
                case (int)swDocumentTypes_e.swDocDRAWING:  return ".Drawing";
                default:                                   return ".Part";
            }
        }

        private static string KeyToSwName(ModelDoc2 doc, string key)
        {
            // A null doc yields the fixed owner model and the .Part suffix.
            string owner = doc != null ? OwnerOf(doc) : "model";
            string ext = doc != null ? ExtFor(doc.GetType()) : ".Part";
            return key + "@" + owner + ext;
        }

        private static string SafeGetPathName(ModelDoc2 doc)
        {
            // A failure becomes an empty string, so OwnerOf falls through to the title.
            try { return doc.GetPathName(); } catch { return ""; }
        }

        private static string SafeGetTitle(ModelDoc2 doc)
        {
            // A failure becomes an empty string, so OwnerOf falls through to the literal model.
            try { return doc.GetTitle(); } catch { return ""; }
        }

        private static string SanitizeAlias(string s)
        {
            // Lowercases, turns every character that is not a letter or digit into _, trims outer
            // underscores and prefixes p_ when the result starts with a non-letter. Part No. gives
            // part_no, 2nd Op gives p_2nd_op, and !! trims to nothing and gives val.
            // char.IsLetterOrDigit also accepts non-ASCII letters, so those are kept.
            if (string.IsNullOrEmpty(s)) return "val";
            var sb = new StringBuilder(s.Length);
            string lower = s.ToLowerInvariant();
            for (int i = 0; i < lower.Length; i++)
            {
                char c = lower[i];
                sb.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            string cleaned = sb.ToString().Trim('_');
            if (cleaned.Length == 0) return "val";
            if (!char.IsLetter(cleaned[0])) cleaned = "p_" + cleaned;
            return cleaned;
        }

        private static bool LooksNumeric(string s)
        {
            // Parses with NumberStyles.Any in the invariant culture, so 1,234.5, (3) and 1e-3
            // count as numeric, while blank or whitespace-only text never does.
            if (string.IsNullOrWhiteSpace(s)) return false;
            return double.TryParse(s.Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out _);
        }

        private void ExecuteAndLog(string script)
        {
            // Returns at once when disabled or without a WebView. CoreWebView2 must be called on
            // its UI thread, so the run is posted with BeginInvoke when the caller is on another
            // thread. BeginInvoke does not wait, so the script may run after this method has
            // returned.
            if (_disabled || _webView == null) return;
            Action run = () =>
            {
                try
                {
                    // The continuation only logs. task.Result is the script's return value in JSON
                    // form, so a reached handler logs "ok" with its quotes and a missing one logs
                    // "no-handler".
                    _webView.ExecuteScriptAsync(script).ContinueWith(task =>
                    {
                        if (task.IsFaulted)
                            Logger.LogDebugSource("SOLVEpad prop bridge: ExecuteScriptAsync faulted - " + task.Exception);
                        else
                            Logger.LogDebugSource("SOLVEpad prop bridge: JS ack = " + task.Result);
                    });
                }
                catch (Exception ex)
                {
                    Logger.LogDebugSource("SOLVEpad prop bridge: ExecuteScriptAsync threw - " + ex);
                }
            };
            try
            {
                if (_owner != null && _owner.InvokeRequired) _owner.BeginInvoke(run);
                else run();
            }
            catch (Exception ex)
            {
                Logger.LogDebugSource("SOLVEpad prop bridge: dispatch failed - " + ex);
            }
        }

        // ---------- JSON string escape ----------
        private static string JsonString(string s)
        {
            if (s == null) return "null";
            var sb = new StringBuilder(s.Length + 2);
            sb.Append('"');
            foreach (var c in s)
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

        /// <summary>
        /// Name is the property name as GetNames returned it; Resolved is the ResolveProp text,
        /// which is never null.
        /// </summary>
        private struct PropEntry { public string Name; public string Resolved; }
        /// <summary>
        /// Resolved is set only when Found is true; every not-found path leaves it null.
        /// </summary>
        private struct PropRead { public bool Found; public string Resolved; }
    }
}
