/*
 * Loads every peak-result row of one design area, with the area's name and the source node's name
 * joined in, into the public table dt and returns the row count.
 */
using System.Data;
using System.Data.SQLite;
using System.Numerics;
using BelsaVia;

namespace vCalcDataReports
{
    public class AllPeakResults
    {
        public DataTable dt;

        public int read(long selectedValue)
        {
            string s = "SELECT da.name as name, nn.node_name as src_name, peak_iteration_id, pressure, flow FROM all_peak_results";
            s += " JOIN design_areas da ON da.id = design_area_id JOIN node_names nn ON nn.node = source_id WHERE design_area_id = " + selectedValue.ToString();
            dt = SqlUtils.read(s);
            return dt.Rows.Count;
        }
    }
}
