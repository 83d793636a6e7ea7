/*
 * Loads the peak result rows of one design area from the project database into the public dt
 * table. The joins swap the design area id and the source id for the area name and the source node
 * name.
 */
using System.Data;
using System.Data.SQLite;
using vCalcData;
using BelsaVia;

namespace vCalcData
{
    public class AllPeakResults
    {
        public DataTable dt;

        public AllPeakResults()
        {
        }

        /// <summary>
        /// Each call replaces dt with a new table and returns its row count. The inner joins drop
        /// any result whose design area or source node has no matching name row, so the count can
        /// be lower than the number of stored results.
        /// </summary>
        public int read(long selectedValue)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText
                    = "SELECT da.name as name, nn.node_name as src_name, peak_iteration_id, pressure, flow " +
                      "FROM all_peak_results " +
                      "JOIN design_areas da ON da.id = design_area_id " +
                      "JOIN node_names nn ON nn.node = source_id " +
                      "WHERE design_area_id = " + selectedValue;
                SQLiteDataReader sqReader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqReader);

            } // end of using

            return dt.Rows.Count;
        }

    } // end of class

} // end of namespace
