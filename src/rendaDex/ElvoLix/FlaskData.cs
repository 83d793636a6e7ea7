using System;
using System.Data;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    /// <summary>
    /// Read-only access to a single flask from the mxdm flask tables.
    /// </summary>
    public class FlaskData
    {
        public DataRow row;

        /// <summary>
        /// Every accessor returns 0 or "" when no row is loaded or the column value cannot be cast,
        /// so a missing flask reads as empty instead of throwing.
        /// </summary>
        public long ArtNr { get { try { return (long)row["ArtNr"]; } catch { return 0; } } }
        public double Volumen { get { try { return (double)row["Volumen"]; } catch { return 0; } } }
        public double Volumen_us { get { try { return (double)row["Volumen_us"]; } catch { return 0; } } }
        public double Druck { get { try { return (double)row["Druck"]; } catch { return 0; } } }
        public double Druck_us { get { try { return (double)row["Druck_us"]; } catch { return 0; } } }
        /// <summary>Rated fill level</summary>
        public double NomFuellmenge { get { try { return (double)row["NomFuellmenge"]; } catch { return 0; } } }
        /// <summary>Valve residual volume</summary>
        public double Zuschlagmenge { get { try { return (double)row["Zuschlagmenge"]; } catch { return 0; } } }
        public string Ventil { get { try { return (string)row["Ventil"]; } catch { return ""; } } }

        /// <summary>Localised alias — shown in reports instead of the German column name "ArtNr".</summary>
        public string ArtNrStr => res.Str("Part Number");
        /// <summary>Localised alias — shown in reports instead of the German column name "Volumen".</summary>
        public string VolumenStr => res.Str("Volume");
        /// <summary>Localised alias — shown in reports instead of the German column name "Druck".</summary>
        public string DruckStr => res.Str("Pressure");
        /// <summary>Localised alias — shown in reports instead of the German column name "Ventil".</summary>
        public string VentilStr => res.Str("Valve");

        /// <summary>Overfill limit: NomFuellmenge when set, otherwise full geometric volume.</summary>
        public double get_max_fill(double volume)
        {
            // MX1230 ignores the rated fill and allows 120% of volume; for example 100 gives 120.
            if (table.systemConfig.isMX1230) return volume * 1.2;
            if (NomFuellmenge > 0) return NomFuellmenge;
            return volume;
        }

        /// <summary>Minimum fill: 90% of NomFuellmenge when set, otherwise 90% of geometric volume.</summary>
        public double get_min_fill(double volume)
        {
            // MX1230 uses a 40% lower bound; for example 100 gives 40, while other systems give
            // 90.
            if (table.systemConfig.isMX1230) return volume * 0.4;
            if (NomFuellmenge > 0) return NomFuellmenge * 0.9;
            return volume * 0.9;
        }

        /// <summary>
        /// Loads a single flask row from the attached mxdm database.
        /// </summary>
        /// <param name="artNr">Flask article number</param>
        /// <returns>0 = OK, 1 = not found / error</returns>
        public int readFlask(long artNr)
        {
            // Article number 0 is treated as no flask and fails without a query.
            if (artNr == 0) return 1;
            try
            {
                string db = "mxdm";
                string sql;
                if (table.systemConfig.isMX1230)
                {
                    sql = $@"SELECT ArtNr,
                        Volumen,
                        COALESCE(Volumen_us, Volumen)         AS Volumen_us,
                        Druck,
                        Druck_us,
                        COALESCE(nomFuellmenge, 0.0)          AS NomFuellmenge,
                        COALESCE(Zuschlagmenge, 0.0)          AS Zuschlagmenge,
                        COALESCE(Ventil, '')                  AS Ventil
                        FROM {db}.flaschen
                        WHERE ArtNr = {artNr}";
                }
                else
                {
                    // The inert table has other column names, so they are aliased to the MX1230
                    // shape; 28.3168 turns liters into cubic feet and 14.5038 turns bar into psi,
                    // for example 80 L is about 2.83 and 200 bar is 2900.8.
                    sql = $@"SELECT ArtNr,
                        CAST(Nennvolumen AS REAL)             AS Volumen,
                        ROUND(Nennvolumen / 28.3168, 2)       AS Volumen_us,
                        CAST(Druckstufe AS REAL)              AS Druck,
                        ROUND(Druckstufe * 14.5038, 1)        AS Druck_us,
                        COALESCE(nomFuellmenge, 0.0)          AS NomFuellmenge,
                        0.0                                   AS Zuschlagmenge,
                        COALESCE(CAST(Ventiltyp AS TEXT), '') AS Ventil
                        FROM {db}.flaschenInert
                        WHERE ArtNr = {artNr}";
                }

                DataTable dt = SqlUtils.read(sql);
                // On failure row keeps whatever it held before, so earlier values stay readable.
                if (dt == null || dt.Rows.Count == 0)
                {
                    log.warn(log.eApp.Undefined,
                        "FlaskData.readFlask: no row for ArtNr=" + artNr);
                    return 1;
                }
                row = dt.Rows[0];
                return 0;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.Undefined,
                    "FlaskData.readFlask error: " + ex.Message, true);
                return 1;
            }
        }

        // Backward-compat alias
        public int read(long artNr) { return readFlask(artNr); }
    }
}
