/*
 * Refreshes the DCIS-derived tables by running a fixed set of parameterless stored procedures on
 * the caller's already open connection, each with its own timeout. A failure stops the remaining
 * procedures and is logged. It also stores the last 50 log lines in Program.devMessage instead of
 * propagating, so the caller carries on.
 */
using System;
using System.Data.SqlClient;
using System.Collections.Generic;

namespace stip_portal
{
    public class RefreshData
    {
        public void Do_dcis_refresh(SqlConnection con)
        {
            try
            {
                // Use a dictionary with command timeouts
                // 5 minutes = 300 seconds
                // 60 minutes = 3600 seconds
                Dictionary<string, int> sp_Names = new Dictionary<string, int>()
                { { "Delprojfromtables",                    300},
                    { "usp_ShrinkDB",                       3600},
                    { "UpdateProjfromTXDB22",               3600},
                    { "InsertProjfromTXDB22",               3600},
                    { "TBL_MAIN_DCISupdate",                300},
                    { "Delfundingrows",                     300},
                    { "InsertFundingRowsfromTXDB22",        3600},
                    { "GetCategoryIDforfundingtable",       300},
                    { "GetComplexCategoryIDforFundingtable",3600},
                    { "SETYOE",                             300},
                    { "SETcompletedtime",                   300},
                    { "LINKPROJECTStomain",                 3600},
                    { "LINKPROJECTStomainCSJ",              3600},
                    { "LINKPROJECTStomainISNtoISN",         3600},
                    { "LINKPROJECTStomainOnlyonematch",     3600}
                };
                // Walks the keys in the dictionary's enumeration order. ExecuteNonQuery blocks, so
                // each procedure finishes before the next starts.
                foreach (string sp in sp_Names.Keys)
                {
                    Logger.WriteLine("Running stored procedure: " + sp, false);
                    using (SqlCommand command = new SqlCommand(sp, con))
                    {
                        // The key itself is sent as the procedure name, so it must name an
                        // existing procedure.
                        command.CommandType = System.Data.CommandType.StoredProcedure;
                        // Force the stored procedure to use the defined timeout setting
                        command.CommandTimeout = sp_Names[sp];
                        // A procedure that runs past its limit (for example 300 seconds for
                        // Delfundingrows) throws. That exception skips every later procedure.
                        command.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.WriteLine("Error refreshing DCIS data", false);
                Logger.WriteError(ex);
                Program.devMessage = Logger.ReadLines(50);
            }
        }
    }
}
