/*
 * Holds the pressure-venting data of one room from the Druckausgleich table. read loads the rows
 * for a room name and caches the first one. Properties then read from that row: most cast directly
 * and throw while no row is loaded or when a value is NULL, while XX_neg, XX_pos and LWG fall back
 * to 0.0. XX_pos_val scales XX_pos by LWG taken as a percentage. getMaxTempNoConvert queries the
 * table on its own and does not use the cached row.
 */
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
    /// <summary>
    /// VentData
    /// </summary>    
    public class VentData
    {
        /// <summary> pressure ventilation Richtlinie</summary>
        public enum eRichtlinie { ISO = 12, FSSA = 3 };

        /// <summary>
        /// Druckausgleich table in viking database
        /// </summary>
        private const string TableName = "Druckausgleich";

        /// <summary>
        /// current <see cref="DataTable"/> row, that is used for all the properties        
        /// </summary>
        public DataRow row { get; private set; } = null;

        /// <summary>
        /// current <see cref="DataTable"/>       
        /// </summary>
        public DataTable dt { get; private set; }

        /// <summary>
        /// Getters without try throw NullReferenceException before a room is loaded, and
        /// InvalidCastException when the column holds NULL.
        /// </summary>
        public string Raumname
        {
            get { return (string)row[$"Raumname"]; }
        }
        public long Richtlinie
        {
            get { return (long)row[$"Richtlinie"]; }
        }
        public double dp_Raum_o
        {
            get { return (double)row[$"dp_Raum_o"]; }
        }
        public double dp_Raum_u
        {
            get { return (double)row[$"dp_Raum_u"]; }
        }
        public double Vol_Raum
        {
            get { return (double)row[$"Vol_Raum"]; }
        }
        public double luftfeuchte
        {
            get { return (double)row[$"luftfeuchte"]; }
        }
        public double XX_neg
        {
            get
            {
                try { return (double)row[$"XX_neg"]; }
                catch { return 0.0; }
            }
        }
        public double XX_pos
        {
            get
            {
                try { return (double)row[$"XX_pos"]; }
                catch { return 0.0; }
            }
        }
        public double LWG
        {
            get
            {
                try { return (double)row["lwg"]; }
                catch { return 0.0; }
            }
        }
        public double XX_pos_val
        {
            get
            {
                // The negated comparison also catches NaN, so no division by zero or NaN takes
                // place. Example: XX_pos 0.3 and LWG 60 give 0.3 / 0.6 = 0.5.
                if (!(LWG > 0.0))
                    return 0.0;
                return XX_pos / (LWG / 100.0);
            }
        }
        public double Oeffnungszeit
        {
            get { return (double)row["Oeffnungszeit"]; }
        }
        public double DischargeTime95
        {
            get { return (double)row["DischargeTime95"]; }
        }
        /// <summary>
        /// Get the first stored room max temperature (raw °C, before unit conversion).
        /// </summary>
        public double getMaxTempNoConvert()
        {
            try
            {
                // Takes the first positive MaxTemp SQLite returns; with no ORDER BY, which room
                // that comes from is not fixed. No matching row gives null and the 30.0 fallback
                // below.
                var obj = SqlUtils.executeScalar(@"SELECT COALESCE(MaxTemp, 30.0) FROM Druckausgleich
                    WHERE MaxTemp IS NOT NULL AND MaxTemp > 0
                    LIMIT 1", true);
                if (obj != null) return Convert.ToDouble(obj);
            }
            catch (Exception ex)
            {
                log.warn(log.eApp.VikingReportsGui, $"VentData.getMaxTempNoConvert error: {ex.Message}");
            }
            return 30.0;
        }

        /// <summary>
        /// The only label here that does not go through res.Str.
        /// </summary>
        public string RaumnameStr
           => "Room";
        public string Vol_RaumStr
           => res.Str("Room Volume");
        public string dp_Raum_oStr
            => res.Str("Max Allowable overpressure");
        public string dp_Raum_uStr
            => res.Str("Max Allowable underpressure");
        public string XX_negStr
            => res.Str("Calculated Vent Area");
        public string luftfeuchteStr
          => res.Str("Humidity");


        /// <summary>
        /// set another datarow to work with
        /// </summary>
        /// <param name="r"></param>
        public void setRow(DataRow r)
            => this.row = r;

        /// <summary>
        /// read the pressure ventilation data of the given room from the db store to the dt and select the first row, if rows are available
        /// </summary>
        public void read(string roomToLoad)
        {
            try
            {
                // The room name goes through SqlUtils.fixText before it is placed inside the
                // quoted literal.
                var cmd = @$"SELECT * FROM {TableName}
                    WHERE Raumname = '{SqlUtils.fixText(roomToLoad)}'";
                dt = SqlUtils.read(cmd);
                // When no row matches, row keeps whatever it held before, a previous room or null,
                // and only a warning is logged.
                if (dt != null && dt.Rows.Count > 0)
                    row = dt.Rows[0];
                else
                    log.warn(log.eApp.VikingReportsGui, $"VentData.read: room '{roomToLoad}' not found in {TableName}");
            }
            catch (Exception ex)
            {
                // On an exception dt is emptied, but row is left as it was.
                log.fatal(log.eApp.VikingReportsGui, $"VentData.read error: {ex.Message}", true);
                dt = new DataTable();
            }
        }
    }
}
