/*
 * Runs the built ESTIP_SERVICE.exe under mono as a separate process. The seed has one TIP highway
 * project and one TXDB22 project with the same CSJ. The test then checks the whole nightly chain:
 * the DCIS copy exists, the link was found and applied, bus rules were checked, and no mail was
 * sent.
 */
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace stip_portal
{
    public class ProgramTests
    {
        [Fact]
        public void The_nightly_run_refreshes_links_and_checks_without_mailing()
        {
            Db.Reset("INSERT INTO TXDB22.PROJECT (ISN, CSJ, DISTRICT_ID, LIMITS_FROM, LIMITS_TO, DESCRIPTION, EST_COST) VALUES (1001, '000001001', 14, 'SH 130', 'FM 812', 'NEW TOLL LANES', 5000000);"
                + " INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, AREA_ID, CSJ, LIMITS_FROM, LIMITS_TO, DESCRIPTION, TPC) VALUES (61, 0, 14, '000001001', 'SH 130', 'FM 812', 'NEW TOLL LANES', 4000000);");
            var mailLog = Path.Combine(Db.Root, "stubs", "mail.log");
            // The mail log is shared, so the test counts messages before the run and compares the
            // count afterwards instead of expecting an empty log.
            var mails = Regex.Matches(File.ReadAllText(mailLog), "MESSAGE FOLLOWS").Count;

            var service = Process.Start(new ProcessStartInfo("mono", Path.Combine(Db.Root, "src/ESTIP_SERVICE/bin/Debug/net48/ESTIP_SERVICE.exe")) { UseShellExecute = false, RedirectStandardOutput = true });
            // Reading all output before WaitForExit keeps a full stdout pipe from blocking the
            // child process.
            var output = service.StandardOutput.ReadToEnd();
            service.WaitForExit();

            // The output must end with the duration line, and the run must take under a minute.
            Assert.Matches(@"\tTotal Duration: 0:00:\d\d\.\d{7}\n$", output);
            Assert.DoesNotContain("Error", output);
            Assert.Equal("1", Db.Query("SELECT COUNT(*) FROM TBL_MAIN_DCIS WHERE ISN = 1001"));
            // RIGHT_ID is a generated DCIS row id, so the query maps it back to its ISN to get a
            // fixed string.
            Assert.Equal("61>1001:100.000:1001:1", Db.Query(Db.Links.Replace("'>', RIGHT_ID", "'>', (SELECT ISN FROM TBL_MAIN_DCIS WHERE ID = RIGHT_ID)")));
            Assert.Equal("0", Db.Query("SELECT BUS_RULE_VIOLATIONS FROM TBL_MAIN"));
            Assert.Equal(mails, Regex.Matches(File.ReadAllText(mailLog), "MESSAGE FOLLOWS").Count);
        }
    }
}
