/*
 * Loads the flex_lengths table from the first component database connection and exposes one loaded
 * row at a time through typed properties. The private row field acts as a cursor over dt: read
 * fills dt and points row at the first row, and setRow moves it. getName and getValue pick the
 * imperial or metric column depending on ConvertMetricImperial.isMetric at the moment of the call.
 * read must run before setRow(long) or getName, because both walk dt.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    public class FlexLengths
    {
        /// <summary>
        /// Table queried by read; it is concatenated into the SQL text.
        /// </summary>
        private readonly string TableName = "flex_lengths";
        public FlexLengths()
        {
        }
        /// <summary>
        /// Points every accessor at the given row without checking that it belongs to dt.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;            
        }

        /// <summary>
        /// Linear scan that moves the cursor onto each row in turn. On a match the cursor stays
        /// there. With no match it is left on the last row and false is returned. With an empty dt
        /// the cursor keeps its old value.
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
        /// Example: sizeId 5 found with isMetric false returns imperial_desc of that row. An
        /// unknown id returns the localized "unknown" text, and the cursor is left on the last row.
        /// </summary>
        public string getName(long sizeId)
        {
            if(!setRow(sizeId))
            {
                return res.Str("unknown");
            };
            if(ConvertMetricImperial.isMetric==false)
            {
                return ImperialSizeDesc;
            }
            else
            {
                return MetricSizeDesc;
            }
        }
        /// <summary>
        /// Reads the current cursor row only and does no lookup, so call setRow or getName first to
        /// choose the row.
        /// </summary>
        public double getValue()

        {
            if (ConvertMetricImperial.isMetric == false)
            {
                return ImperialValue;
            }
            return MetricValue;
        }
        /// <summary>
        /// Shared cursor read by every column property below, which throw while it is null.
        /// </summary>
        private DataRow row;
        public DataTable dt;
        public DataTable dtNonZero;
        public DataTable dtSizeDiameter { get; set; }

        public Int64 Id
        {
            get
            {
                return (Int64)row["id"];
            }
        }
        public string ImperialSizeDesc
        {
            get
            {
                return (string)row["imperial_desc"];
            }
        }
        public string MetricSizeDesc
        {
            get
            {
                return (string)row["metric_desc"];
            }
        }
        public double ImperialValue
        {
            get
            {
                return (double)row["imperial_val"];
            }
        }
        public double MetricValue
        {
            get
            {
                return (double)row["metric_val"];
            }
        }

        public string Owner
        {
            get
            {
                return (string)row["owner"];
            }
        }
        
        /// <summary>
        /// Only write sets this.
        /// </summary>
        public bool isDirty { get; internal set; }

        /// <summary>
        /// The Equals check means isDirty only turns true when the stored value actually changes.
        /// </summary>
        private void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            row[index] = newVal;
            isDirty = true;
        }
        /// <summary>
        /// Throws if the connection list or its first entry is null. Each call replaces dt and
        /// returns its row count; when rows exist, the cursor is moved to the first one.
        /// </summary>
        public int read()
        {
            if (table.vCalcComponentSqlConnections == null || table.vCalcComponentSqlConnections[0] == null)
            {
                throw new Exception("FlexLengths read error: component database connection is not open");
            }
            // The sort column follows the unit mode at read time, so switching the mode later does
            // not reorder dt until read runs again.
            string sql = "select * from " + TableName + " order by "+ (ConvertMetricImperial.isMetric ? "metric_val" : "imperial_val");
            using (var command = new SQLiteCommand(sql, table.vCalcComponentSqlConnections[0]))
            {
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
            }
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            row = dt.Rows[0];
            return dt.Rows.Count;
        }


    }
}
