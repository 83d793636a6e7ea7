/*
 * Maintains the map table, whose rows tie a family name, type name and fitting standard member gid
 * to a component gid and name. Lookups and the existence check in insertOrUpdate query only the
 * first component connection. Insert, update and delete run on every connection in
 * table.vCalcComponentSqlConnections; a failure on the user connection is ignored when there are
 * exactly two connections, and any other failure is logged before the loop goes on. The fitting
 * standard member gid is derived from partId: for a standard fitting it is the project's
 * FittingStandard, otherwise the Fittings.dSystemComponent entry for the part id. Changes are
 * announced through the static mapChangedEvent with an action name and id 0.
 */
namespace vCalcData
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using BelsaVia;
    
  public class Map
    {
        /// <summary>
        /// Set by setRow and by the two lookup methods, which leave it on the first matching row;
        /// Id reads from it.
        /// </summary>
        DataRow row;

        public DataTable dt;
        /// <summary>
        /// Default view of dt, set by readDv; a later read builds a new dt, so this view keeps
        /// showing the old rows until readDv runs again.
        /// </summary>
        public DataView dv;
        /// <summary>
        /// Unique ID for database row
        /// </summary>
        public long Id
        {
            get
            {

                return (long)row["id"];
            }
        }
        readonly public string TableName = "map";
        public delegate void mapChangedEventDelegate(string actionName, long id);

        public static event mapChangedEventDelegate mapChangedEvent;

        public Map()
        {
        }

        public void setRow(DataRow r)
        {
            row = r;
        }

        //  ---------------------read-------------------------
        /// <summary>
        /// Read the map rows of a component into datatable
        /// </summary>
        public void read(string gid)
        {
            // Every row gets two extra constant columns, delete_image and add_image, filled from
            // configCommon.delPng and addPng through bound parameters.
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                    cmd.CommandText = "select  *, :del as delete_image,:add as add_image from " + TableName + " where component_gid=:component_gid";
                cmd.Parameters.Add("add", System.Data.DbType.String).Value = configNameSpace.configCommon.addPng;
                cmd.Parameters.Add("del", System.Data.DbType.String).Value = configNameSpace.configCommon.delPng;
                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = gid;
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlite_datareader);
                // Raised once dt is loaded, with "read" and id 0.
                mapChangedEvent?.Invoke("read",0);

            }
         }
        public DataView readDv(string componentgId)
        {
            read(componentgId);
            dv= dt.DefaultView;
            return dv;
        }

        //  ---------------------write-------------------------
        internal void insert(string familyName = "", string typeName = "", string partName = "", long partId = 0, string componentGuid = "",string component_name="")
        {
            // Writes the same row into each connection. Example: a partId for which
            // Fittings.isStandardFitting is true stores table.projectInformation.FittingStandard;
            // any other id is cast to int to index Fittings.dSystemComponent.
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        // id is not in the column list, so it is not supplied here.
                        string q = "Insert into " + TableName + "( family_name, type_name, part_name,component_gid,component_name " +
                           ",fitting_standard_member_gid) values (:family_name, :type_name, :part_name,:component_gid, :component_name, :fitting_standard_member_gid) ";
                        cmd.CommandText = q;
                        cmd.Parameters.Add("family_name", System.Data.DbType.String).Value = familyName;
                        cmd.Parameters.Add("type_name", System.Data.DbType.String).Value = typeName;
                        cmd.Parameters.Add("part_name", System.Data.DbType.String).Value = partName;
                        cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentGuid;
                        cmd.Parameters.Add("component_name", System.Data.DbType.String).Value = component_name;
                        cmd.Parameters.Add("fitting_standard_member_gid", System.Data.DbType.String).Value =
                           Fittings.isStandardFitting(partId) ?
                           table.projectInformation.FittingStandard :
                           Fittings.dSystemComponent[(int)partId];

                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Errors on the user connection are dropped only in the two-connection case;
                    // with one connection, or on any other connection, they are logged as fatal
                    // and the loop moves to the next connection.
                    if ((table.vCalcComponentSqlConnections.Count == 2) && (connection == table.vCalcUserComponentSqlConnection))
                    { }
                    else { log.fatal(log.eApp.vCalc, "Table  " + TableName + ", insert error:" + ex.Message); }
                }
            }
            // Raised once after all connections, even when every insert failed.
            mapChangedEvent?.Invoke("insert", 0);
        }
        internal void update(string familyName = "", string typeName = "", string partName = "", long partId = 0, string componentGuid = "",string component_name= "")
        {
            // Computed once before the loop, since it does not depend on the connection. It is
            // part of the WHERE clause, so an update touches rows only where family name, type
            // name and this gid all agree.
            string fitting_member_gid = Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : Fittings.dSystemComponent[(int)partId];

            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        // Only part_name, component_gid and component_name change; the three key
                        // columns stay as they were.
                        string q = "Update " + TableName + " set part_name =:part_name,component_gid =:component_gid";
                        q += ",component_name =:component_name";
                        q += " where family_name =:family_name and type_name=:type_name and fitting_standard_member_gid=:fitting_standard_member_gid";
                        cmd.CommandText = q;
                        cmd.Parameters.Add("family_name", System.Data.DbType.String).Value = familyName;
                        cmd.Parameters.Add("type_name", System.Data.DbType.String).Value = typeName;
                        cmd.Parameters.Add("part_name", System.Data.DbType.String).Value = partName;
                        cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentGuid;
                        cmd.Parameters.Add("component_name", System.Data.DbType.String).Value = component_name;
                        cmd.Parameters.Add("fitting_standard_member_gid", System.Data.DbType.String).Value = fitting_member_gid;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    if ((table.vCalcComponentSqlConnections.Count == 2) && (connection == table.vCalcUserComponentSqlConnection))
                    { }
                    else { log.fatal(log.eApp.vCalc, "Table  " + TableName + ", update error:" + ex.Message); }
                }
                // Inside the loop, so listeners get one "update" for each connection.
                mapChangedEvent?.Invoke("update", 0);
            }
        }
      public void insertOrUpdate(string familyName, string typeName, string partName, long partId, string componentGid,string componentName)
        {
            familyName ??= "unknown";
            typeName ??= "unknown";
            // The existence check reads only the first connection, so the choice between insert
            // and update follows that connection's content while the write itself goes to all of
            // them.
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where family_name=:family_name and type_name=:type_name " +
                    " and fitting_standard_member_gid=:fitting_standard_member_gid";
                // Null names were mapped to "unknown" above, for the lookup and for insert and update.
                cmd.Parameters.Add("family_name", System.Data.DbType.String).Value = familyName;
                cmd.Parameters.Add("type_name", System.Data.DbType.String).Value = typeName;
                cmd.Parameters.Add("fitting_standard_member_gid", System.Data.DbType.String).Value =
                    Fittings.isStandardFitting(partId) ?
                    table.projectInformation.FittingStandard :
                    Fittings.dSystemComponent[(int)partId];

                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(sqlite_datareader);
                // dt keeps the rows found by the check, not the row written afterwards.
                if (dt.Rows.Count == 0)
                {
                    insert(familyName, typeName, partName, partId, componentGid, componentName);
                }
                else { update(familyName, typeName, partName, partId, componentGid, componentName); }
            }
        }
        public void delete(long id)
        {
            // id is the value of the id column, as exposed by Id, bound as a parameter on each
            // connection.
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        cmd.CommandText = "delete from " + TableName + " where id =:id";
                        cmd.Parameters.Add("id", System.Data.DbType.String).Value = id;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    if ((table.vCalcComponentSqlConnections.Count == 2) && (connection == table.vCalcUserComponentSqlConnection))
                       { }
                    else {  log.fatal(log.eApp.vCalc, "Table  " + TableName + ", delete error:" + ex.Message); }
                }
                // Inside the loop, so listeners are notified once for each connection.
                mapChangedEvent?.Invoke("update", 0);
            }
        }

        //  ---------------------write end-------------------------
        //=================Select=================

        public int getPipeGUIDfromRevitName(string revitFamilyName, string? revitTypeName, out string? componentGid, out string? componentName)
        {
            componentGid = "";
            componentName = "";
            // Throws when the user component connection is not open; the query itself runs on the
            // first connection of vCalcComponentSqlConnections.
            if (table.vCalcUserComponentSqlConnection == null) { throw new Exception("Component database is not open"); }
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Matches on family and type only, with null names looked up as "unknown" as
                // insertOrUpdate stores them. When several fitting standard gids share these
                // names, the first row returned wins.
                cmd.CommandText = "select * from " + TableName + " where family_name=:family_name and type_name=:type_name ";
                cmd.Parameters.Add("family_name", System.Data.DbType.String).Value = revitFamilyName == null ? "unknown" : revitFamilyName;

                cmd.Parameters.Add("type_name", System.Data.DbType.String).Value = revitTypeName == null ? "unknown" : revitTypeName;

                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(sqlite_datareader);
            }
            // Returns 1 with both outputs empty when nothing matches, after logging a warning that
            // names both inputs.
            if (dt.Rows.Count == 0)
            {
                log.warn(log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            row = dt.Rows[0];
            componentGid = (string)this.row["component_gid"];

            // A row mapped to an empty or "unknown" component also returns 1, with componentGid
            // set to that value and componentName left empty; 0 means both outputs are filled.
            if ((componentGid == "") || (componentGid == "unknown")) { return 1; }
            componentName = (string)this.row["component_name"];

            return 0;
        }
        public int getFittingGUIDfromRevitName(
        string revitFamilyName,
        string revitTypeName,
        long partId,
        out string? componentGid, out string? componentName)
        {
            componentGid = "";
            componentName = "";
            if (table.vCalcUserComponentSqlConnection == null) { throw new Exception("Component database is not open"); }
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Like the pipe lookup, but also keyed on the fitting standard member gid derived
                // from partId, so it matches on the same three columns insertOrUpdate uses.
                cmd.CommandText = "select * from " + TableName + " where family_name=:family_name and type_name=:type_name  and fitting_standard_member_gid=:fitting_standard_member_gid";
                cmd.Parameters.Add("family_name", System.Data.DbType.String).Value = revitFamilyName == null ? "unknown" : revitFamilyName;
                cmd.Parameters.Add("type_name", System.Data.DbType.String).Value = revitTypeName == null ? "unknown" : revitTypeName;
                cmd.Parameters.Add("fitting_standard_member_gid", System.Data.DbType.String).Value =
                        Fittings.isStandardFitting(partId) ?
                       table.projectInformation.FittingStandard :
                       Fittings.dSystemComponent[(int)partId];
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(sqlite_datareader);
            }
            if (dt.Rows.Count == 0)
            {
                log.warn(log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            row = dt.Rows[0];
            componentGid = (string)this.row["component_gid"];

            if ((componentGid == "") || (componentGid == "unknown")) { return 1; }
            componentName = (string)this.row["component_name"];

            return 0;
        }

        //=================Select end=================

        public void update(long id, string fieldName, string value)
        {
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        // fieldName becomes a bracket-quoted column name with any ] doubled, while
                        // value and id are bound parameters, so value is sent as text whatever the
                        // column type.
                        string q = "Update " + TableName + " set ["+fieldName?.Replace("]", "]]") + "]  =:fvalue  where id =:id";
                        cmd.CommandText = q;
                        cmd.Parameters.Add("id", System.Data.DbType.String).Value = id;
                        cmd.Parameters.Add("fvalue", System.Data.DbType.String).Value = value;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    if ((table.vCalcComponentSqlConnections.Count == 2) && (connection == table.vCalcUserComponentSqlConnection))
                    { }
                    else { log.fatal(log.eApp.vCalc, "Table  " + TableName + ", delete error:" + ex.Message); }
                }
                mapChangedEvent?.Invoke("update", 0);
            }
        }

    }
}
