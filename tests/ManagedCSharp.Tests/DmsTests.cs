/*
 * End-to-end tests of both library calls. Each test builds settings through Host, then checks the
 * returned code and, for forwards, the newest line of run/transactions.jsonl or the log beside the
 * settings file. Work orders 10001 to 10003 are expected to be known to the DMS, and 4711 not.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ManagedCSharp.Tests
{
    public class DmsTests
    {
        [Fact]
        public void IsJobValidAnswersWhetherTheDmsKnowsTheWorkOrder()
        {
            string file = Host.Settings();
            Assert.Equal(1, ManagedClass.IsJobValid(file, "10001", "1"));
            Assert.Equal(1, ManagedClass.IsJobValid(file, "10003", "1"));
            Assert.Equal(0, ManagedClass.IsJobValid(file, "4711", "1"));
        }

        [Fact]
        public void ForwardTransactionPostsTheFilledBody()
        {
            string transNo = Guid.NewGuid().ToString("N");
            Assert.Equal(1, Host.Forward(Host.Settings(), transNo, "10002"));

            // Only the last stored line is read; it holds this test's body because parallel test
            // runs are switched off for the assembly.
            string line = Host.RunFile("transactions.jsonl").Last();
            Assert.DoesNotContain("%@", line);
            JObject body = JObject.Parse(line);
            Assert.Equal(transNo, (string)body["transaction_no"]);
            // The expected values follow from Host.Forward's fixed arguments: UserID 1044_77
            // splits at the underscore, RVolume 4.26 gives 42.60 dl, 4260.00 ml and 4.3 rounded,
            // DVolume 4.25 gives 42.50 dl, and CAS.15W40 splits at the dot.
            Assert.Equal("1044", (string)body["employee_number"]);
            Assert.Equal("77", (string)body["employee_number_2"]);
            Assert.Equal("42.60", (string)body["volume_dl"]);
            Assert.Equal("4260.00", (string)body["volume_ml"]);
            Assert.Equal("4.3", (string)body["volume_rounded"]);
            Assert.Equal("42.50", (string)body["dispensed_dl"]);
            Assert.Equal("2026-12-18 10:30:05", (string)body["date"]);
            // The expected Unix time comes from the same local time, so the check holds in any
            // time zone.
            long unixTime = new DateTimeOffset(new DateTime(2026, 12, 18, 10, 30, 5, DateTimeKind.Local)).ToUnixTimeSeconds();
            Assert.Equal(unixTime.ToString(CultureInfo.InvariantCulture), (string)body["unix_time"]);
            Assert.Equal("CAS", (string)body["part_prefix"]);
            Assert.Equal("15W40", (string)body["part_no"]);
            Assert.Equal("352", (string)body["day_of_year"]);
        }

        [Fact]
        public void ConfiguredHeadersAreSentOnceWithTheAccessTokenFilledIn()
        {
            string headers = "Authorization: Bearer %@AT\nX-Access-Token: %@AT\nUser-Agent: OCP/1.0";
            string file = Host.Settings("IsJobValid_Headers", headers, "ForwardTransaction_Headers", headers);
            Assert.Equal(1, Host.Forward(file, Guid.NewGuid().ToString("N"), "10001"));

            string log = File.ReadAllText(file + ".log");
            // One forward must log exactly two blocks of these headers, each with %@AT replaced by
            // a 32-digit lowercase hex token, so a repeated or unfilled header changes the count.
            Assert.Equal(2, Regex.Matches(log, "\nX-Access-Token: [0-9a-f]{32}\nUser-Agent: OCP/1.0\n").Count);
        }

        [Fact]
        public void RequestsCarryTheAccessTokenFromTheTokenRequest()
        {
            Assert.Equal(1, ManagedClass.IsJobValid(Host.Settings("Token_Activated", "1"), "10001", "1"));
            // The same known work order is expected to fail without token activation, or with a
            // client secret the DMS rejects.
            Assert.Equal(0, ManagedClass.IsJobValid(Host.Settings("Token_Activated", "0"), "10001", "1"));
            Assert.Equal(0, ManagedClass.IsJobValid(Host.Settings("Custom_ClientSecret", "57f6e6b6e6"), "10001", "1"));
        }

        [Fact]
        public void ForwardTransactionErrorPaths()
        {
            int stored = Host.RunFile("transactions.jsonl").Length;
            string file = Host.Settings("OCPmail_Activated", "0");
            Assert.Equal(1, Host.Forward(file, "B1", "99999"));
            Assert.Equal(0, Host.Forward(file, "U1", "4711"));
            // A missing settings file gives 3 from ForwardTransaction but 0 from IsJobValid.
            Assert.Equal(3, Host.Forward("/nonexistent/settings.xml", "N1", "10001"));
            Assert.Equal(0, ManagedClass.IsJobValid("/nonexistent/settings.xml", "10001", "1"));
            Assert.Equal(0, Host.Forward(Host.Settings("OCPmail_Activated", "0", "ForwardTransaction_Body", "{\"v\":\"%@8dx\"}"), "F1", "10001"));
            // The stored line count must not change, so none of these calls may leave a body in
            // the transactions file.
            Assert.Equal(stored, Host.RunFile("transactions.jsonl").Length);
        }
    }
}
