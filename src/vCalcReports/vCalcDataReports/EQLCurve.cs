/*
 * Reads equivalent-length (eql) records for components from the component SQLite database, keyed
 * by component gid and size id, and exposes one current record through properties bound to a
 * single DataRow. Most read methods replace dt with a fresh query result and walk it with setRow,
 * so property getters and setters act on whichever row was set last; a read or setRow must come
 * before any property access. Several read paths convert the stored eql in place, using inch-to-mm
 * for pipe components and feet-to-metre otherwise, without marking the record dirty. Static caches
 * of gid and eql lookups are shared by all instances and are replaced after inserts and size
 * deletions. Batch SQL is built from insertSizeSql and curve duplication and runs on every
 * component connection, and deleteSize raises eqlChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Data.SQLite;

using BelsaVia;
using ZenbeRel;

namespace vCalcDataReports
{

    /// <summary>
    /// EqlCurve Class.<para></para>
    /// Components with the Component Type Flex correspond to specific sizes.<para></para>
    /// The equivalent length for each size and flex component type is stored in the EqlCurve Class's DataTable.<para></para>
    /// An EqlCurve or Equivalent Length Curve is a record in the EqlCurve DataTable.<para></para>
    /// </summary>

    public class EQLCurve
    {

        /// <summary>
        /// Delegate that represents a custom event named eqlChangedEvent
        /// </summary>
        /// <param name="actionName">"deleteSize" gid="" </param>
        /// <param name="gid">"" in this case as its not specific to an eql</param>
        public delegate void eqlChangedEventChangedEventDelegate(string actionName, string gid);
        /// <summary>
        /// Static, so a handler attached once is notified of deletions made through any instance;
        /// deleteSize is the only raiser here.
        /// </summary>
        public static event eqlChangedEventChangedEventDelegate eqlChangedEvent;

        #region members

        /// <summary>
        /// Current record behind every property. A read that finds no rows leaves it pointing at a
        /// row of the previous table, and a null row makes every property except GID throw.
        /// </summary>
        DataRow row;

        /// <summary>
        ///  Name of table  in database
        /// </summary>
        private readonly string TableName = "eqlcurve";

        /// <summary>
        /// Component type codes checked by insert: the unlimited type gets one size-0 record, and
        /// the flex type gets one record per flex length.
        /// </summary>
        private const long ComponentTypeUnlimited = 4;
        private const long ComponentTypeFlex = 6;

        public DataView dv;
        public string currentGid = "";

        public DataTable dtFLexLen;
        /// <summary>
        /// Holds the last result loaded by readForPopup or lookUpFlexEql; each call replaces it.
        /// </summary>
        private DataTable dtFlexLen;
        /// <summary>
        /// Last "no eql records" message that was logged. getFlexEql and lookUpFlexEql skip logging
        /// when the new message equals it, so repeated misses for the same pipe id are logged once
        /// in a row.
        /// </summary>
        private string dtFlexLenErr = "";
        /// <summary>
        /// Keyed by component gid and size id; static, so all instances share it until cacheReset
        /// replaces it.
        /// </summary>
        private static Dictionary<string, double> cacheEql = new Dictionary<string, double>(); //increases screen speed
        private static Dictionary<string, string> cacheGuid = new Dictionary<string, string>(); //increases screen speed


        /// <summary>
        /// Indicates if the input needs to be saved
        /// </summary>
        public bool isDirty { get; internal set; }

        public long SelectedId { get; internal set; }


        #endregion

        #region properties

        /// <summary>
        /// The EqlCurve's Table in the database.<para></para>
        /// Components with the Component Type Flex correspond to specific sizes.<para></para>
        /// The equivalent length for each size and flex component type is stored in the EqlCurve Class's DataTable.<para></para>
        /// An EqlCurve or Equivalent Length Curve is a record in the EqlCurve DataTable.<para></para>
        /// </summary>
        public DataTable dt { get; set; }

        /// <summary>
        /// Gets and sets the sixe ID
        /// </summary>
        public long SizeId
        {
            // Direct cast, so a DBNull size_id throws InvalidCastException instead of returning 0.
            get { return (long)row["size_id"]; }
            set { write("size_id", value); }
        }

        /// <summary>
        /// Gets and sets the equivalent length (EQL)
        /// </summary>
        public double Eql
        {
            // After read or readFlex this returns the converted length that EqlNW stored, not the
            // database value.
            get
            {
                return (double)row["eql"]; // base Field value
            }

            set
            {
                write("eql", value);
            }
        }

        /// <summary>
        /// Writes straight to the row and bypasses write, so isDirty is never set. Reads use it to
        /// store converted lengths without the record looking edited.
        /// </summary>
        public double EqlNW
        {
            get { return (double)row["eql"]; }
            set { row["eql"] = value; }
        }

        /// <summary>
        /// Global identifier.
        /// Identifies each EqlCurve associated with t
        /// a Flex type Component in the Component's Table.<para></para>
        /// The EqlCurve Class stores a list of sizes and each sizes EQL length in its DataTable.<para></para>
        /// The Gid identifies the members of the list of sizes and EQL.<para></para>
        /// this_ _Gid value is in EqlCurve.dt table used to get the EQL for a particular size<para></para>
        /// </summary>
        public string GID
        {
            // The null-conditional returns null when no row is set, where the other getters would
            // throw.
            get { return (string) row?["gid"]; }
        }

        /// <summary>
        /// field component_gid corresponds to a record in the Component Table and identifies an Elbow Components Table 
        /// that define sizes and equivalent lengths
        /// </summary>
        public string ComponentGID
        {
            get { return (string)row["component_gid"]; }
            set { write("component_gid", value); }
        }

        /// <summary>
        /// The queries supply size_text as a placeholder or join column; readFlex and
        /// read(componentgId, sizeId) fill it from lookup tables through this setter, which leaves
        /// isDirty untouched.
        /// </summary>
        public string SizeText
        {
            get
            {
                return (string)row["size_text"];
            }
            set
            {
                row["size_text"] = value;
            }
        }

        public double SizeValue
        {
            get
            {
                return (double)row["size_value"];
            }
            set
            {
                row["size_value"] = value;
            }
        }

        #endregion

        /// <summary>
        /// Sets and checks the row field value.
        /// </summary>
        private void write(string index, object newVal)
        {
            // Boxed Equals compares type as well as value, so only an identical typed value counts
            // as unchanged; anything else is written and flags the record dirty.
            if (row[index].Equals(newVal)) return;
            row[index] = newVal;
            isDirty = true;
        }

        private static string sqlEscape(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; for
            // example a'b becomes a''b. Null passes through as null.
            return value?.Replace("'", "''");
        }


        /// <summary>
        /// Default Constructor
        /// </summary>
        public EQLCurve() { }


        /// <summary>
        /// Only stores the reference. It does not check that r belongs to dt, so properties can act
        /// on a row from any table.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        public DataRow getRow()
        {
            return row;

        }


        /// <summary>
        /// Returns a map from length value to description for the flex lengths of flexGid that have
        /// a positive eql and a positive value in the active unit system. Rows come in ascending
        /// value order.
        /// </summary>
        public Dictionary<double, string> readForPopup(string flexGid)
        {

            Dictionary<double, string> eqLs = new Dictionary<double, string>();

            try
            {
                // The first connection is the component database. A failed query falls to the
                // catch, which shows the error and returns no lengths.
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select * from eqlcurve join flex_lengths on eqlcurve.size_id = flex_lengths.id where component_gid = :component_gid and eql>0 and "
                       + (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0")
                        + " order by " + (ConvertMetricImperial.isMetric ?
                        "metric_val" : "imperial_val");
                    cmd.Parameters.Add("component_gid", DbType.String).Value = flexGid;

                    SQLiteDataReader mrd = cmd.ExecuteReader();

                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(mrd);


                    foreach (DataRow dr in dtFlexLen.Rows)
                    {
                        double key = (double)dr[ConvertMetricImperial.isMetric ? "imperial_val" : "imperial_val"];
                        string value = (string)dr[ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc"];
                        // A repeated key overwrites the earlier entry, so each length appears once
                        // with the last description read.
                        eqLs[key] = value;
                    }
                }
                // An empty result shows an information box and still returns the empty dictionary.
                if (dtFlexLen.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("No flex pipe lengths were found with a EQL length."),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "eqlcurve.readForPopup() error:" + ex.Message, true);
                // Clears any partial results so a failure always yields an empty map.
                eqLs.Clear();
            }
            return eqLs;

        }


        /// <summary>
        /// Gets EqlCurve (Equivalent Length Curve) and sets table.eqlCurve.dt DataTable
        /// for query for the specified record in data EqlCurve Data Table (dv)
        /// </summary>
        /// <param name="componentgId">global ID for FLEX. Identifies component(s) that are FLEX type components</param>
        /// <returns>dv, DataView class, resultant Data Table with dimensions in specific units as dictated by the isMetric boolean</returns>
        public DataView readDvFlex(string componentgId)
        {
            //this reads the component database
            //not user database

            readFlex(componentgId);


            // Delete only marks rows loaded from a reader, so deleting inside the foreach is
            // allowed. AcceptChanges then removes the marked rows for good.
            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                // Compares with the literal "unknown", the text that readFlex stores when a size
                // id has no flex length.
                if (SizeText == "unknown")
                {
                    dr.Delete();
                }
            }
            dt.AcceptChanges();
            dv = table.eqlCurve.dt.DefaultView;
            // Sorting on size_value puts the sizes in ascending order of the value readFlex filled
            // in.
            dv.Sort = "size_value asc";
            return dv;
        }

        /// <summary>
        /// Builds a size id to converted eql map for one component. Rows with a null column, an
        /// unconvertible value or size id 0 are left out.
        /// </summary>
        public Dictionary<long, double> readForSubmittal(string componentgId)
        {
            Dictionary<long, double> sizesWithEql = new Dictionary<long, double>();
            try
            {
                // This local table shadows the dt property, so the current record and dt are left
                // untouched.
                DataTable dt = SqlUtils.read("select eqlcurve.size_id,eqlcurve.eql from eqlcurve where component_gid ='" + sqlEscape(componentgId) + "'");
                foreach (DataRow dr in dt.Rows)
                {
                    if (dr != null && dr["size_id"] != DBNull.Value && dr["eql"] != DBNull.Value)
                    {
                        long sizeid;
                        double eql;

                        try
                        {
                            sizeid = Convert.ToInt64(dr["size_id"]);
                            eql = Convert.ToDouble(dr["eql"]);
                        }
                        catch
                        {
                            // A row that fails numeric conversion is skipped silently, and the
                            // remaining rows are still read.
                            continue;
                        }
                        // Size 0 is the single record that insert creates for unlimited
                        // components, so those records never appear in the result.
                        if (sizeid != 0)
                        {
                            eql = table.components.isPipe(componentgId) ? ConvertMetricImperial.InchtoMm(eql) : ConvertMetricImperial.FtoM(eql);
                            sizesWithEql[sizeid] = eql;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the entries gathered so far are still returned.
                log.fatal(log.eApp.PipeSizing,"eqlcurve.readForSubmittal() error:" + ex.Message);
            }

            return sizesWithEql;
        }



        /// <summary>
        /// Fetches EqlCurve dt Data Table from database by component_gid
        /// </summary>
        /// <param name="componentgId"></param>

        public void read(string componentgId)
        {
            // Reloads all eql rows of a component and tries to keep the same record current. It
            // first remembers the current GID, then after the reload picks the row with that GID,
            // or the first row when none matches.
            try
            {

                currentGid = "";
                try
                {
                    // Reading GID from a stale row may throw; the empty catch keeps currentGid as
                    // "" so the first row is chosen.
                    if (dt != null && dt.Rows != null && dt.Rows.Count > 0)
                    {
                        currentGid = GID;
                    }
                }
                catch
                {
                }

                // The left join to sizes2 supplies size_text and size_value in the active unit
                // system. Rows with no matching size keep null in those columns.
                string sql = "select *," + (ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc") + " as size_text," +
                (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val") +
                  " as size_value " +
                  "  from eqlcurve left join sizes2 on eqlcurve.size_id=sizes2.id " +
                        "where component_gid ='" + sqlEscape(componentgId) + "';";

                dt = SqlUtils.read(sql);

                DataRow drClosest = null;

                // On an empty result drClosest stays null, and the final setRow clears the current
                // row.
                if (dt.Rows.Count > 0)
                {
                    drClosest = dt.Rows[0];
                }
                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);

                    if (GID == currentGid)
                    {
                        drClosest = dr;

                    }
                    // Only nonzero sizes are converted; a size-0 (unlimited) record keeps its
                    // stored eql.
                    if (SizeId != 0)
                    {
                        EqlNW = table.components.isPipe(ComponentGID) ? ConvertMetricImperial.InchtoMm(Eql) : ConvertMetricImperial.FtoM(Eql);
                    }

                }
                setRow(drClosest);//assume the fist row wll be th closest to the size set by the previous component whn we changed menu to this page.
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "eqlcurve.read() error:" + ex.Message);
            }
        }

        /// <summary>
        /// Loads every eql row of a component, with '' and 0.0 placeholder columns that are then
        /// filled from flexLengths for the active unit system. Unlike read, every row is converted,
        /// including size 0. Errors are not caught here and propagate to the caller.
        /// </summary>
        public void readFlex(string componentgId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + TableName + " where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
            }
            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                // getName yields "unknown" and getValue yields 0 when the size id is not among the
                // loaded flex lengths.
                SizeText = table.flexLengths.getName(SizeId);
                SizeValue = table.flexLengths.getValue(SizeId);
                EqlNW = table.components.isPipe(ComponentGID) ? ConvertMetricImperial.InchtoMm(Eql) : ConvertMetricImperial.FtoM(Eql);

            }
        }
        /// <summary>
        /// Loads the single eql record with this gid as the current row. When nothing matches, dt
        /// is emptied but row is left unchanged.
        /// </summary>
        public void readId(string gid)
        {

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + TableName + " where gid =:gid";
                cmd.Parameters.Add("gid", DbType.String).Value = gid;
                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
                if (dt.Rows.Count == 0)
                {
                    return;
                }
                setRow(dt.Rows[0]);
            }
        }

        /// <summary>
        /// Get an eqlCurve record for a component and size ID
        /// </summary>
        /// <param name="componentgId">global ID that correlates to Component Table, component record. Specifies a Flex type Component (i.e. hose)</param>
        /// <param name="sizeId">size Id value from flexLengths2 DataTable</param>
        public void read(string componentgId, long sizeId)
        {


            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + TableName + " where component_gid =:component_gid and size_id=:size_id";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;

                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
            }

            if (dt.Rows.Count == 0)
                return;


            // The first match becomes current. Several matches are treated as ambiguous: the
            // size is reported as unknown with value 0.
            setRow(dt.Rows[0]);
            // Several matches are treated as ambiguous, so the first row stays current but its
            // size text is "Unknown" and its value 0.
            if (dt.Rows.Count != 1)
            {
                SizeText = res.Str("Unknown");
                SizeValue = 0.0;
                return;

            }

            SizeText = table.sizes.getName(SizeId);
            SizeValue = table.sizes.getValue(SizeId);




        }


        /// <summary>
        /// Returns the eql gid for a component and size and caches hits. "NoGid" (no row) and
        /// "SqlError" (any exception) are returned without caching, so later calls query again.
        /// </summary>
        public string readGID(string componentgId, long sizeId)
        {
            string cacheLookup = componentgId + "\t" + sizeId;
            if (cacheGuid.ContainsKey(cacheLookup))
            {
                return cacheGuid[cacheLookup];
            }
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select gid from " + TableName + " where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;

                    object theId = cmd.ExecuteScalar();

                    if (theId == null)
                    {
                        return "NoGid";
                    }

                    // A row whose gid is NULL makes ExecuteScalar return DBNull. The cast then
                    // throws, and the catch returns "SqlError".
                    string gid = (string)theId;
                    cacheGuid[cacheLookup] = gid;
                    return gid;

                }
            }
            catch
            {
                return "SqlError";
            }

        }

        /// <summary>
        /// Replaces the static dictionaries, which empties the caches for every instance.
        /// </summary>
        private void cacheReset()
        {
            cacheEql = new Dictionary<string, double>();
            cacheGuid = new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns the raw stored eql, with no unit conversion, for a component and size. Hits are
        /// cached. Zero from a missing row or an error is not cached.
        /// </summary>
        public double readEQL(string componentgId, long sizeId)
        {
            string cacheLookup = componentgId + "/t" + sizeId;
            if (cacheEql.ContainsKey(cacheLookup))
            {
                return cacheEql[cacheLookup];
            }
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select eql from " + TableName + " where component_gid =:component_gid and size_id=:size_id";
                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    cmd.Parameters.Add("size_id", DbType.String).Value = sizeId;

                    SQLiteDataReader mrd = cmd.ExecuteReader();
                    DataTable eqlTable = new DataTable();
                    eqlTable.Load(mrd);
                    if (eqlTable.Rows.Count == 0)
                    {
                        return 0;
                    }
                    // When several rows match, the first one returned by the query is used and
                    // cached.
                    double eql = (double)eqlTable.Rows[0]["eql"];
                    cacheEql[cacheLookup] = eql;
                    return eql;
                }
            }
            catch
            {

            }
            return 0;
        }

        /// <summary>
        /// Loads all eql rows of a component without placeholder columns or conversion, and makes
        /// the first row current. When there are no rows, row is left unchanged.
        /// </summary>
        public void readAllMatchingComponent(string cgId)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where component_gid=:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = cgId;
                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
            }
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }

        }



        public void update()
        {

        }

        public void insertSizes(long sizeIdL)
        {
            insertSize(sizeIdL);
        }

        /// <summary>
        /// Creates eql records for a new component according to its type, then clears the caches so
        /// earlier lookups for that gid are not reused.
        /// </summary>
        public void insert(string componentgId, long componentType)
        {
            try
            {
                log.warn(log.eApp.PipeSizing, "eqlcurve insert componentGid=" + componentgId + " type=" + componentType);
                if (componentType == ComponentTypeUnlimited)
                {
                    insertSize(componentgId, 0L);
                }
                else if (componentType == ComponentTypeFlex)
                {
                    // Needs table.flexLengths.dt to be loaded first, because a null table throws
                    // and is only logged. The loop also moves flexLengths' current row, which ends
                    // on the last length.
                    foreach (DataRow r in table.flexLengths.dt.Rows)
                    {
                        table.flexLengths.setRow(r);
                        insertSize(componentgId, table.flexLengths.Id);
                    }
                }
                else
                {
                    log.warn(log.eApp.PipeSizing, "eqlcurve insert unknown componentType componentGid=" + componentgId + " type=" + componentType);

                }
                cacheReset();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "Table " + TableName + ", Update error:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Only builds the insert statement; callers run it. The new gid is returned through newGid
        /// so child curve rows can be linked to it. The eql is formatted with the invariant
        /// culture, so 1.5 is written as '1.5' and never as '1,5'.
        /// </summary>
        public string insertSizeSql(string componentgId, long sizeId, double eql, out string newGid)
        {

            newGid = Guid.NewGuid().ToString();
            return "Insert into " + TableName + "(gid,component_gid,size_id,eql) values ('" + newGid + "','" + sqlEscape(componentgId) + "','" + sizeId + "','" + eql.ToString(CultureInfo.InvariantCulture) + "'); ";
        }



        public string insertSize(string componentgId, long sizeId, double eql = 0.0, bool execute = true)
        {
            return null;
        }



        public void delete(string gid)
        {

        }

        /// <summary>
        /// Method to delete gid record in EqlCurve Data Table
        /// </summary>
        /// <param name="cgid">Global ID</param>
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
            catch (Exception)
            {
                throw;
            }
        }

        public void insertSize(long sizeId)
        {
        }

        /// <summary>
        /// Picks the shortest flex length that is long enough for a run of len feet, after
        /// subtracting the component's flex_min_distance. Example in imperial: with a minimum of 6
        /// in and len 2 (24 in), a 36 in length qualifies because 36−6=30&gt;24, while a 24 in
        /// length does not. The ascending order makes the first row the shortest that fits.
        /// </summary>
        public void getFlexEql(long pipeId, string componentgId, double len, out double flexPipeLenUsedD, out string nameEQL)
        {

            flexPipeLenUsedD = 0.0;
            nameEQL = res.Str("unmapped");
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    double minInches = getLenInInches(componentgId);
                    double minFx = ConvertMetricImperial.InchtoMm(minInches);
                    string metric1 = minFx.ToString(CultureInfo.InvariantCulture);

                    // len is multiplied by 12 to get inches, then converted to mm, so both sides
                    // of the metric comparison use the same unit.
                    double minlen = ConvertMetricImperial.InchtoMm(len * 12.0);
                    string metric2 = minlen.ToString(CultureInfo.InvariantCulture);

                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name, imperial_val- flex_min_distance from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid  where e.component_gid =:component_gid and eql>0 and ";
                    if (ConvertMetricImperial.isMetric)
                    {
                        cmd.CommandText += " metric_val > 0 and   metric_val - " + metric1 + "> " + metric2 + "  order by metric_val";
                    }
                    else
                    {
                        cmd.CommandText += " imperial_val > 0 and   imperial_val -" + minInches.ToString(CultureInfo.InvariantCulture) + "  > " + (len * 12.0).ToString(CultureInfo.InvariantCulture) + "  order by imperial_val";
                    }

                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;

                    SQLiteDataReader mrd = cmd.ExecuteReader();

                    DataTable eqlTbl = new DataTable();
                    eqlTbl.Load(mrd);

                    // With no qualifying length the outputs keep their defaults of 0 and
                    // "unmapped".
                    if (eqlTbl.Rows.Count == 0)
                    {
                        string errMsg = String.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                        if (errMsg != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.PipeSizing, errMsg, true);
                            dtFlexLenErr = errMsg;
                        }
                        return;
                    }

                    DataRow dr = eqlTbl.Rows[0];
                    flexPipeLenUsedD = (double)dr[ConvertMetricImperial.isMetric ? "imperial_val" : "imperial_val"];
                    // short_name wins when it is non-empty, otherwise name is used. A NULL
                    // short_name makes the cast throw, and the catch below handles it.
                    nameEQL = ((string)dr["short_name"]).Length > 0 ? (string)dr["short_name"] : (string)dr["name"];

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "getFlexEql ex:" + ex.Message);
                string errMsg2 = String.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                if (errMsg2 != dtFlexLenErr)
                {
                    log.fatal(log.eApp.PipeSizing, errMsg2, true);
                    dtFlexLenErr = errMsg2;
                }
            }

        }
        /// <summary>
        /// Returns the component's flex_min_distance, which getFlexEql treats as inches. A missing
        /// component or any error is logged and yields 0.0, so no length is subtracted.
        /// </summary>
        private double getLenInInches(string componentgId)
        {
        
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {

                    cmd.CommandText = "select gid,flex_min_distance from components where gid =:gid   ";

                    cmd.Parameters.Add("gid", DbType.String).Value = componentgId;

                    SQLiteDataReader mrd = cmd.ExecuteReader();

                    DataTable gidtbl = new DataTable();
                    gidtbl.Load(mrd);
                    if (gidtbl.Rows.Count == 0)
                    {
                        log.fatal(log.eApp.PipeSizing, "getLenInInches gid not found:" + componentgId);
                        return 0.0;
                    }
                    return (double)gidtbl.Rows[0]["flex_min_distance"];
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "getLenInInches ex:" + ex.Message);
                return 0.0;
            }
        }



        /// <summary>
        /// Finds the record whose imperial_val exactly equals len, whatever the unit system, so len
        /// must be given in imperial_val's unit. The equality is exact on doubles: 24 matches 24.0
        /// but not 23.9999. The eql is returned as stored, while the description follows the active
        /// unit system.
        /// </summary>
        public void lookUpFlexEql(long pipeId, string componentgId, double len, out double eql, out string flexPipeLenUsed, out string nameEQL)
        {

            eql = 0.0;
            flexPipeLenUsed = "";
            nameEQL = res.Str("unmapped");
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select imperial_desc,metric_desc,imperial_val,eql,short_name,name from eqlcurve as e join flex_lengths as f on e.size_id = f.id join components c on c.gid =e.component_gid  where e.component_gid =:component_gid and eql>0 and ";
                    cmd.CommandText += " imperial_val = " + len.ToString(CultureInfo.InvariantCulture) + "  order by imperial_val";

                    cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;

                    SQLiteDataReader mrd = cmd.ExecuteReader();

                    dtFlexLen = new DataTable();
                    dtFlexLen.Load(mrd);

                    if (dtFlexLen.Rows.Count == 0)
                    {
                        string errMsg = String.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                        if (errMsg != dtFlexLenErr)
                        {
                            log.fatal(log.eApp.PipeSizing, errMsg, true);
                            dtFlexLenErr = errMsg;
                        }
                        return;
                    }
                }

                // Reads from the dtFlexLen field, which readForPopup also overwrites.
                DataRow dr = dtFlexLen.Rows[0];
                if (ConvertMetricImperial.isMetric)
                {
                    flexPipeLenUsed = (string)dr["metric_desc"];
                }
                else
                {
                    flexPipeLenUsed = (string)dr["imperial_desc"];
                }
                nameEQL = ((string)dr["short_name"]).Length > 0 ? (string)dr["short_name"] : (string)dr["name"];
                // No conversion is applied here, unlike read and readFlex.
                eql = (double)dr["eql"];

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.PipeSizing, "getFlexEql ex:" + ex.Message);
                string errMsg2 = String.Format(res.Str("No eql records found. Using EQL=0 for flex component on pipe Id: {0}"), pipeId);
                if (errMsg2 != dtFlexLenErr)
                {
                    log.fatal(log.eApp.PipeSizing, errMsg2, true);
                    dtFlexLenErr = errMsg2;
                }
            }


        }

        /// <summary>
        /// Executes a sql statement that removes all records in EqlCurve Data Table
        /// with the specified sizeID
        /// </summary>
        /// <param name="sizeId">Size ID number</param>
        public void deleteSize(long sizeId)
        {

            // Runs on each component connection. A failure on the user connection, when there are
            // exactly two connections, is skipped silently; other failures are logged and the loop
            // still goes on. The caches are then reset and the event fires even after failures.
            string sql = "delete from " + TableName + " where size_id=:size_id";
            foreach (SQLiteConnection conn in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(conn))
                    {
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    if (table.vCalcComponentSqlConnections.Count == 2 && conn == table.vCalcUserComponentSqlConnection) continue;//it may not exist 
                    log.fatal(log.eApp.PipeSizing, "Table  " + TableName + ", deleteChildrenCategory error:" + ex.Message, true);
                }
            }
            cacheReset();

            eqlChangedEvent?.Invoke("deleteSize", "");
        }

        /// <summary>
        /// Copies every eql record of currgId to newgId with the same size and eql, plus the curve
        /// rows of each, all in one SQL batch. readAllMatchingComponent does not convert, so the
        /// stored eql values are copied unchanged.
        /// </summary>
        public void duplicateEql(string currgId, string newgId)
        {
            try
            {
                readAllMatchingComponent(currgId);

                string moreSql = "";
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    string eqlGid = GID;
                    // Each copy gets a fresh gid, which duplicateCurve receives so the copied
                    // curves attach to the new eql record and not the old one.
                    moreSql += insertSizeSql(newgId, SizeId, Eql, out string newEqlGid);
                    moreSql += table.curves.duplicateCurve(eqlGid, newEqlGid);
                }


                // The whole batch runs on each connection. A failure on the user component
                // connection, when there are exactly two, goes on to the next; any other returns.
                foreach (SQLiteConnection conn in table.vCalcComponentSqlConnections)
                {
                    try
                    {
                        using (SQLiteCommand cmd = new SQLiteCommand(conn))
                        {
                            cmd.CommandText = moreSql;
                            cmd.ExecuteNonQuery();
                         }
                    }
                    catch (Exception ex)
                    {
                        if (table.vCalcComponentSqlConnections.Count != 2 || conn != table.vCalcUserComponentSqlConnection)//it may not exist yet
                        {
                            log.fatal(log.eApp.PipeSizing, "Table  " + TableName + ", insertOnly error:" + ex.Message, true);
                            return;
                        }
                    }
                }


            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Loads the component's eql rows like readFlex but does not fill size text or value and
        /// does not convert, so the rows keep their '' and 0.0 placeholders.
        /// </summary>
        internal DataView readID(string componentgId)
        {
            //this reads the component database
            //not user database

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select *,'' size_text, 0.0 size_value from " + TableName + " where component_gid =:component_gid";
                cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
            }

            dv = table.eqlCurve.dt.DefaultView;
            dv.Sort = "size_value asc";
            return dv;
        }

        internal void insertOrUpdateEql(string gid, string componentgId, long sizeId, double eql)
        {

        }

        /// <summary>
        /// Returns the name of the component that owns the given eql gid, or "" when no row
        /// matches.
        /// </summary>
        internal string getName(string eqlGid)
        {
            object n = SqlUtils.executeScalar("select name from eqlcurve join components on components.gid= eqlcurve.component_gid WHERE eqlcurve.gid='" + sqlEscape(eqlGid) + "';",true);
            if (n == null) return "";
            return n.ToString();

        }
    }
}
