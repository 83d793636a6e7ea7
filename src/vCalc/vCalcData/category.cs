/*
 * Manages category rows in the component database. It reads them into dt, exposes the current row
 * through properties, writes changes back with generated SQL and raises the static
 * categoryChangedEvent. Setting Name, Owner, Notes or CategoryType goes through write, which
 * rejects duplicate names, marks the object dirty and calls save immediately, so a single property
 * assignment issues an update statement. insertUpdate reloads the whole table and moves the cursor
 * to the affected gid, but only when the event has subscribers. Otherwise dt keeps whatever the
 * last read loaded.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;

namespace vCalcData
{
    public class Category
    {
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Falls back to the first row when no gid matches. If dt is empty, the Rows[0] access
        /// throws IndexOutOfRangeException.
        /// </summary>
        public void setRow(string gid)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (gid == GID)
                {
                    return;
                }
            }
            row = dt.Rows[0];
        }
        /// <summary>
        /// Cursor shared by every row-backed property. read, read(gid), getFirstId and both setRow
        /// overloads move it.
        /// </summary>
        private DataRow row;
        public System.Data.DataTable dt;
        public DataTable dtSizeDiameter { get; set; }
        public string GID { get
            {
                return (string)row["gid"];
            } }

        public string Name { get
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
        /// ShortName, CFactor and Roughness are plain auto properties. They are neither read from
        /// nor written to the row.
        /// </summary>
        public string ShortName
        { get; set; }
        public string CFactor
        { get; set; }
        public string Roughness
        { get; set; }

        public string CategoryType
        {
            get
            {
                return (string)row["type"];
            }
            set
            {
                write("type", value);
            }

        }
        /// <summary>
        /// The action argument is "insert", "update" or "delete", with the gid it applies to.
        /// </summary>
        public delegate void categoryChangedEventChangedEventDelegate(string action, string gid);
        /// <summary>
        /// Static, so subscribers hear changes made through any Category instance.
        /// </summary>
        public static event categoryChangedEventChangedEventDelegate categoryChangedEvent;
        public bool isDirty { get; internal set; }

        /// <summary>
        /// Order matters. Unchanged values return first. A duplicate name is refused after a
        /// message box. The new value is then stored, isDirty is set, and save writes it at once.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            // Only the name column gets the uniqueness check.
            if (index == "name" && !validName((string)newVal))
            {
                return;
            }
            row[index] = newVal;
            isDirty = true;
            save();
        }
        public readonly string TableName = "category";

        public Category()
        {
        }
        /// <summary>
        /// Throws only when the connection list itself is null. When the table is empty, dt is
        /// replaced but the cursor keeps its old row.
        /// </summary>
        public int read()
        {
            if (table.vCalcComponentSqlConnections == null)
            {
                throw new Exception("category.cs read table.vCalcComponentSqlConnections is null");
            }
            string sql = "select * from " + TableName + " order by name";
            using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
            {
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
            return dt.Rows.Count;
        }
        /// <summary>
        /// Replaces dt with the rows for this gid, so a later setRow(string) only searches those
        /// rows.
        /// </summary>
        public void read(String gidx)
        {
            string sql = "select * from " + TableName + " where gid =:gid";
            using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
            {
                command.Parameters.Add("gid", DbType.String).Value = gidx;
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
        }


        /// <summary>
        /// A name is valid when no row has exactly that name. readCategoryName returns 0 on a query
        /// error, so a failed lookup counts as valid.
        /// </summary>
        private bool validName(string newName)
        {
            if (readCategoryName(newName) > 0)                
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("The category already exists. Category=")+newName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return false;
            }
            return true;
        }
        /// <summary>
        /// isDirty is cleared before the write, so a call made during the write finds the object
        /// clean. The update statement only sets name, notes and owner, so a CategoryType change
        /// stays in the row.
        /// </summary>
        public void save()
        {
            if (!isDirty)
            {
                return;
            }
            isDirty = false;
            insertUpdate(Name, Notes, true);
        }

        public string update()
        {            
            return insertUpdate(Name, Notes, bUpdate: true);
        }

        /// <summary>
        /// With bUpdate true, the owner and gid come from the cursor row, and the ownership check
        /// must pass, or "" is returned. With bUpdate false, a new Guid and the configured current
        /// owner are used without that check. Text values pass through SqlUtils.fixText before
        /// being placed in the SQL. The gid is returned whether or not the statement succeeds.
        /// </summary>
        private string insertUpdate(string name, string notes = "", bool bUpdate = true)
        {
            string owner = bUpdate == true ? Owner : configNameSpace.configHA.CurrentOwner;
            // The ternary applies the ownership check to updates only. Inserts evaluate to false
            // and continue.
            if (bUpdate == true ? !table.VikingCorporateCheck(TableName, owner) : false)
            {
                return "";
            }

            string guid;
            string sql=null;
            if (bUpdate == false)
            {
                var uid = Guid.NewGuid();
                guid = uid.ToString();
            }
            else
            {
                guid= GID;
            }
            if (bUpdate == true)
            {
                sql = $@"Update {TableName} set 
                    name ='{SqlUtils.fixText(name)}', notes ='{SqlUtils.fixText(notes)}', owner ='{SqlUtils.fixText(owner)}'    where gid ='{SqlUtils.fixText(guid)}'";
            }
            else
            {
                sql = $@"Insert into {TableName} (gid,name,owner,notes) 
                    values ('{guid}','{SqlUtils.fixText(name)}','{SqlUtils.fixText(owner)}','{SqlUtils.fixText(notes)}') ;";
            }
            // A return of 0 from execute leads to recording the gid as changed.
            if (SqlUtils.execute(sql) == 0)
            {
                SqlUtils.updateChangeGid(TableName, guid);
            }


            // With no subscribers, dt is not reloaded, so a newly inserted category is absent from
            // dt until the next read.
            if (categoryChangedEvent != null)
            {
                if (bUpdate == true)
                {
                    read();
                    setRow(guid);
                    categoryChangedEvent("update", guid);
                }
                else
                {
                    read();
                    setRow(guid);
                    categoryChangedEvent("insert", guid);
                }
            }
            return guid;
        }

        /// <summary>
        /// The ownership check and the deletion record use Owner and Name of the cursor row, not of
        /// the row with gId. Member rows are removed before the category row.
        /// </summary>
        public void delete(string gId)
        {
            if (!table.VikingCorporateCheck(TableName, Owner))
            {
                return;
            }                        
            table.categoryMember.deleteChildrenOfCategory(gId);
            string sql = $@"delete from '{TableName}' where gid='{SqlUtils.fixText(gId)}';";
            if(SqlUtils.execute(sql) == 0)
            {
                SqlUtils.updateDeletedGid(gId, TableName, Owner, Name);
            }
            categoryChangedEvent?.Invoke("delete", gId);            
        }
        /// <summary>
        /// Returns how many rows carry exactly this name. Errors are logged and reported as 0.
        /// </summary>
        public int readCategoryName(string category)
        {
            try
            {
                string sql = "select * from " + TableName + " where name =:name";
                using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
                {
                    command.Parameters.Add("name", DbType.String).Value = category;
                    var rdr = command.ExecuteReader();
                    var dt1 = new DataTable();
                    dt1.Load(rdr);
                    return dt1.Rows.Count;
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "readCategoryName " + ex.Message);
                return 0;
            }

        }
        /// <summary>
        /// Same load as read, but errors are caught. Returns the gid of the first row by name, or
        /// "" when the table is empty or the query fails.
        /// </summary>
        public string getFirstId()
        {
            try
            {
                string sql = "select * from " + TableName + " order by name";
                using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
                {
                    var rdr = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                    return GID;
                }
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.vCalc, "category.cs getFirstId " + ex.Message);
            }
            return "";
        }
        /// <summary>
        /// Returns the new gid, or "" when the name already exists.
        /// </summary>
        public string AddCategory(string newCategoryName)
        {                
            if(!validName(newCategoryName))
            {
                return "";
            }
            return insertUpdate(newCategoryName, "", bUpdate: false);
        }
        /// <summary>
        /// The Name assignment below runs validName a second time and saves through write. update
        /// then writes the same values again and returns the gid.
        /// </summary>
        public string RenameCategory(string gid, string newName)
        {
            if(!validName(newName))
            {
                return "";
            }
            read(gid);
            // read(gid) leaves dt empty when the gid is unknown, so the cursor would still point
            // at an older row.
            if (dt.Rows.Count == 0)
            {
                BelsaVia.MsgBox.Show(ZenbeRel.res.Str("The component could not be found?. component=")+gid, System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Asterisk);
                return "";
            }
            Name = newName;
            return update();
        }
    }
}
