/*
 * Caches the rows of the sizes2 table from the first component database and answers lookups by
 * size id in metric or imperial form, following ConvertMetricImperial.isMetric. read must run
 * first: it fills dt and the id-to-row sizeMap, which the setRow, name and value lookups depend
 * on, and the diameter-matching method scans dt. Diameter matches are memoised in diameterMap.
 * Other methods join sizes with eqlcurve for one component to feed popups and grids. getSch40
 * keeps its own lazily loaded map from id to internal diameter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows.Documents;
using System.Windows.Forms;
using vCalc.helpers;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    public class Sizes2
    {
        /// <summary>
        /// Holds one memoised diameter match. SizeId is the matched sizes2 id, or -1 when no row
        /// matched, and Val is that row's imperial value. ElementId keeps its default 0 unless a
        /// positive id is passed.
        /// </summary>
        public class diameterIdVal
        {
            public diameterIdVal(long sizeId, double val, long elementId)
            { 
                SizeId = sizeId;    
                Val = val;  
                if (elementId > 0) ElementId = elementId;
            }

            public long SizeId { get; set; }
            public string Desc { get; set; }
            public double Val { get; set; }
            public long ElementId { get; set; }
        }

        /// <summary>
        /// This is the current row that the Id, description and value properties read. It stays
        /// null until setRow or a non-empty read sets it, so those properties throw before then.
        /// </summary>
        private DataRow row;

        public long Id { get { return (long)row["id"]; } }
        public string ImperialSizeDesc { get { return (string)row["imperial_desc"]; } }
        public string MetricSizeDesc { get { return (string)row["metric_desc"]; } }
        public double ImperialValue { get { return (double)row["imperial_val"]; } }
        public double MetricValue { get { return (double)row["metric_val"]; } }
        public double InternalDiameter { get { return (double)row["internal_diameter"]; } }
        public string Owner { get { return (string)row["owner"]; } }


        /// <summary>
        /// True once any diameter since the last clear fell outside every row's range.
        /// </summary>
        public bool unMappedDiametersExist
        {
            get
            {
                foreach(diameterIdVal v in diameterMap.Values)
                {
                    if (v.SizeId == -1) return true; 
                }

                return false;
            }
        }

        private readonly string TableName = "sizes2";

        /// <summary>
        /// Maps each sizes2 id to its row in dt. Every read rebuilds it, so the lookups only see
        /// the most recent load.
        /// </summary>
        private Dictionary<long, DataRow> sizeMap = new Dictionary<long, DataRow>();
        public DataTable dt;
        public DataTable dtNonZero;
        public DataTable dtSizeDiameter { get; set; }

        /// <summary>
        /// The key is the input diameter rounded to two decimals. The map holds both hits and -1
        /// misses, so a repeated diameter skips the scan of dt.
        /// </summary>
        public Dictionary<double, diameterIdVal> diameterMap = new Dictionary<double, diameterIdVal>();

        /// <summary>
        /// Filled once by getSch40 and never cleared, unlike diameterMap.
        /// </summary>
        public Dictionary<long, double> sch40 = new Dictionary<long, double>();

        /// <summary>
        /// Subscribes to both static events for the instance's lifetime. Either event empties
        /// diameterMap, so later diameter lookups scan dt again.
        /// </summary>
        public Sizes2()
        {
            ConvertMetricImperial.massSystemChangedEvent += Pipes_massSystemChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            diameterMap.Clear();
        }

        private void Pipes_massSystemChangedEvent(long newMassSystem)
        {
            diameterMap.Clear();
        }

        public void setRow(DataRow r)
        {
            row = r; 
        }

        /// <summary>
        /// Returns false and leaves the current row unchanged when the id is not in sizeMap. Id
        /// reads the current row, so the fast path is skipped while no row is set.
        /// </summary>
        public bool setRow(long id)
        {
            if (row != null && id == Id) return true; 

            if(sizeMap.ContainsKey(id))
            {
                row = sizeMap[id]; 
                return true; 
            }
            return false; 
        }

        /// <summary>
        /// Reads sizeMap directly and does not move the current row, unlike getName. An unknown id
        /// yields the localized "unknown" text and false.
        /// </summary>
        public bool tryGetName(long sizeId, out string desc)
        {
            DataRow r; 
            if(!sizeMap.TryGetValue(sizeId, out r))
            {
                desc = res.Str("unknown"); 
                return false; 
            }
            desc = (string)r[ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc"]; 
            return true; 
        }

        /// <summary>
        /// Moves the current row to sizeId as a side effect. getValue and getInternalDiameter rely
        /// on this to read the right row right after calling it.
        /// </summary>
        public string getName(long sizeId)
        {
            string name = res.Str("unknown"); 
            if(setRow(sizeId))
            {
                name = ConvertMetricImperial.isMetric ? MetricSizeDesc : ImperialSizeDesc; 
            }

            return name; 
        }

        /// <summary>
        /// Returns the value that matches the current unit system, or 0 for an id that is not in
        /// sizeMap.
        /// </summary>
        public double getValue(long sizeId)
        {
            string name = getName(sizeId); 
            if(name != res.Str("unknown"))
            {
                return ConvertMetricImperial.isMetric ? MetricValue : ImperialValue; 
            }
            return 0; 
        }

        public double getInternalDiameter(long sizeId)
        { 
            string name = getName(sizeId); 
            if (name != res.Str("unknown"))
            {
                return InternalDiameter;
            }
            return 0;
        }

        /// <summary>
        /// The result replaces dtNonZero, which readForPopupD also overwrites. An empty result
        /// shows an information box but still returns the empty view. Only rows with eql above 0
        /// and a positive value in the current unit system are kept, sorted by that value.
        /// </summary>
        public DataView readForPopup(string componentgId)
        {
            
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    {
                        //if for some reason the size row is deleted and the eqlcurve row is not match them up first to avoid invaild rows to display
                        cmd.CommandText = "select * " + "from eqlcurve join " + TableName +
                                          $" on eqlcurve.size_id =  {TableName}.id" + " where component_gid = :component_gid and eql>0" + (ConvertMetricImperial.isMetric ? " and metric_val>0 " : " and imperial_val>0") +
                                          " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                        // The component id is bound as a parameter. Only the unit-dependent column
                        // names are concatenated into the SQL.
                        cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                        SQLiteDataReader sqReader = cmd.ExecuteReader();
                        dtNonZero = new DataTable();
                        dtNonZero.Load(sqReader);
                    }
                    
                }

                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopup: No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information); 
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged with the exception message, dtNonZero is reset to an empty
                // table, and the user sees the same message as in the empty case.
                log.fatal(log.eApp.Engine, "readForPopup:No pipe sizes found for current schedule. ex:" + ex.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopup::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information); 
            }

            // When the query throws, this returns the view of an empty table.
            return dtNonZero.DefaultView; 
        }
        /// <summary>
        /// Runs the same query as readForPopup, but a null componentgId drops the component filter,
        /// so eqlcurve rows of every component qualify. The rows are then turned into a map from
        /// size id to description in the current unit system.
        /// </summary>
        public Dictionary<long, string> readForPopupD(string componentgId)
        {
            Dictionary<long,string> items = new Dictionary<long, string>();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    {
                        //if for some reason the size row is deleted and the eqlcurve row is not match them up first to avoid invaild rows to display
                        string strComp = "";
                        if (componentgId is not null)
                        {
                            strComp = " component_gid = :component_gid" + " and ";
                            cmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                        }

                        cmd.CommandText = "select * " + "from eqlcurve join " + TableName +
                                          $" on eqlcurve.size_id =  {TableName}.id" + " where " + strComp + " eql>0" + (ConvertMetricImperial.isMetric ? " and metric_val>0 " : " and imperial_val>0") +
                                          " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                        SQLiteDataReader sqReader = cmd.ExecuteReader();
                        dtNonZero = new DataTable();
                        dtNonZero.Load(sqReader);
                    }

                }

                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopupD:No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Engine, "readForPopupD:No pipe sizes found for current schedule. ex:" + ex.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopupD::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }

            // Runs even after a caught failure, when dtNonZero is an empty table.
            foreach(DataRow r in dtNonZero.Rows)
            {
                string v = ConvertMetricImperial.isMetric ? (string)r["metric_desc"] : (string)r["imperial_desc"];
                long k = (long)r["size_id"];
                // Uses indexer assignment rather than Add. Without the component filter the same
                // size_id can appear once per component, and the last row wins instead of
                // throwing.
                items[k] = v; 
            }
            return items;
        }

        /// <summary>
        /// Table must be opened before reading
        /// </summary>
        /// <returns>number of rows read</returns>
        public int read()
        {
            // Throws before sizeMap is touched, so a failed call keeps the previous cache and
            // current row.
            if (table.vCalcUserComponentSqlConnection is null)
            {
                Exception e1 = new Exception("Component database is not open");
                throw e1;
            }

            // sizeMap is replaced before the query. If sizes2 is empty, the method returns 0 with
            // an empty map while row still points into the previous table.
            sizeMap = new Dictionary<long, DataRow>();
            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * " + "from " + TableName +
                                      " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                SQLiteDataReader sqReader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqReader);
            }
      
            if (dt.Rows.Count == 0)
            {
                return 0; 
            }

            // build dictionary 
            foreach (DataRow r in dt.Rows)
            {
                sizeMap[(long)r["id"]] = r;
            }

            // Defaults the current row to the first row. Because of the order by, that is the
            // smallest size in the current unit system.
            row = dt.Rows[0];
            return dt.Rows.Count;
        }

        /// <summary>
        /// Matches a diameter to a sizes2 row using imperial_val and map_max, and memoises the
        /// outcome in diameterMap. Rows are tried in dt order, which read sorts by the current
        /// unit's value, and the first row that matches wins. dt must already be filled by read.
        /// </summary>
        public long getSizeIdFromRevitDiameter(double diameter, long elementId = 0L)
        {
            // Rounding only forms the cache key, while the range tests use the unrounded diameter.
            // For example, 1.004 and 0.996 both key to 1.0, so whichever comes first decides the
            // cached id for both.
            double diameterIn = (Math.Round(diameter, 2));

            if (diameterMap.ContainsKey(diameterIn))
            {
                return diameterMap[diameterIn].SizeId; 
            }

            foreach (DataRow r in dt.Rows)
            {
                // In the normal case a row accepts diameters from 0.01 below imperial_val up to
                // map_max. For example, imperial_val 2 with map_max 2.4 gives the range 1.99 to
                // 2.4, so 2.2 maps to that row.
                double minVal = (double)r["imperial_val"] - 0.01;
                double maxVal = (double)r["map_max"];

                // When map_max is below imperial_val minus 0.01, the range flips to run from
                // map_max up to 0.01 above imperial_val. For example, imperial_val 2 with map_max
                // 1.8 accepts 1.8 to 2.01. continue then skips the normal test for that row.
                if(minVal > maxVal)
                {
                    minVal = (double)r["imperial_val"] + 0.01; 
                    if(diameter <=minVal && diameter>=maxVal)
                    {
                        long sizeId = (long)r["id"];
                        diameterMap[diameterIn] = new diameterIdVal(sizeId, (double)r["imperial_val"],elementId); 
                        return sizeId; 
                    }
                    else continue; 
                }

                if (diameter>= minVal && diameter <= maxVal)
                {
                    long sizeId = (long)r["id"];
                    diameterMap[diameterIn] = new diameterIdVal(sizeId, (double)r["imperial_val"],elementId);
                    return sizeId; 
                }
            }

            // When no row matched, -1 is cached for this key. unMappedDiametersExist then reports
            // it, and the same diameter returns -1 without another scan.
            diameterMap[diameterIn] = new diameterIdVal(-1, -1, elementId); // indicates error

            return -1; 
        }

        /// <summary>
        /// Lists every size for one component. Sizes that have an eqlcurve row for it carry their
        /// gid and eql, and the union adds all other sizes with an empty gid and eql 0. It works on
        /// its own local table, not on the dt field. size_text, eql_value and DisableRow are filled
        /// in afterwards for display.
        /// </summary>
        public DataView readAllSizes(string componentgId)
        {
            DataTable dt = new DataTable(); 
            // DisableRow is set to the negation of this result, so every row is disabled when the
            // check on the current components row fails.
            bool bZenvizoComponent = table.ZenvizoCorporateCheck(table.components.TableName, table.components.Owner, true); 
            string cmd =
                // get all existing eqlcurve rows. including when size deleted eqlcurve row should also deleted but if for some reason the size row is deleted and the eqlcurve row still existing use the sizes2.id as ID
                " select '' as size_text,0.0 as eql_value,s.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,gid,component_gid,eql,0 as DisableRow,0 as hideRow   from sizes2 as s inner join eqlcurve as e on e.size_id=s.id where component_gid = :component_gid " +
                " union ALL " +
                " select '' as size_text,0.0 as eql_value,sizes2.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,'' as gid,:component_gid as component_gid,0.0 as eql,0 as DisableRow,0 as hideRow   from sizes2 where sizes2.id not in (select size_id from eqlcurve  where component_gid = :component_gid) " +
                "  order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");

            try
            {
                using (SQLiteCommand sqCmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    sqCmd.CommandText = cmd; 
                    sqCmd.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    SQLiteDataReader sqReader = sqCmd.ExecuteReader();
                    dt.Load(sqReader);
                }

                if (dt.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readAllSizes:No pipe sizes found for current schedule. componentgId:" + componentgId),
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // Refreshes table.eqlCurve for this component before conversion. The loop
                    // below reads eql only from the joined rows.
                    table.eqlCurve.read(componentgId);

                    bool isPipe = table.components.isPipe(componentgId); 
                    foreach (DataRow r in dt.Rows)
                    {
                        r["size_text"] = (ConvertMetricImperial.isMetric ? (string)r["metric_desc"] : (string)r["imperial_desc"]);
                        double val = (double)r["eql"]; 
                        // Pipe components go through the inch-to-millimetre conversion and all
                        // other components through the foot-to-metre one.
                        r["eql_value"] = isPipe ? ConvertMetricImperial.InchtoMm(val, false) : ConvertMetricImperial.FtoM(val, false);
                        r["DisableRow"] = !bZenvizoComponent; 
                    }
                }
               
            }
            catch (Exception e)
            {
                // Errors are only logged, and the method still returns the view of its local
                // table.
                log.fatal(log.eApp.Engine, "readAllSizes:Error reading pipe sizes for current schedule. componentgId:" + componentgId  + " ex:" + e.Message, true);
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// Internal diameter of the given size, read from the sizes table on first use
        /// </summary>
        /// <param name="sizeId"></param>
        /// <returns>internal diameter, 0 if the size is unknown</returns>
        public double getSch40(long sizeId = 1)
        {
            // The map loads only on a call that finds it empty, so later changes to sizes2 are not
            // picked up.
            if(sch40.Count == 0)
            {
                DataTable dt = new DataTable();
                using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    cmd.CommandText = "select * " + "from " + TableName;
                    SQLiteDataReader sqReader = cmd.ExecuteReader();
                    dt.Load(sqReader);
                }
                

                if (dt.Rows.Count == 0)
                {
                    log.fatal(log.eApp.Engine, res.Str("No sizes2 table"), true); 
                    // If sizes2 has no rows, a single entry mapping 1 to 1 is added so the map is
                    // no longer empty and later calls skip the reload. This first call returns 0,
                    // and later calls for id 1 return 1.
                    sch40.Add(1, 1);
                    return 0;
                }

                foreach (DataRow r in dt.Rows)
                {
                    double val = (double)r["internal_diameter"];
                    long sizeId1 = (long)r["id"];
                    sch40.Add(sizeId1, val);
                }
            }

            // An unknown id above zero is logged as fatal. Zero or negative ids, such as the -1
            // from a failed diameter match, return 0 silently.
            if(sch40.ContainsKey(sizeId))
            {
                return sch40[sizeId]; 
            }
            else if (sizeId > 0)
            { 
                log.fatal(log.eApp.Engine, String.Format(res.Str("Sch40 does not have an entry for size {0}. Please create this entry."), sizeId), true);
            }

            return 0; 
        }   

    }
}
