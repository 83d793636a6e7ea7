/*
 * Runs SQL through SqlUtils for location data: lists selectable locations as a gid-to-name map,
 * and reads or rewrites project.location_gid.
 */
using System.Collections.Generic;
using System.Linq;
using System.Data;
using vListReports.reports.common;

namespace vListReportManager
{
    public static class ReportData
    {

        internal static Dictionary<string, string> getLocationList()
        {
            string sql;
            string where = "";
            // Outside CSR mode, rows with visible 'N' are left out; IS NOT also keeps rows whose
            // visible is NULL.
            if (!config_vList.isCSRMode)
                where = "where visible is not 'N' ";
            sql = $"select gid,name from locations {where}order by name";

            DataTable location_list = SqlUtils.read(sql);
            // ToDictionary throws if two rows share a gid.
            var result = location_list.AsEnumerable().ToDictionary<DataRow, string, string>(row => row.Field<string>(0),
                           row => row.Field<string>(1));
            return result;
        }

        internal static string getProjectLocation()
        {
            object project = SqlUtils.executeScalar("select location_gid from project ", true);                      
            return project.ToString();
            
        }

        internal static void setProjectLocation(string locationGid)
        {
            // Quotes are doubled and every project row is updated. A null gid concatenates as
            // empty, giving location_gid=''.
            SqlUtils.executeNonQuery("update project set  location_gid='"+locationGid?.Replace("'", "''")+"';");            
        }

    }
}
