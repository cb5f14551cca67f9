/*
 * Appends a timestamped line tagged with its severity to the log file named in the settings. After
 * each write it trims the file to its newest lines.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ManagedCSharp
{
    public static class OCPLog
    {
        private static readonly List<string> SeverityLevels = new List<string> { "Debug", "Info", "Warning", "Error" };

        public static void Main(string message, string severity)
        {
            if (string.IsNullOrEmpty(settings.LogFileName))
            {
                return;
            }
            // IndexOf gives -1 for a name not in the list, so an unknown message severity is
            // dropped, for example "Trace" (-1) against "Debug" (0).
            if (SeverityLevels.IndexOf(severity) < SeverityLevels.IndexOf(settings.LogSeverityLevel))
            {
                return;
            }
            File.AppendAllText(settings.LogFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + severity + "] " + message + Environment.NewLine);
            string[] lines = File.ReadAllLines(settings.LogFileName);
            // A limit of 0 or less keeps every line; with a limit of 3 and 4 lines, Skip(1) keeps
            // the newest three.
            if (settings.LogMaxLines > 0 && lines.Length > settings.LogMaxLines)
            {
                File.WriteAllLines(settings.LogFileName, lines.Skip(lines.Length - settings.LogMaxLines));
            }
        }
    }
}
