/*
 * Runs the bus rule procedure through Project.BusRuleCheck and reads back
 * TBL_MAIN.BUS_RULE_VIOLATIONS, a comma list of rule numbers that StringTools.GetBusRuleNames
 * turns into HTML.
 */
using Xunit;

namespace stip_portal
{
    public class ProjectTests
    {
        [Fact]
        public void BusRuleCheck_stores_the_rules_broken_against_the_linked_DCIS_project()
        {
            Db.Reset("INSERT INTO TBL_MAIN_DCIS (ID, TPC, LIMITS_FROM, LIMITS_TO, DESCRIPTION, PHASE_ID_LIST) VALUES (11, 1200, 'SH 71', 'FM 973', 'ADD SHOULDERS', '1,2');"
                + " INSERT INTO TBL_MAIN (ID, PROJECT_TYPE, DCIS_ID, TPC, LIMITS_FROM, LIMITS_TO, DESCRIPTION, PHASE_ID_LIST) VALUES"
                + " (1, 0, 11, 1000, 'SH 71', 'FM 1100', 'ADD SHOULDERS', '1,2'), (2, 1, NULL, 5, 'A', 'B', 'C', '1');");
            using (var con = Db.Open())
            {
                // Limited to project 2, which has no DCIS link; it gets an empty list. Project 1
                // stays NULL, so it drops out of the concatenation and only "2:" remains.
                new Project().BusRuleCheck(con, 1, -1L, -1L, -1L, -1, 2L);
                Assert.Equal("2:", Db.Query("SELECT GROUP_CONCAT(CONCAT(ID, ':', BUS_RULE_VIOLATIONS)) FROM TBL_MAIN"));
                new Project().BusRuleCheck(con, 1, -1L, -1L, -1L, -1, -1L);
            }
            // Project 1 differs from DCIS 11 in TPC (1000 against 1200) and LIMITS_TO, which gives
            // rules 0 and 2. Its identical phase list adds nothing.
            Assert.Equal("1:0,2,2:", Db.Query("SELECT GROUP_CONCAT(CONCAT(ID, ':', BUS_RULE_VIOLATIONS) ORDER BY ID) FROM TBL_MAIN"));
            Assert.StartsWith("<td class=\"ep eb\"><span class=\"ebh\">Cost</span>,<span class=\"ebl\">Limits</span></td>",
                StringTools.GetBusRuleNames(Db.Query("SELECT BUS_RULE_VIOLATIONS FROM TBL_MAIN WHERE ID = 1")));
        }
    }
}
