/*
 * Produces the ALNENEX ATR labor charges in two passes over the project database. It first
 * recreates alnenex_material_atr as an empty table. It then reads ATR cut totals from opt_atr and
 * inserts one Cut/ATR labor charge per common name. Finally it reads hanger pipe pieces from
 * opt_atr_pieces and inserts one Cut/Pipe charge per diameter, schedule and finish. Each part
 * number lookup tries the project's location_gid first and falls back to
 * config_vList.VikingLocation through ifnull. No data passes from one pass to the next; each one
 * reads its own query result and writes straight into alnenex_labor_charge.
 */
using System.Data;
using vListReports.reports.common;

namespace ALNENEX
{
    /// <summary>
    /// All ATR data should be sent up as cuts since that's how the vendor does it.
    /// </summary>
    public static class ALNENEX_ATR
    {
        #region functions
        /// <summary>
        /// Rebuilds alnenex_material_atr from scratch, then appends ATR cut charges and hanger pipe
        /// cut charges to alnenex_labor_charge. Always returns 0; rows already in
        /// alnenex_labor_charge are not cleared here, so calling it twice adds the charges twice.
        /// </summary>
        public static int build()
        {
            // Holds the drop-and-create batch and then the ATR cuts query; the hanger pipe query
            // is passed to SqlUtils.read inline instead.
            string sql;

            //------------------------------------------------
            //Create the table
            //------------------------------------------------
            sql = "drop table IF EXISTS alnenex_material_atr; " +
                  "CREATE TABLE 'alnenex_material_atr'(" +
                  "'id' INTEGER, " +
                  "'labor_charge_gid' TEXT default '', " +
                  "'description' TEXT default '', " +
                  "'part_number' TEXT default '', " +
                  "'qty' INTEGER default 0, " +
                  "'pipe_length' REAL default 0.0, " +
                  "'pipe_length_str'  TEXT default '', " +
                  "'cut_length' REAL default 0.0, " +
                  "'cut_length_str'  TEXT default '', " +
                  "'scrap_length' REAL default 0.0, " +
                  "'scrap_length_str'  TEXT default '', " +
                  "'note' TEXT default '', " +
                  "PRIMARY KEY('id')); ";

            // The drop comes before the create, so each run starts from an empty
            // alnenex_material_atr table with no leftover rows or older column layout.
            SqlUtils.executeScalar(sql, true);

            //////------------------------------------------------
            //////Get the list of new ALNENEX sizes
            //////------------------------------------------------
            sql = "select 'atr cuts', \r\n" +
            "                 sum(cuts)  as qty,\r\n" +
            "                 ifnull(pl.part_number,plV.part_number) as part_number,\r\n" +
            "                 opp.diameter_id,\r\n" +
            "                 imperial_desc||'\" Hanger Cut ATR' as labor_name,\r\n" +
            "                " + "opp.common_name as description" + ",  \r\n" +
            "                  imperial_desc as size,'aaa' as linename\r\n\r\n\r\n" +
            "                from opt_atr opp\r\n\r\n" +
            "                join sizes2 s on s.id=opp.diameter_id\r\n " +
                "                 left join part_numbers_labor pl on pl.d1=opp.diameter_id \r\n " +
                "                 and pl.category='Cut' and pl.subcategory='ATR'\r\n " +
                "                 and pl.location_gid = (select location_gid from project)\r\n\r\n" +
            "                left join part_numbers_labor plV on  plV.d1=opp.diameter_id \r\n" +
            "                 and plV.category='Cut' and plV.subcategory='ATR'\r\n " +
                "                 and plV.location_gid = '" + config_vList.VikingLocation + "'\r\n" +
            "                where opp.component_type==3\r\n" +
            "                group  by opp.common_name";

            // Each row is one opt_atr common_name among component_type 3 rows, and its qty is the
            // sum of that group's cuts. Because diameter_id and part_number are not aggregated,
            // SQLite takes them from one row of the group, so a common name that spans several
            // diameters yields a single charge with one diameter. The labor_name comes from the
            // size text, so an imperial_desc of 2 gives 2" Hanger Cut ATR.
            foreach (DataRow row in SqlUtils.read(sql).Rows)
            {
                // When neither the project location nor the fallback location has a Cut/ATR part
                // for the diameter, ifnull yields NULL and DBNull.ToString() gives an empty
                // string, so the charge is still written with a blank part number. Price is
                // written as '0', and cost, schedule, finish, d2 and note are written as empty
                // text. Category and subcategory are fixed to Cut and ATR rather than taken from
                // the lookup.
                SqlUtils.executeScalar("Insert into alnenex_labor_charge (qty,part_number,description,category,subcategory,schedule,finish,d1,d2,price,cost,note) " +
                    "values('" + SqlUtils.fixText(row["qty"].ToString()) + "'," +
                    "'" + SqlUtils.fixText(row["part_number"].ToString()) + "'," +
                    "'" + SqlUtils.fixText(row["labor_name"].ToString()) + "'," +
                    "'Cut','ATR'," +
                    "'','','" + SqlUtils.fixText(row["diameter_id"].ToString()) + "','0','','',''); ", true);


            }

            //add the fabriactd ATR pipe HangerPipe


            DataTable dt = SqlUtils.read("select count(distinct opp.id) as qty,\r\n" +
                "                IFNULL(pl.part_number, plV.part_number) as pl_part_number,\r\n" +
                "                IFNULL(pl.category, plV.category) as pl_category,\r\n" +
                "                IFNULL(pl.subcategory, plV.subcategory) as pl_subcategory,\r\n" +
                "                IFNULL(pl.schedule, plV.schedule) as pl_schedule,\r\n" +
                "                IFNULL(pl.finish, plV.finish) as pl_finish,\r\n" +
                "                IFNULL(pl.cost, plV.cost) as pl_cost,\r\n" +
                "                IFNULL(pl.price, plV.price) as pl_price,\r\n" +
                "                IFNULL(pl.d1, plV.d1) as pl_d1,\r\n" +
                "                IFNULL(pl.d2, plV.d2) as pl_d2,\r\n" +
                "                sz.imperial_desc || '\" Hanger Cut Pipe' as description,\r\n" +
                "                sz.imperial_desc as size, '' as linename,\r\n" +
                "                iif(cat.e_type = 3 or cat.e_type = 5, 'B', 'G') as fin,\r\n" +
                "                case\r\n" +
                "                    when sc.pipe_code=7 then 7\r\n" +
                "                    when sc.pipe_code=1 then 10\r\n" +
                "                    else 40\r\n" +
                "                end as sch\r\n" +
                "                from opt_atr_pieces opp\r\n" +
                "                join sizes2 sz on sz.id = opp.diameter_id\r\n" +
                "                join HangerLines hl on hl.gid = opp.line_gid\r\n" +
                "                join HangerParts hp on hp.hanger_line_gid = hl.gid\r\n" +
                "                join components_pipe cp on cp.gid = hp.part_gid\r\n" +
                "                join components c on c.gid = cp.component_gid\r\n" +
                "                join subcategory sc on sc.gid = c.subcategory_gid\r\n" +
                "                join category cat on cat.gid = sc.category_gid\r\n" +
                "                left join part_numbers_labor pl on pl.schedule = sch and pl.d1 = opp.diameter_id and pl.finish = fin\r\n" +
                "                    and pl.category = 'Cut' and pl.subcategory = 'Pipe'\r\n" +
                "                    and pl.location_gid = (select location_gid from project)\r\n" +
                "                left join part_numbers_labor plV on plV.schedule = sch and plV.d1 = opp.diameter_id and plV.finish = fin\r\n" +
                "                    and plV.category = 'Cut' and plV.subcategory = 'Pipe'\r\n" +
                "                    and plV.location_gid = '"+config_vList.VikingLocation+"'\r\n" +
                "                where opp.component_type = " + ((int)Subcategory.eSubCategoryType.UnKnown).ToString() + " group by opp.diameter_id, sch, fin");

            // Each row is one group of pieces that share a diameter, schedule code and finish
            // letter. The schedule code follows the subcategory's pipe_code: 7 stays 7, 1 becomes
            // 10, and anything else, NULL included, becomes 40. The finish is B when the
            // category's e_type is 3 or 5 and G otherwise. qty counts distinct opt_atr_pieces ids,
            // so a piece reached through several hanger parts is counted once.
            foreach (DataRow row in dt.Rows)
            {
                // Unlike the ATR pass, category, subcategory, finish, d1, d2, price and cost all
                // come from the matched labor part, so with no match in either location they are
                // written as empty strings. Schedule comes from the computed sch and is always
                // filled. Values are placed by position, so the argument order must match the
                // column list: index 5 is schedule, and the note column is a literal empty string.
                string sqlItem = string.Format("Insert into alnenex_labor_charge (qty,part_number,description,category,subcategory,schedule,finish,d1,d2,price,cost,note)\r\n" +
                    "                    values('{0}','{1}','{2}',\r\n" +
                    "                    '{3}','{4}','{5}',\r\n" +
                    "                    '{6}','{7}','{8}',\r\n" +
                    "                    '{9}','{10}',''); ",
                    SqlUtils.fixText(row["qty"].ToString()), SqlUtils.fixText(row["pl_part_number"].ToString()), SqlUtils.fixText(row["description"].ToString()),
                    SqlUtils.fixText(row["pl_category"].ToString()), SqlUtils.fixText(row["pl_subcategory"].ToString()), SqlUtils.fixText(row["sch"].ToString()),
                    SqlUtils.fixText(row["pl_finish"].ToString()), SqlUtils.fixText(row["pl_d1"].ToString()), SqlUtils.fixText(row["pl_d2"].ToString()), SqlUtils.fixText(row["pl_price"].ToString()), SqlUtils.fixText(row["pl_cost"].ToString()));

                SqlUtils.executeScalar(sqlItem, true);
            }



            return 0;
        }
        #endregion functions
    }
}
