/*
 * Loads the peak pressure and flow results of one design area from the project database into dt,
 * labelled with the design area name and the source node name, and returns the row count.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

using vCalc.helpers;

namespace vCalcData
{
    public class AllPeakResults
    {
        public DataTable dt;
        public AllPeakResults()
        {
        }

        public int read(long selectedValue)
        {
            using (SQLiteCommand allPeakResultsCommand = new SQLiteCommand(table.vCalcProjectSqlConnection ))
            {
                // The inner joins drop result rows whose design area or source node has no
                // matching name row.
                allPeakResultsCommand.CommandText = $"SELECT da.name as name, nn.node_name as src_name, peak_iteration_id, pressure, flow FROM all_peak_results JOIN design_areas da ON da.id = design_area_id JOIN node_names nn ON nn.node = source_id WHERE design_area_id = {selectedValue}";
                SQLiteDataReader allPeakResultsReader = allPeakResultsCommand.ExecuteReader();

                dt = new DataTable();
                dt.Load(allPeakResultsReader);
            }

            return (dt.Rows.Count);
        }
    }
}
