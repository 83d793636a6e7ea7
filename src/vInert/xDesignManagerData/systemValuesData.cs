/*
 * Loads the first row of the SystemWerte table through the shared project connection in
 * table.dbProject and exposes its columns as read-only typed properties, with label properties
 * resolved through ZenbeRel.res.Str. read() or setRow() must run before any value getter, because
 * each getter indexes row directly.
 */
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace xDesignManagerData {
    public class systemValuesData {
        /// <summary>
        /// Stays null until read() or setRow() runs, and read() sets it back to null when the table
        /// has no rows, so any value getter then throws a NullReferenceException.
        /// </summary>
        private DataRow row;
        public DataTable dt;

        public long Projekt_Id {
            // Each getter unboxes the stored object directly, so a DBNull or a value of another
            // type in the column makes the cast throw instead of returning a default.
            get { return (long)row["Projekt_Id"]; }
        }
        public double Arbeitsdruck {
            get { return (double)row["Arbeitsdruck"]; }
        }
        public double Fluessiges_Volumen {
            get { return (double)row["Fluessiges_Volumen"]; }
        }
        public double Volumen_Rohrsystem {
            get { return (double)row["Volumen_Rohrsystem"]; }
        }
        public double Masse_LM {
            get { return (double)row["Masse_LM"]; }
        }
        public double min_Luftausstroemzeit {
            get { return (double)row["min_Luftausstroemzeit"]; }
        }
        public double Einstroemzeit {
            get { return (double)row["Einstroemzeit"]; }
        }
        public double MP_max {
            get { return (double)row["MP_max"]; }
        }
        public double Zeit_Q_spez {
            get { return (double)row["Zeit_Q_spez"]; }
        }
        public double DischargeTime95 {
            get { return (double)row["DischargeTime95"]; }
        }
        public double DischargeTimeDesign {
            get { return (double)row["DischargeTimeDesign"]; }
        }

        public string ProjektIdStr => ZenbeRel.res.Str("Project Id");
        public string ArbeitsdruckStr => ZenbeRel.res.Str("Arbeitsdruck");
        public string Zeit_Q_spezStr => ZenbeRel.res.Str("Discharge time Qspec ");
        public string DischargeTime95Str => ZenbeRel.res.Str("Discharge time at 95% ");



        /// <summary>
        /// Lets a caller point the getters at a row loaded elsewhere without querying the database.
        /// </summary>
        public void setRow(DataRow r) { row = r; }
        public void read() {
            // The connection is shared and owned by table, so only the command is disposed here
            // and the connection stays open.
            using (var c = new SQLiteCommand(table.dbProject)) {
                c.CommandText = "select * from SystemWerte";
                var r = c.ExecuteReader();
                dt = new DataTable();
                dt.Load(r);
                // Only the first row is used, and any further rows are left in dt.
                if (dt.Rows.Count > 0) {
                    row = dt.Rows[0];
                } else row = null;
            }
        }
    }// end of systemValuesData
}// end of namespace
