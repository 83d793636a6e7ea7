/*
 * Loads the sprinkler rows of the current design area into dt, adds a node name and three image
 * path columns, and converts the stored values in place through ConvertMetricImperial. The current
 * row is left on the first sprinkler. The plain properties only read the current row, while the
 * NoWrite ones also set it, changing only the DataTable. sprinklerInfo is a separate holder
 * pairing an element id with a k-factor; its constructor leaves nodeName null.
 */
using System;
using configNameSpace;
using System.Data;
using BelsaVia;
using System.Data.SQLite;

namespace vCalcDataReports
{
    public class sprinklerInfo
    {
        public long eId;
        public double kFactor;
        public string nodeName;

        public sprinklerInfo(long eId, double kFactor)
        {
            this.eId = eId;
            this.kFactor = kFactor;
        }
    }
    public class Sprinklers
    {
        private DataRow row = null;
        public bool ignoreAllRowUpdate { get; set; } = false;

        public long Id { get { return (long)row["id"]; } }

        public long NodeId { get { return ((long)row["node"]); } }

        public string NodeName { get { return (string)row["nodeName"]; } }

        public string NodeNameNoWrite { get { return (string)row["nodeName"]; } set { row["nodeName"] = value; } }

        public double KFactor { get { return ((double)row["kfactor"]); } }

        public double KFactorNoWrite { get { return ((double)row["kfactor"]); } set { row["kfactor"] = value; } }

        public double Density { get { return ((double)row["density"]); } }

        public double DensityNoWrite { get { return ((double)row["density"]); } set { row["density"] = value; } }

        public double Area { get { return ((double)row["area"]); } }

        public double AreaNoWrite { get { return ((double)row["area"]); } set { row["area"] = value; } }

        public double MinPressure { get { return ((double)row["min_pressure"]); } }

        public double MinPressureNoWrite { get { return ((double)row["min_pressure"]); } set { row["min_pressure"] = value; } }

        public double MinFlow { get { return ((double)row["min_flow"]); } }

        public double MinFlowNoWrite { get { return ((double)row["min_flow"]); } set { row["min_flow"] = value; } }

        public double RealFlow { get { return ((double)row["real_flow"]); } }

        public double RealFlowNoWrite { set { row["real_flow"] = value; } }

        public double Pressure { get { return ((double)row["pressure"]); } }

        public double PressureNoWrite { set { row["pressure"] = value; } }

        public long DesignAreaId { get { return ((long)row["design_area_id"]); } }

        public DataTable dt = new DataTable();

        public readonly string TableName = "sprinklers";

        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Returns 0 when the id is present in dt and 1 when it is not, the reverse of a true/false
        /// test.
        /// </summary>
        public int isValidRow(long id)
        {
            foreach (DataRow r in dt.Rows)
            {
                if (id == (long)r["id"])
                {
                    return 0;
                }
            }

            return 1;
        }

        public int read()
        {
            // A new table replaces dt on every call, so a reference to the previous dt keeps the
            // old rows. With no design areas the method returns 0 and dt stays empty.
            dt = new DataTable();
            row = null;

            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
            {
                return 0;
            }

            // The image columns repeat the same configCommon path on every row; nodeName starts
            // empty and is filled below.
            string s = "select *, '' as nodeName, '" + configCommon.delPng + "' as delete_image, '" + configCommon.addPng + "' as add_image, '" + configCommon.showMePng + "' as loc_image from " + TableName + " where design_area_id=" + (table.designAreas.Id).ToString() + " order by id ";
            dt = SqlUtils.read(s);
            if (dt == null)
            {
                dt = new DataTable();
            }

            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                // The cached currentNodeNames entry is preferred, and getNodeName is asked only
                // when the node is not cached.
                if (table.nodeNames.currentNodeNames.ContainsKey(NodeId))
                {
                    NodeNameNoWrite = table.nodeNames.currentNodeNames[NodeId].NodeName;
                }
                else
                {
                    NodeNameNoWrite = table.nodeNames.getNodeName(NodeId);
                }
                // Each value is read through its plain getter and written back through the NoWrite
                // setter, so a row is converted once per read. Running this loop again on the same
                // dt would convert it a second time.
                KFactorNoWrite = ConvertMetricImperial.kFactor_ImperialToMetric(KFactor, false);
                DensityNoWrite = ConvertMetricImperial.gpm_f2_to_mm_min(Density, true);
                AreaNoWrite = ConvertMetricImperial.F2toM2(Area);
                MinPressureNoWrite = ConvertMetricImperial.psiToBar(MinPressure);
                MinFlowNoWrite = ConvertMetricImperial.gpmToLpm(MinFlow, false);
                RealFlowNoWrite = ConvertMetricImperial.gpmToLpm(RealFlow, true);
                PressureNoWrite = ConvertMetricImperial.psiToBar(Pressure);
            }

            if (dt.Rows.Count > 0)
            {
                row = dt.Rows[0];
            }

            return dt.Rows.Count;
        }

        /// <summary>
        /// Matches on the node column and formats the k-factor already converted by read with N2
        /// under the current culture. For example, 5.6 becomes "5.60" where the decimal separator
        /// is a period. An unknown node gives an empty string.
        /// </summary>
        public string getKFactor(long endId)
        {
            foreach (DataRow r in dt.Rows)
            {
                if (endId == (long)r["node"])
                {
                    return ((double)r["kfactor"]).ToString("N2");
                }
            }
            return "";
        }

        public double GetTotalRealFlow(long designAreaId)
        {
            double flow = 0;

            try
            {
                // Sums from the database rather than dt, so the total is in stored units; DBNull
                // from an empty sum and any exception both give 0.
                string command = "SELECT SUM(real_flow) FROM " + TableName + " WHERE design_area_id=" + designAreaId.ToString();
                object o = SqlUtils.executeScalar(command, true);
                if (o != null && o.GetType() != typeof(System.DBNull))
                {
                    flow = (double)o;
                }
            }
            catch { }

            return flow;
        }
    }
}
