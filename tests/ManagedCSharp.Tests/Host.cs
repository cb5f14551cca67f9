/*
 * Calls the library as the host program does. Settings copies example/settings.xml to a temporary
 * file, replacing chosen parameters and moving the log beside it. Forward passes fixed transaction
 * values, and RunFile reads the shared run folder, whose newest lines other tests inspect;
 * parallel test runs are off for the whole assembly.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ManagedCSharp.Tests
{
    // Calls the library as the host program does, with settings made from example/settings.xml.
    public static class Host
    {
        public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);

        public static string Settings(params string[] nameValuePairs)
        {
            XDocument doc = XDocument.Load(Path.Combine(Root, "example", "settings.xml"));
            string path = Path.GetTempFileName();
            // Arguments come as name, value pairs, such as Settings("Log_MaxLines", "3"); each
            // name must match exactly one Parameter element, or Single throws.
            for (int i = 0; i < nameValuePairs.Length; i += 2)
            {
                doc.Root.Elements("Parameter").Single(p => (string)p.Element("ParameterName") == nameValuePairs[i])
                    .SetElementValue("ParameterValue", nameValuePairs[i + 1]);
            }
            // Each settings file gets its own log at its path plus ".log", which the tests read
            // back.
            doc.Root.Elements("Parameter").Single(p => (string)p.Element("ParameterName") == "Log_FileName")
                .SetElementValue("ParameterValue", path + ".log");
            doc.Save(path);
            return path;
        }

        public static int Forward(string settingsFile, string transNo, string wo, string fluidPartNo = "CAS.15W40")
        {
            return ManagedClass.ForwardTransaction(settingsFile, transNo, wo, "2", "1044_77", "Kari Nordmann", "R3", "S1", "T4",
                "Engine oil", fluidPartNo, "4.25", "4.26", "352", "2026", "26", "12", "18", "10", "30", "05");
        }

        public static string[] RunFile(string name)
        {
            string path = Path.Combine(Root, "run", name);
            return File.Exists(path) ? File.ReadAllLines(path) : new string[0];
        }

        private static string FindRoot(string dir)
        {
            // Climbs parent folders until one holds example/settings.xml; trimming the trailing
            // slash makes each step move up rather than return the same folder.
            return File.Exists(Path.Combine(dir, "example", "settings.xml")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
        }
    }
}
