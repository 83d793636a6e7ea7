/*
 * Manages sprinkler records in the SQLite "sprinklers" table for the current design area. It keeps
 * them in a DataTable that is read through a single-row cursor, `row`, which setRow and most loops
 * move. read() loads the rows and rewrites each stored value in place with ConvertMetricImperial
 * for display. save() and the insert methods apply the reverse conversions before writing, while
 * duplicate copies stored values unchanged. After a change, the static sprinklersChanged event is
 * raised with an action string, and usually hydraulicCalculation.calcState is set to outofDate.
 * The validate_* methods query every design area and log the first offending rows as messages.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BelsaVia;
using vCalc;
using vCalc.Calculations;
using System.Windows.Forms;
using ZenbeRel;
using configNameSpace;
namespace vCalcData
{
    /// <summary>
    /// Most instance members act on whichever DataRow `row` points at, so callers select a row with
    /// setRow (or read) before using the properties or save.
    /// </summary>
    public class Sprinklers
    {
        /// <summary>
        /// Cursor into `dt`, or into a local table inside duplicate. read, alreadyExists, refresh
        /// and the all-rows branch of setFieldValue leave it on the last row they visit.
        /// </summary>
        private DataRow row;

        /// <summary>
        /// The action string is one of "update", "insert", "delete", "reset", "deleteDesignArea" or
        /// "showResults", as raised in this class.
        /// </summary>
        public delegate void sprinklersChangedEventDelegate(string action);
        /// <summary>
        /// The event is static, so every subscriber hears changes made through any Sprinklers
        /// instance.
        /// </summary>
        public static event sprinklersChangedEventDelegate sprinklersChanged;
        /// <summary>
        /// When true, setFieldValue edits only the current row without asking. The Cancel choice in
        /// its dialog sets this to true, and the No choice sets it to false.
        /// </summary>
        public bool ignoreAllRowUpdate { get; set; }

        #region properties

        /// <summary>
        /// Read-only primary key. The cast assumes the column loads as Int64, which is how SQLite
        /// INTEGER columns arrive through DataTable.Load.
        /// </summary>
        public long Id
        {
            get
            {
                return (long)row["id"];
            }
        }


        public long NodeId
        {
            get
            {
                return (long)row["node"];
            }
            set
            {
                write("node", value);
            }
        }

        /// <summary>
        /// The getter returns the display name that read filled in, because the stored table has no
        /// such column and the query selects it as ''.
        /// </summary>
        public string NodeName
        {
            get
            {
                return (string)row["nodeName"];
            }
            // Stores the name in the row, gets the matching node id from nodeNames.setNodeName and
            // writes it through write("node"). That path updates the row only, without marking it
            // dirty or saving.
            set
            {
                row["nodeName"] = value;
                long newNode = table.nodeNames.setNodeName(value);
                write("node", newNode);
            }
        }
        /// <summary>
        /// The NoWrite setters bypass write entirely: there is no equality check, no dirty flag and
        /// no save. read uses them to replace stored values with converted ones.
        /// </summary>
        public string NodeNameNoWrite
        {
            get
            {
                return (string)row["nodeName"];
            }
            set
            {
                row["nodeName"] = value;
            }
        }

        /// <summary>
        /// Going through write, a changed K-factor marks the row dirty and saves it immediately.
        /// Setting an unchanged value does nothing.
        /// </summary>
        public double KFactor
        {
            get
            {
                return (double)(row["kfactor"]);
            }
            set
            {
                write("kfactor", value);
            }
        }

        public double KFactorNoWrite
        {
            get
            {
                return (double)(row["kfactor"]);
            }
            set
            {
                row["kfactor"] = value;
            }
        }

        /// <summary>
        /// Density, Area, MinPressure and DesignAreaId setters reach the default or id branch of
        /// write, so they update the row but never save by themselves.
        /// </summary>
        public double Density
        {
            get
            {
                return (double)(row["density"]);
            }
            set
            {
                write("density", value);
            }
        }

        public double DensityNoWrite
        {
            get
            {
                return (double)(row["density"]);
            }
            set
            {
                row["density"] = value;
            }
        }


        public double Area
        {
            get
            {
                return (double)(row["area"]);
            }
            set
            {
                write("area", value);
            }
        }
        public double AreaNoWrite
        {
            get
            {
                return (double)(row["area"]);
            }
            set
            {
                row["area"] = value;
            }
        }

        public double MinPressure
        {
            get
            {
                return (double)(row["min_pressure"]);
            }
            set
            {
                write("min_pressure", value);
            }
        }
        public double MinPressureNoWrite
        {
            get
            {
                return (double)(row["min_pressure"]);
            }
            set
            {
                row["min_pressure"] = value;
            }
        }


        /// <summary>
        /// This setter always overwrites the row, even with an equal value, and does not mark the
        /// row dirty. calculateMinFlow relies on it.
        /// </summary>
        public double MinFlow
        {
            get
            {
                return (double)(row["min_flow"]);
            }
            set
            {
                write("min_flow", value);
            }
        }
        public double MinFlowNoWrite
        {
            get
            {
                return (double)(row["min_flow"]);
            }
            set
            {
                row["min_flow" ] = value;
            }
        }
        /// <summary>
        /// Unboxing throws InvalidCastException if real_flow is DBNull. isflowing checks for that
        /// case before reading the same column.
        /// </summary>
        public double RealFlow
        {
            get
            {
                return (double)(row["real_flow"]);
            }
        }

        /// <summary>
        /// RealFlow and Pressure have only a getter, and their NoWrite twins have only a setter.
        /// That way read can convert the stored results without exposing a saving setter.
        /// </summary>
        public double RealFlowNoWrite
        {
            set
            {
                row["real_flow"] = value;
            }
        }
        public double Pressure
        {
            get
            {
                return (double)(row["pressure"]);
            }
        }
        public double PressureNoWrite
        {
            set
            {
                row["pressure"] = value;
            }
        }

        public long DesignAreaId
        {
            get
            {
                return (long)(row["design_area_id"]);
            }
            set
            {
                write("design_area_id", value);
            }
        }

        #endregion properties
        /// <summary>
        /// save sets this back to false before it writes. write (kfactor, nodeName) and
        /// setFieldValue set it to true right before they call save.
        /// </summary>
        public bool isDirty { get; internal set; }   // easier to see where and how this got set or cleared
        /// <summary>
        /// Routes property writes by column. Only "nodeName" and "kfactor" save here. "node",
        /// "design_area_id" and the double columns skip unchanged values and update the row
        /// without saving. "min_flow" is always written, even if unchanged, and never marks the row
        /// dirty.
        /// </summary>
        private void write(string index, object newVal)
        {
            switch (index)
            {
                // Id columns are compared as long, so newVal must be a boxed long. A boxed int
                // would throw on the unboxing cast.
                case "node":
                case "design_area_id":
                    if ((long)row[index] == (long)newVal)
                        return;
                    break;
                // Reached from setFieldValue, not from the NodeName property. Assigning NodeId
                // below goes back through write("node"), which updates the row only if the id
                // changed.
                case "nodeName":
                    long rowId = (long)row["id"];
                    row[index] = newVal;
                    NodeId = table.nodeNames.setNodeName((string)newVal, NodeId);
                    // The new name is pushed to the Revit side before saving, using the node id
                    // that setNodeName returned.
                    RevitCmdNameSpace.HACommands.changeNodeName(NodeId, (string)newVal);
                    isDirty = true;
                    // rowId was captured before NodeId changed. save writes all of the current
                    // row's fields, including the new node.
                    save(rowId, DesignAreaId);
                    return;
                // Early return: min_flow is neither compared nor marked dirty. It is persisted
                // later when another change triggers save.
                case "min_flow":
                    row[index] = newVal;
                    return;
                case "kfactor":
                    if ((double)row[index] == (double)newVal)
                        return;
                    row[index] = newVal;
                    isDirty = true;
                    save(Id, DesignAreaId);
                    return;
                // Any other column is compared as double, so it must hold a boxed double. Unequal
                // values fall through to the assignment below.
                default:
                    if ((double)row[index] == (double)newVal)
                        return;
                    break;
            }
            row[index] = newVal;
        }
        /// <summary>
        /// CalcMask.cs calls SETFieldValue as it loops through each row of each node table. Parent calls this as it opens one row at a time
        /// issue: when it loops over rows to fill the node grid table, everytime it finds new nodes it blows away the edit and saves calc status
        /// Solution, tweak this routine's edit changes only, to update all rows in the table.
        /// </summary>
        internal bool setFieldValue(string fieldName, object value)
        {
            // The only path that returns true: a blank or whitespace-only node name is ignored.
            // Every other outcome returns false.
            if (fieldName == "nodeName")
            {
                if (value.ToString().Trim().Length == 0)
                {
                    return true;
                }
                write(fieldName, value);

            }
            else
            {
                // Non-numeric text, such as "abc", leaves the row untouched and returns false.
                double newsetting;
                if (!double.TryParse(value.ToString(), out newsetting))
                {
                    return false;
                }

                // The value is assigned straight into the row, bypassing write. Min flow is then
                // recomputed from the new value, and the row is saved with events, which resets
                // its stored real_flow and pressure.
                if (ignoreAllRowUpdate || dt.Rows.Count == 1)  // single row - the obvious work only one time
                {
                    row[fieldName] = newsetting;
                    calculateMinFlow();
                    isDirty = true;
                    save(Id, DesignAreaId);
                    return false;
                }
                    

                
                // With several rows loaded the user is asked each time, unless an earlier Cancel
                // set ignoreAllRowUpdate.
                if (dt.Rows.Count > 1)
                {
                    DialogResult apply = MsgBox.Show(String.Format(ZenbeRel.res.Str("Apply change to {0} to all rows?"), fieldName) + System.Environment.NewLine + ZenbeRel.res.Str("Select Cancel to remove this dialog while on this tab"),
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // No and Cancel both apply the change to the current row only. Cancel
                    // additionally suppresses the prompt for later edits.
                    if( apply == DialogResult.No || apply == DialogResult.Cancel)
                    {
                        row[fieldName] = newsetting;
                        calculateMinFlow();
                        isDirty = true;
                        save(Id, DesignAreaId);
                        ignoreAllRowUpdate = (apply == DialogResult.Cancel);
                        return false;
                    }
                    else if (apply == DialogResult.Yes)
                    {
                        // Calculations stay off during the batch, so the per-row saves cannot
                        // trigger them midway.
                        hydraulicCalculation.disableCalcs = true;
                        // A single transaction wraps all row updates, so they are committed
                        // together.
                        using (System.Data.SQLite.SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
                        {
                            foreach (DataRow dr in dt.Rows)
                            {
                                // The cursor is moved to each row in turn, because save reads the
                                // current row's properties. The loop ends with the cursor on the
                                // last row.
                                setRow(dr);
                                row[fieldName] = newsetting;
                                calculateMinFlow();
                                isDirty = true;
                                // sendEvents is false here, so the update event and calcState
                                // change happen once after the loop instead of once per row.
                                save(Id, DesignAreaId, false);
                            }
                            trans.Commit();
                        }
                        // Calculations are re-enabled before the event and the outofDate state are
                        // set, so listeners reacting to either see calcs enabled.
                        hydraulicCalculation.disableCalcs = false;    // some of this order is critical
                        if (sprinklersChanged != null)
                            sprinklersChanged("update");
                        hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    }

                }
            }

            return false;
        }




        /// <summary>
        /// Rows for the design area in table.designAreas.Id, with values converted for display by
        /// read. Several methods declare a local `dt` that hides this field.
        /// </summary>
        public DataTable dt = new DataTable();
        public readonly string TableName = "sprinklers";

        /// <summary>
        /// Both handlers only forward "showResults", so a unit-system change or calculation-state
        /// change makes listeners redisplay results.
        /// </summary>
        public Sprinklers()
        {
            ConvertMetricImperial.massSystemChangedEvent += Sprinklers_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
        }

        private void Sprinklers_massSystemChangedEvent(long newMassSystem)
        {
            sprinklersChanged?.Invoke("showResults");
        }

        private void HydraulicCalculation_calculationStateChangedEvent(vCalc.Calculations.eCalcStatus status)
        {
            sprinklersChanged?.Invoke("showResults");
        }

        /// <summary>
        /// Only sets the cursor. The row is not checked to belong to `dt`.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <param name="id">id of prime key id field</param>
        public int isValidRow(long id)
        {
            // Returns 0 when an id is found among the loaded rows, and 1 when it is not, so 0
            // means present.
            foreach (DataRow dr in dt.Rows)
            {
                if (id== (long)dr["id"])
                {
                    return 0; ;
                }
            }
            return 1;
        }

        /// <summary>
        /// The DataTable is replaced and the cursor cleared first. With no design areas the method
        /// returns 0 and leaves an empty table and a null row.
        /// </summary>
        public int read()
        {
            dt = new DataTable();
            row = null;
            if (table.designAreas.dt == null || table.designAreas.dt.Rows.Count == 0)
                return 0;
            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                // The extra columns are an empty nodeName, filled in below, and the three image
                // strings from configCommon bound as parameters.
                cmd.CommandText = "select *,'' as nodeName, :del as delete_image,:add as add_image, :loc as loc_image from " + TableName + " where design_area_id=:design_area_id order by id ";
                cmd.Parameters.Add("design_area_id", DbType.Int32).Value = table.designAreas.Id;
                cmd.Parameters.Add("add", DbType.String).Value = configCommon.addPng;
                cmd.Parameters.Add("del", DbType.String).Value = configCommon.delPng;
                cmd.Parameters.Add("loc", DbType.String).Value = configCommon.showMePng;

                System.Data.SQLite.SQLiteDataReader sqlReader = cmd.ExecuteReader();
                dt = new DataTable();
                dt.Load(sqlReader);
                // Each pass moves the cursor to one row, resolves its name, then converts every
                // numeric field once in place. It does this by reading the stored value through
                // the getter and writing the converted value through the NoWrite setter.
                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);
                    // The cached currentNodeNames dictionary is tried first. Only on a miss is the
                    // name looked up through getNodeName.
                    if (table.nodeNames.currentNodeNames.ContainsKey(NodeId))
                    {
                        NodeNameNoWrite = table.nodeNames.currentNodeNames[NodeId].NodeName;
                    }
                    else
                    {
                        NodeNameNoWrite = table.nodeNames.getNodeName(NodeId);
                    }

                    // convert to metric for scree
                    KFactorNoWrite = ConvertMetricImperial.kFactor_ImperialToMetric(KFactor, false);
                    DensityNoWrite = ConvertMetricImperial.gpm_f2_to_mm_min(Density, true);  // gpm_f2 to mm/min
                    AreaNoWrite = ConvertMetricImperial.F2toM2(Area);   // sq ft to m^2
                    MinPressureNoWrite = ConvertMetricImperial.psiToBar(MinPressure);  // psi to bar
                    MinFlowNoWrite = ConvertMetricImperial.gpmToLpm(MinFlow, false);   //gpm to L/min
                    RealFlowNoWrite = ConvertMetricImperial.gpmToLpm(RealFlow, true);
                    PressureNoWrite = ConvertMetricImperial.psiToBar(Pressure);
                }
                // After the loop the cursor is reset to the first row, so callers do not end on
                // the last one.
                if (dt.Rows.Count > 0)
                {
                    row = dt.Rows[0];
                }
            }
            return dt.Rows.Count;
        }

        /// <summary>
        /// Returns the K-factor of the first loaded row on node endId, formatted with "N2" (80
        /// becomes "80.00"), or "" when no row matches. The value is the display-converted one.
        /// </summary>
        public string getKFactor(long endId)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (endId == (long)dr["node"])
                {
                    double kFactor = (double)dr["kfactor"];
                    return kFactor.ToString("N2");
                }
            }
            return "";
        }

        /// <summary>
        /// Copies every sprinkler of design area `id` into design area `newId`, all in one
        /// transaction. Real flow and pressure are reset to 0 on the copies.
        /// </summary>
        internal void duplicate(long id, long newId)
        {
            try
            {


                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    cmd.CommandText = "select * from " + TableName + " where design_area_id=:design_area_id order by id ";
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = id;
                    
                    System.Data.SQLite.SQLiteDataReader sqlReader = cmd.ExecuteReader();
                    // This local table holds raw stored values that were never passed through
                    // read's conversions. The properties therefore return stored units, which are
                    // inserted without conversion.
                    DataTable dt = new DataTable();
                    dt.Load(sqlReader);
                    using (System.Data.SQLite.SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
                    {
                        foreach (DataRow dr in dt.Rows)
                        {
                            // The cursor moves into the local table, so after this method `row` no
                            // longer points into the field `dt`.
                            setRow(dr);
                            string sql = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure,design_area_id,density,area,min_pressure) values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";

                            cmd.CommandText = sql;
                            cmd.Parameters.Add("node", DbType.Int32).Value = NodeId;
                            cmd.Parameters.Add("kfactor", DbType.Double).Value = KFactor;
                            cmd.Parameters.Add("min_flow", DbType.Double).Value = MinFlow;
                            cmd.Parameters.Add("real_flow", DbType.Double).Value = 0;
                            cmd.Parameters.Add("pressure", DbType.Double).Value = 0;
                            cmd.Parameters.Add("design_area_id", DbType.Int32).Value = newId;
                            cmd.Parameters.Add("density", DbType.Double).Value = Density;
                            cmd.Parameters.Add("area", DbType.Double).Value = Area;
                            cmd.Parameters.Add("min_pressure", DbType.Double).Value = MinPressure;
                            cmd.ExecuteNonQuery();
                        }
                        trans.Commit();
                    }
                }
                // These lines are inside the try, so the insert event and outofDate state occur
                // only when all copies succeed.
                if (sprinklersChanged != null)
                    sprinklersChanged("insert");
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Writes the current row's fields to the database row with id idx, so the cursor must
        /// already be on that row. It does nothing unless isDirty is set.
        /// </summary>
        public void save(long idx, long designAreaId, bool sendEvents = true)
        {
            if (!isDirty)
            {
                return;
            }
            // The flag is cleared before the try, so a failed update does not leave the row marked
            // dirty.
            isDirty = false;
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    // Every save also zeros the stored real_flow and pressure, which discards the
                    // previous results for that sprinkler.
                    cmd.CommandText = "update " + TableName + " set node =:node,kfactor =:kfactor,min_flow =:min_flow,design_area_id =:design_area_id,density =:density,area =:area,min_pressure =:min_pressure,real_flow=0, pressure=0 where id =:id";

                    // Values are converted from the display units held in the row back to stored
                    // units, the reverse of read.
                    cmd.Parameters.Add("id", DbType.Int32).Value = idx;
                    cmd.Parameters.Add("node", DbType.Int32).Value = NodeId;
                    cmd.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(KFactor, false);
                    cmd.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(MinFlow, false);
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                    cmd.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(Density, false);  // mm/min to gpm_f2
                    cmd.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(Area);  // m2 to ft2
                    cmd.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(MinPressure, false);   // bar to psi

                    cmd.ExecuteNonQuery();
                    // The batch loop in setFieldValue passes false here and raises the events once
                    // itself.
                    if (sendEvents)
                    {
                        if (sprinklersChanged != null)
                            sprinklersChanged("update");
                        hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    }
                }
            }
            catch (Exception ex)
            {
                System.Data.SQLite.SQLiteException sqlEx = ex as System.Data.SQLite.SQLiteException;
                // A SQLite constraint violation is reported to the user as a duplicate node in the
                // design area. Any other error is logged as fatal.
                if (sqlEx != null && sqlEx.ResultCode == System.Data.SQLite.SQLiteErrorCode.Constraint)
                {
                    MsgBox.Show(ZenbeRel.res.Str("Node '") + table.nodeNames.getNodeName(NodeId) + ZenbeRel.res.Str("' occurs more than once in the design area. Two sprinklers in a design area cannot have the same node name."), MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                }
                else
                {
                    log.fatal(log.eApp.vCalc, TableName + " save() error:" + ex.Message, true);
                }
            }
        }

        /// <summary>
        /// Returns a comma-joined list of node names in the current design area whose node_names
        /// entry has sprinkler != 1, such as "A1,B2". It returns "" when there are none and an
        /// error sentence when the query throws.
        /// </summary>
        public string checkForAllSprinklers()
        {
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The inner join leaves out sprinklers with no node_names entry.
                    cmd.CommandText = "select node_name from sprinklers as s join node_names as n on n.node = s.node where s.design_area_id =:design_area_id AND sprinkler != 1";
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = table.designAreas.Id;


                    System.Data.SQLite.SQLiteDataReader sqlReader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(sqlReader);
                    if (dt.Rows.Count == 0)
                    {
                        return "";
                    }
                    List<string> ss = new List<string>();
                    foreach(DataRow dr in dt.Rows)
                    {
                        ss.Add((string)dr["node_name"]);
                    }
                    return string.Join(",", ss);
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " checkForAllSprinklers() error:" + ex.Message, true);
            }

            return "Error while checking for sprinklers.";

        }

        /// <summary>
        /// Collects node ids across every design area, not just the loaded one, including negative
        /// placeholder ids. NULL nodes are skipped.
        /// </summary>
        internal HashSet<long> GetAllSprinklerNodeIds()
        {
            var ids = new HashSet<long>();

            using (var command = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = $"SELECT DISTINCT(node) FROM {TableName}";
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (!reader.IsDBNull(0))
                            ids.Add(reader.GetInt64(0));
                    }
                }
            }
            return ids;
        }

        /// <summary>
        /// Adds one sprinkler to the current design area on a new placeholder node. Density, area
        /// and min pressure are copied from the current row, or set to 0 when no row is selected.
        /// </summary>
        public void insert(long nodeId = 0, double kFactor = 0, double minPressure = 0, double minFlow = 0)
        {
            try
            {
                // A zero K-factor is replaced by a default that depends on the unit system: 80
                // when metric, 5.6 otherwise.
                if (kFactor == 0)
                {
                    if (ConvertMetricImperial.isMetric)
                    {
                        kFactor = 80;
                    }
                    else
                    {
                        kFactor = 5.6;
                    }
                }

                nodeId = -1;

                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // In SQLite a bare column next to MIN() takes its value from the row holding
                    // the minimum, so `node` here is the smallest node id in the whole table.
                    string strSql = "select MIN(node),node from sprinklers";
                    cmd.CommandText = strSql;
                    System.Data.SQLite.SQLiteDataReader sqlReader = cmd.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(sqlReader);
                    // An empty table or a NULL minimum gives -1. A positive minimum also gives -1,
                    // and otherwise the id goes one below it. With nodes 12, -1 and -3, the new
                    // node is -4.
                    if (dt.Rows.Count == 0 || dt.Rows[0]["node"].ToString() == "")
                    {
                        nodeId = -1;
                    }
                    else
                    {
                        nodeId = (long)dt.Rows[0]["node"];
                        if (nodeId > 0)
                        {
                            nodeId = -1;
                        }
                        else
                        {
                            nodeId = nodeId - 1;
                        }
                    }

                    // The new K-factor is combined with the current row's density, area and min
                    // pressure. With no selected row, min flow is 0.
                    minFlow = row == null ? 0 : CalculateMinFlow(Density, Area, kFactor, MinPressure, minFlow);
                    string sql = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure,design_area_id,density,area,min_pressure) values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";

                    cmd.CommandText = sql;
                    cmd.Parameters.Add("node", DbType.Int32).Value = nodeId;
                    cmd.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(kFactor, false);
                    cmd.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(minFlow, false);
                    cmd.Parameters.Add("real_flow", DbType.Double).Value = 0;
                    cmd.Parameters.Add("pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minPressure, false);
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = table.designAreas.Id;
                    cmd.Parameters.Add("density", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.mm_min_to_gpm_f2(Density, false);  // mm/min to gpm_f2
                    cmd.Parameters.Add("area", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.M2toF2(Area);  // m2 to ft2
                    cmd.Parameters.Add("min_pressure", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.barToPsi(MinPressure, false);  // bar to psi

                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + ex.Message, true);
            }
            // The event and outofDate state are outside the try, so they happen whether or not the
            // insert succeeded.
            if (sprinklersChanged != null)
                sprinklersChanged("insert");
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }        // used by the bulk .csv sprinkesr upload
        /// <summary>
        /// Inputs are in display units and each is converted once before storing. No event is
        /// raised and dt is not reloaded, so the caller must refresh afterwards.
        /// </summary>
        public void insertBulkSprinkler(long desingAreaId, long node, double kfactor, double density, double area, double minpressure)
        {
            try
            {
                string sql = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure,design_area_id,density,area,min_pressure) values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";

                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The min-flow fallback is 0, so when density × area and K√P are both zero the
                    // stored min flow is 0.
                    double minflow = CalculateMinFlow(density, area, kfactor, minpressure, 0);
                    cmd.CommandText = sql;
                    cmd.Parameters.Add("node", DbType.Int32).Value = node;
                    cmd.Parameters.Add("kfactor", DbType.Double).Value = ConvertMetricImperial.kFactor_MetricToImperial(kfactor, false);
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = desingAreaId;
                    cmd.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(density, false);  // mm/min to gpm_f2
                    cmd.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(area);  // m2 to ft2
                    cmd.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minpressure, false);  // bar to psi
                    cmd.Parameters.Add("min_flow", DbType.Double).Value = ConvertMetricImperial.lpmToGpm(minflow, false);
                    cmd.Parameters.Add("real_flow", DbType.Double).Value = 0;
                    cmd.Parameters.Add("pressure", DbType.Double).Value = 0;
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + ex.Message, true);
            }
        }
        /// <summary>
        /// Inserts a sprinkler for each Revit element not already loaded for this design area, then
        /// reloads and notifies. The element id becomes the node id.
        /// </summary>
        internal void insert(long designAreaId,  Dictionary<long, sprinklerInfo> sprinklersFromRevit, double minFlow, double density, double area, double minpressure)
        {
            try
            {
                string sql = "Insert into " + TableName + "( node, kfactor, min_flow, real_flow, pressure,design_area_id,density,area,min_pressure) values (:node,:kfactor,:min_flow,:real_flow,:pressure,:design_area_id,:density,:area,:min_pressure) ";

                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    foreach (sprinklerInfo sr in sprinklersFromRevit.Values)
                    {
                        // The check looks only at rows currently in `dt`, which read loaded for
                        // table.designAreas.Id.
                        if (alreadyExists(designAreaId, sr.eId))
                        {
                            continue;
                        }
                        // The element is registered with nodeNames before its sprinkler row is
                        // inserted.
                        table.nodeNames.addSprinkler(sr.eId);
                        // Every input is converted to stored units first, and convert is false, so
                        // no kPa scaling is applied. The result is stored as is, without further
                        // conversion.
                        double minflowInch = CalculateMinFlow(ConvertMetricImperial.mm_min_to_gpm_f2(density, false), ConvertMetricImperial.M2toF2(area),
                            sr.kFactor, ConvertMetricImperial.barToPsi(minpressure, false), ConvertMetricImperial.lpmToGpm(minFlow, false), false);
                        cmd.CommandText = sql;
                        cmd.Parameters.Add("node", DbType.Int32).Value = sr.eId;
                        // The Revit K-factor is stored unconverted, unlike the other inserts,
                        // which pass kfactor through kFactor_MetricToImperial.
                        cmd.Parameters.Add("kfactor", DbType.Double).Value = sr.kFactor;
                        cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                        cmd.Parameters.Add("density", DbType.Double).Value = ConvertMetricImperial.mm_min_to_gpm_f2(density, false);  // mm/min to gpm_f2
                        cmd.Parameters.Add("area", DbType.Double).Value = ConvertMetricImperial.M2toF2(area);  // m2 to ft2
                        cmd.Parameters.Add("min_pressure", DbType.Double).Value = ConvertMetricImperial.barToPsi(minpressure, false);  // bar to psi
                        cmd.Parameters.Add("min_flow", DbType.Double).Value = minflowInch;
                        cmd.Parameters.Add("real_flow", DbType.Double).Value = 0;
                        cmd.Parameters.Add("pressure", DbType.Double).Value = 0;
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " insert() error:" + ex.Message, true);
                // On failure the method returns without reloading or notifying, so `dt` keeps its
                // previous contents.
                return;
            }
            // Reloading brings in the new rows with their display conversions and puts the cursor
            // back on the first row.
            read();
            if (sprinklersChanged != null)
                sprinklersChanged("insert");
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Moves the cursor through `dt`. On a match it stays on that row, and otherwise it ends on
        /// the last row.
        /// </summary>
        private bool alreadyExists(long designAreaId, long eid)
        {
            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                if (designAreaId == DesignAreaId && NodeId == eid)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Syncs the loaded design area with the given Revit sprinklers. Rows whose node is missing
        /// from the dictionary are deleted, and any new ones are added.
        /// </summary>
        internal void refresh(Dictionary<long, sprinklerInfo> sprinklers)
        {
            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                // delete removes only the database row and raises a "delete" event. The DataRow
                // stays in `dt`, so the loop and the count below still see it.
                if (!(sprinklers.ContainsKey(NodeId)))
                    delete(Id);
            }
            // With nothing loaded, the Page05_Area defaults are used. Otherwise the settings come
            // from the row the cursor ended on, which is the last loaded row.
            if (dt.Rows.Count == 0)
            {
                insert(table.designAreas.Id, sprinklers, Page05_Area.defaultMinFlow, Page05_Area.defaultDensity, Page05_Area.defaultArea, Page05_Area.defaultMinPressure);
            }
            else
            {
                insert(table.designAreas.Id, sprinklers, MinFlow, Density, Area, MinPressure);
            }
        }

        /// <summary>
        /// Deletes by id in the database only. The event and outofDate state follow the try, so
        /// they are also raised when the delete fails.
        /// </summary>
        public void delete(long idx)
        {
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    cmd.CommandText = "delete from " + TableName + " where id=:id";

                    cmd.Parameters.Add("id", DbType.Int32).Value = idx;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " delete() error:" + ex.Message, true);
            }
            if (sprinklersChanged != null)
                sprinklersChanged("delete");
            hydraulicCalculation.calcState = eCalcStatus.outofDate;

        }
        /// <summary>
        /// Zeros real_flow and pressure for every sprinkler in every design area, since there is no
        /// where clause.
        /// </summary>
        public void resetResults()
        {
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    cmd.CommandText = "update " + TableName + " set real_flow=0, pressure=0";
                    cmd.ExecuteNonQuery();
                    if (sprinklersChanged != null)
                        sprinklersChanged("reset");
                }

            }
            catch (Exception ex)
            {
                // Errors whose message contains "'Sorting'" are only logged as a warning. Every
                // other error is logged as fatal.
                if (!ex.Message.Contains("'Sorting'"))
                {
                    log.fatal(log.eApp.vCalc, TableName + " resetResults() error:" + ex.Message, true);
                }
                else
                {
                    log.warn(log.eApp.vCalc, "reset");
                }
            }

        }

        /// <summary>
        /// Removes all sprinklers of a design area. Unlike delete, this does not set calcState to
        /// outofDate.
        /// </summary>
        public void deleteDesignArea(long idx)
        {
            try
            {
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {

                    cmd.CommandText = "delete from " + TableName + " where design_area_id=:design_area_id";

                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = idx;
                    cmd.ExecuteNonQuery();
                }

            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.vCalc, TableName + " deleteDesignArea() error:" + ex.Message, true);
            }
            if (sprinklersChanged != null)
                sprinklersChanged("deleteDesignArea");
        }
        /// <summary>
        /// NOTES: Minflow is calculated with the bar pressure, then later converted into inch after this calculation.  Revit calcs entirely in ft, so it needs to be psi.  So it needs
        ///  to be converted if in kPa mode (which uses bar for calcs) into psi.
        ///  NOTE: When you look at the sprinkler datagrid, it will convert the minPressur into bar for display purposes
        /// </summary>
        public double CalculateMinFlow(double density, double area, double kfactor, double minpress, double minflow, bool convert = true)
        {
            // In kPa display mode, a metric pressure is multiplied by 0.01 before the square root.
            // For example, 50 becomes 0.5.
            if(convert && configCommon.ShowKPA == 1 && ConvertMetricImperial.isMetric)
            {
                minpress *= .01;
            }
            // Worked example: density 4.1 × area 139.4 gives 571.54. K 80 × √0.5 gives 56.5685.
            // The larger value, 571.54, is returned.
            double flow1 = Math.Round(density * area, 4);
            double flow2 = Math.Round(kfactor * Math.Sqrt(minpress), 4);
            // Only when both candidates are zero or less is the caller's minflow returned
            // unchanged.
            if (flow1 > 0 || flow2 > 0)
            {
                return flow1 > flow2 ? flow1 : flow2;
            }
            return minflow;

        }
        /// <summary>
        /// Applies the same rule as CalculateMinFlow to the current row, always applying the kPa
        /// scaling. It writes the result through MinFlow, so the row changes but is not marked
        /// dirty.
        /// </summary>
        private void calculateMinFlow()
        {
            double kpaUnits = this.MinPressure;
            if (configCommon.ShowKPA == 1 && ConvertMetricImperial.isMetric)
            {
                kpaUnits *= .01;
            }
                double flow1 = Math.Round(Density * Area, 4);
            double flow2 = Math.Round(KFactor * Math.Sqrt(kpaUnits), 4);
            // When both candidates are zero or less, MinFlow keeps its previous value, because
            // there is no fallback argument here.
            if (flow1 > 0 || flow2 > 0)
            {
                MinFlow =  flow1 > flow2 ? flow1 : flow2;
            }
        }

        /// <summary>
        /// Sums the stored real_flow values for one design area straight from the database. SUM
        /// over no rows yields DBNull, which leaves the result at 0.
        /// </summary>
        public double GetTotalRealFlow(long designAreaId)
        {
            double realFlow = 0;

            using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                cmd.CommandText = "select  sum(real_flow) from " + TableName + " where design_area_id=:design_area_id";
                cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object ans = cmd.ExecuteScalar();
                if (ans.GetType() != typeof(DBNull) && ans != null)
                {
                    realFlow = (double)ans;
                }
            }

            return realFlow;
        }

        /// <summary>
        /// Subtracts the elevation at a source-node pipe end from the elevation at the
        /// lowest-pressure sprinkler of the design area. It returns 0 on no result or on any
        /// exception.
        /// </summary>
        public double GetRemoteElevationDifference(long designAreaId)
        {
            try
            {
                double maxElevation = 0;
                double minElevation = 0;
                using (System.Data.SQLite.SQLiteCommand cmd = new System.Data.SQLite.SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Pipe start and end elevations at each sprinkler node are merged. ORDER BY
                    // pressure with LIMIT 1 then keeps the elevation belonging to the lowest
                    // pressure.
                    cmd.CommandText = @"SELECT elevation FROM (
	                                        SELECT start_elevation AS elevation, pressure 
	                                        FROM sprinklers s
	                                        JOIN pipes p ON p.start = s.node
	                                        WHERE design_area_id=:design_area_id 
	                                        UNION 
	                                        SELECT end_elevation AS elevation, pressure 
	                                        FROM sprinklers s
	                                        JOIN pipes p ON p.end = s.node
	                                        WHERE design_area_id=:design_area_id 
	                                        ORDER BY pressure ASC LIMIT 1)
                                        LIMIT 1";
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                    object ans = cmd.ExecuteScalar();

                    // ExecuteScalar returns null when the query yields no rows. That case returns
                    // 0 before any subtraction.
                    if (ans == null)
                        return 0;

                    if (ans.GetType() != typeof(DBNull) && ans != null)
                    {
                        maxElevation = (double)ans;
                    }

                    // This takes the first start or end elevation found at any node in the src
                    // table. The design_area_id parameter is not referenced in this query.
                    cmd.CommandText = @"SELECT elevation FROM (
                                                SELECT start_elevation AS elevation
                                                FROM src s
                                                JOIN pipes p ON p.start = s.node
                                                UNION 
                                                SELECT end_elevation AS elevation 
                                                FROM src s
                                                JOIN pipes p ON p.end = s.node
                                                LIMIT 1)
                                            LIMIT 1";
                    cmd.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                    ans = cmd.ExecuteScalar();
                    if (ans == null)
                        return 0;
                    if (ans.GetType() != typeof(DBNull) && ans != null)
                    {
                        minElevation = (double)ans;
                    }
                    // Despite the variable names, the result is negative when the sprinkler sits
                    // lower than the source pipe end.
                    return maxElevation - minElevation;
                }
            }
            catch
            {
                return 0;
            }
        }



        internal bool isflowing(long nId)
        {
            foreach (DataRow dr in dt.Rows)
            {
                // Rows are checked in order, and the first row with a NULL real_flow ends the
                // search with false, even if nId appears later.
                if (dr["real_flow"].GetType() == typeof(DBNull))
                    return false;


                if ((long)dr["node"] == nId)
                {
                    // Flowing means a nonzero stored real flow on the first row for that node. If
                    // no row matches, the result is false.
                    return ((double)dr["real_flow"] != 0.0);
                }
            }
            return false;

        }

        /// <summary>
        /// Every validate_* method scans all design areas and logs at most the first offending
        /// sprinkler. It returns the message log result, or 0 when nothing is found.
        /// </summary>
        internal long validate_KFactors()
        {
            // Flags a K-factor of zero or less, because the minimum flow uses K × √P.
            DataTable dt = SqlUtils.read("SELECT  s.id,da.name,s.node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id WHERE kfactor <= 0 LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            DataRow dr = dt.Rows[0];
            string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerKFactor].Msg, (long)dr["id"], dr["name"].ToString());
            return table.messages.log(Messages.eNumber.eSprinklerKFactor, TableName, (long)dr["id"], "kfactor", msg, (long)dr["node"]);
        }
        internal long validate_Unassigned()
        {
            // Negative node ids are the placeholders that insert() assigns, so this flags
            // sprinklers never tied to a real node.
            DataTable dt = SqlUtils.read("SELECT s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id WHERE s.node < 0 LIMIT 1;");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            DataRow dr = dt.Rows[0];
            string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerUnassigned].Msg, (long)dr["id"], dr["name"].ToString());
            return table.messages.log(Messages.eNumber.eSprinklerUnassigned, TableName, (long)dr["id"], "nodeName", msg, 0);
        }
        internal long validate_Exists()
        {
            // Flags a sprinkler whose node is neither the start nor the end of any pipe.
            DataTable dt = SqlUtils.read("SELECT  s.id,da.name,node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id  WHERE node NOT IN (SELECT DISTINCT start AS NODE FROM pipes UNION SELECT DISTINCT end FROM pipes) LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            DataRow dr = dt.Rows[0];
            string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerDoesNotExist].Msg, (long)dr["id"], dr["name"].ToString());
            return table.messages.log(Messages.eNumber.eSprinklerDoesNotExist, TableName, (long)dr["id"], "nodeName", msg, (long)dr["node"]);
        }
        /// <summary>
        /// Flags a minimum flow of zero or less.
        /// </summary>
        internal long validate_MinFlow()
        {
            DataTable dt = SqlUtils.read("SELECT  s.id,da.name,node  FROM  sprinklers s join design_areas da on da.id=s.design_area_id  WHERE min_flow <= 0 LIMIT 1");
            if (dt.Rows.Count == 0)
            {
                return 0;
            }
            DataRow dr = dt.Rows[0];
            string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerMinFlow].Msg, (long)dr["id"], dr["name"].ToString());
            return table.messages.log(Messages.eNumber.eSprinklerMinFlow, TableName, (long)dr["id"], "min_flow", msg, (long)dr["node"]);
        }

        /// <summary>
        /// Returns 1 after logging up to five sprinklers with zero real flow. Only when there are
        /// none does it check real flow against min flow, logging all shortfalls.
        /// </summary>
        internal long validate_allFlowing()
        {
            DataTable dt = SqlUtils.read(@"select s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id where real_flow =0 limit 5"                        );
            if (dt.Rows.Count > 0)
            {
                foreach(DataRow dr in dt.Rows)
                {
                    string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerNoRealFlow].Msg, (long)dr["id"], dr["name"].ToString());
                    table.messages.log(Messages.eNumber.eSprinklerNoRealFlow, TableName, (long)dr["id"], "real_flow", msg, 0);
                }
                return 1;
            }
            // A tolerance of .0001 absorbs rounding. With min_flow 25, a real flow of 24.99995
            // passes, but 24.9998 is flagged.
            dt = SqlUtils.read(@"select s.id,da.name FROM sprinklers s join design_areas da on da.id=s.design_area_id  where real_flow < min_flow - .0001"                        );
            if (dt.Rows.Count > 0)
            {
                foreach (DataRow dr in dt.Rows)
                {
                    string msg = string.Format(Messages.MessageText[Messages.eNumber.eSprinklerRealFlowLtMinFlow].Msg, (long)dr["id"], dr["name"].ToString());
                    table.messages.log(Messages.eNumber.eSprinklerRealFlowLtMinFlow, TableName, (long)dr["id"], "real_flow", msg, 0);
                }
                return 1;
            }
            return 0;
        }
    }
}
