/*
 * Holds the pipe size catalogue from the component database's sizes2 table and answers lookups by
 * size id or by measured diameter. read() loads every size into dt, ordered by the value of the
 * current unit system, and indexes the rows by id in sizeMap. getName, getValue and
 * getInternalDiameter go through setRow, which moves one shared current row that the column
 * properties then read, so read() must run before any lookup by id. The popup readers join
 * eqlcurve to list only the sizes that carry a positive eql for a component.
 * getSizeIdFromRevitDiameter matches diameters against dt and caches each result, hits and misses
 * alike, in diameterMap, which is emptied whenever the project or the mass system changes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;
using vCalc.helpers;

namespace vCalcData
{
    public class Sizes2
    {
        readonly string TableName = "sizes2";
        /// <summary>
        /// Current row shared by all the column properties; set by read(), setRow and, as a side
        /// effect, by getName.
        /// </summary>
        private DataRow row;
        public DataTable dt;
        /// <summary>
        /// Written by both readForPopup and readForPopupD, so it holds the result of whichever ran
        /// last.
        /// </summary>
        public DataTable dtNonZero;

        /// <summary>
        /// Rebuilt by read(); until then it is empty and every lookup by id fails.
        /// </summary>
        private Dictionary<long, DataRow> sizeMap = new Dictionary<long, DataRow>();
        /// <summary>
        /// Keys are diameters rounded to two decimals. An entry with SizeId -1 records a failed
        /// match, so repeated misses don't rescan dt.
        /// </summary>
        public Dictionary<double, diameterIdVal> diameterMap = new Dictionary<double, diameterIdVal>();
        /// <summary>
        /// Filled once, on the first getSch40 call.
        /// </summary>
        public Dictionary<long, double> sch40  = new Dictionary<long, double>();


        public DataTable dtSizeDiameter { get; set; }
        /// <summary>
        /// Each getter casts a column of the current row, so setRow or read() has to have
        /// positioned it first.
        /// </summary>
        public long Id { get { return (long)row["id"]; } }
        public string ImperialSizeDesc { get { return (string)row["imperial_desc"]; } }
        public string MetricSizeDesc { get { return (string)row["metric_desc"]; } }
        public double ImperialValue { get { return (double)row["imperial_val"]; } }
        public double MetricValue { get { return (double)row["metric_val"]; } }
        public double InternalDiameter { get { return (double)row["internal_diameter"]; } }
        public string Owner { get { return (string)row["owner"]; } }
        public Sizes2()
        {
            // Both handlers only clear diameterMap, so the next diameter lookup after a project or
            // unit-system change rescans dt instead of reusing cached matches.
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
        /// Returns false and leaves the current row untouched when the id is not in sizeMap.
        /// </summary>
        public bool setRow(long id)
        {
            // Reading Id needs a current row; before read() or setRow(DataRow) has set one, the
            // fast path is skipped.
            if (row != null && id == Id)
            {
                return true; // if the id is the same as the row we are already using enjoy a fast path
            }

            if (sizeMap.ContainsKey(id) == true)
            {
                row = sizeMap[id];
                return true;
            }
            return false;
        }

        /// <summary>
        /// Reads sizeMap directly, so unlike getName it does not move the current row.
        /// </summary>
        public bool tryGetName(long sizeId, out string desc)
        {
            DataRow r;
            if(sizeMap.TryGetValue(sizeId, out r) == false)
            {
                desc = res.Str("unknown");
                return false;
            }
            
            {
                // The unit system at call time picks the column, so the same id gives a millimetre
                // or an inch description.
                desc = (string)r[ConvertMetricImperial.isMetric ? "metric_desc" : "imperial_desc"];
                return true;
            }
        }

        // You could get the name of the millimetre sizes as in the default value in metric
        // or the names of the inch sizes as in the default value in imperial

        public string getName(long sizeId)
        {
            // A failed setRow leaves the current row where it was, and the localized "unknown"
            // text is returned.
            string r = res.Str("unknown");
            if(setRow(sizeId) == true)
            {
                r = ConvertMetricImperial.isMetric ? MetricSizeDesc : ImperialSizeDesc;
            }
            
            return r;
        }
        public double getValue(long sizeId)
        {
            
            // Relies on getName having moved the current row to sizeId; when the id is unknown it
            // returns 0 and no property is read.
            if (getName(sizeId) != res.Str("unknown"))
            {
               
                // For example, in metric mode this returns the row's metric_val; otherwise it
                // returns imperial_val.
                return (ConvertMetricImperial.isMetric == false)
                    ? ImperialValue
                    : MetricValue;
            }
            else return 0;
        }

        public double getInternalDiameter(long sizeId)
        {
            if (getName(sizeId) != res.Str("unknown"))
            {
                // Same positioning as getValue; internal_diameter is not converted for the unit
                // system.
                return InternalDiameter;
            }
            else return 0;
        }

        /// <summary>
        /// Returns the sizes that have a positive eql for the component and a positive value in the
        /// current unit system, sorted by that value.
        /// </summary>
        public DataView readForPopup(string componentgId)
        {
            try
            {
                using (SQLiteCommand sizes2Command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    sizes2Command.CommandText = "select * from eqlcurve join " + TableName + " on eqlcurve.size_id =  " + TableName + ".id where component_gid = :component_gid" + " and eql>0 and " + (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0") + " order by " + ((ConvertMetricImperial.isMetric) ? "metric_val" : "imperial_val");
                    sizes2Command.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    SQLiteDataReader pReader = sizes2Command.ExecuteReader();
                    dtNonZero = new DataTable();
                    dtNonZero.Load(pReader);
                }

                // An empty result shows a message box but still returns the empty view.
                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopup: No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vcalc, "readForPopup:No pipe sizes found for current schedule. ex:" + ex.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopup::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // If the query throws, this returns the view of an empty table.
            return (dtNonZero.DefaultView);
        }


        /// <summary>
        /// Same query as readForPopup, but the component filter is optional. With null, eqlcurve
        /// rows of every component qualify, and a size listed by several components collapses into
        /// one entry because the indexer overwrites rather than throws.
        /// </summary>
        public Dictionary<long, string> readForPopupD(string componentgId = null)
        {
            Dictionary<long,string> list = new Dictionary<long, string>();
            try
            {
                using (SQLiteCommand sizes2Command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    string s = "";
                    //pipes don' t have a component_gid
                    if (componentgId != null)
                    {
                        // The trailing "and" links this clause to the eql>0 condition that
                        // follows.
                        s = " component_gid = :component_gid and ";
                        sizes2Command.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    }
                    sizes2Command.CommandText = "select * from eqlcurve join " + TableName + " on eqlcurve.size_id =  " + TableName + ".id where " + s + " eql>0 and " + (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0") + " order by " + ((ConvertMetricImperial.isMetric) ? "metric_val" : "imperial_val");
                    SQLiteDataReader pReader = sizes2Command.ExecuteReader();
                    dtNonZero = new DataTable();
                    dtNonZero.Load(pReader);
                }

                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopupD:No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vcalc, "readForPopupD:No pipe sizes found for current schedule. ex:" + ex.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopupD::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            // Runs after the catch as well, so a failed query yields an empty dictionary.
            foreach (DataRow r in dtNonZero.Rows)
            {
                string displayName = ConvertMetricImperial.isMetric ? (string)r["metric_desc"] : (string)r["imperial_desc"];
                long sizeId = (long)r["size_id"];
                list[sizeId] = displayName;
            }
            return list;
        }

        /// <summary>
        /// Loads every size into dt and sizeMap, makes the first row current and returns the number
        /// of rows loaded.
        /// </summary>
        public int read()
        {
            if (table.vCalcUserComponentSqlConnection == null)
            {
                throw new Exception("Component database is not open");
            }

            // sizeMap is replaced before the query, so a table with no rows leaves it empty and
            // returns 0 without changing the current row.
            sizeMap = new Dictionary<long, DataRow>();
            using (SQLiteCommand sizes2Command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                sizes2Command.CommandText = "select * from " + TableName + " order by " + ((ConvertMetricImperial.isMetric) ? "metric_val" : "imperial_val");
                SQLiteDataReader pReader = sizes2Command.ExecuteReader();
                dt = new DataTable();
                dt.Load(pReader);
            }
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            foreach (DataRow r in dt.Rows)
            {
                sizeMap[(long)r["id"]] = r;
            }
            // The first row holds the smallest value in the current unit system, because of the
            // ORDER BY above.
            row = dt.Rows[0];
            return dt.Rows.Count;
        }
        public class diameterIdVal
        {
            public diameterIdVal(long sizeId, double val, long elementId)
            {
                SizeId = sizeId;
                Val = val;
                // For an elementId of zero or less, ElementId keeps its default of 0.
                if(elementId > 0)
                {
                    ElementId = elementId;
                }
            }
            public long SizeId { get; set; }
            public string Desc { get; set; }
            public double Val { get; set; }
            public long ElementId { get; set; }

        }

        /// <summary>
        /// Scans dt in its read() order, and the first row whose window contains the diameter wins.
        /// The window runs between map_max and imperial_val, widened by 0.01 at the imperial_val
        /// end. For example, imperial_val 2.0 and map_max 1.9 give the window [1.9, 2.01], which
        /// matches 1.95; map_max 2.2 instead gives [1.99, 2.2]. The comparison always uses
        /// imperial_val, whatever the unit system. dt must already have been loaded by read().
        /// </summary>
        public long getSizeIdFromRevitDiameter(double diameter, long elementId = 0)
        {
            // Only the cache key is rounded. For example, 2.004 and 1.996 both become 2.00 and
            // share one entry, while the scan compares the unrounded value.
            double diameterTrunc = Math.Round(diameter, 2);
            if(diameterMap.ContainsKey(diameterTrunc) == true)
            {
                return diameterMap[diameterTrunc].SizeId;
            }

            foreach (DataRow r in dt.Rows)
            {
                double rMax = (double)r["imperial_val"]- 0.01;
                double rMin = (double)r["map_max"];

                // Orders the two bounds so that the range test below runs from low to high in
                // either case.
                if (rMax > rMin) //make  well behaved comparison
                {
                    rMax = (double)r["imperial_val"] + 0.01;
                    if (diameter <= rMax && diameter >= rMin)
                    {
                        long sizeId = (long)r["id"];
                        diameterMap[diameterTrunc] = new diameterIdVal(sizeId, (double)r["imperial_val"], elementId);

                        return sizeId;
                    }

                }
                else
                {
                    if (diameter >= rMax && diameter <= rMin)
                    {
                        long sizeId = (long)r["id"];
                        diameterMap[diameterTrunc] = new diameterIdVal(sizeId, (double)r["imperial_val"], elementId);

                        return sizeId;
                    }
                }
            }

            // Records the miss with SizeId and Val both -1; unMappedDiametersExist reports it
            // until the cache is cleared.
            diameterMap[diameterTrunc] = new diameterIdVal(-1, -1, elementId);
            return (-1);
        }


        /// <summary>
        /// True when any diameter looked up since the last clear found no size.
        /// </summary>
        public bool unMappedDiametersExist
        {
            get
            {
                foreach(diameterIdVal r in diameterMap.Values)
                {
                    if(r.SizeId == -1)
                    {
                        return true;
                    }
                }
                return false;
            }
        }


        /// <summary>
        /// Lists every size for a component. Sizes with an eqlcurve row bring their eql and gid;
        /// the rest come from the UNION with eql 0 and an empty gid. Each row then gets a display
        /// text and a converted eql_value, and DisableRow is set when the corporate check fails.
        /// </summary>
        public DataView readAllSizes(string componentgId)
        {
            DataTable dtAllSize = new DataTable();

            // The check uses the component row currently selected in table.components, not
            // componentgId.
            bool collectionEntryIsCorporate = table.VikingCorporateCheck(table.components.TableName, table.components.Owner, true);

            string selectAllSizes = " select '' as size_text,0.0 as eql_value,s.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,gid,component_gid,eql,0 as DisableRow,0 as hideRow " +
                                    "  from sizes2 as s inner join eqlcurve as e on e.size_id=s.id where component_gid = :component_gid " +
                                    " union ALL select '' as size_text,0.0 as eql_value,sizes2.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,'' as gid,:component_gid as component_gid,0.0 as eql,0 as DisableRow,0 as hideRow " +
                                    "  from sizes2 where sizes2.id not in (select size_id from eqlcurve  where component_gid = :component_gid) " +
                                    " order by " + ((ConvertMetricImperial.isMetric) ? "metric_val" : "imperial_val");
            try
            {
                
                using (SQLiteCommand sizes2Command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    sizes2Command.CommandText = selectAllSizes;
                    sizes2Command.Parameters.Add("component_gid", DbType.String).Value = componentgId;

                    SQLiteDataReader reader = sizes2Command.ExecuteReader();
                    dtAllSize.Load(reader);
                }
                if (dtAllSize.Rows.Count== 0)
                {
                    MsgBox.Show(res.Str("readAllSizes:No pipe sizes found for current schedule. componentgId:" + componentgId), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    return (dtAllSize.DefaultView);
                }
                table.eqlCurve.read(componentgId);
                bool isPipe = table.components.isPipe(componentgId);

                foreach (DataRow r in dtAllSize.Rows)
                {
                    r["size_text"] = ConvertMetricImperial.isMetric ? (string)r["metric_desc"] : (string)r["imperial_desc"];
                    // Pipes convert eql with InchtoMm and other components with FtoM, both
                    // according to the current unit system.
                    r["eql_value"] = isPipe? ConvertMetricImperial.InchtoMm((double)r["eql"], false):ConvertMetricImperial.FtoM((double)r["eql"], false);
                    r["DisableRow"] = !collectionEntryIsCorporate;
                }
            }
            catch (Exception ex)
            {
                // After an exception the view still returns whatever rows had already been loaded,
                // some of which may already have been updated.
                log.fatal(log.eApp.vcalc, "readAllSizes:Error reading pipe sizes for current schedule. componentgId:" + componentgId+ " ex:" + ex.Message, true);
            }
            return (dtAllSize.DefaultView);
        }


        // Return the internal diameter of the respective sch40 pipe in Feet. Not necessarily the real i.d in the project. just the k-factor table
        public double getSch40(long sizeId=1)
        {
            // After the first call the cache answers every lookup without another query.
            if(sch40.Count == 0)
            {
                DataTable dtAllSize = new DataTable();
                using (SQLiteCommand sizes2Command = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    sizes2Command.CommandText = "select * from " + TableName ;
                    SQLiteDataReader reader = sizes2Command.ExecuteReader();
                    dtAllSize.Load(reader);
                }
                // With no rows, a placeholder entry 1→1 stops later calls from querying again.
                // This call returns 0, but a later getSch40(1) returns 1.
                if (dtAllSize.Rows.Count == 0)
                {
                    log.fatal(log.eApp.vcalc, ZenbeRel.res.Str("No sizes2 table"), true);
                    sch40.Add(1, 1);
                    return (0);
                }

                foreach (DataRow r in dtAllSize.Rows)
                {
                    double sch40Val = (double)r["internal_diameter"];

                    long sId = (long)r["id"];
                    sch40.Add(sId, sch40Val);

                }
            }

            if(sch40.ContainsKey(sizeId) == true)
            {
                return sch40[sizeId];
            }
            else
            {
                // A missing id of zero or less returns 0 without logging; a missing positive id is
                // logged first.
                if(sizeId > 0)
                    log.fatal(log.eApp.vcalc, string.Format(ZenbeRel.res.Str("Sch40 does not have an entry for size {0}. Please create this entry."), sizeId), true);
            }
            return 0;
        }

    }
}
