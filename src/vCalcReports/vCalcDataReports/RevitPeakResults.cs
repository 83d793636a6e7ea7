/*
 * Loads per-design-area peak result rows from the database for reports. Each class's `read` builds
 * one SQL query filtered by the given design area id and stores the rows in its public `dt`. It
 * returns the row count. The two classes work the same way and differ only in the table queried
 * and the joined names.
 */
using System.Data;

namespace vCalcDataReports
{
    public class RevitPeakResults
    {
        public DataTable dt;
        public RevitPeakResults()
        { }
        public int read(long selectedValue)
        {

            // Returns the peak rows with each sprinkler's node name, sorted by iteration and then
            // by name.
            string q = "SELECT peak_iteration_id, nn.node_name as name, revit_peak_result_details.real_flow, revit_peak_result_details.pressure " +
               "FROM revit_peak_result_details " +
               "JOIN node_names nn ON nn.node = sprinkler_id " +
               "WHERE revit_peak_result_details.design_area_id = " + selectedValue + " " +
               "ORDER BY peak_iteration_id, name ASC";
            // A null result becomes an empty table, so after `read` the `dt` field is non-null and
            // the method returns 0.
            dt = SqlUtils.read(q) ?? new DataTable();
            return dt.Rows.Count;

        }
    }
    public class ShiftPeakResults
    {
        public DataTable dt;
        public ShiftPeakResults()
        { }
        public int read(long selectedValue)
        {

            // Joins each pipe to the names of its start and end nodes. No ORDER BY is given, so
            // the row order is not fixed.
            string q = "SELECT peak_iteration_id, pipe_id, nns.node_name as start_name, " +
                        "nne.node_name as end_name, peak_length FROM shift_peak_result_details " +
                        "JOIN pipes p ON p.id = pipe_id " +
                        "JOIN node_names nns ON nns.node = p.start " +
                        "JOIN node_names nne ON nne.node = p.end " +
                        "WHERE design_area_id = " + selectedValue;

            dt = SqlUtils.read(q) ?? new DataTable();
            return dt.Rows.Count;
        }
    }
}
