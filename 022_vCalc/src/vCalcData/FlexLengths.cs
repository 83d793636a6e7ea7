/*
 * Loads the flex_lengths table, where each row carries metric and imperial descriptions and
 * values. It reports the description or value of one row in the unit system chosen by
 * ConvertMetricImperial.isMetric. read must run first, since setRow, getName and getValue all work
 * on dt and the current row.
 */
namespace vCalcData
{
    using System;
    using System.Data;
    using System.Data.SQLite;
    using BelsaVia;
    using ZenbeRel;

    public class FlexLengths
    {
        private DataRow row;

        public DataTable dt;
        public DataTable dtNonZero;

        public DataTable dtSizeDiameter { get; set; }

        public long Id => (long)this.row["id"];
        public string ImperialSizeDesc => (string)this.row["imperial_desc"];

        public string MetricSizeDesc => (string)this.row["metric_desc"];

        public double ImperialValue => (double)this.row["imperial_val"];

        public double MetricValue => (double)this.row["metric_val"];

        public string Owner => (string)this.row["owner"];

        /// <summary>
        /// Is any value on row dirty
        /// </summary>
        public bool isDirty { get; internal set; } = false;

        // -------------------------------------------------      
        private void write(string index, object newVal)
        {
            // Changes only the in-memory row and sets isDirty; nothing in this class writes to the
            // database.
            if (this.row[index].Equals(newVal))
            {
                return;
            }

            this.row[index] = newVal;
            isDirty = true;
        }

        //-----------------------------------------

        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Leaves row on each row tried, so when no id matches it returns false with row on the
        /// last row of dt.
        /// </summary>
        public bool setRow(long id)
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                if (id == Id) { return true; }
            }
            // else false row is unknown, return false
            return false;
        }

        public string getName(long sizeId)
        {
            // An unknown id yields the localized "unknown" text instead of throwing.
            if (!setRow(sizeId)) { return res.Str("unknown"); }
            return ConvertMetricImperial.isMetric ? MetricSizeDesc : ImperialSizeDesc;
        }

        /// <summary>
        /// Uses the current row, so setRow or getName must pick the length first.
        /// </summary>
        public double getValue()
        {
            return ConvertMetricImperial.isMetric ? MetricValue : ImperialValue;
        }

        readonly string TableName = "flex_lengths";
        // ===========================public  methods==================================
        public FlexLengths()
        {
        }
        /// <summary>
        /// Read flex lengths into datatable
        /// </summary>
        public int read()
        {
            if (table.vCalcComponentSqlConnections == null || table.vCalcComponentSqlConnections[0] == null) { throw new Exception("FlexLengths read error: component database connection is not open"); }
            using (var cmd = new SQLiteCommand(table.vCalcComponentSqlConnections[0]))
            {
                // Rows are sorted by the value column of the unit system active at read time;
                // switching isMetric later keeps the old order until the next read.
                cmd.CommandText = "select * from " + TableName + " order by " + (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlite_datareader);
            }
            // With zero rows, row is left as it was.
            if (dt.Rows.Count == 0) { return 0; }

            this.row = dt.Rows[0];
            return dt.Rows.Count;
        }
    }
}
