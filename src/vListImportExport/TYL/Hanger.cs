/*
 * Rebuilds the hangerlines table from the category '4' rows of tyl_loose. It then reads the new
 * rows back, gives each line name a running suffix and hands every row to hangers.insertParts. The
 * suffix updates are collected into one SQL string that runs only after all insertParts calls.
 * Returns 0 when tyl_loose is empty or all steps succeed, and 1 after logging an exception.
 */
using System;
using System.Data;
using vListData;
using BelsaVia;
namespace TYL
{
    class Hanger
    {

        #region methods



        internal int processHanger()
        {
            if (vListData.SqlUtils.isEmpty(@"tyl_loose")) return 0;
            try
            {
                // The kit gid comes from the owner 'U' mapping when one exists, else from owner
                // 'V', else it is an empty string. A length that rounds to 0.00 or below becomes
                // 0.0, and any other length is kept unrounded: -0.003 gives 0.0, while 1.257 stays
                // 1.257.
                var sql = @$"delete  from hangerlines;
insert into hangerlines (gid,line_name, qty,hanger_kit_gid,import_diameter,import_length,color_name) 
  select {SqlUtils.SqlGid},LineNo,Qty,IIF(mu.component_gid is null,
  IIF(mv.component_gid is null,'',mv.component_gid),mu.component_gid),
  HangerPipeSize,iif(Round(HangerLength,2)<=0.0,0.0,HangerLength) as HangerLength  ,Color 
 from tyl_loose  
 left join map_hangers mu on mu.hanger_code_tyl=HangerType and mu.owner='U' 
 left join map_hangers mv on mv.hanger_code_tyl=HangerType and mv.owner='V' 
 where CategoryID='4' 
";


                vListData.SqlUtils.executeNonQuery(sql);
                sql = @" select line_name,gid,hanger_kit_gid,import_length,import_diameter,import_length_type from hangerlines order by line_name,ROWID ";
                var dt = SqlUtils.read(sql);
                string v1 = "";
                int counter = 0;
                sql = "Begin transaction;";
                foreach (DataRow row in dt.Rows)
                {
                    string lineName1 = (string)row[@"line_name"];
                    // Rows arrive sorted by line_name, so equal names are consecutive and the
                    // counter restarts at each new name: A, A, B become A.1, A.2, B.1.
                    if (lineName1 != v1)
                    {
                        v1 = lineName1;
                        counter = 0;
                    }
                    counter++;
                    sql += "update hangerlines set line_name =line_name||'." + counter + "' where gid='" + (string)row["gid"] + "';";

                    vListData.table.hangers.insertParts((string)row["gid"],
                                         (string)row["hanger_kit_gid"],
                                         (double)row["import_length"] * 12.0, //FT to INCH
                                         (double)row["import_diameter"],
                                         false, //is_tight_tolerance
                                         (string)row["import_length_type"] == "CC", //is_center_to_center
                                         0, //mfg_height
                                         0, //special_height_mod
                                         0); //special_height

                }
                sql += "commit;";
                vListData.SqlUtils.executeNonQuery(sql);
            }
            catch (Exception ex1)
            {
                log.fatal(log.eApp.vList, "processHanger error:" + ex1.Message, true);
                return 1;
            }
            return 0;

        }



        #endregion
    }
}
