/*
 * Keeps the map table, which links a family name, a type name and a fitting standard member gid to
 * a component gid and name. The same statements are run against each connection in
 * table.vCalcComponentSqlConnections. On any error, the connection equal to
 * vCalcUserComponentSqlConnection is skipped silently when there are exactly two connections;
 * other errors are logged. Lookups read only the first connection. The fitting_standard_member_gid
 * key comes from partId: standard fittings use the project's FittingStandard, other parts use
 * BelsaVia.Fittings.dSystemComponent indexed by partId. Changes raise the static mapChangedEvent.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Forms;

namespace vCalcData
{
    public class Map
    {
        /// <summary>
        /// The actionName argument is "read", "insert" or "update", and the id passed is always 0.
        /// </summary>
        public delegate void mapChangedEventDelegate(string actionName, long id);
        /// <summary>
        /// Static, so listeners hear changes made through any Map instance.
        /// </summary>
        public static event mapChangedEventDelegate mapChangedEvent;
        public void setRow(DataRow r)
        {
            row = r;
        }
        private DataRow row;
        public DataTable dt;
        /// <summary>
        /// Set by readDv to the DefaultView of the latest dt.
        /// </summary>
        public DataView dv;
        /// <summary>
        /// Reads the cursor row, which is only set by setRow and by the two lookup methods.
        /// </summary>
        public long Id { get { return (Int64)row["id"]; } }


        public readonly string TableName = "map";
        public Map()
        {
        }
        public void read(String gid)
        {
            // Adds two constant string columns, taken from configuration values, to every returned
            // row alongside the stored columns.
            string sql = "select  *, :del as delete_image,:add as add_image from " + TableName + " where component_gid=:component_gid";
            using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
            {
                command.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                command.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                command.Parameters.Add("component_gid", DbType.String).Value = gid;
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                // Raised inside the using block, after dt has been loaded.
                mapChangedEvent?.Invoke("read",0);
            }
        }
        /// <summary>
        /// Each call replaces dt, so a view returned earlier still refers to the old table.
        /// </summary>
        public DataView readDv(String componentgId)
        {            
            read(componentgId);
            dv = dt.DefaultView;
            return dv;
        }

        /// <summary>
        /// Each connection is written separately with no shared transaction, so one connection can
        /// receive the row while another fails. The event is raised once, after all connections
        /// have been tried.
        /// </summary>
        internal void insert(string familyName = "", string typeName = "", string partName = "", long partId = 0, string componentGuid="",string component_name="")
        {
            foreach (var con in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var command = new SQLiteCommand(con))
                    {
                        string sql = $"Insert into {TableName}( family_name, type_name, part_name,component_gid,component_name ,fitting_standard_member_gid) values (:family_name, :type_name, :part_name,:component_gid, :component_name, :fitting_standard_member_gid) ";
                        command.CommandText = sql;
                        command.Parameters.Add("family_name", DbType.String).Value = familyName;
                        command.Parameters.Add("type_name", DbType.String).Value = typeName;
                        command.Parameters.Add("part_name", DbType.String).Value = partName;                        
                        command.Parameters.Add("component_gid", DbType.String).Value = componentGuid;
                        command.Parameters.Add("component_name", DbType.String).Value = component_name;                       
                        // Example: a standard-fitting partId stores the project's FittingStandard.
                        // Any other partId is cast to int and used as the key into
                        // dSystemComponent.
                        command.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = BelsaVia.Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[(int)partId];
                        command.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Errors on the user connection are ignored only when exactly two connections
                    // are open; in any other arrangement they are logged.
                    if(table.vCalcComponentSqlConnections.Count==2 && con == table.vCalcUserComponentSqlConnection)
                    {
                        continue;
                    }
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "Table  " + TableName + ", insert error:" + ex.Message);
                }                
            }
            mapChangedEvent?.Invoke("insert", 0);
        }
        /// <summary>
        /// Matches rows on family, type and key, so every matching row gets the new part and
        /// component values, and none is added when nothing matches.
        /// </summary>
        internal void update(string familyName = "", string typeName = "", string partName = "", long partId = 0, string componentGuid = "", string component_name = "")
        {            
            string partGid;
            if (BelsaVia.Fittings.isStandardFitting(partId))
            {
                partGid = table.projectInformation.FittingStandard;
            }
            else
            {
                partGid= BelsaVia.Fittings.dSystemComponent[(int)partId];
            }
            foreach (var con in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var command = new SQLiteCommand(con))
                    {
                        string sql = $"Update " + TableName + " set part_name =:part_name,component_gid =:component_gid,component_name =:component_name"; 
                        sql += " where family_name =:family_name and type_name=:type_name and fitting_standard_member_gid=:fitting_standard_member_gid";
                        command.CommandText = sql;
                        command.Parameters.Add("family_name", DbType.String).Value = familyName;
                        command.Parameters.Add("type_name", DbType.String).Value = typeName;
                        command.Parameters.Add("part_name", DbType.String).Value = partName;
                        command.Parameters.Add("component_gid", DbType.String).Value = componentGuid;
                        command.Parameters.Add("component_name", DbType.String).Value = component_name;                        
                        command.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = BelsaVia.Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[(int)partId];
                        command.ExecuteNonQuery();
                        
                    }
                }
                catch (Exception ex)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && con == table.vCalcUserComponentSqlConnection)
                    {
                        continue;
                    }
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "Table  " + TableName + ", update error:" + ex.Message);
                }

                // Inside the loop, so the event fires once per connection that is not skipped.
                mapChangedEvent?.Invoke("update", 0);
            }
        }
        /// <summary>
        /// Existence is checked only on the first connection, with null names looked up as
        /// "unknown", and stored as "unknown". That result decides between insert and update for all
        /// connections.
        /// </summary>
        public void insertOrUpdate(string familyName, string typeName, string partName, long partId, string componentGid,string  componentName)
        {
            // Null names are stored and matched as "unknown", which keeps these rows findable by
            // the lookup methods.
            familyName ??= "unknown";
            typeName ??= "unknown";
            // The existence check reads only the first connection. Its result chooses insert or
            // update for every connection, even if another connection holds a different set of
            // rows.
            using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                string sql = "select * from " + TableName + " where family_name=:family_name and type_name=:type_name  and fitting_standard_member_gid=:fitting_standard_member_gid";
                command.CommandText = sql;
                command.Parameters.Add("family_name", DbType.String).Value = familyName;
                command.Parameters.Add("type_name", DbType.String).Value = typeName;
                command.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = BelsaVia.Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[(int)partId];
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                if (dt.Rows.Count == 0)
                {
                    insert(familyName, typeName, partName, partId, componentGid,componentName);
                }
                else
                {
                    update(familyName, typeName, partName, partId, componentGid,componentName);
                }
            }
        }
        /// <summary>
        /// The id is bound as a string parameter. The "update" event fires once per connection that
        /// is not skipped.
        /// </summary>
        public void delete(long id)
        {
            foreach (var con in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var command = new SQLiteCommand(con))
                    {
                        command.CommandText = "delete from " + TableName + " where id =:id";
                        command.Parameters.Add("id", DbType.String).Value = id;
                        command.ExecuteNonQuery();

                    }
                }
                catch (Exception ex)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && con == table.vCalcUserComponentSqlConnection)
                    {
                        continue;
                    }
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "Table  " + TableName + ", delete error:" + ex.Message);
                }
                mapChangedEvent?.Invoke("update", 0);
            }
        }
        /// <summary>
        /// Returns 0 with both outputs filled when a mapping exists. It returns 1 when no row
        /// matches the family and type, or when the mapped gid is "" or "unknown". Throws when the
        /// user component connection is null, even though the query itself runs on the first
        /// connection.
        /// </summary>
        public int getPipeGUIDfromRevitName(string revitFamilyName, string revitTypeName, out string componentGid, out string componentName)
        
    {
            componentGid = "";
            componentName = "";
            if (table.vCalcUserComponentSqlConnection == null)
            {
                throw new Exception("Component database is not open");
            }
            using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Only family and type are matched, with no fitting key, so the first of several
                // rows differing by key is used.
                command.CommandText = $"select * from {TableName}"
                +$" where family_name=:family_name and type_name=:type_name ";
                command.Parameters.Add("family_name", DbType.String).Value = revitFamilyName == null ? "unknown" : revitFamilyName;
                command.Parameters.Add("type_name", DbType.String).Value = revitTypeName == null ? "unknown" : revitTypeName;                
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }
            if (dt.Rows.Count == 0)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            // Moves the cursor, so Id now refers to the matched row.
            row = dt.Rows[0];
            componentGid = (string)row["component_gid"];
            // An empty or "unknown" gid counts as unmapped, and componentName stays "".
            if (componentGid == "" || componentGid == "unknown")
            {
                return 1;
            }
            componentName = (string)row["component_name"];
            return 0;
        }
        /// <summary>
        /// Same contract as the pipe lookup, but the match also includes the fitting key derived
        /// from partId, so a family and type pair can map differently for each fitting standard.
        /// </summary>
        public int getFittingGUIDfromRevitName(string revitFamilyName, string revitTypeName, long partId, out string componentGid, out string componentName)
        {
            componentGid = "";
            componentName = "";
            if (table.vCalcUserComponentSqlConnection == null)
            {
                throw new Exception("Component database is not open");
            }
            using (var command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {                
                command.CommandText = $"select * from {TableName}"
                + $" where family_name=:family_name and type_name=:type_name  and fitting_standard_member_gid=:fitting_standard_member_gid";
                command.Parameters.Add("family_name", DbType.String).Value = revitFamilyName == null ? "unknown" : revitFamilyName;
                command.Parameters.Add("type_name", DbType.String).Value = revitTypeName == null ? "unknown" : revitTypeName;
                command.Parameters.Add("fitting_standard_member_gid", DbType.String).Value = BelsaVia.Fittings.isStandardFitting(partId) ? table.projectInformation.FittingStandard : BelsaVia.Fittings.dSystemComponent[(int)partId];
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }
            if (dt.Rows.Count == 0)
            {
                BelsaVia.log.warn(BelsaVia.log.eApp.vCalc, "Revit element name was not found:" + revitFamilyName + " / " + revitTypeName);
                return 1;
            }
            row = dt.Rows[0];
            componentGid = (string)row["component_gid"];
            if (componentGid == "" || componentGid == "unknown")
            {
                return 1;
            }
            componentName = (string)row["component_name"];
            return 0;
        }
        /// <summary>
        /// Sets one named column on the row with this id in each connection. The column name is
        /// bracket-quoted with "]" doubled, so it cannot end the quoting early; a null name becomes
        /// an empty column name. The value is always bound as a string.
        /// </summary>
        public void update(long id, string fieldName, string value)
        {

            foreach (var con in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var command = new SQLiteCommand(con))
                    {
                        string sql = $"Update " + TableName + " set [" + (fieldName ?? "").Replace("]", "]]") + "]  =:fvalue "; 
                        sql += " where id =:id";
                        command.CommandText = sql;
                        command.Parameters.Add("id", DbType.String).Value = id;
                        command.Parameters.Add("fvalue", DbType.String).Value = value;
                        command.ExecuteNonQuery();

                    }
                }
                catch (Exception ex)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && con == table.vCalcUserComponentSqlConnection)
                    {
                        continue;
                    }
                    BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "Table  " + TableName + ", delete error:" + ex.Message);
                }

                // Fires per connection, as in the other update.
                mapChangedEvent?.Invoke("update", 0);
            }
        }

    }
}
