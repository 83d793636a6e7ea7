/*
 * Holds the project's design areas, loaded from the design_areas table of the project SQLite
 * connection into a DataTable, with one row selected as current for the instance properties to
 * read and write. Setting a property goes through write, which marks the object dirty and saves at
 * once. The insert and delete methods and read() reload the table; read() and insert keep or pick
 * a selection. Most changes are announced through the static designAreaChanged event with an
 * action string. The static checks look at the shared table.designAreas instance, and closing the
 * project drops the loaded table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using vCalc.Calculations;

namespace vCalcData
{
    public class DesignAreas
    {
        /// <summary>
        /// Handlers get the action that caused the change, such as "read", "update", "insert" or
        /// "delete", or any string a caller passes to send.
        /// </summary>
        public delegate void designAreaChangedEventDelegate(string action);

        private readonly string TableName = "design_areas";

        /// <summary>
        /// The current row that every instance property uses; it must be set by read or setRow
        /// before they are touched, or they throw.
        /// </summary>
        private DataRow row;

        public DataTable dt;
        /// <summary>
        /// Filled only by readPeaked, holding just the rows whose peaked column is 1; it is
        /// separate from dt.
        /// </summary>
        public DataTable dtPeaked;

        /// <summary>
        /// True when the shared instance has loaded at least one row, regardless of which instance
        /// asks.
        /// </summary>
        public static bool isValidDesignArea
        {
            get
            {
                return table.designAreas != null && table.designAreas.dt != null && table.designAreas.dt.Rows.Count > 0;
            }
        }

        public static bool hasOneDesignArea
        {
            get
            {
                return table.designAreas != null && table.designAreas.dt != null && table.designAreas.dt.Rows.Count == 1;
            }
        }

        public DesignAreas()
        {
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Only the close action matters here: after it isEmpty reports true and
            // isValidDesignArea false until read runs again.
            if (action == "close")
            {
                dt = null;
                return;
            }
        }

        public long Id
        {
            get
            {
                return (long)row["id"];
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
                // Writes through to the database at once via write.
                write("name", value);
            }
        }

        public long Peaked
        {
            set
            {
                write("peaked", value);
            }
            get
            {
                return (long)row["peaked"];
            }
        }

        public long FilledRegionId
        {
            get
            {
                return (long)row["filled_region_id"];
            }
        }

        public static event designAreaChangedEventDelegate designAreaChanged;

        public bool isDirty
        {
            get;
            internal set;
        }

        public bool isEmpty
        {
            get
            {
                return dt == null || dt.Rows.Count == 0;
            }
        }

        /// <summary>
        /// Returns early when the stored value already equals the new one, so no save and no event
        /// follow; otherwise the row is changed, flagged dirty and saved under its own id.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
                return;

            row[index] = newVal;
            isDirty = true;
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
        /// Moves row through each row and stops at the first one whose Id matches; with no match it
        /// falls back to the first row. Example: ids 3, 5, 8 and idx 7 leave row on id 3. An empty
        /// dt throws at Rows[0].
        /// </summary>
        public void setRow(long idx)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (idx == Id) return;
            }

            row = dt.Rows[0];
        }

        /// <summary>
        /// Reloads the whole table and returns its row count, or 0 without loading when there is no
        /// connection.
        /// </summary>
        public int read()
        {
            // The current id is kept before dt is replaced so the same design area stays selected;
            // -1, or any id not above 0, makes the first row current instead.
            long idx = -1;
            if (dt != null && dt.Rows.Count > 0)
            {
                idx = Id;
            }

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                if (cmd.Connection == null)
                    return 0;
                cmd.CommandText = "select * from " + TableName;
                SQLiteDataReader reader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(reader);
                if (dt.Rows.Count > 0)
                {
                    if (idx > 0)
                    {
                        setRow(idx);
                    }
                    else
                    {
                        row = dt.Rows[0];
                    }
                }
            }
            return dt.Rows.Count;
        }

        /// <summary>
        /// Selects idx, then recalculates results before telling listeners, so handlers of "read"
        /// see the new results.
        /// </summary>
        public void read(long idx, bool notify = true)
        {
            setRow(idx);
            table.results.recalc();
            if (notify)
                designAreaChanged?.Invoke("read");
        }

        internal int readPeaked()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select * from " + TableName + " where peaked=1";
                SQLiteDataReader reader = cmd.ExecuteReader();
                dtPeaked = new DataTable();
                dtPeaked.Load(reader);
            }
            return dtPeaked.Rows.Count;
        }

        /// <summary>
        /// The dirty flag is cleared before the update runs, so a failing update is only logged and
        /// is not retried until another value changes.
        /// </summary>
        public void save(long idx)
        {
            if (isDirty == false) return;
            isDirty = false;
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    // Only the name column is written, bound through named parameters.
                    cmd.CommandText = "update " + TableName + " set name =:name where id =:id";
                    cmd.Parameters.Add("id", DbType.Int32).Value = idx;
                    cmd.Parameters.Add("name", DbType.String).Value = Name;
                    cmd.ExecuteNonQuery();
                    designAreaChanged?.Invoke("update");
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " save() error:" + e.Message);
            }
        }

        /// <summary>
        /// Runs two inserts in one batch, adding a default design_area_info row with each design
        /// area. It then takes the id from table.lastInsertedProjectId, reloads, selects that id,
        /// raises "insert" and marks the hydraulic calculation out of date.
        /// </summary>
        public long insert(string name, long filledRegionId = 0)
        {
            long id = 0;
            try
            {
                string safeName = name?.Replace("'", "''");
                string SQl = $"Insert into {TableName}( name,filled_region_id) values ('{safeName}', '{filledRegionId}');" +
                $"Insert into design_area_info  DEFAULT VALUES;";

                SqlUtils.executeScalar(SQl, true);
                id = table.lastInsertedProjectId();
                read();
                setRow(id);
                designAreaChanged?.Invoke("insert");
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + e.Message);
            }
            // If the insert throws before the new id is known, this returns 0.
            return id;
        }

        public void send(string action)
        {
            designAreaChanged?.Invoke(action);
        }

        /// <summary>
        /// Removes the area's sprinklers first, then its rows in design_areas and design_area_info,
        /// reloads, marks calculations out of date and raises "delete". Failures are logged, not
        /// thrown.
        /// </summary>
        public void delete(long idx)
        {
            try
            {
                table.sprinklers.deleteDesignArea(idx);
                SqlUtils.executeNonQuery("delete from " + TableName
                    + " where id='" + idx.ToString() + "';delete from design_area_info where id='" + idx.ToString() + "';");

                read();
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
                designAreaChanged?.Invoke("delete");
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " delete() error:" + e.Message);
            }
        }

        /// <summary>
        /// Clears the results of the last calculation, which no longer hold once the design areas
        /// change.
        /// </summary>
        public void clearCalcs()
        {
            vCalc.Calculations.hydraulicCalculation.resetResults();
        }

        /// <summary>
        /// Rows with a null id are skipped. Unlike delete, this neither reloads dt nor raises an
        /// event nor marks calculations out of date.
        /// </summary>
        public void deleteAll()
        {
            try
            {
                // go through rows and delete each design area
                // first remove sprinklers and other design area settings etc.
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr["id"].GetType() != typeof(DBNull))
                    {
                        long id = (long)dr["id"];
                        table.sprinklers.deleteDesignArea(id);
                        SqlUtils.executeNonQuery("delete from design_areas where id='" + id.ToString()
                            + "'; delete from design_area_info where id='" + id.ToString() + "';");
                    }
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, TableName + " delete() error:" + e.Message);
            }
        }

        /// <summary>
        /// Reloads the table, then joins the names of rows with peaked equal to 1, for example
        /// "A,C"; with none it returns an empty string.
        /// </summary>
        internal string getPeaked()
        {
            read();
            List<string> peakedAreas = new List<string>();
            foreach (DataRow dr in dt.Rows)
            {
                if ((long)dr["peaked"] == 1) peakedAreas.Add((string)dr["name"]);
            }

            return string.Join(",", peakedAreas.ToArray());
        }

        /// <summary>
        /// True when no design area already uses newName. When one does, that matching row, taken
        /// from a separate query table rather than dt, becomes the current row.
        /// </summary>
        internal bool validate(string newName)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select * from " + TableName + " where name =:name";
                cmd.Parameters.Add("name", DbType.String).Value = newName;
                SQLiteDataReader reader = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);

                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                }

                return dt.Rows.Count == 0;
            }
        }

        /// <summary>
        /// Returns 0 when at least one design area exists, otherwise whatever messages.log returns
        /// for the missing-design-area message.
        /// </summary>
        public long validate_design_area()
        {
            long error = 0;
            if (SqlUtils.executeScalar("SELECT id  FROM  design_areas Limit 1", true) == null)
                error = table.messages.log(Messages.eNumber.eNoDesignArea, table.sprinklers.TableName, -1);
            return error;
        }


        /// <summary>
        /// The source id is taken before insert, because insert selects the new row; calculations
        /// stay disabled while the copy runs.
        /// </summary>
        internal void duplicate(string newName)
        {
            long srcDesignAreaId = this.Id;
            hydraulicCalculation.disableCalcs = true;
            long dstDesignAreaId = this.insert(newName, 0);
            // A failed insert hands back 0; no sprinklers are copied then.
            if (dstDesignAreaId > 0)
                table.sprinklers.duplicate(srcDesignAreaId, dstDesignAreaId);
            hydraulicCalculation.disableCalcs = false;
        }
    }
}
