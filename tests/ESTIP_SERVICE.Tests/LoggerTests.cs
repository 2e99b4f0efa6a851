/*
 * Exercises Logger against its log file. Each write becomes a line with a tab before the text, and
 * ReadLines(n) returns the last n lines joined with CRLF, oldest first.
 */
using System;
using System.IO;
using Xunit;

namespace stip_portal
{
    public class LoggerTests
    {
        [Fact]
        public void ReadLines_returns_the_last_lines_in_order()
        {
            var mark = Guid.NewGuid().ToString("N");
            for (var i = 1; i <= 60; i++)
            {
                Logger.WriteLine(mark + " " + i);
            }
            var lines = Logger.ReadLines(50).Split(new[] { "\r\n" }, StringSplitOptions.None);
            Assert.Equal(50, lines.Length);
            Assert.EndsWith("\t" + mark + " 11", lines[0]);
            Assert.EndsWith("\t" + mark + " 60", lines[49]);
        }

        [Fact]
        public void WriteError_logs_the_calling_method_and_the_exception()
        {
            // The line has to name this test method, so Logger must find its caller itself rather
            // than be told.
            Logger.WriteError(new InvalidOperationException("broken job"));
            Assert.EndsWith("Error in " + GetType().FullName + ".WriteError_logs_the_calling_method_and_the_exception: System.InvalidOperationException: broken job",
                Logger.ReadLines(1));
        }
    }
}
