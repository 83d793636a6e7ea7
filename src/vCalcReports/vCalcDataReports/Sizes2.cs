using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Windows;
using System.Windows.Forms;

using BelsaVia;
using ZenbeRel;
using System.Numerics;

namespace vCalcDataReports
{
    /// <summary>
    /// retrieve data for sizes2 database table
    /// </summary>
    public class Sizes2
    {
        /// <summary>
        /// Table name is concatenated into every query in this class, so it must stay a fixed
        /// identifier and never come from input.
        /// </summary>
        private readonly string TableName = "sizes2";

        public DataTable dtNonZero;
        public DataTable dt;

        public DataTable dtSizeDiameter
        {
            get; set;
        }

        private DataRow row = null;

        /// <summary>
        /// Built by read(): maps sizes2.id to its row so setRow(long) avoids a table scan; empty
        /// until read() has run.
        /// </summary>
        private Dictionary<long, DataRow> sizeMap = new Dictionary<long, DataRow>();

        /// <summary>
        /// One cached result of getSizeIdFromRevitDiameter. SizeId and Val are -1 when no size
        /// matched the diameter.
        /// </summary>
        public class diameterIdVal
        {
            public diameterIdVal(long sizeId, double val, long elementId)
            {
                SizeId = sizeId;
                Val = val;
                // ElementId stays at its default of 0 unless a positive id is given.
                if (elementId > 0)
                {
                    ElementId = elementId;
                }
            }

            public long SizeId
            {
                get; set;
            }
            public string Desc
            {
                get; set;
            }

            public double Val
            {
                get; set;
            }

            public long ElementId
            {
                get; set;
            }
        }

        /// <summary>
        /// set private variable, row, to the given row.
        /// </summary>
        /// <param name="r">the row to use</param>
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// if index is valid, set private variable, row.
        /// </summary>
        /// <param name="id">the sizes2.id of the row</param>
        public bool setRow(long id)
        {
            // Compares against the current row first; this reads row["id"], so it throws if no row
            // has been set yet.
            if (id == Id)
            {
                return true;
            }
            // Looking up an id that is not in sizeMap leaves the current row unchanged and returns
            // false.
            if (sizeMap.ContainsKey(id))
            {
                row = sizeMap[id];
                return true;
            }
            else
            {
                return false;
            }
        }

        public long Id
        {
            // The getters below cast columns directly, so they throw if row is null or a column
            // holds DBNull.
            get { return (long)row["id"]; }
        }
        public string ImperialSizeDesc
        {
            get { return (string)row["imperial_desc"]; }
        }

        public string MetricSizeDesc
        {
            get { return (string)row["metric_desc"]; }
        }

        public double ImperialValue
        {
            get { return (double)row["imperial_val"]; }
        }

        public double MetricValue
        {
            get { return (double)row["metric_val"]; }
        }

        public double InternalDiameter
        {
            get { return (double)row["internal_diameter"]; }
        }

        public string Owner
        {
            get { return (string)row["owner"]; }
        }

        public Dictionary<double, diameterIdVal> diameterMap = new Dictionary<double, diameterIdVal>();

        /// <summary>
        /// determines if there is a diameter with no matching size (SizeId == -1). If there is, then the project is very likely
        /// to be bad.
        /// </summary>
        public bool unMappedDiametersExist
        {
            get
            {
                // Any single unmatched diameter makes this true; the map is never cleared by this
                // class.
                foreach (diameterIdVal d in diameterMap.Values)
                {
                    if (d.SizeId == -1)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Key=sizes2.id, val=sizes2.internal_diameter
        /// </summary>
        public Dictionary<long, double> sch40 = new Dictionary<long, double>();

        /// <summary>
        /// used to setup values for popup. Reads the sizes with a non zero equivalent length
        /// for the given component.
        /// </summary>
        /// <param name="componentgId"></param>
        /// <returns></returns>
        public DataView readForPopup(string componentgId)
        {
            try
            {


                // The component id is bound as a parameter, while the unit column and sort order
                // are chosen from isMetric.
                using (SQLiteCommand c = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    c.CommandText = "select * from eqlcurve join " + TableName
                        + " on eqlcurve.size_id =  " + TableName
                        + ".id where component_gid = :component_gid and eql>0 and "
                        + (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0")
                        + " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                    c.Parameters.Add("component_gid", DbType.String).Value = componentgId;

                    SQLiteDataReader sq = c.ExecuteReader();
                    dtNonZero = new DataTable();
                    dtNonZero.Load(sq);


                }
                // An empty result only shows a message; the empty view is still returned.
                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopup: No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.REPORTS, "readForPopup:No pipe sizes found for current schedule. ex:" + e.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopup::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // If the query throws, dtNonZero is replaced by an empty table, so an empty view is
            // returned.
            return dtNonZero.DefaultView;
        }
        /// <summary>
        /// used to setup values for popup. Returns the sizes with a non zero equivalent length,
        /// for the given component or for all components if componentgId is null.
        /// </summary>
        /// <param name="componentgId"></param>
        /// <returns></returns>
        public Dictionary<long, string> readForPopupD(string componentgId)
        {
            Dictionary<long, string> d = new Dictionary<long, string>();
            try
            {
                using (SQLiteCommand c = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    string gidSearch = "";
                    // A null component id drops the filter, so sizes with a non-zero eql for any
                    // component are returned.
                    if (componentgId != null)
                    {
                        gidSearch = " component_gid = :component_gid and ";
                        c.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    }
                    c.CommandText = "select * from eqlcurve join " + TableName
                        + " on eqlcurve.size_id =  " + TableName
                        + ".id where " + gidSearch + " eql>0 and "
                        + (ConvertMetricImperial.isMetric ? " metric_val>0 " : " imperial_val>0")
                        + " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val"); // Important to use OrderBy("metric_val") if SI

                    SQLiteDataReader sq = c.ExecuteReader();
                    dtNonZero = new DataTable();
                    dtNonZero.Load(sq);
                }
                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readForPopupD:No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.REPORTS, "readForPopupD:No pipe sizes found for current schedule. ex:" + e.Message, false);
                dtNonZero = new DataTable();
                MsgBox.Show(res.Str("readForPopupD::No pipe sizes found for current schedule."), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            // After a failed query dtNonZero is empty, so an empty dictionary is returned.
            foreach (DataRow r in dtNonZero.Rows)
            {
                string sDesc = ConvertMetricImperial.isMetric ? (string)r["metric_desc"]
                    : (string)r["imperial_desc"];
                long l = (long)r["size_id"];
                // Later rows overwrite earlier ones with the same size_id, so a size shared by
                // several components appears once.
                d[l] = sDesc;
            }
            return d;
        }

        /// <summary>
        /// return value=number of rows read. NOTE: this function only
        /// uses the metric/imperial bool. It will return EVERYTHING in the database.
        /// </summary>
        public int read()
        {

            if (table.vCalcUserComponentSqlConnection == null)
            {
                table.openComponent();
            }
            // Replaced before the query so ids from an earlier read do not survive into the new
            // table.
            sizeMap = new Dictionary<long, DataRow>();

            using (SQLiteCommand c = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                c.CommandText = "select * from " + TableName + " order by "

                    + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                SQLiteDataReader sq = c.ExecuteReader();
                dt = new DataTable();
                dt.Load(sq);
            }
            // On an empty table, row keeps its old value and sizeMap stays empty.
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            foreach (DataRow r in dt.Rows)
            {
                sizeMap[(long)r["id"]] = r;
            }
            // The first row in unit order becomes current, so Id and the other getters work
            // straight after read().
            row = dt.Rows[0];
            return dt.Rows.Count;
        }

        /// <summary>
        /// this returns the sizes2.id for the best matching pipe in the database. Since revits sizes arent
        ///  a perfect match for the application database, using it's id needs to be mapped after reading.
        ///  The result is cached per rounded diameter, so repeated calls do not search the table again.
        /// </summary>
        /// <param name="diameter"></param>
        /// <param name="elementId"></param>
        /// <returns></returns>
        public long getSizeIdFromRevitDiameter(double diameter, long elementId = 0)
        {
            // Cache key is the diameter rounded to 2 places, e.g. 1.049 and 1.0512 both use 1.05
            // and share one result.
            double roundedDiameter = Math.Round(diameter, 2);
            if (diameterMap.ContainsKey(roundedDiameter))
            {
                return diameterMap[roundedDiameter].SizeId;
            }

            // Needs dt from read(); rows are tried in unit order and the first range that contains
            // the diameter wins.
            foreach (DataRow r in dt.Rows)
            {
                // The match window runs from imperial_val minus 0.01 to map_max. When map_max is
                // below that start, the window is flipped to run from map_max to imperial_val plus
                // 0.01.
                double val0 = (double)r["imperial_val"] - .0100;
                double map_max = (double)r["map_max"];
                if (val0 > map_max)
                {
                    val0 = (double)r["imperial_val"] + .0100;
                    if (diameter <= val0 && diameter >= map_max)
                    {
                        var id1 = (long)r["id"];
                        diameterMap[roundedDiameter] = new diameterIdVal(id1, (double)r["imperial_val"], elementId);
                        return id1;
                    }
                }
                else
                {
                    if (diameter >= val0 && diameter <= map_max)
                    {
                        var id1 = (long)r["id"];
                        diameterMap[roundedDiameter] = new diameterIdVal(id1, (double)r["imperial_val"], elementId);
                        return id1;
                    }
                }
            }
            // A miss is cached too, with SizeId -1, so unMappedDiametersExist can report it and
            // the table is not searched again.
            diameterMap[roundedDiameter] = new diameterIdVal(-1, -1, elementId);
            return -1;
        }

        /// <summary>
        /// - used where we need all sizes of pipes for given pipefitting components.
        /// retrieve all pipe sizes and their values, ordered by the metric_val column
        /// (if isMetric returns true).
        /// </summary>
        /// <param name="componentgId"></param>
        /// <returns></returns>
        public DataView readAllSizes(string componentgId)
        {
            DataTable dt = new DataTable();
            bool isCorporate = table.VikingCorporateCheck(table.components.TableName, table.components.Owner, true);
            // The first half gives sizes that have an eqlcurve row for the component. The union
            // adds every other size with eql 0 and an empty gid, so each size appears exactly
            // once.
            string s = " select '' as size_text,0.0 as eql_value,s.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,gid,component_gid,eql,0 as DisableRow,0 as hideRow "
                        + "  from sizes2 as s inner join eqlcurve as e on e.size_id=s.id where component_gid = :component_gid "
                        + "union ALL select '' as size_text,0.0 as eql_value,sizes2.id,imperial_desc,metric_desc,imperial_val,metric_val,internal_diameter,'' as gid,:component_gid as component_gid,0.0 as eql,0 as DisableRow,0 as hideRow "
                        + "  from sizes2 where sizes2.id not in (select size_id from eqlcurve  where component_gid = :component_gid)  order by "
                        + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");

            try
            {
                using (SQLiteCommand c = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    c.CommandText = s;
                    c.Parameters.Add("component_gid", DbType.String).Value = componentgId;
                    SQLiteDataReader sq = c.ExecuteReader();
                    dt.Load(sq);
                }
                if (dt.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str("readAllSizes:No pipe sizes found for current schedule. componentgId:"
                        + componentgId), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return dt.DefaultView;
                }
                table.eqlCurve.read(componentgId);
                // isMetric here comes from isPipe(), not from the unit setting. Pipe rows convert
                // eql as inches to mm, and other rows convert it as feet to metres.
                bool isMetric = table.components.isPipe(componentgId);
                foreach(DataRow r in dt.Rows)
                {
                    r["size_text"] = ConvertMetricImperial.isMetric ? (string)r["metric_desc"]
                        : (string)r["imperial_desc"];
                    r["eql_value"] = isMetric ? ConvertMetricImperial.InchtoMm((double)r["eql"],false)
                     : ConvertMetricImperial.FtoM((double)r["eql"], false); ;
                    // Rows are marked disabled unless the components table passes the corporate
                    // check.
                    r["DisableRow"] = !isCorporate;
                }

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.REPORTS, "readAllSizes:Error reading pipe sizes for current schedule. componentgId:" + componentgId + " ex:" + e.Message, true);
            }

            return dt.DefaultView;
        }

        /// <summary>
        /// returns cached sch40 value for a given size
        /// </summary>
        /// <param name="sizeId"></param>
        /// <returns></returns>
        public double getSch40(long sizeId = 1)
        {
            // Filled once on first use and never reloaded, so sizes added later are not seen.
            if (sch40.Count == 0)
            {
                DataTable dt = new DataTable();
                // donot utilize getName here as this will cause recursion
                using (SQLiteCommand c = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
                {
                    c.CommandText = "select * from " + TableName;
                    SQLiteDataReader sq = c.ExecuteReader();
                    dt.Load(sq);
                }
                if (dt.Rows.Count == 0)
                {
                    log.fatal(log.eApp.REPORTS, res.Str("No sizes2 table"), true);
                    // An empty table stores a single 1 → 1.0 entry, so later calls skip the query.
                    // Size 1 then returns 1.0, while this call returns 0.
                    sch40.Add(1, 1.0);
                    return 0;
                }
                foreach (DataRow r in dt.Rows)
                {
                    double item = (double)r["internal_diameter"];
                    long id = (long)r["id"];
                    sch40.Add(id, item);
                }
            }
            if (sch40.ContainsKey(sizeId))
            {
                return sch40[sizeId];
            }
            // Ids of zero or less return 0 without logging.
            if (sizeId > 0)
            {
                log.fatal(log.eApp.REPORTS, string.Format(res.Str("Sch40 does not have an entry for size {0}. Please create this entry."), sizeId), true);
            }
            return 0;
        }

        /// <summary>
        /// given a key index, return the name of this pipe or unknown
        /// </summary>
        /// <param name="sizeId"></param>
        /// <returns>name or UNKNOWN</returns>
        public string getName(long sizeId)
        {
            string r = res.Str("unknown");
            // setRow moves the shared current row, so calling this changes what the other getters
            // return.
            if (setRow(sizeId))
            {
                r = ConvertMetricImperial.isMetric ? MetricSizeDesc : ImperialSizeDesc;
            }
            return r;
        }

        public double getValue(long sizeId)
        {
            // Relies on getName having moved the current row to sizeId. The size is treated as
            // missing when its name equals the translated "unknown" text.
            if (getName(sizeId) != res.Str("unknown"))
            {
                return ConvertMetricImperial.isMetric ? MetricValue : ImperialValue;
            }
            return 0.0;
        }

        public double getInternalDiameter(long sizeId)
        {
            if (getName(sizeId) != res.Str("unknown"))
            {
                return InternalDiameter;
            }
            return 0.0;
        }

    }
}
