/*
 * Keeps the single-row viking options table in step with the database. read loads the table into
 * dt and caches its first row. The long properties read straight from that row and pass changes to
 * write, which updates the Projekt_Id 0 row and then the cache. read must run before any getter,
 * because the getters cast row directly and throw while it is null. mechanicalLockoutRequired and
 * usePilotLineLockout combine these options with SafetyKitRequired and the zone count from
 * table.selneRix to choose the lockout.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;

namespace ElvoLix
{
    //this class handles table viking
    public class velriRix
    {
        /// <summary>
        /// Used by read's existence check, by the INSERT in create and by every UPDATE in write.
        /// </summary>
        private const string TableName = "viking";

        private DataRow row = null;
        public DataTable dt;


        /// <summary>
        /// Each getter below casts row directly, so it throws while row is null or when the column
        /// holds NULL. Each setter goes through write, which ignores the call while row is null.
        /// </summary>
        public long BomZones
        {
            get
            {
                return (long)row[$"bom_zones"];
            }
            set
            {
                write($"bom_zones", value);
            }
        }

        public long BOMLockOutValve
        {
            get
            {
                return (long)row[$"bom_lockout_valve"];
            }
            set
            {
                write($"bom_lockout_valve", value);
            }
        }

        public long BOMManualRelease
        {
            get
            {
                return (long)row[$"bom_manual_release"];
            }
            set
            {
                write($"bom_manual_release", value);
            }
        }

        public long BOMSafetyKit
        {
            get
            {
                return (long)row[$"bom_safety_kit"];
            }
            set
            {
                write($"bom_safety_kit", value);
            }
        }

        public long BOMCanadaTanks
        {
            get
            {
                return (long)row[$"bom_canada_tanks"];
            }
            set
            {
                write($"bom_canada_tanks", value);
            }
        }

        public long BOMReserve
        {
            get
            {
                return (long)row[$"bom_reserve"];
            }
            set
            {
                write($"bom_reserve", value);
            }
        }

        public long SignsEng
        {
            get
            {
                return (long)row[$"signs_eng"];
            }
            set
            {
                write($"signs_eng", value);
            }
        }

        public long SignsFra
        {
            get
            {
                return (long)row[$"signs_fra"];
            }
            set
            {
                write($"signs_fra", value);
            }
        }

        public long SignsEsp
        {
            get
            {
                return (long)row[$"signs_esp"];
            }
            set
            {
                write($"signs_esp", value);
            }
        }

        public long NoRack
        {
            get
            {
                return (long)row[$"no_rack"];
            }
            set
            {
                write($"no_rack", value);
            }
        }

        public long IncludeRefillAdapter
        {
            get
            {
                return (long)row[$"includeRefillAdapter"];
            }
            set
            {
                write($"includeRefillAdapter", value);
            }
        }

        /// <summary>
        /// Display labels for each lockout choice. They are built once, when the type is
        /// initialised, so res.Str is evaluated at that moment.
        /// </summary>
        public static Dictionary<eLockout, string> dLockout = new Dictionary<eLockout, string>
        {
            {eLockout.eNone, res.Str("None") },
            {eLockout.eLockoutValve, res.Str("Manual Valve") },
            {eLockout.ePilotLineLockout, res.Str("Pilot Line Lockout") },
        };


        /// <summary>
        /// Example: one zone, BOMSafetyKit 0, SafetyKitRequired false and BOMLockOutValve 0 give
        /// false. Two zones give true whatever the options are. NumberOfZones stays 0 until
        /// table.selneRix.read has run.
        /// </summary>
        public bool mechanicalLockoutRequired
            => (BOMSafetyKit > 0 || SafetyKitRequired || BOMLockOutValve != 0 || table.selneRix.NumberOfZones > 1);

        public bool usePilotLineLockout
        {
            // Worked cases: BOMLockOutValve 2 (manual valve) gives false even when a lockout is
            // required; 1 always gives true; 0 gives true only when mechanicalLockoutRequired
            // holds.
            get
            {
                // A required mechanical lockout is the pilot line lockout unless the manual valve
                // was chosen.
                return ((mechanicalLockoutRequired && BOMLockOutValve != (long)eLockout.eLockoutValve) || BOMLockOutValve == (long)eLockout.ePilotLineLockout);
            }
        }

        /// <summary>
        /// Not stored in the database; it stays false until code in this assembly sets it.
        /// </summary>
        public bool SafetyKitRequired
        {
            get; internal set;
        }

        /// <summary>
        /// initialize the table viking in the database
        /// </summary>
        public velriRix()
        {
        }

        /// <summary>
        /// read the table viking from the db store to the dt and select the first row, if rows are available
        /// </summary>
        public void read()
        {
            // Set only after a first row has been read without error.
            bool tableCreated = false;
            // A missing or empty table (Rows[0]) is recreated and read again; other read failures
            // are passed on. If create also keeps failing, the loop never ends.
            while (!tableCreated)
                using (SQLiteCommand cmd = new SQLiteCommand(table.SqlConnection))
                {
                    cmd.CommandText = $@"select * from viking";
                    bool tableEmpty = false;
                    try
                    {
                        SQLiteDataReader dr = cmd.ExecuteReader();
                        dt = new DataTable();
                        dt.Load(dr);
                        // tableEmpty is set before Rows[0] is read. On an empty table that index
                        // throws, and the catch then sees tableEmpty true and rebuilds instead of
                        // rethrowing.
                        tableEmpty = dt.Rows.Count == 0;
                        row = dt.Rows[0];
                        tableCreated = true;
                    }
                    catch
                    {
                        // A failure on a table that exists and has rows is rethrown to the caller
                        // unchanged.
                        if (!tableEmpty && SqlUtils.Exists(TableName))
                            throw;
                        // This drops the missing or empty table and rebuilds it with default
                        // options.
                        create();
                    }
                }
        }

        /// <summary>
        /// Values stored in bom_lockout_valve and compared against in usePilotLineLockout.
        /// </summary>
        public enum eLockout
        {
            eNone = 0,
            ePilotLineLockout = 1,
            eLockoutValve = 2
        }

        private void create()
        {
            // Drop, create and insert run as one command text. The inserted Projekt_Id 0 row is
            // the one write updates. Every other column takes its DEFAULT, e.g. bom_zones 1,
            // bom_safety_kit 1, signs_eng 1, the rest 0.
            using (SQLiteCommand cmd = new SQLiteCommand(table.SqlConnection))
            {
                // includeRefillAdapter is among the created columns.
                cmd.CommandText = $@"DROP TABLE IF EXISTS viking;" +
                    $"CREATE TABLE viking (" +
                    $"Projekt_Id INTEGER," +
                    $"bom_zones INTEGER DEFAULT 1," +
                    $"bom_lockout_valve INTEGER DEFAULT 0," +
                    $"bom_manual_release INTEGER DEFAULT 0," +
                    $"bom_safety_kit INTEGER DEFAULT 1," +
                    $"bom_canada_tanks INTEGER DEFAULT 0," +
                    $"bom_reserve INTEGER DEFAULT 0," +
                    $"signs_eng INTEGER DEFAULT 1," +
                    $"signs_fra INTEGER DEFAULT 0," +
                    $"signs_esp INTEGER DEFAULT 0," +
                    $"no_rack INTEGER DEFAULT 0," +
                    $"includeRefillAdapter INTEGER DEFAULT 0," +
                    $"PRIMARY KEY(Projekt_Id));" +
                    $"INSERT INTO {TableName} (Projekt_Id) VALUES (0);";
                cmd.ExecuteNonQuery();
            }
        }

        private void write(string column, Object newVal)
        {
            // Without a cached row there is nothing to compare against, so the new value is
            // dropped without an update.
            if (row == null)
                return;

            //skip unchanged values
            if (row[column].Equals(newVal))
                return;

            // The cached row is updated only after the database update succeeds.
            try
            {
                using (SQLiteCommand cmd = new SQLiteCommand(table.SqlConnection))
                {
                    // The column name is written into the SQL text, while the value is bound
                    // through the :val parameter.
                    cmd.CommandText = $"UPDATE {TableName} " +
                        $"SET {column} =:val " +
                        $"WHERE Projekt_Id=0";

                    cmd.Parameters.Add("val", DbType.Object).Value = newVal;

                    cmd.ExecuteNonQuery();
                    row[column] = newVal;
                }
            }
            catch (Exception ex)
            {
                // After a failed update, the cached row keeps its old value and only the log
                // records the error.
                log.fatal(log.eApp.VikingReportsGui, $"velriRix.write {column} error:" + ex.Message, true);
            }
        }
    }

}
