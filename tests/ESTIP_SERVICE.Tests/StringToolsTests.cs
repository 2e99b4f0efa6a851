/*
 * Pins the formatting helpers in StringTools: CSJ padding and dashes, the two HTML cells built
 * from a bus rule list, TimeSpan text with days folded into hours, and area names read from
 * TBL_REF_AREA.
 */
using System;
using Xunit;

namespace stip_portal
{
    public class StringToolsTests
    {
        [Fact]
        public void FormatCSJ_pads_to_nine_digits_and_dashes()
        {
            Assert.Equal("0912-01-123", StringTools.FormatCSJ("091201123"));
            // Numbers and DBNull follow the same path as strings: 12345 pads to 000012345 and
            // splits 4-2-3, and DBNull acts as zero.
            Assert.Equal("0000-12-345", StringTools.FormatCSJ(12345));
            Assert.Equal("0000-00-000", StringTools.FormatCSJ(DBNull.Value));
        }

        [Fact]
        public void GetBusRuleNames_renders_both_cells()
        {
            // Rules 0 and 4 land in the first cell and rule 8 in the second. An empty list gives
            // two cells holding only a non-breaking space.
            Assert.Equal("<td class=\"ep eb\"><span class=\"ebh\">Cost</span>,<span class=\"ebm\">Phase</span></td><td class=\"ep eb\"><span class=\"ebl\">Limits</span></td>",
                StringTools.GetBusRuleNames("0,4,8"));
            Assert.Equal("<td class=\"ep eb\">&nbsp;</td><td class=\"ep eb\">&nbsp;</td>", StringTools.GetBusRuleNames(""));
        }

        [Fact]
        public void TsToString_counts_the_days_as_hours()
        {
            var span = new TimeSpan(1, 2, 3, 4, 500);
            // One day and 2 hours becomes 26 hours. Both c and C drop the fraction and leave hours
            // unpadded (2:03:04), while G keeps seven fraction digits.
            Assert.Equal("26:03:04", StringTools.TsToString(span, "c"));
            Assert.Equal("2:03:04", StringTools.TsToString(span.Subtract(TimeSpan.FromDays(1)), "C"));
            Assert.Equal("26:03:04.5000000", StringTools.TsToString(span, "G"));
        }

        [Fact]
        public void GetAreaName_adds_the_area_type()
        {
            // The last argument picks the form of the name: 1 gives a short name with a D- or M-
            // prefix by area type, 2 and 3 add a suffix or spell it out. A name already ending in
            // MPO is not extended, and an unknown id gives an empty string.
            Db.Reset("INSERT INTO TBL_REF_AREA VALUES (14, 'AUSTIN', 1), (31, 'CAPITAL AREA', 2), (32, 'ALAMO AREA MPO', 2)");
            using (var con = Db.Open())
            {
                Assert.Equal("D-AUSTIN", StringTools.GetAreaName(con, 14, 1));
                Assert.Equal("AUSTIN DISTRICT", StringTools.GetAreaName(con, 14, 3));
                Assert.Equal("M-CAPITAL AREA", StringTools.GetAreaName(con, 31, 1));
                Assert.Equal("CAPITAL AREA MPO", StringTools.GetAreaName(con, 31, 2));
                Assert.Equal("CAPITAL AREA METROPOLITAN PLANNING ORGANIZATION", StringTools.GetAreaName(con, 31, 3));
                Assert.Equal("ALAMO AREA MPO", StringTools.GetAreaName(con, 32, 3));
                Assert.Equal("", StringTools.GetAreaName(con, 99, 1));
            }
        }
    }
}
