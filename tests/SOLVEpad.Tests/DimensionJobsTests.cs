/*
 * Jobs 20 to 28 (SwDimensionBridge): the dimension card, linked values going stale, refresh, open,
 * locate and select of a card's dimension, the two screenshots and the model opened/closed pushes,
 * each through the start program on model files the test writes; then the rules they rest on:
 * owner and type matching, the relink suggestion's scoring and tie, and the precision clamps.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace SOLVEpad.Tests
{
    /// <summary>
    /// Each test writes small model files with Session.Model, runs the start program on a command
    /// script and a set of opened models with Run, and then checks the page calls and messages that
    /// were recorded. The private helpers build the exact JSON text the page must receive, so their
    /// field order, quoting and escaping must match the pushes character for character.
    /// </summary>
    public class DimensionJobsTests
    {
        /// <summary>A path as it appears inside the page's JSON.</summary>
        private static string J(string path) { return path.Replace("\\", "\\\\"); }

        /// <summary>A "links:" report typed as a page script: records of name, kind, value, decimals.</summary>
        private static string Links(params string[] records)
        {
            // Spaces inside a record become the text \x1f, and records are joined by \x1e. Both
            // stay as backslash escapes, which the page's JavaScript string literal turns into
            // separator characters. For example, Links("A dim 1 2", "B dim 3 0") gives
            // postMessage('links:A\x1fdim\x1f1\x1f2\x1eB\x1fdim\x1f3\x1f0').
            return "script chrome.webview.postMessage('links:" + string.Join("\\x1e", records.Select(r => r.Replace(" ", "\\x1f"))) + "')";
        }

        /// <summary>
        /// This is the card pushed when a dimension is selected. The path goes through J twice
        /// over, once as sourcePath and once reduced to its file name.
        /// </summary>
        private static string Card(string swName, string value, int decimals, string units, string path, string component = "")
        {
            return "{\"swName\":\"" + swName + "\",\"suggestedAlias\":\"" + swName.Split('@')[0] + "\",\"value\":" + value +
                ",\"decimals\":" + decimals + ",\"units\":\"" + units + "\",\"sourcePath\":\"" + J(path) +
                "\",\"sourceName\":\"" + Path.GetFileName(path) + "\",\"componentName\":\"" + component + "\"}";
        }

        /// <summary>
        /// This is the reply to a successful refresh, so ok is fixed at true; the failure replies
        /// are written out literally in the refresh test.
        /// </summary>
        private static string Value(string swName, bool visible, string value, int decimals, string units)
        {
            return "{\"swName\":\"" + swName + "\",\"ok\":true,\"homeVisible\":" + (visible ? "true" : "false") +
                ",\"value\":" + value + ",\"decimals\":" + decimals + ",\"units\":\"" + units + "\"}";
        }

        /// <summary>
        /// The suggestion is appended raw after the reason, so it must be either empty or start
        /// with a comma, as Suggestion's output does.
        /// </summary>
        private static string Missing(string swName, string path, string reason, string suggestion = "")
        {
            return "{\"swName\":\"" + swName + "\",\"path\":\"" + J(path) + "\",\"ok\":false,\"reason\":\"" + reason + "\"" + suggestion + "}";
        }

        /// <summary>
        /// matched is how many sought dimension names the suggested open model resolves, out of
        /// total sought.
        /// </summary>
        private static string Suggestion(string path, int matched, int total)
        {
            return ",\"suggestion\":{\"path\":\"" + J(path) + "\",\"file\":\"" + Path.GetFileName(path) + "\",\"matched\":" + matched + ",\"total\":" + total + "}";
        }

        // ---------------- one test per job ----------------

        [Fact]
        public void Job20_SelectingADimensionShowsItsCardAndOtherSelectionOrClearDismissesIt()
        {
            // With logging on, each card shown is also appended as one line to captures.jsonl in
            // DataDir.
            var s = new Session(logging: true);
            // Plate's linear unit preference 3 makes its cards read in inches, while its angle
            // stays in degrees.
            string plate = s.Model("Plate.sldprt", "pref swUnitsLinear 3\ndim D1@Sketch1 1.5\ndim Angle1@Sketch2 30 angular\nentity Face1 swSelFACES Area=0.001\n");
            string pin = s.Model("Pin.sldprt", "dim Dq@Sketch1 6\n");
            string frame = s.Model("Frame.sldasm", "pref swUnitsAngular 3\ncomponent Pin-1 Pin.sldprt\ndim Dq@Sketch1 6 component Pin-1\ndim Tilt@Sketch9 0.5 angular\n");
            // There are eight selections. Face1 is not a dimension and clear empties the
            // selection, and each of these dismisses the current card. Frame, opened partway
            // through, is the active document for the last two selections.
            s.Run("select D1@Sketch1\nselect Angle1@Sketch2\nselect Face1\nselect D1@Sketch1\nclear\nopen " + frame + "\nselect Dq@Sketch1\nselect Tilt@Sketch9", plate);

            // D1 is selected twice, so its card is expected at the first and third positions.
            string inch = Card("D1@Sketch1@Plate.Part", "1.5", 2, "in", plate);
            Assert.Equal(new[]
            {
                inch,
                Card("Angle1@Sketch2@Plate.Part", "30", 2, "deg", plate),
                inch,
                Card("Dq@Sketch1@Pin.Part", "6", 2, "mm", pin, "Pin-1"),
                Card("Tilt@Sketch9@Frame.Assembly", "0.5", 2, "rad", frame),
            }, s.Calls("onDimensionSelected"));
            // After(command)[0] is the first line recorded after that command, so the dismissal
            // must come straight away.
            Assert.Equal("onDismissCard undefined", s.After("select Face1")[0]);
            Assert.Equal("onDismissCard undefined", s.After("clear")[0]);
            Assert.Equal(2, s.Calls("onDismissCard").Count);

            // The five lines are the five cards: the two dismissals write nothing.
            string[] captures = File.ReadAllLines(Path.Combine(s.DataDir, "captures.jsonl"));
            Assert.Equal(5, captures.Length);
            // 1.5 in is stored with a system value of 1.5 × 0.0254 = 0.0381.
            Assert.Contains("\"swName\":\"D1@Sketch1@Plate.Part\",\"alias\":\"D1\",\"systemValue\":0.0381,\"displayValue\":1.5,\"units\":\"in\"", captures[0]);
            // The fourth card is the Pin-1 component's dimension. Its source is the component's
            // part file, not the assembly.
            Assert.Contains("\"sourceName\":\"Pin.sldprt\",\"componentName\":\"Pin-1\"", captures[3]);

            // Logging off: the card still shows, nothing goes to disk. On a drawing the drawing is the source.
            var off = new Session();
            string drawing = off.Model("Plate.slddrw", "dim D5@Sketch1 7\n");
            off.Run("select D5@Sketch1", drawing);
            // A drawing's dimension name ends in .Drawing, and the card's source path is the
            // drawing file itself.
            Assert.Equal(Card("D5@Sketch1@Plate.Drawing", "7", 2, "mm", drawing), off.Single("onDimensionSelected"));
            Assert.False(File.Exists(Path.Combine(off.DataDir, "captures.jsonl")));
        }

        [Fact]
        public void Job21_RebuildFlagsOnlyLinkedValuesThatMovedAtTheirDecimals()
        {
            var s = new Session();
            // The six dimensions are the live values that the links report below compares against.
            string part = s.Model("R.sldprt", "dim D1@Sketch1 40\ndim D2@Sketch1 25.5\ndim D3@Sketch1 10\ndim C@Sketch1 7\ndim M@Sketch1 5\ndim U@Sketch1 1\n");
            string drawing = s.Model("R.slddrw", "dim D5@Sketch1 7\n");
            // Each record is name, kind, value, decimals. D1 goes from 40 to 40.004, which is
            // still 40.00 at 2 decimals, so it is unmoved. D2 goes from 25.5 to 25.56, which
            // rounds to 25.6 at 1 decimal, so it is moved. D3 goes from 10 to 10.4, which is 10 at
            // 0 decimals, so it is unmoved.
            string report = Links("D1@Sketch1@R.Part dim 40 2", "D2@Sketch1@R.Part dim 25.5 1", "D3@Sketch1@R.Part dim 10 0",
                "C@Sketch1@R.Part customprop 7 2", "M@Sketch1@R.Part massprop 5 2", "U@Sketch1@R.Part dim n/a 2",
                "Gone@Sketch1@R.Part dim 1 2", "X@Sketch1@Closed.Part dim 1 2");
            string drawingReport = Links("D5@Sketch1@R.Drawing dim 7 0");
            // The first rebuild runs before any report exists. The two rebuilds in a row after the
            // sets form one burst, so a stale name must still be pushed only once.
            s.Run("rebuild\nwait 600\n" + report +
                  "\nset D1@Sketch1 40.004\nset D2@Sketch1 25.56\nset D3@Sketch1 10.4\nset C@Sketch1 8\nrebuild\nrebuild\nwait 600\n" +
                  drawingReport + "\nopen " + drawing + "\nset D5@Sketch1 8\nrebuild\nwait 600", part);

            // No registry yet: the blanket re-check.
            Assert.Equal("undefined", s.Single("onModelChanged"));
            // TakeWhile stops at the next echoed script command, so only the pushes that follow
            // the first rebuild are checked.
            Assert.Contains("onModelChanged undefined", s.After("rebuild").TakeWhile(l => !l.StartsWith("> script")));
            // Moved at its decimals (D2), mass link, unreadable value, vanished dimension: flagged once per burst;
            // unmoved at their decimals (D1, D3), parked custom property, closed home: left alone.
            var firstBurst = s.After(report).TakeWhile(l => !l.StartsWith("> script")).Where(l => l.StartsWith("onDimensionStale ")).OrderBy(l => l);
            // Both sides are sorted, so the order in which the stale pushes arrive is not tested.
            Assert.Equal(new[] { "Gone", "M", "U", "D2" }.Select(n => "onDimensionStale {\"swName\":\"" + n + "@Sketch1@R.Part\"}").OrderBy(l => l), firstBurst);
            // A new report replaces the registry; a drawing's rebuild feeds the same diff.
            Assert.Equal(new[] { "onDimensionStale {\"swName\":\"D5@Sketch1@R.Drawing\"}" }, s.After(drawingReport).Where(l => l.StartsWith("onDimensionStale ")));
        }

        [Fact]
        public void Job22_RefreshRepliesWithTheLiveValueOrWhyNot()
        {
            var s = new Session();
            // D1's own precision 1 is not what the refresh reports: the expected reply below
            // carries 2 decimals.
            string part = s.Model("P.sldprt", "dim D1@Sketch1 40 precision 1\ndim Angle1@Sketch2 30 angular\n");
            // Q is not passed to Run; it is loaded only as A's component, so its document is not
            // visible. Its inch preference still sets its units.
            s.Model("Q.sldprt", "pref swUnitsLinear 3\ndim Dq@Sketch1 0.25\n");
            string asm = s.Model("A.sldasm", "pref swUnitsAngular 3\ncomponent Q-1 Q.sldprt\ndim Tilt@Sketch9 0.5 angular\n");
            s.Run("post refresh:D1@Sketch1@P.Part\npost refresh:Angle1@Sketch2@P.Part\npost refresh:Tilt@Sketch9@A.Assembly\n" +
                  "post refresh:Dq@Sketch1@Q.Part\npost refresh:Nope@Sketch1@P.Part\npost refresh:D1@Sketch1@Gone.Part", part, asm);
            // The replies come back in the order of the six refresh posts. The two failures carry
            // a reason, zeroed value and decimals, and empty units.
            Assert.Equal(new[]
            {
                Value("D1@Sketch1@P.Part", true, "40", 2, "mm"),
                Value("Angle1@Sketch2@P.Part", true, "30", 2, "deg"),
                Value("Tilt@Sketch9@A.Assembly", true, "0.5", 2, "rad"),
                Value("Dq@Sketch1@Q.Part", false, "0.25", 2, "in"),   // the hidden component model
                "{\"swName\":\"Nope@Sketch1@P.Part\",\"ok\":false,\"reason\":\"not_found\",\"homeVisible\":true,\"value\":0,\"decimals\":0,\"units\":\"\"}",
                "{\"swName\":\"D1@Sketch1@Gone.Part\",\"ok\":false,\"reason\":\"part_closed\",\"homeVisible\":true,\"value\":0,\"decimals\":0,\"units\":\"\"}",
            }, s.Calls("onDimensionValue"));
        }

        [Fact]
        public void Job23_OpenActivatesShowsOrLoadsTheModelAndReportsAMissingOne()
        {
            var s = new Session();
            string p = s.Model("P.sldprt", "dim D1@Sketch1 40\n");
            string q = s.Model("Q.sldprt", "dim Dq@Sketch1 6\n");
            string a = s.Model("A.sldasm", "component Q-1 Q.sldprt\n");
            string r = s.Model("R.sldprt", "dim D1@Sketch1 40\ndim Hole@Sketch3 5\n");
            string bad = s.Model("Bad.sldprt", "bogus\n");
            string moved = Path.Combine(s.Dir, "moved", "S.sldprt");
            s.Run("post open:" + p + "\\x1fD1@Sketch1@P.Part\nselect D1@Sketch1\n" +
                  "post open:" + q + "\\x1fDq@Sketch1@Q.Part\npost refresh:Dq@Sketch1@Q.Part\n" +
                  "post open:" + r + "\\x1fD1@Sketch1@R.Part\nselect Hole@Sketch3\n" +
                  "post open:" + moved + "\\x1fHole@Sketch3@S.Part\n" +
                  "post open:" + Path.Combine(s.Dir, "old", "P.sldprt") + "\\x1fD1@Sketch1@P.Part\n" +
                  "post open:" + bad + "\\x1fD1@Sketch1@Bad.Part", p, a);

            // Already open (P), hidden made visible (Q), loaded from disk (R, pushed once by the load), open under an old path (P).
            Assert.Equal(new[] { "P", "Q", "R", "P" }.Select(n => "{\"name\":\"" + n + "\",\"type\":\"part\"}"), s.Calls("onModelOpened"));
            // Only the two select commands produce cards: P's selection after its open, and Hole's
            // selection after R was loaded and became active.
            Assert.Equal(2, s.Calls("onDimensionSelected").Count);   // P, then R, became the active document
            // Only Q's refresh is posted, and the reply shows Q now visible after the open.
            Assert.Equal(Value("Dq@Sketch1@Q.Part", true, "6", 2, "mm"), s.Single("onDimensionValue"));
            // Each failed open also pushes a disconnected link state, in the same order as the
            // open results.
            Assert.Equal(new[] { "{\"swName\":\"Hole@Sketch3@S.Part\",\"state\":\"disconnected\"}", "{\"swName\":\"D1@Sketch1@Bad.Part\",\"state\":\"disconnected\"}" }, s.Calls("onLinkState"));
            Assert.Equal(new[]
            {
                Missing("Hole@Sketch3@S.Part", moved, "not_found", Suggestion(r, 1, 1)),
                Missing("D1@Sketch1@Bad.Part", bad, "open_failed"),
            }, s.Calls("onOpenResult"));
        }

        [Fact]
        public void Job24_LocateShowsAnOpenFileDialogAndReportsThePickOrTheCancel()
        {
            var s = new Session();
            string r = s.Model("R.sldprt", "dim D1@Sketch1 40\n");
            string gone = Path.Combine(s.Dir, "moved", "Gone.sldprt");
            s.Run("post locate:" + gone + "\\x1fD1@Sketch1@Gone.Part\ndialog " + r + "\npost locate:" + gone + "\\x1fD1@Sketch1@Gone.Part\ndialog cancel");
            // The dialog is titled with the missing file's name and starts with an empty file
            // name, once for each locate post.
            Assert.Equal(2, s.Lines.Count(l => l == "dialog \"Locate Gone.sldprt\" file name \"\""));
            string head = "{\"swName\":\"D1@Sketch1@Gone.Part\",\"oldPath\":\"" + J(gone) + "\"";
            // A pick replies with the chosen path and ok true; a cancel replies with an empty path
            // and ok false. Both keep the old path.
            Assert.Equal(new[] { head + ",\"path\":\"" + J(r) + "\",\"ok\":true}", head + ",\"path\":\"\",\"ok\":false}" }, s.Calls("onLocateResult"));
        }

        [Fact]
        public void Job25_SelectSelectsTheDimensionInItsActiveModelOrAsksForABackgroundOne()
        {
            var s = new Session(logging: true);
            string a = s.Model("A.sldasm", "dim D9@Sketch9 12\n");
            string p = s.Model("P.sldprt", "dim D2@Sketch1 25.5\nentity Face1 swSelFACES Area=0.001\n");
            // Face1 is selected first, so the single dimension entity in the measure values shows
            // that selecting D2 replaced the previous selection.
            s.Run("select Face1\npost select:D2@Sketch1@P.Part\npost measure:now\npost select:D9@Sketch9@A.Assembly\npost select:D1@Sketch1@Gone.Part", a, p);
            Assert.Contains("\"selectionCount\":1,\"entities\":[\"swSelDIMENSIONS\"]", s.Single("onMeasureValues"));
            Assert.Contains("SOLVEpad bridge: select dimension D2@Sketch1@P.Part -> True", s.Log);
            // A dimension whose model is open but not active is not selected. Instead, the page is
            // asked about it, with the model's name without extension.
            Assert.Equal("{\"swName\":\"D9@Sketch9@A.Assembly\",\"file\":\"A\"}", s.Single("onSelectInactive"));
            // A dimension in a model that is not open gets no page call at all.
            Assert.DoesNotContain(s.After("post select:D1@Sketch1@Gone.Part"), l => l.StartsWith("on"));
        }

        [Fact]
        public void Job26_FeedbackShotPostsThePageAsPng()
        {
            // iVBORw0KGgo is the Base64 form of the PNG file signature.
            var s = new Session().Run("post feedbackshot:\nwait 500");
            Assert.Contains(s.Lines, l => l.StartsWith("message feedbackshot:iVBORw0KGgo"));
        }

        [Fact]
        public void Job27_ModelShotPostsTheActiveModelAsPngOrNodoc()
        {
            var s = new Session();
            string p = s.Model("P.sldprt", "dim D1@Sketch1 40\n");
            s.Run("post modelshot:\nopen " + p + "\npost modelshot:");
            // With no model open, the message is the 21-character text modelshot:error:nodoc.
            Assert.Equal("message modelshot:error:nodoc (21 chars)", s.After("post modelshot:")[0]);
            string shot = s.Lines.Single(l => l.StartsWith("message modelshot:iVBOR"));
            // The first 32 Base64 characters decode to 24 bytes: the 8-byte signature, the IHDR
            // length and type, then width and height.
            byte[] head = Convert.FromBase64String(shot.Substring("message modelshot:".Length, 32));
            // IHDR: 1600 wide, height from the view frame's shape (1280x800).
            Assert.Equal(new byte[] { 0, 0, 6, 0x40, 0, 0, 3, 0xE8 }, head.Skip(16).Take(8).ToArray());
        }

        [Fact]
        public void Job28_OpeningAndClosingModelsArePushedOncePerModel()
        {
            var s = new Session();
            string p = s.Model("P.sldprt", "dim D1@Sketch1 40\n");
            s.Model("Q.sldprt", "dim Dq@Sketch1 6\n");
            string a = s.Model("A.sldasm", "component Q-1 Q.sldprt\ncomponent P-1 P.sldprt\n");
            // P (open before the add-in) is closed while A uses it: hidden, not closed; closing A closes all three.
            s.Run("open " + a + "\nactivate P.sldprt\nclose\nclose", p);
            // P was already open when the run started, so it is not pushed. Q comes from A's load.
            Assert.Equal(new[] { "{\"name\":\"Q\",\"type\":\"part\"}", "{\"name\":\"A\",\"type\":\"assembly\"}" }, s.Calls("onModelOpened"));
            // The first close only hides P, so nothing is closed before the second close command.
            Assert.DoesNotContain(s.After("close").TakeWhile(l => l != "> close"), l => l.StartsWith("onModelClosed"));
            // Closing A pushes A first, then its components Q and P.
            Assert.Equal(new[] { "{\"name\":\"A\",\"type\":\"assembly\"}", "{\"name\":\"Q\",\"type\":\"part\"}", "{\"name\":\"P\",\"type\":\"part\"}" }, s.Calls("onModelClosed"));
        }

        // ---------------- rules the jobs rest on ----------------

        [Fact]
        public void APartAndAnAssemblyOfTheSameNameAreKeptApart()
        {
            var s = new Session();
            string part = s.Model("P.sldprt", "dim D1@Sketch1 40\n");
            string asm = s.Model("P.sldasm", "component P-1 P.sldprt\ndim D1@Sketch1 99\n");
            string report = Links("D1@Sketch1@P.Part dim 40 0", "D1@Sketch1@P.Assembly dim 99 0");
            // The assembly is active, so selecting the part's D1 is an inactive select. The sets
            // and rebuild act on the assembly's D1.
            s.Run("open " + asm + "\npost refresh:D1@Sketch1@P.Part\npost refresh:D1@Sketch1@P.Assembly\npost select:D1@Sketch1@P.Part\n" +
                  report + "\nset D1@Sketch1 100\nrebuild\nwait 600\nclose", part);
            Assert.Equal("{\"name\":\"P\",\"type\":\"assembly\"}", s.Single("onModelOpened"));
            Assert.Equal(new[] { Value("D1@Sketch1@P.Part", true, "40", 2, "mm"), Value("D1@Sketch1@P.Assembly", true, "99", 2, "mm") }, s.Calls("onDimensionValue"));
            Assert.Equal("{\"swName\":\"D1@Sketch1@P.Part\",\"file\":\"P\"}", s.Single("onSelectInactive"));
            // The assembly, opened after start, is rebuild-watched as itself, and only its value moved.
            Assert.Equal("{\"swName\":\"D1@Sketch1@P.Assembly\"}", s.Single("onDimensionStale"));
            Assert.Equal("{\"name\":\"P\",\"type\":\"assembly\"}", s.Single("onModelClosed"));
        }

        [Fact]
        public void RelinkSuggestsTheOpenModelResolvingMostLinkedNamesOfTheSameTypeAndNothingOnATie()
        {
            var s = new Session();
            string c1 = s.Model("C1.sldprt", "dim D1@Sketch1 1\ndim D2@Sketch1 2\n");
            string c2 = s.Model("C2.sldprt", "dim D1@Sketch1 1\ndim D7@Sketch1 7\n");
            string ga = s.Model("GA.sldasm", "dim D1@Sketch1 1\ndim D2@Sketch1 2\ndim D3@Sketch1 3\ndim D4@Sketch1 4\ndim D7@Sketch1 7\n");
            string c3 = s.Model("C3.sldprt", "dim D1@Sketch1 1\ndim D2@Sketch1 2\ndim D3@Sketch1 3\n");
            string gone = Path.Combine(s.Dir, "moved", "Gone.sldprt");
            string d1 = "post open:" + gone + "\\x1fD1@Sketch1@Gone.Part", d7 = "post open:" + gone + "\\x1fD7@Sketch1@Gone.Part";
            // For D1, the sought names are D1, D2 and D3 of Gone.Part. C1 resolves two of them and
            // C2 one, so C1 scores 2 of 3. GA is an assembly and can't be suggested for a part.
            s.Run(Links("D1@Sketch1@Gone.Part dim 1 2", "D2@Sketch1@Gone.Part dim 2 2", "D3@Sketch1@Gone.Part dim 3 2", "D4@Sketch1@Gone.Assembly dim 4 2") +
                  "\n" + d1 + "\n" + d7 + "\nopen " + c3 + "\n" + d7, c1, c2, ga);
            Assert.Equal(new[]
            {
                // Sought: the part's three linked names (not the assembly's D4); the assembly GA is no candidate.
                Missing("D1@Sketch1@Gone.Part", gone, "not_found", Suggestion(c1, 2, 3)),
                // The asking card's own name counts too: C1 and C2 both score 2 of 4, a tie, so no suggestion.
                Missing("D7@Sketch1@Gone.Part", gone, "not_found"),
                // A later higher score clears the tie.
                Missing("D7@Sketch1@Gone.Part", gone, "not_found", Suggestion(c3, 3, 4)),
            }, s.Calls("onOpenResult"));
        }

        [Fact]
        public void DecimalsAreClampedToZeroToEightWithThreeAsDefault()
        {
            var s = new Session();
            // The document precision is 9. A0 and A8 have their own precision inside the 0 to 8
            // range, while A9 and Am fall outside it, and Ad has none.
            string k = s.Model("K.sldprt", "pref swDetailingLinearDimPrecision 9\ndim A0@S 1 precision 0\ndim A8@S 1 precision 8\n" +
                "dim A9@S 1 precision 9\ndim Am@S 1 precision -1\ndim Ad@S 1\n");
            // In the links report, A8 is compared at 8 decimals, where 1.00000002 differs from 1.
            // The others are compared at 3 decimals, where 1.0004 is 1.000.
            s.Run("select A0@S\nselect A8@S\nselect A9@S\nselect Am@S\nselect Ad@S\npost refresh:A0@S@K.Part\n" +
                  Links("A8@S@K.Part dim 1 8", "A9@S@K.Part dim 1 9", "Am@S@K.Part dim 1 -1", "Ad@S@K.Part dim 1 x") +
                  "\nset A8@S 1.00000002\nset A9@S 1.0004\nset Am@S 1.0004\nset Ad@S 1.0004\nrebuild\nwait 600", k);
            // Card: per-dimension 0 and 8 kept; 9, -1 and the document default of 9 become 3.
            Assert.Equal(new[] { 0, 8, 3, 3, 3 }, s.Calls("onDimensionSelected").Select(c => int.Parse(c.Split(new[] { "\"decimals\":" }, StringSplitOptions.None)[1].Split(',')[0])));
            // Refresh: the document's 9 becomes 3.
            Assert.Contains("\"decimals\":3,", s.Single("onDimensionValue"));
            // Regen diff: 9, -1 and unreadable compare at 3 decimals (unmoved); 8 is kept (moved).
            Assert.Equal("{\"swName\":\"A8@S@K.Part\"}", s.Single("onDimensionStale"));
        }
    }
}
