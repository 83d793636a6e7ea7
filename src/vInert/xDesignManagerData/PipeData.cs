/*
 * Wraps the pipe rows of the open SQLite project (tables Rohrnetz, RohrnetzEx and Massenstrom) in
 * a DataTable `dt` with one movable current `row`, which the typed properties read and write.
 * read() loads the joined rows and fills the display text columns. Callers then pick a row with
 * setRow, setRowUniqueId or set_row before touching any property. Edits through writeNow,
 * setFieldValue and the *Now properties update that row and the database, and most also record a
 * rollback action, mark the calculation out of date, validate and raise pipeChangeEvent. The
 * insert helpers build starter layouts by chaining node numbers through one command and
 * transaction, and the static query helpers derive fittings, reducers and validation results
 * straight from the database.
 */
using CleanAgentAssistant.helpers;
using ConvertMetricImperialCAA;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using BelsaVia;
using EvraRen;
using static EvraRen.ProductCatalog;
using ZenbeRel;

namespace xDesignManagerData
{
    /// <summary>
    /// Every instance property reads or writes the shared `row`, so its result depends on which row
    /// the last setRow, set_row or loop over `dt` left current. Many methods here (read, lockRows,
    /// saveDiameters, readOpt and others) move `row` as they iterate.
    /// </summary>
    public class PipeData
    {
        /// <summary>
        /// Name of the main pipe table, used as the default target of writeNow and in most SQL text
        /// below.
        /// </summary>
        private const string TableName = "Rohrnetz";
        private const string TableNameEx = "RohrnetzEx";
        /// <summary>
        /// The three plant part codes are only written into the Anlagenteil column by the insert
        /// helpers.
        /// </summary>
        private static string PlantPartRegulator = "DK";
        private static string PlantPartHD = "HD";
        private static string PlantPartBW= "BW";
        /// <summary>
        /// Holds the rows loaded by read(). It is replaced on each read() and set to null by
        /// initializePipeTables(), so a DataRow reference kept from before a read() no longer
        /// belongs to it.
        /// </summary>
        public System.Data.DataTable dt;
        /// <summary>
        /// Filled only by readOpt(), which needs saveDiameters() to have been run first.
        /// </summary>
        public System.Data.DataTable dtOpt;
        /// <summary>
        /// Keyed by "RP_aus,RP_ein" text, e.g. a pipe from node 3 to node 4 is stored under "4,3".
        /// Filled by saveDiameters() and read back by unSaveDiameters() and readOpt().
        /// </summary>
        private Dictionary<string, long> savedDiameters;
        private Dictionary<string, long> savedFittings;
        /// <summary>
        /// These static lookups are rebuilt from res.Str by every call to localize(), so each new
        /// PipeData instance overwrites them with the current language. Static helpers such as
        /// getFitting and getOutletDiameters need at least one instance to have been built first.
        /// </summary>
        public static Dictionary<int, string> dComponentStr;
        public static Dictionary<int, string> dSystemPart;
        public static Dictionary<int, string> dGeschraubtStr;

        /// <summary>
        /// Maps the integer direction stored in Ausrichtung to an axis label; read() looks it up
        /// for every row, so any other stored value throws KeyNotFoundException there.
        /// </summary>
        public static Dictionary<int, string> dAusrichtunStr = new Dictionary<int, string>
        {
            {6,"X+"},
            {4,"X-"},
            {8,"Y+"},
            {2,"Y-"},
            {9,"Z+"},
            {3,"Z-"}
        };

        /// <summary>
        /// Lower-cased by insertPipe to give the connection word passed to the catalogue lookup,
        /// e.g. config connection 1 gives "threaded".
        /// </summary>
        public static Dictionary<int, string> dGeschraubtStrUnTranslated = new Dictionary<int, string>
        {
            {1,"Threaded"},
            {0,"Welded"}
        };

        /// <summary>
        /// Keyed by Nennweite; read() and getPipeDiameter pick this table or MetricDiameters by
        /// unit system. Every label keeps a leading space, which getOutletDiameters trims for
        /// outlet sizes.
        /// </summary>
        public static Dictionary<int, string> ImperialDiameters = new Dictionary<int, string>
        {
            {12," ½ DN-12"},
            {15," ½"},
            {20," ¾"},
            {25," 1"},
            {32," 1¼"},
            {40," 1½"},
            {50," 2"},
            {65," 2½"},
            {80," 3"},
            {100," 4"}
        };

        public static Dictionary<int, string> MetricDiameters = new Dictionary<int, string>
        {
            {12," 12"},
            {15," 15"},
            {20," 20"},
            {25," 25"},
            {32," 32"},
            {40," 40"},
            {50," 50"},
            {65," 65"},
            {80," 80"},
            {100," 100"}
        };

        /// <summary>
        /// The current row that all column properties go through. It must be set before any
        /// property is read, and the getters use direct casts, so a DBNull column throws unless the
        /// getter checks for it.
        /// </summary>
        public System.Data.DataRow row { get; set; }

        public long LineId
        {
            get { return (long)row["LineId"]; }
            set { row["LineId"] = value; }
        }

        public string UniqueId
        {
            get { return (string)row["UniqueId"]; }
            set { row["UniqueId"] = value; }
        }

        public long RP_ein
        {
            get { return (long)row["RP_ein"]; }
            set { row["RP_ein"] = value; }
        }

        public long RP_aus
        {
            get { return (long)row["RP_aus"]; }
            set { row["RP_aus"] = value; }
        }

        public string RP_einText
        {
            get { return (string)row["RP_einText"]; }
            set { row["RP_einText"] = value; }
        }

        public string RP_ausText
        {
            get { return (string)row["RP_ausText"]; }
            set { row["RP_ausText"] = value; }
        }

        public long Nennweite
        {
            get { return (long)row["Nennweite"]; }
            set { row["Nennweite"] = value; }
        }

        /// <summary>
        /// Same read as Nennweite, but the setter goes through writeNow, so it also persists,
        /// records a rollback action, validates and raises pipeChangeEvent.
        /// </summary>
        public long NennweiteNow
        {
            get { return Nennweite; }
            set { writeNow("Nennweite", value); }
        }
        public string NennweiteText
        {
            get
            { return (string)row["NennweiteText"]; }
            set { row["NennweiteText"] = value; }
        }

        public double Laenge
        {
            get { return (double)row["Laenge"]; }
            set { row["Laenge"] = value; }
        }

        public string LaengeText
        {
            get { return (string)row["LaengeText"]; }
            set { row["LaengeText"] = value; }
        }

        public long Geschraubt
        {
            get { return (long)row["Geschraubt"]; }
            set { row["Geschraubt"] = value; }
        }
        /// <summary>
        /// The setter casts to int, but the int widens again to long, so the long overload of
        /// writeNow does the write.
        /// </summary>
        public long GeschraubtNow
        {
            get { return (long)row["Geschraubt"]; }
            set { writeNow("Geschraubt", (int)value); }
        }

        public int Component
        {
            get { return (int)row["Component"]; }
            set { row["Component"] = value; }
        }
        /// <summary>
        /// The setter goes through the long overload of writeNow, where choosing PressureReducer
        /// also forces SystemPart and Laenge in the database.
        /// </summary>
        public int ComponentNow
        {
            get { return (int)row["Component"]; }
            set { 
                writeNow("Component", value);
              }
        }

        public string ComponentText
        {
            get { return (string)row["ComponentText"]; }
            set { row["ComponentText"] = value; }
        }

        public int SystemPart
        {
            get { return (int)row["SystemPart"]; }
            set { row["SystemPart"] = value; }
        }

        /// <summary>
        /// The setter goes through the long overload of writeNow, where choosing PressureReducer
        /// also forces Component and Laenge in the database.
        /// </summary>
        public int SystemPartNow
        {
            get { return (int)row["SystemPart"]; }
            set {
                writeNow("SystemPart", value);
                }
        }

        public double Vol_rohr
        {
            get { return (double)row["Vol_rohr"]; }
            set { row["Vol_rohr"] = value; }
        }

        public string Quality
        {
            get { return (string)row["Quality"]; }
            set { row["Quality"] = value; }
        }

        public double s
        {
            get { return (double)row["s"]; }
            set { row["s"] = value; }
        }

        /// <summary>
        /// Any failing cast, including DBNull, is turned into 0, so callers such as read() take 0
        /// to mean "no pipe type to look up".
        /// </summary>
        public double nomPressure
        {
            get
            {
                try
                {
                    return (double)row["nomPressure"];
                }
                catch (Exception ex)
                {
                    return 0;
                }
            }
            set { row["nomPressure"] = value; }
        }

        public double D_i
        {
            get { return (double)row["D_i"]; }
            set { row["D_i"] = value; }
        }

        public long Artnr
        {
            get { return (long)row["Artnr"]; }
            set { row["Artnr"] = value; }
        }

        public event nozzleChangeDelegate nozzleChangeEvent;
        public event pipeChangeDelegate pipeChangeEvent;
        public event zoomToPipeDelegate pipeZoomEvent;

        /// <summary>
        /// Returns true as soon as one row has a Component other than Container, ContainerValve or
        /// Manifold, and false for an empty `dt` or when table.pipe or its `dt` is null. The loop
        /// runs over this instance's `dt`.
        /// </summary>
        internal bool containsAtLeaseOnePipe()
        {
            if (table.pipe == null) return false;
            if (table.pipe.dt == null) return false;

            foreach (DataRow r in dt.Rows)
            {
                switch ((int)(r["Component"]))
                {
                    case (int)eComponent.Container:
                    case (int)eComponent.ContainerValve:
                    case (int)eComponent.Manifold:
                        break;
                    default:
                        return true;

                }
            }
            return false;
        }

        public string SystemPartText
        {
            get { return (string)row["SystemPartText"]; }
            set { row["SystemPartText"] = value; }
        }

        public string GeschraubtText
        {
            get { return (string)row["GeschraubtText"];  }
            set { row["GeschraubtText"] = value; }
        }

        /// <summary>
        /// Has no setter, so direction changes go through AusrichtungNow.
        /// </summary>
        public int Ausrichtung
        {
            get { return (int)row["Ausrichtung"]; }
        }

        /// <summary>
        /// Writes the direction to RohrnetzEx through pipeEx first, then logs the old and new value
        /// for rollback under the table name "Ausrichtung", then updates the row. Unlike writeNow
        /// it does not check fileManager, does not mark the calculation out of date and does not
        /// validate.
        /// </summary>
        public int AusrichtungNow
        {
            set {
                table.pipeEx.setDirection(RP_ein,RP_aus, value);
                rollback.AddAction(new RollbackAction(row["Ausrichtung"], value, "Ausrichtung", RP_ein, RP_aus, "Ausrichtung"));
                row["Ausrichtung"] = value;
                pipeChangeEvent?.Invoke("update"); }
        }

        public string AusrichtungText
        {
            get { return (string)row["AusrichtungText"]; }
            set { row["AusrichtungText"] = value; }
        }

        public long Duesennr
        {
            get { return (long)row["Duesennr"]; }
            set { row["Duesennr"] = value; }
        }

        public string DuesennrText
        {
            get { return (string)row["DuesennrText"]; }
            set { row["DuesennrText"] = value; }
        }

        /// <summary>
        /// The DBNull check and the catch both give 0, so a row without calculation results reads
        /// as 0 instead of throwing.
        /// </summary>
        public double MPRohr
        {
            get
            {
                if (row["MPRohr"].GetType().Name == "DBNull") return 0;
                try
                {
                    return (double)row["MPRohr"];
                }
                catch
                {
                    return 0;
                }
            }
            set { row["MPRohr"] = value; }
        }

        public string PipeType
        {
            get { return (string)row["PipeType"]; }
            set { row["PipeType"] = value; }
        }

        /// <summary>
        /// Returns 0 for DBNull; read() uses this to replace DBNull in this column with 0 by
        /// assigning the property to itself.
        /// </summary>
        public double MassenstromAnteil
        {
            get
            {
                if (row["MassenstromAnteil"].GetType().Name == "DBNull") return 0;
                try
                {
                    return (double)row["MassenstromAnteil"];
                }
                catch
                {
                    return 0;
                }
            }
            set { row["MassenstromAnteil"] = value; }
        }

        /// <summary>
        /// Maps to the p_aus column from Massenstrom. read() overwrites it with a start pressure or
        /// a psi conversion, so after read() it no longer holds the raw stored value.
        /// </summary>
        public double Pressure
        {
            get
            {
                if (row["p_aus"].GetType().Name == "DBNull") return 0;
                try
                {
                    return (double)row["p_aus"];
                }
                catch
                {
                    return 0;
                }
            }
            set { row["p_aus"] = value; }
        }
        /// <summary>
        /// Maps to p_aus_start, which read() takes from the Massenstrom row whose RP_aus is this
        /// pipe's RP_ein, so it is the outlet pressure of the upstream pipe.
        /// </summary>
        public double PressureStart
        {
            get
            {
                if (row["p_aus_start"].GetType().Name == "DBNull") return 0;
                try
                {
                    return (double)row["p_aus_start"];
                }
                catch
                {
                    return 0;
                }
            }
            set { row["p_aus_start"] = value; }
        }
        /// <summary>
        /// These *Str properties return only localized column captions and do not read the row.
        /// </summary>
        public string RP_einStr
        {
            get{ return res.Str("Start"); }
        }
        public string RP_ausStr
        {
            get { return res.Str("End"); }
        }
        public string NennweiteStr
        {
            get { return res.Str("Diameter"); }
        }
       public string LaengeStr { get { return res.Str("Length"); } }
        public string GeschraubtStr { get { return res.Str("Connection"); } }
        public string ComponentStr { get { return res.Str("Component"); } }
        public string SystemPartStr { get { return res.Str("System Part"); } }
        public string AusrichtungStr { get { return res.Str("Direction"); } }
        public string DuesennrStr { get { return res.Str("Nozzle No."); } }
        public string MPRohrStr { get { return res.Str("Flow Rate"); } }
        public string PipeTypeStr { get { return res.Str("Pipe Type"); } }
        public string MassenstromAnteilStr { get { return res.Str("Flow Portion"); } }
        public string LineIdStr { get { return res.Str("Id"); } }
        public string PressureStr { get { return res.Str("Pressure"); } }

        /// <summary>
        /// Does nothing when no file is open or the value is unchanged. Otherwise the rollback
        /// action gets the old value before the row is overwritten. The WHERE text is built from
        /// the current row's RP_ein and RP_aus, so the row must be the pipe being edited.
        /// </summary>
        public void writeNow(string index, long newVal, string table = TableName, bool emitRollback = true)
        {
            if (fileManager.isNotOpened) return;

            if (row[index].Equals(newVal)) return;

            string sqlWhere = " RP_ein =" + RP_ein.ToString()
                  + " AND RP_aus=" + RP_aus.ToString();

            if (emitRollback) rollback.AddAction(new RollbackAction(row[index], newVal, index, RP_ein, RP_aus, table));
            row[index] = newVal;

            // Choosing PressureReducer as Component or as SystemPart sets the other column to
            // PressureReducer and Laenge to 0, but only in the database. The in-memory row keeps
            // its old values for those two columns until the next read().
            if (index == "Component" && newVal == (long)eComponent.PressureReducer)
            {
                Update.saveNow(table, sqlWhere, "SystemPart", (long)eSystemPart.PressureReducer);
                Update.saveNow(table, sqlWhere, "Laenge", 0.00);
            }
            if (index == "SystemPart" && newVal == (long)eSystemPart.PressureReducer)
            {
                Update.saveNow(table, sqlWhere, "Component", (long)eComponent.PressureReducer);
                Update.saveNow(table, sqlWhere, "Laenge", 0.00);
            }
            // The requested column is saved after the companion columns, so for a reducer all
            // three updates reach the table before fixPipePresures runs.
            Update.saveNow(table, sqlWhere, index, newVal);

            // Only SystemPart and Component changes trigger fixPipePresures; changes to any other
            // long column just mark the results out of date.
            if (index == "SystemPart" || index == "Component") xDesignManagerData.table.selneRix.fixPipePresures();

            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            pipeValidate.validate();
            pipeChangeEvent?.Invoke("update");
        }

        /// <summary>
        /// Same order as the long overload (open check, unchanged check, rollback, row, database,
        /// validate, event), but a text change does not mark the calculation out of date.
        /// </summary>
        public void writeNow(string index, string newVal, string table = TableName, bool emitRollback = true)
        {
            if (fileManager.isNotOpened) return;
            if (row[index].Equals(newVal)) return;
            if (emitRollback) rollback.AddAction(new RollbackAction(row[index], newVal, index, RP_ein, RP_aus,table));
            row[index] = newVal;
            string sqlWhere = " RP_ein =" + RP_ein.ToString()
                  + " AND RP_aus=" + RP_aus.ToString();
            Update.saveNow(table, sqlWhere, index, newVal);
            pipeValidate.validate();
            pipeChangeEvent?.Invoke("update");
        }

        /// <summary>
        /// Like the long overload without the reducer coupling: any change of a double column marks
        /// the calculation out of date.
        /// </summary>
        public void writeNow(string index, double newVal, string table = TableName, bool emitRollback = true)
        {
            if (fileManager.isNotOpened) return;
            if (row[index].Equals(newVal)) return;
            if (emitRollback) rollback.AddAction(new RollbackAction(row[index], newVal, index, RP_ein, RP_aus, table));
            row[index] = newVal;
            string sqlWhere = " RP_ein =" + RP_ein.ToString()
                  + " AND RP_aus=" + RP_aus.ToString();
            Update.saveNow(table, sqlWhere, index, newVal);
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            pipeValidate.validate();
            pipeChangeEvent?.Invoke("update");
        }

        /// <summary>
        /// Builds the localized lookups and subscribes this instance to the calculation state and
        /// room volume events. Each instance adds its own handlers.
        /// </summary>
        public PipeData()
        {
            localize();
            velriRix.calculationStateChangedEvent += VelriRix_calculationStateChangedEvent;
            RoomData.volumeChangedEvent += RoomData_volumeChangedEvent;
        }

        /// <summary>
        /// The order does not matter; each builder replaces one static dictionary from res.Str.
        /// </summary>
        public void localize()
        {
            buildGeschraubt();
            buildSystemPart();
            buildComponent();
        }

        private void buildComponent()
        {
            // nofitting gets res.Str(""), so rows without a fitting show that text instead of
            // failing the lookup. Codes missing from this table make the ComponentText lookup in
            // read() fall back to "".
            dComponentStr = new Dictionary<int, string>
            {
                {(int)eComponent.nofitting,res.Str("")},
                {(int)eComponent.Container,res.Str("Container")},
                {(int)eComponent.ContainerValve,res.Str("Container Valve")},
                {(int)eComponent.Elbow,res.Str("Elbow")},
                {(int)eComponent.Pipe,res.Str("Pipe")},
                {(int)eComponent.SideTee,res.Str("Side-Tee")},
                {(int)eComponent.Tee,res.Str("Tee")},
                {(int)eComponent.BullTee,res.Str("Bull-Tee")},
                {(int)eComponent.Manifold,res.Str("Manifold")},
                {(int)eComponent.Union,res.Str("Coupling")},
                {(int)eComponent.Transition,res.Str("Reducer")},
                {(int)eComponent.Adapter,res.Str("Adapter")},
                {(int)eComponent.PressureReducer,res.Str("Pressure Reducer")},
                {(int)eComponent.ThruBranch,res.Str("Thru Branch")},
                {(int)eComponent.SideBranch,res.Str("Side Branch")},
                {(int)eComponent.SelectorValve,res.Str("Selector Valve")},
                {(int)eComponent.Cap,res.Str("Cap")},
                {(int)eComponent.Nozzle,res.Str("Nozzle")},
                {(int)eComponent.PressureRegulator,res.Str("Pressure Regulator")}
            };

        }

        private void buildSystemPart()
        {
            dSystemPart = new Dictionary<int, string>
            {
                {(int)eSystemPart.Container,res.Str("Container")},
                {(int)eSystemPart.Upstream,res.Str("Upstream")},
                {(int)eSystemPart.Selector,res.Str("Selector")},
                {(int)eSystemPart.Manifold,res.Str("Manifold")},
                {(int)eSystemPart.Pipe,res.Str("Pipe")},
                {(int)eSystemPart.PressureReducer,res.Str("Pressure Reducer")},
                {(int)eSystemPart.DirtTrap,res.Str("Dirt Trap")},
                {(int)eSystemPart.Regulator,res.Str("Regulator")},
                {(int)eSystemPart.Nozzle,res.Str("Nozzle")}
            };
        }

        public void buildGeschraubt()
        {
            dGeschraubtStr = new Dictionary<int, string>
            {
                {1,res.Str("Threaded")},
                {0,res.Str("Welded")}
            };
        }

        /// <summary>
        /// Only sets the current row; the DataRow need not come from `dt`, so readOpt can point the
        /// properties at rows of `dtOpt`.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }

        /// <summary>
        /// Matches LineId as text, e.g. "3" picks the third row loaded by read(). Each visited row
        /// becomes current, so when nothing matches `row` is left on the last row, and on an empty
        /// `dt` it stays as it was.
        /// </summary>
        public void setRow(string idx)
        {
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if (r["LineId"].ToString() == idx)
                {
                    row = r;
                    return;
                }
            }
        }

        /// <summary>
        /// Unlike setRow(string), a miss throws instead of leaving another row current. UniqueId
        /// has the "RP_ein-RP_aus" form set by read(), e.g. "3-4".
        /// </summary>
        public void setRowUniqueId(string uniqueId)
        {
            foreach (DataRow r in dt.Rows)
            {
                if (r["UniqueId"].ToString() == uniqueId)
                {
                    row = r;
                    return;
                }
            }
            throw new Exception(string.Format("Pipe with uniqueId {0} not found in current row set", uniqueId));
        }

        /// <summary>
        /// Only LaengeText, RP_ein and RP_aus are handled; any other field name returns without a
        /// change. LaengeText is parsed as a double (0 when parsing fails), converted with FtoM and
        /// written to Laenge through writeNow.
        /// </summary>
        internal void setFieldValue(string fieldName, object value, bool emitRollback = true)
        {
            switch (fieldName)
            {
                case "LaengeText":
                    double dVal;

                    double.TryParse((string)value, out dVal);

                    writeNow("Laenge", convertMetricImperialCAA.FtoM(dVal, false), TableName, true);
                    return;

                case "RP_ein":
                    break;

                case "RP_aus":
                    break;
                default:
                    return;

            }

            // The node value is parsed from the passed text, so text that is not a number writes
            // 0.
            long val;
            long.TryParse((string)value, out val);

            if (row[fieldName].Equals(value)) return;
            object oldVal = row[fieldName];
            if (emitRollback) rollback.AddAction(new RollbackAction(row[fieldName], val, fieldName, RP_ein, RP_aus, "setFieldValue"));

            // The WHERE clause is built before the row changes, so it still names the old start
            // and end pair that is stored in the database.
            string sqlWhere = " RP_ein =" + RP_ein.ToString()
                  + " AND RP_aus=" + RP_aus.ToString();

            row[fieldName] = val;
            // updateAndCheck returns true when the update failed, for example on a duplicate start
            // and end pair. In that case the extension and mass flow tables are left alone, the
            // row gets its old value back and the rollback entry is dropped.
            if (updateAndCheck(sqlWhere, fieldName, val))
            {
                row[fieldName] = oldVal;
                if (emitRollback) rollback.PopLast();
                Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
                pipeChangeEvent?.Invoke("update");
                return;
            }

            // RohrnetzEx and Massenstrom are renumbered only after Rohrnetz accepted the new
            // value, with the same WHERE clause on the old pair.
            Update.saveNow(TableNameEx, sqlWhere, fieldName, val);
            Update.saveNow("Massenstrom", sqlWhere, fieldName, val);
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            pipeValidate.validate();
            pipeChangeEvent?.Invoke("update");
        }

        /// <summary>
        /// Returns true on failure and false on success, the reverse of a success flag. A
        /// constraint error shows the duplicate node message and any other error is logged. In both
        /// cases setFieldValue restores the row.
        /// </summary>
        private bool updateAndCheck(string where, string fieldName, long val)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    command.CommandText = "update Rohrnetz set " + fieldName + " = " + val.ToString() + " where  " + where;
                    command.ExecuteNonQuery();
                }
                catch (Exception er)
                {
                    if (er.Message.ToLower().Contains("constraint"))
                    {
                        MsgBox.Show("You can not have duplicate start and end nodes", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    }
                    else
                    {
                        log.fatal(log.eApp.AD3D, er.Message);
                    }
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Counts every Rohrnetz row, so a layout with only the container row still counts as
        /// having pipes.
        /// </summary>
        public bool hasPipes()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = "Select count()  FROM Rohrnetz";
                Int64 count = (Int64)command.ExecuteScalar();
                return (count > 0);
            }
        }

        /// <summary>
        /// Loads the full grid: pipe rows joined with RohrnetzEx for direction, Massenstrom for
        /// outlet pressure, and a left join to the upstream Massenstrom row for start pressure. The
        /// empty literal columns are then filled row by row below.
        /// </summary>
        public void read()
        {

            try
            {
                string maTable = "Massenstrom";
                string rohTable = TableName;

                // In multi-zone mode the per-zone tables are probed with a throwaway query; if the
                // zone table does not exist the exception falls back to the shared tables, so a
                // missing zone table does not fail the load.
                if (table.selneRix.isMultiZone)
                {
                    maTable = "Massenstrom_" + table.selneRix.CurrentZoneId.ToString();
                    rohTable = "Rohrnetz_" + table.selneRix.CurrentZoneId.ToString();
                    using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                    {
                        try
                        {
                            command.CommandText = "select RP_ein from " + maTable;
                            command.ExecuteReader();
                        }
                        catch
                        {
                            maTable = "Massenstrom";
                            rohTable = TableName;
                        }
                    }
                }
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    // The literal columns (LineId, the Text columns, Error, Drawn, DisableRow,
                    // DisableCell, hideRow) only reserve columns in `dt` for later code. The three
                    // image columns are bound from config parameters, so every row starts with
                    // delete, add and locate images.
                    command.CommandText = "Select '' LineId,R.RP_ein,R.RP_aus,'' RP_einText,'' RP_ausText,'' UniqueId,R.Nennweite ,' ' NennweiteText,"
                        + " r.Laenge,' ' LaengeText, RE.Ausrichtung,  ' ' AusrichtungText, R.Component,' ' ComponentText, R.Duesennr,RES.MPRohr, RES.Laenge, R.Quality,"
                        + "IIF(R.nomPressure IS NULL, 0 ,R.nomPressure) as nomPressure, '' PipeType, ' ' DuesennrText, ' ' Error, 'N' Drawn, "
                        + " R.MassenstromAnteil, R.Geschraubt,' ' GeschraubtText, R.Systempart, ' ' SystemPartText,"
                        + " M.p_aus, M2.p_aus as p_aus_start, 0 as DisableRow, 0 as DisableCell,0 as hideRow, :del as delete_image,:add as add_image,:loc as loc_image "
                        + " FROM Rohrnetz R "
                        + "JOIN RohrnetzEx RE ON R.RP_ein = RE.RP_ein AND R.RP_aus = RE.RP_aus "
                        + "JOIN  " + maTable + " M ON R.RP_ein = M.RP_ein AND R.RP_aus = M.RP_aus "
                        + "Left JOIN  " + maTable + " M2 ON R.RP_ein = M2.RP_aus "
                        + "JOIN  " + rohTable + " RES ON R.RP_ein = RES.RP_ein AND R.RP_aus = RES.RP_aus "
                    + " ORDER BY R.RP_ein ASC;";
                    command.Parameters.Add("add", DbType.String).Value = configNameSpace.configCommon.addPng;
                    command.Parameters.Add("del", DbType.String).Value = configNameSpace.configCommon.delPng;
                    command.Parameters.Add("loc", DbType.String).Value = configNameSpace.configCommon.showMePng;

                    SQLiteDataReader dr = command.ExecuteReader();
                    dt = new System.Data.DataTable();
                    dt.Load(dr);
                }
            }
            catch (Exception er)
            {
                // Any error in the probe or the main query leaves `dt` as it was and is rethrown
                // with the open-file message. The per-row steps below are outside this try.
                throw new ApplicationException("Failed to open table. Please open a vaild mxdm file " + er.Message);
            }
            // The dictionaries are rebuilt before the loop so all text columns use the current
            // language.
            localize();
            int id = 1;
            // Each row gets a LineId counting up from 1 in RP_ein order and a UniqueId such as
            // "3-4" for a pipe from node 3 to node 4.
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                LineId = id++;

                RP_einText = RP_ein.ToString();
                RP_ausText = RP_aus.ToString();

                UniqueId = RP_einText + "-" + RP_ausText;

                // For a pressure reducer Laenge is shown as a size, e.g. 2.5 gives "2.50 mm
                // orifice" (N2 follows the current culture); other rows show Laenge after MtoF.
                if (SystemPart == (long)(eSystemPart.PressureReducer))
                {
                    LaengeText = ((double)row["Laenge"]).ToString("N2") + " mm orifice";
                }
                else
                {
                    LaengeText = convertMetricImperialCAA.MtoF(Laenge).ToString();
                }

                // The flow rate is converted in place, so the row holds the converted value until
                // the next read() reloads the stored one.
                MPRohr = convertMetricImperialCAA.KgSecToLbSec(MPRohr);
                // The getter gives 0 for DBNull, so this assignment replaces DBNull in the row
                // with 0.
                MassenstromAnteil = MassenstromAnteil;
             
                setComponentNozzle();
                // Nennweite must be 0 (shown as empty) or a key of the diameter tables; any other
                // value throws KeyNotFoundException out of read(). AusrichtungText, SystemPartText
                // and GeschraubtText below are equally unguarded, while ComponentText falls back
                // to "".
                NennweiteText = Nennweite == 0 ? "" : convertMetricImperialCAA.isMetric ?
                    MetricDiameters[(int)Nennweite] :
                    ImperialDiameters[(int)Nennweite];
                AusrichtungText = dAusrichtunStr[Ausrichtung];
                SystemPartText = dSystemPart[SystemPart];
                GeschraubtText = dGeschraubtStr[(int)Geschraubt];
                try
                {
                    ComponentText = dComponentStr[Component];
                }
                catch
                {
                    ComponentText = "";
                }
                // A zero nomPressure (including the NULL mapped by IIF in the query) skips the
                // pipe type lookup, so PipeType stays empty.
                if (nomPressure != 0)
                {
                    PipeType = SystemConfiguration.PipeConfiguration.getPipeType((long)nomPressure, Quality);
                }

                // The test uses the current row of table.pipe. When its RP_ein is 0, Pressure is
                // set to the working pressure on MX1230 systems or to the container pressure in
                // the current units; otherwise the stored bar value is converted with barToPsi.
                if (table.pipe.RP_ein == 0)
                {
                    if (table.systemConfig.isMX1230)
                    {
                        Pressure = table.systemValues.Arbeitsdruck;
                    }
                    else
                    {
                        Pressure= convertMetricImperialCAA.isImperial ?
                            table.plant.Flaschendruck_us: table.plant.Flaschendruck;
                    }
                    
                }
                else
                {
                    Pressure = convertMetricImperialCAA.barToPsi(Pressure,true);
                }

                // The same choice for the start pressure, tested on RP_ein 1.
                if (table.pipe.RP_ein == 1)
                {
                    if (table.systemConfig.isMX1230)
                    {
                        PressureStart = table.systemValues.Arbeitsdruck;
                    }
                    else
                    {

                        PressureStart =convertMetricImperialCAA.isImperial?
                            table.plant.Flaschendruck_us: table.plant.Flaschendruck;
                    }
                }
                else
                {
                    PressureStart = convertMetricImperialCAA.barToPsi(PressureStart,true);
                }
                // Container rows hide size and length, overriding the texts set above.
                if ((int)eComponent.Container == Component)
                {
                    NennweiteText = "";
                    LaengeText = "";
                }

                // A negative end node is shown as an empty cell.
                if (RP_aus < 0) RP_ausText = "";

            }
            // Locking runs after all rows are filled, because it moves `row` again; validation
            // runs last on the finished table.
            lockRows();
            pipeValidate.validate();
        }

        /// <summary>
        /// Returns a reduced Rohrnetz copy ordered by RP_ein with a placeholder flow column of 0.0.
        /// Any error returns an empty table instead of throwing, and `dt` is not touched.
        /// </summary>
        public System.Data.DataTable readMini()
        {
            System.Data.DataTable result = new System.Data.DataTable();
            try
            {
                string rohTable = TableName;

                if (table.selneRix.isMultiZone)
                {
                    rohTable = "Rohrnetz_" + table.selneRix.CurrentZoneId.ToString();
                    using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                    {
                        try
                        {
                            command.CommandText = "select RP_ein from " + rohTable;
                            command.ExecuteReader();
                        }
                        catch
                        {
                            rohTable = TableName;
                        }
                    }
                }
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "Select R.RP_ein,R.RP_aus,R.Laenge,R.Nennweite,0.0 as flow,R.Duesennr,R.SystemPart, R.Component "
                    + "FROM Rohrnetz R "
                    + " ORDER BY R.RP_ein ASC;";

                    SQLiteDataReader dr = command.ExecuteReader();
                    result = new System.Data.DataTable();
                    result.Load(dr);
                }
            }
            catch (Exception er)
            {

            }


            return result;

        }

        /// <summary>
        /// Reloads `dt` before announcing "insert", so listeners see the new rows.
        /// </summary>
        internal void issuePipeChangeEvent()
        {
            read();
            pipeChangeEvent?.Invoke("insert");
        }

        /// <summary>
        /// Container rows lose their delete, add and locate images and get DisableRow = 1; DirtTrap
        /// rows get DisableCell = 1. The DisableRow and DisableCell columns were created as 0 by
        /// read().
        /// </summary>
        private void lockRows()
        {
            foreach (DataRow r in dt.Rows)
            {
                setRow(r);
                if ((int)eComponent.Container == Component)
                {
                    row["delete_image"] = null;
                    row["add_image"] = null;
                    row["loc_image"] = null;
                    r["DisableRow"] = 1;
                }

                if ((int)eSystemPart.DirtTrap == SystemPart)
                {
                    r["DisableCell"] = 1;
                }


            }
        }

        /// <summary>
        /// zoneId -1 reads the shared table; any other value reads "Rohrnetz_" plus the id.
        /// Container rows are left out of the sum.
        /// </summary>
        public double totalVolume(long zoneId = -1)
        {
            string rohTable = zoneId == -1 ? TableName : "Rohrnetz_" + zoneId.ToString();

            double v = 0;
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select sum(Vol_rohr) as tot from " + rohTable + " where SystemPart!=" + (int)eSystemPart.Container;
                    object o = command.ExecuteScalar();
                    // With no matching rows SUM yields DBNull, not null, so the cast throws and
                    // the empty catch leaves v at 0; a missing zone table also gives 0.
                    if (o != null)
                    {
                        v = (double)o;
                    }
                }
            }
            catch { }
            // The sum is multiplied by 1000 before literToGallon and rounded to 2 places, e.g. a
            // sum of 0.0125 becomes 12.5 before the unit conversion.
            v = v * 1000;
            v = convertMetricImperialCAA.literToGallon(v);
            return Math.Round(v, 2);
        }



        /// <summary>
        /// Returns the end nodes of pipes that have no pipe leading out of them
        /// </summary>
        /// <returns>end node mapped to its start node</returns>
        public Dictionary<long, long> unassignedNozzles()
        {
            System.Data.DataTable result = new DataTable();

            Dictionary<long, long> rpaus = new Dictionary<long, long>();

            // Only rows with SystemPart 903, which equals eSystemPart.Pipe, a negative Duesennr
            // and an end node that no row starts from are returned. If two such rows share an end
            // node, the later row's start node is kept.
            string sql = "select RP_aus,RP_ein from Rohrnetz where  Duesennr < 0 and SystemPart = 903 and RP_aus not in (select RP_ein from Rohrnetz)";

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = sql;
                SQLiteDataReader dr = command.ExecuteReader();
                result.Load(dr);
                foreach (DataRow r in result.Rows)
                {
                    rpaus[(long)r["RP_aus"]] = (long)r["RP_ein"];
                }
            }
            return rpaus;
        }


        /// <summary>
        /// Returns the Nennweite of the first Pipe row (903) ending at the node, or 0 when none
        /// ends there.
        /// </summary>
        public long getNozzlePipeDiameter(long nozzleNodeId)
        {
            System.Data.DataTable result = new DataTable();

            string sql = "select Nennweite from Rohrnetz where SystemPart = 903 and RP_aus=:RP_aus";
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = sql;
                command.Parameters.Add("RP_aus", DbType.Int32).Value = nozzleNodeId;
                SQLiteDataReader dr = command.ExecuteReader();
                result.Load(dr);
                if (result.Rows.Count > 0)
                {
                    return (long)result.Rows[0]["Nennweite"];
                }

            }
            return 0;

        }


        /// <summary>
        /// Asks for confirmation only when rows are loaded; a "No" leaves everything as is. Nozzles
        /// are deleted and the three pipe tables emptied before the new layout is inserted, and
        /// `dt` is reloaded afterwards because it was discarded.
        /// </summary>
        internal void buildInitialrows()
        {
            if ((dt.Rows.Count > 0) && (MsgBox.Show(res.Str("Are you sure you want to delete all pipe and start over ?"), MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)) return;
            table.nozzle.delete();
            table.pipe.initializePipeTables();
            // More than one container gets a manifold layout (length 0, direction 6, diameter 50);
            // otherwise the single container parts are inserted with direction 6.
            if (table.plant.FlaschenAnzahl > 1)
            {
                table.pipe.insertManifold(0, 6, 50, 0);
            }
            else
            {
                table.pipe.insertSingleContainerParts(6);
            }
            read();
            pipeChangeEvent?.Invoke("create");
        }

        /// <summary>
        /// Always inserts the container as the fixed pipe from node 0 to node 1, then its
        /// RohrnetzEx row. It uses the caller's command, so it takes part in any transaction the
        /// caller opened.
        /// </summary>
        public void insertContainer(SQLiteCommand command, long direction)
        {
            command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,"
                                                        + "Geschraubt,Duesennr,Anlagenteil, Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure)"
                                                        + " VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,:Component,:Geschraubt, :Duesennr,:Anlagenteil, "
                                                        + ":Artnr, :D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

            command.Parameters.Add("RP_ein", DbType.Int32).Value = 0;
            command.Parameters.Add("RP_aus", DbType.Int32).Value = 1;
            command.Parameters.Add("Nennweite", DbType.Int32).Value = 15;
            command.Parameters.Add("Laenge", DbType.Int32).Value = 0;
            command.Parameters.Add("SystemPart", DbType.Int32).Value = (int)eSystemPart.Container;
            command.Parameters.Add("Component", DbType.Int32).Value = (int)eComponent.Container;
            command.Parameters.Add("Geschraubt", DbType.Int32).Value = (table.config.connection);
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Anlagenteil", DbType.String).Value = "F";
            command.Parameters.Add("Artnr", DbType.Double).Value = 0;
            command.Parameters.Add("D_i", DbType.Double).Value = 0;
            command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Quality", DbType.String).Value = table.plant.Rohrqualitaet_hd;
            command.Parameters.Add("s", DbType.Double).Value = 0;
            command.Parameters.Add("nomPressure", DbType.Double).Value = 0;

            command.ExecuteNonQuery();
            table.pipeEx.insertRohrnetzEx(command, 0, 1, direction, 0, 0, 0, 0);
        }

        /// <summary>
        /// get the next unused node in the database
        /// </summary>
        /// <returns></returns>
        public int nextFreeNode()
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select MAX( RP_aus) as max from Rohrnetz";

                    SQLiteDataReader dr = command.ExecuteReader();
                    System.Data.DataTable resultTable = new System.Data.DataTable();

                    resultTable.Load(dr);
                    if (resultTable.Rows.Count == 0) return 1;
                    return (int)((long)resultTable.Rows[0]["max"] + 1);

                }
            }
            catch (Exception er)
            {
                log.warn(log.eApp.AD3D, "pipeData nextFreeNode " + er.Message);
                return 1;
            }
        }

        /// <summary>
        /// Adds an Elbow/Pipe row with no nozzle from nodeId to a new node, lets the zone tables
        /// follow in multi-zone mode, reloads and announces "insert". Returns the new node even
        /// when insertPipe inserted nothing.
        /// </summary>
        public int insertWithValues(long nodeId,double length, int diameter,int direction)
        {
            int newNode = nextFreeNode();
            insertPipe((int)nodeId, newNode, length, diameter, direction, (int)eComponent.Elbow,(int)eSystemPart.Pipe,-1);

            if (table.selneRix.isMultiZone)
            {
                table.selneRix.buildMxdmForAllZones();
                table.selneRix.insertInToZone(nodeId, newNode);
            }

            read();
            pipeChangeEvent?.Invoke("insert");
            return newNode;
        }

        /// <summary>
        /// Appends a pipe after the current row's end node, copying its Laenge, Nennweite and
        /// Ausrichtung. When the current row is a reducer or regulator, Laenge is zeroed on that
        /// row first, so the new pipe gets length 0. Every branch inserts an Elbow with SystemPart
        /// Pipe.
        /// </summary>
        public void insert()
        {
            int component;
            int systemPart;
            switch (SystemPart)
            {
                case (int)(eSystemPart.PressureReducer):
                    Laenge = 0;
                    systemPart = (int)eSystemPart.Pipe;
                    component = (int)eComponent.Elbow;
                    break;
                case (int)(eSystemPart.Regulator):
                    Laenge = 0;
                    systemPart = (int)eSystemPart.Pipe;
                    component = (int)eComponent.Elbow;
                    break;
                default:
                    systemPart = (int)eSystemPart.Pipe;
                    component = (int)eComponent.Elbow;
                    break;
            }
            int newNode = nextFreeNode();

            insertPipe((int)RP_aus, newNode, Laenge, Nennweite, Ausrichtung, component, systemPart, -1);
            
            if(table.selneRix.isMultiZone)
            {
                table.selneRix.buildMxdmForAllZones();
                table.selneRix.insertInToZone(RP_aus, newNode);
            }

            read();
            pipeChangeEvent?.Invoke("insert");
        }
        
        /// <summary>
        /// Marks the calculation out of date before trying the insert, even if nothing is then
        /// written. Any exception is logged, not rethrown, so callers cannot tell a failed insert
        /// from a successful one.
        /// </summary>
        public void insertPipe(int startNode, int endNode, double length, long diameter, int direction, int component, int systemPart, long noddleId, long elementId=0, double x=0, double y=0, double z=0, bool emitRollback=true)
        {

            try
            {
                Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,Geschraubt,Duesennr "
                        + ",Anlagenteil , Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure) VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,"
                        + ":Component,:Geschraubt, :Duesennr,:Anlagenteil , :Artnr,:D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

                    command.Parameters.Add("RP_ein", DbType.Int32).Value = startNode;
                    command.Parameters.Add("RP_aus", DbType.Int32).Value = endNode;
                    command.Parameters.Add("Nennweite", DbType.Int32).Value = diameter;
                    command.Parameters.Add("Laenge", DbType.Double).Value = length;
                    command.Parameters.Add("SystemPart", DbType.Int32).Value = systemPart;
                    command.Parameters.Add("Component", DbType.Int32).Value = component;
                    command.Parameters.Add("Geschraubt", DbType.Int32).Value = table.config.connection;
                    command.Parameters.Add("Duesennr", DbType.Int32).Value = noddleId;
                    // The plant quality and the lower-cased connection word together with diameter
                    // and pressure select the catalogue pipe whose article number, inner diameter
                    // (d_1 / 1000), wall thickness and pressure are stored.
                    string quality=table.plant.Rohrqualitaet;
                    string connection = dGeschraubtStrUnTranslated[table.config.connection].ToLower();

                    // The pipe is inserted, and the insert recorded in the rollback, only when a
                    // catalogue pipe matching quality, diameter, pressure and connection is found
                    // (read returns 0).
                    if (table.rohreALL.read(quality, diameter, table.plant.DruckstufeD, connection, startNode, endNode) == 0)
                    {
                        command.Parameters.Add("Anlagenteil", DbType.String).Value = PlantPartBW;
                        command.Parameters.Add("Artnr", DbType.Int32).Value = table.rohreALL.ArtNr;
                        command.Parameters.Add("D_i", DbType.Double).Value = table.rohreALL.d_1 / 1000;
                        command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
                        command.Parameters.Add("Quality", DbType.String).Value = table.plant.Rohrqualitaet;
                        command.Parameters.Add("s", DbType.Double).Value = table.rohreALL.s;
                        command.Parameters.Add("nomPressure", DbType.Double).Value = table.rohreALL.NomPressure;

                        command.ExecuteNonQuery();
                        table.pipeEx.insertRohrnetzEx(command, startNode, endNode, direction, elementId, x, y, z);
                        if (emitRollback) rollback.AddAction(new RollbackAction(startNode, endNode));
                    }
                }
            }
            catch (Exception er)
            {
                log.fatal(log.eApp.AD3D, er.Message);
            }
        }

        /// <summary>
        /// Runs in one transaction: container 0 to 1, an optional regulator, the manifold, and then
        /// either reducer parts for a single zone or selector valves for several zones. Local
        /// nextFreeNode starts at 1 and is advanced by each item, e.g. an OXEOPRO single zone gives
        /// manifold 1-2, reducer 2-3, pipe 3-4 and returns 4.
        /// </summary>
        public long insertManifold(double length, long direction,double diameter, long elementId=0,double x=0,double y=0,double z=0)
        {
            int nextFreeNode = 1;
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = table.dbProject.BeginTransaction())
                {
                    table.pipe.insertContainer(command, direction);
                    if (table.systemConfig.currentAgentInfo.SystemType ==  Configuration.eSystemType.OXEOCF)
                    {
                        insertItem(nextFreeNode++, command, (int)PipeData.eSystemPart.Regulator, (int)eComponent.PressureRegulator, 0, direction, 15, table.plant.DruckstufeD, PlantPartRegulator, table.plant.Rohrqualitaet_hd);
                    }
                    insertManifold(nextFreeNode++, command, length, direction,diameter, elementId, x, y, z);
                    // Extra parts are added only when no element id is passed.
                    if (elementId == 0)
                    {
                        if (table.selneRix.NumberOfZones <= 1)
                        {
                            if (table.systemConfig.currentAgentInfo.SystemType ==Configuration.eSystemType.OXEOPRO)
                            {
                                insertItem(nextFreeNode++, command, (int)eSystemPart.PressureReducer, (int)eComponent.PressureReducer, 0, direction, diameter, table.plant.DruckstufeD, PlantPartRegulator, table.plant.Rohrqualitaet_hd);
                                insertItem(nextFreeNode++, command, (int)eSystemPart.Pipe, (int)eComponent.Pipe, 0.3048, direction, diameter, table.plant.DruckstufeD, PlantPartHD, table.plant.Rohrqualitaet_hd);
                            }
                        }
                        else
                        {
                            // The value passed here is the node after the manifold; the nodes used
                            // inside insertSelectorValves are not added back to nextFreeNode, so
                            // the return value stops there.
                            insertSelectorValves(nextFreeNode++, command,direction, diameter);
                        }
                    }
                    transaction.Commit();
                }
            }
            return nextFreeNode;
        }

        /// <summary>
        /// Starting at node N: an Upstream pipe N to N+1 with the container length and direction 3,
        /// then N+1 to N+2. For each zone row the header continues with a ThruBranch from the
        /// current node and a riser leaves the same node, e.g. zone 1 gives ThruBranch N+2 to N+3
        /// and SideBranch N+2 to N+4, and zone 2 starts from N+3.
        /// </summary>
        private void insertSelectorValves(int node, SQLiteCommand command, long direction,double diameter)
        {

            table.flask.readFlask(table.plant.FlaschenArtikelnummer);
            double fLen=table.flask.LaengeFlasche;

            int curNode = insertItem(node++, command, (int)eSystemPart.Upstream, (int)eComponent.Pipe, fLen, 3, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);
            curNode = insertItem(node++, command, (int)eSystemPart.Upstream, (int)eComponent.Pipe, 0.3048, direction, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);
            // `next` tracks the highest node used, so each new ThruBranch and riser gets a number
            // after the previous riser's last node.
            int next = curNode;
            foreach (DataRow r in table.selneRix.dtZone.Rows)
            {
                int newnextFreeNode = insertItem(curNode, next += 1, command, (int)eSystemPart.Selector, (int)eComponent.ThruBranch, 0.6096, direction, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);
                next = insertRiser(curNode, next += 1, command, direction, diameter, (string)r["name"]);
                curNode = newnextFreeNode;
            }
        }

        /// <summary>
        /// Builds one zone riser from the header node: SideBranch to nextFreeNode, then
        /// SelectorValve and Pipe chained after it, all in direction 9, plus a reducer and pipe for
        /// OXEOPRO. Returns the riser's last end node, which insertSelectorValves uses as the
        /// highest node so far.
        /// </summary>
        private int insertRiser(int node, int nextFreeNode, SQLiteCommand command, long direction, double diameter, string zoneKey)
        {
            node = insertItem(node, nextFreeNode, command, (int)PipeData.eSystemPart.Selector, (int)eComponent.SideBranch, 0.3048, 9, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);
            // A missing zone key is only logged; the riser is still inserted.
            if (!table.selneRix.setRow(zoneKey))
            {
                log.warn(log.eApp.AD3D, "insertRiser zone key was not found:" + zoneKey);
            }

            insertItem(node++, command, (int)eSystemPart.Upstream, (int)eComponent.SelectorValve,
                                                    0.3048, 9, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);

            int returnValue = insertItem(node++, command, (int)eSystemPart.Upstream, (int)eComponent.Pipe,
                   0.3048, 9, diameter, table.plant.DruckstufeHD, PlantPartHD, table.plant.Rohrqualitaet_hd);

            if (table.systemConfig.currentAgentInfo.SystemType ==  Configuration.eSystemType.OXEOPRO)
            {
                insertItem(node++, command, (int)eSystemPart.PressureReducer, (int)eComponent.PressureReducer,
                       0, 9, 50, table.plant.DruckstufeHD, PlantPartRegulator, table.plant.Rohrqualitaet_hd);

                returnValue = insertItem(node++, command, (int)eSystemPart.Pipe, (int)eComponent.Pipe,
                   0.3048, 9, diameter, table.plant.DruckstufeD, PlantPartHD, table.plant.Rohrqualitaet_hd);
            }
            return returnValue;

        }

        /// <summary>
        /// Diameter is clamped to 20..50 (e.g. 65 becomes 50, 15 becomes 20), and OXEOPR always
        /// uses 50. The manifold spans node to node + 1.
        /// </summary>
        private void insertManifold(int node, SQLiteCommand command, double length, long direction, double diameter, long elementId=0, double x=0, double y=0, double z=0)
        {

            if (diameter > 50) diameter = 50;
            if (diameter < 20) diameter = 20;

            if(table.systemConfig.isOXEOPR)
            {
                diameter = 50;
            }

            command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,Geschraubt,Duesennr "
                                                            + ",Anlagenteil , Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure) VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,"
                                                            + ":Component,:Geschraubt, :Duesennr,:Anlagenteil , :Artnr,:D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

            command.Parameters.Add("RP_ein", DbType.Int32).Value = node;
            command.Parameters.Add("RP_aus", DbType.Int32).Value = node + 1;
            command.Parameters.Add("Nennweite", DbType.Int32).Value = (long)diameter;
            command.Parameters.Add("Laenge", DbType.Double).Value = length;
            command.Parameters.Add("SystemPart", DbType.Int32).Value = (int)eSystemPart.Manifold;
            command.Parameters.Add("Component", DbType.Int32).Value = (int)eComponent.Manifold;
            command.Parameters.Add("Geschraubt", DbType.Int32).Value = 1;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Anlagenteil", DbType.String).Value = "MF";
            // A stored DruckstufeHD of 200 is looked up as 300. The return value of read is
            // ignored, so the catalogue fields come from whatever rohreALL holds after the call.
            table.rohreALL.read(table.plant.Rohrqualitaet_hd, (long)diameter, table.plant.DruckstufeHD == 200? 300 :table.plant.DruckstufeHD, "threaded", node - 1, node + 1);
            command.Parameters.Add("Artnr", DbType.Double).Value = table.rohreALL.ArtNr;
            command.Parameters.Add("D_i", DbType.Double).Value = table.rohreALL.d_1 / 1000;
            command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Quality", DbType.String).Value = table.plant.Rohrqualitaet_hd;
            command.Parameters.Add("nomPressure", DbType.Double).Value = table.rohreALL.NomPressure;
            command.Parameters.Add("s", DbType.Double).Value = table.rohreALL.s;

            command.ExecuteNonQuery();
            table.pipeEx.insertRohrnetzEx(command, node, node + 1, direction, elementId, x, y, z);


        }
        /// <summary>
        /// Container 0 to 1 in one transaction, then parts by system type. CHEMIE adds a container
        /// valve 1 to 2 without advancing the counter, so it returns 1; OXEOCF returns 2, OXEOPRO
        /// (adapter 1-2, reducer 2-3) returns 3, and other types return 1.
        /// </summary>
        public long insertSingleContainerParts(long direction)
        {
            int nextFreeNode = 1;

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = table.dbProject.BeginTransaction())
                {
                    insertContainer(command, direction);
                    if (table.systemConfig.currentAgentInfo.SystemType ==Configuration.eSystemType.CHEMIE)
                    {
                        table.pipe.insertContainerValve(nextFreeNode, direction);
                    }
                    else if (table.systemConfig.currentAgentInfo.SystemType == Configuration.eSystemType.OXEOCF)
                    {
                        insertItem(nextFreeNode++, command, (int)eSystemPart.Regulator, (int)eComponent.PressureRegulator, 0, direction, 20, table.plant.DruckstufeD, PlantPartRegulator, table.plant.Rohrqualitaet_hd);
                    }
                    else if (table.systemConfig.currentAgentInfo.SystemType == Configuration.eSystemType.OXEOPRO)
                    {
                        insertAdapter(nextFreeNode++, command, direction);

                        insertItem(nextFreeNode++, command, (int)eSystemPart.PressureReducer, (int)eComponent.PressureReducer, 0, direction, 20, table.plant.DruckstufeD, PlantPartRegulator, table.plant.Rohrqualitaet_hd);
                    }

                    transaction.Commit();
                }
            }
            return nextFreeNode;
        }

        /// <summary>
        /// Shorthand for an item from node to node + 1.
        /// </summary>
        private int insertItem(int node, SQLiteCommand command, int systemPart, int component, double len, long direction, double diameter, long pressure, string plantPart, string quality)
        {
            return insertItem(node, node + 1, command, systemPart, component, len, direction, diameter, pressure, plantPart, quality);
        }
        /// <summary>
        /// Writes one row with fixed Geschraubt 1, no nozzle and zero catalogue values, plus its
        /// RohrnetzEx row. Returns the end node so callers can chain the next item from it.
        /// </summary>
        private int insertItem(int snode,int enode, SQLiteCommand command, int systemPart, int component, double len, long direction,double diameter, long pressure, string plantPart, string quality)
        {
            command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,Geschraubt,Duesennr,Anlagenteil "
                                                            + ", Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure) VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,"
                                                            + ":Component,:Geschraubt, :Duesennr,:Anlagenteil , :Artnr,:D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

            command.Parameters.Add("RP_ein", DbType.Int32).Value = snode;
            command.Parameters.Add("RP_aus", DbType.Int32).Value = enode;
            command.Parameters.Add("Nennweite", DbType.Int32).Value = diameter;
            command.Parameters.Add("Laenge", DbType.Double).Value = len;
            command.Parameters.Add("SystemPart", DbType.Int32).Value = systemPart;
            command.Parameters.Add("Component", DbType.Int32).Value = component;
            command.Parameters.Add("Geschraubt", DbType.Int32).Value = 1;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Anlagenteil", DbType.String).Value = plantPart;
            command.Parameters.Add("Artnr", DbType.Double).Value = 0;
            command.Parameters.Add("D_i", DbType.Double).Value = 0;
            command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Quality", DbType.String).Value = quality;
            command.Parameters.Add("s", DbType.Double).Value = 0;
            command.Parameters.Add("nomPressure", DbType.Int32).Value = pressure;

            command.ExecuteNonQuery();
            table.pipeEx.insertRohrnetzEx(command, snode, enode, direction, 0, 0, 0, 0);
            return enode;
        }
        /// <summary>
        /// Writes a fixed adapter row from node to node + 1 on the caller's command, with the
        /// connection type from config and fixed catalogue values.
        /// </summary>
        private void insertAdapter(int node, SQLiteCommand command, long direction)
        {
            command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,"
                                                            + "Geschraubt,Duesennr,Anlagenteil, Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure) VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,"
                                                            + ":Component,:Geschraubt, :Duesennr,:Anlagenteil , :Artnr,:D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

            command.Parameters.Add("RP_ein", DbType.Int32).Value = node;
            command.Parameters.Add("RP_aus", DbType.Int32).Value = node+1;
            command.Parameters.Add("Nennweite", DbType.Int32).Value = 0.012;
            command.Parameters.Add("Laenge", DbType.Double).Value = 0;
            command.Parameters.Add("SystemPart", DbType.Int32).Value = (int)eSystemPart.Upstream;
            command.Parameters.Add("Component", DbType.Int32).Value = (int)eComponent.Adapter;
            command.Parameters.Add("Geschraubt", DbType.Int32).Value = (table.config.connection);
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Anlagenteil", DbType.String).Value = "AD";
            command.Parameters.Add("Artnr", DbType.Double).Value = 887706;
            command.Parameters.Add("D_i", DbType.Double).Value = 0;
            command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
            command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
            command.Parameters.Add("Quality", DbType.String).Value = "ISO";
            command.Parameters.Add("s", DbType.Double).Value = 6.3;
            command.Parameters.Add("nomPressure", DbType.Double).Value = 300;

            command.ExecuteNonQuery();
            table.pipeEx.insertRohrnetzEx(command, node, node + 1, direction, 0, 0, 0, 0);
        }

        /// <summary>
        /// Opens its own command on the project connection and writes a fixed container valve row
        /// from node to node + 1 with its RohrnetzEx row.
        /// </summary>
        public void insertContainerValve(int node, long direction)
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {

                command.CommandText = "insert into Rohrnetz ( RP_ein,RP_aus,Nennweite,Laenge,SystemPart,Component,"
                                                              + "Geschraubt,Duesennr , Artnr,D_i,Vol_rohr,Duesennr,Quality,s,nomPressure)"
                                                              + " VALUES(:RP_ein,:RP_aus, :Nennweite,:Laenge,:SystemPart,:Component,:Geschraubt, :Duesennr,"
                                                              + ":Artnr, :D_i,:Vol_rohr,:Duesennr,:Quality,:s,:nomPressure)";

                command.Parameters.Add("RP_ein", DbType.Int32).Value = node;
                command.Parameters.Add("RP_aus", DbType.Int32).Value = node + 1;
                command.Parameters.Add("Nennweite", DbType.Int32).Value = 50;
                command.Parameters.Add("Laenge", DbType.Double).Value = 0.6096;
                command.Parameters.Add("SystemPart", DbType.Int32).Value = (int)eSystemPart.Pipe;
                command.Parameters.Add("Component", DbType.Int32).Value = (int)eComponent.ContainerValve;
                command.Parameters.Add("Geschraubt", DbType.Int32).Value = 1;
                command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
                command.Parameters.Add("Artnr", DbType.Double).Value = 1118;
                command.Parameters.Add("D_i", DbType.Double).Value = 0.0523;
                command.Parameters.Add("Vol_rohr", DbType.Double).Value = 0;
                command.Parameters.Add("Duesennr", DbType.Int32).Value = -1;
                command.Parameters.Add("Quality", DbType.String).Value = table.plant.Rohrqualitaet_hd;
                command.Parameters.Add("s", DbType.Double).Value = 4.00;
                command.Parameters.Add("nomPressure", DbType.Double).Value = 60.00;

                command.ExecuteNonQuery();
                table.pipeEx.insertRohrnetzEx(command, node, node + 1, direction, 0, 0, 0, 0);

            }
        }


        /// <summary>
        /// When set_row finds no matching row in `dt` the method returns without a change.
        /// Otherwise the whole row is recorded for rollback before the nozzle data keyed on the end
        /// node and the pipe's Rohrnetz, RohrnetzEx and Massenstrom rows are deleted. All
        /// exceptions are swallowed.
        /// </summary>
        public void deleteRow(int startNode, int endNode, bool emitRollback = true)
        {
            try
            {

                if (set_row(startNode, endNode)) return;
                if (emitRollback) rollback.AddAction(new RollbackAction(row));

                Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    // Duesennr is captured before read() replaces `dt` and `row`.
                    long Nozzle = Duesennr;
                    command.CommandText = "Delete from duesen where  Duesen.RP_ein=:RP_aus;"
                                            + "Delete from Duesenauslegung where  Duesenauslegung.Rohrpunkt= :RP_aus;"
                                            + "Delete from Rohrnetz where RP_ein=:RP_ein AND RP_aus =:RP_aus; "
                                            + "Delete from RohrnetzEx where RP_ein=:RP_ein AND RP_aus =:RP_aus; "
                                            + "Delete from Massenstrom where RP_ein=:RP_ein AND RP_aus =:RP_aus; ";

                    command.Parameters.Add("RP_ein", DbType.Int32).Value = startNode;
                    command.Parameters.Add("RP_aus", DbType.Int32).Value = endNode;

                    command.ExecuteNonQuery();

                    //Zonal additions and changes
                    if(table.selneRix.isMultiZone)
                    {
                        table.selneRix.buildMxdmForAllZones();
                        table.selneRix.deleteFromZone(endNode);
                    }

                    read();
                    pipeChangeEvent?.Invoke("delete");

                    // Only a Duesennr above 1 removes a nozzle row, using Duesennr - 1 as its
                    // index, and raises nozzleChangeEvent.
                    if (Nozzle > 1)
                    {
                        table.nozzle.deleteRow(Nozzle - 1);
                        nozzleChangeEvent();
                    }

                }
            }
            catch { }
        }

        /// <summary>
        /// Returns true when no row matches, i.e. "not found", and false after making the first
        /// match current. More than one match is only logged.
        /// </summary>
        private bool set_row(int startNode, int endNode)
        {
            DataRow[] dr;
            string strExpr = "RP_ein = '" + startNode.ToString() + "' AND RP_aus='" + endNode.ToString() + "'";
            dr = dt.Select(strExpr);
            int noRows = dr.Length;
            if (noRows == 0) return true;
            if (noRows > 1)
            {
                log.warn(log.eApp.AD3D, "Unexpected rows found for expression:" + strExpr);
            }
            row = dr[0];
            return false;
        }

        /// <summary>
        /// Clears `dt` and empties all three pipe tables; read() has to run before any property or
        /// row method is used again.
        /// </summary>
        public void initializePipeTables()
        {
            dt = null;
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = " Delete from Rohrnetz; Delete from RohrnetzEx; delete from Massenstrom ";
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Walks every row, so `row` ends on the last one. A duplicate "RP_aus,RP_ein" key makes
        /// Dictionary.Add throw.
        /// </summary>
        public void saveDiameters()
        {
            savedDiameters = new Dictionary<string, long>();
            foreach (DataRow dr in dt.Rows)
            {
                row = dr;
                string key = RP_aus.ToString() + ","
                    + RP_ein.ToString();
                savedDiameters.Add(key, Nennweite);
            }
        }

        /// <summary>
        /// Restores the saved diameters in the database only, one transaction per row, and leaves
        /// `dt` unchanged. savedDiameters must have been filled by saveDiameters(); rows without a
        /// saved entry are skipped.
        /// </summary>
        public void unSaveDiameters()
        {
            foreach (DataRow dr in dt.Rows)
            {
                row = dr;
                string key = RP_aus.ToString() + ","
                    + RP_ein.ToString();
                long val;
                if (savedDiameters.TryGetValue(key, out val))
                {

                    setNennweite(RP_aus, RP_ein, val);
                }

            }
        }

        /// <summary>
        /// Stores each row's Component under the same "RP_aus,RP_ein" key as saveDiameters.
        /// </summary>
        public void saveFitting()
        {
            savedFittings = new Dictionary<string, long>();
            foreach (DataRow dr in dt.Rows)
            {
                row = dr;
                string key = RP_aus.ToString() + ","
                    + RP_ein.ToString();
                savedFittings.Add(key, Component);
            }
        }

        /// <summary>
        /// Writes saved Component values back to the database only; savedFittings must have been
        /// filled by saveFitting().
        /// </summary>
        public void unSaveFitting()
        {
            foreach (DataRow r in dt.Rows)
            {
                row = r;
                string key = ((long)(r["RP_aus"])).ToString() + ","
                    + ((long)(r["RP_ein"])).ToString();
                long val;
                if (savedFittings.TryGetValue(key, out val))
                {

                    setComponent(RP_aus, RP_ein, val);
                }

            }
        }

        /// <summary>
        /// Loads a smaller table into `dtOpt` to show original against current sizes. NennweiteOrig
        /// comes from savedDiameters; a missing key leaves 0, so dMmToInch must hold a 0 key as
        /// well. The first row returned is blanked in both size columns.
        /// </summary>
        public void readOpt()
        {

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = "Select R.RP_ein,R.RP_aus,' ' NennweiteOrig,R.Nennweite,' ' NennweiteText,Component,"
                + "Duesennr,\" \" DuesennrText,' ' ComponentText FROM Rohrnetz R ";


                SQLiteDataReader dr = command.ExecuteReader();
                dtOpt = new System.Data.DataTable();
                dtOpt.Load(dr);
            }
            foreach (DataRow r in dtOpt.Rows)
            {
                row = r;
                string key = RP_aus.ToString() + ","
                    + RP_ein.ToString();
                long val;
                savedDiameters.TryGetValue(key, out val);

                row["NennweiteOrig"] = convertMetricImperialCAA.dMmToInch[val];
                row["NennweiteText"] = convertMetricImperialCAA.dMmToInch[Nennweite];
                // Works on the dtOpt row here because `row` was set to it.
                setComponentNozzle();
            }
            dtOpt.Rows[0]["NennweiteOrig"] = "";
            dtOpt.Rows[0]["NennweiteText"] = "";


        }

        /// <summary>
        /// Duesennr -1 means no nozzle: the component name is shown, or "??" plus the code (e.g.
        /// "??1234") when it is not in dComponentStr. Any other value is shown as a nozzle, e.g. 5
        /// is formatted by "&lt; ## &gt;" as "&lt; 5 &gt;".
        /// </summary>
        public void setComponentNozzle()
        {
            if (Duesennr == -1)
            {
                DuesennrText = "";
                try
                {
                    ComponentText = dComponentStr[Component];
                }
                catch
                {
                    ComponentText = "??" + Component.ToString();

                }
            }
            else
            {
                DuesennrText = Duesennr.ToString("< ## >");
                ComponentText = "Nozzle";
            }


        }

        /// <summary>
        /// Runs in its own transaction. A constraint error shows the duplicate node message, and
        /// every SQLiteException rolls back. The passed value is returned whether or not the update
        /// succeeded.
        /// </summary>
        private long setNennweite(long rP_aus, long rP_ein, long v)
        {
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = table.dbProject.BeginTransaction())
                {
                    try
                    {
                        command.CommandText = "update Rohrnetz set Nennweite = :Nennweite where RP_ein=:RP_ein AND RP_aus =:RP_aus";
                        command.Parameters.Add("Nennweite", DbType.Int32).Value = v;
                        command.Parameters.Add("RP_ein", DbType.Int32).Value = rP_ein;
                        command.Parameters.Add("RP_aus", DbType.Int32).Value = rP_aus;
                        command.ExecuteNonQuery();
                        transaction.Commit();
                    }
                    catch (SQLiteException er)
                    {
                        if (er.ResultCode == SQLiteErrorCode.Constraint)
                        {
                            MessageBox.Show("You can not have duplicate start and end nodes.");
                        }
                        transaction.Rollback();
                    }

                }
            }
            return v;
        }

        /// <summary>
        /// Returns the Nennweite of the first pipe ending at the node, or diaIn when no pipe ends
        /// there. It also marks the calculation out of date although it only reads.
        /// </summary>
        public long getNennweite(long node, long diaIn)
        {
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = "Select Nennweite FROM Rohrnetz where  RP_aus =:RP_aus";
                command.Parameters.Add("RP_aus", DbType.Int32).Value = node;

                SQLiteDataReader dr = command.ExecuteReader();
                System.Data.DataTable result = new System.Data.DataTable();
                result.Load(dr);
                if (result.Rows.Count >= 1) return (long)result.Rows[0]["Nennweite"];
                return diaIn;
            }
        }

        /// <summary>
        /// Any failure is rolled back silently, so the caller gets no sign of it.
        /// </summary>
        private void setComponent(long rP_aus, long rP_ein, long component)
        {
            Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                using (System.Data.SQLite.SQLiteTransaction transaction = table.dbProject.BeginTransaction())
                {
                    try
                    {
                        command.CommandText = "update Rohrnetz set Component = :Component where RP_ein=:RP_ein AND RP_aus =:RP_aus";
                        command.Parameters.Add("Component", DbType.Int32).Value = component;
                        command.Parameters.Add("RP_ein", DbType.Int32).Value = rP_ein;
                        command.Parameters.Add("RP_aus", DbType.Int32).Value = rP_aus;
                        command.ExecuteNonQuery();
                        transaction.Commit();

                    }
                    catch
                    {
                        transaction.Rollback();
                    }
                }
            }
        }

        private void RoomData_volumeChangedEvent(long containerPartNumber, long containerQty)
        {
            setManifoldLengthToZero();
        }
        /// <summary>
        /// Sets every manifold's Laenge to 0 in the database and in loaded rows (LaengeText becomes
        /// "0"), then marks the calculation out of date. Errors are swallowed.
        /// </summary>
        public void setManifoldLengthToZero()
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "update Rohrnetz set Laenge=0 "
                        + " where Component='" + ((long)eComponent.Manifold).ToString() + "';";

                    command.ExecuteNonQuery();
                }

                if (dt != null)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        if ((int)(r["Component"]) == ((int)eComponent.Manifold))
                        {
                            r["Laenge"] = 0;
                            r["LaengeText"] = 0;
                        }
                    }
                }
                Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
            }
            catch { }

        }


        /// <summary>
        /// When the state is outofDate, stored outlet pressures and flow rates are zeroed in the
        /// database and in `dt`. "resetResults" is raised for every state change, not only that
        /// one.
        /// </summary>
        private void VelriRix_calculationStateChangedEvent()
        {
            if (Calculations.eCalcStatus.outofDate == Calculations.designManager.calcState)
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "update Massenstrom set p_aus=0; update Rohrnetz set MPRohr=0";
                    command.ExecuteNonQuery();
                }

                if(dt!=null)
                {
                    foreach (DataRow r in dt.Rows)
                    {
                        r["p_aus"] = 0;
                        r["MPRohr"] = 0;
                    }
                }
            }
            pipeChangeEvent?.Invoke("resetResults");
        }

        /// <summary>
        /// Takes the first row with SystemPart 909 or 906 (Regulator or PressureReducer): orifice
        /// is its Laenge and sizeMM is the Nennweite of the pipe starting at its end node. A single
        /// container forces 20, and any size other than 20, 50, 65 or 80 resets to orifice 0 and
        /// size 20, e.g. 40 mm gives (0, 20).
        /// </summary>
        internal void getReducer(out double orifice, out long sizeMM)
        {
            DataTable dt = new DataTable();
            sizeMM = 20;
            string sql = "select Artnr,Laenge,RP_aus from Rohrnetz where SystemPart=909 or SystemPart=906";
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = sql;
                SQLiteDataReader dr = command.ExecuteReader();
                dt.Load(dr);
                
                if(dt.Rows.Count > 0)
                {
                    orifice = (double)dt.Rows[0]["Laenge"];
                }
                else
                {
                    orifice = 0;
                }

                // With no reducer row the outlet size keeps its default.
                if (dt.Rows.Count > 0)
                {
                    sql = "select Nennweite from Rohrnetz where RP_ein=" + ((long)dt.Rows[0]["RP_aus"]).ToString();
                    command.CommandText = sql;
                    dr = command.ExecuteReader();
                    dt = new DataTable();
                    dt.Load(dr);
                    if (dt.Rows.Count > 0)
                    {
                        sizeMM = (long)dt.Rows[0]["Nennweite"];
                    }
                }
                if (table.plant.FlaschenAnzahl == 1)
                {
                    sizeMM = 20;
                }
                if (sizeMM != 20 && sizeMM != 50 && sizeMM != 65 && sizeMM != 80)
                {
                    orifice = 0;
                    sizeMM = 20;
                }
            }

        }

        /// <summary>
        /// One entry per reducer/regulator joined to a pipe starting at its end node, keyed by that
        /// end node as text; when two pipes leave the same node the later row overwrites the
        /// earlier. Sizes are normalised as in getReducer.
        /// </summary>
        internal Dictionary<string,pnDesc> getReducers()
        {
            Dictionary<string, pnDesc> result = new Dictionary<string, pnDesc>();

            DataTable dt = new DataTable();

            string sql = "select R.Laenge,R2.Nennweite,R.RP_aus from Rohrnetz R join Rohrnetz R2 on R.RP_aus= R2.RP_ein where R.SystemPart=909 or R.SystemPart=906";
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = sql;
                SQLiteDataReader dr = command.ExecuteReader();
         
                dt.Load(dr);

                foreach (DataRow row in dt.Rows)
                {
                    double v = (double)row["Laenge"];
                    long diameter = (long)row["Nennweite"];
                    long rp_aus = (long)row["RP_aus"];

                    if (table.plant.FlaschenAnzahl == 1)
                    {
                        diameter = 20;
                    }

                    if (diameter != 20 && diameter != 50 && diameter != 65 && diameter != 80)
                    {
                        v = 0;
                        diameter = 20;
                    }
                    // The catalogue sub filter follows the container pressure (200 or else 300),
                    // but an orifice above 2.9 always selects 300.
                    string pressure = table.plant.Flaschendruck == 200 ? " and sub ='200' " : " and sub ='300' ";
                    if (v > 2.9) 
                    {
                        pressure =  " and sub ='300' ";
                    }

                    EvraRen.table.productCatalog.getStockListItemFromCategory("reducer" + diameter.ToString(),out string artnr,out string description,pressure);
                    // The suffix is the converted orifice rounded to 3 places times 1000, padded
                    // to four digits, e.g. a converted 0.0984 rounds to 0.098 and gives "-0098".
                    int inchesFraction =(int)(System.Math.Round(convertMetricImperialCAA.MmToInch(v, false), 3)*1000);

                    pnDesc desc = new pnDesc(artnr+"-"+ inchesFraction.ToString("D4"),0,description);

                    result[rp_aus.ToString()] = desc;
                }


                return result;
            }
        }

        /// <summary>
        /// Returns an empty map outside multi-zone mode. Otherwise each selector valve is keyed by
        /// its end node, with its Nennweite as the only filled value.
        /// </summary>
        internal Dictionary<string, pnDesc> getSelectorValves()
        {
            Dictionary<string, pnDesc> result = new Dictionary<string, pnDesc>();

            DataTable dt = new DataTable();

            if(!table.selneRix.isMultiZone)
            {
                return result;
            }

            string sql = "select Nennweite,RP_aus from Rohrnetz where Component='" + ((int)eComponent.SelectorValve).ToString() + "'";

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = sql;
                SQLiteDataReader dr = command.ExecuteReader();

                dt.Load(dr);

                foreach (DataRow row in dt.Rows)
                {

                    long diameter = (long)row["Nennweite"];
                    long rp_aus = (long)row["RP_aus"];
      

                    pnDesc desc = new pnDesc("", diameter, "");

                    result[rp_aus.ToString()] = desc;
                }


                return result;
            }
        }

        /// <summary>
        /// True when there is no reducer. The reducer count must equal the number of zones, exactly
        /// one pipe may leave the first reducer, and that pipe must be 20 on a single container
        /// calculation or otherwise 50, 65 or 80. start and end report the reducer or the checked
        /// pipe for the caller to show.
        /// </summary>
        internal bool validateReducer(out string msg, out long start, out long end)
        {
            DataTable dt = new DataTable();
            msg = "";
            start = 0;
            end = 0;
     
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = "select RP_ein, RP_aus from Rohrnetz where Component=:Component";
                command.Parameters.Add("Component", DbType.Int32).Value = eComponent.PressureReducer;
                SQLiteDataReader dr = command.ExecuteReader();
                dt = new System.Data.DataTable();
                dt.Load(dr);
                if (dt == null || dt.Rows.Count == 0) return true;


                start = (long)dt.Rows[0]["RP_ein"];
                end = (long)dt.Rows[0]["RP_aus"];


                if (dt.Rows.Count != table.selneRix.NumberOfZones)
                {
                    msg = res.Str("More then one pressure reducer?");
                    return false;
                }

                // The Component parameter stays on the command; only the new RP_ein parameter is
                // used by this query.
                command.CommandText = "select * from Rohrnetz where RP_ein=:RP_ein";

                command.Parameters.Add("RP_ein", DbType.Int32).Value = end;
                dr = command.ExecuteReader();
                dt = new System.Data.DataTable();
                dt.Load(dr);
                if (dt == null || dt.Rows.Count == 0) return true;

                start = (long)dt.Rows[0]["RP_ein"];
                end = (long)dt.Rows[0]["RP_aus"];

                if (dt.Rows.Count > 1)
                {
                    msg = res.Str("More then one pressure reducer end point?");
                    return false;
                }

                long diameter = (long)dt.Rows[0]["Nennweite"];
                if (diameter == 20 && table.containerCalculation.CalcCount == 1)
                {
                    return true;
                }

                if (diameter != 20 && table.containerCalculation.CalcCount == 1)
                {
                     msg = res.Str("On a single container system , the pipe after a pressure reducer must be 3/4\".");
                    return false;
                }




                if (diameter != 50 && diameter != 65 && diameter != 80)
                {
                     msg = res.Str("The pipe after a pressure reducer must be 2\", 2.5\" or 3\" ");
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// True when there are no containers or no manifold. More than one manifold or a zero
        /// length fails, with start and end set from the first manifold row.
        /// </summary>
        internal bool validateManifoldLength(out string msg, out long start, out long end)
        {
            msg = "";
            start = 0;
            end = 0;
            if (table.plant.FlaschenAnzahl == 0) return true;

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                command.CommandText = "select RP_ein, RP_aus,Laenge from Rohrnetz where Component=:Component";
                command.Parameters.Add("Component", DbType.Int32).Value = eComponent.Manifold;
                SQLiteDataReader dr = command.ExecuteReader();
                System.Data.DataTable dt = new System.Data.DataTable();
                dt.Load(dr);
                if (dt == null || dt.Rows.Count == 0) return true;


                start = (long)dt.Rows[0]["RP_ein"];
                end = (long)dt.Rows[0]["RP_aus"];


                if (dt.Rows.Count > 1)
                {
                    msg = res.Str("More then one manifold found?");
                    return false;
                }

                var len = (double)dt.Rows[0]["Laenge"];

                if(len == 0)
                {
                    msg = res.Str("The manifold must have a length");
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// The argument is appended raw after the table name, so it must be empty or a full clause
        /// starting with "where". Errors are logged and an empty table is returned; nPressure gives
        /// 0.0 where nompressure is NULL.
        /// </summary>
        public DataTable readAll(string where="")
        {
            System.Data.DataTable result = new DataTable();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select *,IIF(nompressure is Null,0.0,nompressure) as nPressure from Rohrnetz "+ where; 

                    SQLiteDataReader dr = command.ExecuteReader();
                    result = new System.Data.DataTable();
                    result.Load(dr);
                    return result;


                }
            }
            catch (Exception er)
            {
                log.fatal(log.eApp.AD3D, "pipedata readAll " + er.Message);
                return result;

            }
        }

        /// <summary>
        /// Reloads and announces "insert", the same steps as issuePipeChangeEvent.
        /// </summary>
        public void invokeInsert()
        {
            read();
            pipeChangeEvent?.Invoke("insert");
        }

        /// <summary>
        /// The numeric values are the codes stored in the Component column and compared in SQL
        /// text, so they must not change.
        /// </summary>
        public enum eComponent
        {
            nofitting = -2,
            unknown = -1, 
            unknown2 = 0, 
            Container = 1001, 
            ContainerValve = 1017, 
            Elbow = 1002, 
            Pipe=1003, 
            SideTee=1004, 
            Tee=1005,
            BullTee=1012, 
            Manifold=1021,
            Union=2010,
            Transition=2011,
            Adapter=1018,
            PressureReducer=1020, 
            PressureRegulator=1022,
            ThruBranch=1015, 
            SideBranch=1014, 
            SelectorValve=1013, 
            Cap=9001, 
            Nozzle=9002
        }

        /// <summary>
        /// These values are the SystemPart codes; the literal 903, 906 and 909 in queries above
        /// equal Pipe, PressureReducer and Regulator.
        /// </summary>
        public enum eSystemPart
        {
            unknown = -1,
            Container = 901,
            Selector = 902,
            Manifold = 904,
            Upstream = 905,
            PressureReducer = 906,
            Pipe = 903,
            DirtTrap = 907,
            Regulator = 909,
            Nozzle = 1910,
            Cap = 1911
        }

        /// <summary>
        /// Named equipment (container, valves, reducer, regulator, and the manifold on OXEOPR) is
        /// labelled with its localized name. Any other row is labelled from the fitting at its end
        /// node through getOutletDiameters, which also replaces comp, and a non-empty label gets "
        /// Class 300" when nomPressure is above 100.
        /// </summary>
        public static void getFitting(DataRow r, out string fitting, out PipeData.eComponent comp, out string partNumber)
        {
            comp = (PipeData.eComponent)r["Component"];
            partNumber = "";
            switch (comp)
            {
                case PipeData.eComponent.Container:
                case PipeData.eComponent.SelectorValve:
                case PipeData.eComponent.ContainerValve:
                case PipeData.eComponent.PressureReducer:
                case PipeData.eComponent.PressureRegulator:
                    fitting = dComponentStr[(int)comp];
                    break;

                default:
                    if (comp == PipeData.eComponent.Manifold && table.systemConfig.isOXEOPR)
                    {
                        fitting = dComponentStr[(int)comp];
                        break;
                    }
                    else
                    {
                        getOutletDiameters((long)r["RP_aus"], (long)r["Nennweite"], out fitting, out comp, out partNumber);
                        double nom = (double)r["nomPressure"];
                        if (fitting.Length > 0 && nom > 100)
                        {
                            fitting = fitting + " Class 300";
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// 0 gives an empty string; any other value must be a key of the chosen diameter table or
        /// the lookup throws.
        /// </summary>
        internal static string getPipeDiameter(long dia)
        {
            if (dia == 0) return "";
            if (!convertMetricImperialCAA.isMetric)
            {
                return PipeData.ImperialDiameters[(int)dia];

            }
            return MetricDiameters[(int)dia];
        }

        /// <summary>
        /// Works out the fitting at a node from the pipes that meet there. A node with no outgoing
        /// pipe is a Nozzle (shown as DNr + 1, e.g. DNr 2 gives "# 3") or a Cap. Otherwise the
        /// incoming size leads the list, each outgoing size follows, and the count and the straight
        /// flag choose the fitting.
        /// </summary>
        public static void getOutletDiameters(long nodeIn, long diameterIn, out string fitting,out PipeData.eComponent component, out string partNumber)
        {
            fitting = "";
            partNumber = "";
            component = PipeData.eComponent.unknown2;

            List<String> inlets = new List<string>();
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "SELECT ausrichtung FROM RohrnetzEx where RP_ein = " + nodeIn.ToString();
                    object o = command.ExecuteScalar();
                    if(o == null)
                    {
                        //no inlets so must be a Nozzle or a cap
                        command.CommandText = "SELECT DNr FROM Duesen where RP_ein = " + nodeIn.ToString();

                        o = command.ExecuteScalar();
                        if(o == null)
                        {
                            component = eComponent.Cap;
                            fitting=PipeData.dComponentStr[(int)component];
                            partNumber = fitting;
                        }
                        else
                        {
                            component = eComponent.Nozzle;
                            fitting=(PipeData.dComponentStr[(int)component])+" # "+(((long)o)+1).ToString();
                        }

                        return;
                    }

                    // The incoming label keeps its leading space while outgoing labels are
                    // trimmed, e.g. metric 25 in with 25 and 20 out gives " 25 x 25 x 20" before
                    // the fitting name.
                    inlets.Add(PipeData.getPipeDiameter(diameterIn));

                    command.CommandText = "SELECT ausrichtung FROM RohrnetzEx where RP_aus = " + nodeIn.ToString();
                    int inDirection = (int)command.ExecuteScalar();

                    command.CommandText = "SELECT RP_aus, RP_ein ,ausrichtung from Rohrnetzex where RP_ein = '" + nodeIn.ToString() + "';";
                    SQLiteDataReader dr = command.ExecuteReader();
                    DataTable ds = new DataTable();
                    ds.Load(dr);

                    bool bStraight = false;

                    foreach (DataRow d in ds.Rows)
                    {
                        //get diameter for each connected pipe
                        command.CommandText = "SELECT Nennweite from Rohrnetz where RP_ein = '" + ((int)d["RP_ein"]).ToString() + "' and RP_aus='" + ((int)d["RP_aus"]).ToString() + "';";
                        long diameter = (long)command.ExecuteScalar();
                        inlets.Add(PipeData.getPipeDiameter(diameter).Trim());

                        // An outgoing pipe with the same direction as the incoming one makes the
                        // fitting straight (Union or Tee); otherwise it is an Elbow or BullTee.
                        if ((int)d["ausrichtung"] == inDirection)
                        {
                            bStraight = true;
                        }
                    }

                    // With four or more joins the component stays unknown2, which has no entry in
                    // dComponentStr, so the lookup throws, the catch logs it and fitting stays "".
                    int joins = inlets.Count;
                    switch (joins)
                    {
                        case 1:

                            component = eComponent.Cap;
                            break;
                        case 2:
                            if (bStraight)
                            {
                                component = eComponent.Union;
                            }
                            else
                            {
                                component = eComponent.Elbow;
                            }
                            break;
                        case 3:

                            if (bStraight)
                            {
                                component = eComponent.Tee;
                            }
                            else
                            {
                                component = eComponent.BullTee;
                            }

                            break;
                    }
                    fitting = String.Join(" x ", inlets) + " " + PipeData.dComponentStr[(int)component];

                    partNumber = fitting;

                }
            }
            catch (Exception er)
            {
                log.fatal(log.eApp.AD3D, "pipedata getOutletDiameters " + er.Message);
            }
        }

        /// <summary>
        /// For each SideBranch, the other pipe leaving the same start node is set to ThruBranch in
        /// the Selector part. A side branch without a sibling throws at Rows[0]; the catch logs it
        /// and the later steps, including the reducer update, do not run.
        /// </summary>
        public void postTraceFix()
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select rp_ein,rp_aus from Rohrnetz where Component=" + ((int)eComponent.SideBranch).ToString();
                    SQLiteDataReader dr = command.ExecuteReader();
                    DataTable ds = new DataTable();
                    ds.Load(dr);

                    foreach (DataRow r in ds.Rows)
                    {
                        command.CommandText = "select rp_ein,rp_aus from Rohrnetz where rp_ein=" + ((long)r["rp_ein"]).ToString() + " and rp_aus != " + ((long)r["rp_aus"]).ToString();
                        dr = command.ExecuteReader();
                        DataTable ds1 = new DataTable();
                        ds1.Load(dr);
                        long rp_ein = (long)ds1.Rows[0]["rp_ein"];
                        long rp_aus = (long)ds1.Rows[0]["rp_aus"];

                        string where = " where rp_ein=" + rp_ein.ToString()
                            + " and rp_aus = " + rp_aus.ToString() + ";";
                        command.CommandText = "update Rohrnetz set component=" + ((long)eComponent.ThruBranch).ToString()
                            + ", systemPart=" + ((long)eSystemPart.Selector).ToString()
                            + where;
                        command.ExecuteNonQuery();

                        //RP_aus=-1 then the system has been shortened to after a valve so give the nozzle a number
                        if (rp_aus == -1)
                        {
                            // A sibling ending at -1 gets the next number after the current
                            // highest end node, applied to Rohrnetz, RohrnetzEx and Massenstrom in
                            // one batch. Otherwise the component update above runs a second time.
                            command.CommandText = "select max(rp_aus)+1 from Rohrnetz ";
                            var sNode = ((long)command.ExecuteScalar()).ToString();
                            command.CommandText = "update Rohrnetz set rp_aus =" + sNode + " " + where;
                            command.CommandText += "update RohrnetzEx set rp_aus =" + sNode + " " + where;
                            command.CommandText += "update Massenstrom set rp_aus =" + sNode + " " + where;
                        }
                        command.ExecuteNonQuery();
                    }


                    //make sure the pressure reducer does not have a length
                    command.CommandText = "update Rohrnetz set Laenge=0, "
                             + "SystemPart=" + ((long)PipeData.eSystemPart.PressureReducer).ToString() + " "
                        + " where component = " + ((long)eComponent.PressureReducer).ToString() + ";";
                    command.ExecuteNonQuery();

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.AD3D, "Pipedata posttrace fix error=" + ex.Message);
            }
        }

        public delegate void nozzleChangeDelegate();

        public delegate void pipeChangeDelegate(string action);

        /// <summary>
        /// Despite the parameter name, the value is matched against Duesennr. The id has the
        /// "RP_ein-RP_aus" form used by read(); with no match the event gets null, and errors are
        /// swallowed.
        /// </summary>
        internal void ZoomToPipeInDesign3D(long rP_ein)
        {
            try
            {
                using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
                {
                    command.CommandText = "select RP_ein || '-' || RP_aus as unique_id from Rohrnetz where Duesennr= " + rP_ein.ToString();
                    string uniqueId= (string)command.ExecuteScalar();
                    pipeZoomEvent?.Invoke(uniqueId);
                }
            }
            catch { }
        }
        public delegate void zoomToPipeDelegate(string uniqueId);

        public void ZoomToPipeInDesign3D(string uniqueId)
        {
            pipeZoomEvent?.Invoke(uniqueId);
        }

        /// <summary>
        /// maxLength goes through FtoM and is written with two decimals in invariant culture, so
        /// the decimal point is always "."; it applies to every Manifold row. `dt` is not reloaded,
        /// only the update event is raised.
        /// </summary>
        internal void updateManifoldLength(double maxLength)
        {

            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    command.CommandText = "update Rohrnetz set Laenge = '" +ConvertMetricImperialCAA.convertMetricImperialCAA.FtoM( maxLength,false).ToString("F2", CultureInfo.InvariantCulture) +
                        "' where SystemPart = " + ((long)eSystemPart.Manifold).ToString() + " and component = " + ((long)eComponent.Manifold).ToString();

                    command.ExecuteNonQuery();
                    Calculations.designManager.calcState = Calculations.eCalcStatus.outofDate;
                    pipeChangeEvent?.Invoke("update");

                }
                catch (SQLiteException e)
                {
                    log.fatal(log.eApp.AD3D, "updateManifoldLength :" + e.Message);

                }
            }
        }

        /// <summary>
        /// Returns the first manifold's Nennweite, or 0 when there is none or the query fails.
        /// </summary>
        internal long getManifoldPipeDiameter()
        {
            using (SQLiteCommand command = new SQLiteCommand(table.dbProject))
            {
                try
                {
                    command.CommandText = "Select Nennweite FROM Rohrnetz where component = " + ((long)eComponent.Manifold).ToString();
                    object o= command.ExecuteScalar();
                    return o == null? 0 : (long)o;
                }
                catch
                {
                    return 0;
                }
            }
        }

    }
}
