/*
 * Reads and writes per-size part numbers for a pipe component. readAllSizesForPipe returns one row
 * for every size in sizes2, filled from components_pipe and from the part numbers at two
 * locations: the configured Viking location and the project location. setLineFieldValue writes an
 * edited part number from such a row back. It creates the components_pipe row the first time a
 * size is edited. getPartsForPipe and getPipeDesc look up sizes and descriptions by gid. Location
 * and owner are recomputed from configuration on each call, so both the read and the write follow
 * the same rules.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace vListData
{
    public class ComponentPipe
    {
        public DataTable dt { get; set; }
        private readonly DataRow row;
        public DataView dv;
        public DataTable dtFLexLen;
        public long SizeId => (Int64)row[ "size_id"];
        public string GID => (string)row["gid"];

        public string ComponentGID => (string)row["component_gid"];

        public string SizeText { get => (string)row[ "size_text"];
            set { row[ "size_text"] = value;
            } }
        public double SizeValue { get => (double)row[ "size_value"];
            set { row[ "size_value"] = value;
            } }
        public long SelectedId { get; internal set; }

        /// <summary>
        /// The first half of the UNION lists sizes that already have a components_pipe row for this
        /// component. The second half lists the remaining sizes with blank gids, a blank part
        /// number and owner 'X'. Both halves select the same columns in the same order so the UNION
        /// lines up, and the whole result is sorted by imperial_val.
        /// </summary>
        public DataView readAllSizesForPipe(string componentgId)
        {
            DataTable dt;
            string safeGid = SqlUtils.fixText(componentgId ?? "");
            // When no project is open, the fab location stands in for the project location.
            string projLoc =  table.project==null ? configNameSpace.config_vList.FabLocationGid : table.project.Location ;
            string vikLoc = configNameSpace.config_vList.VikingLocation;
            bool isZenvizoLoc = vikLoc== projLoc;
            string enableV, enableU;
            if (isZenvizoLoc) {
                // At the Zenvizo location, only owner "V" may edit part numbers; elsewhere
                // editing is always enabled.
                string enable = configNameSpace.config_vList.CurrentOwner=="V" ? "1" : "0";    
                enableV = enable + " as enable_part_number";
                enableU = enable + " as enable_part_number";

            }
            else {
                enableV = "1 as enable_part_number" ;
                enableU = "1 as enable_part_number";
            }
            // The part number gid comes from the same location the part number is read from at
            // Zenvizo. Elsewhere it is always the project-location gid, even when the shown number
            // falls back to the Zenvizo one.
            string gid  = (isZenvizoLoc) ? "pn_v.gid as part_number_gid" : "pn_u.gid as part_number_gid";
            // Away from Zenvizo, the project-location number wins and the Zenvizo number is the
            // fallback.
            string pn = (isZenvizoLoc) ? "IFNULL(pn_v.part_number, '') as part_number" : "COALESCE(pn_u.part_number, pn_v.part_number, '') as part_number";
            // 'X' marks a size with no part number row at either location.
            string owner = (isZenvizoLoc) ? "IFNULL(pn_v.owner, 'X') as owner" : "COALESCE(pn_u.owner, pn_v.owner, 'X') as owner";
            
            dt = SqlUtils.read( 

                " select sizes2.id, imperial_val, sizes2.imperial_desc as size_text, p.gid as component_pipe_gid, "
                + gid + ", " + pn + ", " + owner + ", '0' as hideRow, 0 as DisableRow, "
                + enableV

                + " from sizes2 "

                + " left join components_pipe as p " + " on p.size_id = sizes2.id and p.component_gid = '"+ safeGid +"' " 

                + "left join part_numbers pn_v on pn_v.component_part_gid = p.gid and pn_v.location_gid = '"+ vikLoc + "' "
                + "left join part_numbers pn_u on pn_u.component_part_gid = p.gid and pn_u.location_gid = '"+ projLoc + "' "

                + " where p.component_gid = '" + safeGid + "' "

                +  " UNION " 
                + " select sizes2.id, imperial_val, sizes2.imperial_desc as size_text, '' as component_pipe_gid, '' as part_number_gid, '' as part_number, 'X' as owner, '0' as hideRow, 0 as DisableRow, "
                + enableU
                + " from sizes2 "

                + " where sizes2.id not in "
                + "     (select  size_id from components_pipe p"
                + "         where p.component_gid = '" + safeGid + "')"

                + " order by imperial_val");

            // An empty result only adds a notice; the same default view is returned either way.
            if (dt.Rows.Count == 0) {
                MsgBox.Show(res.Str("readAllSizes:No pipe sizes found for current schedule. componentgId:"+componentgId), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return dt.DefaultView;
            }
             
            return dt.DefaultView;
        }

        /// <summary>
        /// Maps each components_pipe gid of the component to its size description. ToDictionary
        /// throws if a gid occurs twice.
        /// </summary>
        internal Dictionary<string, string> getPartsForPipe( string componentGid)
        {
             
           var dic = SqlUtils.read("select gid, imperial_desc from components_pipe p " 
                               +"  left join sizes2 " 
                               +"  on sizes2.id = p.size_id " 
                               +"  where component_gid='"+SqlUtils.fixText(componentGid ?? "")+ "';")
            .AsEnumerable()
            .ToDictionary<DataRow, string, string>(
                       row => row.Field<string>(0),
                       row => row.Field<string>(1));
            return dic;
        }

        /// <summary>
        /// dr must carry the component_pipe_gid, part_number_gid and id columns produced by
        /// readAllSizesForPipe. Every statement is sent in one begin/commit batch, so either both
        /// the insert and the replace are applied or neither is.
        /// </summary>
        internal void setLineFieldValue(DataRow dr, string value)
        {
            string sql = "begin transaction;";

            string loc = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;
            string vikLocationId = configNameSpace.config_vList.VikingLocation;

            string owner, location;

            // Owner "V" writes to the Zenvizo location; everything else writes as "U" to the
            // project location.
            if (vikLocationId == loc && configNameSpace.config_vList.CurrentOwner == "V")
            {
                owner = "V";
                location = vikLocationId;
            }
            else
            {
                owner = "U";
                location = loc;
            }

            // The component gid is taken from table.components, not from dr. The currently loaded
            // component must therefore be the one the rows were read for.
            var componentGid = table.components.GID;

            var componentPipeGid = dr["component_pipe_gid"].ToString();

            // A blank gid means the row came from the second half of the UNION. A new gid is made
            // here, and the insert below creates the row with it.
            componentPipeGid = componentPipeGid == "" ? Guid.NewGuid().ToString() : componentPipeGid;

            var partNumberGid = dr["part_number_gid"].ToString();

            // Away from Zenvizo with only a Zenvizo number present, part_number_gid is blank. A
            // new project-location row is then added and the Zenvizo row is left alone. With an
            // existing gid, replace overwrites that row.
            partNumberGid = partNumberGid == "" ? Guid.NewGuid().ToString() : partNumberGid;

            var sizeId = (Int64)dr["id"];

            // This tests the original column rather than componentPipeGid, which has already been
            // filled in above.
            if (dr["component_pipe_gid"].ToString() == "")
            {
                sql += "insert into components_pipe (gid,component_gid,size_id,owner) values('" + componentPipeGid + "','"
                    + componentGid + "'," + sizeId.ToString() + ",'"+ owner + "'); ";
            }

            sql += "replace into part_numbers (gid,component_gid,component_part_gid,location_gid,part_number,owner) values('"
               + partNumberGid + "','"
               + componentGid + "','" + componentPipeGid + "','"
               + location + "','" + SqlUtils.fixText(value) + "','"+ owner + "') ;";
            sql += "Commit;";

            SqlUtils.execute(sql);
        }
         

        /// <summary>
        /// Builds "size type-name", for example "2 P-Steel" from size "2", type "P" and name
        /// "Steel". An empty string is returned when nothing is found.
        /// </summary>
        internal string getPipeDesc(string partGid)
        {
            var desc = SqlUtils.executeScalar("select s.imperial_desc || ' '||cat.type||'-'||c.name  "
                    + "\n from components_pipe p   "
                    + "\n  left join  components c on p.component_gid = c.gid "
                    + "\n  left join subcategory sc on sc.gid=c.subcategory_gid "
                    + "\n  left join category cat on cat.gid=sc.category_gid "
                    + "\n  left join sizes2 s on s.id=p.size_id "
                    + "\n where p.gid='"+ SqlUtils.fixText(partGid ?? "") +"';", true);
            if (desc != null) { return (string)desc; }
            return "";
        }
    }
}
