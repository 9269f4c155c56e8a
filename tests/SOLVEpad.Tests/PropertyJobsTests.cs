/*
 * Jobs 8 to 12 (SwPropertyBridge): mass properties, one mass scalar, the property list, one
 * property and the properties-stale notice, each through the start program; then the rules they
 * rest on (issue 7): unit ladders, failure replies, alias and numeric rules, owner matching.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace SOLVEpad.Tests
{
    /// <summary>
    /// Drives each property job through the start program with scripted sessions and checks the
    /// replies it posts. Each test creates model files with Session.Model and runs a script of
    /// typed actions. Replies then cuts the session output into one reply string per action for a
    /// chosen handler, so an expected array lines up action by action, with empty strings where
    /// that handler stayed silent. MassFail, PropFail and PropOk build the fixed JSON shapes of
    /// single-value replies. The later tests pin down the rules behind those replies: conversion to
    /// document units, failure reasons, alias sanitising, the numeric flag, and matching a refresh
    /// name to an open model.
    /// </summary>
    public class PropertyJobsTests
    {
        // Millimetres, grams, three decimals; 0.25 kg, 32 cm³, 123 cm².
        private const string Bracket =
            "pref swUnitsLinear 0\npref swUnitsMassPropMass 2\npref swUnitsLinearDecimalPlaces 3\n" +
            "mass 0.25 3.2e-5 0.0123\n" +
            "prop Material = Steel\nprop Part No. = BR-100\nprop Width = \"D1@Sketch1\"\n" +
            "dim D1@Sketch1 40\n";

        /// <summary>
        /// A drawing with one property and no mass, used where a reply must say not_a_part or where
        /// a drawing's property must still be found.
        /// </summary>
        private const string Drawing = "prop Drawn = Ann\n";

        /// <summary>
        /// The calls of one handler each typed action gave, in order (the harness's opening wait and
        /// the closing quit left out): "" for none, several joined by a newline.
        /// </summary>
        private static string[] Replies(Session s, string handler)
        {
            // Any output line starting with error fails the test before replies are compared, so a
            // fault cannot pass unnoticed behind matching replies.
            Assert.DoesNotContain(s.Lines, l => l.StartsWith("error"));
            var blocks = new List<List<string>>();
            foreach (string line in s.Lines)
            {
                // Each line starting with "> " marks one typed action and opens a new block.
                // Handler lines before the first marker are dropped, and the handler name with its
                // following space is cut from the stored text.
                if (line.StartsWith("> ")) blocks.Add(new List<string>());
                else if (blocks.Count > 0 && line.StartsWith(handler + " ")) blocks[blocks.Count - 1].Add(line.Substring(handler.Length + 1));
            }
            // The first and last blocks belong to the opening wait and the closing quit, so a
            // script of n actions gives n+2 blocks and n replies. A block with no handler lines
            // joins to "", which marks a silent action.
            return blocks.Skip(1).Take(blocks.Count - 2).Select(b => string.Join("\n", b)).ToArray();
        }

        private static string MassFail(string swName, string reason)
        {
            // A failed single-scalar reply carries zero values, empty units and decimals 4
            // regardless of the document's setting, whereas the successful replies in these tests
            // carry 3.
            return "{\"kind\":\"mass\",\"swName\":\"" + swName + "\",\"ok\":false,\"reason\":\"" + reason +
                   "\",\"value\":0,\"units\":\"\",\"docValue\":0,\"docUnits\":\"\",\"decimals\":4}";
        }

        private static string PropFail(string swName, string reason)
        {
            // In this shape a failed property reply sends an empty value and numeric false.
            return "{\"kind\":\"prop\",\"swName\":\"" + swName + "\",\"ok\":false,\"reason\":\"" + reason + "\",\"value\":\"\",\"numeric\":false}";
        }

        private static string PropOk(string swName, string value, bool numeric)
        {
            // A successful refreshprop reply. Unlike a pull:prop reply, it has no key, alias or
            // source.
            return "{\"kind\":\"prop\",\"swName\":\"" + swName + "\",\"ok\":true,\"value\":\"" + value + "\",\"numeric\":" + (numeric ? "true" : "false") + "}";
        }

        // ---------------- one test per job ----------------

        [Fact]
        public void PullMassGivesTheFourScalarsInSiAndDocumentUnitsWithTheDocumentsDecimals()
        {
            var s = new Session();
            string part = s.Model("Bracket.sldprt", Bracket);
            s.Run("post pull:mass", part);
            // The model's SI figures are kilograms and cubic and square metres: 0.25 kg gives 250
            // g, 3.2e-5 m³ gives 32000 mm³ and 0.0123 m² gives 12300 mm². Density is 250 / 32000 =
            // 0.0078125 g/mm³. The document works in millimetres and grams, so each docValue
            // equals its value.
            Assert.Equal(new[]
            {
                "{\"ok\":true,\"kind\":\"mass\",\"source\":\"Bracket\",\"sourcePath\":\"" + part + "\",\"decimals\":3,\"scalars\":[" +
                "{\"prop\":\"Mass\",\"swName\":\"Mass@Bracket.Part\",\"suggestedAlias\":\"bracket_mass\",\"value\":250,\"units\":\"g\",\"docValue\":250,\"docUnits\":\"g\"}," +
                "{\"prop\":\"Volume\",\"swName\":\"Volume@Bracket.Part\",\"suggestedAlias\":\"bracket_vol\",\"value\":32000,\"units\":\"mm³\",\"docValue\":32000,\"docUnits\":\"mm³\"}," +
                "{\"prop\":\"SurfaceArea\",\"swName\":\"SurfaceArea@Bracket.Part\",\"suggestedAlias\":\"bracket_area\",\"value\":12300,\"units\":\"mm²\",\"docValue\":12300,\"docUnits\":\"mm²\"}," +
                "{\"prop\":\"Density\",\"swName\":\"Density@Bracket.Part\",\"suggestedAlias\":\"bracket_density\",\"value\":0.0078125,\"units\":\"g/mm³\",\"docValue\":0.0078125,\"docUnits\":\"g/mm³\"}]}"
            }, Replies(s, "onSwValue"));
        }

        [Fact]
        public void RefreshMassAnswersOneScalarOrPartClosedNotAPartUnknownScalar()
        {
            var s = new Session();
            string part = s.Model("Bracket.sldprt", Bracket);
            string drawing = s.Model("Sheet.slddrw", Drawing);
            // The script has six actions: two refreshes on the open part, opening the drawing, a
            // refresh naming the drawing, two closes that leave nothing open, and a final refresh
            // of the closed part.
            s.Run("post refreshmass:Density@Bracket.Part\npost refreshmass:Weight@Bracket.Part\n" +
                  "open " + drawing + "\npost refreshmass:Mass@Sheet.Drawing\nclose\nclose\npost refreshmass:Mass@Bracket.Part", part);
            // Open and close post nothing on onSwValue, which gives the empty strings. Weight is
            // not one of the four scalars, so its reply says unknown_scalar.
            Assert.Equal(new[]
            {
                "{\"kind\":\"mass\",\"swName\":\"Density@Bracket.Part\",\"ok\":true,\"value\":0.0078125,\"units\":\"g/mm³\",\"docValue\":0.0078125,\"docUnits\":\"g/mm³\",\"decimals\":3}",
                MassFail("Weight@Bracket.Part", "unknown_scalar"),
                "",
                MassFail("Mass@Sheet.Drawing", "not_a_part"),
                "", "",
                MassFail("Mass@Bracket.Part", "part_closed"),
            }, Replies(s, "onSwValue"));
        }

        [Fact]
        public void PullPropListGivesEveryPropertyResolvedWithNumericFlagAndAlias()
        {
            var s = new Session();
            // Width stores the quoted dimension name D1@Sketch1. The list sends that dimension's
            // value 40 as 40.00 and marks it numeric, while the key Part No. gets the alias
            // part_no.
            s.Run("post pull:proplist", s.Model("Bracket.sldprt", Bracket));
            Assert.Equal(new[]
            {
                "{\"ok\":true,\"kind\":\"proplist\",\"source\":\"Bracket\",\"keys\":[" +
                "{\"key\":\"Material\",\"swName\":\"Material@Bracket.Part\",\"suggestedAlias\":\"material\",\"value\":\"Steel\",\"numeric\":false}," +
                "{\"key\":\"Part No.\",\"swName\":\"Part No.@Bracket.Part\",\"suggestedAlias\":\"part_no\",\"value\":\"BR-100\",\"numeric\":false}," +
                "{\"key\":\"Width\",\"swName\":\"Width@Bracket.Part\",\"suggestedAlias\":\"width\",\"value\":\"40.00\",\"numeric\":true}]}"
            }, Replies(s, "onPropList"));
        }

        [Fact]
        public void OnePropertyIsPulledOrRefreshedOrAnsweredNotFoundPartClosedNoActiveDoc()
        {
            var s = new Session();
            string part = s.Model("Bracket.sldprt", Bracket);
            // Run gets no model here, so the first pull finds no active document and its swName
            // uses the owner model.Part.
            s.Run("post pull:prop:Width\nopen " + part + "\npost pull:prop:Width\npost pull:prop:Colour\n" +
                  "post refreshprop:Material@Bracket.Part\npost refreshprop:Colour@Bracket.Part\nclose\npost refreshprop:Material@Bracket.Part");
            // pull:prop replies carry key, alias and source, while refreshprop replies use the
            // shorter PropOk shape.
            Assert.Equal(new[]
            {
                PropFail("Width@model.Part", "no_active_doc"),
                "",
                "{\"ok\":true,\"kind\":\"prop\",\"key\":\"Width\",\"swName\":\"Width@Bracket.Part\",\"suggestedAlias\":\"width\",\"value\":\"40.00\",\"numeric\":true,\"source\":\"Bracket\"}",
                PropFail("Colour@Bracket.Part", "not_found"),
                PropOk("Material@Bracket.Part", "Steel", false),
                PropFail("Colour@Bracket.Part", "not_found"),
                "",
                PropFail("Material@Bracket.Part", "part_closed"),
            }, Replies(s, "onSwValue"));
        }

        [Fact]
        public void SaveOrClosingPropertiesMarksTheActiveModelStaleOnceForModelsOpenAtStartAndLater()
        {
            var s = new Session();
            string early = s.Model("Early.sldprt", Bracket);
            string later = s.Model("Later.sldprt", Bracket);
            string drawing = s.Model("Sheet.slddrw", Drawing);
            // Later is closed and opened again (a new document under the same path): still one notice.
            s.Run("save\nproperties\nopen " + later + "\nsave\nproperties\nclose\nopen " + later + "\nsave\n" +
                  "open " + drawing + "\nsave\nactivate Early.sldprt\nsave\nclose\nclose\nclose\nproperties", early);
            string early1 = "{\"name\":\"Early\"}", later1 = "{\"name\":\"Later\"}";
            // There is one reply per action, in order. Save and properties each post the active
            // model's name once, and open, close and activate post nothing. The reopened Later
            // still gives a single notice per save, the drawing posts its own name, and properties
            // after the last close posts nothing.
            Assert.Equal(new[]
            {
                early1, early1,
                "", later1, later1, "",
                "", later1,
                "", "{\"name\":\"Sheet\"}",
                "", early1,
                "", "", "", "",
            }, Replies(s, "onCustomPropsStale"));
        }

        // ---------------- the rules the jobs rest on ----------------

        [Fact]
        public void UnitLaddersMatchWithinToleranceAndLeaveAnUnlistedUnitEmpty()
        {
            // r[1] below is the empty reply of the open action between the two pulls.
            var s = new Session();
            // Inches and pounds: the ratios differ from the ladder factors in the last digits. The
            // decimals preference is out of range (15), so the 4 default is sent.
            string inch = s.Model("Inch.sldprt", "pref swUnitsLinear 3\npref swUnitsMassPropMass 4\npref swUnitsLinearDecimalPlaces 15\n" +
                                                 "mass 0.45359237 1.6387064e-5 6.4516e-4\n");
            // Microns (swMICRON 8) and kilograms: µm² is on the area ladder, µm³ is not on the volume
            // ladder, so volume and density have no document unit.
            string micron = s.Model("Micron.sldprt", "pref swUnitsLinear 8\npref swUnitsMassPropMass 3\nmass 2 0.001 0.06\n");
            s.Run("post pull:mass\nopen " + micron + "\npost pull:mass", inch);
            string[] r = Replies(s, "onSwValue");
            Assert.Equal(3, r.Length);

            Assert.Contains("\"decimals\":4,", r[0]);
            // 0.45359237 kg is 453.59237 g. Converted to pounds it comes out as 1.000000000000002
            // rather than exactly 1, yet lb is still chosen.
            Assert.Contains("\"value\":453.59237,\"units\":\"g\",\"docValue\":1.000000000000002,\"docUnits\":\"lb\"}", r[0]);
            // 1.6387064e-5 m³ is 16387.064 mm³, one cubic inch to within the last digit.
            Assert.Contains("\"value\":16387.064,\"units\":\"mm³\",\"docValue\":1.0000000000000002,\"docUnits\":\"in³\"}", r[0]);
            // 6.4516e-4 m² is 645.16 mm², which lands just under one square inch and still matches
            // in².
            Assert.Contains("\"value\":645.16,\"units\":\"mm²\",\"docValue\":0.9999999999999999,\"docUnits\":\"in²\"}", r[0]);
            Assert.Contains("\"docUnits\":\"lb/in³\"}", r[0]);

            // 2 kg is 2000 g in SI and 2 in the document's kilograms.
            Assert.Contains("\"value\":2000,\"units\":\"g\",\"docValue\":2,\"docUnits\":\"kg\"}", r[2]);
            // 0.001 m³ is 1000000 mm³. With no µm³ on the volume ladder, docValue is 0 and
            // docUnits is empty.
            Assert.Contains("\"value\":1000000,\"units\":\"mm³\",\"docValue\":0,\"docUnits\":\"\"}", r[2]);
            // 0.06 m² is 60000 mm², and at 1000000 µm² per mm² that gives 60000000000.
            Assert.Contains("\"value\":60000,\"units\":\"mm²\",\"docValue\":60000000000,\"docUnits\":\"µm²\"}", r[2]);
            // Density is 2000 g / 1000000 mm³ = 0.002 g/mm³, and like volume it has no document
            // unit.
            Assert.Contains("\"value\":0.002,\"units\":\"g/mm³\",\"docValue\":0,\"docUnits\":\"\"}", r[2]);
        }

        [Fact]
        public void PullRequestsFailWithoutADocumentForADrawingAndForAPartWithoutMass()
        {
            var s = new Session();
            string drawing = s.Model("Sheet.slddrw", Drawing);
            string noMass = s.Model("NoMass.sldprt", "prop Material = Steel\n");
            // The script has nine actions in three groups: with no document, after opening the
            // drawing, and after opening the part without mass.
            s.Run("post pull:mass\npost pull:proplist\nopen " + drawing + "\npost pull:mass\npost pull:proplist\n" +
                  "open " + noMass + "\npost pull:mass\npost refreshmass:Mass@NoMass.Part\npost pull:proplist");
            // A failed pull:mass answers on onSwValue, while a failed pull:proplist answers on
            // onPropList. Each array therefore holds an empty string where the other handler's
            // failure sits.
            Assert.Equal(new[]
            {
                "{\"ok\":false,\"kind\":\"mass\",\"reason\":\"no_active_doc\"}", "",
                "", "{\"ok\":false,\"kind\":\"mass\",\"reason\":\"not_a_part\"}", "",
                "", "{\"ok\":false,\"kind\":\"mass\",\"reason\":\"massprop_failed\"}", MassFail("Mass@NoMass.Part", "massprop_failed"), "",
            }, Replies(s, "onSwValue"));
            Assert.Equal(new[]
            {
                "", "{\"ok\":false,\"kind\":\"proplist\",\"reason\":\"no_active_doc\"}",
                "", "", "{\"ok\":false,\"kind\":\"proplist\",\"reason\":\"not_a_part\"}",
                "", "", "",
                // A part without mass still lists its properties.
                "{\"ok\":true,\"kind\":\"proplist\",\"source\":\"NoMass\",\"keys\":[{\"key\":\"Material\",\"swName\":\"Material@NoMass.Part\",\"suggestedAlias\":\"material\",\"value\":\"Steel\",\"numeric\":false}]}",
            }, Replies(s, "onPropList"));
        }

        [Fact]
        public void AliasesAreSanitisedAndNumericMeansTheResolvedTextParses()
        {
            var s = new Session();
            // The owner name begins with a digit and contains a space and a hyphen, which tests
            // how the owner part of a mass alias is sanitised.
            string part = s.Model("2-Bracket v2.sldprt", "mass 0.25 3.2e-5 0.0123\n" +
                "prop 2nd Op = 1,234.5\nprop !! = (3)\nprop Dicke ä = 1e-3\nprop Note = 12.5 mm\nprop Blank =\n");
            s.Run("post pull:proplist\npost pull:mass\npost pull:prop:2ND OP", part);
            string list = Replies(s, "onPropList")[0];
            // A key starting with a digit gets a p_ prefix, and the value 1,234.5, with a
            // thousands comma, still counts as numeric.
            Assert.Contains("\"key\":\"2nd Op\",\"swName\":\"2nd Op@2-Bracket v2.Part\",\"suggestedAlias\":\"p_2nd_op\",\"value\":\"1,234.5\",\"numeric\":true}", list);
            // The key !! leaves nothing after sanitising, so the alias becomes val. The value (3)
            // counts as numeric.
            Assert.Contains("\"suggestedAlias\":\"val\",\"value\":\"(3)\",\"numeric\":true}", list);
            // The non-ASCII letter ä stays in the alias, and exponent text such as 1e-3 counts as
            // numeric.
            Assert.Contains("\"suggestedAlias\":\"dicke_ä\",\"value\":\"1e-3\",\"numeric\":true}", list);
            // 12.5 mm has trailing text, so it is not numeric, and the empty value below is not
            // numeric either.
            Assert.Contains("\"suggestedAlias\":\"note\",\"value\":\"12.5 mm\",\"numeric\":false}", list);
            Assert.Contains("\"suggestedAlias\":\"blank\",\"value\":\"\",\"numeric\":false}", list);

            // r[0] is empty because the list reply went to onPropList. r[1] is the mass pull and
            // r[2] is the single-property pull.
            string[] r = Replies(s, "onSwValue");
            // Mass aliases are the sanitised owner name plus the scalar's suffix.
            foreach (string alias in new[] { "mass", "vol", "area", "density" })
                Assert.Contains("\"suggestedAlias\":\"p_2_bracket_v2_" + alias + "\"", r[1]);
            // The key is found without regard to case and echoed (and aliased) as the page spelt it.
            Assert.Equal("{\"ok\":true,\"kind\":\"prop\",\"key\":\"2ND OP\",\"swName\":\"2ND OP@2-Bracket v2.Part\",\"suggestedAlias\":\"p_2nd_op\"," +
                         "\"value\":\"1,234.5\",\"numeric\":true,\"source\":\"2-Bracket v2\"}", r[2]);
        }

        [Fact]
        public void RefreshFindsItsModelAmongTheOpenOnesByFileNameOrWholeTitle()
        {
            var s = new Session();
            // A file name with a dot before its extension: the owner must match Bracket.v2 as a
            // whole, and Bracket alone must not match.
            string dotted = s.Model("Bracket.v2.sldprt", Bracket);
            string other = s.Model("Other.sldprt", "mass 1 0.001 0.1\nprop Material = Brass\n");
            // The same-named drawing opens first; Other is opened last and stays active throughout:
            // every hit below is a background model.
            s.Run("post refreshmass:Mass@Bracket.v2.Part\npost refreshprop:material@BRACKET.V2.Part\n" +
                  "post refreshmass:Mass@Bracket.v2.sldprt.Part\npost refreshprop:Material@Bracket.Part\npost refreshprop:Material@Other\n" +
                  "post refreshprop:Drawn@Bracket.v2.Drawing",
                  s.Model("Bracket.v2.slddrw", Drawing), dotted, other);
            // The hits are the file name without extension, the same name in another case, the
            // whole title with extension, and a bare owner with no .Part suffix. The drawing is
            // found through its .Drawing owner even though a part with the same file name is open.
            Assert.Equal(new[]
            {
                "{\"kind\":\"mass\",\"swName\":\"Mass@Bracket.v2.Part\",\"ok\":true,\"value\":250,\"units\":\"g\",\"docValue\":250,\"docUnits\":\"g\",\"decimals\":3}",
                PropOk("material@BRACKET.V2.Part", "Steel", false),
                "{\"kind\":\"mass\",\"swName\":\"Mass@Bracket.v2.sldprt.Part\",\"ok\":true,\"value\":250,\"units\":\"g\",\"docValue\":250,\"docUnits\":\"g\",\"decimals\":3}",
                // Bracket is only a prefix of Bracket.v2: no match.
                PropFail("Material@Bracket.Part", "part_closed"),
                PropOk("Material@Other", "Brass", false),
                PropOk("Drawn@Bracket.v2.Drawing", "Ann", false),
            }, Replies(s, "onSwValue"));
        }
    }
}
