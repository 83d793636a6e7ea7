/*
 * Wraps one room's row of the Druckausgleich table, chosen by read(Raumname). Setters that go
 * through write() skip unchanged values, persist the change with Update.saveNow and raise
 * ventChangedEvent, while the other setters change only the in-memory row. The bulk methods run
 * SQL directly on table.dbProject over every row and then raise the event without reloading dt or
 * row. The CVT properties convert between the stored metric values and imperial units. dOverUnder
 * holds per-agent pressure limits and picks the imperial or metric set each time it is read.
 */
using ConvertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using ZenbeRel;
using static xDesignManagerData.VentData;

namespace xDesignManagerData {
    public class VentData {
        #region declarations 

        /// <summary>
        /// Passed only to Update.saveNow; every SQL string in this class spells the table name
        /// itself.
        /// </summary>
        private const string TableName = "Druckausgleich";
        /// <summary>
        /// These numbers match the Richtlinie values checked in read() and written by init().
        /// </summary>
        public enum eRichtlinie { ISO = 12, FSSA = 3 };
        public delegate void ventChangedDelegate(string action);
        /// <summary>
        /// Listeners receive "update" from write(), "updateVentConcentration" from
        /// updateVentConcentration(), and "updateVentVolume" from both updateVentVolume() and
        /// init().
        /// </summary>
        public event ventChangedDelegate ventChangedEvent;
        internal readonly Dictionary<int, string> ventTypes = new Dictionary<int, string>();
        public DataRow row;
        public DataTable dt;
        public long Projekt_Id {
            get { return (long)row["Projekt_Id"]; }
            // Like the other setters that assign row directly, this one neither saves to the
            // database nor raises ventChangedEvent.
            set { row["Projekt_Id"] = value; }
        }
        public string Raumname {
            get { return (string)row["Raumname"]; }
            set { row["Raumname"] = value; }
        }
        public long Richtlinie {
            get { return (long)row["Richtlinie"]; }
            set { row["Richtlinie"] = value; }
        }
        public double dp_Raum_o {
            get { return (double)row["dp_Raum_o"]; }
            // Goes through write(), so the new value is saved and listeners are notified unless it
            // equals the stored value.
            set { write("dp_Raum_o", value); }
        }
        public double dp_Raum_oCVT {
            // Reads the shared table.vent instance rather than this one, so the result matches
            // this object only when this object is table.vent.
            get { return ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_o); }
            // Converts from psf to Pa and then assigns through dp_Raum_o, so the value is saved
            // and the event is raised.
            set { dp_Raum_o = ConvertMetricImperialCAA.convertMetricImperialCAA.PsfToPa(value); }
        }
        public double dp_Raum_u {
            get { return (double)row["dp_Raum_u"]; }
            set { write("dp_Raum_u", value); }
        }
        public double dp_Raum_uCVT {
            get { return ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_u); }
            set { dp_Raum_u = ConvertMetricImperialCAA.convertMetricImperialCAA.PsfToPa(value); }
        }
        public double MP_LM {
            get { return (double)row["MP_LM"]; }
            set { row["MP_LM"] = value; }
        }
        public double Vol_Raum {
            get { return (double)row["Vol_Raum"]; }
            set { row["Vol_Raum"] = value; }
        }
        public double konzentration {
            get { return (double)row["konzentration"]; }
            set { row["konzentration"] = value; }
        }
        public double luftfeuchte {
            get { return (double)row["luftfeuchte"]; }
            set { write("luftfeuchte", value); }
        }
        public double leckageflaeche {
            // Any exception, such as a null row, a DBNull value or a missing column, is swallowed
            // and reported as 0; XX_pos, XX_neg and LWG read their columns the same way.
            get {
                try {
                    return (double)row["leckageflaeche"];
                } catch { return 0; }
            }
            set { write("leckageflaeche", value); }
        }
        public double leckageflaecheCVT {
            get { return convertMetricImperialCAA.Cm2ToInch2(leckageflaeche); }
            set { leckageflaeche = convertMetricImperialCAA.Inch2toCm2(value); }
        }

        public double XX_pos {
            get {
                try {
                    return (double)row["XX_pos"];
                } catch { return 0; }
            }
            set { row["XX_pos"] = value; }
        }
        public double XX_neg {
            get {
                try {
                    return (double)row["XX_neg"];
                } catch { return 0; }
            }
            set { row["XX_neg"] = value; }
        }
        public double MaxTemp {
            get { return (double)row["MaxTemp"]; }
            set { row["MaxTemp"] = value; }
        }
        public double LWG {
            get {
                try {
                    return (double)row["lwg"];
                } catch { return 0; }
            }
            set { write("lwg", value); }
        }
        /// <summary>
        /// Treats LWG as a percentage, so XX_pos 50 with LWG 25 gives 50 / 0.25 = 200. LWG at or
        /// below 0 returns 0 and so avoids a division by zero.
        /// </summary>
        public double XX_pos_val {
            get {
                if (table.vent.LWG <= 0)
                    return 0;
                return table.vent.XX_pos / (table.vent.LWG / 100);
            }
        }
        /// <summary>
        /// Has no setter, so the value is only ever read from the loaded row.
        /// </summary>
        public double Oeffnungszeit {
            get { return (double)row["Oeffnungszeit"]; }
        }
        public double DischargeTime95 {
            get { return (double)row["DischargeTime95"]; }
        }
        public double hoehe {
            get { return (double)row["hoehe"]; }
            set { row["hoehe"] = value; }
        }
        public int AutoOeffnung {
            get { return (int)row["AutoOeffnung"]; }
            set { row["AutoOeffnung"] = value; }
        }

        public string Projekt_IdStr { get { return "Projekt Id"; } }
        public string RaumnameStr {get { return "Room"; } }
        public string RichtlinieStr { get { return "Standard"; } }
        public string dp_Raum_oStr { get { return ZenbeRel.res.Str("Max Allowable overpressure"); } }
        public string dp_Raum_uStr { get { return ZenbeRel.res.Str("Max Allowable underpressure"); } }
        public string MP_LMStr { get { return "MP_LM"; } }
        public string Vol_RaumStr { get { return ZenbeRel.res.Str("Room Volume"); } }
        public string konzentrationStr { get { return "Concentration"; } }
        public string luftfeuchteStr { get { return ZenbeRel.res.Str("Humidity"); } }
        public string leckageflaecheStr { get { return ZenbeRel.res.Str("Existing Vent Area"); } }
        public string XX_posStr { get { return "?"; } }
        public string XX_negStr { get { return ZenbeRel.res.Str("Calculated Vent Area"); } }
        public string MaxTempStr {get { return "Max Temp"; }}
        /// <summary>
        /// Held only in memory, not in the row, so the value is neither saved nor reloaded by
        /// read().
        /// </summary>
        public double MaxCalcOverVal { get; set; }
        public double MaxCalcUnderVal { get; set; }
        public string MaxCalcOverValStr { get { return ZenbeRel.res.Str("Max calculated overpressure"); } }

        public string MaxCalcUnderValStr { get { return ZenbeRel.res.Str("Max calculated underpressure"); } }

        #endregion

        #region OverUnderPressure
        /// <summary>
        /// Holds an imperial (I) and a metric (M) minimum, maximum and default for under- and
        /// over-pressure. The public accessors test convertMetricImperialCAA.isImperial on every
        /// read, so switching units changes their results without rebuilding the object.
        /// </summary>
        public class OverUnder {

            public OverUnder(double minUnderI, double maxUnderI, double defUnderI, double minUnderM, double maxUnderM, double defUnderM, 
                double minOverI, double maxOverI, double defOverI, double minOverM, double maxOverM, double defOverM) {
                this.minUnderI = minUnderI;
                this.maxUnderI = maxUnderI;
                this.defUnderI = defUnderI;
                this.minUnderM = minUnderM;
                this.maxUnderM = maxUnderM;
                this.defUnderM = defUnderM;

                this.minOverI = minOverI;
                this.maxOverI = maxOverI;
                this.defOverI = defOverI;
                this.minOverM = minOverM;
                this.maxOverM = maxOverM;
                this.defOverM = defOverM;
            }
            double minUnderI { get; set; }
            double maxUnderI { get; set; }
            double defUnderI { get; set; }
            double minUnderM { get; set; }
            double maxUnderM { get; set; }
            public double defUnderM { get; set; }

            double minOverI { get; set; }
            double maxOverI { get; set; }
            double defOverI { get; set; }
            double minOverM { get; set; }
            double maxOverM { get; set; }
            public double defOverM { get; set; }

            public double minOver { get { return convertMetricImperialCAA.isImperial ? this.minOverI : this.minOverM; } }
            public double maxnOver { get { return convertMetricImperialCAA.isImperial ? this.maxOverI : this.maxOverM; } }
            public double defOver { get { return convertMetricImperialCAA.isImperial ? this.defOverI : this.defOverM; } }

            public double minUnder { get { return convertMetricImperialCAA.isImperial ? this.minUnderI : this.minUnderM; } }
            public double maxnUnder { get { return convertMetricImperialCAA.isImperial ? this.maxUnderI : this.maxUnderM; } }
            public double defUnder { get { return convertMetricImperialCAA.isImperial ? this.defUnderI : this.defUnderM; } }
        }
        /// <summary>
        /// Static, so every VentData shares it; the Argon entry supplies 0 for each under-pressure
        /// value.
        /// </summary>
        public static Dictionary<Configuration.eAgent, OverUnder> dOverUnder = new Dictionary<Configuration.eAgent, OverUnder>() {
                    {Configuration.eAgent.MX1230, new OverUnder(0.2, 25, 4.18, 10, 1200, 200, 0.2, 6.25, 4.18, 10, 300, 200)},
                    {Configuration.eAgent.Argon,  new OverUnder(0, 0, 0, 0, 0, 0, 0.2, 20, 4.18, 10, 960, 200)} };
        #endregion

        public VentData() {
            // The static event keeps a reference to every constructed instance, and each one
            // reruns init() when the agent changes; table.init() normally creates just one
            // instance.
            Configuration.agentChangedEvent += Configuration_agentChangedEvent;
        }
        private void Configuration_agentChangedEvent(long agent) {
            init();
        }

        public void setRow(DataRow r) { row = r; }
        
        /// <summary>
        /// Binds the room name as a parameter and keeps only the first matching row.
        /// </summary>
        public void read(string roomToLoad) {
            using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject)) {
                c.CommandText = "select * from Druckausgleich where Raumname=:Raumname";
                c.Parameters.Add("Raumname", System.Data.DbType.String).Value = roomToLoad;
                var r = c.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
                if (dt.Rows.Count > 0) {
                    row = dt.Rows[0];
                    // When Richtlinie is neither 12 nor 3, a warning is logged but row stays set
                    // to the loaded row.
                    if (Richtlinie != 12 && Richtlinie != 3) {
                        log.warn(log.eApp.REVIT, "Only ISO is supported for vent calculation.");
                        return;
                    }
                } else {
                    // When no row matches, dt is replaced by an empty table but row keeps the row
                    // of the previously loaded room.
                    log.fatal(log.eApp.REVIT, "Raum " + roomToLoad + " does not exist in vent table (Druckausgleich)", true);
                }
            }
        }
        /// <summary>
        /// Reads MaxTemp from the first row of the whole table, whatever room is loaded, and
        /// applies no unit conversion. The fallback below is returned both when the table is empty
        /// and after an exception has been logged.
        /// </summary>
        public double getMaxTempNoConvert() {
            try {
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject)) {
                    c.CommandText = "select MaxTemp from Druckausgleich";
                    var r = c.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(r);
                    if (dt.Rows.Count > 0) {
                        return (double)dt.Rows[0]["MaxTemp"];
                    }
                }
            } catch (Exception ex) {
                log.fatal(log.eApp.REVIT, "ventData getMaxTemp ex:" + ex.Message, true);
            }
            return 29.44;
        }

        /// <summary>
        /// Takes Fahrenheit, converts it to Celsius and accepts values from 21 to 50 °C inclusive.
        /// For example, 100 °F gives about 37.8 °C and is saved, while 60 °F gives about 15.6 °C
        /// and shows the message instead.
        /// </summary>
        public void setMaxTemp(double maxTemp) {
            try {
                maxTemp = ConvertMetricImperialCAA.convertMetricImperialCAA.FtoC(maxTemp); // in Viking DB maxTemp is in CELSIUS!!!!
                if (maxTemp < 21 || maxTemp > 50) {
                    // The limits are converted back to Fahrenheit so that the message uses the
                    // same unit as the input.
                    BelsaVia.MsgBox.Show(string.Format(ZenbeRel.res.Str("Maximum temperature must be between {0} and {1}"),
                        ConvertMetricImperialCAA.convertMetricImperialCAA.CtoF(21, true), ConvertMetricImperialCAA.convertMetricImperialCAA.CtoF(50, true)),
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    return;
                }
                write("MaxTemp", maxTemp);
            } catch (Exception ex) {
                log.fatal(log.eApp.REVIT, "ventData setMaxTemp ex:" + ex.Message, true);
            }
        }

        /// <summary>
        /// Compares boxed values with Equals, so a double equal to the stored one is skipped, while
        /// a DBNull column always takes the new value. The row is updated and saved before the
        /// event fires, so listeners read the new value.
        /// </summary>
        public void write(string index, object newVal) {
            if (row[index].Equals(newVal))
                return;
            row[index] = newVal;
            Update.saveNow(TableName, index, newVal);
            ventChangedEvent?.Invoke("update");
        }

        internal void updateVentConcentration() {
            try {
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject)) {
                    // Updates every row, not just the loaded one. A row whose Raumname has no
                    // match in Raeume gets NULL from the subquery, and the in-memory dt and row
                    // stay stale until read() runs again.
                    c.CommandText = "update Druckausgleich set konzentration= (select Raeume.konzentration from Raeume where Raeume.raum=Druckausgleich.Raumname)";
                    c.ExecuteNonQuery();
                }
                ventChangedEvent?.Invoke("updateVentConcentration");
            } catch (Exception ex) {
                log.fatal(log.eApp.REVIT, "ventData updateVentConcentration ex:" + ex.Message, true);
            }

        }
        public void updateVentVolume() {
            try {
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject)) {
                    // Applies the same rules as updateVentConcentration: every row is updated,
                    // unmatched names get NULL and the loaded row is not refreshed.
                    c.CommandText = "update Druckausgleich set Vol_Raum= (select Raeume.Volumen from Raeume where Raeume.raum=Druckausgleich.Raumname)";
                    c.ExecuteNonQuery();
                }
                ventChangedEvent?.Invoke("updateVentVolume");
            } catch (Exception ex) {
                log.fatal(log.eApp.REVIT, "ventData updateVentVolume ex:" + ex.Message, true);
            }

        }
        internal void init() {
            try {
                using (var c = new System.Data.SQLite.SQLiteCommand(table.dbProject)) {
                    // Sets Richtlinie to 12 for every row when isOXEO is true and to 3 otherwise,
                    // in a command that also carries the second statement.
                    c.CommandText = "update Druckausgleich set Richtlinie=" + (table.systemConfig.isOXEO ? 12 : 3).ToString() + ";";
                    c.CommandText += "update Druckausgleich set lwg=100 where lwg<10;"; // geen openings added yet, make sure value is not 0
                    c.ExecuteNonQuery();
                }
                // Raises "updateVentVolume" after these changes, so listeners handle them as a
                // volume change; the loaded row is not reloaded.
                ventChangedEvent?.Invoke("updateVentVolume");
            } catch (Exception ex) {
                log.fatal(log.eApp.REVIT, "ventData updateVentVolume ex:" + ex.Message, true);
            }
        }
    } // end of ventData
} // end of namespace
