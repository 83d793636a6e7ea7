/*
 * Exposes one nozzle row from a join of the Duesen and Duesenauslegung tables through typed
 * properties, and loads, converts and totals nozzle discharge data. read first refreshes
 * AustragAmt in Duesen through updateAustragAmt, then loads the joined rows into dt and converts
 * each row in place from metric to imperial units for display. Every property reads or writes
 * whichever DataRow was last set by setRow or by the loop in read, so that row is shared state and
 * must be set before any property is used. The discharge totals query the database directly and
 * return 0 on any failure.
 */
using System;
using System.Data;
using System.Text;
using ConvertMetricImperialCAA;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix {
    public class NozzleData {

        /// <summary>
        /// Null until setRow or read assigns it; any property read before then throws a
        /// NullReferenceException.
        /// </summary>
        private DataRow row { get; set; }
        /// <summary>
        /// Holds the rows loaded by the last read; read replaces it with an empty table when the
        /// query returns null or an error occurs, so it is never null after read returns.
        /// </summary>
        public DataTable dt { get; private set; }

        /// <summary>
        /// These direct casts throw if the column holds DBNull or a value of another type; only
        /// Blende and p_vor fall back to 0.
        /// </summary>
        public Int64 DNr { get { return (Int64)row["DNr"]; } }
        public Int64 RP_ein { get { return (Int64)row["RP_ein"]; } }
        public string Bezeichnung { get { return (string)row["Bezeichnung"]; } }
        public Int64 Artikelnummer { get { return (Int64)row["Artikelnummer"]; } }
        public Int64 Spruehwinkel { get { return (Int64)row["Spruehwinkel"]; } }
        public string Raum { get { return (string)row["Raum"]; } }
        public string Raumteil { get { return (string)row["Raumteil"]; } }

        public string NennweiteText { get { return (string)row["NennweiteText"]; } private set { row["NennweiteText"] = value; } }
        /// <summary>
        /// A failed cast, such as on DBNull, yields 0, which BlendeAdj and getNozzlePartNumber
        /// treat as having no orifice.
        /// </summary>
        public double Blende { get { try { return (double)row["Blende"]; } catch { return 0; } } private set { row["Blende"] = value; } }

        public double BlendeAdj {
            get{
                double step = 0.004;
                if (Blende == 0)
                    return 0;
                // Rounds Blende up to the next point on the grid 0.118 + k·0.004; the inner "+
                // step" then "% step" keeps negative offsets positive. Example: 0.120 gives offset
                // 0.002, remainder 0.002, result 0.122; 0.100 gives C# remainder -0.002, which
                // becomes 0.002, so the result is 0.102.
                double remainder = Math.Round(step - ((Blende - 0.118) % step + step) % step, 3);
                // A value already on the grid makes the remainder round to 0 or to step, and
                // either way Blende comes back unchanged.
                if (remainder != step)
                    return Blende + remainder;
                return Blende;
            }
        }
        public double p_vor { get { try { return (double)row["p_vor"]; } catch { return 0; } } private set { row["p_vor"] = value; } }

        /// <summary>
        /// Reads the AustragAmt column, which read has converted to lb.
        /// </summary>
        public double AustragQty { get { return (double)row["AustragAmt"]; } }
        public double Austrag_LM { get { return (double)row["Austrag_LM"]; } private set { row["Austrag_LM"] = value; } }

        public double Zeit { get { return (double)row["Zeit"]; } private set { row["Zeit"] = value; } }
        public double LaufzeitZurDuese { get { return (double)row["LaufzeitZurDuese"]; } private set { row["LaufzeitZurDuese"] = value; } }

        /// <summary>
        /// Recomputed from the current row on each access, with a lookup through table.nozzleType
        /// each time.
        /// </summary>
        public string PartNumber { get {return getNozzlePartNumber(); } }

        // Column captions
        public string DNrStr { get { return "Id"; } }
        public string RP_einStr { get { return "Pipe Node"; } }
        public string BezeichnungStr { get { return "Description"; } }
        public string ArtikelnummerStr { get { return "Part Number"; } }
        public string NennweiteStr { get { return "Diameter"; } }
        public string BlendeStr { get { return res.Str("Orifice"); } }
        public string p_vorStr { get { return "Pressure"; } }
        public string RaumStr { get { return "Room Name"; } }
        public string RaumteilStr { get { return "Room Space"; } }
        public string AustragStr { get { return "Discharge"; } }
        public string Austrag_LMStr { get { return "Actual Discharge"; } }
        public string ZeitStr { get { return "Discharge Time"; } }
        public string LaufzeitZurDueseStr { get { return "Actual Runtime"; } }

        // Get total nozzle discharge across all rooms (from hydraulic calculation)
        public double getTotalNozzleDischarge() {
            try {
                // COALESCE turns an empty join into 0.0. The sum comes from the database as stored
                // and is not passed through the KgToLb conversion that read applies to each row.
                var result = SqlUtils.executeScalar(
                    @"SELECT COALESCE(SUM(Duesenauslegung.Austrag_LM), 0.0)
                    FROM Duesenauslegung
                    JOIN Duesen ON Duesen.DNr = Duesenauslegung.Duesennr", true
                );
                return result == null ? 0.0 : Convert.ToDouble(result);
            } catch (Exception ex) {
                BelsaVia.log.warn(BelsaVia.log.eApp.VInert, "NozzleData.getTotalNozzleDischarge error: " + ex.Message);
                return 0.0;
            }
        }

        // Get total nozzle discharge for a specific room (from hydraulic calculation)
        public double getTotalNozzleDischarge(string roomName) {
            try {
                // The room name goes through SqlUtils.fixText before it is placed inside the
                // quoted SQL literal.
                string sanitized = SqlUtils.fixText(roomName);
                var result = SqlUtils.executeScalar(
                     $@"SELECT COALESCE(SUM(da.Austrag_LM), 0.0)
                    FROM Duesenauslegung da
                    JOIN Duesen d ON d.DNr = da.Duesennr
                    WHERE d.Raum = '{sanitized}'", true);
                return result == null ? 0.0 : Convert.ToDouble(result);
            } catch (Exception ex) {
                BelsaVia.log.warn(BelsaVia.log.eApp.VInert, "NozzleData.getTotalNozzleDischarge(room) error: " + ex.Message);
                return 0.0;
            }
        }

        // Get total nozzle discharge for all rooms in a specific zone (from hydraulic calculation)
        public double getTotalNozzleDischargeByZone(Int64 zoneId) {
            try {
                // Nozzles reach a zone through their room space (matched on room and space name)
                // and then their room; a nozzle whose space has no matching Raumteile row is left
                // out of the sum.
                var result = SqlUtils.executeScalar(
                     $@"SELECT COALESCE(SUM(da.Austrag_LM), 0.0)
                    FROM Duesenauslegung da
                    JOIN Duesen d ON d.DNr = da.Duesennr
                    JOIN Raumteile rt ON rt.Raum = d.Raum AND rt.Bezeichnung = d.Raumteil
                    JOIN Raeume r ON r.Raum = rt.Raum
                    WHERE r.zone_id = {zoneId}", true);
                return result == null ? 0.0 : Convert.ToDouble(result);
            } catch (Exception ex) {
                BelsaVia.log.warn(BelsaVia.log.eApp.VInert, "NozzleData.getTotalNozzleDischargeByZone error: " + ex.Message);
                return 0.0;
            }
        }

        /// <summary>
        /// Points every property at the given row, for example a row taken from dt.
        /// </summary>
        public void setRow(DataRow r) {
            row = r;
        }

        /// <summary>
        /// Writes Duesen.AustragAmt for every nozzle before read selects it. Errors are logged and
        /// not rethrown.
        /// </summary>
        private void updateAustragAmt() {
            try {
                if (table.nozzle == null)
                    return;

                // The dictionary only acts as a guard: when no space agent quantities exist,
                // nothing is updated.
                var dic = table.room.allSpacesAgentQty(true);
                if (dic == null || dic.Count == 0)
                    return;

                // Dueseneingabe_proz = 0: direct discharge mode
                if (table.plant.Dueseneingabe_proz != 0) {
                    // Keyed by room name and holds each room's zone agent quantity.
                    var zoneDict = table.selneRix.getZoneQty();
                    
                    // Get all nozzles with their rooms
                    var dtNozzles = SqlUtils.read("select rp_ein,Raum, austrag from duesen");
                    if (dtNozzles == null || dtNozzles.Rows.Count == 0)
                        return;

                    var sb = new StringBuilder();
                    foreach (DataRow r in dtNozzles.Rows) {
                        var rp_ein = Convert.ToInt64(r["rp_ein"]);
                        var room = (string)r["Raum"];
                        var austrag = Convert.ToDouble(r["austrag"]);
                        double amt = 0;
                        if (!zoneDict.ContainsKey(room)) {
                            log.warn(log.eApp.VReports, "updateAustragAmt room '" + room + "' is not in a zone.");
                        }
                        // Here Austrag is a percentage of the zone quantity; for example, a zone
                        // quantity of 50 and Austrag 20 give 50 × 0.2 = 10. A room with no zone
                        // gets 0 after the warning above.
                        amt = (zoneDict.ContainsKey(room) ? zoneDict[room] : 0.0) * (austrag / 100.0);
                        // InvariantCulture keeps the decimal point as "." in the SQL. All updates
                        // are joined into one batch and executed once.
                        sb.Append("update Duesen set AustragAmt=" + Math.Round(amt, 3).ToString(System.Globalization.CultureInfo.InvariantCulture) + " where RP_ein =" + rp_ein.ToString() + ";");
                    }
                    if (sb.Length > 0)
                        SqlUtils.execute(sb.ToString());
                } else {
                    // In direct mode Austrag already holds the amount, so it is copied unchanged.
                    SqlUtils.execute("update Duesen set AustragAmt = Austrag;");
                }
            } catch (Exception error) {
                log.fatal(log.eApp.VReports, "updateAustragAmt " + error.Message, true);
            }
        }

        /// <summary>
        /// updateAustragAmt must run first so that the selected AustragAmt reflects the current
        /// zone quantities. NennweiteText is selected as a blank placeholder so the column exists
        /// for the loop to fill.
        /// </summary>
        public void read(bool generateEvent = true) {
            try {
                updateAustragAmt();
                string sql = @"SELECT Duesen.DNr, Duesen.RP_ein, Duesen.Bezeichnung,
                    Duesen.Artikelnummer, Duesen.Nennweite, ' ' AS NennweiteText,
                    Duesen.Spruehwinkel, Duesen.Raum, Duesen.Raumteil,
                    Duesen.Austrag, Duesen.AustragAmt AS AustragAmt,
                    Duesenauslegung.Austrag_LM, Duesenauslegung.p_vor, Duesenauslegung.Blende,
                    Duesenauslegung.LaufzeitZurDuese, Duesenauslegung.L_v, Duesenauslegung.Zeit
                    FROM Duesen
                    JOIN Duesenauslegung ON Duesenauslegung.Duesennr = Duesen.DNr";
                dt = SqlUtils.read(sql);
                if (dt == null) { dt = new DataTable(); return; }

                foreach (DataRow r in dt.Rows) {
                    // Assigning row lets the private setters below write into this row; after the
                    // loop, row is left on the last row.
                    row = r;
                    NennweiteText = ConvertMetricImperialCAA.convertMetricImperialCAA.mapMmToInch((Int64)r["Nennweite"]);
                    // Each getter returns the metric value just loaded, and the setter overwrites
                    // it with the converted one. A fresh read re-queries, so values are never
                    // converted twice.
                    Austrag_LM = Math.Round(convertMetricImperialCAA.KgToLb(Austrag_LM, true, false), convertMetricImperialCAA.decimalPts_lb);
                    Zeit = Math.Round(Zeit, 2);
                    LaufzeitZurDuese = Math.Round(LaufzeitZurDuese, 2);
                    p_vor = Math.Round(convertMetricImperialCAA.barToPsi(p_vor, false), 1);
                    Blende = Math.Round(convertMetricImperialCAA.MmToInch(Blende, false), 3);
                    r["Bezeichnung"] = BezeichnungToName(Bezeichnung);
                    // True means direct discharge mode, where Austrag holds an amount in kg rather
                    // than a percentage.
                    bool AustragMode = (table.plant.Dueseneingabe_proz == 0);

                    try {
                        // Normalize discharge fields: if the plant uses zone-based discharge
                        // (Dueseneingabe_proz != 0) then the backend stores Austrag as a percent.
                        // Convert AustragAmt into lb for UI display.
                        if (AustragMode) {
                            // Austrag is converted to lb and copied into AustragAmt, so both
                            // columns show the same amount.
                            double aus_lb =Math.Round( convertMetricImperialCAA.KgToLb(Convert.ToDouble(r["Austrag"]),true, false),3);
                            r["Austrag"] = aus_lb;
                            r["AustragAmt"] = aus_lb;
                        } else {
                            var raw = r["AustragAmt"];
                            // In percent mode only AustragAmt is converted and Austrag stays a
                            // percentage; DBNull counts as 0.
                            double aus_lb = Math.Round( convertMetricImperialCAA.KgToLb(raw == DBNull.Value ? 0.0 : Convert.ToDouble(raw),true, false),3);
                            r["AustragAmt"] = aus_lb;
                         }
                    } catch (Exception exAusLb) {
                        log.warn(log.eApp.VReports, "NozzleData.read: error normalizing Austrag/AustragAmt - " + exAusLb.Message);
                    }
                }
            } catch (Exception error) {
                log.fatal(log.eApp.VInert, "NozzleData.read error: " + error.Message, true);
                dt = new DataTable();
            }
        }

        /// <summary>
        /// Builds the part number in three tiers: a nomenclature from table.nozzleType, then the
        /// DCM format, then the raw Artikelnummer, which is also returned on any error.
        /// </summary>
        private string getNozzlePartNumber() {
            try {
                Int64 nomenclature = 0;
                try {
                    nomenclature = table.nozzleType.getNozzlePartNumber(Artikelnummer, Spruehwinkel);
                } catch {
                    nomenclature = 0;
                }
                if (nomenclature != 0) {
                    string pt = nomenclature.ToString();
                    if (Blende == 0)
                        pt += "D-0000"; //means fixed discharge constant (MV)
                    else {
                        // Blende holds inches after read. For example, nomenclature 12345 with
                        // Blende 0.122 gives "12345D-0.122", and removing the dot gives
                        // "12345D-0122".
                        pt += "D-" + Blende.ToString("N3", System.Globalization.CultureInfo.InvariantCulture);
                        pt = pt.Replace(".", "");
                    }
                    return pt;
                } else if (SystemConfiguration.Nozzle.isDCMNozzle) {
                    string pt = Artikelnummer.ToString();
                    // For example, Artikelnummer 1234567 becomes "12345-67"; numbers of five
                    // digits or fewer stay as they are.
                    if (pt.Length > 5) //first 5 digits of part number are constant.
                        pt = pt.Substring(0, 5) + "-" + pt.Substring(5);
                    return pt;
                }
                return Artikelnummer.ToString();
            } catch (Exception ex) {
                log.warn(log.eApp.VReports, "getNozzlePartNumber error: " + ex.Message);
                return Artikelnummer.ToString();
            }
        }

        public static string BezeichnungToName(string bezeichnung) {
            // The replacements run in order and leave spaces in place, so "Düse Blende 2,5"
            // becomes " Orifice 2.5". A null argument throws.
            return bezeichnung.Replace("Blende", "Orifice").Replace("Düse", "").Replace(",", ".").Replace("für", "DCM");
        }


    }
}
