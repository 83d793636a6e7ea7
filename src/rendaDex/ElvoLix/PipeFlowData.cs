/*
 * Loads the Massenstrom result rows (RP_ein, RP_aus, p_aus, MP_GES, MP_GAS), ordered by inlet
 * node, into dt. It reads the master table, or a zone table when the plant is in multi-zone mode.
 * row is a settable slot for callers; nothing in this class reads it.
 */
using System;
using System.Data;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    public class PipeFlowData
    {
        /// <summary>
        /// Master table name. read(long) uses it outside multi-zone mode, while read() writes the
        /// name into its SQL directly.
        /// </summary>
        public const string TableName = "Massenstrom";
        public DataRow row { get; set; }

        public DataTable dt { get; private set; }

        public string p_ausStartStr
        {
            get
            {
                return res.Str("Starting Pressure");
            }
        }

        public string p_ausStr
        {
            get
            {
                return res.Str("Ending Pressure");
            }
        }

        /// <summary>
        /// Always reads the master table, whatever the zone mode. A failure is logged as a warning
        /// and leaves an empty table.
        /// </summary>
        public void read()
        {
            try
            {
                string sql = $@"SELECT RP_ein, RP_aus, p_aus, MP_GES, MP_GAS
                    FROM Massenstrom
                    ORDER BY RP_ein ASC";
                dt = SqlUtils.read(sql);
            }
            catch (Exception e)
            {
                log.warn(log.eApp.ElvoLix, "PipeFlowData.read error: " + e.Message);
                dt = new DataTable();
            }
        }

        /// <summary>
        /// Returns 0 on success and 1 on failure. zoneId is used only in multi-zone mode; otherwise
        /// the master table is read. A missing zone table fails the query, so the caller gets 1 and
        /// an empty dt.
        /// </summary>
        public int read(long zoneId)
        {
            try
            {
                string massenstromTable = TableName;
                if (table.selneRix != null && table.selneRix.isMultiZone)
                {
                    massenstromTable = "Massenstrom_" + zoneId;
                }
                string sql = $@"SELECT RP_ein, RP_aus, p_aus, MP_GES, MP_GAS
                    FROM {massenstromTable}
                    ORDER BY RP_ein ASC";
                dt = SqlUtils.read(sql);
                return 0;
            }
            catch (Exception e)
            {
                log.warn(log.eApp.ElvoLix, "PipeFlowData.read(zoneId=" + zoneId + ") error: " + e.Message);
                dt = new DataTable();
                return 1;
            }
        }
    }
}
