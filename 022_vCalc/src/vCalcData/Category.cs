/*
 * Wraps the category table of the component database. read loads the rows in name order into dt
 * and points row at one of them. The row-backed setters write into that row and persist at once
 * through save and insertUpdate. Adding, renaming and name changes go through validName, which
 * queries for an existing row with the same name and shows a message instead of writing a
 * duplicate. When listeners are attached, each successful insert or update reloads dt and moves
 * row back to the saved gid. The static categoryChangedEvent then fires with "insert" or "update"
 * and the gid; delete raises it with "delete".
 */
namespace vCalcData
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using System.Linq;
    using System.Windows.Forms;
    using BelsaVia;
    using ZenbeRel;

    public class Category
    {
        /// <summary>
        /// Current row read by every row-backed property; it is null until read, getFirstId or a
        /// setRow call, so property access before that throws.
        /// </summary>
        private DataRow? row;

        /// <summary>
        /// Rows from the last read, read(gid) or getFirstId; each of these builds a new table, so
        /// DataRow references taken earlier belong to the old one.
        /// </summary>
        public DataTable dt;

        public DataTable dtSizeDiameter { get; set; }

        public string GID => (string)this.row["gid"];

        public string Name
        {
            get => (string)this.row["name"];
            set => write("name", value);
        }

        public string Owner
        {
            get => (string)this.row["owner"];
            set => write("owner", value);
        }

        public string Notes
        {
            get => (string)this.row["notes"];
            set => write("notes", value);
        } 

        /// <summary>
        /// ShortName, CFactor and Roughness are plain properties held only in this object, not in
        /// row, so save and insertUpdate never write them.
        /// </summary>
        public string ShortName { get; set; }
        public string CFactor { get; set; }
        public string Roughness { get; set; }
        public string CategoryType
        { 
            get => (string)this.row["type"];
            set => write("type", value);
        }

        public delegate void categoryChangedEventChangedEventDelegate(string action, string gid);

        /// <summary>
        /// Static, so one subscription hears changes made through any Category instance.
        /// </summary>
        public static event categoryChangedEventChangedEventDelegate categoryChangedEvent;

        /// <summary>
        /// Is any value on row dirty
        /// </summary>
        public bool isDirty { get; internal set; } = false;

        // -------------------------------------------------      
        private void write(string index, object newVal)
        {
            // The value is compared with Equals on the stored object, so setting the same value
            // again neither marks the row dirty nor saves. A name change first runs validName,
            // which refuses any name already present. The row is then changed and saved straight
            // away, so each setter call is one database write.
            if (row[index].Equals(newVal))
            {
                return;
            }
            // dont allow update if name exsits
            if ((index == "name") && !validName((string)newVal))
            {
                return;
            }

            this.row[index] = newVal;
            isDirty = true;
            save();
        }
        readonly public string TableName = "category";
        // ===========================public  methods==================================
        public Category()
        {
        }

        /// <summary>
        /// Points at a caller-supplied row without checking that it belongs to dt.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        public void setRow(string gid)
        {
               
            // Walks dt in its current order, leaving row on each candidate so GID can be read.
            // When no gid matches, row falls back to the first row; on an empty dt the Rows[0]
            // index throws.
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (gid == GID)
                {                
                    return;
                }
            }
            row = dt.Rows[0];
            return;
        }

        /// <summary>
        /// Read categories into datatable
        /// </summary>
        public int read()
        {
            // Only the first component connection is queried, here and in the other reads of this
            // class.
            if (table.vCalcComponentSqlConnections == null) { throw new Exception("category.cs read table.vCalcComponentSqlConnections is null"); }
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                    cmd.CommandText = "select * from " + TableName + " order by name";
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlite_datareader);

            }

            // Returns the number of categories loaded, with row on the first by name order, or 0
            // with row left unchanged.
            if (dt.Rows.Count > 0)
                { this.row = dt.Rows[0]; return dt.Rows.Count; }
            return 0;

          
        }

        public void read(string gidx)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Looks up by gid with a bound parameter, so dt then holds only rows with that
                // gid; with no match, row keeps pointing into the previous table.
                cmd.CommandText = "select * from " + TableName + " where gid =:gid";
                cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gidx;
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlite_datareader);

            }

            if (dt.Rows.Count > 0)
                { this.row = dt.Rows[0];}
            
        }

        bool validName(string newName)
        {

            // dont allow update if name exsits
            if (readCategoryName(newName) > 0)
            {
               // Shown to the user and treated as a refusal; callers then get an empty string or
               // an unchanged row.
               MsgBox.Show(res.Str("The category already exists. Category=") + newName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            return true;
        }


        public void save()
        {
            // save any dirty values
            if (!isDirty) { return; }
            // Cleared before writing. Only name and notes are passed on; owner and gid come from
            // the current row inside insertUpdate.
            isDirty = false;
            insertUpdate(Name, Notes);
        }

        public string update()
        {
            return insertUpdate(Name, Notes);
        }

        private string insertUpdate(string name, string notes = "", Boolean bUpdate = true)
        {
            // With bUpdate true, the row's own owner and gid are kept, and the table check on
            // TableName and owner must pass, otherwise nothing is written and "" is returned. An
            // insert takes the configured current owner and a fresh Guid and skips that check.
            string o = bUpdate ? Owner:configNameSpace.configHA.CurrentOwner;
            if (bUpdate && !table.VikingCorporateCheck(TableName, o)) { return ""; }
            string gId = bUpdate ? GID : Guid.NewGuid().ToString();
            string q;
            // Name and notes pass through SqlUtils.fixText before being placed between single
            // quotes; owner and gid are inserted as they stand. When execute reports zero rows,
            // the gid goes to SqlUtils.updateChangeGid.
            if (bUpdate) {q = $"Update {TableName} set \r\n                    name ='{SqlUtils.fixText(name)}', notes ='{SqlUtils.fixText(notes)}', owner ='{o}'" +
                    $"    where gid ='{gId}'";
            }
            else
            {
               q= $"Insert into {TableName} (gid,name,owner,notes) \r\n                    values ('{gId}'," +
                $"'{SqlUtils.fixText(name)}','{o}','{SqlUtils.fixText(notes)}') ;";
            }
            // insertUpdate into project database
            if (SqlUtils.execute(q) == 0) // no rows update, or 1st write to database
            { SqlUtils.updateChangeGid(TableName, gId); }
            // notify listeners that the table has changed
            if (categoryChangedEvent != null)
            {
                // The reload and event happen only when listeners exist; otherwise dt and row keep
                // their state from before the write. With listeners, e.g. after
                // AddCategory("Pumps"), dt is the full list again and row points at the new Pumps
                // row with its new Guid.
                if (bUpdate)
                {
                    read();
                    setRow(gId);
                    categoryChangedEvent("update", gId);
                }
                else 
                { 
                    read();
                    setRow(gId);
                    categoryChangedEvent("insert", gId);
                }
            }
            // Returns the gid written; for an insert it is the new Guid callers use to find the
            // category.
            return gId;
        }

        public void delete(string gId)
        {
                   // The check uses this.Owner, the owner of the current row, so row should
                   // already point at the category being deleted.
                   if (!table.VikingCorporateCheck(TableName, this.Owner)) { return; }
                    // need to delete all children
                    
                    // remove category members
                    var mem = table.categoryMember;
                    // Members of the category are removed before the category row itself.
                    mem.deleteChildrenOfCategory(gId);

                    // purge database
                    string q = $"delete from '{TableName}' where gid='{gId?.Replace("'", "''")}';";
                    // Single quotes in gId are doubled before it is placed in the statement. When
                    // execute reports zero rows, the gid is passed to SqlUtils.updateDeletedGid
                    // with the current row's owner and name.
                    if (SqlUtils.execute(q) == 0) // no rows update, or 1st write to database
                    { SqlUtils.updateDeletedGid(gId, TableName, this.Owner, this.Name); }

            // Raised whenever the owner check passed, whatever the delete returned; dt is not
            // reloaded here.
            categoryChangedEvent?.Invoke("delete", gId);
                }



        /// <summary>
        /// Counts rows whose name equals the argument. Any exception is logged and counted as 0, so
        /// validName then lets the name through.
        /// </summary>
        public int readCategoryName(string category)
        {
            try
            {

                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                 {    cmd.CommandText = "select * from " + TableName + " where name =:name";
                    cmd.Parameters.Add("name", System.Data.DbType.String).Value = category;
                    SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                    var dt = new DataTable();
                    dt.Load(sqlite_datareader);
                    return dt.Rows.Count;
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "readCategoryName " + ex.Message);
                return 0;
            }
        }
        /// <summary>
        /// re-read first category.
        /// </summary>
        public string getFirstId()
        {
            try
            {

                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                        cmd.CommandText = "select * from " + TableName + " order by name";
                    SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(sqlite_datareader);
                }

                // Same query as read(); returns the first gid in name order, or "" for an empty
                // table or a failed query.
                if (dt.Rows.Count > 0) { row = dt.Rows[0]; return GID; }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, "category.cs getFirstId " + ex.Message);
            }
            return "";
        }

        public string AddCategory(string newCategoryName)
        {
            // Example: AddCategory("Pumps") with no row named Pumps runs an insert with a new Guid
            // and the current owner and returns that Guid. If Pumps exists, the user sees the
            // message and "" comes back.
            if (!validName( newCategoryName))
            { 
                return ""; 
            }
            return insertUpdate(newCategoryName,"", false);
        }
        public string RenameCategory(string gid, string newName)
        {
            if (!validName(newName))
            {
                return "";
            }
            // read(gid) narrows dt to that gid, so afterwards dt holds only this category unless
            // insertUpdate reloads it for listeners.
            read(gid);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(res.Str("The component could not be found?. component=") + gid, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return "";
            }
            // there can only be one with gid
            Name = newName;
            // Setting Name above goes through write, which checks the name again and saves. update
            // then writes the current row once more and returns its gid, or "" if the owner check
            // fails.
            return update();
        }
    }
}
