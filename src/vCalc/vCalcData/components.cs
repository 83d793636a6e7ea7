/*
 * Keeps the current component as a DataRow whose typed properties read from it, while most setters
 * go through writeNow, which updates the row, saves the column to every connection in
 * table.vCalcComponentSqlConnections, may clear caches and may raise the static
 * componentChangedEvent. Most queries read from the first connection only, while saves and updates
 * loop over all of them. readEQL and readPipe keep per-gid caches that cacheReset clears after
 * edits, config changes and project changes. The remaining methods insert, rename, duplicate and
 * delete components with their eqlcurve children, build and filter a searchable list, and merge
 * used, flex, favorite and last-used components into one table.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;
using System.Globalization;
using System.Linq;
using vCalc.tabs;
using vCalc.helpers;

namespace vCalcData
{
    public class Components
    {
        /// <summary>
        /// Maps component_type codes to display strings passed through res.Str; keys 1 to 6 match
        /// the eComponentType values of the same names, and UnKnown (0) and Heater (7) have no
        /// entry.
        /// </summary>
        public static Dictionary<long, string> dComponentType = new Dictionary<long, string>() {
            {1,res.Str("EQL") }
            ,{2,res.Str("Curve") }
            ,{3,res.Str("Pipe") }
            ,{4,res.Str("Pump") }
            ,{5,res.Str("Fitting") }
            ,{6,res.Str("Flex Pipe") }
        };

        /// <summary>
        /// Same codes limited to 1 to 4, so fitting and flex pipe have no entry here.
        /// </summary>
        public static Dictionary<long, string> dPartType = new Dictionary<long, string>() {
            {1,res.Str("EQL") }
            ,{2,res.Str("Curve") }
            ,{3,res.Str("Pipe") }
            ,{4,res.Str("Pump") }
        };

        /// <summary>
        /// The current component. Every typed property below reads or writes this row, so it must
        /// be set through setRow, read or readAllMatchingMember before a property is used; with a
        /// null row they throw.
        /// </summary>
        public DataRow row;

        /// <summary>
        /// Filled by createList with every component joined to its category and member plus a
        /// search column; filter copies from it and leaves it unchanged.
        /// </summary>
        public DataTable dtAllList; // all components
        /// <summary>
        /// Rebuilt from dtAllList on each filter call, holding only rows whose search text contains
        /// every typed term.
        /// </summary>
        public DataTable dtFilteredList { get; set; } // filtered components
        public DataTable dtAllSchedules { get; set; }
        /// <summary>
        /// Holds whatever the last load put there: all components after read(), at most one row
        /// after read(gid), or one member's components after readAllMatchingMember.
        /// </summary>
        public DataTable dt { get; set; }

        /// <summary>
        /// Getters cast the column straight from row, so a DBNull value throws an
        /// InvalidCastException; setters go through writeNow, where a Name change is handed to
        /// rename instead of written to the row.
        /// </summary>
        public string Name
        {
            get { return (string)row["name"]; }
            set { writeNow("name", value); }
        }

        public string Owner
        {
            get { return (string)row["owner"]; }
            set { writeNow("owner", value); }
        }

        public string Notes
        {
            get { return (string)row["notes"]; }
            set { writeNow("notes", value); }
        }

        /// <summary>
        /// The setter writes the trimmed value only when validateShortHand agrees, which may first
        /// blank the same shorthand on another component or stop on a cancelled dialog.
        /// </summary>
        public string ShortName
        {
            get { return (string)row["short_name"]; }
            set { if (validateShortHand(value)) writeNow("short_name", value.Trim()); }
        }

        public long CheckValve
        {
            get { return (long)row["check_valve"]; }
            set { writeNow("check_valve", value);  }
        }

        /// <summary>
        /// After read the row holds the InchtoMm form of the stored number; writeNow saves MmToInch
        /// of a new value, so row and database keep different forms of the same distance.
        /// </summary>
        public double FlexMinDistance
        {
            get { return (double)row["flex_min_distance"]; }
            set { writeNow("flex_min_distance", value); }
        }

        /// <summary>
        /// Changes only the in-memory row, with no save, cache reset or event; read uses it to
        /// replace the stored value with its converted form.
        /// </summary>
        public double FlexMinDistanceNW
        {
            get { return (double)row["flex_min_distance"]; }
            set { row["flex_min_distance"] = value; }
        }

        /// <summary>
        /// Read-only; the gid is set once by insert and is the key for every update, save and
        /// delete.
        /// </summary>
        public string GID
        {
            get { return (string)row["gid"]; }
        }

        public string MemberGID
        {
            get { return (string)row["member_gid"]; }
            set { writeNow("member_gid", value); }
        }

        /// <summary>
        /// Matches the fitting_id that getComponentForFitting searches on together with a member
        /// gid.
        /// </summary>
        public long FitttingId
        {
            get { return (long)row["fitting_id"]; }
            set { writeNow("fitting_id", value); }
        }

        public long ComponentType
        {
            get { return (long)row["component_type"]; }
            set { writeNow("component_type", value); }
        }

        public long CFactor
        {
            get { return (long)row["cfactor"]; }
            set { writeNow("cfactor", value); }
        }

        public double Roughness
        {
            get { return (double)row["roughness"]; }
            set { writeNow("roughness", value); }
        }

        /// <summary>
        /// Like FlexMinDistanceNW it changes only the row; read uses it to put InchtoMm(roughness,
        /// false) in place of the stored value.
        /// </summary>
        public double RoughnessNW
        {
            get { return (double)row["roughness"]; }
            set { row["roughness"] = value; }
        }

        public long DryPipe
        {
            get { return (long)row["dry_pipe"]; }
            set { writeNow("dry_pipe", value); }
        }

        public delegate void componentChangedEventChangedEventDelegate(string actionName, string gid);
        /// <summary>
        /// Static, so one subscription hears every Components instance. The first argument is
        /// update, pipeChanged, insert, delete or duplicate; the second is the component gid,
        /// except for delete, which passes the member gid.
        /// </summary>
        public static event componentChangedEventChangedEventDelegate componentChangedEvent;

        /// <summary>
        /// The single write path for the setters. It returns at once when the row already holds an
        /// equal value, so nothing is saved and no event is raised. Otherwise the column name picks
        /// a branch: tech_data is validated, name goes to rename, and check_valve, short_name,
        /// flex_min_distance, cfactor and roughness update the row, clear caches, save and raise an
        /// event.
        /// </summary>
        public void writeNow(string index, object newVal)
        {
            if (row[index].Equals(newVal)) return;

            // Only an absolute http or https URL passes; anything else shows a message and leaves
            // row and database unchanged. A passing value goes on to the plain write at the end.
            if (index == "tech_data")
            {
                if (Uri.TryCreate(((string)newVal), UriKind.Absolute, out Uri uriResult)
                    && (uriResult.Scheme == Uri.UriSchemeHttp || uriResult.Scheme == Uri.UriSchemeHttps))
                {
                    // ok
                }
                else
                {
                    MsgBox.Show("Please enter a valid url");
                    return;
                }
            }
            else if (index == "name")
            {
                // rename checks the name, writes it and reloads the list, so the row is not set
                // here.
                rename(GID, (string)newVal, Owner);
                return;
            }
            else if (index == "check_valve" || index == "short_name")
            {
                row[index] = newVal;
                // The shorthand and check-valve flag are served by readEQL from eqlCache, so the
                // cache is cleared before they are read again.
                cacheReset();
                saveNow(index, newVal);
                componentChangedEvent?.Invoke("update", GID);
            }
            else if (index == "flex_min_distance")
            {
                row[index] = newVal;
                cacheReset();
                // The database gets MmToInch of the value, mirroring the InchtoMm applied on read;
                // the return keeps the unconverted number from reaching the plain write below.
                saveNow(index, BelsaVia.ConvertMetricImperial.MmToInch((double)newVal));
                componentChangedEvent?.Invoke("update", GID);
                return;
            }
            else if (index == "cfactor")
            {
                row[index] = newVal;
                cacheReset();
                saveNow(index, newVal);
                // pipeChanged is raised here because cfactor is part of the pipe data readPipe
                // caches.
                componentChangedEvent?.Invoke("pipeChanged", GID);
            }
            else if (index == "roughness")
            {
                row[index] = newVal;
                cacheReset();
                // Converted with the false flag, the same flag read passes to InchtoMm for
                // roughness, then the method returns before the plain write.
                saveNow(index, BelsaVia.ConvertMetricImperial.MmToInch((double)newVal,false));
                componentChangedEvent?.Invoke("pipeChanged", GID);
                return;
            }
            // The plain write for other columns, also reached after a tech_data value passes its
            // check; here caches are kept and no event is raised.
            row[index] = newVal;
            saveNow(index, newVal);
        }

        /// <summary>
        /// Table name joined into most SQL strings in this class.
        /// </summary>
        public readonly string TableName = "components";


        /// <summary>
        /// Values readEQL returns for one gid; the MinFlexLength default is always replaced by the
        /// constructor argument.
        /// </summary>
        private class SimpleEQLCache
        {
            public string Name = "";
            public double MinFlexLength = 2.0d;
            public long ComponentType;
            public bool HasCheckValve;
            public SimpleEQLCache(string name, long component, bool check, double flexLen)
            {
                Name = name;
                ComponentType = component;
                HasCheckValve = check;
                MinFlexLength = flexLen;
            }
        }

        /// <summary>
        /// Keyed by component gid; filled by readEQL and swapped for an empty dictionary by
        /// cacheReset.
        /// </summary>
        private Dictionary<String, SimpleEQLCache> eqlCache = new Dictionary<string, SimpleEQLCache>();

        /// <summary>
        /// Values readPipe returns for one pipe component at one size.
        /// </summary>
        public class PipeCacheData
        {
            public double Diameter;
            public double Roughness;
            public long CFactor;
            public string Name = "";

            public PipeCacheData(double diameter, double roughness, long cfactor,string name)
            {
                Diameter = diameter;
                Roughness = roughness;
                CFactor = cfactor;
                Name = name;
            }
        }

        /// <summary>
        /// Keyed by gid and size id joined with a colon, e.g. gid "abc" at size 4 gives "abc:4";
        /// replaced with an empty dictionary by cacheReset.
        /// </summary>
        public Dictionary<string, PipeCacheData> pipeCache = new Dictionary<string, PipeCacheData>();

        /// <summary>
        /// Both events are static, so each new instance adds its own handler and gets its caches
        /// cleared on config and project changes.
        /// </summary>
        public Components()
        {
            ProjectInformation.configChangedEvent += ProjectInformation_configChangedEvent;
            vCalc.helpers.fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            // A closing project skips the reset; every other action clears both caches.
            if (action == "close") return;
            cacheReset();
        }

        private void ProjectInformation_configChangedEvent(string configName)
        {
            cacheReset();
        }

        /// <summary>
        /// Record what readEQL last loaded; cacheReset clears them together with the dictionaries.
        /// </summary>
        static string lastNameEQL = "";
        static long lastComponentType = 0;
        static bool listCheckValve = false;
        static string lastGID = "";
        static double lastFlexLength = 0;

        /// <summary>
        /// The same for readPipe; lastPipeSizeId starts at -1 while the other numbers start at 0.
        /// </summary>
        static string lastPipeGID = "";
        static long lastPipeSizeId = -1;
        static double lastPipeDiameter = 0;
        static double lastPipeRough = 0;
        static long lastPipeCFactor = 0;
        static string lastPipeName = "";

        /// <summary>
        /// Makes r the current row; nothing is loaded or saved.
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
        /// An empty gid selects the first row, if there is one. Otherwise, when no gid matches, the
        /// first row is selected and the full list is kept.
        /// </summary>
        public void setRow(string gid)
        {
            if (gid == "")
            {
                if (dt.Rows.Count > 0) setRow(dt.Rows[0]);
                return;
            }
            // Each row becomes current in turn because GID reads from row; a match returns with
            // that row selected.
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (GID == gid) return;
            }
            // This is reached only when no row matched; the first row is selected and dt keeps all
            // its rows.
            if (dt.Rows.Count > 0) setRow(dt.Rows[0]);
        }
        /// <summary>
        /// Loads every component into a new dt and keeps the selection. The null check on the
        /// connection list throws before the try, so it is not swallowed; other failures are logged
        /// as fatal and give 0.
        /// </summary>
        public int read()
        {
            if (table.vCalcComponentSqlConnections == null)
                throw new System.Exception("components.read() table.vCalcComponentSqlConnections is null");

            // The current gid is taken before dt is replaced, so the same component can be
            // selected again in the new table.
            string gid = "";
            if (dt != null && dt.Rows.Count > 0)
            {
                gid = GID;
            }
            try
            {
                // Reads use only the first connection of the list.
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    // Two text columns, delete_image and add_image, carry config values into each
                    // row through the :del and :add parameters.
                    cmd.CommandText = "select *,:del as delete_image,:add as add_image from " + TableName;
                    cmd.Parameters.Add("add", System.Data.DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", System.Data.DbType.String).Value = configNameSpace.configCommon.delPng;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(r);
                    // component schedules are saved in english, need to convert to nw
                }
                // Each stored value is converted in place through the NW setters, which do not
                // save, so the database keeps its own form.
                foreach(DataRow r1 in dt.Rows)
                {
                    setRow(r1);
                    FlexMinDistanceNW = ConvertMetricImperial.InchtoMm(FlexMinDistance );
                    RoughnessNW = ConvertMetricImperial.InchtoMm(Roughness, false);
                }
                // Restores the earlier selection. An empty or vanished gid falls back to the first row.
                setRow(dt.Rows.Cast<DataRow>().Any(x => (string)x["gid"] == gid) ? gid : "");
                // Number of loaded rows; 0 also when the table is empty.
                return dt.Rows.Count;
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "components.cs read() " + e.Message);
                return 0;
            }
        }

        /// <summary>
        /// Replaces dt with a table of at most one row for gid and selects it. When nothing
        /// matches, dt is empty while row still points into the earlier table, so callers such as
        /// renameComponent test dt.Rows.Count.
        /// </summary>
        public int read(string gid)
        {
            // read a sinlge row
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select *,:del as delete_image,:add as add_image from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("add", System.Data.DbType.String).Value = configNameSpace.configCommon.addPng;
                    cmd.Parameters.Add("del", System.Data.DbType.String).Value = configNameSpace.configCommon.delPng;
                    cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                    dt = new DataTable();
                    SQLiteDataReader r = cmd.ExecuteReader();
                    dt.Load(r);
                }
                // The same conversion as read() applies, to this single row.
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                    // component schedules are saved in english, need to convert to nw
                    FlexMinDistanceNW = ConvertMetricImperial.InchtoMm(FlexMinDistance);
                    RoughnessNW = ConvertMetricImperial.InchtoMm(Roughness, false);
                }
                return dt.Rows.Count;
            }
            catch (System.Exception e)
            {
                log.warn(log.eApp.vCalc, "components.read() error:" + e.Message);

            }
            return 0;
        }

        /// <summary>
        /// Returns a component's display name, type, check-valve flag and converted flex distance,
        /// from eqlCache when present, else from the first connection. A found row returns 1 and is
        /// cached; a missing gid or a failed query returns 0 with empty name, zero type and length
        /// and false flag. Misses are not cached, so each such call queries again.
        /// </summary>
        public int readEQL(string gid, out string nameEQL, out long componentType, out bool bHasCheckvalve, out double minFlexLength )
        {
            if(eqlCache.ContainsKey(gid))
            {
                nameEQL = eqlCache[gid].Name;
                componentType = eqlCache[gid].ComponentType;
                bHasCheckvalve = eqlCache[gid].HasCheckValve;
                minFlexLength = eqlCache[gid].MinFlexLength;
                return 1;
            }
            // read a sinlge row
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select short_name,name,component_type,check_valve,flex_min_distance from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    if (dt.Rows.Count > 0)
                    {
                        DataRow r1 = dt.Rows[0];
                        // A non-empty shorthand wins: short_name "V1" with name "Valve one" gives
                        // "V1", while an empty short_name gives the name.
                        lastNameEQL = nameEQL= ((string)r1["short_name"]).Length > 0 ? (string)r1["short_name"] : (string)r1["name"];
                        lastComponentType = componentType = (long)r1["component_type"];
                        // Any nonzero stored value counts as a check valve.
                        listCheckValve = bHasCheckvalve = ((long)r1["check_valve"]) != 0 ? true : false;
                        // Converted with InchtoMm, the same form FlexMinDistance has after read.
                        lastFlexLength = minFlexLength = ConvertMetricImperial.InchtoMm((double)r1["flex_min_distance"]);
                        lastGID = gid;
                        eqlCache[gid] = new SimpleEQLCache(nameEQL, componentType, bHasCheckvalve, minFlexLength);
                        return 1;
                    }
                }
            }
            catch (System.Exception e)
            {
                log.warn(log.eApp.vCalc, "components.read() error:" + e.Message);
            }
            nameEQL = "";
            componentType = 0;
            bHasCheckvalve = false;
            minFlexLength = 0;
            return 0;
        }

        /// <summary>
        /// Values stored in component_type; 1 to 6 also key dComponentType.
        /// </summary>
        public enum eComponentType
        {
            UnKnown = 0,
            EQL = 1,
            Curve = 2,
            Pipe = 3,
            Pump = 4,
            Fitting = 5,
            FlexPipe = 6,
            Heater = 7,
        }

        /// <summary>
        /// Drops both caches and every last-read static. Called by writeNow, rename and the config
        /// and project events, so the next readEQL or readPipe goes back to the database.
        /// </summary>
        public void cacheReset()
        {
            // New dictionaries replace the old ones instead of clearing them in place.
            pipeCache = new Dictionary<string, Components.PipeCacheData>();
            eqlCache = new Dictionary<string, Components.SimpleEQLCache>();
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
        /// Returns diameter, roughness, cfactor and name for a pipe component at one size: diameter
        /// from table.eqlCurve.readEQL for gid and size, the rest from the component row. Gives 1
        /// on a cache hit or a load, and 0 with zeroed outputs when the gid is missing, is not a
        /// pipe or the query fails.
        /// </summary>
        public int readPipe(string gid, long sizeId,out double diameter, out double roughness, out long cfactor, out string pipename)
        {
            // The outputs are set first because out parameters must be assigned before the early
            // returns, including the non-pipe return below.
            diameter =
            roughness = 0;
            cfactor = 0;
            pipename = "";
            string key = gid + ":" + sizeId;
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
                DataTable dt = new DataTable();
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select component_type,cfactor,roughness,name from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    dt.Load(r);
                }
                if (dt.Rows.Count > 0)
                {
                    DataRow r = dt.Rows[0];
                    // Another type returns 0 without caching, so the type query repeats on each
                    // such call.
                    if ((long)r["component_type"] != (long)eComponentType.Pipe) return 0;
                    lastPipeCFactor = (long)r["cfactor"];
                    // Roughness is taken as stored, without the InchtoMm conversion that read
                    // applies to the row.
                    lastPipeRough =(double)r["roughness"];
                    lastPipeName = (string)r["name"];
                    lastPipeDiameter =table.eqlCurve.readEQL(gid, sizeId);
                    lastPipeGID = gid;
                    lastPipeSizeId = sizeId;

                    diameter = lastPipeDiameter;
                    roughness = lastPipeRough;
                    cfactor = lastPipeCFactor;
                    pipename = lastPipeName;
                    // Cached only after the type check and the diameter lookup succeed.
                    pipeCache[key] = new PipeCacheData(diameter, roughness, cfactor, pipename);
                    return 1;
                }
            }
            catch (System.Exception e)
            {
                log.warn(log.eApp.vCalc, "components.read() error:" + e.Message);
            }
            diameter = 0;
            roughness = 0;
            cfactor = 0;
            pipename = "";
            return 0;
        }

        /// <summary>
        /// Counts components named name inside member memgId; validName refuses a name when the
        /// count is above 0.
        /// </summary>
        private int read(string memgId, string name)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where name =:name and member_gid=:member_gid";
                cmd.Parameters.Add("name", System.Data.DbType.String).Value = name;
                cmd.Parameters.Add("member_gid", System.Data.DbType.String).Value = memgId;
                SQLiteDataReader r = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(r);
                return dt.Rows.Count;
            }
        }

        /// <summary>
        /// Replaces dt with every component of member mgId and selects the first; with no match row
        /// is left as it was.
        /// </summary>
        public void readAllMatchingMember(string mgId)
        {
            // The member gid passes through SqlUtils.fixText before being placed inside the
            // quotes.
            string sql = "select * from " + TableName + " where member_gid='" + SqlUtils.fixText(mgId) + "';";
            dt = SqlUtils.read(sql);
            if (dt.Rows.Count > 0) row = dt.Rows[0];
        }

        /// <summary>
        /// Returns components whose short_name equals sh; validateShortHand uses it to find a
        /// component already holding a shorthand.
        /// </summary>
        public DataTable readShortHand(string sh)
        {
            return SqlUtils.read(
                $"select * from {TableName} where short_name='{SqlUtils.fixText(sh)}';");
        }

        /// <summary>
        /// All pipe components ordered by name, from the first connection; exceptions are not
        /// caught here.
        /// </summary>
        public DataTable LoadPipeSchedules()
        {
            DataTable dt = null;
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where  component_type=:component_type order by name";
                // The enum value is bound as DbType.Int32 against the numeric component_type
                // column.
                cmd.Parameters.Add("component_type", System.Data.DbType.Int32).Value = Components.eComponentType.Pipe;
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            return dt;
        }
        /// <summary>
        /// The same query as LoadPipeSchedules, turned into a gid to name dictionary.
        /// </summary>
        public Dictionary<string, string> LoadPipeSchedulesD()
        {
            DataTable dt = null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where  component_type=:component_type order by name";
                cmd.Parameters.Add("component_type", System.Data.DbType.Int32).Value = Components.eComponentType.Pipe;
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            foreach (DataRow r in dt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name; // name is returned
            }
            return d;
        }

        /// <summary>
        /// Fitting components of the member whose gid is the project's FittingStandard, as gid to
        /// name.
        /// </summary>
        public Dictionary<string, string> LoadFittingsD()
        {
            DataTable dt = null;
            Dictionary<string, string> d = new Dictionary<string, string>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " where  component_type=:component_type " +
                    " AND  member_gid=:member_gid order by name";
                cmd.Parameters.Add("component_type", System.Data.DbType.Int32).Value = Components.eComponentType.Fitting;
                cmd.Parameters.Add("member_gid", System.Data.DbType.String).Value = table.projectInformation.FittingStandard;
                SQLiteDataReader r = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
            }
            foreach (DataRow r in dt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name; // name is returned
            }
            return d;
        }


        /// <summary>
        /// Each failure shows its own message before returning false, so callers simply return.
        /// </summary>
        private bool validName(string membergId, string newName)
        {
            // ensure  valid name and that the component does not already exist in the list
            if (newName.Trim() == "")
            {
                MsgBox.Show(res.Str("The component name may not be blank"));
                return false;
            }
            if (read(membergId, newName) > 0)
            {
                MsgBox.Show(String.Format(res.Str("The component name already exists (in this member/category). name={0}") , newName));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blanks short_name on every component in every connection that holds newVal, freeing it
        /// for the caller. A failing connection is logged and returns false, except the user
        /// connection when there are exactly two connections, where the loop goes on.
        /// </summary>
        private bool updateShortHand(string newVal)
        {
            foreach (SQLiteConnection connect in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(connect))
                    {
                        string sql = "update " + TableName + " set short_name ='' where short_name=:short_name";
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("short_name", System.Data.DbType.String).Value = newVal;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count != 2 || connect != table.vCalcUserComponentSqlConnection)
                    {
                        // do not report if the main library is pinned to the project library
                        // we are ok if some libraries do not have the category. 
                        log.fatal(log.eApp.vCalc, "Table  " + TableName + " delete error:" + e.Message);
                        // Returning here leaves later connections untouched.
                        return false;
                    }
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
        /// When the gid is the current row the answer comes from row without a query. Otherwise the
        /// first connection is asked; a missing gid throws at Rows[0] and, like any other failure,
        /// ends as false.
        /// </summary>
        internal bool isComponentType(string componentGID, eComponentType compType)
        {
            if (GID == componentGID) return ComponentType == (int)compType;
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select component_type from " + TableName + " where gid =:gid";
                    cmd.Parameters.Add("gid", System.Data.DbType.String).Value = componentGID;
                    SQLiteDataReader r = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    long nwComponentType = (long)dt.Rows[0]["component_type"];
                    return (nwComponentType == (long)compType);
                }
            }
            catch {} // in case the SQL fails - for example the libarary is deleted
            return false;
        }


        /// <summary>
        /// Decides whether a new shorthand may be written: an unchanged value passes, an empty one
        /// runs updateShortHand, a free one passes, and one held by another component needs OK in a
        /// dialog and a successful clear. False stops the ShortName setter from writing.
        /// </summary>
        private bool validateShortHand(string newVal)
        {
            newVal = newVal.Trim();
            // Compared after trimming; writeNow then sees an equal value and returns without
            // saving.
            if (newVal == ShortName)
                return true;
            if (newVal == "")
            {
                // An empty shorthand is passed to updateShortHand as "" and its result decides the
                // write.
                return updateShortHand(newVal);
            }
            DataTable dt = readShortHand(newVal);
            if (dt.Rows.Count > 0)
            {
                // someone has it
                DataRow r1 = dt.Rows[0];
                DialogResult d = MsgBox.Show(res.Str("The shorthand is being used by " + (string)r1["name"]) + Environment.NewLine + Environment.NewLine + res.Str("Tap Ok replace the shorthand. Tab Cancel let the short hand alone"), MessageBoxButtons.OKCancel, MessageBoxIcon.Asterisk);
                // Cancel or a failed clear returns false, so the other component keeps the
                // shorthand and this row is not changed.
                return ((d == DialogResult.OK) && updateShortHand(newVal));
            }
            return true;
        }

        /// <summary>
        /// Sends the row's main fields through update, which also reloads the list and raises
        /// update.
        /// </summary>
        public void save()
        {
            update(GID, MemberGID, Name, Owner, Notes, ShortName, Roughness, CFactor, CheckValve, FitttingId);
        }

        /// <summary>
        /// Writes one column for the current gid on every connection. The value is sent as text in
        /// the invariant culture, so 0.5 is saved as "0.5" whatever the user's locale. column is
        /// joined into the SQL text, so it must be a real column name. Errors are logged, except on
        /// the user connection when there are two, and never stop the loop.
        /// </summary>
        public void saveNow(string column, object value)
        {
            foreach (SQLiteConnection connect in table.vCalcComponentSqlConnections)
            // note some users are local and some are server
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(connect))
                    {
                        string sql = "update " + TableName + " set " + column + "=:val where gid =:gid;";
                        // Change-tracking SQL for this gid from SqlUtils runs in the same command.
                        sql += SqlUtils.updateChangeSql(TableName, GID);
                        cmd.CommandText = sql;
                         
                        cmd.Parameters.Add("val", System.Data.DbType.String).Value = string.Format(CultureInfo.InvariantCulture,"{0}",value);
                        cmd.Parameters.Add("gid", System.Data.DbType.String).Value = GID;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count != 2 || connect != table.vCalcUserComponentSqlConnection)
                    {
                        // do not report if the main library is pinned to the project library
                        // we are ok if some libraries do not have the category. 
                        log.fatal(log.eApp.vCalc, "Table " + TableName + " savenow error:" + e.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Writes name, member, notes, cfactor, check valve, fitting id and shorthand for gid on
        /// every connection, then reloads the list and raises update. owner feeds only the check
        /// that can stop the whole update.
        /// </summary>
        public void update(string gid, string membergId, string name, string owner, string notes, string shortHand,
            double roughness, long cfactor, long checkValve, long fittingId)
        {
            if (!table.VikingCorporateCheck(TableName, owner, false)) return;
            foreach (SQLiteConnection connect in table.vCalcComponentSqlConnections)
            {
                try
                {
                    using (SQLiteCommand cmd = new SQLiteCommand(connect))
                    {
                        string sql = "";
                        sql = "Update " + TableName + " set name =:name,member_gid =:member_gid,notes =:notes,"
                            + "cfactor =:cfactor,check_valve =:check_valve,fitting_id =:fitting_id,"
                            + "short_name =:short_name where gid =:gid";
                        // A second statement in the same command stores gid in the version table's
                        // components column.
                        sql += "; update version set " + TableName + " =:gid;";
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("name", System.Data.DbType.String).Value = name;
                        cmd.Parameters.Add("gid", System.Data.DbType.String).Value = gid;
                        cmd.Parameters.Add("member_gid", System.Data.DbType.String).Value = membergId;
                        cmd.Parameters.Add("notes", System.Data.DbType.String).Value = notes;
                        cmd.Parameters.Add("short_name", System.Data.DbType.String).Value = shortHand;
                        cmd.Parameters.Add("cfactor", System.Data.DbType.Int32).Value = cfactor;
                        cmd.Parameters.Add("check_valve", System.Data.DbType.Int32).Value = checkValve;
                        cmd.Parameters.Add("fitting_id", System.Data.DbType.Int32).Value = fittingId;
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception e)
                {
                    if (table.vCalcComponentSqlConnections.Count != 2 || connect != table.vCalcUserComponentSqlConnection)
                    {
                        // do not report if the main library is pinned to the project library
                        // we are ok if some libraries do not have the category. 
                        log.fatal(log.eApp.vCalc, "Table " + TableName + " Update error:" + e.Message);
                        // This return skips read and the event, so listeners are not told of a
                        // partial update.
                        return;
                    }
                }
            }
            read();
            componentChangedEvent?.Invoke("update", gid);
        }

        /// <summary>
        /// Creates a component under a new Guid gid, with the config's current owner, empty notes
        /// and shorthand, and flex_min_distance 2. Roughness is converted with MmToInch(..., false)
        /// and formatted in the invariant culture. The gid is returned whether or not the insert
        /// worked; with addChildren false the caller must add children and reload, as
        /// duplicateComponent does.
        /// </summary>
        public string insert(string membergId, string name, long componentType, double cfactor, double roughness, long checkValve,
            long fittingId, bool addChildren= true)
        {
            string gid = System.Guid.NewGuid().ToString();
            string SqlInsert = $@"Insert into {TableName}
                                (gid,name,member_gid,owner,notes,short_name,component_type,cfactor,roughness,check_valve,fitting_id,flex_min_distance) 
                                values ('{gid}','{SqlUtils.fixText(name)}','{SqlUtils.fixText(membergId)}',
                                '{configNameSpace.configHA.CurrentOwner}','','',{componentType},{cfactor},
                                {ConvertMetricImperial.MmToInch(roughness,false).ToString(CultureInfo.InvariantCulture)},{checkValve},{fittingId},2);";

            // A return of 0 is what this code takes as success; only then is the change recorded
            // and the children step reached.
            if (SqlUtils.execute(SqlInsert) == 0)
            {
                SqlUtils.updateChangeGid(TableName, gid);
                if (addChildren)
                {
                    // eqlCurve.insert gets the new gid and type; the list is then reloaded and
                    // insert raised.
                    table.eqlCurve.insert(gid, componentType);
                    read();
                    componentChangedEvent?.Invoke("insert", gid);
                }
            }
            return gid;
        }

        /// <summary>
        /// Renames gid after the owner check and validName, which checks against the current row's
        /// MemberGID. A failed owner check reloads the row from the database and raises update for
        /// the unchanged component.
        /// </summary>
        public void rename(string gid, string name, string owner)
        {
            if (!table.VikingCorporateCheck(TableName, owner, false))
            {
                read(gid);
                componentChangedEvent?.Invoke("update", gid);
                return;
            }
            if (!validName(MemberGID, name)) return;
            // Name and gid pass through SqlUtils.fixText before being placed inside quotes.
            string SqlUpdate = $"Update {TableName}  set name ='{SqlUtils.fixText(name)}' where gid ='{SqlUtils.fixText(gid)}';";
            if (SqlUtils.execute(SqlUpdate) == 0)
            { SqlUtils.updateChangeGid(TableName, gid); }
            cacheReset();
            // The list is reloaded and update raised only when something subscribes; without
            // listeners dt is not re-read.
            if (componentChangedEvent != null)
            {
                read();
                lastGID = "";
                componentChangedEvent("update", gid);
            }
        }

        /// <summary>
        /// Deletes the current component: its eqlcurve children first, then its row and map rows,
        /// mappings rows when that table exists, a deleted-gid record, references in table.pipes,
        /// and finally a reload. gid and member gid are copied first because read() changes the
        /// current row.
        /// </summary>
        public void delete()
        {

            string gid = GID;
            string membergId = MemberGID;

            // delete children
            table.eqlCurve.deleteChildrenOfComponent(gid);

            // delete record
            string sql = $@"delete from {TableName} where gid='{gid}';
                        delete from map where component_gid='{gid}';";

            // The mappings cleanup and the deleted-gid record happen only when the delete
            // statement returns 0.
            if (SqlUtils.execute(sql) == 0)
            {
                if (SqlUtils.Exists("mappings"))
                {
                    SqlUtils.executeScalar($"delete from mappings where component_gid='{gid}';");
                }
                SqlUtils.updateDeletedGid(gid, TableName, Owner, Name);
            }

            // cleanout schedule travel
            table.pipes?.deleteComponent(gid);

            lastGID = "";
            read();
            // delete passes the member gid, not the gid of the removed component.
            componentChangedEvent?.Invoke("delete", membergId);
        }

        /// <summary>
        /// Returns "" when validName fails; otherwise the new gid, created with zero cfactor,
        /// roughness, check valve and fitting id and with children added.
        /// </summary>
        public string addComponent(string memgId, string newName, long cType)
        {
            // add a new component.. the category - then the category members remains unchanged. 

            if (!validName(memgId, newName)) return "";
            return insert(memgId, newName, cType, 0, 0, 0, 0);
        }

        /// <summary>
        /// Removes every component of a member together with its eqlcurve rows and their curves,
        /// deepest first: curves, then each eqlcurve, then the component and its map rows. Each
        /// delete runs with its deleted-gid record in the same execute, using the current row's
        /// Owner. An exception ends the walk, keeps deletions already made and is logged.
        /// </summary>
        public void deleteChildrenOfMember(string membergId)
        {
            // delete children of a member gid - ie pipe material
            try
            {
                // read components of this member id
                string sql = $"SELECT gid, name FROM {TableName} WHERE member_gid = '{SqlUtils.fixText(membergId)}';";
                DataTable compTable = SqlUtils.read(sql);
                foreach (DataRow r in compTable.Rows)
                {
                    string gid = (string)r["gid"];
                    string name = (string)r["name"];

                    // delete curves & eq lengths in the eqlcurve table

                    // read eqlcurve children gids of this component
                    sql = $@"SELECT eqlcurve.gid, eqlcurve.eql, eqlcurve.size_id 
                        FROM eqlcurve 
                        WHERE eqlcurve.component_gid = '{gid}';";
                    DataTable eqlCurves = SqlUtils.read(sql);

                    foreach (DataRow r3 in eqlCurves.Rows)
                    {
                        string eqlGid = (string)r3["gid"];
                        double eql = (double)r3["eql"];
                        long sizeId = (long)r3["size_id"];

                        // read grandchildren curves of this eqlcurve (beware the gids are all "" when not defined) delete in curves table
                        sql = $"SELECT gid, x, y FROM curves WHERE eqlcurve_gid = '{eqlGid}';";
                        foreach (DataRow r4 in SqlUtils.read(sql).Rows)
                        {
                            string gidCurve = (string)r4["gid"];
                            double x = (double)r4["x"];
                            double y = (double)r4["y"];
                            // Label for the deleted-gid record, e.g. component "P" at size 3 with
                            // x 1.5 and y 20 gives "P size_id=3 x=1.50 y=20.00".
                            string oldName = $"{name} size_id={sizeId} x={x.ToString("F2")} y={y.ToString("F2")}";
                            SqlUtils.execute($@"DELETE FROM curves WHERE gid = '{gidCurve}';
                                    {SqlUtils.updateDeletedGidSql(gidCurve, "curves", Owner, oldName)}");
                        }

                        // delete the eqlcurve item now all sub curves are gone
                        SqlUtils.execute($@"DELETE FROM eqlcurve WHERE gid = '{eqlGid}';
                                    {SqlUtils.updateDeletedGidSql(eqlGid, "eqlcurve", Owner, $"{name} size_id={sizeId} eql={eql.ToString("F2")}")}");
                    }

                    SqlUtils.execute($@"DELETE FROM {TableName} WHERE gid = '{gid}';
                                      DELETE FROM map WHERE component_gid = '{gid}';
                                      {SqlUtils.updateDeletedGidSql(gid, TableName, Owner, name)}");
                }
            }
            catch (System.Exception e)
            {
                log.fatal(log.eApp.vCalc, "Table " + TableName + " deleteChildrenOfMember error:" + e.Message);
            }
        }

        /// <summary>
        /// Returns the current gid after calling rename, or "" when gid cannot be loaded; the gid
        /// is returned even if rename refuses the name.
        /// </summary>
        public string renameComponent(string gid, string newName)
        {
            if (gid != GID)
                // not likely but lets be safe
                read(gid);
            // After read(gid) dt holds only that row, so an empty dt means the gid is missing.
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(res.Str("The Component could not be found?. Component=") + Name);
                return "";
            }
            rename(GID, newName, Owner);
            return GID;
        }

        /// <summary>
        /// Copies currgId into member membergId under newName: the source is loaded with read(gid),
        /// inserted with addChildren false, duplicateEql is called with source and new gid, the
        /// list reloaded and duplicate raised. Returns the new gid, or "" when the name is refused
        /// or the source is missing.
        /// </summary>
        public string duplicateComponent(string currgId, string membergId, string newName)
        {
            if (!validName(membergId, newName)) return "";
            Cursor.Current = Cursors.WaitCursor;
            read(currgId);
            if (dt.Rows.Count == 0)
            {
                MsgBox.Show(res.Str("The Subcategory could not be found?. Subcategory=") + Name);
                return "";
            }
            // addChildren false skips eqlCurve.insert, the reload and the insert event inside
            // insert; the steps below do that work.
            string gid = insert(membergId, newName, ComponentType, CFactor, Roughness, CheckValve, FitttingId, false);
            table.eqlCurve.duplicateEql(currgId, gid);
            read();
            componentChangedEvent?.Invoke("duplicate", gid);
            Cursor.Current = Cursors.Default;
            return gid;
        }

        /// <summary>
        /// Builds dtAllList from the first connection: each component joined to its member and
        /// category, with search set to category, member and component names joined by " - ", e.g.
        /// "A - B - C". Inner joins leave out components without a matching member and category.
        /// dtFilteredList starts as a full copy.
        /// </summary>
        public void createList()
        {
            // create the search friedndly list
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " order by name";
                cmd.CommandText = "select components.* , category.name || ' - ' ||  category_members.name || ' - ' ||  components.name as search from "
                    + "category inner join category_members on category_members.category_gid = category.gid "
                    + "inner join components on components.member_gid = category_members.gid";

                SQLiteDataReader reader = cmd.ExecuteReader();
                dtAllList = new DataTable();
                dtAllList.Load(reader);
                dtFilteredList = dtAllList.Copy();
            }
        }

        /// <summary>
        /// Keeps in dtFilteredList only rows whose search text contains every space-separated term,
        /// ignoring case; e.g. "steel 40" keeps "Pipe - Steel - Sch 40" and drops "Pipe - Steel -
        /// Sch 80". Blank text leaves the full copy.
        /// </summary>
        public void filter(string text)
        {
            // produce the filtred list - this is applied to the dt property union dtSearchSchedule
            char[] delimiters = new char[] { ' ' };
            string[] sf = text.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            // A fresh copy each call, so an earlier filter never narrows the next one.
            dtFilteredList = dtAllList.Copy();
            if (sf.Length == 0) return;
            // setRow in the loop moves the current row; it is saved here and restored at the end.
            DataRow current = row;
            foreach (string sfLw in sf)
            {
                string sl = sfLw.ToLower();
                foreach (DataRow r in dtFilteredList.Rows)
                {
                    setRow(r);
                    if (!((string)r["search"]).ToLower().Contains(sl))
                    {
                        // Delete only marks the row, so the foreach over Rows keeps working;
                        // AcceptChanges below removes marked rows before the next term.
                        r.Delete();
                    }
                }
                dtFilteredList.AcceptChanges();
            }
            setRow(current);
        }

        /// <summary>
        /// Applies the current component to a pipe row with qty. Returns false when either row is
        /// null, when the flex prompt finds no valid flex component, or when it gives length 0;
        /// otherwise sets the quantity through table.pipes.setQtyIdx and returns true. Flex pipes
        /// with qty above 0 need a length prompt; qty 0 or less removes this gid's flex entries.
        /// </summary>
        public bool TryApplyCurrentComponentToPipe(DataRow pipeRow, long qty = 1, bool addToLastUsed = false)
        {
            // returns true when applied to pipe succefully   
            if (pipeRow == null || row == null) return false;
            // Gid and type are taken from the current row before table.pipes.setRow is called.
            string pipeGID = GID; // current selected sub category
            long compType = ComponentType;
            table.pipes.setRow(pipeRow);
            // The component is recorded before flex handling, so it is recorded even when the
            // prompt is cancelled.
            if (addToLastUsed) insertIntoLastUsed();
            if (compType == (long)Components.eComponentType.FlexPipe)
            {
                if (qty > 0)
                {
                    PromptForFlexLength w = new PromptForFlexLength(pipeGID);
                    if (!w.validFlexComponent) return false;  // no valid flex component defined for this project.. done
                    w.ShowDialog();
                    // A zero length counts as cancelled and nothing is applied.
                    if (w.flexlen == 0) return false;
                }
                else
                {
                    // A FlexGidLen shorter than 50 characters that holds this gid is cleared outright
                    // instead of being parsed.
                    if (table.pipes.FlexGidLen.Length < 50 && table.pipes.FlexGidLen.Contains(pipeGID)) table.pipes.FlexGidLen = "";
                    else
                    {
                        // qty becomes minus the number of removed entries; e.g. three pairs, two
                        // holding this gid, leave one pair and qty -2.
                        qty = 0;
                        string test = table.pipes.FlexGidLen;
                        string[] delimiters = new string[] { configNameSpace.configHA.pairSeperator };
                        List<string> listFlex = test.Split(delimiters, StringSplitOptions.RemoveEmptyEntries).ToList();
                        for (int i = listFlex.Count - 1; i >= 0; i--)
                        {
                            if (listFlex[i].Contains(pipeGID))
                            {
                                listFlex.RemoveAt(i); // dont' need the flex locations any more
                                qty = qty - 1;
                            }
                        }
                        table.pipes.FlexGidLen = string.Join(configNameSpace.configHA.pairSeperator, listFlex);
                    }
                }
            }
            table.pipes.setQtyIdx(qty, pipeGID, false, true);
            return true;
        }

        /// <summary>
        /// Puts the current gid at the front of the comma list in LastUsedComponents, drops its
        /// earlier copy and keeps at most 9 others, 10 in all. e.g. gid x with list "a,x,b" gives
        /// "x,a,b".
        /// </summary>
        public void insertIntoLastUsed()
        {
            string gid = GID;
            // Pipe and unknown types are not recorded; the type is read from table.components, not
            // from this instance.
            if (table.components.ComponentType == (long)eComponentType.Pipe || table.components.ComponentType == (long)eComponentType.UnKnown) return;
            string last = configNameSpace.configHA.LastUsedComponents;
            char[] delimiters = new char[] { ',' };
            string[] arrayLast = last.Split(delimiters, StringSplitOptions.RemoveEmptyEntries);
            string newList = gid;
            int cursize = 0;
            for (int i = 0; i < arrayLast.Length; i++)
            {
                if (arrayLast[i] == gid) continue;  // alread there ?
                // cursize is compared before it is incremented, so entries counted 0 to 8 are kept
                // and the tenth and later are skipped.
                if (cursize++ >= 9) continue;       // no more than 10
                newList = newList + "," + arrayLast[i];
            }
            configNameSpace.configHA.LastUsedComponents = newList;
        }

        /// <summary>
        /// Builds one table in display order: used components with their quantity, flex ones with
        /// quantity 1, then favorites and last-used ones with quantity 0 that are not yet listed.
        /// Each gets ord, qty, fav, qty_orig and fav_orig joined to its component row, plus image
        /// columns. Gids without a component row drop out of the join.
        /// </summary>
        public DataTable getCurrentFavoritesLastComponent(string currentComponentsQtys = "", string currentFlex = "")
        {
            DataTable dtUsed = new DataTable();

            // convert the space seperated comp.qty strings into arrays

            string[] usedListQty = currentComponentsQtys.Split(new string[] { configNameSpace.configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
            string[] usedListflex = currentFlex.Split(new string[] { configNameSpace.configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);

            // Entries split on qtyIdxSeperator; any entry that does not give exactly two parts is
            // skipped.
            string[] delimitersIdx = new string[] { configNameSpace.configHA.qtyIdxSeperator };
            char[] delimitersComma = new char[] { ',' };
            int i = 0;
            string SqlUnion = "";
            foreach (string s in usedListQty)
            {
                string[] used = s.Split(delimitersIdx, StringSplitOptions.RemoveEmptyEntries);
                // Used entries are qty then gid: qty 2 and gid G1 at position 0 add
                // ",(0,2,'G1','N',2,'N')". The qty text goes into the SQL without quotes, so it
                // must be numeric.
                if (used.Length == 2) SqlUnion = SqlUnion + ",(" + i++ + "," + used[0] + ",'" + SqlUtils.fixText(used[1]) + "','N'," + used[0] + ",'N')";
            }
            foreach (string s in usedListflex)
            {
                string[] used = s.Split(delimitersIdx, StringSplitOptions.RemoveEmptyEntries);
                // Flex entries are gid then a second part that is not used here; each becomes a
                // row with qty 1.
                if (used.Length == 2) SqlUnion = SqlUnion + ",(" + i++ + ",1,'" + SqlUtils.fixText(used[0]) + "','N',1,'N')";
            }

            foreach (string s in configNameSpace.configHA.FavoriteComponents.Split(delimitersComma, StringSplitOptions.RemoveEmptyEntries))
            {
                // The test is a substring search over the whole VALUES text, so a gid already
                // listed anywhere is not added again.
                if (!SqlUnion.Contains(s))
                {
                    SqlUnion = SqlUnion + ",(" + i++ + ",0 ,'" + SqlUtils.fixText(s) + "','N',0,'N')";
                }
            }

            foreach (string s in configNameSpace.configHA.LastUsedComponents.Split(delimitersComma, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!SqlUnion.Contains(s))
                {
                    SqlUnion = SqlUnion + ",(" + i++ + ",0 ,'" + SqlUtils.fixText(s) + "','N',0,'N')";
                }
            }

            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "WITH comp(ord,qty, gid,fav,qty_orig,fav_orig) AS (VALUES";
                    // Substring(1) drops the leading comma. With nothing listed the string is
                    // empty, Substring throws, and the catch returns an empty table.
                    cmd.CommandText += SqlUnion.Substring(1);
                    // Image fragments from config are appended into the select list between the
                    // component columns and fav_image.
                    cmd.CommandText += ") select co.ord,co.qty,co.fav,co.qty_orig,co.fav_orig, c.*" +
                        configNameSpace.configCommon.add_image + configNameSpace.configCommon.del_image + configNameSpace.configCommon.loc_image +
                        ", '' as fav_image from " + TableName + " c  JOIN" +
                        " comp co ON co.gid = c.gid ORDER BY co.ord;";

                    SQLiteDataReader r = cmd.ExecuteReader();
                    dtUsed = new DataTable();
                    dtUsed.Load(r);
                }
                foreach (DataRow r in dtUsed.Rows)
                {
                    string gid = (string)r["gid"];
                    // fav_image and fav follow whether FavoriteComponents contains the gid as a
                    // substring.
                    r["fav_image"] = configNameSpace.configHA.FavoriteComponents.Contains(gid) ? configNameSpace.configCommon.pinPng : configNameSpace.configCommon.unPinPng;
                    r["fav"] = configNameSpace.configHA.FavoriteComponents.Contains(gid) ? "Y" : "N";
                    r["fav_orig"] = r["fav"]; // this is original, do not change
                    r.EndEdit();
                }
            }
            catch (System.Exception e)
            {
                log.warn(log.eApp.vCalc, "components.read() error:" + e.Message);
            }
            return dtUsed;
        }


        /// <summary>
        /// Returns the name of the component owning an eqlcurve gid, or "" when none matches or the
        /// query fails.
        /// </summary>
        public string readComponentNameFromCurveGID(string curveGID)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = @"SELECT c.name FROM components c
                                            JOIN eqlcurve ec ON ec.component_gid = c.gid
                                            WHERE ec.gid = :curveGID";
                    cmd.Parameters.Add("curveGID", System.Data.DbType.String).Value = curveGID;
                    SQLiteDataReader reader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);
                    if (dt.Rows.Count == 0) return "";
                    return (string)dt.Rows[0]["name"];
                }
            }
            catch { } // in case the SQL fails - for example the libarary is deleted
            return "";
        }

        /// <summary>
        /// gid to name for favorites and last-used components only, since no used or flex strings
        /// are passed; with both lists empty the result is empty.
        /// </summary>
        public Dictionary<string, string> getCurrentFavoritesLastComponentD()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            DataTable dt = getCurrentFavoritesLastComponent();
            foreach (DataRow r in dt.Rows)
            {
                string name = (string)r["name"];
                string gid = (string)r["gid"];
                d[gid] = name; // name is returned
            }
            return d;
        }


        /// <summary>
        /// Finds the component with fittingId inside the given member; the first match fills both
        /// ref values. No match throws at Rows[0], which is caught, logged as fatal and leaves both
        /// values empty.
        /// </summary>
        public void getComponentForFitting(long fittingId, string fittingStandardMemberGid, ref string newName, ref string componentgId)
        {
            newName = "";
            componentgId = "";
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select name,gid from " + TableName + " where  member_gid=:member_gid and fitting_id=:fitting_id";
                cmd.Parameters.Add("member_gid", System.Data.DbType.String).Value = fittingStandardMemberGid;
                cmd.Parameters.Add("fitting_id", System.Data.DbType.Int32).Value = fittingId;
                SQLiteDataReader r = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(r);
                try
                {
                    newName = (string)dt.Rows[0]["name"];
                    componentgId = (string)dt.Rows[0]["gid"];
                }
                catch
                {
                    log.fatal(log.eApp.vCalc, "Component fitting is not defined properly or defined as Unknown." + Environment.NewLine +
                        "Open component manager, and browse to the component and fitting then change the 'Fitting Name'.");

                    newName = "";
                    componentgId = "";
                }
            }
        }

        /// <summary>
        /// Returns the gid of one component with exactly this name, or "" when none exists; with
        /// the same name in several members, LIMIT 1 returns just one of them.
        /// </summary>
        public string getComponentGidFromName(string componentName)
        {
            string sql = $"SELECT gid FROM components WHERE name = '{SqlUtils.fixText(componentName)}' LIMIT 1";
            object result = SqlUtils.executeScalar(sql);
            return result?.ToString() ?? "";
        }
    }
}
