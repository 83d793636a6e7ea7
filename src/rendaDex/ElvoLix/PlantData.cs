/*
 * Exposes the plant settings stored in the first row of Anlagendaten. read() loads the table and
 * points row at that first row, and each property reads one column from it. Most getters catch any
 * error, such as a null row, a database null or a type mismatch in the unboxing cast, and return
 * 0, "" or the room-temperature default. Dueseneingabe_proz and SystemType have no catch and throw
 * instead. Altitude and ambient temperature are converted for display, with NoConvert variants
 * giving the stored values.
 */
using System;
using System.Data;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    public class PlantData
    {
        public DataRow row;
        public DataTable dt;

        /// <summary>
        /// 70 in imperial mode and 21 otherwise: room temperature in °F or °C to match the
        /// displayed unit.
        /// </summary>
        public double normalTemp
        {
            get
            {
                return ConvertMetricImperialCAA.convertMetricImperialCAA.isImperial?70:21;
            }
        }
        /// <summary>
        /// Always 21, for callers working in the stored unit.
        /// </summary>
        public double normalTempNoConvert
        {
            get { return 21; }
        }

        public long Dueseneingabe_proz
        {
            get
            {
                // No catch here, so a missing row, a database null or a value that is not Int64
                // throws to the caller.
                return (long)row["Dueseneingabe_proz"];
            }
        }

        public long FlaschenAnzahl
        {
            get
            {
                try
                {
                    // A database null gives 0 without reaching the catch. PipeData.getReducers
                    // treats a count of exactly 1 as a single-container plant.
                    return row["FlaschenAnzahl"].GetType() == typeof(DBNull) ? 0 : (long)row["FlaschenAnzahl"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public long FlaschenArtikelnummer
        {
            get
            {
                try
                {
                    return (long)row["FlaschenArtikelnummer"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public double Flaschendruck_us
        {
            get
            {
                try
                {
                    // PipeData.read() uses this value as is in imperial mode instead of converting
                    // Flaschendruck.
                    return (double)row["Flaschendruck_us"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public double Flaschendruck
        {
            get
            {
                try
                {
                    return (double)row["Flaschendruck"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public int SystemType
        {
            get
            {
                // The (int) cast unboxes, so the column must hold an Int32, and errors are not
                // caught.
                return (int)row["SystemType"];
            }
        }

        public double Ausbringzeit
        {
            get
            {
                try
                {
                    return (double)row["Ausbringzeit"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public double HoeheNN
        {
            get
            {
                try
                {
                    // Passes the stored value through MtoF for display. HoeheNNNoConvert returns
                    // the stored value unchanged.
                    return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)row["HoeheNN"], true);
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public double HoeheNNNoConvert
        {
            get
            {
                try
                {
                    return (double)row["HoeheNN"];
                }
                catch (Exception)
                {
                    return 0;
                }
            }
        }

        public string ScheduleHD
        {
            get
            {
                try
                {
                    return (string)row["ScheduleHD"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public string ScheduleD
        {
            get
            {
                try
                {
                    return (string)row["ScheduleD"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public string Duesenkatalog
        {
            get
            {
                try
                {
                    return (string)row["Duesenkatalog"];
                }
                catch (Exception)
                {
                    return "";
                }
            }
        }

        public double Umgebungstemperatur
        {
            get
            {
                try
                {
                    // A null or non-double value falls through to normalTemp, so an unset
                    // temperature shows 70 in imperial mode and 21 otherwise.
                    return ConvertMetricImperialCAA.convertMetricImperialCAA.CtoF((double)row["Umgebungstemperatur"], true);
                }
                catch (Exception)
                {
                    // The fallback is the standard room temperature in the current unit system.
                    return normalTemp;
                }
            }
        }

        /// <summary>
        /// Localised captions for the data properties. FlaschenAnzahlStr returns fixed text without
        /// going through res.Str.
        /// </summary>
        public string AusbringzeitStr
        {
            get
            {
                return res.Str("Discharge Time");
            }
        }

        public string HoeheNNStr
        {
            get
            {
                return res.Str("Altitude");
            }
        }

        public string ScheduleHDStr
        {
            get
            {
                return res.Str("Pipe Schedule");
            }
        }

        public string DuesenkatalogStr
        {
            get
            {
                return res.Str("Nozzle Type");
            }
        }

        public string UmgebungstemperaturStr
        {
            get
            {
                return res.Str("Room Temperature");
            }
        }

        public string FlaschenArtikelnummerStr
        {
            get
            {
                return res.Str("Container");
            }
        }

        public string FlaschenAnzahlStr
        {
            get
            {
                return "Requested Containers";
            }
        }

        /// <summary>
        /// With no rows, row keeps its previous value, which is null before the first successful
        /// read. An error is logged as fatal and leaves both fields unchanged. dt can be null when
        /// SqlUtils.read returns null.
        /// </summary>
        public void read()
        {
            try
            {
                string sql = $@"SELECT * FROM Anlagendaten";

                dt = SqlUtils.read(sql);
                if (dt != null && dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.ElvoLix, "PlantData.read error: " + e.Message, true);
            }
        }
    }
}
