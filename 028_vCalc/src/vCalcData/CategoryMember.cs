/*
 * Represents rows of the category_members table: dt is loaded from the first component connection,
 * one current row sits behind the typed properties, and every write goes to all component
 * connections. Setting CategoryGID, Name, Owner or Notes changes that row and rewrites it at once
 * through update(). insert, addCategoryMember and RenameCategoryMember create or rename members by
 * name within a category. A row must first be loaded by a read method or setRow. All instances
 * share the static dFittingMember map and categoryMemberChangedEvent, and after a write the map
 * and dt are refreshed only while the event has a subscriber.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using BelsaVia;
using System.Windows.Forms;
using ZenbeRel;
using System.Security.Cryptography;

namespace vCalcData
{
    public class CategoryMember

    {
        /// <summary>
        /// Static gid-to-name map of the members whose category_gid is configHA.fittingCategoryGID.
        /// buildFittingMembersList swaps in a new dictionary each time, so a reference taken
        /// earlier keeps the old entries.
        /// </summary>
        public static Dictionary<string, string> dFittingMember = new Dictionary<string, string>();
        /// <summary>
        /// The current row behind the properties. The read methods point it at the first loaded
        /// row, and insertUpdate may point it at another row after a write.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// The last table loaded by a read method. Each read replaces it with a new DataTable
        /// instead of refilling it.
        /// </summary>
        public DataTable dt;
        public readonly string TableName = "category_members";

        public CategoryMember()
        {

        }
        /// <summary>
        /// Handlers get the action ("update", "insert" or "delete") and a gid. For "delete" that
        /// gid is the category's, not the member's.
        /// </summary>
        public delegate void categoryMemberChangedEventChangedEventDelegate(string Name, string gid);

        public static event categoryMemberChangedEventChangedEventDelegate categoryMemberChangedEvent;

        /// <summary>
        /// Like the other row-backed getters, this throws while no row is loaded, and the string
        /// cast fails if the column holds DBNull.
        /// </summary>
        public string GID
        {
            get
            {
                return (string)row["gid"];
            }
        }

        public string CategoryGID
        {
            get
            {
                return (string)row["category_gid"];
            }
            set
            {
                write("category_gid", value);
            }
        }
        public string Name
        {
            get
            {
                return (string)row["name"];
            }
            set
            {
                write("name", value);
            }
        }
        public string Owner
        {
            get
            {
                return (string)row["owner"];
            }
            set
            {
                write("owner", value);
            }
        }
        public string Notes
        {
            get
            {
                return (string)row["notes"];
            }
            set
            {
                write("notes", value);
            }
        }

        /// <summary>
        /// These three are plain in-memory values. write, the read methods and insertUpdate never
        /// touch them, so they are not stored in category_members.
        /// </summary>
        public string ShortName { get; set; }
        public string CFactor { get; set;  }
        public string Roughness { get; set; }

        /// <summary>
        /// Set by write and cleared only by save. A call to update() alone leaves it true.
        /// </summary>
        public bool isDirty { get; internal set; }


        /// <summary>
        /// Used by the setters. An unchanged value returns at once, and a duplicate name is refused
        /// with a message box and dropped. Otherwise the row is changed and written through
        /// update(), which may repoint row when the event has subscribers. isDirty stays true after
        /// that write, so a later save() writes the row once more.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal)) return;

            if ( index== "name") {
                if (!validName(this.CategoryGID , (string)newVal)) return;
            }
            row[index] = newVal;
            isDirty = true;
            update();
        }
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Loads the whole table sorted by name, selects its first row and fills dFittingMember the
        /// first time. It returns the row count, or 0 after logging a failure. The null check sits
        /// outside the try, so missing connections throw to the caller instead of being logged.
        /// </summary>
        public int read()
        {
            if (table.vCalcComponentSqlConnections == null) throw new Exception("categoryMember.cs read() connections not set");
            try
            {

                using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    command.CommandText = "select * from " + TableName + " order by name";

                    SQLiteDataReader my_reader = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(my_reader);
                }
                if (dt.Rows.Count > 0) row = dt.Rows[0];
                // The map is built only while it is empty. If the fitting category has no members,
                // it is rebuilt on every read.
                if (dFittingMember.Count == 0) buildFittingMembersList();
                return dt.Rows.Count;
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "categorymember.cs  read() " + exc.Message, true);
                return 0;
            }
        }
        /// <summary>
        /// Loads one member by gid. With no match dt ends up empty, but row keeps whatever it
        /// pointed at before, so callers check dt.Rows.Count, as RenameCategoryMember does.
        /// </summary>
        public void read(string gid)
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    command.CommandText = "select * from " + TableName + " where gid =:gid";
                    command.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                    SQLiteDataReader my_reader = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(my_reader);
                }
                if (dt.Rows.Count > 0) row = dt.Rows[0];
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "categoryMember.cs read() " + exc.Message, true);
            }
        }
        /// <summary>
        /// Counts the members of category catgId that have this name, without touching dt or row. A
        /// failure is logged and counted as 0, which validName takes to mean the name is free.
        /// </summary>
        private int read(string catgId, string name)
        {
            try
            {

                using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    command.CommandText = "select * from " + TableName + " where name =:name and category_gid=:category_gid";
                    command.Parameters.Add("name", System.Data.DbType.String).Value = name;
                    command.Parameters.Add("category_gid", System.Data.DbType.String).Value = catgId;
                    SQLiteDataReader my_reader = command.ExecuteReader();
                    DataTable t = new DataTable();
                    t.Load(my_reader);
                    return t.Rows.Count;
                }
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "categoryMember.cs read " + exc.Message, true);
                return 0;
            }
        }
        /// <summary>
        /// Loads every member of one category into dt and selects the first. With none, row is left
        /// as it was.
        /// </summary>
        public void readAllMatchingCategories(string catgId)
        {
            try
            {

                using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    command.CommandText = "select * from " + TableName + " where category_gid=:category_gid";
                    command.Parameters.Add("category_gid", System.Data.DbType.String).Value = catgId;
                    SQLiteDataReader my_reader = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(my_reader);
                }
                if (dt.Rows.Count > 0) row = dt.Rows[0];
            }
            catch (Exception exc)
            {
                log.fatal(log.eApp.APP_EQUATION, "categoryMember.cs readAllMatchingCategories() " + exc.Message, true);
            }
        }


        /// <summary>
        /// Queries with no try block, so database errors reach the caller. The map is rebuilt from
        /// scratch rather than merged.
        /// </summary>
        private void buildFittingMembersList()
        {
            dFittingMember = new Dictionary<string, string>();
            DataTable dt;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                command.CommandText = "select * from " + TableName + " where category_gid=:category_gid";
                command.Parameters.Add("category_gid", System.Data.DbType.String).Value = configNameSpace.configHA.fittingCategoryGID;
                SQLiteDataReader my_reader = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(my_reader);
            }
            foreach (DataRow r in dt.Rows)
            {
                string gid = (string)r["gid"];
                string name = (string)r["name"];

                dFittingMember[gid] = name;
            }
        }

        /// <summary>
        /// Returns true when no member of catGId already has newName. Otherwise it shows a message
        /// box and returns false, so callers stop without writing.
        /// </summary>
        private bool validName(string catGId, string newName)
        {
            if ( read(catGId, newName )>0)
            {

                MsgBox.Show(ZenbeRel.res.Str("The category already exists. Category=") + newName, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return false;
            }
            return true;
        }

      /// <summary>
      /// isDirty is cleared before writing, so a failed write is not retried by the next save().
      /// </summary>
      public void save ()
        {
            if (!isDirty) return;
            isDirty = false;
            insertUpdate(this.Name, this.CategoryGID );
        }

        public string update()
        {
         
            return insertUpdate(this.Name, this.CategoryGID);
        }
        /// <summary>
        /// Inserts a member built from the current Name and CategoryGID under a fresh gid, with the
        /// current owner and empty notes. It skips the duplicate-name check that addCategoryMember
        /// makes.
        /// </summary>
        public void insert()
        {
            insertUpdate(this.Name, this.CategoryGID , bUpdate:false);
        }
        /// <summary>
        /// Writes one member to every component connection and returns its gid, or "" when the
        /// corporate check refuses the owner or a write fails. Updates keep the row's gid, owner
        /// and notes. Inserts use a new Guid, configHA.CurrentOwner and empty notes.
        /// </summary>
        private string insertUpdate(string name,  string categorygId, bool bUpdate = true)
        {
            string owner = bUpdate ? this.Owner : configNameSpace.configHA.CurrentOwner;
            if (!table.ZenvizoCorporateCheck(TableName, owner, false)) return "";
            var gid = bUpdate ? this.GID : Guid.NewGuid().ToString();
            foreach (SQLiteConnection connection in table.vCalcComponentSqlConnections)
            {
                try
                {

                    using (SQLiteCommand command = new SQLiteCommand(connection))
                    {
                        string sql = "";
                        if (bUpdate)
                        {
                            sql = "Update " + TableName + " set " + "name =:name," + "category_gid =:category_gid,owner =:owner,notes =:notes where gid =:gid;";
                            command.Parameters.Add("gid", System.Data.DbType.String).Value = categorygId;
                        }
                        else
                        {
                            sql = "Insert into " + TableName + "(gid,name,category_gid,owner,notes) values (:gid,:name,:category_gid,:owner,:notes); ";
                        };

                        // The change-tracking statement from SqlUtils is appended, so it runs in
                        // the same command as the write.
                        sql += SqlUtils.updateChangeSql(TableName, gid);

                        command.CommandText = sql;
                        command.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                        command.Parameters.Add("name", System.Data.DbType.String).Value = name;
                        command.Parameters.Add("category_gid", System.Data.DbType.String).Value = categorygId;
                        command.Parameters.Add("owner", System.Data.DbType.String).Value = owner;
                        command.Parameters.Add("notes", System.Data.DbType.String).Value = bUpdate ? Notes : "";

                        command.ExecuteNonQuery();

                        try
                        {
                            // Only on the user component database: if the written member has a
                            // category_gid, that category row is copied in from the project
                            // database file, attached as c, using REPLACE, so the member's parent
                            // exists there. Errors in this step only log a warning and do not stop
                            // the loop.
                            if (connection == table.vCalcUserComponentSqlConnection)  // inesrt component
                            {
                                sql = "select category_gid from category_members where gid=:lookup_gid;";
                                command.CommandText = sql;
                                command.Parameters.Add("lookup_gid", System.Data.DbType.String).Value = gid;
                                string category_gid = (string)command.ExecuteScalar();
                                if (string.IsNullOrEmpty(category_gid) == false)
                                {
                                    log.warn(log.eApp.APP_EQUATION, "categorymember insert adding category that does not exist");
                                    sql = "ATTACH :attach_file as c;";
                                    sql += "replace into category select * from c.category  as cc  where cc.gid=:attach_gid;";
                                    sql += "DETACH  c;";

                                    command.CommandText = sql;
                                    command.Parameters.Add("attach_file", System.Data.DbType.String).Value = table.vCalcProjectSqlConnection.FileName;
                                    command.Parameters.Add("attach_gid", System.Data.DbType.String).Value = category_gid;
                                    command.ExecuteNonQuery();
                                }
                            }
                        }
                        catch (Exception exce)
                        {
                            log.warn(log.eApp.APP_EQUATION, "categorymember insert adding category that does not exist failed:" + exce.Message);
                        }

                    }


                }
                catch (Exception exc)
                {
                    // A failure on the user component connection is ignored when exactly two
                    // component connections exist. Any other failure is logged and ends the method
                    // with "", which leaves later connections unwritten and raises no event.
                    if (!((table.vCalcComponentSqlConnections.Count == 2) && (connection == table.vCalcUserComponentSqlConnection)))
                    {
                        log.fatal(log.eApp.APP_EQUATION, "Table " + this.TableName + " insertUpdate error:" + exc.Message, true);
                        return "";
                    }
                }
            }
            // Without subscribers, neither dFittingMember nor dt is refreshed after the write.
            if (null != categoryMemberChangedEvent )
            {
                if (bUpdate)
                {               
                    buildFittingMembersList();      //  update fitting member list
                    // read() selects the first row by name, so row is moved back to the member
                    // that was just updated.
                    read();
                    if (dt != null)
                        foreach (DataRow r in dt.Rows)
                            if ((string)r["gid"] == gid) row = r;
                    categoryMemberChangedEvent("update", gid);                    
                }
                else
                {   
                    buildFittingMembersList();      //  update fitting member list
                    // After an insert, row stays on the first row by name rather than on the new
                    // member.
                    read();
                    categoryMemberChangedEvent("insert", gid);                    
                }

            }

            return gid;
        }

        /// <summary>
        /// Deletes member gid after its components. The ownership check uses the Owner of the
        /// current row, not of gid's row. The event carries the CategoryGID of the shared
        /// table.categoryMember, read before the delete.
        /// </summary>
        public void delete(string gid)
        {
            if (!table.ZenvizoCorporateCheck(TableName, this.Owner, false)) return;
            string catId = table.categoryMember.CategoryGID;
            table.components.deleteChildrenOfMember(gid);      // delete kids first
            var sql = "delete from '" + TableName + "' where gid='" + sqlText(gid) + "';";
            // The deletion record is written with this instance's current Owner and Name,
            // whichever member gid names.
            if (SqlUtils.execute(sql) == 0)
            {     //  it worked do the tracking
                SqlUtils.updateDeletedGid(gid, TableName, this.Owner, this.Name);
            }
            if (null != categoryMemberChangedEvent)
            {
                buildFittingMembersList();      //  update fitting member list
                categoryMemberChangedEvent("delete", catId);
            }
        }
        /// <summary>
        /// Deletes every member of catgId in three steps: the components of each member, then all
        /// the members in one statement, then one deletion record per member from the rows loaded
        /// beforehand. Loading the members replaces this instance's dt and row.
        /// </summary>
        internal void deleteChildrenOfCategory(string catgId)
        {
         
            readAllMatchingCategories(catgId);
            if (dt.Rows.Count == 0) return;

            foreach (var rr in dt.Rows)
            {

                string catMemberGId = (string)((DataRow)rr)["gid"];
                table.components.deleteChildrenOfMember(catMemberGId);      // delete kids first
            }

            var sql = "delete from '" + TableName + "' where category_gid='" + sqlText(catgId) + "';";
            if (SqlUtils.execute(sql) == 0)
            {     //  it worked do the tracking
                foreach (DataRow r in dt.Rows)
                {
                    SqlUtils.updateDeletedGid((string)r["gid"], TableName, (string)r["owner"],(string)r["name"]);
                }
            }
        }
        /// <summary>
        /// Doubles single quotes for values spliced into SQL text, so a'b becomes a''b. Null stays
        /// null, which string concatenation turns into an empty string.
        /// </summary>
        private static string sqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the new member's gid, or "" when the name is already taken in that category or
        /// the write fails.
        /// </summary>
        public string addCategoryMember(string categoryGId, string newName)
        {
            if (!validName(categoryGId, newName)) return "";
            return insertUpdate(newName, categoryGId, false);
        }

        /// <summary>
        /// The Name and Owner setters below each write through update(), and the final update()
        /// writes again, so a rename can reach the database three times. The result is the gid from
        /// that last write, or "".
        /// </summary>
        public string RenameCategoryMember(string gid, string newName)
        {
            if(!validName(gid, newName))
            {
                return "";
            }

            //  current name
            read(gid);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(ZenbeRel.res.Str("The Subcategory could not be found?. Subcategory=") + this.Name, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                return "";
            }

            //  rename it
            this.Name = newName;
            // Setting Owner to "U" also goes through write, so it is saved even if the Name setter
            // refused the new name.
            this.Owner = "U";
            return update();    // update does insert update anyway

        }
    }


}
