/*
 * Reads and writes rows of the eqlcurve SQLite table, where each row links a component gid and a
 * size id to an eql value. One DataRow held in row backs the typed properties. Read methods load
 * dt, step through it with setRow and replace stored eql with a value converted by InchtoMm for
 * pipes or FtoM otherwise, using EqlNW so isDirty is not set. Write methods convert back with
 * MmToInch or MtoF, write through SqlUtils or to each connection in
 * table.vCalcComponentSqlConnections, record change gids, clear the static gid and eql caches and
 * raise the static eqlChangedEvent. Callers must give the instance a current row (setRow or a
 * read) before using the properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Forms;
using vCalc.helpers;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    public class EQLCurve
    {
        /// <summary>
        /// Current row behind every property; it stays null until setRow, read, readId,
        /// read(componentgId, sizeId) or readAllMatchingComponent assigns it.
        /// </summary>
        DataRow row;
        /// <summary>
        /// View set by readDvFlex and readID, built over table.eqlCurve.dt rather than this
        /// instance's dt and sorted by size_value.
        /// </summary>
        public DataView dv;
        /// <summary>
        /// Replaced with a new DataTable by each read method, so earlier references to the old
        /// table no longer track this instance.
        /// </summary>
        public DataTable dt { get; set; } = null!;
        public DataTable? dtFLexLen;

        /// <summary>
        /// Holds the last result set loaded by readForPopup or lookUpFlexEql.
        /// </summary>
        private DataTable dtFlexLen = null!;

        public long SizeId
        {
            // The unboxing cast needs the column to hold a long, so a DBNull size_id throws here;
            // the setter goes through write, which marks the row dirty only on a real change.
            get { return (long)row["size_id"]; }
            set { write("size_id", value); }
        }
        public double Eql
        {
            get { return (double)row["eql"]; }
            set { write("eql", value); }
        }
        /// <summary>
        /// Same column as Eql, but the setter skips write, so read paths can swap in the converted
        /// value without marking the row as edited.
        /// </summary>
        public double EqlNW
        {
            get { return (double)row["eql"]; }
            set { row["eql"] = value; }
        }

        public string GID
        {
            // The null-conditional index returns null rather than throwing when no row is current;
            // there is no setter.
            get { return (string)row?["gid"]; }
        }
        public string ComponentGID
        {
            get { return (string)row["component_gid"]; }
            set { write("component_gid", value); }
        }
        public string SizeText
        {
            get { return (string)row["size_text"]; }
            // size_text and size_value come from select aliases ('' and 0.0 in the parameterised
            // reads, unit-system columns in read), so these setters only change the in-memory row.
            set { row["size_text"] = value; }
        }
        public double SizeValue
        {
            get { return (double)row["size_value"]; }
            set { row["size_value"] = value; }
        }

        /// <summary>
        /// Gid of the row that was current before read(componentgId) reloads, used to select the
        /// same row again afterwards.
        /// </summary>
        public string currentGid = "";
        /// <summary>
        /// Last "no eql records" message logged, so the same message for the same pipe id is logged
        /// once until a different one appears.
        /// </summary>
        private string dtFlexLenErr = "";

        public delegate void eqlChangedEventChangedEventDelegate(string actionName, string gid);
        /// <summary>
        /// Static, so every instance shares it; handlers get an action name ("update", "delete",
        /// "insertSize", "deleteSize") and a component gid, which is empty for insertSize and
        /// deleteSize.
        /// </summary>
        public static event eqlChangedEventChangedEventDelegate? eqlChangedEvent;

        /// <summary>
        /// Each instance adds its own handlers to both static events; every handler clears the same
        /// static caches.
        /// </summary>
        public EQLCurve()
        {
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // Closing a project leaves the caches alone; any other action, including an initial
            // load or a new project, clears them.
            if (action == "close") return;
            cacheReset();
        }

        private void ProjectInformation_configChangedEvent(string configName)
        {
            cacheReset();
        }

        /// <summary>
        /// Set only by write when a value actually changes; nothing here clears it.
        /// </summary>
        public bool isDirty { get; internal set; }

        public long SelectedId { get; internal set; }
        public void setRow(DataRow r)
        {
            row = r;
        }
        public DataRow getRow()
        {
            return row;
        }

        //used for eqlcurve
        private void write(string index, object newVal)
        {
            // Writing a value equal to the stored one returns early, for example Eql = 2.5 over a
            // stored 2.5, so isDirty keeps its old state.
            if (row[index].Equals(newVal)) return;
            row[index] = newVal;
            isDirty = true;
        }
        /// <summary>
        /// Builds a map from flex length value to its description for every length that has a
        /// positive eql for the component, in the order the query sorts them; rows with equal
        /// length values overwrite earlier ones.
        /// </summary>
        public Dictionary<double, string> readForPopup(string flexGid)
        {
            Dictionary<double, string> result = new();
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // The unit system picks both the filter column and the sort column; only the
                    // component gid is bound as a parameter.
                    cmd.CommandText = $"select * from eqlcurve join flex_lengths on eqlcurve.size_id = flex_lengths.id where component_gid = :component_gid and eql>0 and {(ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0")} order by {(ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val")}";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = flexGid;
                    var dr = cmd.ExecuteReader();
                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(dr);
                    foreach (DataRow r in dtFlexLen!.Rows)
                    {
                        double lenVal = (double)r[ConvertMetricImperial.isMetric ? "imperial_val" : "imperial_val"];
                        // The description shown follows the unit system: metric_desc when metric,
                        // imperial_desc otherwise.
                        string lenText = (string)r[ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc"];
                        result[lenVal] = lenText;
                    }
                }
                // An empty result shows an information box but still returns the empty map.
                if (dtFlexLen!.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("No flex pipe lengths were found with a EQL length."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and the partly filled map cleared, so callers get either
                // all entries or none.
                log.fatal(log.eApp.vCalc, "eqlcurve.readForPopup() error:" + ex.Message, true);
                result.Clear();
            }
            return result;
        }

        /// <summary>
        /// Loads through readFlex, then drops rows whose size text is "unknown". Rows from
        /// DataTable.Load are not in Added state, so Delete only marks them and the foreach keeps
        /// enumerating until AcceptChanges removes them.
        /// </summary>
        public DataView readDvFlex(string componentgId)
        {
            readFlex(componentgId);
            foreach (DataRow r in dt.Rows)
            {
                setRow(r); 
                if (SizeText == "unknown")
                {
                    r.Delete();
                }
            }
            // Removes the deleted rows and makes the converted eql and size columns the rows'
            // original values.
            dt.AcceptChanges();
            dv = table.eqlCurve.dt.DefaultView;
            dv.Sort = "size_value asc";
            return dv;
        }

        /// <summary>
        /// Returns size id to converted eql for a component. Rows with null fields, values that
        /// fail conversion or size_id 0 are skipped; an error part way through is logged and
        /// whatever was collected so far is returned.
        /// </summary>
        public Dictionary<long,double> readForSubmittal(string componentgId)
        {
            Dictionary<long, double> e = new();
            try
            {
                DataTable readTable = SqlUtils.read("select eqlcurve.size_id,eqlcurve.eql from eqlcurve where component_gid ='" + componentgId.Replace("'", "''") + "'");
                foreach (DataRow r in readTable.Rows)
                {
                    if (r != null && r["size_id"] != DBNull.Value && r["eql"] != DBNull.Value)
                    {
                        long sizeId;
                        double eql;
                        try
                        {
                            sizeId = Convert.ToInt64(r["size_id"]);
                            eql = Convert.ToDouble(r["eql"]);
                        }
                        catch
                        {
                            continue;
                        }
                        // size_id 0 is the row insert gives gauge components and the row
                        // duplicateEql attaches curves to; it is left out of this map.
                        if( sizeId == 0L)
                        {
                            continue;
                        }
                        // Same conversion as read: InchtoMm for pipes, FtoM otherwise, applied to
                        // the stored value.
                        eql = table.components.isPipe(componentgId) ? ConvertMetricImperial.InchtoMm(eql, false) : ConvertMetricImperial.FtoM(eql, false);
                        e[sizeId] = eql;
                    }
                }
            }
            catch(Exception ex)
            {
                log.fatal(log.eApp.vCalc, "eqlcurve.readForSubmittal() error:" + ex.Message, false);
            }
            return e;
        }
        /// <summary>
        /// Reloads dt for a component and, when the previously current gid is still present, makes
        /// that row current again; otherwise the first row.
        /// </summary>
        public void read(string componentgId)
        {
            try
            {
                currentGid = "";
                try
                {
                    // Reading GID on the old row may fail, for example on a detached row, so any
                    // error leaves currentGid empty and the first row is chosen.
                    if (dt != null && dt.Rows != null && dt.Rows.Count > 0) currentGid = GID;
                }
                catch { }
                // The left join keeps eql rows with no sizes2 match; their size_text and
                // size_value come back null.
                string q = $"select *,{(ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc")} as size_text,{(ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val")} as size_value   from eqlcurve left join sizes2 on eqlcurve.size_id=sizes2.id where component_gid ='" + componentgId.Replace("'", "''") + "';";
                dt = SqlUtils.read(q);
                DataRow? saveRow = null;
                if (dt.Rows.Count > 0)
                {
                    // Default selection is the first row; with no rows saveRow stays null.
                    saveRow = dt.Rows[0];  
                }
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    if (GID == currentGid) saveRow = r;
                    // Only rows with a nonzero size id have eql converted, through EqlNW so
                    // isDirty is untouched; the size_id 0 row keeps its stored value.
                    if (SizeId != 0)
                    {
                        EqlNW = table.components.isPipe(ComponentGID) ? ConvertMetricImperial.InchtoMm(Eql, false) : ConvertMetricImperial.FtoM(Eql, false);
                    }
                }
                // With an empty result this sets row to null, after which GID returns null and the
                // other getters throw.
                setRow(saveRow!);
            }
            catch (System.Exception e)
            {
                // Errors are logged, not thrown, so dt may be the new table with only some rows
                // converted.
                log.fatal(log.eApp.vCalc, "eqlcurve.read() error:" + e.Message, false);
            }
        }

        /// <summary>
        /// does not cache - used for export only
        /// </summary>
        /// <param name="componentgId"></param>
        public void readFlex(string componentgId)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select *,'' size_text, 0.0 size_value from {TableName} where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                var dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                SizeText = table.flexLengths.getName(SizeId);
                SizeValue = table.flexLengths.getValue();
                EqlNW = table.components.isPipe(ComponentGID) ? ConvertMetricImperial.InchtoMm(Eql, false) : ConvertMetricImperial.FtoM(Eql, false);
            }
        }
        /// <summary>
        /// used by eqlcurveUi
        /// </summary>
        /// <param name="gid"></param>
        public void readId(string gid)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select *,'' size_text, 0.0 size_value from {TableName} where gid =:gid";
                cmd.Parameters.Add("gid", DbType.String).Value = gid;
                var dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
                if (dt.Rows.Count == 0) return;
                setRow(dt.Rows[0]);
            }
        }
        /// <summary>
        /// Selects one component and size pair and fills its size text and value from table.sizes;
        /// eql is left as stored, with no unit conversion.
        /// </summary>
        public void read(string componentgId, long sizeId)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select *,'' size_text, 0.0 size_value from {TableName} where component_gid =:component_gid and size_id=:size_id";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;
                var dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
            // No match leaves row pointing at its previous value while dt is empty.
            if (dt.Rows.Count == 0) return;

            if (dt.Rows.Count != 1)
            {
                // When more than one row matches, the first matching row becomes current and its
                // size text and value are set to "Unknown" and 0.
                setRow(dt.Rows[0]);
                SizeText = res.Str("Unknown");
                SizeValue = 0;
                return;
            }
            // Exactly one match: size text and value are looked up for its size id.
            setRow(dt.Rows[0]);
            SizeText = table.sizes.getName(SizeId);
            SizeValue = table.sizes.getValue(SizeId);
        }

        /// <summary>
        /// Static, so shared across instances; keys join component gid and size id with a tab, for
        /// example "abc\t12".
        /// </summary>
        static Dictionary<string, string> cacheGuid = new Dictionary<string, string>();

        /// <summary>
        /// Returns the cached gid when present. "NoGid" when no row matches and "SqlError" on any
        /// exception are returned in place of a gid, and neither is cached, so a later call queries
        /// again.
        /// </summary>
        public string readGID(string componentgId, long sizeId)
        {
            string sKey = componentgId + "\t" + sizeId.ToString();
            if (cacheGuid.ContainsKey(sKey))
            {
                return cacheGuid[sKey];
            }
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = $"select gid from {TableName} where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;
                    object? o = cmd.ExecuteScalar();
                    if (o == null) return "NoGid";
                    // A null gid column would reach this cast as DBNull, throw and end in the
                    // "SqlError" result.
                    string? gid = (string)o;
                    cacheGuid[sKey] = gid;
                    return gid;
                }
            }
            catch
            {
                return "SqlError";
            }
        }

        static Dictionary<string, double> cacheEql = new Dictionary<string, double>();
        /// <summary>
        /// Replaces both static dictionaries, so every instance sees empty caches; called by the
        /// event handlers and after writes.
        /// </summary>
        private void cacheReset()
        {
            cacheEql = new Dictionary<string, double>();
            cacheGuid = new Dictionary<string, string>();
        }
        /// <summary>
        /// Returns eql as stored, without unit conversion. Zero is returned when no row matches or
        /// on any error, and those zeros are not cached, so they are looked up again next time.
        /// </summary>
        public double readEQL(string componentgId, long sizeId)
        {
            string sKey = componentgId + "/t" + sizeId.ToString();
            if (cacheEql.ContainsKey(sKey))
            {
                return cacheEql[sKey];
            }
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = $"select eql from { TableName} where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;
                    var dr = cmd.ExecuteReader();
                    DataTable dtLocal = new DataTable();
                    dtLocal.Load(dr);
                    if (dtLocal.Rows.Count == 0) return 0;
                    double eql = (double)dtLocal.Rows[0]["eql"];
                    cacheEql[sKey] = eql;
                    return eql;
                }
            }
            catch
            {
            }
            return 0;
        }
        /// <summary>
        /// Loads every column for a component without the size columns; row changes only when at
        /// least one row matches.
        /// </summary>
        public void readAllMatchingComponent(string cgId)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select * from {TableName} where component_gid=:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = cgId;
                var dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }
        }

        readonly string TableName = "eqlcurve";
        /// <summary>
        /// Writes the current row to every component connection, converting eql back with MmToInch
        /// for pipes or MtoF otherwise, then records a change for the component, resets this
        /// class's and the components' caches and raises the update event.
        /// </summary>
        public void update()
        {
            string sql = $"Update {TableName} set component_gid =:component_gid,size_id =:size_id,eql =:eql where gid =:gid";
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("gid", DbType.String).Value = GID;
                        cmd.Parameters.Add("size_id", DbType.Int32).Value = SizeId;
                        cmd.Parameters.Add("component_gid", DbType.String).Value = ComponentGID;
                        cmd.Parameters.Add("eql", DbType.Double).Value = table.components.isPipe(ComponentGID) ? ConvertMetricImperial.MmToInch(Eql, false) : ConvertMetricImperial.MtoF(Eql, true);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception e)
                {
                    // With exactly two connections, a failure on the user connection is skipped
                    // without logging; failures anywhere else are logged and the loop moves on.
                    if (table.vCalcComponentSqlConnections.Count == 2 && connection == table.vCalcUserComponentSqlConnection) continue;
                    log.fatal(log.eApp.vCalc, "Table  " + TableName + ", update error:" + e.Message, true);
                }
            }
            // Runs after the loop whatever the per-connection outcome.
            SqlUtils.updateChangeGid(TableName, ComponentGID);
            cacheReset();
            table.components.cacheReset();
            eqlChangedEvent?.Invoke("update", ComponentGID);
        }

        /// <summary>
        /// Forwards to insertSize(long), which adds the size to existing components.
        /// </summary>
        public void insertSizes(long sizeIdL)
        {
            insertSize(sizeIdL);
        }

        /// <summary>
        /// Creates the initial eql rows for a new component: one row with eql 0 per flex length for
        /// flex components, one row with size_id 0 for gauge components, and nothing but a warning
        /// for other types.
        /// </summary>
        public void insert(string componentgId, long componentType)
        {
            try
            {
                log.warn(log.eApp.vCalc, "eqlcurve insert componentGid=" + componentgId + " type=" + componentType.ToString());
                if (componentType == (long)componentTypes.type.eFlex)
                {
                    foreach (DataRow r in table.flexLengths!.dt!.Rows)
                    {
                        // setRow moves flexLengths' current row so that Id reads this row's id.
                        table.flexLengths.setRow(r);
                        insertSize(componentgId, table.flexLengths.Id, 0, true);
                    }
                }
                else if (componentType == (long)componentTypes.type.eGauge)
                {
                    insertSize(componentgId, 0, 0, true);
                }
                else
                {
                    log.warn(log.eApp.vCalc, "eqlcurve insert unknown componentType componentGid=" + componentgId + " type=" + componentType.ToString());
                }
                // Reset even when nothing was inserted; no event is raised here.
                cacheReset();
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "Table " + TableName + ", Update error:" + e.Message, true);
            }
        }

        /// <summary>
        /// generates one insert sql string to overcome transaction SQLite lock
        /// </summary>
        /// <param name="componentgId"></param>
        /// <param name="sizeId"></param>
        /// <param name="eql"></param>
        /// <param name="newGid"></param>
        /// <returns></returns>
        public string insertSizeSql(string componentgId, long sizeId,double eql,out string newGid)
        {
            newGid = Guid.NewGuid().ToString();
            return $"Insert into {TableName}(gid,component_gid,size_id,eql) values ('{newGid}','{componentgId.Replace("'", "''")}','{sizeId}','{eql.ToString(System.Globalization.CultureInfo.InvariantCulture)}'); ";
        }

        /// <summary>
        /// Inserts one row and records a change for the new gid. With bConvert true the eql is
        /// converted as in update; with false it is stored as given. No cache reset or event
        /// happens here.
        /// </summary>
        public string insertSize(string componentgId, long sizeId, double eql = 0, bool bConvert = true)
        {
            string newGid = Guid.NewGuid().ToString();
            double eqlVal = bConvert ? (table.components.isPipe(componentgId) ? ConvertMetricImperial.MmToInch(eql, false) : ConvertMetricImperial.MtoF(eql, true)) : eql;
            SqlUtils.execute($@"Insert into {TableName}
                (gid,component_gid,size_id,eql) 
                values ('{newGid}','{componentgId.Replace("'", "''")}','{sizeId}','{eqlVal.ToString(System.Globalization.CultureInfo.InvariantCulture)}') ");
            SqlUtils.updateChangeGid(TableName, newGid);
            return newGid;
        }
        /// <summary>
        /// Deletes each eql row of a component together with its deleted-gid record in one execute
        /// per row. The inner join with components means rows whose component is gone are not found
        /// or deleted. A null name, owner, size or eql makes a cast throw, leaving earlier rows
        /// already deleted.
        /// </summary>
        public void delete(string componentgId)
        {
            var dr = SqlUtils.read($@"SELECT eqlcurve.gid, eqlcurve.eql, eqlcurve.size_id, c.name as component_name, c.owner
                FROM {TableName} eqlcurve
                JOIN components c ON eqlcurve.component_gid = c.gid
                WHERE eqlcurve.component_gid = '{componentgId.Replace("'", "''")}';");

            foreach( DataRow r in dr.Rows)
            {
                string eqlgId = (string)r["gid"];
                double eql = (double)r["eql"];
                long sizeId = (long)r["size_id"];
                string componentName = (string)r["component_name"];
                string owner = (string)r["owner"];
                // Description stored with the deletion, for example name "Pump", size 3 and eql
                // 1.5 give "Pump size_id=3 eql=1.50".
                string componentSizeEql = $"{componentName} size_id={sizeId} eql={eql.ToString("F2")}";
                SqlUtils.execute($@"DELETE FROM {TableName} WHERE gid = '{eqlgId}';
                    {SqlUtils.updateDeletedGidSql(eqlgId, TableName,owner,componentSizeEql)}");
            }
            cacheReset();
            eqlChangedEvent?.Invoke("delete", componentgId);
        }

        /// <summary>
        /// Curves hanging off each eql row are deleted first, while the eql gids can still be read,
        /// then the eql rows themselves; any exception is rethrown unchanged.
        /// </summary>
        public void deleteChildrenOfComponent(string cgid)
        {
            try
            {
                readAllMatchingComponent(cgid);
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    table.curves.deleteChildrenOfEqlCurve(GID);
                }
                delete(cgid);
            }
            catch (System.Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// On each connection, takes the row SQLite returns for each component_gid group and, when
        /// its size id is nonzero, adds a row for the new size with eql 0; groups whose returned
        /// row has size_id 0 get nothing. setRow leaves this instance's current row on the last
        /// grouped row.
        /// </summary>
        public void insertSize(long sizeId)
        {
            string sql = $"Insert into {TableName}(gid,component_gid,size_id,eql) values (:gid,:component_gid,:size_id,:eql) ";
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        cmd.CommandText = $"select * from {TableName} group by component_gid";
                        var dr = cmd.ExecuteReader();
                        DataTable dt = new DataTable();
                        dt.Load(dr);
                        foreach (DataRow r in dt.Rows)
                        {
                            setRow(r);
                            if (SizeId != 0)
                            {
                                cmd.CommandText = sql;
                                cmd.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                                cmd.Parameters.Add("component_gid", DbType.String).Value = ComponentGID;
                                cmd.Parameters.Add("eql", DbType.Int32).Value = 0;
                                cmd.Parameters.Add("gid", DbType.String).Value = Guid.NewGuid().ToString();
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }
                catch (System.Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && connection == table.vCalcUserComponentSqlConnection) continue;
                    log.fatal(log.eApp.vCalc, "Table  " + TableName + ", insertSize error:" + e.Message, true);
                }
                try
                {
                    // Inside the connection loop, so the change record and the event run once per
                    // connection, using the component of the current row.
                    SqlUtils.updateChangeGid(TableName, ComponentGID);
                }
                catch (System.Exception e)
                {
                    log.fatal(log.eApp.vCalc, "Table  " + TableName + ", insertSize error:" + e.Message, true);
                }
                eqlChangedEvent?.Invoke("insertSize", "");
            }
        }

        /// <summary>
        /// Reads the component's flex_min_distance; a missing component or any error is logged and
        /// gives 0.
        /// </summary>
        private double getLenInInches(string componentgId)
        {
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select gid,flex_min_distance from components where gid =:gid   ";
                    cmd.Parameters.Add("gid", DbType.String).Value = componentgId;
                    var dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count == 0)
                    {
                        log.fatal(log.eApp.vCalc, "getLenInInches gid not found:" + componentgId, false);
                        return 0;
                    }
                    return (double)dt.Rows[0]["flex_min_distance"];
                }
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "getLenInInches ex:" + e.Message, false);
                return 0;
            }
        }

        /// <summary>
        /// Picks the shortest flex length with a positive eql whose value, minus the component's
        /// minimum distance, still exceeds the run length; len is multiplied by 12 before the
        /// comparison. Imperial example: minimum 6 and len 2 give 24, so imperial_val must exceed
        /// 30; among lengths 24, 36 and 48 the result is 36. The outputs are that imperial value
        /// and the short name, or the full name when the short name is empty.
        /// </summary>
        public void getFlexEql(long pipeId, string componentgId, double len, out double flexPipeLenUsedD, out string nameEQL)
        {
            flexPipeLenUsedD = 0;
            nameEQL = res.Str("unmapped");
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    double flexMinInches = getLenInInches(componentgId);
                    double flexLenInches = ConvertMetricImperial.InchtoMm(flexMinInches);
                    string lenInches = flexLenInches.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    double lenMm = ConvertMetricImperial.InchtoMm(len * 12);
                    string lenMmStr = lenMm.ToString(System.Globalization.CultureInfo.InvariantCulture);

                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name, imperial_val- flex_min_distance from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid  where e.component_gid =:component_gid and eql>0 and ";
                    if (ConvertMetricImperial.isMetric)
                    {
                        // Metric comparison uses the minimum distance and len × 12, both passed
                        // through InchtoMm, against metric_val.
                        cmd.CommandText += " metric_val > 0 and   metric_val - " + lenInches + "> " + lenMmStr + "  order by metric_val";
                    }
                    else
                    {
                        cmd.CommandText += " imperial_val > 0 and   imperial_val -" + flexMinInches.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  > " + (len * 12).ToString(System.Globalization.CultureInfo.InvariantCulture) + "  order by imperial_val";
                    }
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    var dr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count == 0)
                    {
                        // No fitting length keeps the defaults (0 and "unmapped") and logs the
                        // message only if it differs from the last one logged.
                        string sTemp = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"),pipeId);
                        if (sTemp != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.vCalc, sTemp, true);
                            dtFlexLenErr = sTemp;
                        }
                        return;
                    }
                    DataRow r = dt.Rows[0];
                    flexPipeLenUsedD = (double)r["imperial_val"];
                    nameEQL = ((string)r["short_name"]).Length > 0 ? (string)r["short_name"] : (string)r["name"];
                    return;
                }
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "getFlexEql ex:" + e.Message,false);
            }
            // Reached only after an exception, which also reports the same not-found message.
            string sTemp1 = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
            if (sTemp1 != dtFlexLenErr)
            {
                log.fatal(log.eApp.vCalc, sTemp1, true);
                dtFlexLenErr = sTemp1;
            }
        }

        /// <summary>
        /// Finds the flex length whose imperial_val equals len exactly, with no × 12 here, and
        /// returns its stored eql, its description in the current unit system and its short name or
        /// name. On no match or error the outputs stay 0, "" and "unmapped".
        /// </summary>
        public void lookUpFlexEql(long pipeId, string componentgId, double len, out double eql, out string flexPipeLenUsed, out string nameEQL)
        {
            eql = 0;
            flexPipeLenUsed = "";
            nameEQL = res.Str("unmapped");
            try
            {
                using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid  where e.component_gid =:component_gid and eql>0 and ";
                    cmd.CommandText += " imperial_val = " + len.ToString(System.Globalization.CultureInfo.InvariantCulture) + "  order by imperial_val";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    var dr = cmd.ExecuteReader();
                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(dr);
                    if (dtFlexLen.Rows.Count == 0)
                    {
                        string sTemp = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                        if (sTemp != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.vCalc, sTemp,true);
                            dtFlexLenErr = sTemp;
                        }
                        return;
                    }
                }
                // The result set is already loaded into dtFlexLen, so the row is read after the
                // command has been disposed.
                DataRow r = dtFlexLen.Rows[0];
                if (ConvertMetricImperial.isMetric)
                {
                    flexPipeLenUsed = (string)r["metric_desc"];
                }
                else
                {
                    flexPipeLenUsed = (string)r["imperial_desc"];
                }
                nameEQL = ((string)r["short_name"]).Length>0 ? (string)r["short_name"] : (string)r["name"];
                eql = (double)r["eql"];
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "getFlexEql ex:" + e.Message, false);
                string sTemp1 = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                if (sTemp1 != dtFlexLenErr)
                {
                    log.fatal(log.eApp.vCalc, sTemp1, true);
                    dtFlexLenErr = sTemp1;
                }
            }
        }

        /// <summary>
        /// Removes the size from every component on every connection with the same user-connection
        /// rule as update; no change gid is recorded, only caches reset and the event raised.
        /// </summary>
        public void deleteSize(long sizeId)
        {
            string sql = "delete from " + TableName + " where size_id=:size_id";
            foreach (var connection in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(connection))
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && connection == table.vCalcUserComponentSqlConnection) continue;
                    log.fatal(log.eApp.vCalc, "Table  " + TableName + ", deleteChildrenCategory error:" + e.Message, true);
                }
            }
            cacheReset();
            eqlChangedEvent?.Invoke("deleteSize", "");
        }
        /// <summary>
        /// In one execute, copies all eql rows to the new component with fresh gids, then copies
        /// the curve points from the old component's size_id 0 row to the new one's. Without a
        /// size_id 0 row the subquery is NULL and no curves match. Caches are not reset and no
        /// event is raised; errors are logged and swallowed.
        /// </summary>
        public void duplicateEql(string currgId, string newgId)
        {
            string currgIdSql = currgId.Replace("'", "''");
            string newgIdSql = newgId.Replace("'", "''");
            try
            {
                SqlUtils.execute($@"
                   INSERT INTO {TableName} (gid, component_gid, size_id, eql)
                    SELECT 
                        {SqlUtils.SqlGid} as gid,
                        '{newgIdSql}' as component_gid,
                        size_id,
                        eql
                    FROM {TableName}
                    WHERE component_gid = '{currgIdSql}';

                    INSERT INTO curves (gid, eqlcurve_gid, x, y)
                    SELECT 
                        {SqlUtils.SqlGid} as gid,
                        (SELECT gid FROM {TableName} WHERE size_id=0 AND component_gid='{newgIdSql}') as eqlcurve_gid,
                        x, y
                    FROM curves
                    WHERE eqlcurve_gid = (SELECT gid FROM {TableName} WHERE size_id=0 AND component_gid='{currgIdSql}');

                    {SqlUtils.updateChangeSql(TableName, newgId)}"
                    );
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.vCalc, "duplicateEql error:" + e.Message, false);
                return;
            }
        }

        /// <summary>
        /// Loads all rows of a component with empty size text and 0.0 size value, no unit
        /// conversion, and returns the view over table.eqlCurve.dt.
        /// </summary>
        internal DataView readID(string componentgId)
        {
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select *,'' size_text, 0.0 size_value from {TableName} where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                var dr = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(dr);
            }
            dv = table.eqlCurve.dt.DefaultView;
            dv.Sort = "size_value asc";
            return dv;
        }

        /// <summary>
        /// val is converted back as in update. An empty gid inserts a new row under a fresh gid;
        /// otherwise only eql of the existing row is updated. Any nonzero result from
        /// SqlUtils.execute returns null and skips change recording, cache resets and the event; on
        /// success the gid used is returned.
        /// </summary>
        internal string insertOrUpdateEql(string gid, string componentGid, long sizeId, double val)
        {
            double eql = table.components.isPipe(componentGid) ? ConvertMetricImperial.MmToInch(val, false) : ConvertMetricImperial.MtoF(val, true);
            string eqlSql = eql.ToString(System.Globalization.CultureInfo.InvariantCulture);
            string sql;
            if (gid == "")
            {
                gid = Guid.NewGuid().ToString();
                sql = $"Insert into  {TableName} (gid,component_gid,size_id,eql) values ('{gid}','{componentGid.Replace("'", "''")}','{sizeId}',{eqlSql} )";
            }
            else
            {
                sql = $"Update {TableName} set eql ={eqlSql} where gid ='{gid.Replace("'", "''")}'";
            }
            var result = SqlUtils.execute(sql);
            if (result != 0) return null!;
            SqlUtils.updateChangeGid(TableName, gid);
            cacheReset();
            table.components.cacheReset();
            eqlChangedEvent?.Invoke("update", componentGid);
            return gid;
        }

        /// <summary>
        /// Returns the name of the component that owns the eql row, or "" when the query gives
        /// null.
        /// </summary>
        internal string getName(string eqlGid)
        {
            var r = SqlUtils.executeScalar("select name from eqlcurve join components on components.gid= eqlcurve.component_gid WHERE eqlcurve.gid='" + eqlGid.Replace("'", "''") + "';",true);
            if (r == null) return "";
            return r.ToString()!;
        }
    }
}
