/*
 * Loads the peak sprinkler results for one design area from the project database into a public
 * DataTable. Each sprinkler id is paired with its node name, and the method returns the number of
 * rows read.
 */
using System.Data;
using System.Data.SQLite;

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
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // The inner join drops any sprinkler that has no node_names entry. Sorting by
                // iteration and then by name keeps each peak iteration's sprinklers together.
                command.CommandText = "SELECT peak_iteration_id, nn.node_name as name, revit_peak_result_details.real_flow, revit_peak_result_details.pressure "+
                    "FROM revit_peak_result_details JOIN node_names nn ON nn.node = sprinkler_id WHERE revit_peak_result_details.design_area_id = " + selectedValue + " "+
                    "ORDER BY peak_iteration_id, name ASC";
                SQLiteDataReader rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }

            return dt.Rows.Count;
        }
    }
}
