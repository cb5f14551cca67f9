/*
 * With level Info and a three-line limit, debug lines must be absent, and repeated calls must
 * leave only the newest three lines, ending with the work order line.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace ManagedCSharp.Tests
{
    public class LogTests
    {
        [Fact]
        public void WritesAtOrAboveTheSeverityLevelAndKeepsTheLineLimit()
        {
            string file = Host.Settings("Log_SeverityLevel", "Info", "Log_MaxLines", "3");

            ManagedClass.IsJobValid(file, "10001", "1");
            string[] lines = File.ReadAllLines(file + ".log");
            Assert.Contains(lines, l => l.Contains("[Info] Read settings from xml file -> SUCCESS"));
            Assert.DoesNotContain(lines, l => l.Contains("[Debug]"));

            // Two more calls write more than three lines, so OCPLog's trim must have cut the
            // oldest.
            ManagedClass.IsJobValid(file, "10001", "1");
            ManagedClass.IsJobValid(file, "10001", "1");
            lines = File.ReadAllLines(file + ".log");
            Assert.Equal(3, lines.Length);
            Assert.Contains("IsJobValid: WorkOrdernr[WB10001]", lines.Last());
        }
    }
}
