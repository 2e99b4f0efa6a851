/*
 * Runs the ESTIP maintenance pass on the ESTIP database: it refreshes DCIS data, drops dead
 * similarity links, rebuilds all links and then reruns the business rule checks over every
 * project. A step that catches an error leaves the log tail in devMessage, and that decides
 * whether developers get an email at the end.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Globalization;

namespace stip_portal
{
    class Program
    {
        /// <summary>
        /// Empty means a clean run. Main, RefreshData and EmailHandler each set it to the last 50
        /// log lines when they catch an exception.
        /// </summary>
        public static string devMessage;

        static void Main(string[] args)
        {
            DateTime start = DateTime.Now;
            devMessage = string.Empty;
            try
            {
                DbDef dbDef = new DbDef("ESTIP");
                dbDef.Open();
                RefreshData refreshData = new RefreshData();
                Logger.WriteLine("Beginning DCIS refresh...", false);
                // The refresh catches its own errors, so the similarity and rule steps below still
                // run after a failed refresh.
                refreshData.Do_dcis_refresh(dbDef.Con);
                Logger.WriteLine("DCIS refresh completed.", false);
                SimilarFinder similarFinder = new SimilarFinder();
                Logger.WriteLine("Beginning DCIS project similarity finding...", false);
                similarFinder.DeleteDeadLinks(dbDef.Con);       // remove orphaned but now old records from DCIS
                similarFinder.GetLinks(dbDef.Con, 0, 0, 0, -1L, 1);     // process everything, not just data that's changed
                Logger.WriteLine("DCIS project similarity finding completed.", false);
                Project project = new Project();
                Logger.WriteLine("Beginning business rule checks...", false);
                project.BusRuleCheck(dbDef.Con, 1, -1L, -1L, -1L, -1, -1L);                // check everything, not just projects that changed due to DCIS refresh
                Logger.WriteLine("Business rule checks completed.", false);
                dbDef.Close();
                TimeSpan duration = DateTime.Now.Subtract(start);
                Logger.WriteLine("Total Duration: " + StringTools.TsToString(duration, "G"), false);
            }
            catch (Exception ex)
            {
                Logger.WriteError(ex);
                devMessage = Logger.ReadLines(50);
            }
            if (devMessage != string.Empty)
            {
                // DEVEMAIL is a comma-separated list whose entries use SendMail's address|name
                // form. CRLF breaks become <br> because the body is HTML.
                EmailHandler.SendMail(
                    ConfigurationManager.AppSettings["DEVEMAIL"].ToString(CultureInfo.InvariantCulture).Split(','),
                    "ESTIP Service Errors",
                    string.Format("Last 50 lines from log file:<br><br>{0}",
                    devMessage.Replace("\r\n", "<br>")));
            }
        }
    }
}
