/*
 * Loads peak results for one design area, joined with their pipes, into an in-memory table, and
 * can push the peak lengths back onto the project's pipes. read builds dt and then edits each row
 * in place through the property setters, using the private row as a cursor: it converts lengths
 * and fills node names. apply iterates dt afterwards, so it depends on a prior read. All queries
 * use the project connection, not the component connections.
 */
using System;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace vCalcData
{
    public class PeakedResults
    {
        public PeakedResults()
        {
        }
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// Cursor used by every property, and moved by setRow and by the loop in read.
        /// </summary>
        private DataRow row;
        public DataTable dt;
        public long DesignAreaId
        {
            get
            {
                return (Int64)row["design_area_id"];
            }
        }        
        public long PipeId
        {
            get
            {
                return (Int64)row["pipe_id"];
            }
        }
        public double PeakLength {
            get
            {
                return (double)row["peak_length"];
            }
            set
            {
                row["peak_length"] = value;
            }
        }
        public double Length {
            get
            {
                return (double)row["pipe_length"];
            }
            set
            {
                row["pipe_length"] = value;
            }
        }
        public string StartNodeName
        {
            get
            {
                return (string)row["startNodeName"];
            }
            set
            {
                row["startNodeName"] = value;
            }
        }
        public string EndNodeName
        {
            get
            {
                return (string)row["endNodeName"];
            }
            set
            {
                row["endNodeName"] = value;
            }
        }
        public long StartId
        {
            get
            {
                return (Int64)row["start"];
            }
            set
            {
                row["start"] = value;
            }
        }
        public long EndId
        {
            get
            {
                return (Int64)row["end"];
            }
            set
            {
                row["end"] = value;
            }
        }
        /// <summary>
        /// Not tied to row. It keeps its own value, -1 until set.
        /// </summary>
        public long Id { get; set; } = -1;

        public int read(long selectedValue)
        {
            // The two '' columns create empty string columns that read fills with node names after
            // loading.
            string sql = "select pr.id,p.start,'' as startNodeName,p.end,'' as endNodeName, pr.pipe_id,p.pipe_length,pr.peak_length,design_area_id "
                 + " from peak_results pr join pipes  p on p.id=pr.pipe_id where design_area_id=" + selectedValue.ToString();
            using (var command = new SQLiteCommand(sql, table.vCalcProjectSqlConnection))
            {
                var rdr = command.ExecuteReader();
                dt = new DataTable();
                dt.Load(rdr);
                // After this loop the cursor rests on the last loaded row.
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    // FtoM rewrites both lengths in dt only. Nothing here writes them back to the
                    // database, so dt holds converted values from now on.
                    PeakLength = ConvertMetricImperial.FtoM(PeakLength);
                    Length= ConvertMetricImperial.FtoM(Length);
                    // Names are looked up from the start and end ids of the same row.
                    StartNodeName = table.nodeNames.getNodeName(StartId);
                    EndNodeName = table.nodeNames.getNodeName(EndId);             
                }
            }
            // Count of rows for the design area; 0 when none match.
            return dt.Rows.Count;
        }

        /// <summary>
        /// Writes the peak_length values held in dt, already converted by read, through
        /// changePipeLength. The design area test reads DesignAreaId from the cursor row, which
        /// read leaves on the last row it loaded.
        /// </summary>
        internal void apply( long selectedValue)
        {//only to be used on the active Project.
            // The transaction is opened on the project connection and committed once after all
            // rows are handled.
            using (var trans = table.vCalcProjectSqlConnection.BeginTransaction())
            {                
                foreach (DataRow r in dt.Rows)
                {
                    if (selectedValue == DesignAreaId)
                    {
                        table.pipes.changePipeLength((Int64)r["pipe_id"], (double)r["peak_length"]);
                    }                    
                }
                trans.Commit();
            }           
        }
    }
}
