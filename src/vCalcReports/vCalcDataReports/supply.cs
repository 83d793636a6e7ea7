/*
 * Reads the src table and treats its first row as the supply, exposing its fields through
 * properties. Pressures and flows are converted on every get from the stored value rather than in
 * the DataTable, so repeated reads do not compound. setXYZ writes the coordinates and then calls
 * read, so dt and the current row reflect the update.
 */
using System;
using configNameSpace;
using System.Data;
using BelsaVia;
using System.Globalization;
using vCalcDataReports;

namespace vCalcDataReports
{
    public class Supply
    {
        private DataRow row;

        public long Id { get { return (long)row["id"]; } }
        public long NodeId
        {
            set { row["node"] = value; }
            get { return (long)row["node"]; }
        }
        public string SupplyName { get { return (string)row["supply_name"]; } }
        public double StaticPressure { get { return ConvertMetricImperial.psiToBar((double)row["static_pressure"]); } }
        public double ResidualPressure { get { return ConvertMetricImperial.psiToBar((double)row["residual_pressure"]); } }
        public double ResidualFlow { get { return ConvertMetricImperial.gpmToLpm((double)row["residual_flow"], true); } }
        public double HoseAllowance { get { return ConvertMetricImperial.gpmToLpm((double)row["hose_allowance"], true); } }
        public double X { get { return (double)row["X"]; } }
        public double Y { get { return (double)row["Y"]; } }
        public double Z { get { return (double)row["Z"]; } }
        public bool IsMetric { get { return ConvertMetricImperial.isMetric; } }
        /// <summary>
        /// Looked up on every access from the current NodeId.
        /// </summary>
        public string NodeName { get { return table.nodeNames.getNodeName(NodeId); } }

        public DataTable dt = new DataTable();

        public readonly string TableName = "src";

        public void setRow(DataRow r)
        {
            row = r;
        }

        public int read()
        {
            string s = "SELECT * FROM " + TableName;
            dt = SqlUtils.read(s);
            if (dt == null)
            {
                dt = new DataTable();
            }
            if (dt.Rows.Count == 0)
            {
                // With no rows the current row is not reassigned, so properties keep using any
                // earlier row, or throw if there is none.
                log.fatal(log.eApp.REPORTS, "Something is wrong. Supply record can not be found.");
            }
            else
            {
                row = dt.Rows[0];
            }

            return dt.Rows.Count;
        }

        public void setXYZ(double X, double Y, double Z)
        {
            try
            {
                // The UPDATE has no WHERE, so every src row gets these coordinates;
                // InvariantCulture keeps a period as the decimal separator in any locale.
                SqlUtils.executeNonQuery("UPDATE " + TableName + " SET X = " + X.ToString(CultureInfo.InvariantCulture) + ", Y = " + Y.ToString(CultureInfo.InvariantCulture) + ", Z = " + Z.ToString(CultureInfo.InvariantCulture) + ";");
            }
            catch (Exception err)
            {
                log.fatal(log.eApp.REPORTS, "supply.cs setXYZ()\n" + err.Message);
            }

            // Runs even when the update failed, reloading dt from the database.
            read();
        }
    }
}
