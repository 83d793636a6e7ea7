/*
 * Reads and writes eqlcurve rows, each of which links a component gid and a size id to an
 * equivalent length (eql), and exposes one current DataRow through typed properties. Query methods
 * load rows into dt or into local tables, then step through them with setRow. For most components,
 * eql is stored in imperial units and converted in memory to metric: inches to millimetres when
 * table.components.isPipe is true, feet to metres otherwise. update, insertSize and
 * insertOrUpdateEql convert the value back before writing. Two static caches keyed on component
 * gid plus size id serve readGID and readEQL. They are dropped on configuration changes, on
 * project actions other than close, and after update, insert, delete, deleteSize and
 * insertOrUpdateEql. Writes record change gids through SqlUtils and raise the static
 * eqlChangedEvent. Separate flex-pipe lookups join flex_lengths and components to pick a length
 * entry for a run length.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Globalization;
using System.Linq;
using BelsaVia;
using vCalc.helpers;
using ZenbeRel;

namespace vCalcData
{
    /// <summary>
    /// Works as a cursor over the last loaded table. Most properties read whatever row setRow, read
    /// or readId left current, so one method's load changes what the next property call sees.
    /// </summary>
    public class EQLCurve
    {
        /// <summary>
        /// Only write() sets this to true, and nothing in this class sets it back to false.
        /// </summary>
        public bool isDirty { get; internal set; } /* this is set by write is somthing has been written  as this is a read only we need to know when an index has changed to write it back to the row */
        /// <summary>
        /// Current row behind every column property. It is null until a load or setRow, and every
        /// property except GID then throws, because GID alone uses a null-conditional access.
        /// </summary>
        private System.Data.DataRow row;
        private readonly string TableName = "eqlcurve";
        public DataView dv; // used to populate Eql combo box numbered 1-3, able to pull text from this
        public DataTable dtFLexLen;
        public long SelectedId { get; internal set; }
        //--------------------------------------------------------
        public DataTable dt { get; set; } // holds the data from the query
        //-------------------------------------------------
        //DataColumns per row
        public string currentGid = "";
        /// <summary>
        /// Goes through write(), so setting the same value leaves isDirty untouched.
        /// </summary>
        public long SizeId { get { return (long)row["size_id"]; } set { write("size_id", value); } }
        public double Eql { get { return (double)row["eql"]; } set { write("eql", value); } }
        /// <summary>
        /// Same column as Eql, but it writes the row directly so the unit conversions in read and
        /// readFlex do not set isDirty.
        /// </summary>
        public double EqlNW { get { return (double)row["eql"]; } set { row["eql"] = value; } }
        public string GID { get { return (string)this.row?["gid"]; } } // for building  list of all eql curves
        public string ComponentGID { get { return (string)row["component_gid"]; } set { write("component_gid", value); } } // for building  list of all eql curves
        /// <summary>
        /// size_text and size_value are not stored eqlcurve columns. They come from query aliases
        /// or from placeholder constants that the load methods fill in, so they are written
        /// directly and never set isDirty.
        /// </summary>
        public string SizeText { get { return (string)row["size_text"]; } set { row["size_text"] = value; } }
        public double SizeValue { get { return (double)row["size_value"]; } set { row["size_value"] = value; } }
        public delegate void eqlChangedEventChangedEventDelegate(string actionName, string gid);//price["action"]="delete","update",'row.end' price.notify="changed"
        /// <summary>
        /// Static, so subscribers receive events from every instance. This class raises "update"
        /// and "delete" with a component gid, and raises "insertSize" and "deleteSize" with an
        /// empty gid.
        /// </summary>
        public static event eqlChangedEventChangedEventDelegate eqlChangedEvent;
        /// <summary>
        /// Shared by all instances. It holds the raw stored eql per component and size key, and
        /// readEQL only adds non-zero hits to it.
        /// </summary>
        private static Dictionary<string, double> cacheEql = new Dictionary<string, double>();
        /// <summary>
        /// Shared by all instances. It holds the gid found for each component and size key, and
        /// only successful lookups are added.
        /// </summary>
        private static Dictionary<string, string> cacheGuid = new Dictionary<string, string>();
        //---------------------
        //Write Stuff:
        private void write(string index, object newVal)
        {
            // Equals compares boxed values including their type, so the same number boxed as a
            // different numeric type counts as a change and is written.
            if (row[index].Equals(newVal))
                return; // no change in value nothing to do.
            row[index] = newVal;
            this.isDirty = true;
            // no write to DB is required.
        }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a quoted SQL literal; for
        /// example, O'Neil becomes O''Neil. A null input gives null, which string concatenation
        /// turns into empty text.
        /// </summary>
        private static string sqlText(string s)
        {
            return s?.Replace("'", "''");
        }

        /// <summary>
        /// Each new instance adds two more handlers to static events, and both handlers reset the
        /// shared static caches.
        /// </summary>
        public EQLCurve()
        {
            ProjectInformation.configChangedEvent+=ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A close leaves the caches as they are; every other project action, including a new
            // or initial project, clears them.
            if (action == "close")
                return;
            cacheReset();
        }

        private void ProjectInformation_configChangedEvent(string configName)
        {
            cacheReset();
        }

        public void setRow(DataRow r)
        {
            this.row = r;
        }
        public DataRow getRow()
        {
            return this.row;
        }
        /// <summary>
        /// Returns a map from length value to description for one component's flex lengths. It
        /// includes only rows with eql above zero and a positive length in the active unit system,
        /// in ascending order of that length. A repeated length key keeps the last row's
        /// description.
        /// </summary>
        public Dictionary<double, string> readForPopup(string flexGid)
        {
            Dictionary<double, string> rval = new Dictionary<double, string>();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select * from eqlcurve join flex_lengths on eqlcurve.size_id = flex_lengths.id where component_gid = :component_gid and eql>0 and " +
                        (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0") +" order by " +
                        (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                    cmd.Parameters.Add("component_gid", DbType.String).Value = flexGid;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    // Fills the private dtFlexLen field, which lookUpFlexEql also replaces, so the
                    // table holds whichever of the two ran last.
                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(r);
                    foreach (DataRow row in dtFlexLen.Rows)
                    {
                        double v = (double)row[ConvertMetricImperial.isMetric ? "imperial_val" : "imperial_val"];
                        string d = (string)row[(ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc")];
                            rval[v] = d;
                    }
                }
                // The message appears only when the query succeeded but matched nothing; a failed
                // query goes to the catch block instead.
                if (dtFlexLen.Rows.Count == 0)
                    MsgBox.Show(res.Str("No flex pipe lengths were found with a EQL length."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Asterisk);
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "eqlcurve.readForPopup() error:" + e.Message, true);
                // After an error the caller gets an empty map rather than a partly filled one.
                rval.Clear();
            }
            return rval;
        }

        //-------------------------------------------------------------------------
        /*  readDvFlex
         *  filter out any data with sizes ==0 and populates views for data grids.
         *  returns a DataView not a DataTable
         */
        public DataView readDvFlex(string componentgId)
        {
            // use eqlCurve.dataview to sort this read.
            readFlex(componentgId); 
            // Loaded rows are in the Unchanged state, so Delete only marks them Deleted and they
            // stay in Rows, which lets this foreach continue. AcceptChanges below then removes
            // them. The match is on the exact lowercase text "unknown" returned by
            // flexLengths.getName.
            foreach (DataRow r in this.dt.Rows)
            {
                setRow(r);
                if( this.SizeText=="unknown")
                {
                    r.Delete();
                }    

            }
            dt.AcceptChanges();
            this.dv = table.eqlCurve.dt.DefaultView;
            // size_value was filled by readFlex from flexLengths.getValue, so the view lists rows
            // from shortest to longest length.
            this.dv.Sort = "size_value asc";
            return this.dv;
        }

        /// <summary>
        /// Builds a size id to metric eql map for one component. It skips rows with a null size_id
        /// or eql, rows whose values fail to convert, and the size id 0 row. A repeated size id
        /// keeps the last row. On an error the entries gathered so far are still returned.
        /// </summary>
        public Dictionary<long, double> readForSubmittal(string componentgId)
        {
            Dictionary<long, double> rval = new Dictionary<long, double>();
            try
            {
               // Plain read with no join, so eql arrives in stored imperial units and is converted
               // per row below.
               DataTable dt = SqlUtils.read("select eqlcurve.size_id,eqlcurve.eql from eqlcurve where component_gid ='" + sqlText(componentgId) + "'");
                foreach (DataRow row in dt.Rows)
                {
                    if (row != null)
                    {
                        if(row["size_id"]!=DBNull.Value && row["eql"] != DBNull.Value)
                        {
                            long sizeId;
                            double eql;
                            try
                            {
                                 sizeId = Convert.ToInt64(row["size_id"]);
                                 eql = Convert.ToDouble(row["eql"]);
                            }
                            catch
                            {
                                continue;
                            }
                            
                            if (sizeId!=0)
                            {
                                eql = (table.components.isPipe(componentgId)) ? ConvertMetricImperial.InchtoMm(eql) : ConvertMetricImperial.FtoM(eql);// it should always be true if here. just to be safe..at least I know for a fact it will be imperial.
                                rval[sizeId] = eql;
                                    
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                log.fatal(log.eApp.Unknown, "eqlcurve.readForSubmittal() error:" + e.Message, false);
            }
            return rval;
        }

        /// <summary>
        /// Reloads all rows for a component, joined to sizes2. The unit-dependent description and
        /// value are exposed as size_text and size_value, eql is converted to metric, and the
        /// cursor then returns to the row it was on before.
        /// </summary>
        public void read(string componentgId)
        {
            try
            {
                //store information about the current EqlCurve row being retained.
                this.currentGid = "";
                try
                {
                    // The old gid is taken only when the previous table still has rows. Any
                    // failure reading it is swallowed and leaves currentGid empty, which makes the
                    // first row the fallback.
                    if (this.dt != null && dt.Rows != null && dt.Rows.Count > 0)
                    {
                        this.currentGid = this.GID;
                    }

                }
                catch { }
                // A left join keeps eqlcurve rows whose size_id has no sizes2 entry, such as size
                // id 0; their size_text and size_value come back null.
                string sql = "select *," + (ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc") + " as size_text," +
                    (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val") + " as size_value " +
                     "  from eqlcurve left join sizes2 on eqlcurve.size_id=sizes2.id where component_gid ='" + sqlText(componentgId) + "';";
                this.dt = SqlUtils.read(sql);
                // With no rows this stays null, so setRow(null) below leaves the cursor empty and
                // GID returns null.
                var matchingRow = (DataRow)null;
                if (this.dt.Rows.Count > 0)
                    matchingRow = this.dt.Rows[0]; // default in case we don't find the current row in the list.
                foreach (DataRow r in this.dt.Rows)
                {
                    this.setRow(r);
                    if (this.GID == this.currentGid)
                        matchingRow = r; //found the original gid; 
                    // Rows with size id 0 keep their stored eql, while every other row is
                    // converted with EqlNW so isDirty does not change. insert creates such a row
                    // for Curve components, and duplicateEql copies curves by way of it.
                    if (SizeId != 0)
                        this.EqlNW = (table.components.isPipe(this.ComponentGID)) ? ConvertMetricImperial.InchtoMm(this.Eql) : ConvertMetricImperial.FtoM(this.Eql);// it should always be true if here. just to be safe..at least I know for a fact it will be imperial.
                }
                // make sure the row is on the row we started with.
                // if it has been deleted by the user then move it to the first row.
                this.setRow(matchingRow);
                // now the GID should return the same value if the underlying rows have changed.
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "eqlcurve.read() error:" + e.Message, false);
            }
        }



        //homerunflex specific
        public void readFlex(string componentgId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + this.TableName + " where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;

                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }

            foreach (DataRow r in this.dt.Rows)
            {
                this.setRow(r);
                this.SizeText = table.flexLengths.getName(this.SizeId);
                // getValue takes no size id and is called right after getName for the same row.
                this.SizeValue = table.flexLengths.getValue();
                this.EqlNW = (table.components.isPipe(this.ComponentGID)) ? ConvertMetricImperial.InchtoMm(this.Eql) : ConvertMetricImperial.FtoM(this.Eql);// it should always be true if here. just to be safe..at least I know for a fact it will be imperial.
            }

            return;
        }

     
        /// <summary>
        /// Loads the single row with this eql gid into dt. If none is found, dt is empty but the
        /// cursor keeps its previous row. The placeholder size columns are not filled, and eql
        /// stays in stored units.
        /// </summary>
        public void readId(string gid)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText ="select *,'' size_text, 0.0 size_value from " + this.TableName + " where gid =:gid";
                cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gid;

                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
                if (dt.Rows.Count == 0)
                    return;
                setRow(dt.Rows[0]);
            }
        }
        /// <summary>
        /// Loads the row for one component and size pair. Unlike read(componentgId), eql is not
        /// converted here, and the size text and value come from table.sizes.
        /// </summary>
        public void read(string componentgId, long sizeId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + this.TableName + " where component_gid =:component_gid and size_id=:size_id";
                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;
                cmd.Parameters.Add("size_id", System.Data.DbType.String).Value = sizeId;

                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            // With no match, dt is empty and the cursor keeps its previous row.
            if (dt.Rows.Count == 0)
                return;
            // The first row becomes current. More than one row for a component and size pair is
            // treated as invalid: its size is labelled unknown.
            setRow(dt.Rows[0]);
            if (dt.Rows.Count != 1)
            {
                SizeText = res.Str("Unknown");
                SizeValue = 0.0;
                return;
            }
            //size_text not valid just set id and read.
            this.SizeText = table.sizes.getName(SizeId);
            this.SizeValue = table.sizes.getValue(SizeId);
        }
        /// <summary>
        /// Returns the gid of the row for a component and size pair, using the shared cache first.
        /// It returns "NoGid" when no row exists and "SqlError" when the query throws. Neither
        /// marker is cached, so a row inserted later is still found on a later call.
        /// </summary>
        public string readGID(string componentgId, long sizeId)
        {
            // the gid should not change as long as the size_id compnent_id pair are the same.
            // but it does change if no records were found.

            //build the chache on component_id + size_id
            string cId= componentgId + "\t" + sizeId.ToString();
            if (cacheGuid.ContainsKey(cId))
            {
                return cacheGuid[cId];
            }
            // if not look it up and cache the value for future call
            try
            {
                 using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select gid from " + this.TableName + " where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", System.Data.DbType.String).Value = sizeId;
                    // ExecuteScalar returns the first column of the first row, so if several rows
                    // match, only one gid is returned and cached.
                    object rval = cmd.ExecuteScalar();
                    if (rval == null)
                        return "NoGid"; 
                    else
                    {
                        // A gid value that is not a string makes this cast throw, and the catch
                        // then returns "SqlError".
                        string sval = (string)rval;
                        cacheGuid[cId] = sval;
                        return sval;
                    }
                }
            }
            catch
            {
                return "SqlError";

            }

        }
        /// <summary>
        /// Replaces both shared dictionaries with new, empty ones, which affects every instance at
        /// once.
        /// </summary>
        private void cacheReset()
        {
            cacheEql= new Dictionary<string, double>();
            cacheGuid= new Dictionary<string, string>();
        }
        /// <summary>
        /// Returns the raw stored eql (not converted to metric) for a component and size pair. It
        /// returns 0.0 when no row matches or on any error; those zero results are not cached, so
        /// the next call queries again.
        /// </summary>
        public double readEQL(string componentgId, long sizeId)
        {
            //build the chache on component_id + size_id
            string cId = componentgId + "/t" + sizeId.ToString();
            if (cacheEql.ContainsKey(cId))
            {
                return cacheEql[cId];
            }

            // if not look it up and cache the value for future call.
            try
            {

                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select eql from " + this.TableName + " where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", System.Data.DbType.String).Value = sizeId;

                    SQLiteDataReader r = cmd.ExecuteReader();
                    
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    if (dt.Rows.Count == 0)
                        return 0.0; // not found
                    // A null eql makes this cast throw, and the empty catch below turns that into
                    // 0.0.
                    double rval = ((double)dt.Rows[0]["eql"]);
                    cacheEql[cId] = rval;
                    return rval;
                }
            }
            catch
            {
                
            }
            return 0.0;

        }
        /// <summary>
        /// Loads every column of all rows for a component into dt without the size columns, and
        /// puts the cursor on the first row. When nothing matches, the cursor keeps its previous
        /// row.
        /// </summary>
        public void readAllMatchingComponent( string cgId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + this.TableName + " where component_gid=:component_gid";
                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = cgId;

                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            if (dt.Rows.Count > 0)
            {
                this.row = dt.Rows[0];
            }

        }
        /// <summary>
        /// Writes the current row's component, size and eql to every component connection, by gid.
        /// Eql must be in the metric in-memory form that read leaves, because it is converted back
        /// here: MmToInch for pipes and MtoF otherwise. It then records the change, clears this
        /// class's and components' caches, and raises "update".
        /// </summary>
        public void update()
        {
            string query = "Update " + TableName + " set "
            + "component_gid =:component_gid,"
            + "size_id =:size_id,"
            + "eql =:eql where gid =:gid";
            foreach (var cnn in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(cnn))
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.Add("gid", System.Data.DbType.String).Value = this.GID;
                        cmd.Parameters.Add("size_id", System.Data.DbType.Int32).Value = this.SizeId;
                        cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = this.ComponentGID;
                        cmd.Parameters.Add("eql", System.Data.DbType.Double).Value = (table.components.isPipe(ComponentGID)) ? ConvertMetricImperial.MmToInch(this.Eql) : ConvertMetricImperial.MtoF(this.Eql, true);
                        // metric to imperial
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // Errors are logged unless there are exactly two connections and the failing
                    // one is the user component connection; in that case they pass silently. The
                    // loop still continues to the next connection either way.
                    if (table.vCalcComponentSqlConnections.Count != 2 || cnn != table.vCalcUserComponentSqlConnection)
                    {
                        log.fatal(log.eApp.Unknown, "Table  " + TableName + ", update error:" + e.Message, true);
                    }
                }

            }
            SqlUtils.updateChangeGid(TableName,ComponentGID);
            cacheReset(); // clear cached values
            table.components.cacheReset();
            eqlChangedEvent?.Invoke("update",this.ComponentGID);
        }
        /// <summary>
        /// Forwards to insertSize(long), which adds the size to every component.
        /// </summary>
        public void insertSizes(long sizeIdL)
        {
            insertSize(sizeIdL);
        }

        /// <summary>
        /// Creates the starting rows for a new component. A Curve gets one row with size id 0 and
        /// eql 0. A FlexPipe gets one row with eql 0 per entry in table.flexLengths.dt. Any other
        /// type only logs a warning. Caches are cleared, but no event is raised.
        /// </summary>
        public void insert(string componentgId, long componentType)
        {
            try
            {
                log.warn(log.eApp.Unknown, "eqlcurve insert componentGid=" + componentgId +" type="+ componentType.ToString());


                if (componentType == (long)Components.eComponentType.Curve)
                {
                    this.insertSize(componentgId, 0, 0.0, true); // add the default null eql

                }
                else if (componentType == (long)Components.eComponentType.FlexPipe)
                {
                    // setRow moves the shared flexLengths cursor so that its Id property reads the
                    // row being visited; this leaves flexLengths on its last row.
                    foreach (DataRow row in table.flexLengths.dt.Rows)
                    {
                        table.flexLengths.setRow(row);
                        this.insertSize(componentgId, table.flexLengths.Id,0.0,true);
                    }
                }
                else
                {
                    log.warn(log.eApp.Unknown, "eqlcurve insert unknown componentType componentGid=" + componentgId + " type=" + componentType.ToString());
                }
                cacheReset(); // clear cached values
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "Table " + TableName + ", Update error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Only builds the insert statement and hands the new gid out through newGid; the caller
        /// runs it. Eql is written as given, with invariant formatting so the decimal separator is
        /// always a point.
        /// </summary>
        public string insertSizeSql(string componentgId, long sizeId, double eql,out string newGid)
        {
            newGid =  System.Guid.NewGuid().ToString();
            return "Insert into " + TableName + "(gid,component_gid,size_id,eql) values " +
                    "('" + newGid + "','"
                    + componentgId + "','"
                    + sizeId.ToString() + "','"
                    + eql.ToString(CultureInfo.InvariantCulture) + "'); ";
        }

        /// <summary>
        /// Inserts one row with a new gid and returns that gid. When bConvert is true, eql is taken
        /// as metric and converted to stored units (MmToInch for pipes, MtoF otherwise); when
        /// false, it is stored as passed. The change record uses the new row's gid, while update
        /// records the component gid.
        /// </summary>
        public string insertSize(string componentgId, long sizeId, double eql=0.0, bool bConvert= true)
        {
            string gid;
            double eqlConv;
            var g = System.Guid.NewGuid();
            gid = g.ToString();
            eqlConv = bConvert ? (table.components.isPipe(componentgId)) ? ConvertMetricImperial.MmToInch(eql) : ConvertMetricImperial.MtoF(eql, true) : eql;

            SqlUtils.execute($@"Insert into {TableName}
                (gid,component_gid,size_id,eql) 
                values ('{gid}','{sqlText(componentgId)}','{sizeId}','{eqlConv.ToString(CultureInfo.InvariantCulture)}') ");
            SqlUtils.updateChangeGid(TableName,gid);
                return gid;
        }

        /// <summary>
        /// Deletes each row of a component one at a time, each together with a deleted-gid record
        /// whose old value reads like "name size_id=3 eql=12.50". Caches are then cleared and
        /// "delete" is raised.
        /// </summary>
        public void delete(string componentgId)
        {
            // This is an inner join, so eqlcurve rows whose component_gid has no entry in
            // components are not returned and not deleted by this loop.
            string sql = $@"SELECT eqlcurve.gid, eqlcurve.eql, eqlcurve.size_id, c.name as component_name, c.owner
                FROM {TableName} eqlcurve
                JOIN components c ON eqlcurve.component_gid = c.gid
                WHERE eqlcurve.component_gid = '{sqlText(componentgId)}';";
            DataTable dtE = SqlUtils.read(sql);
            foreach (DataRow row in dtE.Rows)
            {
                string gid = (string)row["gid"];
                // Cast directly, so a row with a null eql, size_id, name or owner throws and stops
                // the loop, leaving later rows in place.
                double eql = (double)row["eql"];
                long sizeId = (long)row["size_id"];
                string name = (string)row["component_name"];
                string owner = (string)row["owner"];
                string oldVal = $"{name} size_id={sizeId} eql={eql:F2}";

                string delSql = $@"DELETE FROM {TableName} WHERE gid = '{sqlText(gid)}';
                    {SqlUtils.updateDeletedGidSql(gid, TableName, owner, oldVal)}";
                SqlUtils.execute(delSql);
            }
            cacheReset();
            eqlChangedEvent?.Invoke("delete",componentgId);

        }

        /// <summary>
        /// First asks table.curves to delete the children of each eql row, then deletes the rows
        /// themselves. The gids come from the rows that delete removes, so this order must be kept.
        /// Exceptions pass to the caller unchanged.
        /// </summary>
        public void deleteChildrenOfComponent(string cgid)
        {
            try
            {
                readAllMatchingComponent(cgid);
                foreach (DataRow row in dt.Rows)
                {
                    this.setRow(row);

                    table.curves.deleteChildrenOfEqlCurve(this.GID);
                }
                this.delete(cgid);

            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Adds a row with the given size id and eql 0 to each component found in eqlcurve, on
        /// every component connection, each row with a new gid.
        /// </summary>
        public void insertSize(long sizeId)
        {
            string query = "Insert into " + TableName + "(gid,component_gid,size_id,eql) " +
                "values (:gid,:component_gid,:size_id,:eql) ";
            foreach (var cnn in table.vCalcComponentSqlConnections)
            {
                try
                {

                    using (var cmd = new SQLiteCommand(cnn))
                    {
                        // A GROUP BY without aggregates returns one row per component_gid. The
                        // size id checked below comes from whichever row SQLite returns for that
                        // group, so a component whose returned row has size id 0 is skipped.
                        cmd.CommandText = "select * from " + TableName + " group by component_gid";
                        SQLiteDataReader r1 = cmd.ExecuteReader();
                        DataTable dt1 = new DataTable();
                        dt1.Load(r1);
                        foreach (DataRow row in dt1.Rows)
                        { 
                            setRow(row);
                            if (SizeId != 0) //skip any de-allocationss.                    
                            {
                                cmd.CommandText = query;
                                // The same command is reused for every row, so earlier parameters
                                // are cleared before adding them again under the same names.
                                cmd.Parameters.Clear();
                                cmd.Parameters.Add("size_id", System.Data.DbType.Int32).Value = sizeId;
                                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = this.ComponentGID;
                                cmd.Parameters.Add("eql", System.Data.DbType.Int32).Value = 0;
                                cmd.Parameters.Add("gid", System.Data.DbType.String).Value = System.Guid.NewGuid().ToString();
                                cmd.ExecuteNonQuery();
                            }
                        }
                    }
                }

                catch (Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count != 2 || cnn != table.vCalcUserComponentSqlConnection)
                    {
                        log.fatal(log.eApp.Unknown, "Table  " + TableName + ", insertSize error:" + e.Message, true);
                    }
                }
               try
                {
                    // Uses the ComponentGID of the last row visited on this connection, since the
                    // cursor was left there by the loop.
                    SqlUtils.updateChangeGid(TableName, this.ComponentGID);
                }
               catch(Exception e)
                {
                    log.fatal(log.eApp.Unknown, "Table  " + TableName + ", insertSize error:" + e.Message, true);
                }
                // This sits inside the connection loop, so the event fires once per connection.
                eqlChangedEvent?.Invoke("insertSize", "");//price["action"]="delete","update",'row.end' price.notify="changed"
            }
        }

        /// <summary>
        /// Picks the shortest flex length for a component whose length minus the component's
        /// flex_min_distance is greater than the run length len, given in feet. For example, with
        /// len 10 (120 inches) and flex_min_distance 6, only rows with imperial_val above 126
        /// qualify, and the first in ascending order wins. It outputs that row's imperial_val and
        /// its short_name, or its name when short_name is empty.
        /// </summary>
        public void getFlexEql(long pipeId, string componentgId,double len ,out double flexPipeLenUsedD,out string nameEQL)
        {
            flexPipeLenUsedD = 0.0;
            nameEQL=res.Str("unmapped");   
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    double flexMinInches = getLenInInches(componentgId);
                    // In metric mode both the minimum distance and the run length are converted to
                    // millimetres, so they compare against metric_val in the same unit.
                    double len1 = ConvertMetricImperial.InchtoMm(flexMinInches);
                    string len1s = len1.ToString(CultureInfo.InvariantCulture);
                    double len2 = ConvertMetricImperial.InchtoMm(len *12.0);
                    string len2s = len2.ToString(CultureInfo.InvariantCulture);
                    
                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name, imperial_val- flex_min_distance from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid "
                         + " where e.component_gid =:component_gid and eql>0 and ";
                    if (ConvertMetricImperial.isMetric)
                    {
                        cmd.CommandText += " metric_val > 0 and   metric_val - " + len1s + "> " + len2s + "  order by metric_val";
                    }
                    else
                    {
                        cmd.CommandText += " imperial_val > 0 and   imperial_val -" + flexMinInches.ToString(CultureInfo.InvariantCulture) + "  > " + (len * 12.0).ToString(CultureInfo.InvariantCulture) + "  order by imperial_val";
                    }
                    /* 
                       the entered length of the flex pipe needs to be smaller then the flex_min_distance + difference betten EQL curve 
                    ie:  15ft.  flex_min_distance = 10.5'. (inches)
                    find first  15' > (10.5'+2.0')=12.5'
                    then 15-10.5' <= 2'. where 2' is the difference between them.
                    eliminate flex lengths EQL less then
                    */

                    cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;

                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable dtLen = new DataTable();
                    dtLen.Load(r);
                    // With no qualifying row, the outputs keep their defaults of 0.0 and
                    // "unmapped". The early return skips the identical logging that follows the
                    // catch block.
                    if (dtLen.Rows.Count == 0)
                    {
                        string err1 = string.Format( res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"),pipeId);
                        if (err1 != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.Unknown, err1, true);
                            dtFlexLenErr = err1;
                        }
                       return;
                    }
                   DataRow row = dtLen.Rows[0];
                        flexPipeLenUsedD = (double)row["imperial_val"];
                        nameEQL =((string)row["short_name"]).Length>0? (string)row["short_name"]: (string)row["name"];
                        return;
                 }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "getFlexEql ex:" + e.Message, false);

            }
            // Reached only after an exception, so a failed query is reported both with the
            // exception text and with the no-records message.
            string err = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"),pipeId);
            if (err != dtFlexLenErr)
            {
                log.fatal(log.eApp.Unknown,err, true);
                dtFlexLenErr = err;
            }

        }
        /// <summary>
        /// Last "no eql records" message logged, used to suppress consecutive repeats. Pipe 5
        /// failing twice logs once; if pipe 7 fails in between, pipe 5 logs again.
        /// </summary>
        private string dtFlexLenErr = "";
        private DataTable dtFlexLen;   
        /// <summary>
        /// Returns the component's flex_min_distance, which getFlexEql treats as inches. It returns
        /// 0.0 when the gid is missing or the query fails; with 0.0 the flex length is compared
        /// with the run length directly.
        /// </summary>
        private double getLenInInches(string componentgId)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select gid,flex_min_distance from components where gid =:gid   ";

                    cmd.Parameters.Add("gid", System.Data.DbType.String).Value = componentgId;

                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    if (dt.Rows.Count == 0)
                    {
                        log.fatal(log.eApp.Unknown, "getLenInInches gid not found:" + componentgId, false);
                        return 0.0;
                    }
                    return (double)dt.Rows[0]["flex_min_distance"];
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "getLenInInches ex:" + e.Message, false);
                return 0.0;
            }
        }
        /// <summary>
        /// Finds the flex length whose imperial_val equals len exactly, with no feet-to-inches
        /// scaling, so 72.0 matches only a stored 72. It outputs the stored eql without unit
        /// conversion, the description in the active unit system, and the short name or name.
        /// </summary>
        public void lookUpFlexEql(long pipeId, string componentgId,double len ,out double eql, out string flexPipeLenUsed,out string nameEQL)
        {
            
            eql = 0.0;
            flexPipeLenUsed ="";
            nameEQL = res.Str("unmapped");

            try
            {
                DataRow row;
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid "
                        + " where e.component_gid =:component_gid and eql>0 and ";
                    cmd.CommandText += " imperial_val = "+len.ToString(CultureInfo.InvariantCulture) + "  order by imperial_val";
                    cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;

                    SQLiteDataReader r = cmd.ExecuteReader();
                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(r);
                    if (dtFlexLen.Rows.Count == 0)
                    {
                        
                        string err = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                        if (err != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.Unknown, err, true);
                            dtFlexLenErr = err;
                        }
                        return;
                    }
                }
                 // The row is read after the using block, which is possible because the data was
                 // copied into dtFlexLen by Load.
                 row = dtFlexLen.Rows[0];
                if (ConvertMetricImperial.isMetric)
                {
                    flexPipeLenUsed = (string)row["metric_desc"];
                }
                else
                {
                    flexPipeLenUsed = (string)row["imperial_desc"];
                }
                nameEQL = ((string)row["short_name"]).Length > 0 ? (string)row["short_name"] : (string)row["name"];
                
                eql = (double)row["eql"];
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "getFlexEql ex:" + e.Message, false);

                string err1 = string.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                if (err1 != dtFlexLenErr)
                {
                    log.fatal(log.eApp.Unknown, err1, true);
                    dtFlexLenErr = err1;
                }
            }
        }
             
        /// <summary>
        /// Removes the given size id from every component on each component connection, using the
        /// same error-silencing rule as update. Caches are then cleared and "deleteSize" is raised.
        /// </summary>
        public void deleteSize(long sizeId)
        {

            string query = "delete from " + TableName + " where size_id=:size_id";
            foreach (var cnn in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (var cmd = new SQLiteCommand(cnn))
                    {
                        cmd.CommandText = query;
                        cmd.Parameters.Add("size_id", System.Data.DbType.Int32).Value = sizeId;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count != 2 || cnn != table.vCalcUserComponentSqlConnection)
                    {
                        log.fatal(log.eApp.Unknown, "Table  " + TableName + ", deleteChildrenCategory error:" + e.Message, true);
                    }
                }
            }
            cacheReset();
            eqlChangedEvent?.Invoke("deleteSize", "");//price["action"]="delete","update",'row.end' price.notify="changed"
        }

        /// <summary>
        /// Copies all eql rows of one component to another under new gids. It then copies the curve
        /// points attached to the old component's size id 0 row onto the new component's size id 0
        /// row. The first insert must run before the second, whose subselect looks up the newly
        /// copied size id 0 row. Caches are not cleared and no event is raised; errors are logged,
        /// not thrown.
        /// </summary>
        public void duplicateEql(string currgId, string newgId)
        {
            try
            {
                SqlUtils.execute($@"
                   INSERT INTO {TableName} (gid, component_gid, size_id, eql)
                    SELECT 
                        {SqlUtils.SqlGid} as gid,
                        '{sqlText(newgId)}' as component_gid,
                        size_id,
                        eql
                    FROM {TableName}
                    WHERE component_gid = '{sqlText(currgId)}';

                    INSERT INTO curves (gid, eqlcurve_gid, x, y)
                    SELECT 
                        {SqlUtils.SqlGid} as gid,
                        (SELECT gid FROM {TableName} WHERE size_id=0 AND component_gid='{sqlText(newgId)}') as eqlcurve_gid,
                        x, y
                    FROM curves
                    WHERE eqlcurve_gid = (SELECT gid FROM {TableName} WHERE size_id=0 AND component_gid='{sqlText(currgId)}');

                    {SqlUtils.updateChangeSql(TableName, newgId)}");
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.Unknown, "duplicateEql error:" + e.Message, false);
            }
        }

        /// <summary>
        /// Loads a component's rows into dt with the placeholder size columns left unfilled, so
        /// every size_value is 0.0 when the view is sorted on it.
        /// </summary>
        internal DataView readID(string componentgId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + this.TableName + " where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", System.Data.DbType.String).Value = componentgId;
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            this.dv = table.eqlCurve.dt.DefaultView;
            this.dv.Sort = "size_value asc";
            return this.dv;
        }

        /// <summary>
        /// Takes val in metric and converts it to stored units first. An empty gid inserts a new
        /// row under a new gid; any other gid updates only the eql of that row, ignoring
        /// componentGid and sizeId. A non-zero result from SqlUtils.execute returns null before the
        /// caches are cleared or the event is raised; otherwise the gid in use is returned.
        /// </summary>
        internal string insertOrUpdateEql(string gid, string componentGid, long sizeId, double val)
        {
            double valNorm = (table.components.isPipe(componentGid)) ? ConvertMetricImperial.MmToInch(val) : ConvertMetricImperial.MtoF(val, true);
            string valNormS = valNorm.ToString(CultureInfo.InvariantCulture);
            string sql;
            if (gid == "")
            {
                var g = System.Guid.NewGuid();
                gid = g.ToString();

                sql = $@"Insert into  {TableName} (gid,component_gid,size_id,eql) values ('{gid}','{sqlText(componentGid)}','{sizeId}',{valNormS} )";
            }
            else
            {
                sql= $@"Update {TableName} set eql ={valNormS} where gid ='{sqlText(gid)}'";
            }
            if (SqlUtils.execute(sql) !=0)
                return null;

            SqlUtils.updateChangeGid(TableName, gid);
            cacheReset(); // clear cached values.
            table.components.cacheReset();
            eqlChangedEvent?.Invoke("update", componentGid);
            return gid;
        }

        /// <summary>
        /// Returns the name of the component that owns the given eql row, or an empty string when
        /// the scalar query returns null.
        /// </summary>
        internal string getName(string eqlGid)
        {
            object oRet=SqlUtils.executeScalar("select name from eqlcurve join components on components.gid= eqlcurve.component_gid WHERE eqlcurve.gid='"+sqlText(eqlGid)+"';", true);
            if (oRet == null)
                return "";
            return oRet.ToString();
        }
    }
}
