/*
 * Manages the components table across one or more SQLite connections. Each instance keeps a loaded
 * table (dt) and a current row (row); the typed properties read that row, and their setters go
 * through writeNow, which updates the row and sends the column to each connection through saveNow.
 * Roughness and flex minimum distance are held in mm in memory and stored in inches, so read()
 * converts after loading and writeNow converts before saving. readEQL and readPipe answer repeated
 * lookups from per-instance dictionaries, which cacheReset clears on edits and on project or
 * configuration change events. Inserts, renames, deletes, duplicates and updates reload dt and
 * raise the static componentChangedEvent, though some of them do so only under conditions.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using FenmeRia;
using ZenbeRel;
using vProjInfo;
using vCalc.helpers;
using vCalc.tabs;

namespace vCalcData
{
    public class Components
    {
        /// <summary>
        /// Display labels keyed by the numeric eComponentType value, covering every type except
        /// UnKnown, and passed through res.Str.
        /// </summary>
        public static Dictionary<long, string> dComponentType = new Dictionary<long, string>()
{
    { (long)eComponentType.EQL, res.Str("EQL") },
    { (long)eComponentType.Curve, res.Str("Curve") },
    { (long)eComponentType.Pipe, res.Str("Pipe") },
    { (long)eComponentType.Pump, res.Str("Pump") },
    { (long)eComponentType.Fitting, res.Str("Fitting") },
    { (long)eComponentType.FlexPipe, res.Str("Flex Pipe") }
};

        /// <summary>
        /// Same labels as dComponentType, limited to EQL, Curve, Pipe and Pump; Fitting and
        /// FlexPipe have no entry here.
        /// </summary>
        public static Dictionary<long, string> dPartType = new Dictionary<long, string>()
{
    { (long)eComponentType.EQL, res.Str("EQL") },
    { (long)eComponentType.Curve, res.Str("Curve") },
    { (long)eComponentType.Pipe, res.Str("Pipe") },
    { (long)eComponentType.Pump, res.Str("Pump") }
};

        /// <summary>
        /// Values stored in the component_type column and compared as long throughout this class.
        /// </summary>
        public enum eComponentType
        {
            /// <summary>
            /// Zero is the default; insertIntoLastUsed skips components of this type.
            /// </summary>
            UnKnown = 0,
            EQL = 1,
            /// <summary>
            /// Later members count up from EQL = 1, so Curve = 2, Pipe = 3, Pump = 4, Fitting = 5
            /// and FlexPipe = 6.
            /// </summary>
            Curve,
            Pipe,
            Pump,
            Fitting,
            FlexPipe
        }

        /// <summary>
        /// Current record. Every property below reads from it and writes to it, so callers must set
        /// it with setRow, read or filter before using the properties.
        /// </summary>
        public DataRow row;
        /// <summary>
        /// Full search list built by createList; filter copies from it and never changes it.
        /// </summary>
        public DataTable dtAllList;
        /// <summary>
        /// Working copy of dtAllList that filter cuts down to the rows matching every search word.
        /// </summary>
        public DataTable dtFilteredList { get; set; }
        public DataTable dtAllSchedules { get; set; }

        /// <summary>
        /// Rows from the latest read call; read(gid), readAllMatchingMember and
        /// getCurrentFavoritesLastComponent replace it as well.
        /// </summary>
        public DataTable dt { get; set; }
        /// <summary>
        /// The setter does not write the column directly: writeNow sends "name" to rename, which
        /// validates the name and reloads.
        /// </summary>
        public string Name
        {
            // A direct cast, so a DBNull in the column throws InvalidCastException.
            get { return ((string)row["name"]); }
            set { writeNow("name", value); }
        }
        public string Owner
        {
            get { return ((string)row["owner"]); }
            set { writeNow("owner", value); }
        }

        public string Notes
        {
            get { return ((string)row["notes"]); }
            set { writeNow("notes", value); }
        }

        public string ShortName
        {
            get { return ((string)row["short_name"]); }
            // The value is written trimmed, and only when validateShortHand accepts it; a refused
            // shorthand leaves row and database unchanged.
            set
            {
                if (validateShortHand(value))
                    writeNow("short_name", value.Trim());
            }
        }

        /// <summary>
        /// Nonzero means a check valve; readEQL turns it into a bool with != 0.
        /// </summary>
        public Int64 CheckValve
        {
            get { return ((Int64)row["check_valve"]); }
            set { writeNow("check_valve", value); }
        }


        /// <summary>
        /// Holds mm in memory. writeNow stores the value in inches and clears the caches.
        /// </summary>
        public double FlexMinDistance
        {
            get { return ((double)row["flex_min_distance"]); }
            set { writeNow("flex_min_distance", value); }
        }



        /// <summary>
        /// Sets the in-memory row only, with no save and no cache reset; read() uses it to replace
        /// the loaded inch value with mm.
        /// </summary>
        public double FlexMinDistanceNW
        {
            get { return ((double)row["flex_min_distance"]); }
            set { row["flex_min_distance"] = value; }
        }

        /// <summary>
        /// Read-only; the gid is assigned once, by insert.
        /// </summary>
        public string GID
        {
            get { return ((string)row["gid"]); }

        }

        public string MemberGID
        {
            get { return ((string)row["member_gid"]); }
            set { writeNow("member_gid", value); }
        }

        /// <summary>
        /// Matched against fitting_id by getComponentForFitting together with the member gid.
        /// </summary>
        public Int64 FitttingId
        {
            get { return ((Int64)row["fitting_id"]); }
            set { writeNow("fitting_id", value); }
        }

        /// <summary>
        /// Holds an eComponentType value.
        /// </summary>
        public Int64 ComponentType
        {
            get { return ((Int64)row["component_type"]); }
            set { writeNow("component_type", value); }
        }

        /// <summary>
        /// Saved through writeNow's "cfactor" branch, which raises "pipeChanged" rather than
        /// "update".
        /// </summary>
        public Int64 CFactor
        {
            get { return ((Int64)row["cfactor"]); }
            set { writeNow("cfactor", value); }
        }

        public double Roughness
        {
            get { return ((double)row["roughness"]); }
            set { writeNow("roughness", value); }
        }

        /// <summary>
        /// In-memory only, like FlexMinDistanceNW; read() uses it for the inch-to-mm conversion of
        /// roughness.
        /// </summary>
        public double RoughnessNW
        {
            get { return ((double)row["roughness"]); }
            set { row["roughness"] = value; }
        }

        public Int64 DryPipe
        {
            get { return ((Int64)row["dry_pipe"]); }
            set { writeNow("dry_pipe", value); }
        }


        /// <summary>
        /// actionName is one of "update", "pipeChanged", "insert", "delete" or "duplicate"; gid is
        /// the affected component, except for "delete", which passes the member gid.
        /// </summary>
        public delegate void componentChangedEventChangedEventDelegate(string actionName,string gid);
        /// <summary>
        /// Static, so every Components instance raises on the same subscriber list.
        /// </summary>
        public static event componentChangedEventChangedEventDelegate componentChangedEvent;

        //save a non-critical data change to db
        public void writeNow(string index, object newVal)
        {
            // Boxed Equals compares both type and value. An Int64 5 equal to a new Int64 5 returns
            // early, but an Int32 5 against a stored Int64 5 does not match and goes on to save.
            if (row[index].Equals(newVal)) return;

            // Only absolute http or https URLs pass; anything else shows a message and returns
            // before the row or database is touched.
            if (index == "tech_data")
            {
                if (!(Uri.TryCreate((string)newVal, UriKind.Absolute, out Uri tmpUri) && (tmpUri.Scheme == Uri.UriSchemeHttp || tmpUri.Scheme == Uri.UriSchemeHttps)))
                {
                    BelsaVia.MsgBox.Show("Please enter a valid url", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

            }
            else
            if (index == "name")
            {
                // Name changes go through rename for the ownership check and the duplicate-name
                // check, so the row is not set here.
                rename(GID, (string)newVal, Owner);
                return;
            }
            else
            if (index == "check_valve" || index=="short_name")
            {
                // The row is changed before the cache reset, so the next readEQL for this gid
                // reads the new value from the database.
                row[index] = newVal;
                cacheReset();
                 saveNow(index, newVal);
                // The event is raised only when something has subscribed to
                // componentChangedEvent.
                componentChangedEvent?.Invoke(actionName: "update",GID);
            }
            else
            if (index == "flex_min_distance")
            {
                // The row keeps mm, the same unit read() produces, while the database gets inches.
                row[index] = newVal;
                cacheReset();
                //we are saving in inches
                saveNow(index, BelsaVia.ConvertMetricImperial.MmToInch((double)newVal));
                componentChangedEvent?.Invoke(actionName: "update",GID);
                return;
            }
            else
            if (index == "cfactor")
            {
                row[index] = newVal;
                cacheReset();
                saveNow(index, newVal);
                // Pipe-related edits raise "pipeChanged" so pipe listeners can tell them apart
                // from plain updates.
                componentChangedEvent?.Invoke(actionName: "pipeChanged",GID);
            }
            else
            if (index == "roughness")
            {
                row[index] = newVal;
                cacheReset();
                //we save in inches
                saveNow(index, ConvertMetricImperial.MmToInch((double)newVal,fraction: false));
                componentChangedEvent?.Invoke(actionName: "pipeChanged",GID);
                return;
            }
            // Columns with no branch of their own, such as notes, owner, member_gid, fitting_id
            // and tech_data after its URL check, are written without a cache reset or an event.
            row[index] = newVal;
            saveNow(index, newVal);
        }

       /// <summary>
       /// Keyed by component gid; filled by readEQL and replaced with a new dictionary by
       /// cacheReset.
       /// </summary>
       private Dictionary<string, SimpleEQLCache> eqlCache = new Dictionary<string, SimpleEQLCache>();
        /// <summary>
        /// Keyed by "gid:sizeId"; filled by readPipe and replaced by cacheReset.
        /// </summary>
        public Dictionary<string, PipeCacheData> pipeCache = new Dictionary<string, PipeCacheData>();

        /// <summary>
        /// Each instance subscribes to both change events, so its caches are cleared when the
        /// configuration or the project changes.
        /// </summary>
        public Components()
        {
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A "close" action leaves the caches as they are; every other project change clears
            // them.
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
            row = r;
        }
        public DataRow getRow()
        {
            return row;
        }


        /// <summary>
        /// An empty gid selects the first row. Otherwise the rows are scanned by moving row along
        /// them, and if nothing matches, the first row is selected.
        /// </summary>
        public void setRow(string gid)
        {
            if (gid == "")
            {
                //goto first
                if (dt.Rows.Count > 0)
                    setRow(dt.Rows[0]);
                return;
            }
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (GID == gid )
                {
                    return;
                }
            }
            // When no row matches, the first row is selected and dt keeps all its rows.
            if (dt.Rows.Count > 0)
                setRow(dt.Rows[0]);
        }

        public readonly string TableName = "components";

        public int read()
        {
            // Thrown outside the try, so a missing connection list reaches the caller instead of
            // being logged as 0 rows.
            if (table.vCalcComponentSqlConnections == null)
                throw new Exception("components.read() table.vCalcComponentSqlConnections is null");
            // The current gid is kept so that setRow(currentGID) can reselect the same component
            // in the reloaded table; with an empty table it stays "" and the first row is
            // selected.
            string currentGID = "";
            if (dt != null && dt.Rows.Count > 0)
                currentGID = GID;

            try
            { 
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // delete_image and add_image come back as constant columns on every row from
                    // the two bound parameters.
                    cmd.CommandText = $"select *,:del as delete_image,:add as add_image from {TableName}";
                    cmd.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }

                // The database holds inches; each row is converted to mm in memory through the NW
                // setters, so nothing is written back.
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    FlexMinDistanceNW = BelsaVia.ConvertMetricImperial.InchtoMm(FlexMinDistance);
                    RoughnessNW = BelsaVia.ConvertMetricImperial.InchtoMm(Roughness,fraction:false);
                }
                // Runs after the loop because the loop leaves row on the last record.
                setRow(currentGID);
                return dt.Rows.Count;
            }
            catch (Exception ex)
            {
                // Any query failure is logged and reported as 0 rows; dt may already be the new,
                // partly loaded table.
                log.fatal (log.eApp.revitAdmin, $"components.cs read() {ex.Message}");
                return 0;
            }
        }

        public int read(string gid)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // Loads only the matching component, so afterwards dt holds zero or one row.
                    cmd.CommandText = $"select *,:del as delete_image,:add as add_image from {TableName} where gid =:gid";
                    cmd.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }

                // With no match, row still points at the previous record while dt is empty;
                // callers such as renameComponent check dt.Rows.Count.
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                    FlexMinDistanceNW = BelsaVia.ConvertMetricImperial.InchtoMm(FlexMinDistance);
                    RoughnessNW = BelsaVia.ConvertMetricImperial.InchtoMm(Roughness, fraction: false);
                }
                return dt.Rows.Count;
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAdmin, "components.read() error:" + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// Get EQL information for a component. Optimized to minimize DB access frequency.
        /// </summary>
        /// <param name="gid">The component to retrieve information about.</param>
        /// <param name="nameEQL">The short name of the component, or its name when the short name is blank.</param>
        /// <param name="componentType">The type of the component.</param>
        /// <param name="bHasCheckvalve">True if the pipe has a check valve.</param>
        /// <param name="minFlexLength">The minimum flex distance in mm.</param>
        /// <returns>1 if something is there; 0 not.</returns>
        public int readEQL(string gid, out string nameEQL, out long componentType, out bool bHasCheckvalve, out double minFlexLength)
        {
           
            // A cached gid returns without any database access; entries live until cacheReset
            // runs.
            if (eqlCache.ContainsKey(gid)) // Reuse previous values until new ones are read from the DB/dataset.
            {
                nameEQL = eqlCache[gid].Name;
                componentType = eqlCache[gid].ComponentType;
                bHasCheckvalve = eqlCache[gid].HasCheckValve;
                minFlexLength = eqlCache[gid].MinFlexLength;
                return 1;
            }

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // Queries its own local table, leaving the instance's dt and row alone.
                    cmd.CommandText = $"select short_name,name,component_type,check_valve,flex_min_distance from {TableName} where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);

                    if (dt.Rows.Count > 0) // This branch reads from the database.
                    {
                        DataRow r = dt.Rows[0];

                        // A non-empty short_name wins; for example short_name "" and name "Tee"
                        // gives nameEQL "Tee".
                        lastNameEQL = nameEQL = ((string)r["short_name"]).Length > 0 ? (string)r["short_name"] : (string)r["name"];
                        lastComponentType = componentType = (long)r["component_type"];
                        listCheckValve = bHasCheckvalve = ((long)r["check_valve"] != 0);
                        // flex_min_distance is stored in inches; the out value and cache hold mm.
                        minFlexLength = lastFlexLength = ConvertMetricImperial.InchtoMm((double)r["flex_min_distance"]);
                        lastGID = gid;
                        //cache
                        eqlCache[gid] = new SimpleEQLCache(nameEQL, componentType, bHasCheckvalve, minFlexLength);
                        return 1;
                    }
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAdmin, "components.read() error:" + ex.Message);
            }

            //Shouldn't happen. Both Cache and DB lack valid (i.e. not blank) values.
            nameEQL = "";
            componentType = 0;
            bHasCheckvalve = false;
            minFlexLength = 0;
            return 0;
        }

        /// <summary>
        /// Creating new dictionaries drops every cached entry; the static last* fields go back to
        /// their start values, and lastPipeSizeId goes to -1.
        /// </summary>
        public void cacheReset()
        {
            pipeCache = new Dictionary<string, PipeCacheData>();
            eqlCache = new Dictionary<string, SimpleEQLCache>();

            lastPipeGID = "";
            lastPipeSizeId = -1;
            lastPipeDiameter = 0;
            lastPipeRough = 0.0;
            lastPipeCFactor = 0;
            lastPipeName = "";

            lastNameEQL = "";
            lastComponentType = 0;
            listCheckValve = false;
            lastGID = "";
            lastFlexLength = 0;
        }

        /// <summary>
        /// Cached data of components that are pipes.
        /// </summary>
        public class PipeCacheData
        {
            public double Diameter = 0;
            public double Roughness = 0;
            public long CFactor = 0;
            public string Name = "";

            public PipeCacheData(double diameter, double roughness, long cfactor, string name)
            {
                Diameter = diameter;
                Roughness = roughness;
                CFactor = cfactor;
                Name = name;
            }
        }

        /// <summary>
        /// Cached EQL data of components.
        /// </summary>
        private class SimpleEQLCache
        {
            public string Name = "";
            public long ComponentType = 0;
            public bool HasCheckValve = false;
            /// <summary>
            /// The default of 2 never lasts, because the only constructor overwrites it.
            /// </summary>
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
        /// Static fields shared by all instances; readEQL and readPipe record their latest database
        /// result here.
        /// </summary>
        private static string lastNameEQL = "";
        private static long lastComponentType = 0;
        private static bool listCheckValve = false;
        private static string lastGID = "";
        private static double lastFlexLength = 0;

        private static string lastPipeGID = "";
        private static long lastPipeSizeId = -1;
        private static double lastPipeDiameter = 0;
        private static double lastPipeRough = 0.0;
        private static long lastPipeCFactor = 0;
        private static string lastPipeName = "";

        /// <summary>
        /// Reads the pipe data of a component for a size.
        /// </summary>
        /// <param name="gid"></param>
        /// <param name="sizeId"></param>
        /// <param name="diameter"></param>
        /// <param name="roughness"></param>
        /// <returns>1 if something is there; 0 not.</returns>
        public int readPipe(string gid, long sizeId, out double diameter, out double roughness, out long cfactor, out string pipename)
        {
            diameter = 0.0;
            roughness = 0.0;
            cfactor = 0;
            pipename = "";

            // Each size of a pipe has its own cache entry, for example gid "a1" with size 3 gives
            // key "a1:3".
            var key = $"{gid}:{sizeId}";

            if (pipeCache.ContainsKey(key))
            {
                // Cache hit. no DB, set the calls values etc.
                diameter = pipeCache[key].Diameter;
                roughness = pipeCache[key].Roughness;
                cfactor = pipeCache[key].CFactor;
                pipename = pipeCache[key].Name;
                return 1;
            }

            try
            {
                DataTable dt = new DataTable();
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = $"select component_type,cfactor,roughness,name from {TableName} where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = gid;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt.Load(rdr);
                }

                if (dt.Rows.Count > 0)
                {
                    DataRow r = dt.Rows[0];

                    // A component that is not a Pipe returns 0 without caching, while the out
                    // values stay zeroed from the top of the method.
                    if ((long)r["component_type"] != (long)eComponentType.Pipe) return 0;
                    lastPipeCFactor = (long)r["cfactor"];
                    // Taken as stored, in inches; unlike read(), readPipe does not convert it to
                    // mm.
                    lastPipeRough = (double)r["roughness"];
                    lastPipeName = (string)r["name"];
                    // The diameter comes from the eqlcurve data for this component and size, not
                    // from the components table.
                    lastPipeDiameter = table.eqlCurve.readEQL(gid, sizeId);
                    lastPipeGID = gid;
                    lastPipeSizeId = sizeId;

                    diameter = lastPipeDiameter;
                    roughness = lastPipeRough;
                    cfactor = lastPipeCFactor;
                    pipename = lastPipeName;

                    // Cached only after every value has been read, so a failed lookup leaves no
                    // entry.
                    pipeCache[key] = new PipeCacheData(diameter, roughness, cfactor, pipename);
                    return 1;
                }
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAdmin, "components.read() error:" + ex.Message);
            }

            // Reached when no row is found or an exception is caught; all out values are reset
            // before returning 0.
            diameter = 0.0;
            roughness = 0.0;
            cfactor = 0;
            pipename = "";

            return 0;
        }

        /// <summary>
        /// Counts components with this exact name in one member; validName treats any count above 0
        /// as a duplicate.
        /// </summary>
        private int read(string memgId, string name)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select * from {TableName} where name =:name and member_gid=:member_gid";
                cmd.Parameters.Add("name", DbType.String).Value = name;
                cmd.Parameters.Add("member_gid", DbType.String).Value = memgId;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(rdr);
                return dt.Rows.Count;
            }
        }


        public void readAllMatchingMember(string mgId)
        {
            // Builds the SQL text with fixText applied to the member gid instead of binding a
            // parameter, and replaces dt with all components of that member.
            string sql = $"select * from {TableName} where member_gid='{SqlUtils.fixText(mgId)}';";
            dt = SqlUtils.read(sql);
            // With no rows, row keeps its old record.
            if (dt.Rows.Count > 0)
                row = dt.Rows[0];
        }
        /// <summary>
        /// Returns every component whose shorthand equals sh; validateShortHand looks only at the
        /// first one.
        /// </summary>
        public DataTable readShortHand(string sh)
        {
            string sql = $"select * from {TableName} where short_name='{SqlUtils.fixText(sh)}';";
            return SqlUtils.read(sql);
        }

        public DataTable LoadPipeSchedules()
        {
            DataTable newdt = null;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select * from {TableName} where  component_type=:component_type order by name";
                // The enum is bound directly as Int32, so the comparison uses its numeric value 3.
                cmd.Parameters.Add("component_type", DbType.Int32).Value = eComponentType.Pipe;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                newdt = new DataTable();
                newdt.Load(rdr);
            }
            return newdt;
        }

        public Dictionary<string, string> LoadPipeSchedulesD()
        {
            DataTable newdt = null;
            Dictionary<string, string> dSorted = new Dictionary<string, string>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = $"select * from {TableName} where  component_type=:component_type order by name";
                cmd.Parameters.Add("component_type", DbType.Int32).Value = eComponentType.Pipe;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                newdt = new DataTable();
                newdt.Load(rdr);


            }
            // Rows arrive ordered by name; a repeated gid would keep the later name.
            foreach (DataRow r in newdt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                dSorted[gid] = name;
            }
            return dSorted;
        }

        public Dictionary<string, string> LoadFittingsD()
        {
            Dictionary<string, string> dSorted = new Dictionary<string,string>();

            DataTable newdt = null;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Only fittings in the project's current fitting standard member are listed.
                cmd.CommandText = $"select * from {TableName} where  component_type=:component_type AND  member_gid=:member_gid order by name";
                cmd.Parameters.Add("component_type", DbType.Int32).Value = eComponentType.Fitting;
                cmd.Parameters.Add("member_gid", DbType.String).Value = table.projectInformation.FittingStandard;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                newdt = new DataTable();
                newdt.Load(rdr);
            }
            foreach (DataRow r in newdt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                dSorted[gid] = name;

            }

            return dSorted;
        }

        /// <summary>
        /// Rejects names that are blank after trimming, and names already used in the same member,
        /// showing a message in each case.
        /// </summary>
        private bool validName(string membergId, string newName)
        {
            if (newName.Trim() == "")
            {
                MsgBox.Show(res.Str("The component name may not be blank"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }
            // The check is an exact SQL equality, so whether "Tee" and "tee" conflict depends on
            // the column's collation.
            if (read(membergId, newName) > 0)
            {
                MsgBox.Show(string.Format(res.Str("The component name already exists (in this member/category). name={0}"),newName), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Clears the shorthand on every component holding newVal, on each connection, so that only
        /// one component keeps a given shorthand.
        /// </summary>
        private bool updateShortHand(string newVal)
        {
            foreach (SQLiteConnection sLInstance in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sLInstance))
                    {
                        // Binding the value as a parameter clears all holders at once, whatever
                        // their gid.
                        string sql = $"update {TableName} set short_name ='' where short_name=:short_name";

                        cmd.CommandText = sql;
                        cmd.Parameters.Add("short_name", DbType.String).Value = newVal;
                        // ExecuteNonQuery runs the update without leaving a reader open.
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    //ok to fail on local db as a user may not have write access
                    if (!(table.vCalcComponentSqlConnections.Count == 2 && sLInstance == table.vCalcUserComponentSqlConnection))
                    {
                        // A failure is tolerated only on the user connection when exactly two
                        // connections exist; any other failure is logged and ends the loop with
                        // false.
                        log.fatal(log.eApp.revitAdmin, $"Table  {TableName} delete error:" + ex.Message);
                        return false;
                    }
                }
            }
            return true;
        }

        internal bool isPipe(string componentGID)
        {
            return isComponentType(componentGID,eComponentType.Pipe);
        }

        internal bool isFlex(string componentGID)
        {
            return isComponentType(componentGID, eComponentType.FlexPipe);
        }

        /// <summary>
        /// The current row is answered from memory; any other gid costs one query.
        /// </summary>
        internal bool isComponentType(string componentGID,eComponentType compType)
        {
            // Compares the Int64 column with the enum cast to int, which is promoted to long.
            if (GID == componentGID)
                return ComponentType == (int)compType;

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = $"select component_type from {TableName} where gid =:gid";
                    cmd.Parameters.Add("gid", DbType.String).Value = componentGID;
                    DataTable dt = new DataTable();
                    dt.Load(cmd.ExecuteReader());
                    // An unknown gid gives an empty table, so Rows[0] throws, and the empty catch
                    // turns that into false.
                    return (long)dt.Rows[0]["component_type"] == (int)compType;
                }
            }
            catch 
            { }
            return false;
        }

        /// <summary>
        /// Called by the ShortName setter; a true result lets the setter write the trimmed value.
        /// </summary>
        private bool validateShortHand(string newVal)
        {
            newVal=newVal.Trim();
            if (newVal == "")
            {
                //blank out 
                return updateShortHand(newVal);
            }
            DataTable shdt = readShortHand(newVal);
            if (shdt.Rows.Count > 0)
            {
                DataRow r = shdt.Rows[0];
                // The component already owns this shorthand, so nothing needs clearing.
                if ((string)r["gid"] == GID)
                    return true;
                // OK clears the shorthand from its current owner and returns the result of that
                // clear; Cancel returns false, so the setter leaves the value unchanged.
                if (MsgBox.Show(ZenbeRel.res.Str("The shorthand is being used by "+(string)r["name"])+"\r\n\r\n"+ZenbeRel.res.Str("Tap Ok replace the shorthand. Tab Cancel let the short hand alone"), MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                    return updateShortHand(newVal);
                else
                return false;
            }
            return true;
        }
        /// <summary>
        /// Writes the current row's fields through update, which also reloads dt and raises
        /// "update".
        /// </summary>
        public void save()
        {
            update(GID, MemberGID, Name, Owner, Notes, ShortName, Roughness, CFactor, CheckValve, FitttingId);
        }

        public void saveNow(string column, object value)
        {
            foreach (SQLiteConnection sLInstance in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sLInstance))
                    {
                        // The column name goes straight into the SQL text, so callers pass fixed
                        // column names; updateChangeSql adds a change-tracking statement for this
                        // gid.
                        string sql = $"update {TableName} set {column}=:val where gid =:gid;";
                        sql += SqlUtils.updateChangeSql(TableName, GID);
                        cmd.CommandText = sql;
                        // Every value is sent as invariant-culture text; for example 0.5 is sent
                        // as "0.5" whatever the UI culture.
                        cmd.Parameters.Add("val", DbType.String).Value = string.Format(CultureInfo.InvariantCulture, "{0}", value);
                        cmd.Parameters.Add("gid", DbType.String).Value = GID;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    //ok to fail on local db as a user may not have write access
                    if (!(table.vCalcComponentSqlConnections.Count == 2 && sLInstance == table.vCalcUserComponentSqlConnection))
                    {
                        // Unlike update, the loop carries on to the remaining connections after
                        // logging.
                        log.fatal(log.eApp.revitAdmin, $"Table {TableName} savenow error:" + ex.Message);
                    }
                }
            }
        }

        public void update(
             string gid
            , string membergId
            , string name
            , string owner
            , string notes
            , string shortHand
            , double roughness
            , Int64 cfactor
            , Int64 checkValve
            , Int64 fittingId
        )
        {
            // When ZenvizoCorporateCheck rejects the owner, nothing is written, reloaded or
            // raised.
            if (!table.ZenvizoCorporateCheck(TableName, owner, false))
                return;

            foreach (SQLiteConnection sLInstance in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(sLInstance))
                    {

                        string sql ="";
                        // Roughness and owner are passed to update but this statement writes
                        // neither; owner is used only by the check above.
                        sql = $"Update {TableName} set name =:name,member_gid =:member_gid,notes =:notes,cfactor =:cfactor,check_valve =:check_valve,fitting_id =:fitting_id,short_name =:short_name where gid =:gid";
                        // Records this gid as the table's latest change in the version table in
                        // the same command.
                        sql += $"; update version set {TableName} =:gid;";
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("name", DbType.String).Value = name;
                        cmd.Parameters.Add("gid", DbType.String).Value = gid;
                        cmd.Parameters.Add("member_gid", DbType.String).Value = membergId;
                        cmd.Parameters.Add("notes", DbType.String).Value = notes;
                        cmd.Parameters.Add("short_name", DbType.String).Value = shortHand;
                        cmd.Parameters.Add("cfactor", DbType.Int32).Value = cfactor;
                        cmd.Parameters.Add("check_valve", DbType.Int32).Value = checkValve;
                        cmd.Parameters.Add("fitting_id", DbType.Int32).Value = fittingId;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    //ok to fail on local db as a user may not have write access
                    if (!(table.vCalcComponentSqlConnections.Count == 2 && sLInstance == table.vCalcUserComponentSqlConnection))
                    {
                        log.fatal(log.eApp.revitAdmin, $"Table {TableName} Update error:" + ex.Message);
                        return;
                    }
                }
            }
            // The reload runs after every connection has been tried, so dt and row show the saved
            // values before listeners hear "update".
            read();
            componentChangedEvent?.Invoke(actionName: "update", gid);

        }


        public string insert(string membergId, string name, Int64 componentType, Double cfactor, Double roughness, Int64 checkValve, Int64 fittingId, bool addChildren=true)
        {
            // A new GUID string becomes the component's gid and is returned even when the insert
            // fails.
            string gid = Guid.NewGuid().ToString();

            // SqlUtils.execute returning 0 is taken as success. Roughness arrives in mm and is
            // stored in inches, flex_min_distance starts at 2 (stored units are inches), and owner
            // is the current configured owner.
            if (SqlUtils.execute
            (
                    $@"Insert into {TableName}
                                (gid,name,member_gid,owner,notes,short_name,component_type,cfactor,roughness,check_valve,fitting_id,flex_min_distance) 
                                values ('{gid}','{SqlUtils.fixText(name)}','{SqlUtils.fixText(membergId)}',
                                '{SqlUtils.fixText(configNameSpace.configHA.CurrentOwner)}','','',{componentType},{cfactor},
                                {BelsaVia.ConvertMetricImperial.MmToInch(roughness,fraction:false).ToString(CultureInfo.InvariantCulture)},{checkValve},{fittingId},2);"
            ) == 0)
            {
                // Records the insert for change tracking before any eqlcurve rows are created.
                SqlUtils.updateChangeGid(TableName, gid);
                // addChildren false skips the default curves, the reload and the event, so that
                // duplicateComponent can copy curves first and raise its own "duplicate".
                if (addChildren)
                {
                    table.eqlCurve.insert(gid, componentType);
                    read();
                    componentChangedEvent?.Invoke(actionName: "insert", gid);
                }
            }
            return gid;
        }

        public void rename(string gid, string name, string owner)
        {
            // When the check fails, the row is reloaded from the database and "update" is raised,
            // so bound views show the unchanged name again.
            if (!table.ZenvizoCorporateCheck(TableName, owner, false))
            {
                read(gid);
                componentChangedEvent?.Invoke(actionName: "update", gid);

                return;
            }
            // Uniqueness is checked against the current row's member, not against one looked up
            // from gid.
            if (!validName(MemberGID, name))
                return;


            if (SqlUtils.execute
            (
                $@"Update {TableName}  set name ='{SqlUtils.fixText(name)}' where gid ='{SqlUtils.fixText(gid)}';"
            ) == 0)
            {
                SqlUtils.updateChangeGid(TableName, gid);            
            }
            // Caches are cleared even if the update failed, because readEQL may return the name.
            cacheReset();
            // The reload and the event happen only when someone has subscribed.
            if (componentChangedEvent != null)
            {
                read();
                lastGID = ""; 
                componentChangedEvent?.Invoke(actionName: "update", gid);
            }
        }


        public void delete()
        {
            // Gid, name and member are captured first, because the reload below moves row to
            // another record.
            string delGid = GID;
            string name= Name;
            string membergId=MemberGID;   
            // Curve children are removed before the component row, so that they are gone even when
            // the component delete fails.
            table.eqlCurve.deleteChildrenOfComponent(delGid);
            if (SqlUtils.execute
             (
                 $@"delete from {TableName} where gid='{delGid}';
                        delete from map where component_gid='{delGid}';"
             ) == 0)
            {
                //delete this mapping as well
                if (SqlUtils.Exists("mappings"))
                    SqlUtils.executeScalar("delete from mappings where component_gid='" + delGid + "';");

                // The deletion is recorded with the owner and name.
                SqlUtils.updateDeletedGid(delGid, TableName, Owner, name);
            }
            // pipes may be null, and then no pipe references are removed.
            table.pipes?.deleteComponent(delGid);
            lastGID = "";
            read();
            // Passes the member gid, because the deleted component gid no longer has a row.
            componentChangedEvent?.Invoke(actionName: "delete", membergId);
        }


        /// <summary>
        /// Returns "" when the name is rejected; otherwise returns insert's new gid, with zero
        /// roughness, C-factor, check valve and fitting id.
        /// </summary>
        public string addComponent(string memgId, string newName, Int64 cType)
        {
            if (!validName(memgId, newName))
                return "";
            return insert(memgId, newName, cType, 0.0, 0.0, 0, 0);
        }

        /// <summary>
        ///This works like delete member. It should only be called when the type is changed. In otherwords components are being added or deleted.
        /// </summary>
        public void deleteChildrenOfMember(string membergId)
        {
            try
            {

                // Goes from the bottom up: curves first, then eqlcurve rows, then the component
                // and its map rows, and records each deletion with a readable designator.
                DataTable components = SqlUtils.read($"SELECT gid, name FROM {TableName} WHERE member_gid = '{SqlUtils.fixText(membergId)}';");

                foreach (DataRow component in components.Rows)
                {
                    string gid = (string)component["gid"];
                    string name = (string)component["name"];

                    // Each component's eqlcurve rows are fetched separately so their curves can be
                    // deleted before them.
                    DataTable eqlCurves = SqlUtils.read($@"SELECT eqlcurve.gid, eqlcurve.eql, eqlcurve.size_id 
                        FROM eqlcurve 
                        WHERE eqlcurve.component_gid = '{gid}';");

                    foreach (DataRow eqlCurve in eqlCurves.Rows)
                    {
                        string eqlcurve_gid = (string)eqlCurve["gid"];
                        double eqlcurve_eql = (double)eqlCurve["eql"];
                        long eqlcurve_size_id = (long)eqlCurve["size_id"];
                        DataTable curves = SqlUtils.read($"SELECT gid, x, y FROM curves WHERE eqlcurve_gid = '{eqlcurve_gid}';");

                        foreach (DataRow curve in curves.Rows)
                        {
                            string curve_gid = (string)curve["gid"];
                            double curve_x = (double)curve["x"];
                            double curve_y = (double)curve["y"];
                            // Designator example: component "Tee", size_id 3, x 1.5, y 2.25 gives
                            // "Tee size_id=3 x=1.50 y=2.25"; F2 uses the current culture.
                            string curveDesignator = $"{name} size_id={eqlcurve_size_id} x={curve_x.ToString("F2")} y={curve_y.ToString("F2")}";

                            

                            SqlUtils.execute($@"DELETE FROM curves WHERE gid = '{curve_gid}';
                                    {SqlUtils.updateDeletedGidSql(curve_gid, "curves",Owner, curveDesignator)}");
                        }

                        string eqlcurveDesignator= $"{name} size_id={eqlcurve_size_id} eql={eqlcurve_eql.ToString("F2")}";

                        SqlUtils.execute($@"DELETE FROM eqlcurve WHERE gid = '{eqlcurve_gid}';
                                         {SqlUtils.updateDeletedGidSql(eqlcurve_gid, "eqlcurve",Owner, eqlcurveDesignator)}");
                    }

                    // Component row, map rows and deletion record go in one execute call.
                    SqlUtils.execute($@"DELETE FROM {TableName} WHERE gid = '{gid}';
                                      DELETE FROM map WHERE component_gid = '{gid}';
                                      {SqlUtils.updateDeletedGidSql(gid, TableName, Owner, name)}") ;
                }
            }
            catch (Exception ex)
            {
                // An exception stops the rest of the cascade; components already handled stay
                // deleted.
                log.fatal(log.eApp.revitAdmin, $"Table {TableName} deleteChildrenOfMember error:" + ex.Message);
            }
        }

        public string renameComponent(string gid, string newName)
        {
            // Loads the target only when it is not already current, so that Owner and MemberGID in
            // rename belong to it.
            if (gid != GID)
                read(gid);

            // When nothing is found, Name in the message comes from the previously current row,
            // since read(gid) leaves row unchanged.
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(ZenbeRel.res.Str("The Component could not be found?. Component=") + Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return "";                
            }
             rename(GID, newName, Owner);
            return GID;
        }

        public string duplicateComponent(string currgId, string membergId, string newName)
        {
            // Checks the new name against the destination member before any loading.
            if (!validName(membergId, newName))
                return "";
            Cursor.Current = Cursors.WaitCursor;
            // After this load, ComponentType, CFactor and the other properties describe the source
            // component that will be copied.
            read(currgId);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(ZenbeRel.res.Str("The Subcategory could not be found?. Subcategory=") + Name, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return "";
            }
            // Roughness here is the mm value read() produced, and insert converts it back to
            // inches for storage.
            string gId = insert(membergId, newName, ComponentType, CFactor, Roughness, CheckValve, FitttingId, addChildren: false);
            // The source's curves are copied to the new gid, which replaces the default curves
            // that addChildren: false skipped.
            table.eqlCurve.duplicateEql(currgId, gId);
            read();
            componentChangedEvent?.Invoke(actionName: "duplicate", gId);
            Cursor.Current = Cursors.Default;
            return gId;
        }

        public void createList()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Overwritten on the next line; only the joined query runs.
                cmd.CommandText = $"select * from {TableName} order by name";
                // The search column reads "category - member - component", and the inner joins
                // leave out components with no member or category.
                cmd.CommandText = $"select components.* , category.name || ' - ' ||  category_members.name || ' - ' ||  components.name as search from category inner join category_members on category_members.category_gid = category.gid inner join components on components.member_gid = category_members.gid";
                SQLiteDataReader rdr = cmd.ExecuteReader();
                dtAllList = new DataTable();
                dtAllList.Load(rdr);
                // Starts the filtered view as a full copy, so an empty filter shows everything.
                dtFilteredList = dtAllList.Copy();
            }
        }

        public void filter(string text)
        {
            // Words are separated by spaces, and a row must contain every word; for example "elb
            // 90" keeps only rows whose search text contains both "elb" and "90".
            var strings = text.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); 
            dtFilteredList = dtAllList.Copy();
            if (strings.Length == 0)
                return;
            foreach (string s in strings)
            {
                // Both sides are lowercased, so the match ignores case.
                string lowercaseString = s.ToLower();
                foreach (DataRow r in dtFilteredList.Rows)
                {
                    // Using lowercase strings.
                    if (!((string)r["search"]).ToLower().Contains(lowercaseString))
                    {
                        // Rows copied after Load are Unchanged, so Delete only marks them; this
                        // lets the foreach go on safely.
                        r.Delete();
                    }
                }
                // Removes the marked rows before the next word, so the next pass does not read
                // values from deleted rows, which would throw.
                dtFilteredList.AcceptChanges();
            }
            // The last row left by the filter becomes the current row; with none left, the current
            // row stays as it was.
            if (dtFilteredList.Rows.Count > 0)
                setRow(dtFilteredList.Rows[dtFilteredList.Rows.Count - 1]);
        }

        /// <summary>
        /// Called from component manager to apply the current component to the curent Pipe
        /// </summary>
        /// <param name="pipeRow"></param>
        /// <param name="qty"></param>
        public bool TryApplyCurrentComponentToPipe(DataRow pipeRow, long qty =1,bool addToLastUsed=false)
        {
            // Needs both a pipe row and a current component.
            if (pipeRow == null || row == null)
                return false;

            string gId = GID;
            long compType = ComponentType;

            // Sets the pipes' current row before any quantity or flex change, because the
            // FlexGidLen and setQtyIdx calls below act on that row.
            table.pipes.setRow(pipeRow);
            if (addToLastUsed)
                insertIntoLastUsed();

            // Flex pipes also need a length; other types go straight to setQtyIdx with qty as
            // given.
            if (compType == (long)Components.eComponentType.FlexPipe)
            {
                if (qty > 0)
                {
                    // Returns false without showing the dialog when this gid is not a valid flex
                    // component.
                    PromptForFlexLength pff = new PromptForFlexLength(gId);
                    if (!pff.validFlexComponent)
                        return false;
             

                    pff.ShowDialog();
                    // A length of 0 counts as cancelled, so no quantity is applied.
                    if (pff.flexlen == 0)
                        return false;
                }
                else //handle -- zeroing out the flex list
                {
                    // A FlexGidLen shorter than 50 characters is treated as holding at most one
                    // entry, so when it holds this gid it is cleared outright instead of being parsed into pairs.
                    if (table.pipes.FlexGidLen.Length < 50 && table.pipes.FlexGidLen.Contains(gId))
                    {
                        table.pipes.FlexGidLen = "";
                    }
                    else
                    {
                        //remove these entries because the user is saying 0 for this guid
                        qty = 0;
                        // Entries are split on pairSeperator, and each entry containing this gid
                        // is removed.
                        string workstr = table.pipes.FlexGidLen;
                        List<string> glengths = workstr.Split(new string[] { configNameSpace.configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries).ToList();
                        for (int i = glengths.Count - 1; i >= 0; i--)
                        {
                            if (glengths[i].Contains(gId))
                            {
                                glengths.RemoveAt(i);
                                // qty counts down per removed entry, so removing two entries
                                // passes -2 to setQtyIdx.
                                qty--;
                            }
                        }

                        //write back this string if it did not reduce to zero
                        table.pipes.FlexGidLen = string.Join(configNameSpace.configHA.pairSeperator, glengths);
                    }
                }
            }

            // Applies the final quantity for this gid to the pipe row and asks for a reload and
            // the pandid step.
            table.pipes.setQtyIdx(qty, gId,blockReload:false,doPandid:true);
            return true;
        }

        public void insertIntoLastUsed()
        {
            string gId = this.GID;
            // The type is taken from table.components, not from this instance, and pipe or unknown
            // components are not recorded.
            if (table.components.ComponentType == (long)Components.eComponentType.Pipe || table.components.ComponentType == (long)Components.eComponentType.UnKnown)
                return;
            string lastUsedRaw = configNameSpace.configHA.LastUsedComponents;
            string[] lastUsedAy = lastUsedRaw.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            // Most recent first, then up to nine earlier gids with this one removed; for example
            // "B,A,C" used with A becomes "A,B,C".
            string newLastUsedRaw = gId;
            int qty = 0;
            for (int i = 0; i < lastUsedAy.Length; i++)
            {
                if (lastUsedAy[i] == gId)
                    continue;

                // qty counts only the gids kept, which caps the list at ten entries.
                if (qty++ < 9)
                    newLastUsedRaw += "," + lastUsedAy[i];
            }
            configNameSpace.configHA.LastUsedComponents = newLastUsedRaw;
        }

        public DataTable getCurrentFavoritesLastComponent(string currentComponentsQtys="", string currentFlex="")
        {
            DataTable dt = new DataTable();
            string[] pairSeperatorAy = new string[] { configNameSpace.configHA.pairSeperator };
            // Current component entries are "qty<qtyIdxSeperator>gid", while flex entries have the
            // gid first.
            string[] currentComponentsQtysAy = currentComponentsQtys.Split(pairSeperatorAy, StringSplitOptions.RemoveEmptyEntries);
            string[] currentFlexAy = currentFlex.Split(pairSeperatorAy, StringSplitOptions.RemoveEmptyEntries);
            string[] qtyIdxSeperatorAy = new string[] { configNameSpace.configHA.qtyIdxSeperator };
            char[] commaOnlyAy = new char[] { ',' };
            int i = 0;
            string s = "";
            foreach (string c in currentComponentsQtysAy)
            {
                var cAy = c.Split(qtyIdxSeperatorAy, StringSplitOptions.RemoveEmptyEntries);
                // Entries that are not two parts or have a non-integer quantity are skipped, and
                // the quantity is written in invariant culture.
                if (cAy.Length == 2 && long.TryParse(cAy[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out long cQty))
                {
                    string cQtyText = cQty.ToString(CultureInfo.InvariantCulture);
                    // Each tuple is (ord, qty, gid, fav, qty_orig, fav_orig); for example "2" and
                    // "g1" give ",(0,2,'g1','N',2,'N')".
                    s += ",(" + i++ + "," + cQtyText + ",'" + SqlUtils.fixText(cAy[1]) + "','N'," + cQtyText + ",'N')";
                }
            }
            foreach (string f in currentFlexAy)
            {
                var fAy = f.Split(qtyIdxSeperatorAy, StringSplitOptions.RemoveEmptyEntries);
                // Each flex entry adds its gid once with quantity 1, so repeated entries for one
                // gid give repeated rows.
                if (fAy.Length == 2)
                    s += ",(" + i++ + ",1,'" + SqlUtils.fixText(fAy[0]) + "','N',1,'N')";
            }
            string[] favAy = configNameSpace.configHA.FavoriteComponents.Split(commaOnlyAy, StringSplitOptions.RemoveEmptyEntries);
            foreach (string f in favAy)
            {
                // A substring test on the text built so far keeps favorites already listed from
                // being added again.
                if (s.Contains(f))
                    continue;
                s += ",(" + i++ + ",0 ,'" + SqlUtils.fixText(f) + "','N',0,'N')";
            }
            string[] lastAy = configNameSpace.configHA.LastUsedComponents.Split(commaOnlyAy, StringSplitOptions.RemoveEmptyEntries);
            foreach (string l in lastAy)
            {
                if (s.Contains(l))
                    continue;
                s += ",(" + i++ + ",0 ,'" + SqlUtils.fixText(l) + "','N',0,'N')";
            }

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "WITH comp(ord,qty, gid,fav,qty_orig,fav_orig) AS (VALUES";
                    // Substring(1) drops the leading comma; with nothing collected, s is "" and
                    // this throws, so the catch below returns dt empty.
                    cmd.CommandText += s.Substring(1);
                    // Joining on comp keeps the order ord, which is current quantities first, then
                    // flex, favorites and last used, and drops gids with no component row.
                    cmd.CommandText += $") select co.ord,co.qty,co.fav,co.qty_orig,co.fav_orig, c.*{configNameSpace.configCommon.add_image+configNameSpace.configCommon.del_image+configNameSpace.configCommon.loc_image}, '' as fav_image from {TableName} c JOIN comp co ON co.gid = c.gid ORDER BY co.ord;"; ;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }

                // fav and fav_image are set again from the favorites list, so gids from the
                // current lists also show their pinned state; fav_orig copies fav so the two start
                // equal.
                foreach (DataRow r in dt.Rows)
                {
                    string gid = (string)r["gid"];
                    r["fav_image"] = (configNameSpace.configHA.FavoriteComponents.Contains(gid)) ? configNameSpace.configCommon.pinPng : configNameSpace.configCommon.unPinPng;
                    r["fav"] = (configNameSpace.configHA.FavoriteComponents.Contains(gid)) ? "Y" : "N";
                    r["fav_orig"] = r["fav"];
                    r.EndEdit();
                }

            }
            catch (Exception ex)
            {
                log.warn(log.eApp.revitAdmin, "components.read() error:" + ex.Message);
            }
            // On failure, dt is whatever was built before the error, at least an empty table.
            return dt;
        }

        public string readComponentNameFromCurveGID(string curveGID)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // Finds the component that owns the given eqlcurve row; a missing row or any
                    // error gives "".
                    cmd.CommandText = @"SELECT c.name FROM components c
                                            JOIN eqlcurve ec ON ec.component_gid = c.gid
                                            WHERE ec.gid = :curveGID";
                    cmd.Parameters.Add("curveGID", DbType.String).Value = curveGID;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable newdt = new DataTable();
                    newdt.Load(rdr);
                    if (newdt.Rows.Count == 0)
                        return "";
                    return (string)newdt.Rows[0]["name"];                  
                }

            }
            catch
            { }
            return "";
        }
        public Dictionary<string, string> getCurrentFavoritesLastComponentD()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();

            // With no current quantities or flex, the list is only favorites followed by last-used
            // components.
            DataTable dt = getCurrentFavoritesLastComponent();
            foreach (DataRow r in dt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name;
            }
            return d;
        }

        public void getComponentForFitting(long fittingId, string fittingStandardMemberGid, ref string newName, ref string componentgId)
        {
            newName = "";
            componentgId = "";
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Matches both the fitting standard member and the fitting id; only the first row
                // found is used.
                cmd.CommandText = $"select name,gid from {TableName} where  member_gid=:member_gid and fitting_id=:fitting_id";
                cmd.Parameters.Add("member_gid", DbType.String).Value = fittingStandardMemberGid;
                cmd.Parameters.Add("fitting_id", DbType.Int32).Value = fittingId;
                SQLiteDataReader rdr = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(rdr);

                try
                {
                    // When no row matches, Rows[0] throws and the catch logs guidance and blanks
                    // both values.
                    newName = (string)dt.Rows[0]["name"];
                    componentgId = (string)dt.Rows[0]["gid"];
                }
                catch
                {
                    log.fatal(log.eApp.revitAdmin, "Component fitting is not defined properly or defined as Unknown." + System.Environment.NewLine+
                        "Open component manager, and browse to the component and fitting then change the 'Fitting Name'.");
                    newName = "";
                    componentgId = "";
                }
            }
        }

        public string getComponentGidFromName(string componentName)
        {
            // With several components of the same name, LIMIT 1 takes whichever row SQLite returns
            // first; a null result becomes "".
            string gid = SqlUtils.executeScalar("SELECT gid FROM components WHERE name = '" + SqlUtils.fixText(componentName) + "' LIMIT 1")?.ToString() ?? "";
            return gid;
        }

    }
}
