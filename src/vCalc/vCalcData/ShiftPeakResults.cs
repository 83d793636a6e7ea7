/*
 * Loads the shift peak lengths for one design area into a public DataTable and returns how many
 * rows were read. Each pipe is labelled with the names of its start and end nodes.
 */
using System.Data;
using System.Data.SQLite;

namespace vCalcData
{
    public class ShiftPeakResults
    {
        public DataTable dt;
        public ShiftPeakResults()
        {
        }

        public int read(long selectedValue)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // A pipe with no node_names entry at either end is dropped by the inner joins.
                // There is no ORDER BY, so rows come back in whatever order SQLite returns.
                command.CommandText = "SELECT peak_iteration_id, pipe_id, nns.node_name as start_name, nne.node_name as end_name, peak_length FROM shift_peak_result_details " +
                    "JOIN pipes p ON p.id = pipe_id JOIN node_names nns ON nns.node = p.start JOIN node_names nne ON nne.node = p.end " +
                    "WHERE design_area_id = " + selectedValue;
                SQLiteDataReader rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }

            return dt.Rows.Count;
        }

    }
}
