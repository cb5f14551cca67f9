/*
 * Checks the warning mail for a failed forward, read from run/smtp.log, where each message follows
 * a separator line. No mail is expected when OCPmail_Activated is 0. Otherwise one is expected,
 * with the configured recipients, the work order in the subject and a Base64 body describing the
 * transaction and the DMS error.
 */
using System;
using System.Linq;
using System.Text;
using Xunit;

namespace ManagedCSharp.Tests
{
    public class MailTests
    {
        private static string[] Mails()
        {
            return string.Join("\n", Host.RunFile("smtp.log")).Split(new[] { "---------- MESSAGE FOLLOWS ----------" }, StringSplitOptions.RemoveEmptyEntries);
        }

        [Fact]
        public void AFailedForwardMailsAWarningOnlyWhenActivated()
        {
            int sent = Mails().Length;
            Assert.Equal(0, Host.Forward(Host.Settings("OCPmail_Activated", "0"), "M0", "4711"));
            Assert.Equal(sent, Mails().Length);

            Assert.Equal(0, Host.Forward(Host.Settings(), "M1", "4712", "OIL-5W30"));
            string[] mails = Mails();
            Assert.Equal(sent + 1, mails.Length);
            // Headers and body split at the first blank line; the end marker is removed before
            // Base64 decoding, and CRLF becomes LF before the comparison.
            string[] parts = mails.Last().Split(new[] { "\n\n" }, 2, StringSplitOptions.None);
            Assert.Contains("To: service@workshop.example, manager@workshop.example", parts[0]);
            Assert.Contains("Subject: Transaction for work order 4712 failed", parts[0]);
            string body = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1].Replace("------------ END MESSAGE ------------", "")));
            Assert.Equal("Work order 4712, job 2, user Kari Nordmann (1044): 4.26 of Engine oil (OIL-5W30) from reel R3 on 2026-12-18 10:30:05"
                + " was not accepted by the DMS: [] ForwardTransaction: Exception:\n Could not find service_order_id for WO [WB4712]\n", body.Replace("\r\n", "\n"));
        }
    }
}
