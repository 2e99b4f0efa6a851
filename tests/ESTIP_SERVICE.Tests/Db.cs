/*
 * Test helper used by every test class: seeds the ESTIP database and reads values back over a
 * direct MySqlConnector connection, while Open gives the code under test a SqlConnection from
 * DbDef. Reset clears the tables the tests touch before each seed. Links and Ties are scalar
 * queries that flatten the link and tie tables into one string a test can compare. Tests in the
 * assembly run one at a time because they all share these tables.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace stip_portal
{
    // Test helper: seeds and reads the ESTIP and TXDB22 databases directly in MariaDB, behind the SQL Server stand-in
    internal static class Db
    {
        /// <summary>
        /// For a test binary under tests/ESTIP_SERVICE.Tests/bin/Debug/net48 this climbs five
        /// folders to the repository root, where the stubs folder with mail.log lives.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../.."));

        public static SqlConnection Open()
        {
            DbDef dbDef = new DbDef("ESTIP");
            dbDef.Open();
            return dbDef.Con;
        }

        public static string Query(string sql)
        {
            using (var con = new MySqlConnection("Server=127.0.0.1;User ID=estip;Password=estip;Database=ESTIP"))
            {
                con.Open();
                using (var command = new MySqlCommand(sql, con))
                {
                    // ExecuteScalar returns the first column of the first row, and
                    // Convert.ToString turns a null or DBNull result into an empty string, so an
                    // empty GROUP_CONCAT compares as "".
                    return Convert.ToString(command.ExecuteScalar());
                }
            }
        }

        // Empties every table, then runs the seed
        public static void Reset(string seed)
        {
            // One batch: the DELETEs empty the ESTIP and TXDB22 tables the tests use, then the
            // seed statements run in the same call.
            Query("DELETE FROM TBL_MAIN; DELETE FROM TBL_MAIN_DCIS; DELETE FROM TBL_MAIN_TEMP; DELETE FROM TBL_FUNDING; DELETE FROM TBL_SIMILAR_LINKS;"
                + " DELETE FROM TBL_REF_AREA; DELETE FROM TXDB22.PROJECT; DELETE FROM TXDB22.FUNDING; " + seed);
        }

        /// <summary>
        /// Each link row becomes PROJECT_ID&gt;RIGHT_ID:SIMILARITY:ISN:APPLIED, with '-' for a null
        /// ISN (e.g. 1&gt;11:94.271:101:1), sorted so the string is stable.
        /// </summary>
        public const string Links = "SELECT GROUP_CONCAT(CONCAT(PROJECT_ID, '>', RIGHT_ID, ':', SIMILARITY, ':', IFNULL(ISN, '-'), ':', APPLIED) ORDER BY PROJECT_ID, RIGHT_ID) FROM TBL_SIMILAR_LINKS";

        /// <summary>
        /// Rows with a null DCIS_ID drop out, since CONCAT with NULL is NULL and GROUP_CONCAT skips
        /// it; with no ties at all the result is "".
        /// </summary>
        public const string Ties = "SELECT GROUP_CONCAT(CONCAT(ID, '>', DCIS_ID) ORDER BY ID) FROM TBL_MAIN";
    }
}
