/*
 * Jobs 13 to 19: measuring now, live measuring, minting references, reselecting and verifying
 * measured items, deselecting one, and rebuilds marking a measured model dirty, each through the
 * start program; then the rules they rest on: the dead-man watchdog, navigation disarming, the
 * deselect index rules, and verify's all-or-nothing resolution and -1/NaN values. References used
 * by select and verify are the ones the bridge minted in an earlier run on the same model files.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace SOLVEpad.Tests
{
    /// <summary>
    /// Most tests run a model through Session and read the onMeasureValues pushes. Mint runs a
    /// first session on the same Session, so the refs it returns are used by a second Run on model
    /// files still in Dir. Each Run replaces Output and Lines, so only the last run's output is
    /// checked.
    /// </summary>
    public class MeasureJobsTests
    {
        /// <summary>
        /// Handled marks a push the page's handler took. Logged marks one printed through
        /// console.log because no handler was set.
        /// </summary>
        private const string Handled = "onMeasureValues ";
        private const string Logged = "console [SOLVEpad measure spike] ";
        /// <summary>
        /// KeepHandler moves the page's handler aside so the following pushes go to the console,
        /// and RestoreHandler puts it back. Between them they decide whether a push counts as
        /// handled.
        /// </summary>
        private const string KeepHandler = "script window.keep = window.solvepad.onMeasureValues; delete window.solvepad.onMeasureValues";
        private const string RestoreHandler = "script window.solvepad.onMeasureValues = window.keep";

        /// <summary>
        /// Entity values are in metres or square metres. R1 gives a NaN Radius and a negative
        /// DeltaX for the -1/NaN rules.
        /// </summary>
        private const string PartA =
            "pref swUnitsLinearDecimalPlaces 3\n" +
            "dim D1@Sketch1 40\n" +
            "entity F1 swSelFACES Area=0.0012 Perimeter=0.14\n" +
            "entity E1 swSelEDGES Length=0.04\n" +
            "entity E2 swSelEDGES Length=0.0255\n" +
            "entity R1 swSelFACES Radius=NaN DeltaX=-0.5\n";
        private const string PartB = "entity G1 swSelFACES Area=0.5\n";

        /// <summary>
        /// The measure pushes (handled by the page, or left to console.log) printed after the nth
        /// echo of an action, up to the next action.
        /// </summary>
        private static List<string> Pushes(Session s, string action, int nth = 1)
        {
            // at stays -1 when there are fewer than nth echoes, and the assert then fails with the
            // whole output.
            int at = -1;
            // seen counts only the lines that match the echo, so ++seen == nth stops at the nth of
            // them.
            for (int i = 0, seen = 0; i < s.Lines.Length; i++)
                if (s.Lines[i] == "> " + action && ++seen == nth) { at = i; break; }
            Assert.True(at >= 0, "action not echoed " + nth + " times: " + action + "\n" + s.Output);
            // Every echo starts with "> ", so TakeWhile stops at the next action. The Where drops
            // any other call printed in between.
            return s.Lines.Skip(at + 1).TakeWhile(l => !l.StartsWith("> "))
                .Where(l => l.StartsWith(Handled) || l.StartsWith(Logged)).ToList();
        }

        /// <summary>Runs a first session that selects the items and mints; gives back the refs the page got.</summary>
        private static string[] Mint(Session s, string items, params string[] openAtStart)
        {
            // Selecting and minting in the same run makes the page get refs for exactly these
            // items, in selection order.
            s.Run("select " + items + "\npost measure:mint", openAtStart);
            string minted = s.Calls("onMeasureValues").Single(c => c.StartsWith("{\"event\":\"minted\""));
            // The lazy inner pattern takes the text inside the refs array, and the second pattern
            // pulls out each quoted string. For example, "refs":["a","b"] gives a and b.
            return Regex.Matches(Regex.Match(minted, "\"refs\":\\[(.*?)\\]").Groups[1].Value, "\"([^\"]*)\"")
                .Cast<Match>().Select(m => m.Groups[1].Value).ToArray();
        }

        private static string Verify(string id, string key, string path, params string[] refs)
        {
            // The fields are the id, the key, a third field set to x, the path and the refs joined
            // by "|". The separator is written as the text \x1f inside the single action line.
            return "post measure:verify:" + id + "\\x1f" + key + "\\x1fx\\x1f" + path + "\\x1f" + string.Join("|", refs);
        }

        // ---------------- one test per job ----------------

        [Fact]
        public void MeasureNowGivesErrorWithoutADocumentClearedWithoutASelectionAndValuesOfTheSelection()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            // The first measure:now comes before any document is open, and the second comes after
            // the open but before anything is selected.
            s.Run("post measure:now\nopen " + a + "\npost measure:now\nselect F1 E1\npost measure:now");
            Assert.Equal(new[]
            {
                "{\"event\":\"values\",\"ok\":false,\"error\":\"no-active-doc\"}",
                "{\"event\":\"cleared\",\"ok\":true,\"source\":\"A.sldprt\"}",
            }, s.Calls("onMeasureValues").Take(2));
            // The third echo of the same action is the one after F1 and E1 were selected.
            string values = Pushes(s, "post measure:now", 3).Single();
            // X is -1 here because neither F1 nor E1 defines X in PartA; a measure the selection
            // does not give is sent as -1.
            Assert.StartsWith(Handled + "{\"event\":\"values\",\"ok\":true,\"source\":\"A.sldprt\",\"sourcePath\":\"" + a +
                              "\",\"selectionCount\":2,\"entities\":[\"swSelFACES\",\"swSelEDGES\"],\"X\":-1,", values);
            // Length comes from E1 while Area and Perimeter come from F1, so one push combines the
            // values of all selected items.
            Assert.Contains("\"Length\":0.04,\"Area\":0.0012,\"Perimeter\":0.14,", values);
            // The 3 comes from the model's swUnitsLinearDecimalPlaces. PartA sets no angle places,
            // so the 2 is the program's own value.
            Assert.EndsWith("\"LengthDecimalPlaces\":3,\"AngleDecimalPlaces\":2,\"units\":\"raw system units (m / rad)\"}", values);
        }

        [Fact]
        public void ArmedPagePushesSelectionClearAndActivationUntilItDisarms()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA), b = s.Model("B.sldprt", PartB);
            s.Run("post measure:arm\nselect E1\nclear\nselect E2\nopen " + b + "\nselect G1\nactivate A.sldprt\npost measure:disarm\nselect F1", a);
            // Arming sends the armed reply and then a cleared push at once, because A is active
            // with nothing selected.
            Assert.Equal(new[] { Handled + "{\"event\":\"armed\",\"ok\":true}", Handled + "{\"event\":\"cleared\",\"ok\":true,\"source\":\"A.sldprt\"}" },
                Pushes(s, "post measure:arm"));
            Assert.All(Pushes(s, "select E1"), p => Assert.Contains("\"source\":\"A.sldprt\",\"sourcePath\":\"" + a + "\",\"selectionCount\":1,\"entities\":[\"swSelEDGES\"]", p));
            // Assert.All on the line above passes on an empty list, so this check makes sure at
            // least one push came.
            Assert.NotEmpty(Pushes(s, "select E1"));
            Assert.Equal(new[] { Handled + "{\"event\":\"cleared\",\"ok\":true,\"source\":\"A.sldprt\"}" }, Pushes(s, "clear"));
            // Opening B makes it the active document, and its empty selection is pushed as
            // cleared.
            Assert.Equal(new[] { Handled + "{\"event\":\"cleared\",\"ok\":true,\"source\":\"B.sldprt\"}" }, Pushes(s, "open " + b));
            Assert.Contains(Pushes(s, "select G1"), p => p.Contains("\"source\":\"B.sldprt\"") && p.Contains("\"Area\":0.5,"));
            string back = Pushes(s, "activate A.sldprt").Single();
            Assert.Contains("\"source\":\"A.sldprt\"", back);
            // Going back to A pushes A's selection, which still holds E2 from before B was opened.
            Assert.Contains("\"Length\":0.0255,", back);
            Assert.Equal(new[] { Handled + "{\"event\":\"disarmed\",\"ok\":true}" }, Pushes(s, "post measure:disarm"));
            // Once disarmed, a selection change sends nothing.
            Assert.Empty(Pushes(s, "select F1"));
        }

        [Fact]
        public void MintGivesARefForEachSelectedItemAndLinkable()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            string[] refs = Mint(s, "D1@Sketch1 E1", a);
            // Single also shows that minting while unarmed sends only the minted event.
            string minted = s.Single("onMeasureValues");
            Assert.StartsWith("{\"event\":\"minted\",\"linkable\":true,\"refs\":[", minted);
            Assert.Contains("],\"ok\":true,\"source\":\"A.sldprt\",\"sourcePath\":\"" + a + "\",\"selectionCount\":2,\"entities\":[\"swSelDIMENSIONS\",\"swSelEDGES\"]", minted);
            Assert.Equal(2, refs.Length);
            Assert.All(refs, r => Assert.NotEmpty(r));
            Assert.NotEqual(refs[0], refs[1]);
        }

        [Fact]
        public void SelectWithMintedRefsReselectsThemOrTellsThePageTheModelIsInactive()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA), b = s.Model("B.sldprt", PartB);
            // refs[0] belongs to F1 and refs[1] to E1.
            string[] refs = Mint(s, "F1 E1", a);
            string select = "post measure:select:" + a + "\\x1f" + string.Join("|", refs);
            // B and A are open at the start. After E2 is selected, the select by refs replaces the
            // selection, so the next measure shows F1 and E1 only.
            s.Run("activate A.sldprt\nselect E2\n" + select + "\npost measure:now\nactivate B.sldprt\n" + select, b, a);
            string now = Pushes(s, "post measure:now").Single();
            Assert.Contains("\"selectionCount\":2,\"entities\":[\"swSelFACES\",\"swSelEDGES\"]", now);
            Assert.Contains("\"Length\":0.04,\"Area\":0.0012,", now);
            // The second echo of the select comes while B is active. The page only learns which
            // file to activate, and nothing is selected.
            Assert.Equal(new[] { Handled + "{\"event\":\"selectInactive\",\"file\":\"A.sldprt\"}" }, Pushes(s, select, 2));
        }

        [Fact]
        public void VerifyGivesOkWithTheValueDanglingNoDocOrCalcFailAndRestoresTheUsersSelection()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA + "entity E3 swSelEDGES Length=0.01\n");
            string[] r = Mint(s, "F1 E1 E2 E3 D1@Sketch1", a);
            // The model is rewritten without E3 after minting, so E3's ref no longer resolves.
            s.Model("A.sldprt", PartA); // E3 is gone from the model since it was measured
            string elsewhere = s.Model("C.sldprt", PartB);
            // The refs are r[0] = F1, r[1] = E1, r[2] = E2, r[3] = E3 and r[4] = D1@Sketch1.
            s.Run(string.Join("\n",
                "select E2",
                Verify("m1", "Area", a, r[0]),
                Verify("m2", "TotalLength", a, r[1], r[2]),
                Verify("m3", "Length", a, r[3]),
                Verify("m4", "Length", elsewhere, r[1]),
                Verify("m5", "Length", a, r[4]),
                "post measure:now"), a);
            // For m2, TotalLength adds the lengths of E1 and E2: 0.04 + 0.0255 = 0.0655. m4 names
            // C.sldprt, which is not open, so it gives noDoc. m5 asks a dimension for Length and
            // gets calcFail.
            Assert.Equal(new[]
            {
                "{\"event\":\"mverify\",\"id\":\"m1\",\"status\":\"ok\",\"value\":0.0012}",
                "{\"event\":\"mverify\",\"id\":\"m2\",\"status\":\"ok\",\"value\":0.0655}",
                "{\"event\":\"mverify\",\"id\":\"m3\",\"status\":\"dangling\"}",
                "{\"event\":\"mverify\",\"id\":\"m4\",\"status\":\"noDoc\"}",
                "{\"event\":\"mverify\",\"id\":\"m5\",\"status\":\"calcFail\"}",
            }, s.Calls("onMeasureValues").Where(c => c.Contains("mverify")));
            string now = Pushes(s, "post measure:now").Single();
            // After all the verifies, the user's E2 is selected again.
            Assert.Contains("\"selectionCount\":1,\"entities\":[\"swSelEDGES\"]", now);
            Assert.Contains("\"Length\":0.0255,", now);
        }

        [Fact]
        public void DeselectRemovesTheNthItemAndAStaleIndexResyncs()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            // Indexes are 1-based. The first deselect:3 removes E2 from F1, E1 and E2, leaving two
            // items.
            s.Run("post measure:arm\nselect F1 E1 E2\npost measure:deselect:3\npost measure:deselect:3", a);
            string after = Pushes(s, "post measure:deselect:3").Single();
            Assert.Contains("\"selectionCount\":2,\"entities\":[\"swSelFACES\",\"swSelEDGES\"]", after);
            Assert.Contains("\"Length\":0.04,", after);
            // Index 3 again (a page list not yet refreshed) is stale: nothing goes and the two left are pushed.
            Assert.Equal(new[] { after }, Pushes(s, "post measure:deselect:3", 2));
        }

        [Fact]
        public void ABurstOfRebuildsGivesOneMdirtyWithThePath()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA), b = s.Model("B.sldprt", PartB);
            // Each burst of rebuilds gives one push for the model active at the time: three for A,
            // then two after B is opened. The waits let each burst settle first.
            s.Run("rebuild\nrebuild\nrebuild\nwait 700\nopen " + b + "\nrebuild\nrebuild\nwait 700", a);
            Assert.Equal(new[]
            {
                "{\"event\":\"mdirty\",\"path\":\"" + a + "\"}",
                "{\"event\":\"mdirty\",\"path\":\"" + b + "\"}",
            }, s.Calls("onMeasureValues"));
        }

        // ---------------- the rules the jobs rest on ----------------

        [Fact]
        public void DeadManWatchdogDisarmsAfterTwoUnhandledPushesOnlyOnceThePageHasHandledOne()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            // The handler is moved aside and put back in turns, so the handled and unhandled
            // pushes alternate as the comments below describe.
            s.Run(string.Join("\n",
                KeepHandler, "post measure:arm", "select E1", "wait 100", "select E2", "wait 100", "select F1",
                RestoreHandler, "select F1 E1",
                KeepHandler, "clear", "wait 100", RestoreHandler, "select F1 E2",
                KeepHandler, "clear", "wait 100", RestoreHandler, "select E1 E2",
                KeepHandler, "clear", "wait 100", "clear", "wait 100", RestoreHandler, "select F1 E1 E2"), a);
            // Never handled one: still armed after six pushes left to console.log.
            Assert.Equal(2, Pushes(s, "select F1").Count(p => p.StartsWith(Logged)));
            // With the handler restored, both pushes of this selection are handled, and the page
            // now has watchdog credit.
            Assert.Equal(2, Pushes(s, "select F1 E1").Count(p => p.StartsWith(Handled)));
            // Unhandled, handled, unhandled, handled: each handled push resets the count.
            Assert.Equal(2, Pushes(s, "select F1 E2").Count(p => p.StartsWith(Handled)));
            Assert.Equal(2, Pushes(s, "select E1 E2").Count(p => p.StartsWith(Handled)));
            // Two unhandled in a row disarm, without telling the page.
            Assert.Equal(new[] { Logged + "{\"event\":\"cleared\",\"ok\":true,\"source\":\"A.sldprt\"}" }, Pushes(s, "clear", 4));
            // Even with the handler restored, a disarmed bridge sends nothing.
            Assert.Empty(Pushes(s, "select F1 E1 E2"));
            Assert.DoesNotContain(s.Lines, l => l.Contains("\"disarmed\""));
        }

        [Fact]
        public void NavigationDisarmsSilentlyAndTheNewPageStartsWithoutWatchdogCredit()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            s.Run(string.Join("\n",
                "post measure:arm", "select F1", "reload", "wait 200", "select E1",
                KeepHandler, "post measure:arm", "select E2", "wait 100", "select F1 E1"), a);
            // Before the reload the first page handled both pushes.
            Assert.Equal(2, Pushes(s, "select F1").Count(p => p.StartsWith(Handled)));
            // After the reload the selection change sends nothing, so the navigation disarmed the
            // bridge.
            Assert.Empty(Pushes(s, "select E1"));
            Assert.DoesNotContain(s.Lines, l => l.Contains("\"disarmed\""));
            // The old page had handled pushes; the new one has not, so its console replies never disarm.
            Assert.Equal(2, Pushes(s, "select E2").Count(p => p.StartsWith(Logged)));
            Assert.Equal(2, Pushes(s, "select F1 E1").Count(p => p.StartsWith(Logged)));
        }

        [Fact]
        public void DeselectIgnoresBadIndexesPushesOnlyWhenArmedOrStaleAndNeedsADocument()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA);
            // The bridge is never armed in this run, so a valid deselect is silent. A stale index
            // still pushes to resync, and a deselect with no document still answers.
            s.Run(string.Join("\n",
                "select F1 E1 E2", "post measure:deselect:1", "post measure:deselect:0", "post measure:deselect:-1",
                "post measure:deselect:x", "post measure:deselect:9", "clear", "post measure:deselect:1", "close",
                "post measure:deselect:2"), a);
            // Zero, negative and non-numeric indexes are ignored without a push.
            foreach (var quiet in new[] { "0", "-1", "x" })
                Assert.Empty(Pushes(s, "post measure:deselect:" + quiet));
            Assert.Empty(Pushes(s, "post measure:deselect:1"));
            // Unarmed, the first item went without a word; the stale 9 resyncs with the two left.
            Assert.Contains("\"selectionCount\":2,\"entities\":[\"swSelEDGES\",\"swSelEDGES\"]", Pushes(s, "post measure:deselect:9").Single());
            // After the clear nothing is selected, so index 1 is stale and the empty selection is
            // pushed as cleared.
            Assert.Equal(new[] { Handled + "{\"event\":\"cleared\",\"ok\":true,\"source\":\"A.sldprt\"}" }, Pushes(s, "post measure:deselect:1", 2));
            // With the model closed there is no active document, so even an unarmed deselect gets
            // the error.
            Assert.Equal(new[] { Handled + "{\"event\":\"values\",\"ok\":false,\"error\":\"no-active-doc\"}" }, Pushes(s, "post measure:deselect:2"));
        }

        [Fact]
        public void VerifyNeedsEveryRefToResolveWhereSelectSkipsTheDeadOneAndRejectsMinusOneAndNaN()
        {
            var s = new Session();
            string a = s.Model("A.sldprt", PartA + "entity E3 swSelEDGES Length=0.01\n");
            // The refs are r[0] = E1, r[1] = E3 (removed below), r[2] = R1 and r[3] = F1.
            string[] r = Mint(s, "E1 E3 R1 F1", a);
            s.Model("A.sldprt", PartA);
            string select = "post measure:select:" + a + "\\x1f" + r[1] + "|" + r[0];
            s.Run(string.Join("\n",
                "select E2",
                Verify("v1", "Length", a, r[0], r[1]),
                "post measure:now",
                Verify("v2", "Radius", a, r[3]),
                Verify("v3", "Radius", a, r[2]),
                Verify("v4", "DeltaX", a, r[2]),
                Verify("v5", "Volume", a, r[3]),
                Verify("v6", "Length", a),
                "post measure:verify:v7\\x1fLength\\x1fx\\x1f" + a,
                select, "post measure:select:" + a + "\\x1f" + r[1], "post measure:now"), a);
            // v1 dangles because E3 is gone, even though E1 resolves. v2 asks F1, which has no
            // Radius, and v3 gets R1's NaN; both fail. v4 shows that -0.5 passes, so only -1 is
            // refused. v6 has no refs and dangles. v7 has only four fields and gets an empty id.
            Assert.Equal(new[]
            {
                "{\"event\":\"mverify\",\"id\":\"v1\",\"status\":\"dangling\"}",
                "{\"event\":\"mverify\",\"id\":\"v2\",\"status\":\"calcFail\"}",
                "{\"event\":\"mverify\",\"id\":\"v3\",\"status\":\"calcFail\"}",
                "{\"event\":\"mverify\",\"id\":\"v4\",\"status\":\"ok\",\"value\":-0.5}",
                "{\"event\":\"mverify\",\"id\":\"v5\",\"status\":\"calcFail\"}",
                "{\"event\":\"mverify\",\"id\":\"v6\",\"status\":\"dangling\"}",
                "{\"event\":\"mverify\",\"id\":\"\",\"status\":\"calcFail\"}",
            }, s.Calls("onMeasureValues").Where(c => c.Contains("mverify")));
            // A dangling verify never touched the user's selection.
            Assert.Contains("\"selectionCount\":1,\"entities\":[\"swSelEDGES\"],", Pushes(s, "post measure:now").Single());
            // Select keeps the ref that resolves, and a select with none resolving leaves that alone.
            string now = Pushes(s, "post measure:now", 2).Single();
            // The first select keeps E1 and skips the dead E3. The second resolves nothing and
            // leaves E1 selected, with its Length of 0.04.
            Assert.Contains("\"selectionCount\":1,\"entities\":[\"swSelEDGES\"],", now);
            Assert.Contains("\"Length\":0.04,", now);
        }
    }
}
