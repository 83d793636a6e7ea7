/*
 * Two loaders read per-iteration peak results for one design area into dt; each replaces dt with a
 * new table and returns its row count. The first lists flow and pressure per sprinkler node name,
 * ordered by iteration then name. The second lists the pipe id, its start and end node names and
 * peak_length. Both use inner joins, so result rows without a matching name or pipe are left out,
 * and query errors are not caught.
 */
using System.Data;
using System.Data.SQLite;
using BelsaVia;

namespace vCalcData
{
    public class RevitPeakResults
    {
        public DataTable dt;
        public RevitPeakResults()
        {
        }

        public int read(long selectedValue)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                cmd.CommandText = "SELECT peak_iteration_id, nn.node_name as name, revit_peak_result_details.real_flow, revit_peak_result_details.pressure FROM revit_peak_result_details JOIN node_names nn ON nn.node = sprinkler_id WHERE revit_peak_result_details.design_area_id = " + selectedValue + " ORDER BY peak_iteration_id, name ASC";
                SQLiteDataReader reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
            }
            return dt.Rows.Count;
        }
    }
    public class ShiftPeakResults
    {
        public DataTable dt;
        public ShiftPeakResults()
        {
        }

        public int read(long selectedValue)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                cmd.CommandText = "SELECT peak_iteration_id, pipe_id, nns.node_name as start_name, nne.node_name as end_name, peak_length FROM shift_peak_result_details JOIN pipes p ON p.id = pipe_id JOIN node_names nns ON nns.node = p.start JOIN node_names nne ON nne.node = p.end WHERE design_area_id = " + selectedValue;
                SQLiteDataReader reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
            }
            return dt.Rows.Count;
        }
    }

}
