/*
 * Jobs 1 to 7: loading and unloading, diagnostic logging, pane start-up, external links, theme sync,
 * version and diagnostics, and saving the page as PDF, each through the start program.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Xunit;

namespace SOLVEpad.Tests
{
    /// <summary>
    /// Each test builds its own Session, so every run gets a fresh temporary folder and data
    /// directory and no test sees another's files. Session.Run fails the test on its own unless the
    /// program exits 0, so a test only checks output.
    /// </summary>
    public class HostJobsTests
    {
        [Fact]
        public void AddInLoadsThePaneAndUnloadDisposesItWithTheFiveBridges()
        {
            // An empty action list still sends the leading wait and the trailing quit that Run
            // adds, so this run is a bare load followed by an unload.
            var s = new Session(logging: true).Run("");
            Assert.Contains("taskpane \"SOLVEpad\" shown with 6 of 6 icons", s.Lines);
            Assert.Contains("taskpane \"SOLVEpad\" hosts SOLVEpad.MyTaskPaneControl", s.Lines);
            var unload = s.After("quit");
            // After("quit") keeps only the lines after the echo of Run's own quit, which is the
            // unload output. Blank lines are dropped because Output ends with a newline, so
            // splitting it leaves an empty last entry.
            Assert.Equal(new[] { "taskpane \"SOLVEpad\" deleted", "add-in disconnected" }, unload.Where(l => l.Length > 0).ToArray());
            // The dispose notes are read from the log file, which exists here only because this
            // session was created with logging on.
            foreach (var bridge in new[] { "SOLVEpad bridge", "SOLVEpad interface bridge", "SOLVEpad prop bridge", "SOLVEpad export bridge", "SOLVEpad measure bridge" })
                Assert.Contains(bridge + ": disposed", s.Log);
        }

        [Fact]
        public void LoggingSwitchFillsTheLogAndTellsThePage()
        {
            var on = new Session(logging: true).Run("");
            Assert.Contains("SOLVEpad interface bridge: started", on.Log);
            Assert.Contains("{\"logging\":true}", on.Calls("onDiagnostics"));

            // This session differs from the first only in that no logging.enabled file was
            // written, so the log file is never created.
            var off = new Session().Run("");
            Assert.False(File.Exists(Path.Combine(off.DataDir, "solvepad-log.txt")));
            Assert.Contains("{\"logging\":false}", off.Calls("onDiagnostics"));
        }

        [Fact]
        public void PaneStartUpMakesTheProfileFolderLoadsThePageAndStartsTheBridges()
        {
            var s = new Session(logging: true).Run("");
            Assert.True(Directory.Exists(Path.Combine(s.DataDir, "WebView2")));
            // Only the start of the navigate line is compared, so anything printed after the
            // address does not matter.
            Assert.Contains(s.Lines, l => l.StartsWith("navigate https://app.notesapp.example/?embed=solidworks"));
            foreach (var bridge in new[] { "SOLVEpad interface bridge: started", "SOLVEpad export bridge: started" })
                Assert.Contains(bridge, s.Log);
        }

        [Fact]
        public void ExternalLinksGoToTheDefaultBrowserOnlyForHttpAndNeverOpenAPopUp()
        {
            var s = new Session();
            string opened = Path.Combine(s.Dir, "opened.txt");
            s.PathPrefix = Path.Combine(s.Dir, "bin");
            Directory.CreateDirectory(s.PathPrefix);
            // This script appends its first argument to opened.txt, so each URL handed to xdg-open
            // becomes one line there. Because PathPrefix is put in front of PATH, the program
            // finds this xdg-open first.
            File.WriteAllText(Path.Combine(s.PathPrefix, "xdg-open"), "#!/bin/sh\necho \"$1\" >> '" + opened + "'\n");
            Process.Start("chmod", "+x " + Path.Combine(s.PathPrefix, "xdg-open")).WaitForExit();
            // The closing wait gives the link handler time to run before quit ends the program.
            s.Run("link https://example.com/terms\nlink mailto:someone@example.com\nlink javascript:alert(1)\nwait 300");
            Assert.DoesNotContain(s.Lines, l => l.StartsWith("popup "));
            // Only the https link reaches Process.Start: the shell hands it to xdg-open, or, where Mono
            // can't shell-execute a URL (Debian's Mono 6.8), Process.Start throws in the handler.
            int tried = s.Errors.Split('\n').Count(l => l.Contains("NewWindowRequested handler threw") && l.Contains("Process.Start"));
            string[] handed = File.Exists(opened) ? File.ReadAllLines(opened) : new string[0];
            // The two outcomes are counted together so the test passes either way. Exactly one of
            // the three links must have reached Process.Start.
            Assert.Equal(1, tried + handed.Length);
            Assert.All(handed, url => Assert.Equal("https://example.com/terms", url));
        }

        [Fact]
        public void ThemeChangeIsPushedWithinASecondAndAnUnchangedThemeIsNot()
        {
            var s = new Session().Run("theme 2 #112233 #445566\nwait 1600\nwait 1600");
            // IndexOf and LastIndexOf find the two echoes of the same action.
            // Skip(first).Take(second - first) keeps the lines from the first echo up to, but not
            // including, the second.
            int first = Array.IndexOf(s.Lines, "> wait 1600");
            int second = Array.LastIndexOf(s.Lines, "> wait 1600");
            var pushed = s.Lines.Skip(first).Take(second - first).Where(l => l.StartsWith("onHostTheme ")).ToList();
            Assert.Equal(new[] { "onHostTheme {\"theme\":\"dark\",\"bg\":\"#112233\",\"colors\":[\"#112233\",\"#445566\"]}" }, pushed);
            // Nothing after the second wait may push a theme, because the theme did not change
            // again.
            Assert.DoesNotContain(s.Lines.Skip(second), l => l.StartsWith("onHostTheme "));
        }

        [Fact]
        public void StartUpPushesThemeVersionAndDiagnostics()
        {
            var s = new Session().Run("");
            // The version is read from the built dll's metadata, so the check follows whatever
            // version the build stamps. The page gets it as a quoted JSON string.
            string version = AssemblyName.GetAssemblyName(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SOLVEpad.dll")).Version.ToString();
            Assert.Contains("\"" + version + "\"", s.Calls("onAddinVersion"));
            Assert.NotEmpty(s.Calls("onHostTheme"));
            Assert.NotEmpty(s.Calls("onDiagnostics"));
        }

        [Fact]
        public void SavePageAsPdfWritesTheChosenPageSizeAndClearsTheFootnote()
        {
            // The suggested name arrives base64-encoded. The dialog line below shows that its
            // slash becomes a space in the suggested file name.
            string name = Convert.ToBase64String(Encoding.UTF8.GetBytes("Bracket/notes"));
            var s = new Session();
            string pdf = Path.Combine(s.Dir, "out.pdf");
            s.Run("post exportpdf:a4:landscape:" + name + "\ndialog " + pdf + "\nwait 300");
            Assert.Contains("dialog \"Save PDF\" file name \"Bracket notes\"", s.Lines);
            string text = File.ReadAllText(pdf, Encoding.ASCII);
            // For A4 landscape, 297 mm × 72 / 25.4 ≈ 841.89 points across and 210 mm gives ≈
            // 595.28 points up. The pattern accepts any fraction.
            Assert.Matches(@"/MediaBox \[0 0 841\.\d+ 595\.\d+\]", text);
            Assert.Contains("document remove _print_footnote", s.Lines);
        }

        [Fact]
        public void CancelledPdfWritesNothingAndStillClearsTheFootnote()
        {
            // The three fields after exportpdf are all empty, and the dialog then suggests
            // "SOLVEpad Export".
            var s = new Session().Run("post exportpdf:::\ndialog cancel\nwait 300");
            Assert.Contains("dialog \"Save PDF\" file name \"SOLVEpad Export\"", s.Lines);
            // The whole session folder is searched, including the data folder, so a PDF written
            // anywhere under it would fail the test.
            Assert.Empty(Directory.GetFiles(s.Dir, "*.pdf", SearchOption.AllDirectories));
            Assert.Contains("document remove _print_footnote", s.Lines);
        }
    }
}
