/*
 * Loads, edits and deletes nozzle records in the project SQLite database and shows them in a
 * DataTable converted to display units (lb, ft, psi, inch). Nozzle rows live in Duesen and their
 * calculated results in Duesenauslegung, joined on Duesennr = DNr. The typed properties all read
 * and write one current DataRow, chosen by setRow or by the loop in read(). Agent-quantity fields
 * are kept in step by updateAustragAmt, autoCalc and recalculateAustrag, and each of these ends by
 * calling read() to reload the table. Static events for agent, room-volume and calculation-state
 * changes call back into an instance to clear results, rebalance or delete nozzles.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Globalization;
using Zenvizo;

using configNameSpace;
using vListData;
using BelsaVia;
using ConvertMetricImperialCAA;
using System.Linq;
using CleanAgentAssistant.helpers;
using ZenbeRel;

namespace xDesignManagerData
{
    /// <summary>
    /// Most properties cast the column value straight to long, double or string, so a DBNull or
    /// missing column throws InvalidCastException or ArgumentException. The exceptions are
    /// Artikelnummer with no row, and p_vor and Blende.
    /// </summary>
    public class NozzleData
    {
        /// <summary>
        /// Used as the target table when setFieldValue saves a single field through Update.saveNow.
        /// </summary>
        private static readonly string TableName = "Duesen";

        /// <summary>
        /// Current row behind every data property. It is null until setRow or read() assigns it,
        /// and after read() it points at the last loaded row.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Replaced with a fresh table on every read(). After read() its mass, length, pressure and
        /// orifice columns hold imperial values, not the metric values stored in the database.
        /// </summary>
        public DataTable dt;
        public DataTable dtPartNumber;

        /// <summary>
        /// Built from the current row's Artikelnummer, Spruehwinkel and Blende, so it depends on
        /// Blende already being in inches as read() leaves it.
        /// </summary>
        public string PartNumber
        {
            get
            {
                return getNozzlePartNumber();
            }
        }

        public long DNr
        {
            get { return (long)row["DNr"]; }
            set { row["DNr"] = value; }
        }

        public long RP_ein
        {
            get { return (long)row["RP_ein"]; }
            set { row["RP_ein"] = value; }
        }

        public long Nennweite
        {
            get { return (long)row["Nennweite"]; }
            set { row["Nennweite"] = value; }
        }

        public string NennweiteText
        {
            get { return (string)row["NennweiteText"]; }
            set { row["NennweiteText"] = value; }
        }

        public long Spruehwinkel
        {
            get { return (long)row["Spruehwinkel"]; }
            set { row["Spruehwinkel"] = value; }
        }

        public long Bohrungszahl
        {
            get { return (long)row["Bohrungszahl"]; }
            set { row["Bohrungszahl"] = value; }
        }

        /// <summary>
        /// Unlike the other getters this one tolerates a null row and returns 0, so
        /// getNozzlePartNumber can be reached without a selected row.
        /// </summary>
        public long Artikelnummer
        {
            get {
                if(row!=null)
                    return (long)row["Artikelnummer"];
                return 0;
            }
            set { row["Artikelnummer"] = value; }
        }

        public double Austrag
        {
            get { return (double)row["Austrag"]; }
            set { row["Austrag"] = value; }
        }
        
        public string Bezeichnung
        {
            get { return (string)row["Bezeichnung"]; }
            set { row["Bezeichnung"] = value; }
        }
        /// <summary>
        /// Maps stored German descriptions to display names by plain substring replacement, e.g.
        /// "Blende 3,2" becomes "Orifice 3.2". Removing "Düse" can leave a leading space. A null
        /// argument throws.
        /// </summary>
        public static string BezeichnungToName(string Bezeichnung)
        {
            return Bezeichnung.Replace("Blende", "Orifice").Replace("Düse", "").Replace(",", ".").Replace("für", "DCM");
        }

        public string Raumteil
        {
            get { return (string)row["Raumteil"]; }
            set { row["Raumteil"] = value; }
        }

        public string Raum
        {
            get { return (string)row["Raum"]; }
            set { row["Raum"] = value; }
        }

        public string Typ
        {
            get { return (string)row["Typ"]; }
            set { row["Typ"] = value; }
        }

        public long Duese_Artnr
        {
            get { return (int)row["Duese_Artnr"]; }
        }

        /// <summary>
        /// Fixed English column captions, paired by name with the data properties they label.
        /// </summary>
        public string DNrStr
        {
            get { return "Id"; }
        }
        public string RP_einStr
        {
            get { return "Pipe Node"; }
        }

        public string NennweiteStr
        {
            get { return "Diameter"; }
        }

        public string SpruehwinkelStr
        {
            get { return "Spray Angle"; }
        }

        public string BohrungszahlStr
        {
            get { return "hole number"; }
        }
        public string ArtikelnummerStr
        {
            get { return "Part Number"; }
        }

        public string AustragStr
        {
            get { return "Discharge"; }
        }

        public string BezeichnungStr
        {
            get { return "Description"; }
        }

        public string RaumteilStr
        {
            get { return "Room Space"; }
        }

        public string RaumStr
        {
            get { return "Room Name"; }
        }

        public string FlagsStr
        {
            get { return "Flags"; }
        }

        public string TypStr
        {
            get { return "Type"; }
        }
        public string max_menge_25_barStr
        {
            get { return "max_menge_25_barStr"; }
        }

        public string max_menge_42_50_barStr
        {
            get { return "max_menge_42_50_barStr"; }
        }

        /// <summary>
        /// Reads the AustragAmt column, which read() has already converted from kg to lb and
        /// rounded to 3 decimals.
        /// </summary>
        public double AustragQty
        {
            get { return (double)row["AustragAmt"]; }
        }

        public double Austrag_LM
        {
            get { return (double)row["Austrag_LM"]; }
            set { row["Austrag_LM"] = value; }
        }

        public double Zeit
        {
            get { return (double)row["Zeit"]; }
            set { row["Zeit"] = value; }
        }

        public double LaufzeitZurDuese
        {
            get { return (double)row["LaufzeitZurDuese"]; }
            set { row["LaufzeitZurDuese"] = value; }
        }

        public double L_v
        {
            get { return (double)row["L_v"]; }
            set { row["L_v"] = value; }
        }

        /// <summary>
        /// Any failure, such as a DBNull value or a missing column, is reported as 0 instead of
        /// throwing.
        /// </summary>
        public double p_vor
        {
            get {
                try
                {
                    return (double)row["p_vor"];
                }
                catch { return 0; }
            }
            set { row["p_vor"] = value; }
        }

        /// <summary>
        /// Like p_vor, a missing or non-double value reads as 0. The value is in mm in the database
        /// and in inches after read().
        /// </summary>
        public double Blende
        {
            get {
                try
                {

                    return (double)row["Blende"];
                }
                catch { return 0; }
            }
            set { row["Blende"] = value; }
        }

        /// <summary>
        /// Rounds Blende up to the next step of the grid 0.118 + k·0.004. Adding 0.004 before the
        /// second modulo keeps values below 0.118 positive. Example: 0.120 gives a difference of
        /// 0.002, a remainder of 0.002, so 0.122 is returned. An exact grid value such as 0.122
        /// comes back unchanged.
        /// </summary>
        public double BlendeAdj
        {
            get
            {
                if (Blende == 0)
                    return 0;
                double rem = Math.Round((0.004 - ((Blende - 0.118) % 0.004 + 0.004) % 0.004), 3);
                if(rem != 0.004)
                {
                    return Blende + rem;
                }
                return Blende;
            }
        }

        public string Austrag_LMStr
        {
            get { return "Actual Discharge"; }
        }

        public string ZeitStr
        {
            get { return "Discharge Time"; }
        }

        public string LaufzeitZurDueseStr
        {
            get { return "Actual Runtime"; }
        }

        public string L_vStr
        {
            get { return "Vaporization Length"; }
        }

        public string p_vorStr
        {
            get { return "Pressure"; }
        }

        public string BlendeStr
        {
            get { return "Orifice"; }
        }

        /// <summary>
        /// Raised only by read() when generateEvent is true, after the table has been rebuilt and
        /// converted.
        /// </summary>
        public delegate void nozzleChangeDelegate();
        public event nozzleChangeDelegate nozzleChangeEvent;

        /// <summary>
        /// True only when the shared nozzle table exists, the error list is empty and the
        /// calculated discharge sums to more than zero. The sum reads this instance's dt, so it
        /// sees values in lb after read(). VelriRix_calculationStateChangedEvent zeroes them, which
        /// makes this return false until results are recalculated.
        /// </summary>
        internal bool validCalc()
        {
            if (table.nozzle == null)
                return false;
            if (table.nozzle.dt == null)
                return false;
            if (table.errorList.dt.Rows.Count > 0)
                return false;
            double tot = 0;
            foreach (DataRow dr in dt.Rows)
            {
                tot += (double)dr["Austrag_LM"];
            }
            if (tot <= 0)
                return false;
            return true;

        }

        public bool isDirty { get; internal set; } = false;
        /// <summary>
        /// Each instance hooks three static events, so configuration, room-volume and
        /// calculation-state changes elsewhere reach its handlers.
        /// </summary>
        public NozzleData()
        {
            Configuration.agentChangedEvent += SystemConfig_agentChangedEvent;
            RoomData.volumeChangedEvent += Room_volumeChangedEvent;
            velriRix.calculationStateChangedEvent += VelriRix_calculationStateChangedEvent;
        }

        /// <summary>
        /// When the calculation goes out of date, the calculated columns of every Duesenauslegung
        /// row are zeroed in the database. Austrag_LM is also zeroed in the loaded table, so
        /// validCalc fails until a new calculation runs. Only the in-memory loop is guarded; a
        /// database error here propagates.
        /// </summary>
        private void VelriRix_calculationStateChangedEvent()
        {
            if (Calculations.designManager.calcState == Calculations.eCalcStatus.outofDate)
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = "update Duesenauslegung set Austrag_LM = 0,Zeit=0,LaufzeitZurDuese=0,L_v=0;";
                    cmd.ExecuteNonQuery();
                }
                try
                {
                    if (dt != null)
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            dr["Austrag_LM"] = 0;
                        }
                    }
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Marks results stale first, then rebalances per-nozzle quantities with autoCalc, which
        /// reloads the table.
        /// </summary>
        public void RoomDataChanged()
        {
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            autoCalc();
        }

        /// <summary>
        /// A new agent invalidates every nozzle, so all nozzles are deleted through the shared
        /// instance. Nothing happens while no project file is open.
        /// </summary>
        private void SystemConfig_agentChangedEvent(long agent)
        {
            if(fileManager.isNotOpened)
                    return;
            fixNozzlesForChangedAgent();
        }

        /// <summary>
        /// The container arguments are not used; any volume change triggers the same
        /// stale-and-rebalance sequence as RoomDataChanged.
        /// </summary>
        private void Room_volumeChangedEvent(long containerPartNumber, long containerQty)
        {
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            autoCalc();
        }

        /// <summary>
        /// Selects which row the typed properties act on. Callers must do this before reading or
        /// writing properties outside read().
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Refreshes AustragAmt in the database first, then reloads the joined
        /// Duesen/Duesenauslegung rows into a new dt and converts each row to display units in
        /// place.
        /// </summary>
        public void read(bool generateEvent = true)
        {
            updateAustragAmt();
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    // part_number and NennweiteText start as placeholders and are filled in the
                    // loop below. DNRStr shows the one-based number DNr+1. The three image columns
                    // are bound from parameters.
                    cmd.CommandText = "select '' as part_number , Duesen.DNr,Duesen.DNr+1 as DNRStr, Duesen.RP_ein,Duesen.Typ,Duesen.Bezeichnung,Duesen.Artikelnummer,Duesen.Nennweite,' ' NennweiteText,Duesen.Spruehwinkel,Duesen.AustragAmt,Duesen.Duese_Artnr, Duesen.Raum,Duesen.Raumteil,Duesen.Austrag,Duesenauslegung.Austrag_LM ,Duesenauslegung.p_vor, Duesenauslegung.Blende,Duesenauslegung.LaufzeitZurDuese,Duesenauslegung.L_v, Duesenauslegung.Zeit,:del as delete_image,:add as add_image,:loc as loc_image ";
                    // In multi-zone projects, inner joins through Raumteile, raeume and selneRix
                    // add the zone name. These joins also drop any nozzle whose room space has no
                    // matching room or zone.
                    if(table.selneRix.isMultiZone)
                    {
                        cmd.CommandText += " ,selneRix.name as zone_name ";
                        cmd.CommandText += " from Duesen join Duesenauslegung on Duesenauslegung.Duesennr=Duesen.DNr ";
                        cmd.CommandText += " join Raumteile on Duesen.Raum=Raumteile.Raum and Duesen.Raumteil=Raumteile.bezeichnung";
                        cmd.CommandText += " join raeume on raeume.raum=raumteile.raum join selneRix on selneRix.id=raeume.zone_id  ";
                    }
                    else
                    {
                        cmd.CommandText += " from Duesen join Duesenauslegung on Duesenauslegung.Duesennr=Duesen.DNr ";
                    }

                    cmd.Parameters.Add("add", System.Data.DbType.String).Value = configCommon.addPng;
                    cmd.Parameters.Add("del", System.Data.DbType.String).Value = configCommon.delPng;
                    cmd.Parameters.Add("loc", System.Data.DbType.String).Value = configCommon.showMePng;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(rdr);
                }
                // Dueseneingabe_proz == 0 means Austrag holds an absolute mass in kg, which is
                // shown in lb. Otherwise Austrag is a percentage of the zone quantity and is left
                // unconverted.
                bool PSI = (table.plant.Dueseneingabe_proz == 0);

                foreach (DataRow r in dt.Rows)
                {
                    row = r;
                    if (PSI)
                    {
                        Austrag = Austrag.KgToLb();
                    }
                    // A negative result from getDiameter leaves the stored Nennweite in place; a
                    // result of zero or more overwrites it in the loaded row only.
                    long diam = table.nozzleType.getDiameter(Artikelnummer);
                    if (diam >= 0)
                        row["Nennweite"] = diam;
                    
                    NennweiteText = convertMetricImperialCAA.mapMmToInch((int)Nennweite);
                    // These conversions change only the loaded table. Code that saves a value back
                    // must convert it to metric again, as setFieldValue does for Austrag.
                    Austrag_LM =          Math.Round(Austrag_LM.KgToLb(), convertMetricImperialCAA.decimalPts_lb);
                    r["AustragAmt"] = Math.Round(((double) row["AustragAmt"]).KgToLb(), 3);
                    L_v = L_v.MtoF();
                    Zeit = Math.Round(Zeit, 2);
                    LaufzeitZurDuese = Math.Round(LaufzeitZurDuese, 2);
                    // The two type codes are renamed for display only.
                    if (Typ == "MX1230")
                        Typ = "NCD";
                    if (Typ == "MX200")
                        Typ = "CD";
                    p_vor = Math.Round(p_vor.barToPsi(), 1);
                    Blende = Math.Round(Blende.MmToInch(), 3);
                    Bezeichnung = BezeichnungToName(Bezeichnung);
                    // Filled last because the part number formats Blende, which must already be in
                    // inches.
                    r["part_number"] = this.PartNumber;
                }
                if (generateEvent)
                    nozzleChangeEvent?.Invoke();

            }
            catch (System.Exception e)
            {
                // A failure part-way through leaves dt partly converted, and the change event is
                // not raised.
                log.fatal(log.eApp.designManager, "nozzle data read() " + e.Message, true);
            }
        }

        internal void initializeNozzleTables()
        {
            deleteAllNozzles();
            table.nozzleType.read();
        }


        /// <summary>
        /// If no nozzle sits on the node, ExecuteScalar returns null and the unboxing to long
        /// throws. The exception is caught and only logged as a warning.
        /// </summary>
        public void deleteNozzleAtNode(long node)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = " Select DNr from Duesen where RP_Ein='" + node.ToString() + "';";
                    long DNr = (long)cmd.ExecuteScalar();
                    deleteRow(DNr);
                }
            }
            catch (System.Exception ex)
            {
                log.warn(log.eApp.designManager, "deleteNozzleAtNode " + ex.Message);
            }
        }

        /// <summary>
        /// Clears both nozzle tables, unlinks every pipe node (Duesennr '-1') and empties each
        /// zone's node lists. read() and the stale mark still run even if the SQL failed.
        /// </summary>
        internal void deleteAllNozzles()
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = " Delete from Duesen;";
                    cmd.CommandText += " Delete from Duesenauslegung;";
                    cmd.CommandText += " Update Rohrnetz set Duesennr='-1';";
                    cmd.CommandText += " Update selneRix set nodes='', nozzle_nodes='', selector_valve_node='-1';";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (System.Exception ex)
            {
                log.fatal(log.eApp.designManager, "deleteAllNozzles " + ex.Message, true);
            }
            read();
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
        }

        /// <summary>
        /// Rohrnetz stores the one-based nozzle number, so its rows are matched on DNr + 1. For
        /// example, DNr 4 resets Rohrnetz rows with Duesennr 5. The zone lists are also updated
        /// through deleteFromZone before the table is reloaded.
        /// </summary>
        public void deleteRow(long DNr)
        {
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                {
                    cmd.CommandText = " Delete from Duesen where DNr =:DNr;";
                    cmd.CommandText += " Delete from Duesenauslegung where Duesennr =:DNr;";
                    cmd.CommandText += " Update Rohrnetz set Duesennr= -1 where Duesennr =:Dnr2;";
                    cmd.Parameters.Add("DNr", System.Data.DbType.Int32).Value = DNr;
                    cmd.Parameters.Add("Dnr2", System.Data.DbType.Int32).Value = DNr + 1;
                    
                    cmd.ExecuteNonQuery();
                    table.selneRix.deleteFromZone(DNr);
                }
            }
            catch (System.Exception ex)
            {
                log.warn(log.eApp.designManager, "deleteRow " + ex.Message);
            }
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            read();
        }

        /// <summary>
        /// Goes through the shared table.nozzle instance, so the shared table is the one cleared
        /// and reloaded.
        /// </summary>
        public void fixNozzlesForChangedAgent()
        {
          table.nozzle.deleteAllNozzles();
        }

        /// <summary>
        /// Renames room and space together on every nozzle matching both old values. The loaded
        /// table is not reloaded here and stays stale until the next read().
        /// </summary>
        public void changeRoomName(string saveRaumOrig, string saveRaum, string saveBezeichnung, string saveBezeichnungOrig)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                cmd.CommandText = "update Duesen set Raum = :Raum, Raumteil=:Raumteil where Raum=:oldRaum and Raumteil=:oldRaumteil";
                cmd.Parameters.Add("Raum", System.Data.DbType.String).Value = saveRaum;
                cmd.Parameters.Add("oldRaum", System.Data.DbType.String).Value = saveRaumOrig;
                cmd.Parameters.Add("Raumteil", System.Data.DbType.String).Value = saveBezeichnung;
                cmd.Parameters.Add("oldRaumteil", System.Data.DbType.String).Value = saveBezeichnungOrig;
                cmd.ExecuteNonQuery();
            }
        }
        /// <summary>
        /// Recomputes the stored AustragAmt (absolute agent amount) from Austrag. It does nothing
        /// until the shared table has rows or while no room reports an agent quantity.
        /// </summary>
        private void updateAustragAmt()
        {
            if (table.nozzle.dt == null || table.nozzle.dt.Rows.Count == 0)
                return;
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    var rms = table.room.allSpacesAgentQty(true);
                    if (rms.Count == 0)
                        return;
                    // Same mode test as read(): 0 means Austrag is already absolute, so it is
                    // copied straight across in the else branch.
                    bool normalized = table.plant.Dueseneingabe_proz == 0;
                    if (!normalized)
                    {
                        // Keyed by room name (Raum), not by room space, matching the Raum column
                        // read below.
                        Dictionary<string, double> zoneQty = table.selneRix.getZoneQty();
                        cmd.CommandText = "select rp_ein,Raum, austrag from duesen ";
                        SQLiteDataReader rdr = cmd.ExecuteReader();
                        DataTable dt = new DataTable();
                        dt.Load(rdr);
                        cmd.CommandText = "";
                        foreach (DataRow dr in dt.Rows)
                        {
                            long rp_ein = (long)dr["rp_ein"];
                            string space = (string)dr["Raum"];
                            double austrag = (double)dr["austrag"];
                            double austragAmt = 0;
                            // A missing room is logged and that nozzle is skipped, so its
                            // AustragAmt is left as it is.
                            if (!zoneQty.ContainsKey(space))
                            {
                                log.warn(log.eApp.designManager, "updateAustragAmt room '" + space + " is not in a zone. ");
                                continue;
                            }
                            // In percent mode the amount is the zone total times the percentage.
                            // For example, a zone of 200 with Austrag 25 gives AustragAmt 50.
                            if (!normalized)
                            { austragAmt = zoneQty[space] * (austrag / 100); }
                            else
                            {
                                double zoneTot = zoneQty[space];
                                austragAmt = (austrag / zoneTot) * 100 * zoneTot / 100;

                            }
                            // One UPDATE per nozzle is appended and all are run together after the
                            // loop, so an exception before that point writes nothing.
                            cmd.CommandText += "update Duesen set AustragAmt=" + Math.Round(austragAmt, 3).ToString(CultureInfo.InvariantCulture) + " where RP_ein =" + rp_ein.ToString() + ";";
                        }
                        cmd.ExecuteNonQuery();
                    }
                    else
                    {
                        cmd.CommandText += "update Duesen set AustragAmt = Austrag;";
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (System.Exception ex)
                {
                    log.fatal(log.eApp.designManager, "updateAustragAmt " + ex.Message, true);

                }
            }
        }

        /// <summary>
        /// Balances each room space's required agent quantity equally across the nozzles in it,
        /// then writes the result to both Austrag and AustragAmt and reloads.
        /// </summary>
        public void autoCalc()
        {
            if (table.nozzle.dt == null || table.nozzle.dt.Rows.Count == 0)
                return;
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    bool PSI = (table.plant.Dueseneingabe_proz == 0);
                    cmd.CommandText = "select d.Raum||'|'||d.Raumteil as roomspace, Count(*) as cnt from duesen as d group by d.Raum||'|'||d.Raumteil";
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);

                    // Number of nozzles per room space, keyed "Raum|Raumteil" to match the keys
                    // returned by allSpacesAgentQty.
                    Dictionary<string, long> nozzleCountInSpace = dt.AsEnumerable().ToDictionary(row => row.Field<string>(0), row => row.Field<long>(1));
                    //balance nozzles in a space to get agentQty/#nozzles 
                    var rms = table.room.allSpacesAgentQty(true);

                    if (rms.Count == 0)
                        return;
                    cmd.CommandText = "select rp_ein,Raum||'|'||Raumteil as roomspace from duesen ";

                    rdr = cmd.ExecuteReader();
                    DataTable dtn = new DataTable();
                    dtn.Load(rdr);
                    // ToDictionary throws if an RP_ein appears twice. The exception is caught
                    // below and no updates are run.
                    Dictionary<long, string> nodeToSpace = dtn.AsEnumerable().ToDictionary(row => row.Field<long>(0), row => row.Field<string>(1));

                    Dictionary<string, double> zoneQty = table.selneRix.getZoneQty();
                    cmd.CommandText = "";
                    foreach (string roomspace in nozzleCountInSpace.Keys)
                    {
                        string roomName = roomspace.Split('|')[0];
                        // A room space with nozzles but no agent quantity stops the whole balance:
                        // it logs, reloads and returns without writing anything.
                        if (!rms.ContainsKey(roomspace) || !nozzleCountInSpace.ContainsKey(roomspace))
                        {
                            log.fatal(log.eApp.designManager, "Invalid nozzle to room association. Auto balancing will not be valid. To fix this, delete all nozzles and recreate them", true);
                            read();
                            return;
                        }
                        long qtyNozzles = nozzleCountInSpace[roomspace];
                        // Example: a space needing 90 with 3 nozzles gets 30 per nozzle. With a
                        // zone total of 300 that is 10 percent. Austrag takes the raw amount in
                        // absolute mode and the percentage otherwise, while AustragAmt always
                        // takes the raw amount.
                        double rawNozzleQty = Math.Round(rms[roomspace] / qtyNozzles, 3);
                        // The zone total is looked up by room name only. A room missing from
                        // zoneQty throws KeyNotFoundException, which is caught and logged with the
                        // pending SQL.
                        double percentNozzleQty = (rawNozzleQty / zoneQty[roomName]) * 100;

                        foreach (long node in nodeToSpace.Keys)
                        {
                            if (roomspace == nodeToSpace[node])
                            {
                                cmd.CommandText += "update Duesen set Austrag = " + (PSI ? rawNozzleQty : percentNozzleQty).ToString(CultureInfo.InvariantCulture) + " , AustragAmt = " + rawNozzleQty.ToString(CultureInfo.InvariantCulture) + " where RP_ein =" + node.ToString() + ";";
                            }
                        }
                    }
                    cmd.ExecuteNonQuery();
                    read();

                }
                catch (System.Exception ex)
                {
                    log.fatal(log.eApp.designManager, "autocalc " + ex.Message + System.Environment.NewLine + cmd.CommandText, true);

                }
            }
        }
        /// <summary>
        /// Rewrites Austrag into the form the current mode uses. In absolute mode it treats the
        /// stored value as a percentage; otherwise it treats it as an absolute amount.
        /// </summary>
        public void recalculateAustrag()
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    bool PSI = (table.plant.Dueseneingabe_proz == 0);

                    Dictionary<string, double> zoneQty = table.selneRix.getZoneQty();
                    cmd.CommandText = "select rp_ein,Raum, austrag from duesen ";
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);
                    cmd.CommandText = "";
                    foreach (DataRow dr in dt.Rows)
                    {
                        long rp_ein = (long)dr["rp_ein"];
                        string space = (string)dr["Raum"];
                        double austrag = (double)dr["austrag"];
                        double austragPerc = 0;
                        double austragExact = 0;
                        // Example with zone total 200: a stored 25 becomes 50 for both Austrag and
                        // AustragAmt.
                        if (PSI)
                        { 
                            austragPerc = zoneQty[space] * (austrag/100);
                            austragExact = austragPerc;
                        }
                        else
                        {
                            // Example with zone total 200: a stored 50 becomes Austrag 25
                            // (percent). The AustragAmt expression reduces back to 50.
                            double zoneTot = zoneQty[space];
                            austragPerc = (austrag / zoneTot) * 100;
                            austragExact = (austrag / zoneTot) * 100 * zoneTot / 100;

                        }
                        cmd.CommandText += "update Duesen set Austrag = " + Math.Round(austragPerc, 3).ToString(CultureInfo.InvariantCulture) + ", AustragAmt=" + Math.Round(austragExact, 3).ToString(CultureInfo.InvariantCulture) + " where RP_ein =" + rp_ein.ToString() + ";";
                    }
                    // All per-nozzle updates run as one batch, so a missing zone key earlier
                    // throws before anything is written.
                    cmd.ExecuteNonQuery();
                    read();

                }
                catch (System.Exception ex)
                {
                    log.fatal(log.eApp.designManager, "recalculateAustrag " + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Reads the metric Austrag_LM straight from the database rather than from dt, which holds
        /// lb. The room filter matches Raum only, so all spaces of that room are summed. SUM over
        /// no rows yields DBNull, which returns 0.
        /// </summary>
        public double getTotalNozzleDischarge(string roomName = "")
        {
            //The discharge in ProCalc is in metric units, and used for comparison with list values (which are in metric as well).
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                cmd.CommandText = "select sum(Austrag_LM) as tot from Duesenauslegung";
                if (roomName != "")
                {
                    cmd.CommandText += " join Duesen on DNr=Duesennr where Raum=:roomName";
                    cmd.Parameters.Add("roomName", System.Data.DbType.String).Value = roomName;
                }
                SQLiteDataReader rdr = cmd.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(rdr);
                try
                {
                    if (dt.Rows[0]["tot"].GetType() == typeof(System.DBNull))
                        return 0;
                    return (double)dt.Rows[0]["tot"];
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// nozzle_nodes is inserted as-is into the IN list, so it must already be a comma-separated
        /// list of node numbers. An empty list, a zone with no matching nozzles or any other
        /// failure returns 0.
        /// </summary>
        internal double getTotalNozzleDischargeByZone(long v)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                cmd.CommandText = "select nozzle_nodes from selneRix where id='" + v.ToString() + "'";
                string strNodes = (string)cmd.ExecuteScalar();
                //The discharge in ProCalc is in metric units, and used for comparison with list values (which are in metric as well).
                cmd.CommandText = "select sum(Austrag_LM) as tot from Duesenauslegung join Duesen on DNr=Duesennr where RP_ein in (" + strNodes + ")";
                try
                {
                    return (double)cmd.ExecuteScalar();
                }
                catch { return 0; }
            }
        }

        /// <summary>
        /// Deletes every nozzle in the loaded table one by one, selecting each row with setRow to
        /// read its DNr. The try wraps the whole loop, so the first failure stops the remaining
        /// deletes. Zone node lists are not touched here, unlike deleteRow.
        /// </summary>
        internal void delete()
        {
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);
                    using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
                    {
                        cmd.CommandText = " Delete from Duesen where DNr ='" + DNr.ToString() + "';";
                        cmd.CommandText += " Delete from Duesenauslegung where Duesennr ='" + DNr.ToString() + "';";
                        cmd.CommandText += " Update Rohrnetz set Duesennr= -1 where Duesennr ='" + (DNr + 1).ToString() + "';";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.warn(log.eApp.designManager, "delete " + ex.Message);
            }
            read();
        }

        /// <summary>
        /// Returns 360 whenever the lookup fails, including when no nozzle exists at the node and
        /// Rows[0] throws.
        /// </summary>
        internal long getSprayAngleForNode(long z)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    cmd.CommandText = "select Spruehwinkel from Duesen where rp_ein=:rp_ein;";
                    cmd.Parameters.Add("rp_ein", System.Data.DbType.Int32).Value = z;
                    SQLiteDataReader rdr = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(rdr);
                    return (long)dt.Rows[0]["Spruehwinkel"];
                }
                catch
                {
                    return 360;
                }
            }

        }

        /// <summary>
        /// The two string arguments are not used. When no nozzle sits at the node, nothing is
        /// written to the table.
        /// </summary>
        internal void updateAngle(long node, long angle, string _1, string _2)
        {
            using (SQLiteCommand cmd = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    cmd.CommandText = "update Duesen set Spruehwinkel=:Spruehwinkel where rp_ein=:rp_ein;";
                    cmd.Parameters.Add("rp_ein", System.Data.DbType.Int32).Value = node;
                    cmd.Parameters.Add("Spruehwinkel", System.Data.DbType.Int64).Value = angle;

                    if (cmd.ExecuteNonQuery() == 0)
                    {
                        table.nozzleType.getPartNumber(360, 50);
                    }
                }
                catch
                {
                    log.warn(log.eApp.designManager, "Failed to set spray angle for node:" + node.ToString());
                }
            }

        }

        /// <summary>
        /// Only the "Austrag" field is handled; any other field name is ignored. The value must be
        /// a string, and unparsable text becomes 0.
        /// </summary>
        internal void setFieldValue(string fieldName, object value, long node)
        {
            if (fieldName == "Austrag")
            {
                double newVal;
                double.TryParse((string)value, out newVal);
                // Compared against the current row in display units before conversion, so the
                // caller must first select the row of the same node with setRow.
                if ((double)row[fieldName] == newVal)
                    return;
                if (table.plant.Dueseneingabe_proz == 0)
                {
                    // In absolute mode the entered lb value is stored as kg. A percentage is
                    // stored unchanged.
                    newVal = Math.Round(newVal.LbToKg(), convertMetricImperialCAA.decimalPts_lb);
                }
                string clause = " RP_ein =" + node.ToString();

                Update.saveNow(TableName, clause, fieldName, newVal);
                // The loaded table is not reloaded here, so dt keeps the old value until the next
                // read().
                updateAustragAmt();         //This will update AustragAmt 
                Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            }

        }


        /// <summary>
        /// Uses the nozzle family from the system configuration. VN nozzles append the orifice
        /// size, DCM nozzles hyphenate the article number, and any other nozzle returns the bare
        /// Artikelnummer.
        /// </summary>
        private string getNozzlePartNumber()
        {
            if (SystemConfiguration.Nozzle.isVNNozzle)
            {
                if(Blende == 0.000)
                {
                    // With no orifice, and likewise when lookup fails below, the suffix is
                    // "D-0000".
                    return Artikelnummer.ToString() + "D-" + "0000";
                }
                string nozzle_part_number = table.nozzleType.getNozzlePartNumber(Artikelnummer, Spruehwinkel).ToString();
                if (nozzle_part_number == "0")
                {
                    log.warn(log.eApp.designManager, "A valid nozzle/orifice was not found Artikelnummer=" + Artikelnummer.ToString() + " Duese_Artnr=" + Duese_Artnr.ToString() + " Spruehwinkel=" + Spruehwinkel.ToString());
                    return Artikelnummer.ToString()+ "D-" + "0000";
                }
                // Example: lookup result 12345 with Blende 0.125 gives "12345D-0.125". Stripping
                // the dot turns it into "12345D-0125".
                nozzle_part_number +=  "D-" + Blende.ToString("N3", CultureInfo.InvariantCulture);
                nozzle_part_number = nozzle_part_number.Replace(".", "");
                return nozzle_part_number;
            }
            if (SystemConfiguration.Nozzle.isDCMNozzle)
            {
                string pn = Artikelnummer.ToString();
                // Splits after the fifth digit, e.g. 123456789 becomes "12345-6789". A number
                // shorter than five digits makes Substring throw.
                pn = pn.Substring(0, 5) + "-" + pn.Substring(5);
                return pn;
            }
            return Artikelnummer.ToString();
        }

        internal void fixNozzleDiameterPostCalc()
        {
            // Attaches the design-manager data file as schema d and copies Nennweite from
            // DuesenInert for every nozzle whose Artikelnummer matches artNr, then detaches it.
            // Single quotes in the path are doubled so it stays a valid SQL string literal.
            string update = "update Duesen set ( Nennweite  ) = (SELECT   zz.Nennweite  )  FROM d.DuesenInert as zz where zz.artNr=Duesen.Artikelnummer;";
            string fullPath = ConfigData.designManagerDatPath;
            SqlUtils.execute("ATTACH  '" + (fullPath ?? "").Replace("'", "''") + "' as d;" + update + "DETACH  d;");
        }

        /// <summary>
        /// Sets the diameter of the nozzle whose RP_ein equals the given node.
        /// </summary>
        internal void updateNozzleDiameter(long rP_aus, long nennweite)
        {
            string update = "update Duesen set  Nennweite ='"+nennweite.ToString()+"' where rp_ein='" + rP_aus.ToString()+"';";
            SqlUtils.execute(update);
        }
    }
}
