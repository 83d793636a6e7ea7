/*
 * Maps pipe and fitting sizes to rows of the sizes2 table, holding a current row, lookup maps and
 * cached lists built from SQL queries. The read method loads every row into dt, and dt must be
 * loaded before setRow, getName, getValue or getSizeIdFromRevitDiameter scan it; the constructor
 * fills AllDiameter, AllDiameterValue and AllDiameterISP from rows with a nonzero pipe_diameter.
 * Descriptions and values come from the metric or imperial columns according to
 * ConvertMetricImperial.isMetric, so a unit-system change clears the instance caches and rebuilds
 * the diameter lists. The string-keyed static maps are filled on first use, shared by every
 * instance, and neither event handler resets them.
 */
using System.Linq;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Data;
using vList;
using BelsaVia;
using ZenbeRel;
using vList.helpers;

namespace vListData
{
    public class Sizes2
    {
        public readonly string TableName = @"sizes2";
        private DataRow row;
        public DataTable dt;
        public DataTable dtNonZero;

        /// <summary>
        /// These accessors read whichever row setRow or read selected last, so a row must be
        /// selected before any of them is used.
        /// </summary>
        public long Id { get { return (long)row["id"]; } }
        public string ImperialSizeDesc { get { return (string)row["imperial_desc"]; } }
        public string MetricSizeDesc { get { return (string)row["metric_desc"]; } }
        public double ImperialValue { get { return (double)row["imperial_val"]; } }
        public double MetricValue { get { return (double)row["metric_val"]; } }

        public double InternalDiameter { get { return (double)row["internal_diameter"]; } }
        public string Owner { get { return (string)row["owner"]; } }
        /// <summary>
        /// Cache for getSizeIdFromRevitDiameter, keyed by the diameter rounded to two decimals; a
        /// diameter with no matching row is stored with SizeId -1.
        /// </summary>
        public Dictionary<double, diameterIdVal> diameterMap = new Dictionary<double, diameterIdVal>();


        /// <summary>
        /// Keyed by size id and filled by getPipeDiameters with the description and value for the
        /// current unit system.
        /// </summary>
        public Dictionary<long, string> AllDiameter = new Dictionary<long, string>();
        public Dictionary<long, double> AllDiameterValue = new Dictionary<long, double>();
        public Dictionary<long, string> AllDiameterISP = new Dictionary<long, string>();

        /// <summary>
        /// Lazily built popup lists; null means the next read method call queries the table again.
        /// </summary>
        private Dictionary<long, string> dPartsSizes;
        private Dictionary<double,string> dPartsSizes2;
        private Dictionary<long, string> dPartsSizes3;
        public class diameterIdVal
        {
            public diameterIdVal(long sizeId,  double val, long elementId)
            {
                SizeId = sizeId;
                Val = val;
                // ElementId stays 0 unless a positive id is passed.
                if (elementId > 0) ElementId = elementId;

            }
            public long SizeId { get; set; }
            public string Desc { get; set; }
            public double Val { get; set; }
            public long ElementId { get; set; }
        }

        public bool unMappedDiametersExist
        {
            get
            {
                foreach (diameterIdVal d in diameterMap.Values)
                {
                    // A SizeId of -1 marks a diameter that getSizeIdFromRevitDiameter could not
                    // match to any row.
                    if (d.SizeId == -1) return true;
                }

                return false;
            }
        }

        public Sizes2()
        {
            // The diameter lists are built right away, so the database must be reachable when an
            // instance is constructed.
            getPipeDiameters();
            ConvertMetricImperial.massSystemChangedEvent += Sizes2_massSystemChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
        }

        private void FileManager_projectChangedEvent(string action, bool bInitial)
        {
            // On "close" the cached diameter matches are kept; every other action clears them so
            // diameters are matched again.
            if (action == "close") return;

            diameterMap.Clear();
        }


        private void Sizes2_massSystemChangedEvent(long newMassSystem)
        {
            // This resets the cached maps and lists and rebuilds them in the new unit system.
            diameterMap.Clear(); // force recalc
            dPartsSizes = null;  // force recalc
            dPartsSizes2 = null;
            dPartsSizes3 = null;
            // The diameter lists are rebuilt only while a database is open.
            if (table.vListComponentSqlConnections != null)
            {
                // Clearing is needed because getPipeDiameters returns early while AllDiameter has
                // entries.
                AllDiameter.Clear();
                getPipeDiameters();
            }
        }
        public void setRow(DataRow r)
        {
            row = r;
        }

        public bool setRow(long id)
        {
            // The current row is checked first so repeated lookups of the same id skip the scan.
            if (id == Id) return true;

            // Each row becomes the current row as it is tested, so a miss leaves row on the last
            // row of dt and returns false.
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (id == Id) return true;
            }
            return false;
        }

        public string getName(long sizeId)
        {
            string val = res.Str("unknown");
            if (setRow(sizeId))
            {
                // On a miss this keeps the localized "unknown" text.
                val = ConvertMetricImperial.isMetric ? (string)row["metric_desc"] : (string)row["imperial_desc"];
            }
            return val;
        }

        public double getValue(long sizeId)
        {
            // getName positions row on the matching size, so the value below comes from that same
            // row; any miss returns 0.
            if (getName(sizeId) != res.Str("unknown"))
            {
                return ConvertMetricImperial.isMetric ? (double)row["metric_val"] : (double)row["imperial_val"];
            }
            return 0;
        }

        public Dictionary<long, string> readForPopup()
        {
            if (dPartsSizes != null) return dPartsSizes;

            string query = ConvertMetricImperial.isMetric ? @"select id,metric_desc from " + TableName + " where parts_diameter >0 order by metric_val" : @"select id,imperial_desc from " + TableName + " where parts_diameter >0 order by imperial_val";
            // The query keeps only rows with parts_diameter above 0, ordered by the value column
            // for the current unit system.
            dPartsSizes = SqlUtils.read(query).AsEnumerable().ToDictionary(row => row.Field<long>(0), row => row.Field<string>(1));
            // Key 0 is added after the query so the popup offers a "None" choice.
            dPartsSizes[0] = "None";
            return dPartsSizes;
        }
        public Dictionary<double, string> readForPopup2()
        {
            if (dPartsSizes2 != null) return dPartsSizes2;

            string query = ConvertMetricImperial.isMetric ? @"select metric_val,metric_desc from " + TableName + " where parts_diameter >0 order by metric_val" : @"select imperial_val,imperial_desc from " + TableName + " where parts_diameter >0 order by imperial_val";  
           // Keyed by the numeric size value rather than the id, with no "None" entry.
           dPartsSizes2 = SqlUtils.read(query).AsEnumerable().ToDictionary(row => row.Field<double>(0), row => row.Field<string>(1));
            return dPartsSizes2;
        }
        
        public Dictionary<long, string> readForPopupPickALaborCharge()
        {
            if (dPartsSizes3 != null) return dPartsSizes3;

            // Narrows the popup to this fixed set of size ids, still ordered by the current unit
            // value.
            string q = @"and  id in (7,8,9,10,11,12,13,14,15,16,17,18,19,20,21)";
            string query = ConvertMetricImperial.isMetric ? @"select id,metric_desc from " + TableName + " where parts_diameter >0 " + q + @" order by metric_val" : @"select id,imperial_desc from " + TableName + " where parts_diameter >0 " + q + @" order by imperial_val";
            dPartsSizes3 = SqlUtils.read(query).AsEnumerable().ToDictionary(row => row.Field<long>(0), row => row.Field<string>(1));
            return dPartsSizes3;
        }

        public int read()
        {
            // Opens the component connection when the user connection is not yet open.
            if (table.vListUserComponentSqlConnection == null) table.openComponent();
            string query = @"select * from " + TableName + @" order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
            dt = SqlUtils.read(query);

            if (dt.Rows.Count == 0) return 0;
            // The first row, the smallest size for the current units, becomes the current row; an
            // empty table returns 0 and leaves row unchanged.
            row = dt.Rows[0];
            return dt.Rows.Count;
        }

  
        public long getSizeIdFromRevitDiameter(double diameter, long elementId = 0)
        {
            // Only the cache key is rounded; the range tests below use the unrounded diameter.
            double d = Math.Round(diameter, 2);

            // A cached miss returns -1 here without scanning again.
            if (diameterMap.ContainsKey(d)) return diameterMap[d].SizeId;

            // Rows are scanned in dt order and the first whose range holds the diameter wins.
            foreach (DataRow r in dt.Rows)
            {
                // The range normally runs from imperial_val minus 0.02 up to map_max; for
                // imperial_val 0.75 and map_max 0.8, a diameter of 0.7612 lies in 0.73 to 0.8 and
                // is cached under key 0.76.
                double min = (double)r["imperial_val"] - 0.02;
                double max = (double)r["map_max"];

                // A map_max of 0 takes the row out of matching.
                if (max == 0) continue;

                // When map_max lies below imperial_val - 0.02 the range is turned around: it runs
                // from map_max up to imperial_val + 0.02.
                if (min > max)  // need this for 3/4,7,"A"
                {
                    min = (double)r["imperial_val"] + (+0.02);
                    if (diameter <= min && diameter >= max)
                    {
                        long rowId = (long)r["id"];
                        diameterMap[d] = new diameterIdVal(rowId, (double)(double)r["imperial_val"], elementId);
                        return rowId;
                    }
                }
                else if (diameter >= min && diameter <= max)
                {
                    long rowId = (long)r["id"];
                    diameterMap[d] = new diameterIdVal(rowId, (double)r["imperial_val"], elementId);
                    return rowId;
                }
            }

            // The miss is cached with -1 so unMappedDiametersExist can report it.
            diameterMap[d] = new diameterIdVal(-1, -1, elementId);
            return -1;
        }
        public static Dictionary<string, long> pipeDiameters = null;
        internal long getPipeDiameter(string dia)
        {
            // Built once per process and shared by all instances, keyed by the pipe_diameter text;
            // rows with '00' are left out.
            if (pipeDiameters == null)
            {
                pipeDiameters = new Dictionary<string, long>();

                pipeDiameters = SqlUtils.read(@"select pipe_diameter,id from " + TableName + " where pipe_diameter!='00';")
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<long>(1));
            }

            // An unknown pipe diameter string returns 0, not -1.
            if (pipeDiameters.ContainsKey(dia)) return pipeDiameters[dia];

            return 0;
        }

        public static Dictionary<string, long> partsDiameters = null;
        internal long getPartsDiameter(string dia)
        {
            // Same pattern as pipeDiameters, keyed by the parts_diameter text; unknown strings
            // also return 0.
            if (partsDiameters == null)
            {
                partsDiameters = new Dictionary<string, long>();

                // impressively concise way to iterate through the table result
                partsDiameters = SqlUtils.read(@"select parts_diameter,id from " + TableName + " where parts_diameter!='00';")
                .AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<long>(1));
            }

            if (partsDiameters.ContainsKey(dia)) return partsDiameters[dia];

            return 0;
        }

        public static Dictionary<string, long> fittingDiametersPartsDiameter = null;
        internal long getFittingDiameterFromPartsDiameter(string dia, bool logError = true)
        {
            // only called by exportUtils.getPartSxId
            if (fittingDiametersPartsDiameter == null)
            {

                fittingDiametersPartsDiameter = new Dictionary<string, long>();

                // Builds the map from every row, skipping the '00' code; each parts_diameter text
                // is expected to be unique.
                foreach (DataRow r in SqlUtils.read(@"select * from " + TableName).Rows)
                {
                    string d = (string)r["parts_diameter"];
                    long val = (long)r["id"];
                    if (d != "00")
                    {
                        if (fittingDiametersPartsDiameter.ContainsKey(d))
                        {
                            log.warn(log.eApp.vList, @"");
                        }
                        fittingDiametersPartsDiameter.Add(d, val);

                    }

                }
            }
            // The '00' code returns 0 before the lookup, and only after the map has been built.
            if (dia == "00") return 0;

            // Unlike the other string lookups, a miss returns -1 and logs a warning unless
            // logError is false.
            if (fittingDiametersPartsDiameter.ContainsKey(dia)) return fittingDiametersPartsDiameter[dia];
            if (logError) log.warn(log.eApp.vList, string.Format(res.Str(@"Sizes2 does not have an entry for size {0}. Please create this entry."), dia));
            return -1;
        }

        

    
        static readonly Dictionary<string, long> fittingDiameters1Char = new Dictionary<string, long> {


                 { @"5", 3 }, // 1/2 format-1 parametric
                    { @"7", 5 }, // 3/4 format-1 parametric
                {"A" , 10 }, // #10 format-1 asme
                {"B" , 12}, // #12
                {"C" , 15}, // #15
                {"D" , 20}, // #20
                {"E" , 25}, // #25
                {"F" , 30} // #30
            };
        internal long getFittingDiameter1Char(string dia)
        {
            // Only the single-character codes in the fixed map above are known; any other text
            // logs a warning and returns -1.
            if (fittingDiameters1Char.ContainsKey(dia)) return fittingDiameters1Char[dia];

            log.warn(log.eApp.vList, string.Format(res.Str(@"Sizes2 does not have an entry for size {0}. Please create this entry."), dia));

            return -1;
        }

        private void getPipeDiameters()
        {
            // This runs once per instance and again after a unit change.
            if (AllDiameter.Count > 0) return;

            AllDiameter = new Dictionary<long, string>();
            AllDiameterISP = new Dictionary<long, string>();
            AllDiameterValue = new Dictionary<long, double>();

            try
            {             // read does not bring in the zero size
                // Unlike read, this query leaves out rows whose pipe_diameter is not above 0.
                string query = @"select * from " + TableName + @" where pipe_diameter >0 order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                dtNonZero = SqlUtils.read(query);

                if (dtNonZero.Rows.Count == 0)
                {
                    MsgBox.Show(res.Str(@"getPipeDiameters:No pipe sizes found ?."), System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vList, @"getPipeDiameters:No pipe sizes found ex:" + ex.Message, false);

                MsgBox.Show(res.Str(@"getPipeDiameters::No pipe sizes found?"), System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Information);
            }
            // Each id gets its description and value for the current unit system, and a repeated
            // id overwrites the earlier entry.
            foreach (DataRow r in dtNonZero.Rows)
            {

                string sv = ConvertMetricImperial.isMetric ? (string)r["metric_desc"] : (string)r["imperial_desc"];
                double dv = ConvertMetricImperial.isMetric ? (double)r["metric_val"] : (double)r["imperial_val"];


                long key = (long)r["id"];
                AllDiameter[key] = sv;
                AllDiameterValue[key] = dv;
                // AllDiameterISP only ever holds size id 7, and only when that row is present.
                if (key == 7) AllDiameterISP[key] = sv;

            }

        }

        /// <summary>
        /// used to create "3/4 x 3/16"
        /// </summary>
        /// <param name="dimensions"></param>
        /// <returns></returns>
        internal string getSizeString(List<double> dimensions)
        {
            List<string> converted = new List<string>();

            foreach (double d in dimensions)
            {
                // Each dimension is multiplied by 12 before matching, so 0.0625 becomes 0.75;
                // dimensions with no matching size (id -1) are left out of the joined string.
                long szSxId = table.sizes.getSizeIdFromRevitDiameter(d * 12);
                if (AllDiameter.ContainsKey(szSxId)) converted.Add(table.sizes.AllDiameter[szSxId]);

            }
            return string.Join(" x ", converted);
        }


        /// <summary>
        /// need fittingDiameters For reading parts manager spreadsheet.
        /// called by exportUtils and pmspreadsheet
        /// </summary>
        public static Dictionary<string, long> fittingDiameters = null;

        public long getFittingDiameterFromString(string dia, bool logError = true)
        {
            if (fittingDiameters == null)
            {
                fittingDiameters = new Dictionary<string, long>();

                fittingDiameters =
                   SqlUtils.read("select imperial_desc,id from " + TableName).AsEnumerable().
                        ToDictionary(row => row.Field<string>(0), row => row.Field<long>(1));
            }

            // Fractions become single glyphs so they match imperial_desc text, so "1-1/2" is
            // looked up as "1-½".
            dia = dia.Replace(@"1/4", @"¼").Replace(@"1/2", @"½").Replace(@"3/4", @"¾");

            // A bare fraction maps straight to a fixed id without consulting the table.
            if (dia == @"¼") return 1;
            if (dia == @"½") return 3;
            if (dia == @"¾") return 5;

            // A miss returns -1 and logs a warning unless logError is false.
            if (fittingDiameters.ContainsKey(dia)) return fittingDiameters[dia];
            if (logError) log.warn(log.eApp.vList, string.Format(res.Str(@"Sizes2 does not have an entry for size {0}. Please create this entry."), dia));
            return -1;

        }




    }
}
