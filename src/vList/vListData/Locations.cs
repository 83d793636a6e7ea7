/*
 * Reads and edits the locations table through SqlUtils, raising the static locationsChangedEvent
 * with "update", "delete" or "insert" after each write that goes through. What a user sees and may
 * edit depends on config_vList.CurrentOwner. Owner "V" sees every row and may edit all of them.
 * Other owners see only rows whose visible is not 'N', and may edit only unowned rows or their
 * own. The active location gid comes from table.project when one is loaded, otherwise from
 * config_vList.FabLocationGid, and set writes both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;

namespace vListData {
    public class Locations {
        internal readonly string TableName = "locations";

        /// <summary>
        /// Static, so a handler attached once is notified of changes made through any Locations
        /// instance.
        /// </summary>
        public static event locationsChangedEventDelegate locationsChangedEvent;    //define the event

        public Locations () {
        }

        public delegate void locationsChangedEventDelegate (string actionName);

        /// <summary>
        /// The three computed columns share one owner test: a row qualifies when its owner is NULL,
        /// equals CurrentOwner, or CurrentOwner is "V". Qualifying rows get the edit and delete
        /// image paths and disable_row 1, and other rows get null images and 0. For example, with
        /// CurrentOwner "U", a row owned by "V" gets no images and disable_row 0.
        /// </summary>
        internal DataTable read () {
            string edit_imageBoth = " , IIF(owner  is NULL or owner = '" + configNameSpace.config_vList.CurrentOwner + "' or '" + configNameSpace.config_vList.CurrentOwner + "' = 'V','" +
                     configNameSpace.configCommon.editPng + "' , null)" +
                 " as edit_image ";

            string disableImageBoth = " , IIF(owner  is NULL or owner='" + configNameSpace.config_vList.CurrentOwner + "' or '" + configNameSpace.config_vList.CurrentOwner + "' = 'V' , 1 , 0)" +
                 " as disable_row ";


            string del_imageBoth = " , IIF(owner  is NULL or owner = '" + configNameSpace.config_vList.CurrentOwner + "' or '" + configNameSpace.config_vList.CurrentOwner + "' = 'V','" +
                     configNameSpace.configCommon.delPng + "' , null)" +
                 " as del_image ";


            // Only owner "V" also sees hidden rows; the same rule appears in getList, but keyed on
            // isCSRMode instead.
            string whereVisible = "";
            if (configNameSpace.config_vList.CurrentOwner != "V") {
                whereVisible = " where visible is not 'N' ";
            }

            return SqlUtils.read("Select  * " + configNameSpace.configCommon.add_image + edit_imageBoth + disableImageBoth + del_imageBoth + " ,'' as hideRow  from locations" + whereVisible + " order by owner,name;");
        }

        /// <summary>
        /// Resolves the active location the same way as set and PartNumbers do, then returns its
        /// owner, or "" when no locations row has that gid.
        /// </summary>
        public string getCurrentOwner () {
            string locationgid = table.project == null ? configNameSpace.config_vList.FabLocationGid : table.project.Location;

            object ret = SqlUtils.executeScalar("Select owner from locations where gid='" + locationgid + "';", true);
            if (ret != null) {
                return ret.ToString();
            }
            return "";
        }

        internal Dictionary<string, string> getList () {
            string whereClause = "";
            if (!configNameSpace.config_vList.isCSRMode) {
                whereClause = "where visible is not 'N' ";
            }
            // ToDictionary needs distinct gids; a repeated gid would throw instead of returning a
            // partial list.
            Dictionary<string, string> dict = SqlUtils.read("select gid,name from locations " + whereClause + " order by name").AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }

        /// <summary>
        /// Keeps the loaded project's location and the configured fabrication location in step;
        /// with no project only the config value changes.
        /// </summary>
        internal void set (string loc) {
            if (table.project != null) {
                table.project.Location = loc;
            }

            configNameSpace.config_vList.FabLocationGid = loc;
        }

        internal void update (string gid, string newName) {
            // Normalising and trimming before the duplicate check makes the check compare against
            // exactly the text that gets stored. A clash with any existing name shows a message
            // and returns without writing or raising the event.
            newName = ComponentCommon.fixText(newName).Trim();
            object ret = SqlUtils.executeScalar("Select name from locations where name == '" + newName + "' ;", true);
            if (ret != null) {
                MsgBox.Show("Name='" + newName + "' already exists");
                return;
            }
            SqlUtils.execute(SqlUtils.updateChangeSql() + "update locations set name='" + newName + "' where gid='" + gid + "';");
            locationsChangedEvent?.Invoke("update");
        }

        internal void delete (DataRow dr) {
            // Stops here when the ownership check on the row's owner does not pass, so nothing is
            // deleted and no event fires.
            if (!table.VikingCorporateCheck(TableName, dr["owner"].ToString(), false)) {
                return;
            }

            // One transaction removes the location, every part_numbers row of that location and
            // whatever updateDeletedGidSql adds for the deleted gid.
            SqlUtils.execute("begin transaction;"+
                "delete from locations  where gid='" + (string)dr["gid"] + "';"+
                "delete from part_numbers where location_gid='"+ (string)dr["gid"]+"';" +
                table.components.updateDeletedGidSql((string)dr["gid"], TableName, (string)dr["name"]) +
                "commit;");

            locationsChangedEvent?.Invoke("delete");
        }

        /// <summary>
        /// Creates a location named newName owned by CurrentOwner, then copies every part_numbers
        /// row of the source location into it, all in one transaction.
        /// </summary>
        internal void duplicate (string sourceLocationGid, string newName) {
            newName = ComponentCommon.fixText(newName).Trim();
            string str = "Select name from locations where name == '" + newName + "' ;";
            object ret = SqlUtils.executeScalar(str, true);
            if (ret != null) {
                MsgBox.Show("Name='" + newName + "' already exists");
                return;
            }

            // Reading the columns from the table keeps the copy in line with the schema. Moving
            // gid, owner and location_gid to the front makes the insert list match the select,
            // which supplies new values for those three and copies the rest. Example: columns
            // gid,component_gid,owner,location_gid,part_number give colsAll
            // "component_gid,part_number" and all
            // "gid,owner,location_gid,component_gid,part_number".
            List<string> cols = SqlUtils.columnNames("part_numbers");
            cols.Remove("gid");
            cols.Remove("owner");
            cols.Remove("location_gid");
            string colsAll = string.Join(",", cols);
            cols.Insert(0, "location_gid");
            cols.Insert(0, "owner");
            cols.Insert(0, "gid");
            string all = string.Join(",", cols);

            string gid = Guid.NewGuid().ToString();
            str = "begin transaction;" +
                "insert into locations (gid,name,owner) values ('" + gid + "','" + newName + "','" + configNameSpace.config_vList.CurrentOwner + "' ); ";
            str = str + "insert into part_numbers (" + all + ") " +
            " select " + SqlUtils.SqlGid + ",'" + configNameSpace.config_vList.CurrentOwner + "','" + gid + "'," + colsAll +
           " from part_numbers where  location_gid='" + sourceLocationGid + "';";
            str = str + SqlUtils.updateChangeSql() + "commit;";
            SqlUtils.execute(str);
            locationsChangedEvent?.Invoke("insert");
        }

        /// <summary>
        /// Same name rule as update; the new row gets a fresh Guid and CurrentOwner, and the
        /// update-change SQL runs in the same execute.
        /// </summary>
        internal void insert (string newName) {
           
            newName = ComponentCommon.fixText(newName).Trim();
            object ret = SqlUtils.executeScalar("Select name from locations where name == '" + newName + "' ;", true);
            if (ret != null) {
                MsgBox.Show("Name='" + newName + "' already exists");
                return;
            }

            string gid = Guid.NewGuid().ToString();
            SqlUtils.execute(SqlUtils.updateChangeSql()+"insert into locations (gid,name,owner) values ('" + gid + "','" + newName + "','" + configNameSpace.config_vList.CurrentOwner + "' ); ");
            locationsChangedEvent?.Invoke("insert");
        }


        /// <summary>
        /// Maps every location name to its cynotor_name, hidden rows included; insert, update and
        /// duplicate refuse repeated names, which ToDictionary requires here.
        /// </summary>
        internal static Dictionary<string, string> getVFSLocations () {
            Dictionary<string, string> dict = SqlUtils.read("Select name,cynotor_name from locations")
               .AsEnumerable()
               .ToDictionary(row => row.Field<string>(0), row => row.Field<string>(1));
            return dict;
        }

        /// <summary>
        /// Returns cynotor_name rather than name, and "" whenever the scalar result is not a
        /// string, such as when no row matches.
        /// </summary>
        internal string getName (string locationGid) {
            object ret = SqlUtils.executeScalar("Select cynotor_name from locations where gid='" + locationGid + "'", true);
            if (ret is string s) {
                return s;
            }
            return "";
        }
    }
}
