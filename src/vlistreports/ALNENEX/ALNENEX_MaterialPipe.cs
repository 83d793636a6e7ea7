/*
 * Fills alnenex_material_pipe from the stock pipe results in opt_stock_pipes, one row per pipe
 * type, diameter and stock length. For each group it looks up the material part number of the
 * matching components_pipe row, trying the project location and then config_vList.VikingLocation.
 * It writes a full quantity-and-length row when the lookup returns exactly one row, and a note row
 * otherwise.
 */
using System.Data;
using vListReports.reports.common;

namespace ALNENEX
{
    public static class ALNENEX_MaterialPipe
    {
        #region functions
        /// <summary>
        /// Writes one alnenex_material_pipe row per pipe type, diameter and stock length string in
        /// opt_stock_pipes. Groups whose part number lookup finds zero rows or more than one get
        /// only a note and a description.
        /// </summary>
        public static int build()
        {
            // count() is the number of stock pipes in the group, and the three sums total their
            // stock, used and scrap lengths. Multiplying the used sum by 1.0 makes SQLite return a
            // REAL even for integer lengths, which the double cast below relies on.
            foreach (DataRow dr in SqlUtils.read("select pipe_type_gid,pipe_db_desc as description, diameter_id,diameter_str, " +
 "count() as qty,pipe_stock_len_str, sum(pipe_stock_len) as stock_len, sum(used_len)*1.0 as used_length, sum(scrap) as scrap_len " +
 "from opt_stock_pipes " +
 "group by pipe_type_gid, diameter_id, pipe_stock_len_str " +
 "order by pipe_type_gid,diameter_id;").Rows)
            {
                // With pipe_db_desc Black and diameter_str 2, this gives Black 2" followed by a
                // trailing space.
                string description = (string)dr["description"] + " " + (string)dr["diameter_str"] + "\" ";
                string stock_len = SqlUtils.fixText(convert.DoubleToFeetString((double)dr["stock_len"]));
                long qty = (long)dr["qty"];
                string used_length = SqlUtils.fixText(convert.DoubleToFeetString((double)dr["used_length"]));

                string scrap_len = SqlUtils.fixText(convert.DoubleToFeetString((double)dr["scrap_len"]));

                // Zero rows means no components_pipe row exists for this pipe type and size. The
                // left joins keep a matched component even when neither location has a part
                // number, so that case reaches the single-row branch with an empty value.
                DataTable dt = SqlUtils.read("select " + PDFCommon.ReportData.partNumberMaterial + " from components_pipe cp\n"
                    + " left join part_numbers pn on pn.component_part_gid = cp.gid and pn.location_gid = (select location_gid from project)\n"
                    + " left join part_numbers pnV on pnV.component_part_gid = cp.gid and pnV.location_gid = '"+config_vList.VikingLocation+"'\n "
                    + " where cp.component_gid = '" + SqlUtils.fixText((string)dr["pipe_type_gid"]) + "' and cp.size_id ='" + ((long)dr["diameter_id"]).ToString() + "';");
                // No part numbers
                if (dt.Rows.Count == 0)
                {
                    string msg = "Pipe Material no part number for " + SqlUtils.fixText(description);
                    SqlUtils.executeScalar("Insert into alnenex_material_pipe (note,description) values('" + SqlUtils.fixText(msg) + "','" + SqlUtils.fixText(description) + "');", true);
                }
                // More than 1 part
                else if (dt.Rows.Count > 1)
                {
                    string msg = "Pipe Material too many part numbers for " + SqlUtils.fixText(description);
                    SqlUtils.executeScalar("Insert into alnenex_material_pipe (note,description) values('" + SqlUtils.fixText(msg) + "','" + SqlUtils.fixText(description) + "');", true);
                }
                else  // Valid 
                {
                    // The value is read by the name part_number_material, so the expression in
                    // ReportData.partNumberMaterial has to produce that column name or the lookup
                    // throws.
                    string part_number = dt.Rows[0]["part_number_material"].ToString();
                    if (part_number.Length == 0)
                    {
                        part_number = "No part number found";
                    }
                    // The _str columns get the feet strings and the numeric columns get the raw
                    // sums; cut_length holds the used length.
                    SqlUtils.executeScalar("Insert into alnenex_material_pipe (part_number,description,qty,cut_length_str,cut_length,scrap_length_str,scrap_length,pipe_length_str,pipe_length) " +
                        "values('" + SqlUtils.fixText(part_number) + "'," +
                        "'" + SqlUtils.fixText(description) + "'," +
                        "" + qty.ToString() + "," +
                        "'" + used_length + "'," +
                        "'" + dr["used_length"].ToString() + "'," +
                        "'" + scrap_len + "'," +
                        "'" + dr["scrap_len"].ToString() + "'," +
                        "'" + stock_len + "'," +
                        "'" + dr["stock_len"].ToString() + "');", true);
                }

            }
            return 0;
        }
        public static DataTable read()
        {
            // This reads the table named alnenex, not alnenex_material_pipe, which build() fills.
            return vListReports.reports.common.SqlUtils.read("select * from alnenex");
        }
        #endregion functions
    }
} // namespace ALNENEX
