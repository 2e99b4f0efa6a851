/*
 * Checks EmailHandler.SendMail against the mail.log written by the mail stub under the repository
 * root. Address entries take the form address|display name, and a malformed entry makes SendMail
 * return false and report through Program.devMessage.
 */
using System;
using System.IO;
using Xunit;

namespace stip_portal
{
    public class EmailHandlerTests
    {
        [Fact]
        public void SendMail_sends_html_to_each_address_as_bcc()
        {
            // A fresh tag keeps these addresses and this subject apart from entries that other
            // runs left in the same log.
            var mark = Guid.NewGuid().ToString("N");
            Assert.True(EmailHandler.SendMail(new[] { "a" + mark + "@mail.example|Dev A", "b" + mark + "@mail.example|Dev B" }, "Errors " + mark, "<b>log</b><br>lines"));
            var mail = File.ReadAllText(Path.Combine(Db.Root, "stubs", "mail.log"));
            Assert.Contains("recip: a" + mark + "@mail.example", mail);
            Assert.Contains("recip: b" + mark + "@mail.example", mail);
            Assert.Contains("Subject: Errors " + mark + "\nPriority: normal\nMIME-Version: 1.0\nContent-Type: text/html; charset=us-ascii", mail);
            Assert.Contains("\n<b>log</b><br>lines\n", mail);
        }

        [Fact]
        public void SendMail_logs_the_error_and_returns_false_on_a_bad_address()
        {
            Program.devMessage = string.Empty;
            // With no '|' part the display name lookup runs past the split array, so SendMail has
            // to catch the IndexOutOfRangeException and return false.
            Assert.False(EmailHandler.SendMail(new[] { "no-display-name@mail.example" }, "Errors", "body"));
            Assert.Contains("Error sending mail", Program.devMessage);
            Assert.Contains("IndexOutOfRangeException", Program.devMessage);
        }
    }
}
