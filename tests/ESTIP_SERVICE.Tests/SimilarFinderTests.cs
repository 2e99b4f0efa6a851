/*
 * Seeds TIP rows in TBL_MAIN and DCIS rows in TBL_MAIN_DCIS, runs SimilarFinder, and compares
 * TBL_SIMILAR_LINKS and the TBL_MAIN ties as flat strings. The expected scores pin several rules.
 * For highway, a DCIS row goes to at most one TIP row, a shared CSJ scores 100, and the revision
 * date counts. For transit, several candidates per TIP row are stored and only some are applied.
 * Temp runs match against TBL_MAIN_TEMP instead.
 */
using Xunit;

namespace stip_portal
{
    public class SimilarFinderTests
    {
        // Highway projects in area 1. TIP 1 is DCIS 11 but for one letter of 20 in its description; TIP 2 has the CSJ of
        // DCIS 12; TIP 3 is like none; TIPs 4 and 5 are both close to DCIS 13, 4 the closer
        private const string Highway =
            "INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, AREA_ID, CSJ, LIMITS_FROM, LIMITS_TO, DESCRIPTION, TPC) VALUES"
            + " (1, 0, 1, '000000001', 'FM 1325', 'SH 45', 'WIDEN MAIN TO 4 LANE', 1000), (2, 0, 1, '000000002', 'IH 35', 'US 183', 'ADD RAMPS', 500),"
            + " (3, 0, 1, '000000003', 'LOOP 1', 'RM 620', 'BRIDGE REPLACEMENT AT CREEK', 9000000), (4, 0, 1, '000000004', 'SH 71', 'FM 973', 'ADD SHOULDERS ON SH 71', 2000),"
            + " (5, 0, 1, '000000005', 'SH 71', 'FM 973', 'ADD SHOULDER ON SH 71', 2000);"
            + " INSERT INTO TBL_MAIN_DCIS (ID, ISN, PROJECT_TYPE, AREA_ID, CSJ, LIMITS_FROM, LIMITS_TO, DESCRIPTION, TPC) VALUES"
            + " (11, 101, 0, 1, '000000011', 'FM 1325', 'SH 45', 'WIDEN MAIN TO 4 LANS', 1000), (12, 102, 0, 1, '000000002', 'US 290', 'SH 130', 'NEW INTERCHANGE', 80000),"
            + " (13, 103, 0, 1, '000000013', 'SH 71', 'FM 973', 'ADD SHOULDERS ON SH 71', 2000);";

        [Fact]
        public void GetLinks_keeps_the_best_match_of_78_percent_or_more_and_applies_it()
        {
            Db.Reset(Highway);
            using (var con = Db.Open())
            {
                new SimilarFinder().GetLinks(con, 0, 0, 0, -1L, 1);
            }
            // TIP 1 links to DCIS 11 despite the one-letter difference. TIP 2 links to DCIS 12 at
            // 100 on CSJ alone, although its limits and text differ. DCIS 13 goes to the identical
            // TIP 4 (94.792) rather than TIP 5. TIP 3 gets nothing, and every kept link is applied
            // into DCIS_ID.
            Assert.Equal("1>11:94.271:101:1,2>12:100.000:102:1,4>13:94.792:103:1", Db.Query(Db.Links));
            Assert.Equal("1>11,2>12,4>13", Db.Query(Db.Ties));
        }

        [Fact]
        public void GetLinks_scores_the_same_revision_date_above_one_30_days_off()
        {
            Db.Reset("INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, AREA_ID, CSJ, DESCRIPTION, REVISION_DATE) VALUES (51, 0, 1, '000000051', 'ADD RAMPS', '2026-03-31');"
                + " INSERT INTO TBL_MAIN_DCIS (ID, ISN, PROJECT_TYPE, AREA_ID, CSJ, DESCRIPTION, REVISION_DATE) VALUES"
                + " (53, 153, 0, 1, '000000053', 'ADD RAMPS', '2026-03-31'), (54, 154, 0, 1, '000000054', 'ADD RAMPS', '2026-03-01');");
            using (var con = Db.Open())
            {
                new SimilarFinder().GetLinks(con, 0, 0, 0, -1L, 1);
            }
            // Both DCIS rows have the same text. Only 53, with the same revision date, is kept, at
            // 94.792, the same score the identical TIP 4 and DCIS 13 pair reaches above.
            Assert.Equal("51>53:94.792:153:1", Db.Query(Db.Links));
        }

        [Fact]
        public void GetLinks_for_transit_stores_each_project_s_candidates_under_that_project()
        {
            Db.Reset("INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, AREA_ID, DESCRIPTION) VALUES (21, 1, 1, 'BUS SHELTERS ON ROUTE 7'), (22, 1, 1, 'PARATRANSIT VANS FOR SENIORS');"
                + " INSERT INTO TBL_MAIN_DCIS (ID, ISN, PROJECT_TYPE, AREA_ID, DESCRIPTION) VALUES (31, 131, 1, 1, 'BUS SHELTERS ON ROUTE 7'), (32, 132, 1, 1, 'PARATRANSIT VANS FOR SENIORS');");
            using (var con = Db.Open())
            {
                new SimilarFinder().GetLinks(con, 1, 0, 0, -1L, 1);
            }
            // TIP 21 keeps both candidates; the weaker one, at 74.221, is stored unapplied. DCIS
            // 32 is applied to TIP 22, whose text matches it exactly, and not to TIP 21.
            Assert.Equal("21>31:82.301:131:0,21>32:74.221:132:0,22>32:82.301:132:1", Db.Query(Db.Links));
        }

        [Fact]
        public void GetLinks_against_new_projects_keeps_to_the_temp_limit()
        {
            // The temp copies of TIPs 1 and 4 get IDs 41 and 44, TEMP_IDs 7 and 8, and CSJs '11'
            // and '14', so only text, limits and cost can match.
            Db.Reset(Highway + " INSERT INTO TBL_MAIN_TEMP (ID, TEMP_ID, PROJECT_TYPE, AREA_ID, CSJ, LIMITS_FROM, LIMITS_TO, DESCRIPTION, TPC)"
                + " SELECT ID + 40, IF(ID = 1, 7, 8), PROJECT_TYPE, AREA_ID, CONCAT('1', ID), LIMITS_FROM, LIMITS_TO, DESCRIPTION, TPC FROM TBL_MAIN WHERE ID IN (1, 4);");
            using (var con = Db.Open())
            {
                new SimilarFinder().GetLinks(con, 0, 1, 2, 7L, 1);
            }
            // TIP 1 links to temp row 41 at 95.146 with no ISN, and row 44 falls outside TEMP_ID
            // 7. A temp link sets no DCIS_ID, so Ties stays empty.
            Assert.Equal("1>41:95.146:-:1", Db.Query(Db.Links));
            Assert.Equal("", Db.Query(Db.Ties));
        }

        [Fact]
        public void DeleteDeadLinks_drops_links_whose_rows_are_gone()
        {
            // Link 1 points at the deleted DCIS 11, link 9 starts from a TIP id with no row, and
            // link 4 targets a temp row 44 that does not exist. Only link 2 has both ends.
            Db.Reset(Highway + " INSERT INTO TBL_SIMILAR_LINKS VALUES (1, 'TBL_MAIN_DCIS', 11, 92, 101, 1), (2, 'TBL_MAIN_DCIS', 12, 100, 102, 1),"
                + " (9, 'TBL_MAIN_DCIS', 13, 90, 103, 1), (4, 'TBL_MAIN_TEMP', 44, 90, NULL, 1); DELETE FROM TBL_MAIN_DCIS WHERE ID = 11;");
            using (var con = Db.Open())
            {
                new SimilarFinder().DeleteDeadLinks(con);
            }
            Assert.Equal("2>12:100.000:102:1", Db.Query(Db.Links));
        }
    }
}
