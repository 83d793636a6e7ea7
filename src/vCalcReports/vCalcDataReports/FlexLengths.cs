/*
 * Holds the flex_lengths lookup table, loaded from the first component connection and sorted by
 * the active unit system's value, together with a current row that the read-only properties read.
 * setRow(long) finds a row by linear search, and getName and getValue build on it, falling back to
 * a localized "unknown" or 0. read must run before any lookup because dt stays null until then.
 */
using System.Linq;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace vCalcDataReports
{
    public class FlexLengths
    {
        /// <summary>
        /// Current row behind every property. The id lookups move it even when they fail.
        /// </summary>
        DataRow row;
        public DataTable dt;
        public DataTable dtNonZero;

        public DataTable dtSizeDiameter {get;set;}
        readonly string TableName = "flex_lengths";



        public long Id
        {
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

        public string Owner
        {
            get { return (string)row["owner"]; }
        }

        /// <summary>
        /// Indicates if the input needs to be saved
        /// </summary>
        public bool isDirty { get; internal set; }

        public FlexLengths() { }

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Scans rows in order and moves row at each step. A miss leaves row on the last row, or
        /// unchanged when the table is empty; a null dt throws.
        /// </summary>
        public bool setRow(long id)
        {

            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (id == Id)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the description in the active unit system, or the localized "unknown" when the
        /// id is absent.
        /// </summary>
        public string getName(long sizeId)
        {
            if (!setRow(sizeId))
            {
                return res.Str("unknown");

            }
            if (ConvertMetricImperial.isMetric)
            {
                return MetricSizeDesc;
            }
            return ImperialSizeDesc;
        }

        /// <summary>
        /// Selects the row for sizeId and returns its value, or 0 when sizeId is not found.
        /// </summary>
        public double getValue(long sizeId)
        {
            if (!setRow(sizeId))
            {
                return 0;
            }
            if (ConvertMetricImperial.isMetric)
            {
                return MetricValue;
            }
            return ImperialValue;
        }

        public int read()
        {
            // Opens the component database when no user connection exists yet, before the
            // connection list is used.
            if (table.vCalcUserComponentSqlConnection == null)
            {
                table.openComponent();
            }

            using (SQLiteCommand cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                cmd.CommandText = "select * from " + TableName + " order by " + ((ConvertMetricImperial.isMetric) ? "metric_val" : "imperial_val");

                SQLiteDataReader mrd = cmd.ExecuteReader();

                dt = new DataTable();
                dt.Load(mrd);
            }

            // An empty table returns 0 and leaves the current row as it was.
            if (dt.Rows.Count == 0)
            {
                return 0;
            }

            // The first row is the smallest length because of the ORDER BY.
            row = dt.Rows[0];

            return dt.Rows.Count;
        }
    }
}
