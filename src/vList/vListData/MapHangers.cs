/*
 * Keeps map_hangers, which links an imported hanger code to a component gid. The code goes in
 * hanger_code for lanvozo data and in hanger_code_tyl for tyl data, with separate rows per owner
 * 'U' and 'V'. readHangerParts lists the imported codes with their resolved mapping, taking the
 * 'U' row ahead of the 'V' row, and readAllHangers lists the mapping rows themselves. Writes look
 * up an existing row for CurrentOwner before inserting one, and most of them raise the static
 * mapChangedEvent. mapSelectionEvent is a separate static relay that callers fire through
 * mapSelectionEventInvoke.
 */
using System;
using System.Data;
using System.Windows.Forms;
using BelsaVia;

namespace vListData {
    public class MapHangers {


        internal readonly string TableName = "map_hangers";

        public static event mapChangedEventDelegate mapChangedEvent;    //define the event
        public static event mapSelectionEventDelegate mapSelectionEvent;
        /// <summary>
        /// Lets code outside this class raise mapSelectionEvent; it does nothing when no handler is
        /// attached.
        /// </summary>
        public static void mapSelectionEventInvoke (string action, DataRow dr) {
            mapSelectionEvent?.Invoke(action, dr);
        }


        public MapHangers () {
        }

        public delegate void mapChangedEventDelegate (string actionName);
        public delegate void mapSelectionEventDelegate (string action, DataRow dr);

        /// <summary>
        /// typ picks the source: "tyl", "export", or anything else, which falls back to the lanvozo
        /// query. Each query joins map_hangers twice, as mu for owner 'U' and as mv for owner 'V',
        /// and the IIF chains take the U value, else the V value, else ''. Example: a code mapped
        /// only by 'V' shows the V gid and component name, and an unmapped code shows '' for name,
        /// gid and component_gid.
        /// </summary>
        internal DataTable readHangerParts (string typ = "lanvozo") {
            string sqlStr;
            if (typ == "tyl") {
                // Only tyl_loose rows with CategoryId '4' are listed, keyed on HangerType.
                // Grouping on owner_ and import_name leaves one row per code and resolved owner.
                sqlStr = "select 'hangers_tyl' as table_type, HangerType as import_name,\n" +

                "iiF(mu.owner is null,mv.owner,mu.owner) as owner_,\n" +
                "IIF(cu.name is null,IIF(cv.name is null,'',cv.name),cu.name) as name,\n" +
                "IIF(mu.gid is null,IIF(mv.gid is null,'',mv.gid),mu.gid) as gid,\n" +
                 "IIF(cu.gid is null,IIF(cv.gid is null,'',cv.gid),cu.gid) as component_gid,\n" +
                  "0 as hide_row,'" + configNameSpace.configCommon.editPng + "' as  edit_image \n" +
                " from tyl_loose \n" +
                " left join map_hangers mu on mu.hanger_code_tyl=tyl_loose.HangerType  and mu.owner ='U' \n" +
                " left join map_hangers mv on mv.hanger_code_tyl=tyl_loose.HangerType  and mv.owner ='V'\n" +
                "  left join components cu on cu.gid=mu.component_gid \n" +
                "  left join components cv on cv.gid=mv.component_gid \n" +
                   " where  CategoryId='4'\n group by owner_,import_name ;\n";

            } else if (typ == "export") {
                // Starts from the hanger kits in HangerLines and reports the U mapping's code
                // unless it is NULL or empty, then the V one. The same value is emitted as both
                // hanger_code and hanger_code_, and rows are grouped by component name.
                sqlStr = "Select 'hangers' as table_type, "+
                "iiF(mu.hanger_code is null or mu.hanger_code='',mv.hanger_code,mu.hanger_code) as hanger_code,\n"+
                 "iiF(mu.hanger_code is null or mu.hanger_code='',mv.hanger_code,mu.hanger_code) as hanger_code_,\n" +

                " iiF(mu.hanger_code is null or mu.hanger_code='',mv.owner,mu.owner) as owner,\n"+
                " c.name as name,\n"+
              " iiF(mu.owner is null,mv.gid,mu.gid) as gid,\n"+
                 "c.gid as component_gid,0 as hide_row,'" + configNameSpace.configCommon.editPng + "' as  edit_image \n"+
                " from HangerLines hl\n" +
                "  left join map_hangers mu on mu.component_gid=hl.hanger_kit_gid and mu.owner='U'\n"+
                "left join map_hangers mv on mv.component_gid=hl.hanger_kit_gid and mv.owner='V'\n" +
                "  left join components c on c.gid=hl.hanger_kit_gid \n" +
                "  group by name";



            } else {
                // idx is a constant 0 here; only readAllHangers numbers its rows.
                sqlStr = "Select 0 as idx,'hangers' as table_type, lanvozo_hangerData.code as import_name,\n" +
                "iiF(mu.owner is null,mv.owner,mu.owner) as owner_,\n" +
                "IIF(cu.name is null,IIF(cv.name is null,'',cv.name),cu.name) as name,\n" +
                 "IIF(mu.gid is null,IIF(mv.gid is null,'',mv.gid),mu.gid) as gid,\n" +
                  "IIF(cu.gid is null,IIF(cv.gid is null,'',cv.gid),cu.gid) as component_gid,\n" +
                   "0 as hide_row,\n" +
                      "  '" + configNameSpace.configCommon.editPng + "' as  edit_image \n";
                   sqlStr += " from lanvozo_hangerData\n" +
                " left join map_hangers mu on mu.hanger_code=lanvozo_hangerData.code and mu.owner ='U' \n" +
                " left join map_hangers mv on mv.hanger_code=lanvozo_hangerData.code and mv.owner ='V'\n" +
                "  left join components cu on cu.gid=mu.component_gid \n" +
                "  left join components cv on cv.gid=mv.component_gid \n" +
                " group by lanvozo_hangerData.code; ";
            }
            return SqlUtils.read(sqlStr);
        }

        /// <summary>
        /// Lists every mapping row, or only owner 'U' rows when showAll is false; a NULL owner is
        /// shown as 'U', and missing component data is shown as ''.
        /// </summary>
        internal DataTable readAllHangers (bool showAll = true) {
            string where = "";
            if (!showAll) {
                where = " where m.owner is  'U' ";

            }

            DataTable dt = SqlUtils.read("Select 0 as idx,'hanger' as table_type,m.hanger_code as hanger_code,m.hanger_code_tyl as hanger_code_tyl,"+
                "IIF(m.owner is null,'U',m.owner) as owner, " +
                "IIF(c.name is null,'',c.name) as name," +
                "IIF(m.gid is null,'',m.gid) as gid,"+
                "IIF(c.subcategory_gid is null, '',c.subcategory_gid) as component_gid,"+
                " 0 as disable_row," +
                "'" + configNameSpace.configCommon.editPng + "' as  edit_image, " +
                " '" + configNameSpace.configCommon.delPng + "' as  del_image " +
               " from map_hangers m " +
                "  left join components c  on c.gid=m.component_gid " + where + " order by name");


            // Overwrites the placeholder idx with 1..n in the name order the query returned, e.g.
            // three rows become 1, 2 and 3.
            int idx = 0;
            foreach (DataRow dr in dt.Rows) {
                dr["idx"] = ++idx;
            }

            return dt;
        }

        /// <summary>
        /// Writes one field through Update.saveNowComponent and, unlike the other writers, raises
        /// no mapChangedEvent.
        /// </summary>
        internal void update (string gid, string fieldName, string value) {
            Update.saveNowComponent("map_hangers", fieldName, value, " where gid='" + gid + "'", true);
        }

        /// <summary>
        /// Assigns kit kitGid to the imported code in dr for CurrentOwner. table_type "hangers"
        /// selects hanger_code, and any other type, such as the 'hangers_tyl' rows from
        /// readHangerParts, selects hanger_code_tyl. Single quotes are doubled so the code can sit
        /// inside an SQL literal. An existing row is repointed, and otherwise a new row with a
        /// fresh Guid is inserted; both paths raise "update".
        /// </summary>
        internal void update (DataRow dr, string kitGid) {
            string name = (string)dr["import_name"];
            string nameSql = name.Replace("'", "''");
            string FieldName = (string)dr["table_type"] == "hangers" ? "hanger_code" : "hanger_code_tyl";

            object ret = SqlUtils.executeScalar("Select gid from map_hangers where " + FieldName + "='" + nameSql + "' and owner='" + configNameSpace.config_vList.CurrentOwner + "';", true);

            if (ret != null) {
                Update.saveNowComponent("map_hangers", "component_gid", kitGid, " where gid='" + (string)ret + "'", true);
            } else {
                string gid = Guid.NewGuid().ToString();
                SqlUtils.execute("insert into map_hangers  (gid,component_gid," + FieldName + ",owner) " +
                    "values ('" + gid + "','" + kitGid + "','" + nameSql + "','" + configNameSpace.config_vList.CurrentOwner + "' ); ");
            }
            
            mapChangedEvent?.Invoke("update");
        }

        internal void delete (string gid) {
            // The updateDeletedGidSql statements run in the same execute, ahead of the delete.
            SqlUtils.execute(table.components.updateDeletedGidSql(gid, TableName, TableName) + "delete from map_hangers where gid='" + gid + "';");
            mapChangedEvent?.Invoke("delete");
        }

        /// <summary>
        /// Looks up the row for this component and CurrentOwner. If one exists, only non-empty code
        /// arguments overwrite its columns, so passing "" leaves a code as it was. Otherwise a row
        /// is inserted, with '' for any code not given. An exception is logged through log.fatal
        /// and swallowed, and in that case no event is raised.
        /// </summary>
        internal void insert (string hangerKitCom, string hangerCode = "", string hangerCodeTyl = "") {
            try {
                object ret = SqlUtils.executeScalar("select gid from map_hangers where component_gid='" + hangerKitCom + "' and owner='" + configNameSpace.config_vList.CurrentOwner + "';", true);
                if (ret != null) {
                    if (hangerCode != "") Update.saveNowComponent("map_hangers", "hanger_code", hangerCode, " where gid='" + ret.ToString() + "'", true);
                    if (hangerCodeTyl != "") Update.saveNowComponent("map_hangers", "hanger_code_tyl", hangerCodeTyl, " where gid='" + ret.ToString() + "'", true);
                    mapChangedEvent?.Invoke("insert");
                    return;
                }


                string gid = Guid.NewGuid().ToString();
                SqlUtils.execute("insert into map_hangers  (gid,component_gid,hanger_code,hanger_code_tyl,owner) values ('" + gid + "','" + hangerKitCom + "','" + hangerCode.Replace("'", "''") + "','" + hangerCodeTyl.Replace("'", "''") + "','" + configNameSpace.config_vList.CurrentOwner + "' ); ");
                mapChangedEvent?.Invoke("insert");
            } catch (Exception e) {
                log.fatal(log.eApp.vpart, "map_hanger.cs insert() " + e.Message);
            }
        }

        /// <summary>
        /// "lanvozo" selects hanger_code, and any other tableName selects hanger_code_tyl. A code
        /// that already exists for CurrentOwner shows a message but still raises "insert", so
        /// listeners refresh either way.
        /// </summary>
        internal void insert (string tableName, string newName) {
            newName = newName.Trim();
            string newNameSql = newName.Replace("'", "''");
            bool lanvozo = tableName == "lanvozo";
            string columnName = lanvozo ? "hanger_code" : "hanger_code_tyl";
            object ret = SqlUtils.executeScalar("Select gid from map_hangers where " + columnName + "='" + newNameSql + "' and owner='" + configNameSpace.config_vList.CurrentOwner + "';", true);

            if (ret != null) {
                MsgBox.Show(columnName + "='" + newName + "' and owner=" + configNameSpace.config_vList.CurrentOwner + " already exists");
                mapChangedEvent?.Invoke("insert");
                return;
            }


            string gid = Guid.NewGuid().ToString();
            // here the new record is saved to the DB before a hanger is set
            SqlUtils.execute("insert into map_hangers  (gid," + columnName + ",component_gid,owner) values ('" + gid + "','" + newNameSql + "','','" + configNameSpace.config_vList.CurrentOwner + "' ); ");

            mapChangedEvent?.Invoke("insert");
        }
    }
}
