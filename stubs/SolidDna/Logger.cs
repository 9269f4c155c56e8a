/*
 * Stand-in for CADBooster.SolidDna's logger. Messages go nowhere until AddFileLogger names a file;
 * from then on each message is appended to every such file as one time-stamped line. Nothing goes
 * to standard output, which carries what the page prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;

namespace CADBooster.SolidDna
{
    public class FileLoggerConfiguration
    {
    }

    public static class Logger
    {
        private static readonly object mLock = new object();
        private static readonly List<string> mFiles = new List<string>();

        public static void AddFileLogger<T>(string filePath, FileLoggerConfiguration configuration)
        {
            lock (mLock) { if (!mFiles.Contains(filePath)) mFiles.Add(filePath); }
        }

        public static void LogDebugSource(string message, EventId eventId = default, Exception exception = null)
        {
            lock (mLock)
            {
                if (mFiles.Count == 0) return;
                string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [Debug] " + message +
                              (exception != null ? " - " + exception : "") + Environment.NewLine;
                foreach (var file in mFiles)
                {
                    try { File.AppendAllText(file, line); } catch { }
                }
            }
        }
    }
}
