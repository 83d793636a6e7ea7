using ConvertMetricImperialCAA;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    public class SystemValuesData
    {
        private DataRow row;
        public DataTable dt { get; private set; }

        /// <summary>
        /// the discharge time based on the normalized total nozzle amount
        /// </summary>
        public double Zeit_Q_spez
        {
            get
            {
                try { return (double)row["Zeit_Q_spez"]; }
                catch { return 0.0; }
            }
        }
        /// <summary>
        /// the discharge time based on the total cylinder amount
        /// </summary>
        public double DischargeTime95
        {
            get
            {
                try { return (double)row["DischargeTime95"]; }
                catch { return 0.0; }
            }
        }

        public string Zeit_Q_spezStr
            => res.Str("Discharge time Qspec ");
        public string DischargeTime95Str
            => res.Str("Discharge time at 95% ");


        /// <summary>
        /// read the table system data values from the db store to the dt and select the first row, if rows are available
        /// </summary>
        public void read()
        {
            try
            {
                var cmd = @"SELECT * FROM SystemWerte";
                dt = SqlUtils.read(cmd);
                // row is set to null when the table is empty, so the getters fall back to 0.0
                // through their catch.
                if (dt != null && dt.Rows.Count > 0)
                    row = dt.Rows[0];
                else
                    row = null;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"SystemValuesData.read error: {ex.Message}", true);
                // On error, row keeps its value from an earlier read.
                dt = new DataTable();
            }
        }
    }
}
