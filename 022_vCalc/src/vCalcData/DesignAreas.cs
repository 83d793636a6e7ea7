/*
 * Wraps the project database's design_areas table in a DataTable plus one current row, so callers
 * read and change the selected area's fields through properties. Setting Name or Peaked goes
 * through write, which marks the object dirty and calls save right away; save runs an update on
 * the current id and raises designAreaChanged. insert, delete and deleteAll change the table with
 * SQL, remove linked sprinklers through table.sprinklers, and reload with read, which tries to
 * keep the same area current by id. The static designAreaChanged event passes a short action
 * string such as "read", "update", "insert" or "delete", and a project close clears dt.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Runtime.CompilerServices;
using BelsaVia;
using vCalc;
using static vCalc.helpers;

namespace vCalcData
{
    public class DesignAreas
    {
        /// <summary>
        /// The current design area; Id, Name, Peaked and FilledRegionId all read from it, so read
        /// or setRow must run before they are used.
        /// </summary>
        DataRow row;
        /// <summary>
        /// All design_areas rows from the last read; null before the first read and after the
        /// project closes.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Filled only by readPeaked, with the rows whose peaked column is 1.
        /// </summary>
        public DataTable dtPeaked;
        public delegate void designAreaChangedEventDelegate(string action);
        /// <summary>
        /// Static, so changes made through any instance reach the same subscribers.
        /// </summary>
        public static event designAreaChangedEventDelegate designAreaChanged;

        /// <summary>
        /// These check the shared instance in table.designAreas, not this object.
        /// </summary>
        public static bool isValidDesignArea => table.designAreas != null && table.designAreas.dt != null && table.designAreas.dt.Rows.Count>0;
        public static bool hasOneDesignArea => table.designAreas != null && table.designAreas.dt != null && table.designAreas.dt.Rows.Count == 1;

        public long Id { get => (long)row["id"]; }

        public string Name { get => (string)row["name"]; set => write("name", value); }
        
        /// <summary>
        /// Stored as an integer; getPeaked and readPeaked treat 1 as selected.
        /// </summary>
        public long Peaked { get => (long)row["peaked"]; set => write("peaked", value); }
       
        public long FilledRegionId  { get => (long)row["filled_region_id"]; }

        /// <summary>
        /// Set by write and cleared by save; save does nothing while it is false.
        /// </summary>
        public bool isDirty
        {
            get;
            internal set;
        }
        readonly string TableName = "design_areas";

        public bool isEmpty => dt == null || dt.Rows.Count == 0;

        /// <summary>
        /// Each instance subscribes so that a project close drops its cached table.
        /// </summary>
        public DesignAreas()
        {
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }
        
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Only "close" is handled; it clears dt but leaves row as it was.
            if (action == "close")
            {
                dt = null; return;
            }        
        }

        private void write(string index, object newVal)
        {
            // An equal value returns early, so no dirty flag, save or event follows.
            if (row[index].Equals(newVal)) return;
            row[index] = newVal;
            isDirty = true;
            // Each changed field is saved at once, using the current row's id.
            save(Id);
        }
        internal void setFieldValue(string fieldName, object value)
        {
            write(fieldName, value);
        }
        
        public void setRow(DataRow r)
        {
            row = r;
        }
        
        /// <summary>
        /// Walks dt leaving row on each row in turn and stops at the matching id; with no match it
        /// falls back to the first row, e.g. ids 3, 5, 9 and idx 7 leave row on id 3. dt must hold
        /// at least one row, or Rows[0] throws.
        /// </summary>
        public void setRow(long idx)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (idx == Id)
                    return;
            }
            row = dt.Rows[0];
        }

        /// <summary>
        /// read all records
        /// </summary>
        public int read()
        {
            // The current id is kept before dt is replaced, so the same area stays selected after
            // the reload.
            long idx = -1;
            if (dt != null && dt.Rows.Count> 0)
               idx = Id;
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Without a connection it returns 0 and leaves dt unchanged.
                if (command.Connection == null) return 0;
                command.CommandText = "select * from " + TableName;
                SQLiteDataReader reader = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
                if (dt.Rows.Count > 0)
                {
                    // idx is -1 when there was no earlier row, and any id of 0 or less also
                    // selects the first row.
                    if (idx > 0)
                        setRow(idx);
                    else
                        row = dt.Rows[0];
                }
            }

            return dt.Rows.Count;
        }
        
        /// <summary>
        /// read all records and notify
        /// </summary>
        /// <param name="idx"></param>
        public void read(long idx, bool notify = true)
        {
            // No query runs here: it selects idx among the rows already in dt, recalculates
            // results, then optionally raises "read".
            setRow(idx);
            table.results.recalc();
            if (notify)
                designAreaChanged?.Invoke("read");
        }
        
        /// <summary>
        /// read all peaked records
        /// </summary>
        internal int readPeaked()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = "select * from " + TableName + " where peaked=1";
                SQLiteDataReader reader = command.ExecuteReader();
                dtPeaked = new DataTable();
                dtPeaked.Load(reader);

            }
            return dtPeaked.Rows.Count;
        }

        /// <summary>
        /// save the record we are listening to
        /// </summary>
        /// <param name="idx"></param>
        public void save(long idx)
        {
            // Only a change made through write sets isDirty; clearing it first makes a repeated
            // call return at once.
            if (!isDirty)
                return;
            isDirty = false;

            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Only the name column is written, for the id passed in.
                    command.CommandText = "update " + TableName + " set name =:name" +
                        " where id =:id";
                    command.Parameters.Add("id", System.Data.DbType.Int64).Value = idx;
                    command.Parameters.Add("name", System.Data.DbType.String).Value = Name;
  
                    command.ExecuteNonQuery();
                    designAreaChanged?.Invoke("update");
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than rethrown, and the event is not raised then.
                log.fatal(log.eApp.VikingRevit, TableName + " save() error:" + ex.Message,true);
            }
        }

        public long insert(string name, long filledRegionId = 0)
        {
            //create a new row
            long l = 0;
            try
            {
                // Doubles single quotes so the name can sit inside a quoted SQL literal.
                string safeName = name?.Replace("'", "''");
                // One batch adds the area row and a default design_area_info row, whose id the
                // trailing comment expects to match.
                string sql = $"Insert into {TableName}( name,filled_region_id) " +
                   $"values ('{safeName}', '{filledRegionId}');" +
                    "Insert into design_area_info  DEFAULT VALUES;";//Id is the same

                SqlUtils.executeScalar(sql, true);

                // The new id is taken before read reloads dt, then setRow makes the new area
                // current.
                l = table.lastInsertedProjectId();
                read();
                setRow(l);
                designAreaChanged?.Invoke("insert");

                // Hydraulic results are marked out of date because the set of areas changed.
                Calculations.hydraulicCalculation.calcState = Calculations.eCalcStatus.outofDate;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingRevit, TableName + " insert() error:" + ex.Message,true);
            }
            // On failure before the new id is known this is 0.
            return l;
        }
        public void send(string action)
        {
            designAreaChanged?.Invoke(action);
        }
        
        /// <summary>
        /// Sprinklers of the area are removed first, then both table rows in one batch; read then
        /// reloads, and if the deleted area was current and rows remain, the first one becomes
        /// current.
        /// </summary>
        public void delete(long idx)
        {
            try
            {
                table.sprinklers.deleteDesignArea(idx);
                SqlUtils.executeNonQuery("delete from " + TableName + " where id='" + idx.ToString() + "';" +
                                            "delete from design_area_info where id='"+ idx.ToString() + "';");
                read();
                Calculations.hydraulicCalculation.calcState = Calculations.eCalcStatus.outofDate;
                designAreaChanged?.Invoke("delete");
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingRevit, TableName + " delete() error:" + ex.Message, true);
            }
        }

        public void deleteAll()
        {
            //for each row zap sprinklers
            try
            {
                // Works from the cached dt rather than a fresh query and neither reloads nor
                // raises the event afterwards; rows with a null id are skipped.
                foreach (DataRow r in dt.Rows)
                {
                    if (r["id"].GetType() != typeof(DBNull))
                    {
                        long idx = (long)r["id"];
                        table.sprinklers.deleteDesignArea(idx);
                        SqlUtils.executeNonQuery("delete from design_areas where id='" + idx.ToString() + "'; delete from design_area_info where id='"+ idx.ToString() +"';");
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingRevit, TableName + " delete() error:" + ex.Message, true);
                
            }
        }

        /// <summary>
        /// build comma delimited list of selected design areas
        /// </summary>
        internal string getPeaked()
        {

            // Reloads first so the list matches the database; rows A (peaked 1), B (0) and C (1)
            // give "A,C".
            read();
            List<string> s = new List<string>();
            foreach (DataRow r in dt.Rows)
            {
                long l = (long)r["peaked"];
                if (l == 1)
                     s.Add((string)r["name"]);
            }
            return string.Join(",", s.ToArray());
        }

        /// <summary>
        /// check for the possibility that the new name is already there
        /// </summary>
        internal bool validate(string newName)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // Exact name match, passed as a parameter.
                command.CommandText = "select * from " + TableName + " where name =:name";
                command.Parameters.Add("name", System.Data.DbType.String).Value = newName;

     
                SQLiteDataReader reader = command.ExecuteReader();
                DataTable dtTemp = new DataTable();
                dtTemp.Load(reader);
                // A match also becomes the current row, so later property reads refer to that
                // area.
                if (dtTemp.Rows.Count > 0)
                    row = dtTemp.Rows[0];

                return (dtTemp.Rows.Count == 0); //nothing found
            }
        }
        /// <summary>
        /// return 0 if we have one or more design areas
        /// </summary>
        public long validate_design_area()
        {
            // A null scalar means no row exists; the result of messages.log is returned then, and
            // 0 otherwise.
            if (SqlUtils.executeScalar("SELECT id  FROM  design_areas Limit 1", true) == null)
                return table.messages.log(Messages.eNumber.eNoDesignArea, table.sprinklers.TableName, -1);
            return 0; 
        }

        internal void duplicate(string newName)
        {
           
            // Captured before insert, because insert makes the new area current.
            long fromId = Id;

            // Calculations stay off while the copy is built; sprinklers are copied only when
            // insert returned a positive id.
            Calculations.hydraulicCalculation.disableCalcs = true;

            long toId = insert(newName);

            if (toId > 0)
                table.sprinklers.duplicate(fromId, toId);
            Calculations.hydraulicCalculation.disableCalcs = false;

        }

    }
}
