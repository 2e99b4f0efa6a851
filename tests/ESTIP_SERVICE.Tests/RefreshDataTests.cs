/*
 * Tests RefreshData.Do_dcis_refresh. It rebuilds TBL_MAIN_DCIS and its TBL_FUNDING rows from the
 * TXDB22 PROJECT and FUNDING tables, then ties TIP rows to DCIS rows with the same CSJ. Progress
 * and failures go to Program.devMessage, which both tests clear first and inspect afterwards.
 */
using Xunit;

namespace stip_portal
{
    public class RefreshDataTests
    {
        // TXDB22 holds a new project (1001) and a changed one (1002); 1003 is gone from it
        private const string Seed =
            "INSERT INTO TXDB22.PROJECT (ISN, CSJ, DISTRICT_ID, LIMITS_FROM, DESCRIPTION, EST_COST, LET_DATE) VALUES"
            + " (1001, '000001001', 14, 'SH 130', 'NEW TOLL LANES', 5000000, '2026-10-15'), (1002, '000001002', 14, 'FM 812', 'RESURFACE AND WIDEN', 70000, '2027-03-01');"
            + " INSERT INTO TXDB22.FUNDING (ISN, FUNDING_CATEGORY, FEDERAL_COST) VALUES (1001, '12', 4000000), (1001, '3C', 1000000), (1003, 'X', 5);"
            + " INSERT INTO TBL_MAIN_DCIS (ID, ISN, CSJ, DESCRIPTION) VALUES (51, 1002, '000001002', 'RESURFACE'), (52, 1003, '000001003', 'GONE');"
            + " INSERT INTO TBL_FUNDING (TABLE_NAME, PROJECT_ID, ROW_NO, CATEGORY_ID) VALUES ('TBL_MAIN_DCIS', 52, 1, 2);"
            + " INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, CSJ) VALUES (61, 0, '000001001'), (62, 0, '000009999');";

        [Fact]
        public void Do_dcis_refresh_follows_TXDB22_and_links_by_CSJ()
        {
            Db.Reset(Seed);
            Program.devMessage = string.Empty;
            using (var con = Db.Open())
            {
                new RefreshData().Do_dcis_refresh(con);
            }
            Assert.Equal(string.Empty, Program.devMessage);
            // 1001 is inserted, 1002 is updated and 1003 is removed. AREA_ID comes from
            // DISTRICT_ID and TPC from EST_COST. TIP_FY is 2027 for both projects, so a let date
            // in October already counts toward the next year.
            Assert.Equal("1001:NEW TOLL LANES:14:5000000.00:2027:0,1002:RESURFACE AND WIDEN:14:70000.00:2027:0",
                Db.Query("SELECT GROUP_CONCAT(CONCAT_WS(':', ISN, DESCRIPTION, AREA_ID, TPC, TIP_FY, PROJECT_TYPE) ORDER BY ISN) FROM TBL_MAIN_DCIS"));
            // Funding rows are numbered per project from 1, and CATEGORY_ID is taken from
            // FUNDING_CATEGORY ('12' gives 12, '3C' gives 3). The funding row for 1003 has no
            // project and is not copied.
            Assert.Equal("1001:1:12:12:4000000.00,1001:2:3C:3:1000000.00",
                Db.Query("SELECT GROUP_CONCAT(CONCAT_WS(':', D.ISN, F.ROW_NO, F.FUNDING_CATEGORY, F.CATEGORY_ID, F.FEDERAL_COST) ORDER BY F.ROW_NO) FROM TBL_FUNDING F JOIN TBL_MAIN_DCIS D ON D.ID = F.PROJECT_ID"));
            // Funding that belonged to the removed DCIS row 52 is deleted with it.
            Assert.Equal("0", Db.Query("SELECT COUNT(*) FROM TBL_FUNDING WHERE PROJECT_ID = 52"));
            // Only TIP 61 has a CSJ present in TXDB22. TIP 62 keeps a null DCIS_ID and drops out
            // of Ties.
            Assert.Equal(Db.Query("SELECT CONCAT('61>', ID) FROM TBL_MAIN_DCIS WHERE ISN = 1001"), Db.Query(Db.Ties));
        }

        [Fact]
        public void Do_dcis_refresh_logs_a_failing_procedure_and_keeps_the_log_lines()
        {
            // Hiding TXDB22.FUNDING makes the funding procedure fail partway through. The finally
            // block restores the table so later tests find it.
            Db.Reset(Seed + " RENAME TABLE TXDB22.FUNDING TO TXDB22.FUNDING_GONE;");
            Program.devMessage = string.Empty;
            try
            {
                using (var con = Db.Open())
                {
                    new RefreshData().Do_dcis_refresh(con);
                }
            }
            finally
            {
                Db.Query("RENAME TABLE TXDB22.FUNDING_GONE TO TXDB22.FUNDING");
            }
            Assert.Contains("Running stored procedure: InsertFundingRowsfromTXDB22\r\n", Program.devMessage);
            Assert.Contains("Error refreshing DCIS data\r\n", Program.devMessage);
            Assert.Contains("SqlException", Program.devMessage);
            // After the failure no later step runs: the category step must not appear after the
            // last mention of the funding procedure.
            Assert.DoesNotContain("Running stored procedure: GetCategoryIDforfundingtable", Program.devMessage.Substring(Program.devMessage.LastIndexOf("InsertFundingRowsfromTXDB22")));
        }
    }
}
