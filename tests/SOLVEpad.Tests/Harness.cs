/*
 * Test harness: starts the start program (the SolidWorks stand-in loading SOLVEpad.dll) as a child
 * process under its own data folder, types the given user actions on its standard input, and
 * gives back what it printed: the echoed actions, the host's notes and the page's calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace SOLVEpad.Tests
{
    internal sealed class Session
    {
        /// <summary>A fresh folder holding the models and the user's data (XDG_DATA_HOME and HOME).</summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "solvepad-test-" + Guid.NewGuid().ToString("N"));
        public string DataDir => Path.Combine(Dir, "data", "SOLVEpad");
        public string Output { get; private set; } = "";
        public string[] Lines { get; private set; } = new string[0];
        public string ExitInfo { get; private set; }
        /// <summary>What the program wrote to standard error (the stand-ins' reports of failing handlers).</summary>
        public string Errors { get; private set; } = "";
        /// <summary>Folders put in front of PATH for the program (e.g. one holding a fake xdg-open).</summary>
        public string PathPrefix;

        public Session(bool logging = false)
        {
            Directory.CreateDirectory(DataDir);
            if (logging) File.WriteAllText(Path.Combine(DataDir, "logging.enabled"), "");
        }

        /// <summary>Writes a model file into the session folder and returns its full path.</summary>
        public string Model(string fileName, string text)
        {
            string path = Path.Combine(Dir, fileName);
            File.WriteAllText(path, text);
            return path;
        }

        public string Log => File.Exists(Path.Combine(DataDir, "solvepad-log.txt")) ? File.ReadAllText(Path.Combine(DataDir, "solvepad-log.txt")) : "";

        /// <summary>
        /// Runs the program with the actions (one a line; a first wait lets the page load), the models
        /// given opened before the add-in loads, and waits for it to exit 0.
        /// </summary>
        public Session Run(string actions, params string[] openAtStart)
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string arguments = string.Join(" ", new[] { Path.Combine(bin, "SolidWorks.exe"), Path.Combine(bin, "SOLVEpad.dll") }.Concat(openAtStart).Select(a => "\"" + a + "\""));
            var psi = new ProcessStartInfo("mono", arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = Dir,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(Dir, "data");
            psi.EnvironmentVariables["HOME"] = Dir;
            if (PathPrefix != null) psi.EnvironmentVariables["PATH"] = PathPrefix + ":" + Environment.GetEnvironmentVariable("PATH");
            // With several programs connecting to Xvfb at once, one now and then fails to open the
            // display; such a run did nothing yet, so it is started again.
            for (int attempt = 1; ; attempt++)
            using (var process = Process.Start(psi))
            {
                var output = new StringBuilder();
                var error = new StringBuilder();
                process.OutputDataReceived += (_, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (error) error.AppendLine(e.Data); };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                process.StandardInput.NewLine = "\n";
                process.StandardInput.WriteLine("wait 500");
                process.StandardInput.Write(actions.Replace("\r\n", "\n").TrimEnd('\n') + "\nquit\n");
                process.StandardInput.Close();
                bool exited = process.WaitForExit(90000);
                if (!exited) { try { process.Kill(); } catch { } }
                process.WaitForExit();
                Output = output.ToString();
                Errors = error.ToString();
                Lines = Output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
                ExitInfo = exited ? "exit " + process.ExitCode : "killed";
                if (ExitInfo != "exit 0" && Errors.Contains("Could not open display") && attempt < 3) continue;
                Assert.True(exited && process.ExitCode == 0, "program did not exit 0 (" + ExitInfo + "):\n" + Output + "\n" + error);
                return this;
            }
        }

        /// <summary>The JSON arguments of every call the page received for a handler, in order.</summary>
        public List<string> Calls(string handler)
        {
            return Lines.Where(l => l.StartsWith(handler + " ")).Select(l => l.Substring(handler.Length + 1)).ToList();
        }

        /// <summary>The one call of a handler; fails with the whole output when there isn't exactly one.</summary>
        public string Single(string handler)
        {
            var calls = Calls(handler);
            Assert.True(calls.Count == 1, "expected one " + handler + " call, got " + calls.Count + ":\n" + Output);
            return calls[0];
        }

        /// <summary>Lines printed after the echo of the given action.</summary>
        public string[] After(string action)
        {
            int at = Array.IndexOf(Lines, "> " + action);
            Assert.True(at >= 0, "action not echoed: " + action + "\n" + Output);
            return Lines.Skip(at + 1).ToArray();
        }
    }
}
