/*
 * Wraps the components table of the component SQLite database. Rows are loaded into a DataTable,
 * and one current row is exposed through properties whose setters write straight back through
 * writeNow and saveNow to every open component connection. readEQL and readPipe answer lookups by
 * gid through per-instance dictionaries and shared static last-value fields, and cacheReset clears
 * both whenever a cached column changes. Flex distance and roughness are kept in inches in the
 * database, converted to millimetres in memory after each read, and converted back to inches when
 * written. createList and filter build a searchable list joined with category names, and
 * componentChangedEvent tells listeners about updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using static vCalcDataReports.SqlUtils;
using static vCalcDataReports.table;
using BelsaVia;
using ZenbeRel;
using static BelsaVia.ConvertMetricImperial;

namespace vCalcDataReports
{
    /// <summary>
    /// All of the components.
    /// </summary>
    public class Components
    {
        /// <summary>
        /// The implicit values are UnKnown=0, EQL=1, Curve=2, Pipe=3, Pump=4, Fitting=5 and
        /// FlexPipe=6; the code casts them to long or int to compare with the component_type
        /// column.
        /// </summary>
        public enum eComponentType { UnKnown, EQL, Curve, Pipe, Pump, Fitting, FlexPipe };
        /// <summary>
        /// Display names keyed by the long value of eComponentType. UnKnown (0) has no entry, so an
        /// unknown type must be checked with ContainsKey or TryGetValue, because the indexer throws
        /// KeyNotFoundException.
        /// </summary>
        public static Dictionary<long, string> dComponentType = new Dictionary<long, string>()
        {
            { (long)Components.eComponentType.EQL,res.Str("EQL")},
            { (long)Components.eComponentType.Curve,res.Str("Curve") },
            { (long)Components.eComponentType.Pipe,res.Str("Pipe") },
            { (long)Components.eComponentType.Pump,res.Str("Pump") },
            { (long)Components.eComponentType.Fitting,res.Str("Fitting") },
            { (long)Components.eComponentType.FlexPipe,res.Str("Flex Pipe") }
        };
        /// <summary>
        /// Holds only the first four part types; Fitting and FlexPipe have no entry here.
        /// </summary>
        public static Dictionary<long, string> dPartType = new Dictionary<long, string>()
        {
            { (long)Components.eComponentType.EQL,res.Str("EQL")},
            { (long)Components.eComponentType.Curve,res.Str("Curve")},
            { (long)Components.eComponentType.Pipe,res.Str("Pipe")},
            { (long)Components.eComponentType.Pump,res.Str("Pump") },
        };
        /// <summary>
        /// Every property getter and setter works on this row, so it must be set first by setRow,
        /// read or readAllMatchingMember, or a NullReferenceException follows.
        /// </summary>
        public DataRow row;
        /// <summary>
        /// Built by createList with an extra "search" column; filter copies it and never changes
        /// it.
        /// </summary>
        public DataTable dtAllList;
        public DataTable dtFilteredList { get; set; }
        public DataTable dtAllSchedules { get; set; }
        /// <summary>
        /// Holds the rows of the latest read, read(gid) or readAllMatchingMember, and
        /// setRow(string) searches only this table, so it must not be null when that overload runs.
        /// </summary>
        public DataTable dt { get; set; }
        /// <summary>
        /// Concatenated into every query string, so it must stay a plain table name.
        /// </summary>
        public readonly string TableName = "components";
        /// <summary>
        /// Keyed by component gid and filled by readEQL; cacheReset replaces it with a new, empty
        /// dictionary.
        /// </summary>
        private Dictionary<string, SimpleEQLCache> eqlCache = new Dictionary<string, SimpleEQLCache>();
        /// <summary>
        /// Keyed by gid and size id joined with a colon; gid "p1" with size 4 gives "p1:4".
        /// </summary>
        public Dictionary<string, PipeCacheData> pipeCache = new Dictionary<string, PipeCacheData>();

        public Components()
        {
        }
        private void ProjectInformation_configChangedEvent(string configName)
        {
        }
        /// <summary>
        /// Stores the reference only, so property setters change this same DataRow inside its
        /// DataTable.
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
        /// An empty gid picks the first row of dt, and leaves row unchanged if dt is empty.
        /// Otherwise each row is made current in turn until its gid matches. If none matches, row
        /// is left on the last row, and read reloads dt with just that last row's gid, not the
        /// requested one.
        /// </summary>
        public void setRow(string gid)
        {
            if (gid == "")
            {
                if (dt.Rows.Count > 0)
                    setRow(dt.Rows[0]);
                return;
            }
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (this.GID == gid)
                    return;
            }
            read(this.GID);
        }
        /// <summary>
        /// Each setter calls writeNow, which saves to the database at once; a value equal to the
        /// current one is ignored.
        /// </summary>
        public string Name { get { return (string)row["name"]; } set { writeNow("name", value); } }
        public string Owner { get { return (string)row["owner"]; } set { writeNow("owner", value); } }
        public string Notes { get { return (string)row["notes"]; } set { writeNow("notes", value); } }
        /// <summary>
        /// validateShortHand may prompt the user and clear this shorthand on another component. If
        /// it returns false, nothing is written. The stored value is trimmed.
        /// </summary>
        public string ShortName { get { return (string)row["short_name"]; } set { if (validateShortHand(value)) writeNow("short_name", value.Trim()); } }
        public long CheckValve { get { return (long)row["check_valve"]; } set { writeNow("check_valve", value); } }
        public double FlexMinDistance { get { return (double)row["flex_min_distance"]; } set { writeNow("flex_min_distance", value); } }
        /// <summary>
        /// Sets the in-memory row only, with no save and no unit conversion; read uses it to turn
        /// stored inches into millimetres.
        /// </summary>
        public double FlexMinDistanceNW { get { return (double)row["flex_min_distance"]; } set { row["flex_min_distance"] = value; } }

        /// <summary>
        /// Read-only; saveNow uses it as the key in its update statement.
        /// </summary>
        public string GID { get { return (string)row["gid"]; } }
        public string MemberGID { get { return (string)row["member_gid"]; } set { writeNow("member_gid", value); } }
        public long FitttingId { get { return (long)row["fitting_id"]; } set { writeNow("fitting_id", value); } }
        public long ComponentType { get { return (long)row["component_type"]; } set { writeNow("component_type", value); } }

        public long CFactor { get { return (long)row["cfactor"]; } set { writeNow("cfactor", value); } }
        public double Roughness { get { return (double)row["roughness"]; } set { writeNow("roughness", value); } }
        /// <summary>
        /// Like FlexMinDistanceNW, this changes only the row, and read uses it to replace stored
        /// roughness with the converted value.
        /// </summary>
        public double RoughnessNW { get { return (double)row["roughness"]; } set { row["roughness"] = value; } }

        public long DryPipe { get { return (long)row["dry_pipe"]; } set { writeNow("dry_pipe", value); } }
        public delegate void componentChangedEventChangedEventDelegate(string actionName, string gid);
        /// <summary>
        /// Static, so every instance shares one subscriber list. Raised here with "update",
        /// "pipeChanged" and "InsertInTooPipeTable" plus the component gid.
        /// </summary>
        public static event componentChangedEventChangedEventDelegate componentChangedEvent;
        /// <summary>
        /// Branches on the column name. Some columns clear the caches, convert units before saving
        /// or raise componentChangedEvent; the others fall through to a plain row write and save.
        /// </summary>
        public void writeNow(string index, object newVal)
        {
            // Equals compares boxed values including their type, so a boxed int against a stored
            // long counts as different and still leads to a write.
            if (row[index].Equals(newVal))
                return;
            // tech_data must be an absolute http or https URI. A value with no scheme, or another
            // scheme, shows a message and nothing is written.
            if (index == "tech_data")
            {
                Uri uriResult;
                bool isValidUrl = Uri.TryCreate((string)newVal, UriKind.Absolute, out uriResult)
                    && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps);
                if (!isValidUrl)
                {
                    MsgBox.Show("Please enter a valid url");
                    return;
                }
            }
            else if (index == "name")
            {
                // Name changes go to rename with the current GID and Owner, and the method returns
                // before the generic write.
                rename(GID, (string)newVal, Owner);
                return;
            }
            else if (index == "check_valve" || index == "short_name")
            {
                // Both columns feed the values readEQL caches, so the caches are cleared before
                // saving.
                row[index] = newVal;
                cacheReset();
                saveNow(index, newVal);
                // After this branch the code falls through to the generic write at the end, which
                // sets the row and saves a second time. The event is raised only when someone has
                // subscribed.
                componentChangedEvent?.Invoke("update", GID);

            }
            else if (index == "flex_min_distance")
            {
                // The row keeps millimetres while the database keeps inches, so only the saved
                // value goes through MmToInch. The (double) cast needs a boxed double; a boxed int
                // throws InvalidCastException.
                row[index] = newVal;
                cacheReset();
                saveNow(index, ConvertMetricImperial.MmToInch((double)newVal));
                componentChangedEvent?.Invoke("update", GID);
                return;
            }
            else if (index == "cfactor")
            {
                // readPipe caches cfactor, so the caches are cleared. This branch has no return,
                // so the generic write at the end also runs for it.
                row[index] = newVal;
                cacheReset();
                saveNow(index, newVal);
                componentChangedEvent?.Invoke("pipeChanged", GID);
            }
            else if (index == "roughness")
            {
                row[index] = newVal;
                cacheReset();
                // The row keeps the value as entered, and the database gets MmToInch(value,
                // false); read undoes it with InchtoMm(..., false), using the same flag.
                saveNow(index, ConvertMetricImperial.MmToInch((double)newVal, false));
                componentChangedEvent?.Invoke("pipeChanged", GID);
                return;
            }
            // Reached by tech_data, check_valve, short_name, cfactor and every column with no
            // branch of its own.
            row[index] = newVal;
            saveNow(index, newVal);
        }
        /// <summary>
        /// Holds the four values readEQL returns for one gid; the constructor always overwrites the
        /// default of 2 for MinFlexLength.
        /// </summary>
        private class SimpleEQLCache
        {
            public string Name = "";
            public long ComponentType;
            public bool HasCheckValve;
            public double MinFlexLength = 2;
            public SimpleEQLCache(string name, long component, bool check, double flexLen)
            {
                Name = name;
                ComponentType = component;
                HasCheckValve = check;
                MinFlexLength = flexLen;
            }
        }
        /// <summary>
        /// Holds the diameter, roughness, cfactor and name that readPipe returns for one gid and
        /// size id.
        /// </summary>
        public class PipeCacheData
        {
            public string Name = "";
            public double Diameter;
            public double Roughness;
            public long CFactor;
            public PipeCacheData(double diameter, double roughness, long cfactor, string name)
            {
                Diameter = diameter;
                Roughness = roughness;
                CFactor = cfactor;
                Name = name;
            }
        }
        /// <summary>
        /// this is for pipes with parts like flex pipes used in pumps etc. lastPipeGID is the gid of the pipe schedule and the 
        /// lastPipeSizeId refers to the size ( diameter) line id in the eqlcurve 
        /// </summary>
        static string lastNameEQL = "", lastGID = "";
        /// <summary>
        /// These statics are shared by all instances. readEQL and readPipe set them on each
        /// database hit, and cacheReset clears them.
        /// </summary>
        static long lastPipeSizeId = -1, lastPipeCFactor = 0; static string lastPipeGID = "", lastPipeName = "";
        static double lastPipeDiameter = 0, lastPipeRough = 0, lastFlexLength = 0;
        static long lastComponentType = 0;
        static bool listCheckValve;
        /// <summary>
        /// Loads every component row and makes the previously current gid current again. Returns
        /// the row count, or 0 after logging a fatal error.
        /// </summary>
        public int read()
        {
            if (vCalcComponentSqlConnections == null)
                openComponent();
            string thisGID = "";
            // The current gid is saved before dt is replaced; with no earlier rows it stays "".
            if (dt != null && dt.Rows.Count > 0)
                thisGID = GID;
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    // The delete and add image values are bound as parameters and selected as
                    // constant columns, so every row carries delete_image and add_image.
                    cmd.CommandText = "select *,:del as delete_image,:add as add_image from " + TableName;
                    cmd.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                    var reader = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(reader);
                }
                // Each row is made current so the NW setters can convert its flex distance and
                // roughness. Because each read reloads from the database, the conversion is never
                // applied twice to the same value.
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    FlexMinDistanceNW = InchtoMm(FlexMinDistance);
                    RoughnessNW = InchtoMm(Roughness, false);
                }
                // An empty gid, which happens when the table was empty before, selects the first
                // row. A gid that is no longer present also selects the first row.
                if (dt.Rows.Cast<DataRow>().Any(x => (string)x["gid"] == thisGID))
                    setRow(thisGID);
                else
                    setRow("");
                return dt.Rows.Count;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Components, "components.cs read() " + ex.Message, true);
            }
            return 0;
        }
        /// <summary>
        /// Replaces dt with the single row for gid and converts its units like read does. Unlike
        /// read, it does not open the connection, so openComponent must already have run. With no
        /// match dt is left empty, but row still points to the previous DataRow.
        /// </summary>
        public int read(string gid)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select *,:del as delete_image,:add as add_image from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    var reader = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(reader);
                }
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                    FlexMinDistanceNW = InchtoMm(FlexMinDistance);
                    RoughnessNW = InchtoMm(Roughness, false);
                }
                return dt.Rows.Count;
            }
            catch (Exception err)
            {
                log.warn(log.eApp.Components, "components.read() error:" + err.Message);
            }
            return 0;
        }
        /// <summary>
        /// Returns 1 with values from the cache or the database, or 0 with "", 0, false and 0. A
        /// gid that is not found is not cached, so each miss queries again.
        /// </summary>
        public int readEQL(string gid, out string nameEQL, out long componentType, out bool bHasCheckvalve, out double minFlexLength)
        {
            if (eqlCache.ContainsKey(gid))
            {
                nameEQL = eqlCache[gid].Name;
                componentType = eqlCache[gid].ComponentType;
                bHasCheckvalve = eqlCache[gid].HasCheckValve;
                minFlexLength = eqlCache[gid].MinFlexLength;
                return 1;
            }
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select short_name,name,component_type,check_valve,flex_min_distance from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count > 0)
                    {
                        DataRow r = dt.Rows[0];
                        // The short name wins when non-empty: short_name "" and name "Elbow" give
                        // "Elbow", while short_name "E" gives "E".
                        lastNameEQL = nameEQL = ((string)r["short_name"]).Length > 0 ? (string)r["short_name"] : (string)r["name"];
                        lastComponentType = componentType = (long)r["component_type"];
                        // Any nonzero check_valve value counts as having a check valve.
                        listCheckValve = bHasCheckvalve = ((long)r["check_valve"]) != 0;
                        // The stored inches are converted to millimetres here, so cached and
                        // returned lengths are in millimetres.
                        minFlexLength = lastFlexLength = InchtoMm((double)r["flex_min_distance"]);
                        lastGID = gid;
                        eqlCache[gid] = new SimpleEQLCache(nameEQL, componentType, bHasCheckvalve, minFlexLength);
                        return 1;
                    }
                }
            }
            catch (Exception err)
            {
                log.warn(log.eApp.Components, "components.read() error:" + err.Message);
            }
            nameEQL = "";
            componentType = 0;
            bHasCheckvalve = false;
            minFlexLength = 0;
            return 0;
        }

        /// <summary>
        /// Replaces both dictionaries instead of clearing them, so any outside reference to the old
        /// pipeCache keeps its old data. The statics are reset for all instances, but other
        /// instances keep their own dictionaries.
        /// </summary>
        public void cacheReset()
        {
            pipeCache = new Dictionary<string, PipeCacheData>();
            eqlCache = new Dictionary<string, SimpleEQLCache>();
            lastPipeGID = "";
            lastPipeSizeId = -1;
            lastPipeDiameter = 0;
            lastPipeRough = 0;
            lastPipeCFactor = 0;
            lastPipeName = "";
            lastNameEQL = "";
            lastComponentType = 0;
            listCheckValve = false;
            lastGID = "";
            lastFlexLength = 0;
        }

        /// <summary>
        /// Returns 1 with the pipe's data from the cache or the database. It returns 0 with zeros
        /// and "" when the gid is missing, is not a Pipe, or the query fails.
        /// </summary>
        public int readPipe(string gid, long sizeId, out double diameter, out double roughness, out long cfactor, out string pipename)
        {
            diameter = 0;
            roughness = 0; cfactor = 0; pipename = "";
            // The size id is part of the key because one pipe gid has a diameter for each size.
            var key = gid + ":" + sizeId;
            if (pipeCache.ContainsKey(key))
            {
                diameter = pipeCache[key].Diameter;
                roughness = pipeCache[key].Roughness;
                cfactor = pipeCache[key].CFactor;
                pipename = pipeCache[key].Name;
                return 1;
            }

            try
            {
                var dt = new DataTable();
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select component_type,cfactor,roughness,name from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    var reader = cmd.ExecuteReader();
                    dt.Load(reader);
                }
                if (dt.Rows.Count > 0)
                {
                    var r = dt.Rows[0];
                    // A component that is not a pipe returns 0 with the zeros set at the top and
                    // is not cached.
                    if ((long)r["component_type"] != (long)eComponentType.Pipe)
                        return 0;
                    lastPipeCFactor = (long)r["cfactor"];
                    // Roughness is returned as stored in the database, without the InchtoMm
                    // conversion that read applies.
                    lastPipeRough = (double)r["roughness"];
                    lastPipeName = (string)r["name"];
                    // The diameter comes from the eqlCurve table for this gid and size id.
                    lastPipeDiameter = table.eqlCurve.readEQL(gid, sizeId);
                    lastPipeGID = gid;
                    lastPipeSizeId = sizeId;
                    diameter = lastPipeDiameter;
                    roughness = lastPipeRough; cfactor = lastPipeCFactor; pipename = lastPipeName;
                    pipeCache[key] = new PipeCacheData(diameter, roughness, cfactor, pipename);
                    return 1;
                }
            }
            catch (Exception err)
            {
                log.warn(log.eApp.Components, "components.read() error:" + err.Message);
            }
            diameter = 0;
            roughness = 0; cfactor = 0; pipename = "";
            return 0;
        }
        /// <summary>
        /// Counts rows with this name under this member; validName uses it to find duplicates. It
        /// has no try, so database errors reach the caller.
        /// </summary>
        int read(string memgId, string name)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where name =:name and member_gid=:member_gid";
                cmd.Parameters.Add("name", DbType.String).Value = name;
                cmd.Parameters.Add("member_gid", DbType.String).Value = memgId;
                var reader = cmd.ExecuteReader();
                DataTable r = new DataTable();
                r.Load(reader);
                return r.Rows.Count;
            }
        }
        /// <summary>
        /// Escapes the gid with fixText and puts it into the SQL text. dt is replaced and its first
        /// row made current, without the unit conversion read applies; with no rows, row keeps its
        /// previous value.
        /// </summary>
        public void readAllMatchingMember(string mgId)
        {
            string sql = "select * from " + TableName + " where member_gid='" + SqlUtils.fixText(mgId) + "';";
            dt = SqlUtils.read(sql);
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
        }
        /// <summary>
        /// Returns every component that has this exact short name; validateShortHand uses it to
        /// find a conflict.
        /// </summary>
        public DataTable readShortHand(string sh)
        {
            return SqlUtils.read("select * from " + TableName + " where short_name='" + SqlUtils.fixText(sh) + "';");
        }
        /// <summary>
        /// Returns all Pipe rows (component_type 3) ordered by name, with units as stored.
        /// </summary>
        public DataTable LoadPipeSchedules()
        {
            DataTable data = null;
            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where " + " component_type=:component_type order by name";
                cmd.Parameters.Add("component_type", DbType.Int32).Value = (int)eComponentType.Pipe;
                var reader = cmd.ExecuteReader();
                data = new DataTable();
                data.Load(reader);
            }
            return data;
        }

        /// <summary>
        /// Maps gid to name for every pipe. Rows come ordered by name, so the dictionary is filled
        /// in that order, and a repeated gid keeps the last name.
        /// </summary>
        public Dictionary<string, string> LoadPipeSchedulesD()
        {
            DataTable data = null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where " + " component_type=:component_type order by name";
                cmd.Parameters.Add("component_type", DbType.Int32).Value = (int)eComponentType.Pipe;
                var reader = cmd.ExecuteReader();
                data = new DataTable();
                data.Load(reader);
            }
            foreach (DataRow r in data.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name;
            }

            return d;
        }
        /// <summary>
        /// Only fittings whose member_gid equals the project's FittingStandard are included.
        /// </summary>
        public Dictionary<string, string> LoadFittingsD()
        {
            DataTable data = null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where " + " component_type=:component_type AND " +
                    " member_gid=:member_gid order by name";
                cmd.Parameters.Add("component_type", DbType.Int32).Value = (int)eComponentType.Fitting;
                cmd.Parameters.Add("member_gid", DbType.String).Value = table.projectInformation.FittingStandard;
                var reader = cmd.ExecuteReader();
                data = new DataTable();
                data.Load(reader);
            }
            foreach (DataRow r in data.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name;
            }
            return d;
        }

        /// <summary>
        /// A blank or whitespace name, or one already used under the same member, shows a message
        /// and returns false.
        /// </summary>
        bool validName(string membergId, string newName)
        {
            if (newName.Trim() == "")
            {
                MsgBox.Show(res.Str("The component name may not be blank"));
                return false;
            }

            if (read(membergId, newName) > 0)
            {
                MsgBox.Show(string.Format(res.Str("The component name already exists (in this member/category). name={0}"), newName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears short_name on every row that holds newVal, on every connection, so the value can
        /// move to this component. With "" it matches only rows that are already empty.
        /// </summary>
        bool updateShortHand(string newVal)
        {
            foreach (var con in vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(con))
                    {
                        var sql = "update " + TableName + " set short_name ='' where short_name=:short_name";
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("short_name", DbType.String).Value = newVal;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // When two connections are open, a failure on the user connection is skipped.
                    // Any other failure logs a fatal error and returns false, leaving later
                    // connections untouched.
                    if (vCalcComponentSqlConnections.Count == 2 && con == vCalcUserComponentSqlConnection)
                        continue;
                    log.fatal(log.eApp.Components, "Table  " + TableName + " delete error:" + e.Message, true);
                    return false;
                }
            }
            return true;
        }

        internal bool isPipe(string componentGID)
        {
            return isComponentType(componentGID, eComponentType.Pipe);
        }
        internal bool isFlex(string componentGID)
        {
            return isComponentType(componentGID, eComponentType.FlexPipe);
        }
        /// <summary>
        /// Uses the current row when it has the same gid, so row must not be null. Otherwise it
        /// queries the database, and a missing gid makes Rows[0] throw, which is caught and returns
        /// false.
        /// </summary>
        internal bool isComponentType(string componentGID, eComponentType compType)
        {
            if (this.GID == componentGID)
                return this.ComponentType == (int)compType;
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select component_type from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = componentGID;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    return (long)dt.Rows[0]["component_type"] == (int)compType;
                }

            }
            catch { }
            return false;
        }

        /// <summary>
        /// Trims the value first. An unchanged value passes. An empty one passes after
        /// updateShortHand. A value used elsewhere asks OK or Cancel: Cancel returns false so
        /// nothing is written, and OK clears the other component's shorthand before the setter
        /// writes.
        /// </summary>
        bool validateShortHand(string newVal)
        {
            newVal = newVal.Trim();
            if (newVal == ShortName)
                return true;
            if (newVal == "")
                return updateShortHand(newVal);
            var dt = readShortHand(newVal);
            if (dt.Rows.Count > 0)
            {
                DataRow r = dt.Rows[0];
                if (MsgBox.Show(res.Str("The shorthand is being used by " + (string)r["name"]) + Environment.NewLine + Environment.NewLine + res.Str("Tap Ok replace the shorthand. Tab Cancel let the short hand alone")
                    , System.Windows.Forms.MessageBoxButtons.OKCancel, System.Windows.Forms.MessageBoxIcon.Information) != System.Windows.Forms.DialogResult.OK)
                    return false;
                return updateShortHand(newVal);
            }
            return true;
        }
        /// <summary>
        /// Passes every column of the current row to update.
        /// </summary>
        public void save()
        {
            update(GID, MemberGID, Name, Owner, Notes, ShortName, Roughness, CFactor, CheckValve, FitttingId);
        }
        /// <summary>
        /// Runs one update per connection, followed by the SQL from updateChangeSql. The column
        /// name is concatenated, so it must be a real column. The value is formatted with
        /// InvariantCulture, so 1.5 is stored as "1.5" even in cultures that use a comma, and is
        /// bound as a string.
        /// </summary>
        public void saveNow(string column, Object value)
        {
            foreach (var con in vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(con))
                    {
                        var sql = "update " + TableName + " set " + column + "=:val where gid =:gid;";
                        sql += SqlUtils.updateChangeSql();
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("val", DbType.String).Value = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                        cmd.Parameters.Add("gid", DbType.String).Value = GID;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception e)
                {
                    // Same rule as updateShortHand, except that after logging it goes on to the
                    // next connection instead of returning.
                    if (vCalcComponentSqlConnections.Count == 2 && con == vCalcUserComponentSqlConnection)
                        continue;
                    log.fatal(log.eApp.Components, "Table " + TableName + " savenow error:" + e.Message, true);
                }
            }
        }
        public void update(string gid, string member_gid, string name, string owner, string notes, string short_name,
                 double roughness, long cfactor, long check_valve, long fitting_id)
        {

        }
        public string insert(string gid, string member_gid, string name, string owner, string notes, string short_name,
                 double roughness, long cfactor, long check_valve, long fitting_id, bool bInsertIntoLastUsed = true)
        {
            return null;
        }
        public void rename(string gid, string newName, string owner)
        {

        }

        /// <summary>
        /// Inner joins mean only components whose member belongs to a category appear. The search
        /// column reads "category - member - component", for example "Valves - Gate - V1".
        /// </summary>
        public void createList()
        {

            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {

                cmd.CommandText = "select components.* , category.name || ' - ' ||  category_members.name || ' - ' ||  components.name as search from category " +
                " inner join category_members on category_members.category_gid = category.gid " +
                " inner join components on components.member_gid = category_members.gid";

                var reader = cmd.ExecuteReader();
                dtAllList = new DataTable();
                dtAllList.Load(reader);
                dtFilteredList = dtAllList.Copy();
            }
        }
        /// <summary>
        /// Keeps rows whose search text contains every space-separated word, ignoring case. "gate
        /// v1" keeps "Valves - Gate - V1" but drops "Valves - Gate - V2". Empty or all-space text
        /// restores the full copy.
        /// </summary>
        public void filter(string text)
        {
            char[] delimiters = new char[] { ' ' };
            string[] words = text.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            dtFilteredList = dtAllList.Copy();
            if (words.Length == 0)
                return;
            DataRow current = row;
            foreach (string word in words)
            {
                string lword = word.ToLower();
                foreach (DataRow r in dtFilteredList.Rows)
                {
                    // This moves the current row into dtFilteredList while scanning; the previous
                    // row is restored after filtering.
                    setRow(r);
                    if (!((string)r["search"]).ToLower().Contains(lword))
                        r.Delete();
                }
                dtFilteredList.AcceptChanges();
            }
            setRow(current);
        }
        /// <summary>
        /// Reloads the current row, records it as last used, raises the event, and reloads again,
        /// so dt reflects changes made during the insert or by event handlers.
        /// </summary>
        public void insertCurrentComponent()
        {
            read(GID);
            insertIntoLastUsed();
            componentChangedEvent?.Invoke("InsertInTooPipeTable", GID);
            read(GID);
        }
        public void insertIntoLastUsed()
        {


        }
        public DataTable getCurrentFavoritesLastComponent(string invertGid = "", string bomViewName = "")
        {
            return null;
        }
        /// <summary>
        /// Finds the component that owns the curve through eqlcurve.component_gid. It returns ""
        /// when there is no match or the query fails.
        /// </summary>
        public string readComponentNameFromCurveGID(string curveGID)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = @"SELECT c.name FROM components c
                                            JOIN eqlcurve ec ON ec.component_gid = c.gid
                                            WHERE ec.gid = :curveGID";
                    cmd.Parameters.Add("curveGID", DbType.String).Value = curveGID;
                    var reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count == 0) return "";
                    return (string)dt.Rows[0]["name"];
                }
            }
            catch
            {
            }
            return "";
        }


        /// <summary>
        /// Maps gid to name for each row of getCurrentFavoritesLastComponent; a repeated gid keeps
        /// the last name.
        /// </summary>
        public Dictionary<string, string> getCurrentFavoritesLastComponentD()
        {

            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (DataRow r in getCurrentFavoritesLastComponent().Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name;
            }
            return d;
        }
        /// <summary>
        /// Both outputs are cleared first. With no matching row, Rows[0] throws, a fatal message
        /// tells the user how to fix the fitting, and both stay "". With several matches the first
        /// row returned is used, and without ORDER BY SQLite does not fix which one that is.
        /// </summary>
        public void getComponentForFitting(long fittingId, string fittingStandardMemberGid, ref string newName, ref string componentgId)
        {
            newName = "";
            componentgId = "";
            using (SQLiteCommand cmd = new SQLiteCommand(vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select name,gid from " + TableName + " where " + " member_gid=:member_gid and fitting_id=:fitting_id";
                cmd.Parameters.Add("member_gid", DbType.String).Value = fittingStandardMemberGid;
                cmd.Parameters.Add("fitting_id", DbType.Int32).Value = fittingId;
                var reader = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);
                try
                {
                    newName = (string)dt.Rows[0]["name"];
                    componentgId = (string)dt.Rows[0]["gid"];
                }
                catch
                {
                    log.fatal(log.eApp.Components, "Component fitting is not defined properly or defined as Unknown." + Environment.NewLine +
                        "Open component manager, and browse to the component and fitting then change the 'Fitting Name'.", true);
                    newName = "";
                    componentgId = "";
                }
                return;
            }
        }
    }

}
