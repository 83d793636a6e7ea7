using System;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Linq;
using ConvertMetricImperialCAA;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    public class QtyData
    {
        /// <summary>
        /// current <see cref="DataTable"/> row, that is used for all the properties        
        /// </summary>
        private DataRow row;

        public double Konzentration
        {
            get
            {
                try { return (double)row[$"Konzentration"]; }
                catch { return 4.5; }
            }
        }

        public double Umgebungstemp
        {
            get
            {
                try
                {
                    // The result is truncated to whole degrees. In imperial mode, 69 is shown as
                    // 70.
                    double c = convertMetricImperialCAA.CtoF((double)row[$"Umgebungstemp"], true);
                    if (convertMetricImperialCAA.isImperial && (long)c == 69)
                        return 70;                      // rounds to next convenient number
                    return (long)c;
                }
                catch { return convertMetricImperialCAA.isImperial ? 70 : 21; }   // = 21°C
            }
        }

        /// <summary>
        /// Raw °C value – no unit conversion; used internally for residual O2/agent calculations.
        /// </summary>
        public double UmgebungstempNoConvert
        {
            get
            {
                try { return (double)row[$"Umgebungstemp"]; }
                catch { return 21.0; }
            }
        }

        public string KonzentrationStr
            => res.Str("Concentration ");

        public string UmgebungstempStr
            => res.Str("Room Temperature");


        /// <summary>
        /// read the table qtyData from the db store to the dt and select the first row, if rows are available
        /// </summary>
        public void read()
        {
            try
            {
                DataTable dt = SqlUtils.read("SELECT * FROM Mengenauslegung");
                // An empty table keeps the previous row, so values from an earlier read can
                // remain.
                if (dt != null && dt.Rows.Count > 0)
                    this.row = dt.Rows[0];
            }
            catch (Exception ex)
            {
                BelsaVia.log.fatal(BelsaVia.log.eApp.VikingReportsGui, $"QtyData.read error: {ex.Message}", true);
            }
        }
    }
}
