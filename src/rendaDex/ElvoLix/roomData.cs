/*
 * Loads room data from the project database and exposes the fields of one chosen row as
 * properties. read fills dt with one row per room part, joined to its room and zone; a caller
 * picks a row with setRow, and the getters then read from it, converting lengths, volumes and
 * quantities with convertMetricImperialCAA and returning "" or 0.0 when the row is null, a column
 * is missing or a value can't be cast. The other methods run their own queries on Raumteile,
 * Raeume and selneRix and return new tables, lists, dictionaries or numbers, logging failures and
 * returning empty or zero results. allRoomsResidualOxygen builds a per-room table, loads flask,
 * nozzle and zone data, then calls the residual concentration update.
 */
using ConvertMetricImperialCAA;
using Microsoft.Win32;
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
    /// verwaltung und events von der raum datenbank/tabelle
    /// </summary>
    public class RoomData
    {
        /// <summary>
        /// Raum- Datenbank
        /// </summary>
        public DataTable dt { get; private set; }

        /// <summary>
        /// Raum- Datenbank
        /// </summary>
        public DataTable dtResidualOxygen { get; private set; }

        /// <summary>
        /// current <see cref="DataTable"/> row, that is used for all the properties        
        /// </summary>
        private DataRow row = null;

        /// <summary>
        /// set another datarow to work with
        /// </summary>
        /// <param name="r"></param>
        public void setRow(DataRow r)
            => this.row = r;

        /// <summary>
        /// builds the room data-table with all room variables
        /// and the zone of each room
        /// </summary>
        public void read()
        {
            // The LEFT JOIN on selneRix keeps room parts whose room has no zone, just as
            // raeume is LEFT JOINed.
            try
            {
                // IIF turns a NULL Q into 0.0, so the Q getter's double cast works for those
                // parts. qsp is taken explicitly from Raumteile because selneRix also has a qsp
                // column. zone_id and zone_name are NULL for parts without a zone, and ZoneName
                // then falls into its catch and returns "".
                var cmd = @"SELECT Raumteil, Raumteile.Raum, Bezeichnung,
                    Laenge, Breite, Hoehe, Vol, Vg, IIF(Q IS NULL,0.0,Q) AS Q,
                    Raumteile.qsp AS qsp, Zusatzmenge, Konzentration,
                    selneRix.id AS zone_id, selneRix.name AS zone_name
                    FROM Raumteile
                    LEFT JOIN raeume ON raeume.raum = Raumteile.raum
                    LEFT JOIN selneRix ON raeume.zone_id = selneRix.id";
                dt = SqlUtils.read(cmd);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"RoomData.read error: {ex.Message}", true);
                // dt becomes an empty table, so code that loops over dt.Rows finds nothing. The
                // cached row is not cleared and still points into the old table.
                dt = new DataTable();
            }
        }

        /// <summary>
        /// Loads all rooms from the Raeume table into <see cref="dtResidualOxygen"/>.
        /// </summary>
        public void allRoomsResidualOxygen()
        {
            try
            {
                // Volumen and zone_id come straight from Raeume. The tMin/tNorm/tMax columns start
                // as 0.0 and the DisableRow/hideRow flags start as 0, so the table already has
                // every result and flag column before the residual calculation runs.
                var cmd = @"SELECT id, raum AS name, Volumen, zone_id,
                    0.0 AS tMinAgent, 0.0 AS tMinO2,
                    0.0 AS tNormAgent, 0.0 AS tNormO2,
                    0.0 AS tMaxAgent, 0.0 AS tMaxO2,
                    0 AS DisableRow, 0 AS hideRow
                    FROM Raeume";
                dtResidualOxygen = SqlUtils.read(cmd);

                // Ensure flask is loaded
                try
                {
                    // The flask is read only when none is cached and the plant has a positive
                    // article number. A failure is logged as a warning and does not stop the
                    // method.
                    if (table.flask.row == null && table.plant.FlaschenArtikelnummer > 0)
                        table.flask.readFlask(table.plant.FlaschenArtikelnummer);
                }
                catch (Exception exFlask)
                {
                    log.warn(log.eApp.VikingReportsGui, $"allRoomsResidualOxygen: load flask failed: {exFlask.Message}");
                }
                // Ensure nozzle and zone data are freshly loaded
                try { table.nozzle.read(false); } catch { }
                try { table.selneRix.read(); } catch { }

                // This runs after all three loads so it sees current flask, nozzle and zone data.
                // Any exception from it reaches the outer catch, which replaces dtResidualOxygen
                // with an empty table.
                Calculations.ResidualConcentration.updateRoomDataTableResidualConcentration();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"RoomData.allRoomsResidualOxygen error: {ex.Message}", true);
                dtResidualOxygen = new DataTable();
            }
        }

        /// <summary>
        /// gets a small datatable with just room name volume, vg, fluiq
        /// </summary>
        /// <returns></returns>
        public DataTable allRoomsVQ()
        {
            try
            {
                // Groups room parts by room, and v is volume minus reduction. Example: parts with
                // vol 30 and 20 and vg 5 and 0 give vol 50, vg 5, v 45. No unit conversion is
                // applied here, unlike the single-row getters. SQLite's SUM yields NULL for a room
                // whose Q values are all NULL.
                var cmd = @"SELECT raum AS name, SUM(vol) AS vol, SUM(vg) AS vg,
                    SUM(vol)-SUM(vg) AS v, SUM(Q) AS q
                    FROM Raumteile GROUP BY Raum";
                // A null read result becomes an empty table, so this method never returns null.
                return SqlUtils.read(cmd) ?? new DataTable();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"RoomData.allRoomsVQ error: {ex.Message}", true);
                return new DataTable();
            }
        }

        /// <summary>
        /// gets a list with just room names
        /// </summary>
        /// <returns></returns>
        public System.Collections.Generic.List<string> allRooms()
        {
            try
            {
                // A null result gives an empty list. Names keep the order the query returns, and a
                // NULL Raum becomes a null entry.
                var dt = SqlUtils.read("SELECT Raum FROM Raeume");
                if (dt == null) return new System.Collections.Generic.List<string>();
                return dt.AsEnumerable()
                    .Select(r => r.Field<string>("Raum"))
                    .ToList();
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"RoomData.allRooms error: {ex.Message}", true);
                return new System.Collections.Generic.List<string>();
            }
        }
        
        /// <summary>
        /// Returns the qsp stored on the zone row itself. COALESCE turns NULL into 0.0. An unknown
        /// zone id returns no row, so the method falls through to 0.
        /// </summary>
        internal double getQsp(long zoneId)
        {
            try
            {
                var obj = SqlUtils.executeScalar($"SELECT COALESCE(qsp, 0.0) FROM selneRix WHERE id = {zoneId}", true);
                // Parsing the string form accepts whatever numeric type the scalar comes back as;
                // a failed parse also ends at 0.
                if (obj != null && double.TryParse(obj.ToString(), out double qsp))
                    return qsp;
            }
            catch (Exception ex) { log.warn(log.eApp.VikingReportsGui, $"RoomData.getQsp(zoneId): {ex.Message}"); }
            return 0;
        }

        /// <summary>
        /// Unlike the zone overload, this sums qsp over all parts of the named room. An unknown
        /// room gives a NULL sum, which COALESCE turns into 0.0.
        /// </summary>
        internal double getQsp(string name)
        {
            try
            {
                // The name goes through SqlUtils.fixText before it is placed inside the quoted
                // literal.
                var safeName = SqlUtils.fixText(name);
                var obj = SqlUtils.executeScalar($"SELECT COALESCE(SUM(qsp), 0.0) FROM Raumteile WHERE Raum = '{safeName}'", true);
                if (obj != null && double.TryParse(obj.ToString(), out double qsp))
                    return qsp;
            }
            catch (Exception ex) { log.warn(log.eApp.VikingReportsGui, $"RoomData.getQsp(name): {ex.Message}"); }
            return 0;
        }

        public System.Collections.Generic.Dictionary<string, double> allSpacesAgentQty(bool qsp = true)
        {
            try
            {
                var qspOrQ = qsp ? "qsp" : "q";
                // The key joins room and part name with '|', e.g. "Lab|North". Only parts with
                // positive vol are included, and the qsp flag picks the qsp or q column. A NULL
                // value becomes 0.0. Two parts with the same room and name make ToDictionary
                // throw; that is caught, logged, and an empty dictionary is returned.
                DataTable dt = SqlUtils.read($"SELECT Raum||'|'||Bezeichnung AS roomspace, {qspOrQ}\r\n                    FROM Raumteile WHERE vol > 0");
                if (dt == null) return new System.Collections.Generic.Dictionary<string, double>();
                return dt.AsEnumerable()
                         .ToDictionary<DataRow, string, double>(
                             row => row.Field<string>(0),
                             row => row.Field<double?>(1) ?? 0.0);
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.VikingReportsGui, $"RoomData.allSpacesAgentQty error: {ex.Message}", true);
                return new System.Collections.Generic.Dictionary<string, double>();
            }
        }


        /// <summary>
        /// Column header texts for the room part grid, each passed through res.Str.
        /// </summary>
        public string strRaum
            => res.Str("Room Name");
        public string strBezeichnung
            => res.Str("Room Space");
        public string strLaenge
            => res.Str("Length");
        public string strBreite
            => res.Str("Width");
        public string strHoehe
            => res.Str("Height");
        public string strVol
            => res.Str("Volume");
        public string strVg
            => res.Str("Reduction");
        public string strVeff
            => res.Str("Total Volume");
        public string strQ
            => res.Str("Required Quantity");
        public string strZusatzmenge
            => res.Str("Extra");

        /// <summary>
        /// The string and concentration getters return the stored value unconverted. A null row,
        /// missing column or DBNull gives "" or 0.0.
        /// </summary>
        public string Raum
        {
            get
            {
                try { return (string)row[$"Raum"]; }
                catch { return ""; }
            }
        }

        public string Bezeichnung
        {
            get
            {
                try { return (string)row[$"Bezeichnung"]; }
                catch { return ""; }
            }
        }

        public string ZoneName
        {
            get
            {
                try { return (string)row[$"zone_name"]; }
                catch { return ""; }
            }
        }

        public double Konzentration
        {
            get
            {
                try { return (double)row[$"Konzentration"]; }
                catch { return 0.0; }
            }
        }

        /// <summary>
        /// Lengths go through MtoF with the flags true and false. Any failure, including a null
        /// row, gives 0.0.
        /// </summary>
        public double Laenge
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)row[$"Laenge"], true, false); }
                catch { return 0.0; }
            }
        }
        public double Breite
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)row[$"Breite"], true, false); }
                catch { return 0.0; }
            }
        }
        public double Hoehe
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)row[$"Hoehe"], true, false); }
                catch { return 0.0; }
            }
        }
        /// <summary>
        /// Volumes go through M3toF3. A NULL Vg makes Vg and Veff return 0.0.
        /// </summary>
        public double Vol
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3((double)row[$"Vol"]); }
                catch { return 0.0; }
            }
        }
        public double Vg
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3((double)row[$"Vg"]); }
                catch { return 0.0; }
            }
        }
        /// <summary>
        /// Subtracts in stored units and converts once. Example: Vol 50 and Vg 5 convert 45.
        /// </summary>
        public double Veff
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3((((double)row[$"Vol"]) - ((double)row[$"Vg"]))); }
                catch { return 0.0; }
            }
        }
        /// <summary>
        /// Quantities go through KgToLb with true. Q from read is never NULL because of the IIF,
        /// but a NULL Zusatzmenge returns 0.0.
        /// </summary>
        public double Q
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb((double)row[$"Q"],true); }
                catch { return 0.0; }
            }
        }
        public double Zusatzmenge
        {
            get
            {
                try { return ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb((double)row[$"Zusatzmenge"], true); }
                catch { return 0.0; }
            }
        }

        /// <summary>
        /// Taken from the zone with the largest agent quantity, so it is only correct after
        /// table.selneRix.read() has run.
        /// </summary>
        public double TotalVolume
            => table.selneRix.TotalVolume;

        public double TotalAgentQty
        {
            get
            {
                try
                {
                    // Sums Q over all room parts in kg, then converts to pounds. This is a
                    // different total from the per-zone maximum in SelneRixData.
                    object obj = SqlUtils.executeScalar("SELECT COALESCE(SUM(Q), 0.0) FROM Raumteile", true);
                    // The sum is parsed and then converted. A null or unparsable scalar, or an
                    // exception (logged as a warning), gives 0.0.
                    if (obj != null && double.TryParse(obj.ToString(), out double val))
                        return ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(val, true);
                }
                catch (Exception ex) { log.warn(log.eApp.VikingReportsGui, $"RoomData.TotalAgentQty: {ex.Message}"); }
                return 0.0;
            }
        }

        public string TotalAgentQtyStr
            => res.Str("Total Agent Quantity");

        public string TotalVolumeStr
            => res.Str("Total Volume");
            
        /// <summary>
        /// Umgebungstemp falls back to 70 or 21 when table.qty has no row, so these headers always
        /// contain a temperature number.
        /// </summary>
        public string strAgentConcentrationMin
            => res.Str("Agent Concentration") + Environment.NewLine + " [Vol-%] " + table.qty.Umgebungstemp.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;
        public string strResidualOxygenMin
            => res.Str("Residual Oxygen") + Environment.NewLine + " [Vol-%] " + table.qty.Umgebungstemp.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees;

    }
}
