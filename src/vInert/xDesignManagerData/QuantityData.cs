/*
 * Keeps one row of the Mengenauslegung table in memory and exposes its columns as typed
 * properties. read() must run first: it loads the table and keeps the first row, which every
 * getter reads and write() changes. Setters go through write(), which skips unchanged values and
 * resets an out-of-range temperature. For temperature or concentration it also raises the two
 * change events unless told not to. updateRoomTempConcentrationAgentQty() writes the in-memory
 * values, the room's total agent quantity and the system limits back to Anlagendaten and
 * Mengenauslegung.
 */
using System;
using ConvertMetricImperialCAA;
using System.Data;
using System.Data.SQLite;
using System.Windows.Forms;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData
{
    public class QuantityData
    {
        /// <summary>
        /// Only konzentration is used here, as the FlagKonzentration value; the later members take
        /// 1401, 1402 and 1403 by implicit numbering.
        /// </summary>
        private enum MengenauslegungFlag
        {
            konzentration = 1400,
            KBFaktor,
            mcf,
            none
        }

        /// <summary>
        /// Shared by all properties; until read() sets it, getters throw and write() does nothing.
        /// </summary>
        public DataRow row;
        public string TableName = "Anlagendaten";
        DataTable dtContainer = new DataTable();

        public int Id
        {
            get => (int)row["Id"];
            set => row["Id"] = value;
        }
        public double Konzentration
        {
            get => (double)row["Konzentration"];
            set => write("Konzentration", value);
        }
        /// <summary>
        /// Same column as Konzentration, but the setter passes invokeEvents false, so neither
        /// change event fires.
        /// </summary>
        public double KonzentrationNoEvent
        {
            get => (double)row["Konzentration"];
            set => write("Konzentration", value, false);
        }
        public int FlagKonzentration
        {
            get => (int)row["FlagKonzentration"];
            set => write("FlagKonzentration", value);
        }
        public double Loeschmittelmenge
        {
            get => (double)row["Loeschmittelmenge"];
            set => write("Loeschmittelmenge", value);
        }

        public double VdS_k_Faktor
        {
            get => (double)row["VdS_k_Faktor"];
            set => write("VdS_k_Faktor", value);
        }
        public double FaktorMengenauslegung
        {
            get => (double)row["FaktorMengenauslegung"];
            set => write("FaktorMengenauslegung", value);
        }
        /// <summary>
        /// The getter passes the stored value through CtoF2 and the setter passes input through
        /// FtoC2 before write, so callers see the other scale from the column;
        /// UmgebungstempNoConvert returns the column as stored.
        /// </summary>
        public double Umgebungstemp
        {
            get => convertMetricImperialCAA.CtoF2((double)row["Umgebungstemp"]);
            set => write("Umgebungstemp", convertMetricImperialCAA.FtoC2(value));
        }
        public double UmgebungstempNoEvent
        {
            get => convertMetricImperialCAA.CtoF2((double)row["Umgebungstemp"]);
            set => write("Umgebungstemp", convertMetricImperialCAA.FtoC2(value), false);
        }
        public double UmgebungstempNoConvert
        {
            get => (double)row["Umgebungstemp"];
            set { }
        }
        long fixTemp(double t)
        {
            if (convertMetricImperialCAA.isImperial && t == 69)
                return 70;
            else
                return (long)t;
        }
        public double UmgebungstempMax
        {
            get => (double)row["UmgebungstempMax"];
            set => write("UmgebungstempMax", value);
        }
        public double UmgebungstempMin
        {
            get => (double)row["UmgebungstempMin"];
            set => write("UmgebungstempMin", value);
        }
        public string KonzentrationStr => res.Str("Concentration ");
        public string FlagKonzentrationStr => "Concentration Flags";
        public string LoeschmittelmengeStr => "Extinguishing amount";
        public string VdS_k_FaktorStr => "VdS_k_Faktor";
        public string FaktorMengenauslegungStr => "factor for amount interpretation";
        public string UmgebungstempStr => res.Str("Room Temperature");
        public string UmgebungstempMaxStr => "Ambient Temp Max";
        public string UmgebungstempMinStr => "Ambient Temp Min";


        public QuantityData()
        {
        }
        public int count() => dtContainer.Rows.Count;
        /// <summary>
        /// Clears the cached table, loads every row of Mengenauslegung and keeps the first; an
        /// empty table makes Rows[0] throw.
        /// </summary>
        public void read()
        {
            using var c = new SQLiteCommand(table.dbProject);
            c.CommandText = "select * from Mengenauslegung";
            var r = c.ExecuteReader();
            dtContainer.Clear();
            dtContainer.Load(r);
            row = dtContainer.Rows[0];
        }
        public delegate void volumeAgenRetotalDelegate();
        public event volumeAgenRetotalDelegate volumeAgentRetotalEvent;
        public delegate void designConcentrationChangedDelegate();
        public event designConcentrationChangedDelegate designConcentrationChanged;
        /// <summary>
        /// Returns early when row is null or the stored value already equals newVal, so repeated
        /// sets raise no events. Only the temperature and concentration columns get the range check
        /// and events; other columns are just stored.
        /// </summary>
        public void write(string index, object newVal, bool invokeEvents = true)
        {
            if (row == null) return;
            if (row[index].Equals(newVal)) return;
            row[index] = newVal;

            if (index == "Umgebungstemp" || index == "Konzentration")
            {
                // The check uses the converting Umgebungstemp getter, not the raw column, against
                // the system configuration limits.
                if (Umgebungstemp < table.systemConfig.MinTemp || Umgebungstemp > table.systemConfig.MaxTemp) //  set to default
                {
                    MsgBox.Show(string.Format(res.Str("Invalid Temperature. Setting to {0} {1}"), convertMetricImperialCAA.CtoF(21).ToString(), convertMetricImperialCAA.strDegrees), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    // The reset always writes to the temperature column, so the temperature
                    // becomes 21 and a concentration being set keeps its new value.
                    row["Umgebungstemp"] = (double)21;
                }
                // designConcentrationChanged is raised before volumeAgentRetotalEvent; each is
                // skipped when it has no subscribers.
                if (invokeEvents)
                {
                    designConcentrationChanged?.Invoke();
                    volumeAgentRetotalEvent?.Invoke();
                }
            }
        }
        /// <summary>
        /// Both updates run in one command with no WHERE clause, so every row of each table is set;
        /// the Konzentration and Loeschmittelmenge parameters feed both statements.
        /// </summary>
        public void updateRoomTempConcentrationAgentQty() // calc agent qty and write room temp.
        {
            // The room total goes through LbToKg and is rounded to one decimal, so a converted
            // 12.34 is stored as 12.3.
            double al = Math.Round(convertMetricImperialCAA.LbToKg(table.room.TotalAgentQty),1);
            using var c = new SQLiteCommand(table.dbProject);
            c.CommandText = "update Anlagendaten set " +
                "Umgebungstemperatur = :Umgebungstemperatur, " +
                "Loeschmittelmenge= :Loeschmittelmenge , " +
                "Konzentration= :Konzentration;";

            c.CommandText += "update Mengenauslegung set " +
                "Umgebungstemp = :Umgebungstemp , " +
                "Konzentration= :Konzentration," +
                "UmgebungstempMax= :UmgebungstempMax," +
                "UmgebungstempMin= :UmgebungstempMin," +
                "FaktorMengenauslegung= :FaktorMengenauslegung," +
                "FlagKonzentration= :FlagKonzentration," +
                "Loeschmittelmenge= :Loeschmittelmenge," +
                "VdS_k_Faktor = :VdS_k_Faktor";

            // Temperature is written as stored, not through the converting getter, and the same
            // value fills Umgebungstemperatur in Anlagendaten.
            c.Parameters.Add("Umgebungstemp", DbType.Double).Value = UmgebungstempNoConvert;
            c.Parameters.Add("UmgebungstempMin", DbType.Double).Value = table.systemConfig.MinTemp;
            c.Parameters.Add("UmgebungstempMax", DbType.Double).Value = table.systemConfig.MaxTemp;
            c.Parameters.Add("Konzentration", DbType.Double).Value = Konzentration;
            c.Parameters.Add("Loeschmittelmenge", DbType.Double).Value = al;
            c.Parameters.Add("Umgebungstemperatur", DbType.Double).Value = UmgebungstempNoConvert;
            // VdS_k_Faktor is always written as 0 and FlagKonzentration as the konzentration
            // member, 1400.
            c.Parameters.Add("VdS_k_Faktor", DbType.Double).Value = 0;
            c.Parameters.Add("FaktorMengenauslegung", DbType.Double).Value = table.plant.FaktorMengenauslegung;
            c.Parameters.Add("FlagKonzentration", DbType.Int32).Value = MengenauslegungFlag.konzentration;
            c.ExecuteNonQuery();
        }
    }
}
