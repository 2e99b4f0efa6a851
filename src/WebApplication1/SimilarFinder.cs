/*
 * Scores how closely rows returned by stored procedures match candidate rows, keeps at most one
 * confident candidate per slot, and writes the resulting links back through another stored
 * procedure. GetLinks loads a column table from GetColumnWeights into _oColumnWeights and reads
 * each row's paired L_ and R_ columns. It sums DGetColWeight results times each column's weight;
 * text columns use BRUL_Edit_Distance, which calls computeRow. Candidates gather in one ResultSet
 * per ISET slot, ordered by score, and are then cut below 78 and contested between slots before
 * being inserted. The connection must already be open, and DeleteDeadLinks runs last on it.
 */
namespace stip_portal
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.SqlClient;
    using System.Linq;

    /// <summary>
    /// Keeps only _oColumnWeights between calls, and each GetLinks call replaces it, so one
    /// instance can run GetLinks repeatedly.
    /// </summary>
    public class SimilarFinder
    {
        /// <summary>
        /// Each row is {column name, comparison type code passed to DGetColWeight, scale passed to
        /// DGetColWeight, weight multiplied onto the result}. GetColumnWeights sets it and the
        /// scoring loop in GetLinks reads it.
        /// </summary>
        private object[,] _oColumnWeights;

        // Calculate the edit distance between two strings.
        // Stops running once %lim% mismatches have been found.
        private int BRUL_Edit_Distance(string source, string target, int limit)
        {
            var sourceLength = source.Length;
            var targetLength = target.Length;

            // Initialize arrays
            int arrayLength = Math.Min(limit > 0 ? limit : int.MaxValue, Math.Max(sourceLength, targetLength)) + 1;

            // The current arrays hold this round's furthest rows: Right for diagonals delta +
            // offset and Left for delta - offset.
            int[] currentLeft = new int[arrayLength];
            int[] currentRight = new int[arrayLength];

            // last holds the previous round (one error fewer) and prior the round before it; the
            // three sets rotate at the end of each round.
            int[] lastRight = new int[arrayLength];
            int[] lastLeft = new int[arrayLength];
            int[] priorRight = new int[arrayLength];
            int[] priorLeft = new int[arrayLength];

            // The path must finish on diagonal delta, where row z == targetLength lines up with
            // index z + delta == sourceLength in the source.
            int delta = (sourceLength - targetLength);
            int maxDelta = Math.Abs(delta);

            // Every extra character of length needs one edit, so this many edits is unavoidable.
            // The int.MaxValue result makes the text score in DGetColWeight fall to 0.
            if (maxDelta > limit)
            {
                return int.MaxValue;
            }

            int offset;

            // Seeds the side the first round reads from. A value of -1 stands for nothing reached
            // yet, because computeRow adds 1 to knownAbove and knownRight.
            if (delta <= 0)
            {
                for (offset = 0; offset <= maxDelta; offset++)
                {
                    lastRight[offset] = ((maxDelta - offset) - 1);
                    priorRight[offset] = -1;
                }
            }
            else
            {
                for (offset = 0; offset <= maxDelta; offset++)
                {
                    lastLeft[offset] = -1;
                    priorLeft[offset] = -1;
                }
            }

            // Flips each round. On even rounds the outermost entries are reset before use and edp
            // starts at -1.
            bool fillEven = true;
            
            // Each round tries maxDelta total edits: first the diagonals on the right side, then
            // those on the left, then the main diagonal delta.
            while (true)
            {
                
                    // The number of right-side diagonals reachable this round. For delta 0 and
                    // maxDelta 2 it is 1.
                    offset = (maxDelta - delta) / 2;
                
                if (fillEven)
                {
                    lastRight[offset] = -1;
                }

                int ems = -1;

                // Works inward, giving diagonal delta + offset maxDelta - offset errors. ems hands
                // each result to the next inner diagonal as its knownRight.
                while (offset > 0)
                {
                    currentRight[offset] = ems = this.computeRow(
                         delta + offset, 
                         maxDelta - offset, 
                         source, 
                         target, 
                         priorRight[offset - 1], 
                         lastRight[offset], 
                         ems);
                    offset--;
                }

                // The number of left-side diagonals this round. For delta 0 and maxDelta 2 it is
                // also 1.
                offset = (maxDelta + delta) / 2;

                if (fillEven)
                {
                    lastLeft[offset] = ((maxDelta - delta) / 2) - 1;
                }

                // edp hands each left result inward as the next diagonal's knownLeft. On odd
                // rounds it starts from the right-side count instead of -1.
                int edp = (fillEven) ? -1 : (maxDelta - delta) / 2;

                while (offset > 0)
                {
                    currentLeft[offset] = edp = this.computeRow(
                        delta - offset, 
                        maxDelta - offset, 
                        source,
                        target, 
                        edp, 
                        lastLeft[offset], 
                        priorLeft[offset - 1]);
                    offset--;
                }

                // The main diagonal gets all maxDelta errors and draws on the innermost results
                // from both sides.
                int emp = this.computeRow(
                    delta, 
                    maxDelta, 
                    source, 
                    target, 
                    edp, 
                    lastLeft[0], 
                    ems);

                // Reaching the end of the target on diagonal delta means both strings are used up,
                // so maxDelta edits suffice and is the distance.
                if (emp == targetLength)
                {
                    break;
                }

                // One more edit is needed for the next round.
                maxDelta++;

                // Stops once the count passes limit. maxDelta < 0 catches the increment wrapping
                // when limit is int.MaxValue.
                if (maxDelta > limit || maxDelta < 0)
                {
                    break;
                }
                else
                {
                    // Stores the main diagonal's row at index 0 of both sides so the next round's
                    // neighbours can read it.
                    currentLeft[0] = currentRight[0] = emp;

                    // temp must capture the prior array before it is overwritten. The old prior
                    // arrays are reused as scratch, so nothing new is allocated per round.
                    int[] temp = null;

                    // swap arrays
                    temp = priorLeft;
                    priorLeft = lastLeft;
                    lastLeft = currentLeft;
                    currentLeft = temp;

                    temp = priorRight;
                    priorRight = lastRight;
                    lastRight = currentRight;
                    currentRight = temp;

                    fillEven = !fillEven;
                }
            }

            return maxDelta;
        }

        /// <summary>
        /// Returns the furthest target row z reachable on diagonal k with p errors, where b is read
        /// at z and a at z + k. The start is the best of knownAbove + 1, knownRight + 1 and
        /// knownLeft, and the loop then slides over matching characters. For "cat" vs "cut" with k
        /// 0 and p 0 it returns 1.
        /// </summary>
        private int computeRow(int k, int p, string a, string b, int knownLeft, int knownAbove, int knownRight)
        {
            int z = 0;
            // A diagonal more than p away from 0 cannot be reached with p edits, so it reports row
            // 0.
            if (Math.Abs(k) > p)
            {
                return 0;
            }

            if (p < 0)
            {
                return 0;
            }
            
            // With no errors the match must start at the first character, and neighbouring values
            // are ignored.
            if (p == 0)
            {
                z = 0;
            }
            else
            {
                z = Math.Max(Math.Max(knownAbove, knownRight) + 1, knownLeft);
            }
                
            // The bound keeps both b[z] and a[z + k] in range. The empty body is intended, since
            // the condition does the advancing.
            for (int max = Math.Min(b.Length, a.Length - k); z < max && b[z] == a[z + k]; z++)
            {
            }

            return z;
        }
        
        /// <summary>
        /// Returns a similarity for one column pair, mostly in 0..1, which GetLinks multiplies by
        /// the column weight. What scale means depends on type. Types 0 and 1 score 1 whatever the
        /// values.
        /// </summary>
        private decimal DGetColWeight(object lfield, object rfield, int type, decimal scale)
        {
            switch (type)
            {
                //boolean
                case 0:
                    return 1;

                //discretebit
                case 1:
                    return 1;

                //discrete
                case 2:
                    // Null, DBNull and 0 all become -1, so a missing value matches another missing
                    // value or a zero. For example, 0 vs DBNull scores 1. A value Convert.ToInt64
                    // cannot parse throws.
                    if (DBNull.Value.Equals(lfield) || lfield == null)
                    {
                        lfield = -1;
                    }
                    else if (Convert.ToInt64(lfield) == 0)
                    {
                        lfield = -1;
                    }


                    if (DBNull.Value.Equals(rfield) || rfield == null)
                    {
                        rfield = -1;
                    }
                    else if (Convert.ToInt64(rfield) == 0)
                    {
                        rfield = -1;
                    }

                    return (Convert.ToInt64(lfield) == Convert.ToInt64(rfield)) ? 1 : 0;

                //discretebits
                case 3:
                    // A blank string splits into one empty element, so two missing lists count one
                    // common item and score 1 / 1 = 1.
                    if (DBNull.Value.Equals(lfield))
                    {
                        lfield = "";
                    }

                    if (DBNull.Value.Equals(rfield))
                    {
                        rfield = "";
                    }

                    var larray = Convert.ToString(lfield).Split(',');
                    var rarray = Convert.ToString(rfield).Split(',');

                    // Counts matching pairs, so duplicates count more than once. "1,2,3" vs "2,3"
                    // gives 2 / 3 ≈ 0.667, while "1,1" vs "1,1" gives 4 / 2 = 2, which the clamp
                    // reduces to 1.
                    var common = larray.Sum(t => rarray.Count(t1 => t == t1));

                    return Math.Min(Math.Max((decimal)common / Math.Max(larray.Length, rarray.Length), 0), 1);

                //numeric
                case 4:
                    // An unboxing cast succeeds only for a boxed decimal. DBNull, or a number
                    // boxed as another type, throws and is treated as 0.
                    try
                    {
                        lfield = (decimal)lfield;
                    }
                    catch
                    {
                        lfield = 0M;
                    }

                    try
                    {
                        rfield = (decimal)rfield;
                    }
                    catch
                    {
                        rfield = 0M;
                    }

                    if (Convert.ToDecimal(lfield) == Convert.ToDecimal(rfield))
                    {
                        return 1;
                    }
                    else
                    {
                        // Divides the difference by the smaller value, floored at .01, times
                        // scale. 100 vs 120 with scale .5 gives 1 - 20/50 = 0.6. 0 vs 5 with scale
                        // 1 gives 5/0.01, which is capped at 1, so the score is 0.
                        return 1 - Math.Min(
                            Math.Abs((decimal)lfield - (decimal)rfield)
                                / 
                                (Math.Min(
                                    Math.Max((decimal)lfield, .01M), 
                                    Math.Max((decimal)rfield, .01M)) * scale)
                                , 1);
                    }

                //date
                case 5:
                    // A missing date becomes year 1. Two missing dates score 1, while one missing
                    // date against a current one is thousands of days off and scores 0.
                    if (DBNull.Value.Equals(lfield))
                    {
                        lfield = new DateTime(1, 1, 1);
                    }

                    if (DBNull.Value.Equals(rfield))
                    {
                        rfield = new DateTime(1, 1, 1);   
                    }

                    var dateDifference = ((DateTime)lfield).Subtract((DateTime)rfield).TotalDays;

                    // With scale 90, dates 45 days apart give 1 - 45/90 = 0.5, and 90 or more days
                    // apart give 0.
                    return 1 - Math.Min(Math.Abs((decimal)dateDifference) / scale, 1);

                //text
                case 6:
                    if (DBNull.Value.Equals(lfield))
                    {
                        lfield = "";
                    }

                    if (DBNull.Value.Equals(rfield))
                    {
                        rfield = "";
                    }

                    // The edit limit is the left length times scale, truncated: length 10 with
                    // scale .6 allows 6 edits. Past that the distance comes back as limit + 1 or
                    // int.MaxValue.
                    var editDistance = BRUL_Edit_Distance(
                        Convert.ToString(lfield), 
                        Convert.ToString(rfield), 
                        (int)(Convert.ToString(lfield).Length * scale));

                    // Normalised by the left length only, so swapping the fields can change the
                    // score. "cat" vs "cut" with scale .6 gives 1 - 1/3 ≈ 0.667. A huge distance
                    // goes negative and is floored to 0.
                    return 
                        Math.Max( 
                            1
                            - (decimal)editDistance / 
                                Math.Max(Convert.ToString(lfield).Length, 1),
                            0);

                //freetexton
                case 7:

                //freetext
                case 8:
                    // Types 7 and 8 share this exact-match test.
                    if (DBNull.Value.Equals(lfield))
                    {
                        lfield = "";
                    }

                    if (DBNull.Value.Equals(rfield))
                    {
                        rfield = "";
                    }
                    
                    // Equal strings score 1, except two blank values, which score scale as partial
                    // credit (0.6 or 0.5 in the tables). Any difference scores 0.
                    return Convert.ToString(lfield) == Convert.ToString(rfield)
                       ? (((string)lfield) == "" ? scale : 1)
                       : 0;
                // An unknown type code adds nothing to the row score.
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Chooses the column table for the project type and comparison direction and stores it in
        /// _oColumnWeights. A name ending in "##" stands for 20 numbered column pairs. A name
        /// ending in "##SUM" has that suffix and the preceding underscore removed before lookup.
        /// </summary>
        private object[,] GetColumnWeights(int type, int rtype)
        {
            switch (type)
            {
                case 0:
                    switch (rtype)
                    {
                        case 1:
                            // Used for highway type 0 with rtype 1. It adds MTP_REFERENCE and the
                            // pollutant columns to the rtype 0 table and gives CSJ a scale of 10,
                            // which type code 1 ignores.
                            this._oColumnWeights = new object[,]
                            {
                                {"PROJECT_TYPE",                0,  0.0M,   1M},
                                {"MPO_PROJECT_NUMBER",          7,  .6M,    10M},
                                {"COUNTY_ID",                   2,  0.0M,   2M},
                                {"AREA_ID",                     0,  0.0M,   0M},
                                {"HIGHWAY_ID",                  2,  0.0M,   3M},
                                {"CITY_ID",                     2,  0.0M,   1M},
                                {"LIMITS_FROM",                 6,  .6M,   10M},
                                {"LIMITS_TO",                   6,  .6M,   10M},
                                {"BEG_MILE_MARKER",             4,  1.0M,   1M},
                                {"END_MILE_MARKER",             4,  1.0M,   1M},
                                {"TIP_FY",                      2,  0.0M,   3M},
                                {"PHASE_ID_LIST",               3,  0.0M,   5M},
                                {"REVISION_DATE",               5,  90.0M,  2M},
                                {"PROJECT_SPONSOR",             6,  .6M,    4M},
                                {"DESCRIPTION",                 6,  .6M,   10M},
                                {"REMARKS",                     6,  .6M,    5M},
                                {"PROJECT_HISTORY",             6,  .6M,    5M},
                                {"TPC",                         4,  1.0M,   5M},
                                {"TOP_100_CONGESTED",           2,  0.0M,   1M},
                                {"TOLL",                        2,  0.0M,   1M},
                                {"TCM",                         2,  0.0M,   1M},
                                {"CATEGORY_ID_##",              2,  0.0M,   .05M},
                                {"FEDERAL_COST_##SUM",          4,  .5M,    1M},
                                {"STATE_COST_##SUM",            4,  .5M,    .5M},
                                {"REGIONAL_COST_##SUM",         4,  .5M,    .5M},
                                {"LOCAL_COST_##SUM",            4,  .5M,    .5M},
                                {"LOCAL_CONTRIBUTIONS_COST_##SUM", 4,  .5M, .5M},
                                {"CSJ",                         1,  10.0M,  10M},
                                {"MTP_REFERENCE",               6,  .6M,    2M},
                                {"NOX",                         4,  1.0M,   1M},
                                {"VOC",                         4,  1.0M,   1M},
                                {"PM10",                        4,  1.0M,   1M},
                                {"PM25",                        4,  1.0M,   1M},
                                {"CO",                          4,  1.0M,   1M}
                            };
                            break;

                        case 0:
                            // Used for highway type 0 with rtype 0.
                            this._oColumnWeights = new object[,]
                            {
                                { "PROJECT_TYPE",       0, 0.0M,   1M},
                                { "MPO_PROJECT_NUMBER", 7, 0.6M,   10M},
                                { "COUNTY_ID",          2, 0.0M,   2M},
                                { "AREA_ID",            0, 0.0M,   0M},
                                { "HIGHWAY_ID",         2, 0.0M,   3M},
                                { "CITY_ID",            2, 0.0M,   1M},
                                { "LIMITS_FROM",        6, 0.6M,   10M},
                                { "LIMITS_TO",          6, 0.6M,   10M},
                                { "BEG_MILE_MARKER",    4, 1.0M,   1M},
                                { "END_MILE_MARKER",    4, 1.0M,   1M},
                                { "TIP_FY",             2, 0.0M,   3M},
                                { "PHASE_ID_LIST",      3, 0.0M,   5M},
                                { "REVISION_DATE",      5, 90.0M,  2M},
                                { "PROJECT_SPONSOR",    6, 0.6M,   4M},
                                { "DESCRIPTION",        6, 0.6M,   10M},
                                { "REMARKS",            6, 0.6M,   5M},
                                { "PROJECT_HISTORY",    6, 0.6M,   5M},
                                { "TPC",                4, 1.0M,   5M},
                                { "TOP_100_CONGESTED",  2, 0.0M,   1M},
                                { "TOLL",               2, 0.0M,   1M},
                                { "TCM",                2, 0.0M,   1M},
                                { "CATEGORY_ID_##",     2, 0.0M,   .05M},
                                { "FEDERAL_COST_##SUM", 4, 0.5M,   1M},
                                { "STATE_COST_##SUM",   4, 0.5M,   .5M},
                                { "REGIONAL_COST_##SUM",4, 0.5M,   .5M},
                                { "LOCAL_COST_##SUM",   4, 0.5M,   .5M},
                                { "LOCAL_CONTRIBUTIONS_COST_##SUM", 4, 0.5M,   .5M},
                                { "CSJ",                1, 0.0M,   10M}
                            };
                            break;
                    }

                    break;

                case 1:
                    // Used for transit. Its weights add up to 113, the transit maxScore, so a row
                    // matching in every column scores exactly 100.
                    this._oColumnWeights = new object[,]
                    {
                        {"PROJECT_TYPE", 0, 0.0M, 0M},
                        {"CSJ", 1, 0.0M, 1M},
                        { "MPO_PROJECT_NUMBER", 8, 0.5M, 40M},
                        { "COUNTY_ID_LIST", 3, 0.0M, 2M},
                        { "AREA_ID", 0, 0.0M, 0M},
                        { "TIP_FY", 2, 0.0M, 3M},
                        { "PROJECT_SPONSOR", 6, 0.6M, 3M},
                        { "MTP_REFERENCE", 6, 0.6M, 2M},
                        { "DESCRIPTION", 6, 0.6M, 15M},
                        { "REMARKS", 6, 0.6M, 5M},
                        { "PROJECT_HISTORY", 6, 0.6M, 5M},
                        { "FTA_APPORTIONMENT_YEAR", 2, 0.0M, 3M},
                        { "TRANSIT_TYPE_ID_LIST", 3, 0.0M, 4M},
                        { "TRANSIT_RTD_ID", 2, 0.0M, 2M},
                        { "TRANSIT_SECTION_OTHER", 2, 0.0M, 2M},
                        { "TRANSIT_AMENDMENT_DATE", 5, 90.0M, 2M},
                        { "TRANSIT_AMENDMENT_ACTION", 6, 0.6M, 5M},
                        { "TRANSIT_CATEGORY_ID", 2, 0.0M, 3M},
                        { "TRANSIT_CATEGORY_IDN", 2, 0.0M, 1M},
                        { "TRANSIT_SUBCATEGORY_ID", 2, 0.0M, 1M},
                        { "TRANSIT_FEDERAL", 4, 1.0M, 2M},
                        { "TRANSIT_STATE_FUNDS", 4, 1.0M, 2M},
                        { "TRANSIT_OTHER_STATE_FUNDS", 4, 1.0M, 2M},
                        { "TRANSIT_OTHER_SOURCE_FUNDS", 4, 1.0M, 2M},
                        { "TRANSIT_YOE", 4, 1.0M, 3M},
                        { "TRANSIT_TRANS_DEV_CREDITS_REQUESTED", 4, 1.0M, 1M},
                        { "TRANSIT_TRANS_DEV_CREDITS_AWARDED", 4, 1.0M, 1M},
                        { "TRANSIT_TRANS_DEV_CREDITS_AWARDED_DATE", 5, 90.0M, 1M}
                    };
                    break;
            }

            // Type 0 with an rtype other than 0 or 1, or any other type, leaves the field
            // unchanged. The previous table, or null on a new instance, is then returned.
            return this._oColumnWeights;
        }

        /// <summary>
        /// Find links with similar projects already existing in the database.
        /// </summary>
        /// <param name="con">
        /// The database connection.
        /// </param>
        /// <param name="type">
        /// highway = 0, 
        /// transit = 1
        /// </param>
        /// <param name="rtype">
        /// comparing search results to database results = 0,
        /// comparing search results to new projects = 1
        /// </param>
        /// <param name="limitType">
        /// none = 0,
        /// area = 1,
        /// temp = 2,
        /// tip = 3,
        /// project = 4
        /// </param>
        /// <param name="limitID">
        /// The ID for the thing we are limited by
        /// </param>
        /// <param name="apply">
        /// The level of integration to be done
        /// </param>
        public void GetLinks(SqlConnection con, int type, int rtype, int limitType, long limitID, int apply)
        {
            Logger.WriteLine("Starting similarity finding...");

            // The column order must stay as added, because the table is sent positionally as the
            // table-valued parameter of the insert procedure.
            var t = new DataTable();

            t.Columns.Add("PROJECT_ID", typeof(long));
            t.Columns.Add("RIGHT_TABLE", typeof(string));
            t.Columns.Add("RIGHT_ID", typeof(long));
            t.Columns.Add("SIMILARITY", typeof(decimal));
            t.Columns.Add("ISN", typeof(long));
            t.Columns.Add("APPLIED", typeof(byte));

            string rightTable;
            decimal maxScore = 0;

            var currentProject = 0;
            this._oColumnWeights = this.GetColumnWeights(type, rtype);

            // maxScore is the denominator that turns raw weighted sums into percentages and also
            // the cap on them.
            switch (type)
            {
                case 0:
                    maxScore = 96M;

                    switch (rtype)
                    {
                        case 1:
                            maxScore = 103M;
                            break;
                    }

                    break;
                case 1:
                    maxScore = 113;
                    break;
            }

            // The right table name is passed to both select procedures and written into every
            // output row.
            switch (rtype)
            {
                case 1:
                    rightTable = "TBL_MAIN_TEMP";
                    break;
                default:
                    rightTable = "TBL_MAIN_DCIS";
                    break;
            }

            // One slot is the default. It is kept when the count query is skipped or returns no
            // rows, and then every ISET must be 1.
            var rs = new ResultSet[1];

            rs[0] = new ResultSet();

            // The slot count comes from the database only for rtype 1 or for any highway run.
            if (rtype == 1 || type == 0)
            {
                /**
                 * This section essentially creates an empty list of "ResultSet" objects
                 * (with a length equal to the number of search results being compared)
                 * This enables later object from the database to be checked against projects
                 * which have no similarity
                 */
                using (var command = new SqlCommand("usp_SimilarFinder_GetLinksC_Select", con))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddWithValue("@RIGHT_TABLE", rightTable);
                    command.Parameters.AddWithValue("@PROJECT_TYPE", type);
                    // CommandTimeout is in seconds, so each procedure here may run for an hour.
                    command.CommandTimeout = 3600;

                    // Query all of the projects
                    using (var reader = command.ExecuteReader())
                    {
                        // Only the first row's PROJECTS value is used. Each slot gets an empty
                        // ResultSet so later rows can be added without null checks.
                        if (reader.HasRows && reader.Read())
                        {
                            rs = new ResultSet[Convert.ToInt32(reader["PROJECTS"])];

                            for (var i = 0; i < Convert.ToInt32(reader["PROJECTS"]); i++)
                            {
                                rs[i] = new ResultSet();
                            }
                        }
                    }
                }
            }

            // Logs the number of slots, before any matches have been scored.
            Logger.WriteLine(string.Format("Total projects with no matches: {0:#,##0}", rs.Length));

            using (var command = new SqlCommand("usp_SimilarFinder_GetLinks_Select", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@RIGHT_TABLE", rightTable);
                command.Parameters.AddWithValue("@PROJECT_TYPE", type);
                command.Parameters.AddWithValue("@RIGHT_TYPE", rtype);
                command.Parameters.AddWithValue("@LIMIT_TYPE", limitType);

                // Only limit types 1 to 4 add a parameter; 0 or any other value sends only
                // @LIMIT_TYPE. For type 1, Convert.ToInt32 throws if limitID is outside the int
                // range.
                switch (limitType)
                {
                    case 1:
                        command.Parameters.AddWithValue("@AREA_ID", Convert.ToInt32(limitID));
                        break;

                    case 2:
                        command.Parameters.AddWithValue("@TEMP_ID", limitID);
                        break;

                    case 3:
                        command.Parameters.AddWithValue("@TIP_ID", limitID);
                        break;

                    case 4:
                        command.Parameters.AddWithValue("@PROJECT_ID", limitID);
                        break;
                }

                command.CommandTimeout = 3600;
            
                // Query all of the search results and processed projects
                using (var reader = command.ExecuteReader())
                {
                    // The count reader was disposed before this one opened. SqlClient allows only
                    // one open reader per connection unless multiple active result sets is
                    // enabled.
                    if (reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // ISET is 1-based and must fall within 1..rs.Length, otherwise
                            // indexing rs throws.
                            var iset = Convert.ToInt32(reader["ISET"]) - 1;

                            // Logs only when the slot changes. Because currentProject starts at 0,
                            // the first row of slot 0 is not logged.
                            if (currentProject != iset)
                            {
                                currentProject = iset;
                                Logger.WriteLine(string.Format("Finding matches for project {0:#,##0}", iset));
                            }

                            var projectId = Convert.ToInt64(reader["PROJECT_ID"]);

                            // A new PROJECT_ID in a slot replaces its ResultSet. For rtype 0 the
                            // old candidates are first written unfiltered with APPLIED 0, while
                            // for rtype 1 they are discarded. A fresh slot has Projid 0 and an
                            // empty list, so nothing is written then.
                            if (rs[iset].Projid != projectId)
                            {
                                if (rtype == 0)
                                {
                                    for (var i = 0; i < rs[iset].List.Count; i++)
                                    {
                                        var linka = rs[iset].List.Values[i];
                                        t.Rows.Add(
                                            rs[iset].Projid,
                                            rightTable,
                                            Convert.ToInt64(linka[0]),
                                            Math.Round(Convert.ToDecimal(linka[1]), 3),
                                            (linka[2] != null ? (long?)Convert.ToInt64(linka[2]) : null),
                                            0);
                                    }
                                }

                                rs[iset] = new ResultSet {Projid = projectId};
                            }


                            // Adds up weight × similarity for every row of the column table.
                            var projectScore = 0M;

                            for (var i = 0; i < this._oColumnWeights.GetLength(0); i++)
                            {
                                var columnName = (string)this._oColumnWeights[i, 0];
                                var columnScore = 0M;

                                // PROJECT_TYPE adds its weight directly without reading any
                                // column.
                                if (columnName != "PROJECT_TYPE")
                                {
                                    // Scores the 20 numbered pairs L_name and R_name, with the
                                    // number formatted by StringTools.Lzero(ii, 2). For
                                    // CATEGORY_ID_## the weight .05 × 20 caps the group at 1.
                                    if (columnName.Substring(columnName.Length - 2, 2) == "##")
                                    {
                                        for (var ii = 1; ii <= 20; ii++)
                                        {
                                            columnScore += 
                                                this.DGetColWeight(
                                                    reader["L_" + columnName.Substring(0, columnName.Length - 2) + StringTools.Lzero(ii, 2)],
                                                    reader["R_" + columnName.Substring(0, columnName.Length - 2) + StringTools.Lzero(ii, 2)],
                                                    (int)this._oColumnWeights[i, 1],
                                                    (decimal)this._oColumnWeights[i, 2]
                                                ) *
                                                (decimal)this._oColumnWeights[i, 3];
                                        }
                                    }
                                    else
                                    {
                                        // Removes "_##SUM", so "FEDERAL_COST_##SUM" reads
                                        // L_FEDERAL_COST and R_FEDERAL_COST. The Max and Min keep
                                        // Substring valid for names shorter than five characters.
                                        if (columnName.Substring(Math.Max(columnName.Length - 5, 0),
                                                Math.Min(5, columnName.Length)) == "##SUM")
                                        {
                                            columnName = columnName.Substring(0, columnName.Length - 6);
                                        }

                                        if (type == 0 && columnName == "CSJ")
                                        {
                                            // Identical highway CSJ strings score maxScore on
                                            // their own, which already reaches the cap. Two DBNull
                                            // values both convert to "" and count as identical.
                                            // Multiplication binds tighter than ?:, so the weight
                                            // applies only to the fallback branch.
                                            columnScore = Convert.ToString(reader["L_" + columnName]) == Convert.ToString(reader["R_" + columnName])
                                                              ? maxScore
                                                              : this.DGetColWeight(
                                                                  reader["L_" + columnName],
                                                                  reader["R_" + columnName],
                                                                  (int)this._oColumnWeights[i, 1],
                                                                  (decimal)this._oColumnWeights[i, 2]
                                                              )
                                                                * (decimal)this._oColumnWeights[i, 3];
                                        }
                                        else
                                        {
                                            columnScore = this.DGetColWeight(
                                                reader["L_" + columnName],
                                                reader["R_" + columnName],
                                                (int)this._oColumnWeights[i, 1],
                                                (decimal)this._oColumnWeights[i, 2]
                                            )
                                            * (decimal)this._oColumnWeights[i, 3];
                                        }
                                    }
                                }
                                else
                                {
                                    columnScore = (decimal)this._oColumnWeights[i, 3];
                                }

                                projectScore += columnScore;
                            }

                            // Caps the score at maxScore and converts it to a percentage: a
                            // transit raw sum of 90.4 gives 90.4 / 113 × 100 = 80.
                            projectScore = Math.Min(projectScore, maxScore) / maxScore * 100m;

                            // For highway rtype 0, identical CSJ values set the score to exactly
                            // 100, whatever the other columns scored.
                            if (type == 0 
                                && rtype == 0 
                                && (Convert.ToString(reader["L_CSJ"]) == Convert.ToString(reader["R_CSJ"])))
                            {
                                projectScore = 100;
                            }

                            // The ResultSet orders candidates by this score, so its last entry is
                            // the best one.
                            rs[iset].Add(reader["R_ID"], projectScore, reader["ISN"]);
                        }
                    }
                }
            }

            switch (rtype)
            {
                case 0:
                    // Remove all matches under 78%.
                    foreach (var r in rs)
                    {
                        if (r.List.Count > 0)
                        {
                            // The index advances only when nothing was removed, because RemoveAt
                            // shifts the later entries down.
                            var i = 0;
                            while (i < r.List.Count)
                            {
                                if (r.GetScore(i) < 78M)
                                {
                                    r.DropAtIndex(i);
                                }
                                else
                                {
                                    i++;
                                }
                            }
                        }
                    }

                    Logger.WriteLine("Filtering results down to 'best' matches.");

                    #region Filter results down to most confident matches

                    // Passes repeat until no slot is left with more than one candidate. Example:
                    // slot A has [X 80, Y 90] and slot B has [Y 95]. A is blocked because B scores
                    // Y higher. B then claims Y and drops it from A, and the next pass leaves A
                    // with X.
                    var noChange = false;

                    while (!noChange)
                    {
                        noChange = true;

                        for (var l = 0; l < rs.Length; l++)
                        {
                            if (rs[l].List.Count > 0)
                            {
                                var yes = true;

                                for (var ll = 0; ll < rs.Length; ll++)
                                {
                                    if (ll != l && rs[ll].List.Count > 0)
                                    {
                                        for (var llll = 0; llll < rs[ll].List.Count; llll++)
                                        {
                                            // Compares this slot's top candidate (last index,
                                            // highest score) with each entry of another slot.
                                            // Setting llll to Count stops at the first entry with
                                            // the same ID.
                                            if (rs[l].GetID(rs[l].List.Count - 1) == rs[ll].GetID(llll))
                                            {
                                                // Only a strictly higher score blocks the claim. On
                                                // a tie the slot processed first keeps the candidate
                                                // and drops it from the other slots.
                                                if (rs[l].GetScore(rs[l].List.Count - 1) < rs[ll].GetScore(llll))
                                                {
                                                    yes = false;
                                                }

                                                llll = rs[ll].List.Count;
                                            }
                                        }
                                    }

                                    if (!yes)
                                    {
                                        // One higher rival is enough, so the search over slots
                                        // ends early.
                                        ll = rs.Length;
                                    }
                                }

                                // Claims the top candidate. Drop removes only the first entry with
                                // that ID from each other slot, and the slot's own lower entries
                                // are removed from index 0 upward.
                                if (yes)
                                {
                                    for (var ll = 0; ll < rs.Length; ll++)
                                    {
                                        if (ll != l && rs[ll].List.Count > 0)
                                        {
                                            rs[ll].Drop(rs[l].GetID(rs[l].List.Count - 1));
                                        }
                                    }

                                    while (rs[l].List.Count > 1)
                                    {
                                        rs[l].DropAtIndex(0);
                                    }
                                }

                                // A blocked slot still holds several candidates, which forces
                                // another pass.
                                if (rs[l].List.Count > 1)
                                {
                                    noChange = false;
                                }
                            }
                        }
                    }

                    #endregion

                    // Writes the surviving links for rtype 0 with APPLIED set to the caller's
                    // apply value.
                    foreach (var r in rs)
                    {
                        for (var i = 0; i < r.List.Count; i++)
                        {
                            var link = r.List.Values[i];

                            t.Rows.Add(
                                r.Projid, 
                                rightTable, 
                                Convert.ToInt64(link[0]), 
                                Math.Round(Convert.ToDecimal(link[1]), 3), 
                                (link[2] != null ? (long?)Convert.ToInt64(link[2]) : null),
                                apply);
                        }
                    }

                    break;
                // Same filtering as rtype 0, except the surviving links are written with APPLIED
                // fixed at 1.
                case 1:

                    // Remove all matches under 78%.
                    foreach (var r in rs)
                    {
                        if (r.List.Count > 0)
                        {
                            var i = 0;
                            while (i < r.List.Count)
                            {
                                if (r.GetScore(i) < 78M)
                                {
                                    r.DropAtIndex(i);
                                }
                                else
                                {
                                    i++;
                                }
                            }
                        }
                    }

                    #region Filter results down to most confident matches

                    noChange = false;

                    while (!noChange)
                    {
                        noChange = true;

                        for (var l = 0; l < rs.Length; l++)
                        {
                            if (rs[l].List.Count > 0)
                            {
                                var yes = true;

                                for (var ll = 0; ll < rs.Length; ll++)
                                {
                                    if (ll != l && rs[ll].List.Count > 0)
                                    {
                                        for (var llll = 0; llll < rs[ll].List.Count; llll++)
                                        {
                                            if (rs[l].GetID(rs[l].List.Count - 1) == rs[ll].GetID(llll))
                                            {
                                                if (rs[l].GetScore(rs[l].List.Count - 1) < rs[ll].GetScore(llll))
                                                {
                                                    yes = false;
                                                }

                                                llll = rs[ll].List.Count;
                                            }
                                        }
                                    }

                                    if (!yes)
                                    {
                                        ll = rs.Length;
                                    }
                                }

                                if (yes)
                                {
                                    for (var ll = 0; ll < rs.Length; ll++)
                                    {
                                        if (ll != l && rs[ll].List.Count > 0)
                                        {
                                            rs[ll].Drop(rs[l].GetID(rs[l].List.Count - 1));
                                        }
                                    }

                                    while (rs[l].List.Count > 1)
                                    {
                                        rs[l].DropAtIndex(0);
                                    }
                                }

                                if (rs[l].List.Count > 1)
                                {
                                    noChange = false;
                                }
                            }
                        }
                    }

                    #endregion

                    foreach (var r in rs)
                    {
                        for (var i = 0; i < r.List.Count; i++)
                        {
                            var link = r.List.Values[i];

                            t.Rows.Add(
                                r.Projid,
                                rightTable,
                                Convert.ToInt64(link[0]),
                                Math.Round(Convert.ToDecimal(link[1]), 3),
                                (link[2] != null ? (long?)Convert.ToInt64(link[2]) : null),
                                1);
                        }
                    }

                    break;
            }

            // The insert is skipped when there are no rows, but DeleteDeadLinks still runs.
            if (t.Rows.Count > 0)
            {
                using (var command = new SqlCommand("usp_SimilarFinder_PutLinks_Insert", con))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    // The DataTable is sent as a table-valued parameter, so all links go to the
                    // server in one call.
                    command.Parameters.AddWithValue("@INSERT_TABLE", t);
                    command.CommandTimeout = 3600;

                    command.ExecuteNonQuery();
                }
            }

            this.DeleteDeadLinks(con);

            Logger.WriteLine("Similarity finding complete.");
        }

        /// <summary>
        /// Runs one stored procedure with a one-hour timeout on the caller's open connection.
        /// GetLinks calls it at the end of every run.
        /// </summary>
        public void DeleteDeadLinks(SqlConnection con)
        {
            using (var command = new SqlCommand("usp_TBL_MAINDeleteDeadLinks", con))
            {
                command.CommandType = CommandType.StoredProcedure;
                command.CommandTimeout = 3600;
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Holds one slot's candidates for a single Projid, ascending by score, so the best
        /// candidate is always at the last index.
        /// </summary>
        private class ResultSet
        {
            /// <summary>
            /// Each value is {Int64 candidate ID, decimal score, Int64 ISN or null}. A null long?
            /// boxes to a null reference, which GetLinks checks before converting.
            /// </summary>
            public readonly SortedList<decimal, object[]> List;

            public long Projid { get; set; }

            public ResultSet()
            {
                this.List = new SortedList<decimal, object[]>();
            }

            public void Add(object id, decimal score, object isn)
            {
                // Adds the ID times 1e-10 so equal scores stay distinct keys, with ties ordered by
                // ID. For score 85 and ID 12345 the key is 85.0000012345. The offset stays under
                // one point only while the ID is below 10,000,000,000.
                var key = score + (Convert.ToDecimal(id) * (1M / 10000000000M));

                // The same score and ID produce the same key, so the entry is replaced instead of
                // duplicated.
                if (!this.List.ContainsKey(key))
                {
                    this.List.Add(
                        key,
                        new object[]
                        {
                            Convert.ToInt64(id),
                            score,
                            DBNull.Value.Equals(isn) ? (long?)null : Convert.ToInt64(isn)
                        });
                }
                else
                {
                    this.List[key] = new object[]
                    {
                        Convert.ToInt64(id),
                        score,
                        DBNull.Value.Equals(isn) ? (long?)null : Convert.ToInt64(isn)
                    };
                }
            }

            /// <summary>
            /// Removes only the first entry with this ID and then ends the loop. The same ID added
            /// with different scores keeps its other entries.
            /// </summary>
            public void Drop(object id)
            {
                for (var i = 0; i < this.List.Count; i++)
                {
                    if (Convert.ToInt64(this.List.Values[i][0]) == Convert.ToInt64(id))
                    {
                        this.List.RemoveAt(i);
                        i = this.List.Count;
                    }
                }
            }

            public void DropAtIndex(int index)
            {
                this.List.RemoveAt(index);
            }

            /// <summary>
            /// The unboxing cast is valid because Add always stores the ID as Int64.
            /// </summary>
            public long GetID(int index)
            {
                return (long)this.List.Values[index][0];
            }

            public decimal GetScore(int index)
            {
                return (decimal)this.List.Values[index][1];
            }
        }
    }
}
