using System.Data.SqlClient;

namespace stip_portal
{
    public class Project
    {
        // checkAll: 1 = every TIP project within the limits, 0 = only those not checked yet
        // areaId, tempId, tipId, projectType (0 highway, 1 transit), projectId: -1 = no limit
        public void BusRuleCheck(SqlConnection con, int checkAll, long areaId, long tempId, long tipId, int projectType, long projectId)
        {
            using (SqlCommand command = new SqlCommand("usp_TBL_MAINBusRuleCheck", con))
            {
                command.CommandType = System.Data.CommandType.StoredProcedure;
                command.CommandTimeout = 3600;
                command.Parameters.AddWithValue("@CHECK_ALL", checkAll);
                command.Parameters.AddWithValue("@AREA_ID", areaId);
                command.Parameters.AddWithValue("@TEMP_ID", tempId);
                command.Parameters.AddWithValue("@TIP_ID", tipId);
                command.Parameters.AddWithValue("@PROJECT_TYPE", projectType);
                command.Parameters.AddWithValue("@PROJECT_ID", projectId);
                command.ExecuteNonQuery();
            }
        }
    }
}
