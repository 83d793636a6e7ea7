/*
 * Loads the prv table, left-joined to node_names, into a DataTable and builds PRVMap from node id
 * to maximum pressure. setRow moves one shared row cursor, and every typed property reads that
 * cursor. read walks all rows in place and then leaves the cursor on the first row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace vCalcDataReports
{
    public class PRV
    {
        public readonly string TableName = "prv";

        DataRow row;
        public DataTable dt = new DataTable();
        public Dictionary<Int64, double> PRVMap = new Dictionary<Int64, double>();
        public long Id
        {
            get { return (Int64)row["id"]; }
        }
        public long NodeId            
        {
            get { return (Int64)row["node"]; }
        }
        public string NodeName
        {
            get {return (string)row["nodeName"];}
        }
        public double MaxPressure
        {
            get {return (Double)row["max_pressure"]; }
        }
        public double MaxPressureNoWrite
        {
            get { return (Double)row["max_pressure"]; }
            set { row["max_pressure"] = value; }
        }
        public bool isDirty { get; internal set; } 

        public PRV()
        {
        }
        public void setRow(DataRow r)
        {
            row = r;
        }


        public int read()
        {
            PRVMap.Clear();
            string sql = "select f.*, " +
                    "iif(node_name is null,'unassigned',node_name) as nodeName, " +
                    "'" +  configNameSpace.configCommon.showMePng  + "' as locate_image, " +
                    "'" +  configNameSpace.configCommon.delPng + "' as delete_image from " + TableName + " f " +
                    "left join node_names n on f.node = n.node";

            // A null result from SqlUtils.read becomes an empty table, so the loop is skipped and
            // read returns 0.
            dt = SqlUtils.read(sql) ?? new DataTable();


            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                // Replaces the psi value in the loaded table with its bar conversion, so
                // MaxPressure returns bar from here on.
                this.MaxPressureNoWrite = BelsaVia.ConvertMetricImperial.psiToBar(this.MaxPressure);
                // Keyed by node, so a node that appears in two rows keeps the later row's
                // pressure.
                PRVMap[this.NodeId] = this.MaxPressure;
            }
            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }
            return dt.Rows.Count;
        }
    }
}
