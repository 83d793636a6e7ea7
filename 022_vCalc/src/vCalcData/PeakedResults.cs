/*
 * Loads the peak results of one design area joined with their pipes, converts the lengths with
 * ConvertMetricImperial.FtoM and fills in node names. apply then passes each row's pipe id and
 * peak length to table.pipes.changePipeLength inside one transaction. read has to run before
 * apply, since apply walks dt and DesignAreaId reads the current row.
 */
namespace vCalcData
{
    using System.Data;
    using System.Data.SQLite;
    using BelsaVia;
 

    public class PeakedResults
    {
        /// <summary>
        /// Current row behind all properties; read leaves it on the last row of dt.
        /// </summary>
        DataRow row;
        /// <summary>
        /// results table
        /// </summary>
        public DataTable dt;
       
      
        public long DesignAreaId => (long) row["design_area_id"];
      
        public long PipeId => (long)row["pipe_id"];
       
        public double PeakLength 
        {  get => (double)row["peak_length"];
            set => row["peak_length"] = value;

        }
        public double Length
        {
            get => (double)row["pipe_length"];
            set => row["pipe_length"] = value;
        }
        public string StartNodeName
        {
            get => (string)row["startNodeName"];
            set => row["startNodeName"] = value;

        }
        public string EndNodeName
        {
            get => (string)row["endNodeName"];
            set => row["endNodeName"] = value;

        }
        public long StartId
        {
            get => (long)row["start"];
            set => row["start"] = value;

        }
        public long EndId
        {

            get => (long)row["end"];
            set => row["end"] = value;

        }
        /// <summary>
        /// Not taken from the row; it defaults to -1 and changes only when a caller sets it.
        /// </summary>
        public long Id { get; set; } = -1;

        public PeakedResults()
        {
        }
        public void setRow(DataRow r)
        {
            row = r;
        }
        public int read(long selectedValue)
        {
            using (var cmd = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                // startNodeName and endNodeName come back as empty placeholders and are filled in
                // the loop below; the design area id is written into the text as a number.
                cmd.CommandText = 
                    "select pr.id,p.start,'' as startNodeName,p.end,'' as endNodeName, pr.pipe_id,p.pipe_length,pr.peak_length,design_area_id " +
                    " from peak_results pr join pipes  p on p.id=pr.pipe_id where design_area_id=" + selectedValue.ToString();
                SQLiteDataReader sqlite_datareader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlite_datareader);
                //convert values
                foreach (DataRow r in dt.Rows)
                {
                    // Each row is converted in place through the properties, so dt afterwards
                    // holds FtoM values and node names.
                    this.setRow(r);
                    PeakLength = ConvertMetricImperial.FtoM(PeakLength);
                    Length = ConvertMetricImperial.FtoM(Length);
                    StartNodeName=table.nodeNames.getNodeName( StartId);
                    EndNodeName=table.nodeNames.getNodeName( EndId);
                }
            }
            // Returns the number of peak results for the area, 0 when there are none.
            return dt.Rows.Count;
        }

        internal void apply(long selectedValue)
        {
            // All length changes share one transaction on the project connection, committed only
            // after the loop; an exception before Commit leaves it uncommitted when the using
            // block disposes it.
            using (var transaction = table.vCalcProjectSqlConnection.BeginTransaction())
            {
                foreach (DataRow r in dt.Rows)
                {
                    if (selectedValue == DesignAreaId)
                    {
                        // Passes the peak length as held in dt, that is after the FtoM conversion
                        // done in read.
                        table.pipes.changePipeLength((long)r["pipe_id"], (double)r["peak_length"]);
                    }
                }

                transaction.Commit();
            }
        }


    }
}
