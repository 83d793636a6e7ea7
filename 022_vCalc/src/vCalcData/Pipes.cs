/*
 * Keeps the pipe rows of the open project in a DataTable loaded from the SQLite project database,
 * and exposes one selected row through typed properties. read() runs a single joined query over
 * pipes, pipes_results, node_names, sizes2 and components. convert() then fills pipeRowMap and
 * turns stored values into display units, and setRow or setRowId must select a row before any
 * property is touched. Edits reach the database through write, write2, writeNow or save/update,
 * and many of these paths also mark the hydraulic calculation out of date and raise
 * pipeChangedEvent. setVals turns component id strings into equivalent length and curve lists, and
 * the validate methods report problems through table.messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Data;
using System.Data.SQLite;
using BelsaVia;
using ZenbeRel;
using vCalc;
using vCalc.Calculations;
using vCalc.helpers;
using System.Windows.Forms;
using vCalcData;
using System.Windows.Media.Media3D;
using configNameSpace;
using static BelsaVia.log;

namespace vCalcData
{
    /// <summary>
    /// One object holds both the table and a single cursor row. Several methods reach pipe data
    /// through table.pipes instead of this, so those calls act on whatever row that object
    /// currently has selected.
    /// </summary>
    public class Pipes
    {
        // typedefs
        public delegate void pipeChangedEventDelegate(string actionName, long id);
        /// <summary>
        /// Static, so every subscriber hears every instance. changedEvent raises it with an action
        /// name such as "update", "insert", "blank", "delete", "reorder" or "deleteresults" and a
        /// pipe id, or with 0 where several rows changed at once.
        /// </summary>
        public static event pipeChangedEventDelegate pipeChangedEvent;
        public delegate void pipeFinishedReadingEventDelegate();
        /// <summary>
        /// Raised at the end of read() and of readResults(), including the early exit in
        /// readResults when there are no design areas.
        /// </summary>
        public static event pipeFinishedReadingEventDelegate pipeFinishedReadingEvent;
        /// <summary>
        /// Used to build most SQL text, so it must match the table name written literally in
        /// read(), updateDryPipe() and the other hand-written queries.
        /// </summary>
        public readonly string TableName = "pipes";
        readonly string TableNameResults = "pipes_results";
        /// <summary>
        /// Handlers receive the pipe id passed to LookAtPipe; nothing else in this class raises
        /// pipeZoomEvent.
        /// </summary>
        public delegate void zoomToPipeDelegate(long pipeID);
        public static event zoomToPipeDelegate pipeZoomEvent;

        /// <summary>
        /// Pairs a direction code with its unit vector; flipRow reads X, Y and Z from these entries
        /// to store the reversed direction of a pipe.
        /// </summary>
        public class XYZ
        {
            public XYZ(string strDirection, double x, double y, double z)
            {
                Direction = strDirection;
                X = x;
                Y = y;
                Z = z;
            }
            public string Direction { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }


        /// <summary>
        /// Cursor row that every property getter and setter reads or writes. It is null until
        /// setRow, setRowId or read picks a row, and many methods move it while looping over dt.
        /// </summary>
        DataRow row = null;
        /// <summary>
        /// Holds one row per pipe in display units once convert() has run. It is set to null when
        /// the project closes, and several methods test for that before looping.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Replaced on each readResults() call with the raw pipes_results rows of the current
        /// design area, before any unit conversion.
        /// </summary>
        public DataTable dtResults;
        /// <summary>
        /// While true, save() returns at once, so the row edit is not ended, nothing is written and
        /// the calculation state is left alone.
        /// </summary>
        private static bool isDefferedSave { get; set; } = false;
        /// <summary>
        /// Keyed by the same six codes that getOppositeDirection returns; a code outside these six
        /// is not in the map, so flipRow negates the stored vector instead.
        /// </summary>
        public static Dictionary<string, XYZ> dDirection = new Dictionary<string, XYZ>()
            {
                { "+X", new XYZ("+X", 1,0,0) },
                { "-X", new XYZ("-X",-1,0,0)},
                { "+Y", new XYZ("+Y",0, 1,0)},
                { "-Y", new XYZ("-Y",0,-1,0)},
                { "+Z", new XYZ("+Z",0,0, 1)},
                { "-Z", new XYZ("-Z",0,0,-1)}
            };
        
        /// <summary>
        /// Maps each of the six direction codes to itself.
        /// </summary>
        public static Dictionary<string, string> kvpDirection = new Dictionary<string, string>()
            {
                { "+X", "+X"},
                { "-X", "-X"},
                { "+Y", "+Y"},
                { "-Y", "-Y"},
                { "+Z", "+Z"},
                { "-Z", "-Z"}
            };

        /// <summary>
        /// Static, so a setVals call running on any Pipes instance makes every nested setVals call
        /// return zeros.
        /// </summary>
        private static bool inSetVal = false;

        /// <summary>
        /// Rebuilt by read() and filled by convert(); setRow(long), setRowId and isValidRow look
        /// ids up here, so they see only rows from the last read.
        /// </summary>
        public Dictionary<long, DataRow> pipeRowMap = null; // key is pipe id val is row in dt

        // properties
        public long Id { get { return (long)row["id"]; } }
        /// <summary>
        /// The setter goes through write, whose display_id case shifts the other rows' display ids
        /// to make room for the new position.
        /// </summary>
        public long DisplayId
        {
            get { return (long)row["display_id"]; }
            set { write("display_id", value); }
        }
        /// <summary>
        /// Writing through write saves the new node id at once and registers a fresh node name for
        /// it, which is copied into startNodeName.
        /// </summary>
        public long StartId
        {
            get { return (long)row["start"]; }
            set { write("start", value); }
        }
        public long EndId
        {
            get { return (long)row["end"]; }
            set { write("end", value); }
        }
        /// <summary>
        /// The setter changes only the cell in memory; a rename that must relink nodes goes through
        /// write("startNodeName", ...) so that changeNodeName runs.
        /// </summary>
        public string StartNodeName
        {
            get { return (string)row["startNodeName"]; }
            set { row["startNodeName"] = value; }
        }

        public string EndNodeName
        {
            get { return (string)row["endNodeName"]; }
            set { row["endNodeName"] = value; }
        }
        /// <summary>
        /// Plain setter, in memory only; PipeLengthW goes through write, which also rejects
        /// negative lengths, recomputes length and saves.
        /// </summary>
        public double PipeLength
        {
            get { return (double)row["pipe_length"]; }
            set { row["pipe_length"] = value; }
        }
        public double PipeLengthW
        {
            get { return (double)row["pipe_length"]; }
            set { write("pipe_length", value); }
        }
        public string Direction
        {
            get { return (string)row["direction"]; }
            set { row["direction"] = value; }
        }
        public double X
        {
            get { return (double)row["X"]; }
            set { row["X"] = value; }
        }
        public double Y
        {
            get { return (double)row["Y"]; }
            set { row["Y"] = value; }
        }
        public double Z
        {
            get { return (double)row["Z"]; }
            set { row["Z"] = value; }
        }
        /// <summary>
        /// Raw equivalent length before diameter and C-factor scaling; read() selects it as 0.0, so
        /// it holds a real value only after setVals has run for the row.
        /// </summary>
        public double EQLR
        {
            get { return (double)row["eqlraw"]; }
            set { row["eqlraw"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }
        /// <summary>
        /// Equivalent length after AdjustEQL; rounded to decimalPts_ft places on every assignment.
        /// </summary>
        public double EQL
        {
            get { return (double)row["eql"]; }
            set { row["eql"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }
        /// <summary>
        /// Total length, meaning pipe length plus EQL; updatePipeLength recomputes it before every
        /// update().
        /// </summary>
        public double Length
        {
            get { return (double)row["length"]; }
            set { row["length"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double Diameter
        {
            get { return (double)row["diameter"]; }
            set { row["diameter"] = value; }
        }
        /// <summary>
        /// Saves the single diameter column at once through writeNow, without marking the
        /// calculation out of date or raising an event.
        /// </summary>
        public double DiameterW
        {
            get { return (double)row["diameter"]; }
            set { writeNow("diameter", value); }
        }
        /// <summary>
        /// Writing goes through write, whose start_elevation case copies the value to every pipe
        /// that shares the start node and to the node table.
        /// </summary>
        public double StartElevation
        {
            get { return (double)row["start_elevation"]; }
            set { write("start_elevation", Math.Round(value, ConvertMetricImperial.decimalPts_ft)); }
        }
        public double EndElevation
        {
            get { return (double)row["end_elevation"]; }
            set { write("end_elevation", Math.Round(value, ConvertMetricImperial.decimalPts_ft)); }
        }
        /// <summary>
        /// Rise from start to end, negated when the project uses reverse input. Example: start 10,
        /// end 12 gives 2, or -2 with ReverseInput equal to 1.
        /// </summary>
        public double Elevation
        {
            get { return (table.projectInformation.ReverseInput == 1 ? -1 : 1) * (EndElevation - StartElevation); }
        }
        /// <summary>
        /// Rounds and stores in memory only; convert uses it so that loading does not set off the
        /// elevation propagation of the write path.
        /// </summary>
        public double StartElevationNW
        {
            get { return (double)row["start_elevation"]; }
            set { row["start_elevation"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double EndElevationNW
        {
            get { return (double)row["end_elevation"]; }
            set { row["end_elevation"] = Math.Round(value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double ElevationNW
        {
            get { return Elevation; }
        }
        public long Cfactor
        {
            get { return (long)row["cfactor"]; }
            set { row["cfactor"] = value; }
        }
        public double Roughness
        {
            get { return (double)row["roughness"]; }
            set { row["roughness"] = value; }
        }
        public string Curves
        {
            get { return (string)row["curves"]; }
            set { row["curves"] = value; }
        }
        /// <summary>
        /// Display text built by setVals, one quantity and name per line, for example "2(Elbow)".
        /// </summary>
        public string ComponentStr
        {
            get { return (string)row["components"]; }
            set { row["components"] = value; }
        }
        /// <summary>
        /// The setter uses write2, which skips the special cases of write and saves the whole row
        /// through save().
        /// </summary>
        public string ComponentIds
        {
            get { return (string)row["components_ids"]; }
            set { write2("components_ids", value); }
        }
        /// <summary>
        /// In-memory setter used after setVals rebuilds the id string, so that assigning it does
        /// not start another save.
        /// </summary>
        public string ComponentIdsNW
        {
            get { return (string)row["components_ids"]; }
            set { row["components_ids"] = value; }
        }
        public long CheckValve
        {
            get { return (long)row["check_valve"]; }
            set { row["check_valve"] = value; }
        }

        public string ScheduleGID
        {
            get { return (string)row["schedule_gid"]; }
            set { row["schedule_gid"] = value; }
        }
        public string ScheduleName
        {
            get { return (string)row["schedule_name"]; }
            set { row["schedule_name"] = value; }
        }

        public string DiameterName
        {
            get { return (string)row["diameter_name"]; }
            set { row["diameter_name"] = value; }
        }
        public string DiameterNameW
        {
            get { return (string)row["diameter_name"]; }
            set { writeNow("diameter_name", value); }
        }

        public long SizeId
        {
            get { return (long)row["size_id"]; }
            set { row["size_id"] = value; }
        }

        /// <summary>
        /// Saves the single flex_gid_len column at once through writeNow.
        /// </summary>
        public string FlexGidLen
        {
            get { return (string)row["flex_gid_len"]; }
            set { writeNow("flex_gid_len", value); }
        }
        public string FlexGidLenNW
        {
            get { return (string)row["flex_gid_len"]; }
            set { row["flex_gid_len"] = value; }
        }

        /// <summary>
        /// Read-only, and only valid when the loaded row has a design_area_id column.
        /// </summary>
        public long DesignAreaId
        {
            get { return (long)row["design_area_id"]; }
        }
        // results
        public long FlowDir
        {
            get { return (long)row["flowdir"]; }
        }

        public double RealFlow
        {
            get { return (double)row["real_flow"]; }
            set { row["real_flow"] = value; }
        }

        public double pf
        {
            get { return (double)row["pf"]; }
            set { row["pf"] = value; }
        }

        public double pe
        {
            get { return (double)row["pe"]; }
            set { row["pe"] = value; }
        }

        public double StartPressure
        {
            get { return (double)row["start_pressure"]; }
            set { row["start_pressure"] = value; }
        }
        public double EndPRessure
        {
            get { return (double)row["end_pressure"]; }
            set { row["end_pressure"] = value; }
        }

        public double Velocity
        {
            get { return (double)row["velocity"]; }
            set { row["velocity"] = value; }
        }
        public double PumpEffect
        {
            get { return (double)row["pump_effect"]; }
            set { row["pump_effect"] = value; }
        }

        public double CurveEffect
        {
            get { return (double)row["curve_effect"]; }
            set { row["curve_effect"] = value; }
        }

        public double Reynolds
        {
            get { return (double)row["reynolds"]; }
            set { row["reynolds"] = value; }
        }

        /// <summary>
        /// Read-only result column, filled by readResults and zeroed by clearResults.
        /// </summary>
        public double dw_f
        {
            get { return (double)row["dw_f"]; }
        }

        /// <summary>
        /// Reentry guard for read(); set just before the query and cleared once convert has run.
        /// </summary>
        private bool bInRead;

        /// <summary>
        /// Every instance subscribes to these static events, so changes to mass system, calculation
        /// state, project, components, EQL curves or curves reload or recalculate this instance's
        /// rows.
        /// </summary>
        public Pipes()
        {
           ConvertMetricImperial.massSystemChangedEvent += Pipes_massSystemChangedEvent;
            hydraulicCalculation.calculationStateChangedEvent += HydraulicCalculation_calculationStateChangedEvent;
            fileManager.projectChangedEvent += FileManager_projectChangedEvent;
            Components.componentChangedEvent += Components_componentChangedEvent;
            EQLCurve.eqlChangedEvent += EQLCurve_eqlChangedEvent;
            vCalcData.Curves.curvesChangedEvent += Curves_curvesChangedEvent;
        }

        /// <summary>
        /// A project close drops the table so methods that test dt for null do nothing; any other
        /// project action reloads from the database.
        /// </summary>
        private void FileManager_projectChangedEvent(bool bInitial, bool bNewProject, string action)
        {
            if (action == "close")
            {
                dt = null;
                return;
            }

            read();
        }

        /// <summary>
        /// A new unit system needs a full reload, because convert() applies the metric conversion
        /// only while reading.
        /// </summary>
        private void Pipes_massSystemChangedEvent(long newMassSystem)
        {
            read();
        }

        /// <summary>
        /// Returns "start-end" keys of pipes with flow in the current design area. Example: a pipe
        /// from node 12 to node 15 gives "12-15".
        /// </summary>
        public HashSet<string> getFlowingSections()
        {
            DataTable dtF = table.pipes.readFlowingNodes();
            HashSet<string> hsSections = new HashSet<string>();
            foreach(DataRow dr in dtF.Rows)
            {
                long start = (long)dr["start"];
                long end = (long)dr["end"];
                hsSections.Add(start.ToString() + "-" + end.ToString());
            }
            return hsSections;
        }

        // setters
        public void write(string index, object newVal)
        {
            // dont save if same
            if (row[index].Equals(newVal))
                return;
            // The old value is kept because the display_id case needs it to know which rows must
            // shift.
            var oldVal = row[index];
            row[index] = newVal;

            // The row already holds the new value, so every case below reads the new value through
            // the properties.
            switch (index)
            {
                // Only the cell in memory changes; nothing is saved and no event is raised.
                case "components_ids":
                    return;

                // Relinks the pipe end to a node of that name, or renames the current node,
                // through changeNodeName.
                case "startNodeName":
                    changeNodeName(Id, "start", StartId, StartElevation, (string)newVal);
                    return;

                case "endNodeName":
                    changeNodeName(Id, "end", EndId, EndElevation, (string)newVal);
                    return;

                // A negative length is turned positive in memory only, the user is told, and the
                // method returns without saving, so the database keeps its earlier value.
                case "pipe_length":
                    if (PipeLength < 0)
                    {
                        PipeLength = Math.Abs(PipeLength);
                        MsgBox.Show(res.Str("Pipe length cannot be negative."), MessageBoxButtons.OK, MessageBoxIcon.Information);
                        return;
                    }

                    // Total length is pipe length plus equivalent length. Example: 10 plus EQL 2.5
                    // gives 12.5, rounded to decimalPts_ft places.
                    var dLength = Math.Round(PipeLength + EQL, ConvertMetricImperial.decimalPts_ft);
                    row["length"] = dLength;

                    ConvertMetricImperial.MtoF(PipeLength);
                    // Both columns are stored through MtoF, the inverse of the FtoM that convert
                    // applies on reading in metric mode.
                    utils.saveNow(TableName, Id, "pipe_length", ConvertMetricImperial.MtoF(PipeLength));
                    utils.saveNow(TableName, Id, "length", ConvertMetricImperial.MtoF(dLength));
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    return;

                // saveElevation also pushes the value to every pipe sharing the node and to the
                // node table.
                case "start_elevation":
                    saveElevation(index == "start_elevation", (double)row[index]);
                    return;

                case "end_elevation":
                    // The comparison is false here, so saveElevation updates the end elevation.
                    saveElevation(index == "start_elevation", (double)row[index]);

                    return;

                // Input that does not parse as a whole number leaves the new value in the row but
                // skips resequencing.
                case "display_id":
                    if (!long.TryParse(newVal.ToString(), out long displayId))
                        return;
                    resequenceDisplayId(displayId, (long)oldVal);
                    return;

                // Saves the new node id at once and registers a new node name for it with the next
                // free name, so the node column and the name column agree again.
                case "start":
                case "end":
                    utils.saveNow(TableName, Id, index, (long)newVal);
                    var name = table.nodeNames.findNextFreeNodeName();
                    table.nodeNames.insert((long)newVal, name, 0, 0);
                    row[index + "NodeName"] = name;
                    changedEvent("update", Id);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    return;

                // Any other column is persisted by save(), which writes the whole row through
                // update().
                default:
                    save();
                    break;

            }

        }
        /// <summary>
        /// Unlike write, no column gets special handling: an unchanged value returns early, and
        /// anything else is saved through save().
        /// </summary>
        public void write2(string index, object newVal)
        {
            // dont save if same
            if (row[index].Equals(newVal))
                return;

            row[index] = newVal;

            save();
            return;

        }
        /// <summary>
        /// The column argument is "start" or "end"; startId and startElevation carry that end's
        /// current node id and elevation whichever end is meant.
        /// </summary>
        private void changeNodeName(long id, string column, long startId, double startElevation, string newVal)
        {
            long nodeId;
            var curStartId = startId;
            var curStartElevation = startElevation;
            string elevationColumn = column + "_elevation";
            // A negative id means the pipe end has no node yet.
            if (curStartId < 0)
            {
                // A true result means the name already exists, and the node-name table is then
                // positioned on that entry, so its Node and Elevation describe the existing node.
                if (table.nodeNames.setRow(newVal))// node name already exists
                {
                    curStartElevation = table.nodeNames.Elevation;
                    nodeId = table.nodeNames.Node;
                }
                else
                {
                    // A new name gets the next free node id, and the pipe's current elevation is
                    // kept.
                    nodeId = table.nodeNames.nextFreeId();
                }

                // update returns the node id that the pipe end is then saved with.
                var startNode = table.nodeNames.update(nodeId, newVal, curStartElevation);

                utils.saveNow(TableName, id, column, startNode); // update pipe table
                utils.saveNow(TableName, id, elevationColumn, ConvertMetricImperial.MtoF(curStartElevation, true)); // update pipe table
                row[column + "_elevation"] = curStartElevation;
                row[column] = startNode;
            }
            else
            {
                // Naming an existing node moves this pipe end onto that node and takes the node's
                // elevation, leaving the old node as it was.
                if (table.nodeNames.setRow(newVal))// node name already exists
                {
                    curStartElevation = table.nodeNames.Elevation;
                    utils.saveNow(TableName, id, column, table.nodeNames.Node); // update pipe table
                    utils.saveNow(TableName, id, elevationColumn, ConvertMetricImperial.MtoF(curStartElevation, true)); // update pipe table
                    row[column + "_elevation"] = curStartElevation;
                    row[column] = table.nodeNames.Node;
                }
                else
                {
                    // A new name renames the current node in place, and updateNodeNames copies the
                    // name into every other pipe on that node.
                    nodeId = curStartId;
                    table.nodeNames.update(nodeId, newVal, curStartElevation);
                    updateNodeNames(nodeId, curStartId, newVal, curStartElevation);
                    row[column + "_elevation"] = curStartElevation;
                    row[column] = nodeId;
                }
            }
            // Every branch changes node links or names, so the results no longer match.
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }
        /// <summary>
        /// Recomputes total length in memory only; update() calls this first so the saved length
        /// matches pipe length plus EQL.
        /// </summary>
        public void updatePipeLength()
        {
            row["length"] = Math.Round(PipeLength + EQL, ConvertMetricImperial.decimalPts_ft);
        }

        /// <summary>
        /// Saves one text column at once, without marking the calculation out of date or raising an
        /// event.
        /// </summary>
        public void writeNow(string index, string newVal)
        {
            // dont save if same
            if (row[index].Equals(newVal))
                return;
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        /// <summary>
        /// Saves one number column at once; Equals on the boxed cell returns false when the stored
        /// type differs, so the value is then written again.
        /// </summary>
        public void writeNow(string index, double newVal)
        {
            // dont save if same
            if (row[index].Equals(newVal))
                return;
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        /// <summary>
        /// Funnels grid edits through write, so the same side effects apply as for the W setters.
        /// </summary>
        internal void setFieldValue(string fieldName, object value)
        {
            write(fieldName, value);
        }

        /// <summary>
        /// Only node-name edits are handled; the boundary pipe of the simplified section is found,
        /// and the name is written to whichever end of it touches the edited node.
        /// </summary>
        internal bool setSimpleSectionFieldValue(string fieldName, object value, long sectionStart, long sectionEnd)
        {
            if (fieldName != "startNodeName" && fieldName != "endNodeName")
                return false;

            // The edited node is the section end being renamed, and the opposite node is the one
            // the search must reach.
            long editedNode = fieldName == "startNodeName" ? sectionStart : sectionEnd;
            long oppositeNode = fieldName == "startNodeName" ? sectionEnd : sectionStart;

            if (!tryGetSimpleSectionBoundaryPipe(editedNode, oppositeNode, out DataRow boundaryPipe, out string pipeFieldName))
            {
                log.warn(log.eApp.vCalc, "Simple Sections could not uniquely resolve the boundary pipe between nodes " + sectionStart + " and " + sectionEnd + ". The node name was not changed.");
                return false;
            }

            // The cursor moves to the boundary pipe before the write, because write acts on the
            // current row.
            setRow(boundaryPipe);
            setFieldValue(pipeFieldName, value);
            return true;
        }

        /// <summary>
        /// Finds the single pipe at the edited node that starts a path to the opposite node without
        /// passing through another section boundary. It returns false when no pipe or several pipes
        /// qualify.
        /// </summary>
        private bool tryGetSimpleSectionBoundaryPipe(long editedNode, long oppositeNode, out DataRow boundaryPipe, out string pipeFieldName)
        {
            boundaryPipe = null;
            pipeFieldName = null;

            // Both the detailed pipes and the simplified sections must be loaded.
            if (dt == null || table.simplePipes?.dt == null)
                return false;

            // Each pipe is listed under both of its end nodes, so the walk can go either way along
            // a pipe; rows with a null end are left out.
            var adjacency = new Dictionary<long, List<DataRow>>();
            foreach (DataRow row in dt.Rows)
            {
                if (row["start"] == DBNull.Value || row["end"] == DBNull.Value)
                    continue;

                long start = (long)row["start"];
                long end = (long)row["end"];
                if (!adjacency.ContainsKey(start))
                    adjacency[start] = new List<DataRow>();
                if (!adjacency.ContainsKey(end))
                    adjacency[end] = new List<DataRow>();

                adjacency[start].Add(row);
                adjacency[end].Add(row);
            }

            if (!adjacency.TryGetValue(editedNode, out List<DataRow> editedNodeConnections))
                return false;

            // Every node that begins or ends any simplified section counts as a boundary the walk
            // may not cross.
            var sectionBoundaries = new HashSet<long>();
            foreach (DataRow row in table.simplePipes.dt.Rows)
            {
                if (row["start"] != DBNull.Value)
                    sectionBoundaries.Add((long)row["start"]);

                if (row["end"] != DBNull.Value)
                    sectionBoundaries.Add((long)row["end"]);
            }

            var boundaryPipes = new List<DataRow>();
            foreach (DataRow candidate in editedNodeConnections)
            {
                long candidateStart = (long)candidate["start"];
                long candidateEnd = (long)candidate["end"];
                // The walk starts from the far end of each candidate pipe.
                long firstNode = candidateStart == editedNode ? candidateEnd : candidateStart;

                if (canReachSimpleSectionBoundary(firstNode, oppositeNode, editedNode, sectionBoundaries, adjacency))
                    boundaryPipes.Add(candidate);
            }

            // Zero or several matches make the edit ambiguous, so nothing is chosen.
            if (boundaryPipes.Count != 1)
                return false;

            boundaryPipe = boundaryPipes[0];
            // The pipe's own orientation decides the column. Example: if the boundary pipe runs
            // from the edited node, startNodeName is used even when the section was edited at its
            // end.
            pipeFieldName = (long)boundaryPipe["start"] == editedNode ? "startNodeName" : "endNodeName";
            return true;
        }

        /// <summary>
        /// Breadth-first search over the adjacency map that succeeds as soon as a neighbour equals
        /// the opposite node and never expands a boundary node.
        /// </summary>
        private static bool canReachSimpleSectionBoundary(long firstNode, long oppositeNode, long editedNode, HashSet<long> sectionBoundaries, Dictionary<long, List<DataRow>> adjacency)
        {
            // A pipe that joins the two section ends directly qualifies at once.
            if (firstNode == oppositeNode)
                return true;

            // Any other boundary reached first ends this path, because it belongs to a different
            // section.
            if (sectionBoundaries.Contains(firstNode))
                return false;

            var queue = new Queue<long>();
            // The edited node starts as visited, so the search never turns back through it.
            // Example: in the chain A-B-C with boundaries A and C, editing A with C opposite, the
            // walk from B finds C and succeeds.
            var visited = new HashSet<long>
            {
                editedNode,
                firstNode
            };
            queue.Enqueue(firstNode);

            while (queue.Count > 0)
            {
                long current = queue.Dequeue();
                if (!adjacency.TryGetValue(current, out List<DataRow> currentConnections))
                    continue;

                foreach (DataRow candidate in currentConnections)
                {
                    long candidateStart = (long)candidate["start"];
                    long candidateEnd = (long)candidate["end"];
                    long next = candidateStart == current ? candidateEnd : candidateStart;

                    // The opposite node is checked before the boundary test, because it is itself
                    // a boundary.
                    if (next == oppositeNode)
                        return true;

                    if (visited.Contains(next) || sectionBoundaries.Contains(next))
                        continue;

                    visited.Add(next);
                    queue.Enqueue(next);
                }
            }

            return false;
        }

        /// <summary>
        /// Changes the quantity of one component in this row's component id string. Entries are
        /// written as quantity, qty separator, gid and joined by the pair separator.
        /// </summary>
        public void setQtyIdx(long qty, string componentgId, bool absolute = false, bool recalc = true)
        {
            string[] seperators = { configHA.pairSeperator };
            string[] components = ComponentIds.Split(seperators, StringSplitOptions.RemoveEmptyEntries);

            string[] seperator2 = { configHA.qtyIdxSeperator };
            string sIds = "";
            bool bFound = false;
            foreach (string component in components)
            {
                // This is a substring test on the qty separator followed by the gid, so a gid that
                // begins another longer gid also matches.
                if (component.Contains(configHA.qtyIdxSeperator + componentgId))
                {
                    string[] uniqIndex = component.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                    if (uniqIndex.Length == 2)
                    {
                        // A quantity that fails to parse counts as 0. With absolute the given qty
                        // replaces it; otherwise it is added. Example: an entry of 2 with qty 1
                        // becomes 3.
                        long.TryParse(uniqIndex[0], out long isQty);
                        if (absolute)
                            isQty = qty;
                        else
                            isQty += qty;

                        // An entry whose new quantity is 0 or less is left out, which removes the
                        // component from the pipe.
                        bFound = false;
                        if (isQty > 0)
                        {

                            sIds += isQty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator;
                            bFound = true;
                        }
                    }
                }
                else
                {
                    sIds += component + configHA.pairSeperator;
                }
            }

            // When no entry for the gid was kept and qty is positive, a new entry goes in front of
            // the list. The result is written to the shared table.pipes row without saving.
            if (!bFound && qty > 0)
                table.pipes.ComponentIdsNW = qty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator + sIds;
            else
                table.pipes.ComponentIdsNW = sIds;

            // recalcValuesCurrentRow rebuilds EQL, curves and display text from the new ids and
            // saves the row.
            if (recalc)
                table.pipes.recalcValuesCurrentRow();
        }

        /// <summary>
        /// Same parsing as the other overload, but always relative, working on a given string and
        /// returning the new string instead of touching a row.
        /// </summary>
        public string setQtyIdx(long qty, string componentgId, string componentGids)
        {
            string[] seperators = { configHA.pairSeperator };
            string[] components = componentGids.Split(seperators, StringSplitOptions.RemoveEmptyEntries);

            string[] seperator2 = { configHA.qtyIdxSeperator };
            string sIds = "";
            bool bFound = false;
            foreach (string component in components)
            {
                if (component.Contains(configHA.qtyIdxSeperator + componentgId))
                {
                    string[] uniqIndex = component.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                    if (uniqIndex.Length == 2)
                    {
                        long.TryParse(uniqIndex[0], out long isQty);
                        isQty += qty;

                        bFound = false;
                        if (isQty > 0)
                        {

                            sIds += isQty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator;
                            bFound = true;
                        }
                    }
                }
                else
                {
                    sIds += component + configHA.pairSeperator;
                }
            }


            if (!bFound && qty > 0)
                return qty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator + sIds;

            return sIds;
        }

        /// <summary>
        /// Collects each distinct curve gid used by pipes and asks table.curves.validate_CurveIds
        /// about it, returning the first non-empty message or "" when all pass.
        /// </summary>
        internal string validate_curves()
        {
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText = "select * from " + TableName + " where curves!='' ";
                SQLiteDataReader reader = objCommand.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);
                if (dt.Rows.Count == 0)
                    return "";

                // The current rows of the EQL curve and curve tables are saved because
                // validate_CurveIds may move them; the finally block puts them back.
                var r1 = table.eqlCurve.getRow();
                var r2 = table.curves.getRow();

                List<string> curveIds = new List<string>();

                string sRet = "";
                try
                {
                    char[] dm = { ',' };
                    foreach (DataRow dr in dt.Rows)
                    {
                        string[] curves = ((string)dr["curves"]).Split(dm, StringSplitOptions.RemoveEmptyEntries);
                        foreach (string curve in curves)
                        {
                            string sCurve = curve;
                            // A leading minus marks a negative curve, so it is stripped and both
                            // forms of a gid are checked only once.
                            if (sCurve[0] == '-')
                            {
                                sCurve = sCurve.Substring(1);
                            }

                            if (!curveIds.Contains(sCurve))
                            {
                                if ((sRet = table.curves.validate_CurveIds((long)dr["id"], sCurve)) != "")
                                    return sRet;
                                curveIds.Add(sCurve);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // An exception is only logged, and the method still returns "".
                    log.fatal(eApp.vCalc, "validate_curves unexpected error:" + ex.Message);
                }
                finally
                {
                    table.curves.setRow(r2);
                    table.eqlCurve.setRow(r1);
                }

            }

            return "";
        }

        /// <summary>
        /// Reports only the first start/end pair shared by more than one pipe and returns 1, or 0
        /// when every pair is unique.
        /// </summary>
        internal long validate_DuplicateStartEndNodes()
        {
            DataTable dt = SqlUtils.read("SELECT id,start FROM " + TableName + " GROUP BY start, end HAVING COUNT(*) > 1 limit 1");
            if (dt.Rows.Count == 0)
                return 0;
            var dr = dt.Rows[0];

            table.messages.log(Messages.eNumber.eDuplicateStartEndNodes, TableName, (long)dr["id"], "startNodeName", "", (long)dr["start"]);
            return 1;
  
        }

        internal int validate_CfactorRoughness()                                 // cfactor is not default creating zero EQL
        {
            // Only one pipe from the first schedule with a zero C factor or roughness is reported,
            // so further cases appear after this one is corrected.
            DataTable dt = SqlUtils.read("select id,start from " + TableName + " where cfactor=0 or roughness=0 group by schedule_gid limit 1");
            if (dt.Rows.Count == 0)
                return 0;
            DataRow dr = dt.Rows[0];

            table.messages.log(Messages.eNumber.eCfactorRoughness, TableName, (long)dr["id"], "schedule_name", "", (long)dr["start"]);
            return 1;
        }

        /// <summary>
        /// Pipes with zero diameter are grouped by schedule and only the first group is reported,
        /// returning 1.
        /// </summary>
        internal int validate_pipe_diameter()                                // no diameter causing zero EQL
        {
            DataTable dt = SqlUtils.read("select id,start from " + TableName + " where diameter=0 group by schedule_gid");
            if (dt.Rows.Count == 0)
                return 0;
            DataRow dr = dt.Rows[0];
            table.messages.log(Messages.eNumber.ePipeDiameter, TableName, (long)dr["id"], "diameter_name", "", (long)dr["start"]);
            return 1;
        }

        /// <summary>
        /// Rebuilds EQL, curves, check valve and display text from the row's component ids, keeping
        /// its current schedule values, and saves. recalcValuesCurrentRow does the same after
        /// reloading schedule data first.
        /// </summary>
        public void setValsCurrentRow()
        {
            string componentStr = ComponentStr;
            string componentIds = ComponentIds;
            string curves = Curves;
            long checkValve = CheckValve;

            setVals(Id, ref componentIds, ref componentStr, SizeId, Cfactor, Diameter,
                out double dEQLR, out double dEQL, ref curves, ref checkValve, FlexGidLen);

            ComponentStr = componentStr;
            ComponentIdsNW = componentIds;
            // setVals returns lengths in stored units, which FtoM turns back into display units
            // for the row.
            EQLR = ConvertMetricImperial.FtoM(dEQLR);
            EQL = ConvertMetricImperial.FtoM(dEQL);
            Curves = curves;
            CheckValve = checkValve;
            save();
        }
        /// <summary>
        /// Parses the component id string into display text, a raw and an adjusted equivalent
        /// length, a curve gid list and a check-valve flag. The ref arguments are replaced, and the
        /// id string is rebuilt with only entries that resolved.
        /// </summary>
        public void setVals(long pipeTableId, ref string ComponentIds_, ref string ComponentStr_, long PipeSizeId_,
            long CFactor_, double Diameter_, out double EQLR_, out double EQL_, ref string Curves_,
            ref long CheckValve_, string FlexGidLen_)
        {
            // Outputs are zeroed first, so a nested call that exits at the guard below returns
            // zeros and leaves the ref arguments unchanged.
            EQLR_ = 0;
            EQL_ = 0;
            var dTotalEQL = 0.0;

            if (inSetVal)
                return;
            inSetVal = true;


            try
            {
                string[] seperators = { configHA.pairSeperator };
                string[] seperator2 = { configHA.qtyIdxSeperator };
                string[] components = ComponentIds_.Split(seperators, StringSplitOptions.RemoveEmptyEntries);

                string componentNames = ""; // display purposes
                string curves = "";
                string ComponentIds = "";
                bool bcheckValve = false;

                foreach (string component in components)
                {
                    string[] uniqIndex = component.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);

                    // An entry without exactly a quantity and a gid is dropped from the rebuilt
                    // string.
                    if (uniqIndex.Length != 2)
                        continue;

                    // A quantity that fails to parse becomes 0, so the entry is kept but adds no
                    // length or curves.
                    long.TryParse(uniqIndex[0], out long qty);
                    string gid = uniqIndex[1];

                    // Entries whose gid readEQL does not find, or whose component type is 6, add
                    // nothing and are dropped from the rebuilt id list.
                    if (gid.Length > 0 &&
                        table.components.readEQL(gid, out string displayName, out long componentType, out bool bIsCheckValve, out double dLength) > 0
                        && componentType != 6)
                    {
                        if (bIsCheckValve)
                        {
                            bcheckValve = true;
                        }
                        if (componentNames.Length > 0)
                            componentNames += Environment.NewLine;
                        componentNames += uniqIndex[0] + "(" + displayName.Trim() + ")";

                        // Per the inline labels, types 1 and 5 both add quantity times the
                        // size-specific EQL. Example: 2 fittings of EQL 3 add 6.
                        if (componentType == 1) // component
                        {
                            dTotalEQL += qty * table.eqlCurve.readEQL(gid, PipeSizeId_);
                        }
                        else if (componentType == 5) // length
                        {
                            dTotalEQL += qty * table.eqlCurve.readEQL(gid, PipeSizeId_);
                        }
                        else if (componentType == 2)  // curve
                        {
                            // A curve entry adds its size-specific curve gid once per unit of
                            // quantity. Example: quantity 2 gives "G,G,".
                            var curveGid = table.eqlCurve.readGID(gid, PipeSizeId_);
                            for (int ndx = 0; ndx < qty; ndx++)
                                curves += curveGid + ",";
                        }
                        else if (componentType == 4)  // negative curve
                        {
                            // Negative curves are looked up with size 0 and written with a leading
                            // minus, the form GetPumps and the curve validators test for.
                            var curveGid = table.eqlCurve.readGID(gid, 0);
                            for (int ndx = 0; ndx < qty; ndx++)
                                curves += "-" + curveGid + ",";
                        }
                        else
                        {
                            string sRes = res.Str("Component '{0}' is not an EQL or Curve");
                            log.fatal(eApp.vCalc, string.Format(sRes, displayName));
                        }
                        // Only entries that resolved are carried into the rebuilt id string.
                        ComponentIds += component + configHA.pairSeperator;
                    }
                }

                double dFlexGidLen = 0;
                // Flex entries add their own equivalent length and display text; the id string
                // they return is not used here.
                if (FlexGidLen_.Length > 0)
                {
                    processFlexPipeGIDLen(pipeTableId, FlexGidLen_, ref dFlexGidLen, ref componentNames, out string ComponentIdsCounts);
                }

                ComponentStr_ = componentNames;
                // The raw total is kept as is, while EQL_ is scaled by AdjustEQL for the pipe's
                // diameter and C factor.
                EQLR_ = dTotalEQL + dFlexGidLen;
                EQL_ = AdjustEQL(dTotalEQL + dFlexGidLen, PipeSizeId_, Diameter_, CFactor_);

                // Removes the trailing comma left by the curve loop.
                if (curves.Length > 1)
                    Curves_ = curves.Substring(0, curves.Length - 1);
                else
                    Curves_ = "";

                // Removes the final character, the trailing separator added after the last kept
                // entry.
                if (ComponentIds.Length > 1)
                    ComponentIds_ = ComponentIds.Substring(0, ComponentIds.Length - 1);
                else
                    ComponentIds_ = "";

                CheckValve_ = bcheckValve == true ? 1 : 0;


            }
            catch (Exception ex)
            {
                // An exception is logged and the outputs keep whatever values they had reached.
                log.fatal(eApp.vCalc, "pipes setval() " + ex.Message);
            }
            // Cleared after the try/catch, so an exception cannot leave the guard set.
            inSetVal = false;
        }
        /// <summary>
        /// Adds the equivalent length of flex-pipe entries to eql and appends their display text.
        /// Identical entries are counted and looked up once, then multiplied by their count.
        /// </summary>
        public void processFlexPipeGIDLen(long pipeTableId, string flexGidLen, ref double eql, ref string componentQtyNames, out string componentQtyGid)
        {
            string[] seperators = { configHA.pairSeperator };
            string[] seperator2 = { configHA.qtyIdxSeperator };
            string[] gids = flexGidLen.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
            componentQtyGid = "";

            Dictionary<string, long> lGids = new Dictionary<string, long>();

            // Identical entry strings are merged. Example: three copies of the same entry give one
            // key with count 3.
            foreach (string g in gids)
            {
                if (lGids.ContainsKey(g))
                {
                    lGids[g] += 1;
                }
                else
                {
                    lGids[g] = 1;
                }
            }

            foreach (string g in lGids.Keys)
            {
                // Each flex entry holds a gid followed by a length, the reverse order of component
                // entries, which put the quantity first.
                string[] strQtyGid = g.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                if (strQtyGid.Length == 2)
                {
                    string gid = strQtyGid[0];
                    // A length that fails to parse becomes 0 before the flex EQL lookup.
                    double.TryParse(strQtyGid[1], out double len);
                    table.eqlCurve.lookUpFlexEql(pipeTableId, gid, len, out double flexEql, out string sizeDisplayName, out string item);
                    eql += (flexEql * lGids[g]);

                    if (componentQtyNames.Length > 0)
                    {
                        componentQtyNames += configHA.pairSeperator;
                    }
                    // Text is built as count(item size), and entries are joined by the pair
                    // separator.
                    componentQtyNames =
                        componentQtyNames + lGids[g] + "(" + item.Trim() + " " + sizeDisplayName + ")";

                    componentQtyGid += lGids[g] + configHA.qtyIdxSeperator + gid + configHA.pairSeperator;
                }
            }
        }
        /// <summary>
        /// Scales a raw equivalent length by (diameter / schedule-40 value)^4.87 and (C/120)^1.85.
        /// A factor is 1 when its input is 0 or less. Example: equal diameters and C 100 give 10 ×
        /// 1 × 0.714 ≈ 7.14.
        /// </summary>
        private double AdjustEQL(double eql, long SizeId_, double Diameter_, long CFactor_)
        {
            double sch40 = table.sizes.getSch40(SizeId_);
            double adjPipeDiameter = 1;
            if (sch40 > 0)
            {
                adjPipeDiameter = Diameter_ / sch40;
                adjPipeDiameter = Math.Pow(adjPipeDiameter, 4.87);
            }

            double adjCfactor = 1;
            if (CFactor_ > 0)
            {
                adjCfactor = (double)CFactor_ / 120;
                adjCfactor = Math.Pow(adjCfactor, 1.85);
            }

            return eql * adjPipeDiameter * adjCfactor;

        }

        /// <summary>
        /// Zeroes the result columns in memory only; the stored results are left alone.
        /// </summary>
        internal void clearResults()
        {
            if (dt == null)
                return;
            foreach (DataRow dr in dt.Rows)
            {
                dr["flowdir"] = 0;
                dr["real_flow"] = 0;
                dr["pf"] = 0;
                dr["pe"] = 0;
                dr["start_pressure"] = 0;
                dr["end_pressure"] = 0;
                dr["velocity"] = 0;
                dr["pump_effect"] = 0;
                dr["curve_effect"] = 0;
                dr["reynolds"] = 0;
                dr["dw_f"] = 0;
            }
        }

        /// <summary>
        /// Reloads the current design area's results into the result columns of dt, converting them
        /// for display, and then raises the finished-reading event.
        /// </summary>
        internal void readResults()
        {
            // With no design areas there is nothing to load, but listeners are still told reading
            // finished.
            if (table.designAreas.dt.Rows.Count == 0)
            {
                finishedReadingEvent();
                return;
            }
            // read all results for current design area
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText = "select * from " + TableNameResults + " where design_area_id=:design_area_id";
                objCommand.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                SQLiteDataReader reader = objCommand.ExecuteReader();
                dtResults = new DataTable();
                dtResults.Load(reader);
            }
            // convert results to dict array
            var dResults = new Dictionary<long, DataRow>();
            // Results are keyed by pipe id; if a pipe had two result rows, the later one wins.
            foreach (DataRow dr in dtResults.Rows)
            {
                var pipeId = (long)dr["pipes_id"];
                dResults[pipeId] = dr;
            }
            // fill pipes data table with any results
            foreach (DataRow dr in dt.Rows)
            {
                // Every row is zeroed first, so pipes without a stored result show zero instead of
                // stale values.
                dr["flowdir"] = 0;
                dr["real_flow"] = 0;
                dr["pf"] = 0;
                dr["pe"] = 0;
                dr["start_pressure"] = 0;
                dr["end_pressure"] = 0;
                dr["velocity"] = 0;
                dr["pump_effect"] = 0;
                dr["curve_effect"] = 0;
                dr["reynolds"] = 0;
                dr["dw_f"] = 0;


                long idx = (long)dr["id"];
                if (dResults.ContainsKey(idx))
                {
                    var dr2 = dResults[idx];
                    // A failed cast, for example from a null result column, stops filling that
                    // row; columns already copied keep their values and the rest stay zero.
                    try
                    {
                        dr["flowdir"] = dr2["flowdir"];
                        dr["real_flow"] = ConvertMetricImperial.gpmToLpm((double)dr2["real_flow"], true);
                        dr["pf"] = ConvertMetricImperial.psiToBar((double)dr2["pf"]);
                        dr["pe"] = ConvertMetricImperial.psiToBar((double)dr2["pe"]);
                        dr["start_pressure"] = ConvertMetricImperial.psiToBar((double)dr2["start_pressure"]);
                        dr["end_pressure"] = ConvertMetricImperial.psiToBar((double)dr2["end_pressure"]);
                        dr["velocity"] = ConvertMetricImperial.FtoM((double)dr2["velocity"]);
                        dr["pump_effect"] = ConvertMetricImperial.psiToBar((double)dr2["pump_effect"]);
                        dr["curve_effect"] = ConvertMetricImperial.psiToBar((double)dr2["curve_effect"]);
                        dr["reynolds"] = dr2["reynolds"];
                        dr["dw_f"] = dr2["dw_f"];
                    }
                    catch
                    {
                    }
                }
            }
            finishedReadingEvent();
        }

        /// <summary>
        /// Any DataRow can become the cursor, including one not in pipeRowMap.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// An id not in pipeRowMap leaves the cursor where it was.
        /// </summary>
        public void setRow(long id)
        {
            if (pipeRowMap.ContainsKey(id))
            {
                row = pipeRowMap[id];
            }
        }

        public DataRow getRow()
        {
            return row;
        }
        // helpers
        public int isValidRow(long id)
        {
            // Returns 1 or 0 rather than a bool; only ids loaded by the last read count.
            if (pipeRowMap.ContainsKey(id))
                return 1;
            return 0;
        }

        /// <summary>
        /// Fills diameter, roughness, C factor and schedule name for a schedule and size. The
        /// outputs stay at the unknown name and zeros unless the schedule lookup succeeds and the
        /// size has a known name.
        /// </summary>
        public void getScheduleInfo(string schedulegId, long sizeId, out double Diameter_,
            out double Roughness_, out long Cfactor_, out string ScheduleName_)
        {
            ScheduleName_ = res.Str("unknown");
            Diameter_ = 0;
            Roughness_ = 0;
            Cfactor_ = 0;

            try
            {

                var szDiameter = table.sizes.getName(sizeId);
                // Both the schedule lookup result and the size name must be valid; otherwise the
                // defaults set above are returned.
                if (table.components.readPipe(schedulegId, sizeId, out double dDiameter,
                    out double dRoughness, out long lCfactor, out string sName) > 0 && szDiameter != res.Str("unknown"))
                {
                    Diameter_ = dDiameter;
                    Roughness_ = dRoughness;
                    Cfactor_ = lCfactor;
                    ScheduleName_ = sName;
                    return;
                }
            }
            catch
            {
                log.fatal(eApp.vCalc, "pipe getScheduleInfo");
            }

        }
        /// <summary>
        /// Reloads every pipe row with its node names, size names and the current design area's
        /// results, converts them, and reselects the row that was current. Returns the row count.
        /// </summary>
        public int read()
        {
            // The map is replaced before the reentry check, so a nested call returns 0 with an
            // empty map.
            pipeRowMap = new Dictionary<long, DataRow>();
            if (bInRead)
                return 0;

            // The current id is read inside try because the old row may belong to a table that is
            // being replaced.
            long curId = -1;
            try
            {
                if (row != null)
                    curId = Id;
            }
            catch
            {
            }

            bInRead = true;
            try
            {
                // -1 is used when no design area is valid, so the results join matches nothing and
                // the result columns come back null.
                var idArea = DesignAreas.isValidDesignArea ? table.designAreas.Id : -1;

                // Unassigned ends, those with a negative id, get the configured unassigned name
                // instead of a node name. hideRow, seq and the image columns are computed for the
                // grid and are not stored.
                var strSql = $@"select ps.id, ps.display_id, ps.start, ps.end,
                    IIF(ps.start < 0,'{configHA.unassigned}',ns.node_name) AS startNodeName,
                    IIF(ps.end < 0, '{configHA.unassigned}',ne.node_name) AS endNodeName,
                    length, Round(diameter,4) AS diameter, direction, X, Y, Z,
                    ps.elevation,
                    start_elevation, end_elevation,
                    pipetype, ps.cfactor, ps.roughness, ps.curves, pipe_length, 0.0 AS eqlraw, eql,
                    schedule_gid, size_id, components, components_ids,
                    IIF(ps.schedule_gid IS NULL OR ps.schedule_gid = 'none' OR ps.schedule_gid = '','',c.name) AS schedule_name,
                    '' AS diameter_name,
                    IIF(ps.size_id <= 0 OR ps.size_id IS NULL,'',s.imperial_desc) AS imperialName,
                    IIF(ps.size_id <= 0 OR ps.size_id IS NULL,'',s.metric_desc) AS metricName,
                    flowdir, real_flow, pf, pe, start_pressure, end_pressure, velocity,
                    pump_effect, curve_effect, reynolds, dw_f, ps.check_valve, ps.flex_gid_len, ps.dry_pipe,
                    0 as hideRow, '' as seq,
                    '{configCommon.showMePng}' as loc_image,
                    '{configCommon.delPng}'    as delete_image,
                    '{configCommon.dupPng}'    as dup_image,
                    '{configCommon.copyPng}'   as add_image
                    from pipes as ps
                    LEFT join pipes_results on ps.id = pipes_results.pipes_id
                        and pipes_results.design_area_id = {idArea}
                    LEFT JOIN node_names ns ON ns.node = ps.start
                    LEFT JOIN node_names ne ON ne.node = ps.end
                    LEFT JOIN sizes2 s ON s.id = ps.size_id
                    LEFT JOIN components c ON c.gid = ps.schedule_gid
                    ORDER BY ps.display_id";
                dt = SqlUtils.read(strSql);

            }
            catch (Exception ex)
            {
                log.info(eApp.vCalc, "Read failed " + ex);
            }

            // convert runs even when the query failed, in which case dt still holds the earlier
            // table.
            convert();

            bInRead = false;

            // Restores the earlier selection by id; if that pipe is gone, the cursor keeps
            // pointing at the last row convert touched.
            setRow(curId);
            finishedReadingEvent();
            return dt.Rows.Count;
        }

        /// <summary>
        /// Returns start and end node ids of pipes whose result flow in the current design area
        /// exceeds 0.001 in magnitude, or null when the query fails.
        /// </summary>
        public DataTable readFlowingNodes()
        {
            try
            {
                // Pipes without a matching result row have a null real_flow, which fails the WHERE
                // test and so drops out.
                String sql = @"select ps.start,ps.end 
                        FROM pipes as ps 
                        LEFT join pipes_results on ps.id=pipes_results.pipes_id 
                            and pipes_results.design_area_id=:design_area_id
                        WHERE abs(real_flow) > .001";


                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    objCommand.CommandText = sql;
                    if (DesignAreas.isValidDesignArea)
                    {
                        objCommand.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                    }
                    else
                    {
                        objCommand.Parameters.Add("design_area_id", DbType.String).Value = -1;
                    }
                    SQLiteDataReader reader = objCommand.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    return dt;

                }

            }
            catch (Exception ex)
            {
                log.info(eApp.vCalc, "readFlowingNodes failed " + ex);
            }
            return null;
        }
        /// <summary>
        /// Update nodeId with newNodeId any pipes that link nodeId
        /// </summary>
        public void updateNodeNames(long nodeId, long newNodeId, string nodeName, double ele)
        {
            // A pipe whose other end already is newNodeId is skipped, so no pipe ends up with the
            // same node at both ends.
            foreach (DataRow dr in dt.Rows)
            {
                if ((long)dr["start"] == nodeId && (long)dr["end"] != newNodeId)
                {
                    dr["startNodeName"] = nodeName;
                    dr["start"] = newNodeId;
                    utils.saveNow(TableName, (long)dr["id"], "start", newNodeId);
                    utils.saveNow(TableName, (long)dr["id"], "start_elevation", ConvertMetricImperial.MtoF(ele, true));

                }
                if ((long)dr["end"] == nodeId && (long)dr["start"] != newNodeId)
                {
                    dr["endNodeName"] = nodeName;
                    dr["end"] = newNodeId;
                    utils.saveNow(TableName, (long)dr["id"], "end", newNodeId);
                    utils.saveNow(TableName, (long)dr["id"], "end_elevation", ConvertMetricImperial.MtoF(ele, true));
                }
            }
            // HACommands.changeNodeName is passed the old node id and the new name.
            RevitCmdNameSpace.HACommands.changeNodeName(nodeId, nodeName);
        }

        /// <summary>
        /// Reloads every start and end node name from the node-name table into memory only; no row
        /// is marked changed or saved.
        /// </summary>
        public void updateAllNodeNames()
        {
            if (dt == null)
                return;
            // this could be SLOW for large pipe tables
            using (SQLiteTransaction trans = table.vCalcProjectSqlConnection.BeginTransaction())
            {
                foreach (DataRow dr in dt.Rows)
                {
                    dr["startNodeName"] = table.nodeNames.getNodeName((long)dr["start"]);
                    dr["endNodeName"] = table.nodeNames.getNodeName((long)dr["end"]);
                }
                trans.Commit();
            }

        }
        /// <summary>
        /// Fills pipeRowMap and the diameter name, and in metric mode converts every stored
        /// imperial value to metric. A row whose results fail to convert keeps the rest of its raw
        /// result values.
        /// </summary>
        private void convert()
        {
            try
            {
                res.waitCursor();
                bool bConversionOK = true;
                foreach (DataRow dr in dt.Rows)
                {
                    // The properties below work on the cursor, so each row is selected in turn;
                    // the cursor ends on the last row, and read() then restores it.
                    setRow(dr);
                    bConversionOK = true;
                    pipeRowMap[Id] = dr;
                    if (ConvertMetricImperial.isImperial)
                    {
                        // In imperial mode only the size name is chosen, and stored values stay as
                        // they are.
                        DiameterName = dr["imperialName"].ToString();
                    }
                    else
                    {
                        DiameterName = dr["metricName"].ToString();
                        // Lengths and elevations are converted with FtoM and roughness with
                        // InchtoMm, the inverses of the conversions that update() and insert()
                        // apply when saving.
                        PipeLength = ConvertMetricImperial.FtoM(PipeLength);
                        EQL = ConvertMetricImperial.FtoM(EQL);
                        EQLR = ConvertMetricImperial.FtoM(EQLR);
                        Length = ConvertMetricImperial.FtoM(Length);
                        Roughness = ConvertMetricImperial.InchtoMm(Roughness);
                        StartElevationNW = ConvertMetricImperial.FtoM(StartElevation);
                        EndElevationNW = ConvertMetricImperial.FtoM(EndElevation);
                        if (bConversionOK)
                        {
                            // Result columns are null for pipes without a result row, so the casts
                            // throw; the catch keeps that row's results unconverted while the loop
                            // goes on.
                            try
                            {
                                RealFlow = ConvertMetricImperial.gpmToLpm(RealFlow, true);
                                pf = ConvertMetricImperial.psiToBar(pf);
                                pe = ConvertMetricImperial.psiToBar(pe);
                                StartPressure = ConvertMetricImperial.psiToBar(StartPressure);
                                EndPRessure = ConvertMetricImperial.psiToBar(EndPRessure);
                                Velocity = ConvertMetricImperial.FtoM(Velocity);
                                PumpEffect = ConvertMetricImperial.psiToBar(PumpEffect);
                                CurveEffect = ConvertMetricImperial.psiToBar(CurveEffect);
                            }
                            catch
                            {
                                bConversionOK = false;
                            }
                        }

                    }
                }
            }
            catch
            {
            }
            // Restores the normal cursor whether or not the loop threw.
            res.normalCursor(true);
        }
        /// <summary>
        /// Sets hideRow to 1 for rows with exactly zero flow when showFlowing is true, and to 0
        /// otherwise. A null flow fails the cast and leaves the row visible.
        /// </summary>
        public void setHidden(bool showFlowing)
        {
            foreach (DataRow dr in dt.Rows)
            {
                int iHidden = 0;
                try
                {
                    if (!showFlowing)
                        iHidden = 0;
                    else
                        // something will hide row after below
                        iHidden = (double)dr["real_flow"] == 0 ? 1 : 0;
                }
                catch
                {
                }
                dr["hideRow"] = iHidden;
            }
        }
        /// <summary>
        /// Reloads diameter, roughness, C factor and schedule name for the row's schedule and size,
        /// rebuilds components and EQL through setVals, and saves the row.
        /// </summary>
        public void recalcValuesCurrentRow()
        {
            string componentStr = ComponentStr;
            string componentIds = ComponentIds;
            string curves = Curves;
            long checkValve = CheckValve;

            getScheduleInfo(ScheduleGID, SizeId, out double dDiameter, out double dRoughness, out long lCfactor, out string scheduleName);
            setVals(Id, ref componentIds, ref componentStr, SizeId, lCfactor, dDiameter,
                out double dEQLR, out double dEQL, ref curves, ref checkValve, FlexGidLen);
            Roughness = dRoughness;
            Cfactor = lCfactor;
            ScheduleName = scheduleName;
            ComponentStr = componentStr;
            ComponentIdsNW = componentIds;
            EQLR = ConvertMetricImperial.FtoM(dEQLR);
            EQL = ConvertMetricImperial.FtoM(dEQL);
            Curves = curves;
            CheckValve = checkValve;
            Diameter = dDiameter;
            save();
        }
        /// <summary>
        /// Same calculation as recalcValuesCurrentRow, but for a pipe not yet in dt, so everything
        /// passes through ref and out parameters. Length_ becomes EQL plus pipe length in the units
        /// the caller passed.
        /// </summary>
        public void recalcValuesForInsert(long pipeId, ref double PipeLength_, ref double Length_, string ScheduleGID_,
            ref double Diameter_, ref double Roughness_, ref long Cfactor_, ref string ScheduleName_,
            string ComponentIds_, ref string ComponentStr_, long PipeSizeId_, out double EQLR_, out double EQL_,
            ref string Curves_, ref long CheckValve_, string FlexGidLen_)
        {
            getScheduleInfo(ScheduleGID_, PipeSizeId_, out Diameter_, out Roughness_, out Cfactor_, out ScheduleName_);
            setVals(pipeId, ref ComponentIds_, ref ComponentStr_, PipeSizeId_, Cfactor_, Diameter_, out EQLR_, out EQL_,
                ref Curves_, ref CheckValve_, FlexGidLen_);
            Length_ = EQL_ + PipeLength_;
        }
        /// <summary>
        /// Saves the current row.
        /// </summary>
        public void save()
        {
            // A deferred save leaves the row in edit mode and writes nothing.
            if (isDefferedSave)
                return;
            this.row.EndEdit();
            update();
            // Set after update, which catches its own errors, so the state is marked out of date
            // even when the write failed.
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }
        private void update()
        {
            try
            {
                // Total length is recomputed first, so the saved length always matches pipe length
                // plus EQL.
                updatePipeLength();
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Elevations and display_id are not part of this statement; they are saved
                    // through their own write cases.
                    string strSql = "Update " + TableName + " set pipe_length =:pipe_length,eql =:eql,length =:length,";
                    strSql += "components =:components,components_ids =:components_ids,diameter =:diameter,";
                    strSql += "pipetype =:pipetype,cfactor =:cfactor,roughness =:roughness,";
                    strSql += "curves =:curves,schedule_gid =:schedule_gid,size_id =:size_id,schedule_name =:schedule_name,";
                    strSql += "diameter_name =:diameter_name,direction =:direction,check_valve =:check_valve,flex_gid_len=:flex_gid_len,";
                    strSql += "X =:X,Y =:Y,Z =:Z";
                    strSql += " where id =:id";

                    objCommand.CommandText = strSql;
                    objCommand.Parameters.Add("id", DbType.Int32).Value = Id;
                    objCommand.Parameters.Add("components", DbType.String).Value = ComponentStr;
                    objCommand.Parameters.Add("components_ids", DbType.String).Value = ComponentIds;
                    objCommand.Parameters.Add("pipe_length", DbType.Double).Value = ConvertMetricImperial.MtoF(PipeLength);
                    objCommand.Parameters.Add("eql", DbType.Double).Value = ConvertMetricImperial.MtoF(EQL);
                    objCommand.Parameters.Add("length", DbType.Double).Value = ConvertMetricImperial.MtoF(Length);
                    objCommand.Parameters.Add("diameter", DbType.Double).Value = Diameter;
                    objCommand.Parameters.Add("start_elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(StartElevation);
                    objCommand.Parameters.Add("end_elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(EndElevation);
                    objCommand.Parameters.Add("curves", DbType.String).Value = Curves;
                    objCommand.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    objCommand.Parameters.Add("cfactor", DbType.Int32).Value = Cfactor;
                    objCommand.Parameters.Add("roughness", DbType.Double).Value = ConvertMetricImperial.MmToInch(Roughness);
                    objCommand.Parameters.Add("schedule_gid", DbType.String).Value = ScheduleGID;
                    objCommand.Parameters.Add("size_id", DbType.Int32).Value = SizeId;
                    objCommand.Parameters.Add("schedule_name", DbType.String).Value = ScheduleName;
                    objCommand.Parameters.Add("diameter_name", DbType.String).Value = DiameterName;
                    objCommand.Parameters.Add("check_valve", DbType.Int32).Value = CheckValve;
                    objCommand.Parameters.Add("direction", DbType.String).Value = Direction;
                    objCommand.Parameters.Add("flex_gid_len", DbType.String).Value = FlexGidLen;
                    objCommand.Parameters.Add("X", DbType.Double).Value = X;
                    objCommand.Parameters.Add("Y", DbType.Double).Value = Y;
                    objCommand.Parameters.Add("Z", DbType.Double).Value = Z;
                    objCommand.ExecuteNonQuery();

                    // dry_pipe follows the schedule, so it is refreshed for all pipes after any
                    // change of schedule.
                    updateDryPipe();
                    this.changedEvent("update", Id);
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, update error:" + ex.Message);

            }

        }

        /// <summary>
        /// Insert a new row.
        /// </summary>
        public void insert(bool bAssignNodes = true, long afterDisplayId = 0)
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "Insert into " + TableName +
                        "( start, end, pipe_length, eql, length, components, diameter,start_elevation,end_elevation, " +
                        " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name," +
                        "schedule_name, components_ids,check_valve,direction,X,Y,Z,dry_pipe) " +
                        "values (:start,:end,:pipe_length,:eql,:length,:components,:diameter," +
                        ":start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,:curves," +
                        ":schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve," +
                        ":direction,:X,:Y,:Z,:dry_pipe) ";

                    objCommand.CommandText = strSql;

                    // -1 marks an unassigned end, the same convention read() and validatePipe test
                    // for.
                    long startId = -1;
                    long endId = -1;
                    // The new pipe inherits elevations from the current row, or starts at 0 when
                    // there is no row or table.
                    double newStartElevation = (row == null || dt.Rows.Count == 0) ? 0 : StartElevation;
                    double newEndElevation = (row == null || dt.Rows.Count == 0) ? 0 : EndElevation;
                    if (bAssignNodes)
                    {

                        if (dt.Rows.Count > 0)
                        {
                            // discover the connecting nodes
                            if (table.projectInformation.isReverseInput)
                            {
                                // Reverse input builds upstream, so the new pipe ends where the
                                // current one starts.
                                endId = StartId;
                                newEndElevation = StartElevation;
                            }
                            else
                            {
                                // Forward input chains on, so the new pipe starts at the current
                                // pipe's end node and elevation.
                                startId = EndId;
                                newStartElevation = EndElevation;
                            }
                        }
                        else // if no nodes in list, create new ones
                        {
                            // The first pipe of an empty table must not copy a stale cursor row,
                            // so the defaults below are used.
                            row = null;

                            if (table.projectInformation.isReverseInput)
                            {
                                endId = table.nodeNames.nextFreeId();
                                table.nodeNames.insert(endId, table.nodeNames.findNextFreeNodeName(), 0);
                                startId = table.nodeNames.nextFreeId();
                                table.nodeNames.insert(startId, table.nodeNames.findNextFreeNodeName(), 0);
                            }
                            else
                            {
                                startId = table.nodeNames.nextFreeId();
                                table.nodeNames.insert(startId, table.nodeNames.findNextFreeNodeName(), 0);
                                endId = table.nodeNames.nextFreeId();
                                table.nodeNames.insert(endId, table.nodeNames.findNextFreeNodeName(), 0);
                            }
                        }
                        if (row != null)
                        {
                            if (table.projectInformation.isReverseInput)
                            {
                                startId = table.nodeNames.nextFreeId();

                                // The new start node differs from the shared node by the current
                                // pipe's length on vertical runs. Example: elevation 5, length 2
                                // and +Z give a new start at 3.
                                if (Direction == "+Z")
                                {
                                    newStartElevation = Math.Round(newStartElevation - PipeLength, ConvertMetricImperial.decimalPts_ft);
                                }
                                else if (Direction == "-Z")
                                {
                                    newStartElevation = Math.Round(newStartElevation + PipeLength, ConvertMetricImperial.decimalPts_ft);
                                }
                                table.nodeNames.insert(startId, table.nodeNames.findNextFreeNodeName(), 0, dt.Rows.Count > 0 ? newStartElevation : 0);
                            }
                            else
                            {
                                // A fresh end node is created whose elevation moves by the current
                                // pipe's length on vertical runs. Example: end 5, length 2 and +Z
                                // give 7.
                                endId = table.nodeNames.nextFreeId();
                                if (Direction == "+Z")
                                {
                                    newEndElevation = Math.Round(newEndElevation + PipeLength, ConvertMetricImperial.decimalPts_ft);
                                }
                                else if (Direction == "-Z")
                                {
                                    newEndElevation = Math.Round(newEndElevation - PipeLength, ConvertMetricImperial.decimalPts_ft);
                                }
                                table.nodeNames.insert(endId, table.nodeNames.findNextFreeNodeName(), 0, dt.Rows.Count > 0 ? newEndElevation : 0);
                            }
                        }
                    }
                    string sName = "";
                    try
                    {
                        // The schedule name is read in a try because the cursor row may not have a
                        // usable value.
                        if (row != null)
                            sName = ScheduleName;
                    }
                    catch
                    {
                        sName = "";
                    }

                    objCommand.Parameters.Add("start", DbType.Int32).Value = startId;
                    objCommand.Parameters.Add("end", DbType.Int32).Value = endId;
                    // With no template row the pipe is created empty, with schedule "none",
                    // direction +X and vector (1,0,0).
                    objCommand.Parameters.Add("components", DbType.String).Value = row == null ? "" : ComponentStr;
                    objCommand.Parameters.Add("components_ids", DbType.String).Value = row == null ? "" : ComponentIds;
                    objCommand.Parameters.Add("pipe_length", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MtoF(PipeLength);
                    objCommand.Parameters.Add("eql", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MtoF(EQL);
                    objCommand.Parameters.Add("length", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MtoF(Length);
                    objCommand.Parameters.Add("diameter", DbType.Double).Value = row == null ? 0 : Diameter;
                    objCommand.Parameters.Add("start_elevation", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MtoF(newStartElevation);
                    objCommand.Parameters.Add("end_elevation", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MtoF(newEndElevation);
                    objCommand.Parameters.Add("curves", DbType.String).Value = row == null ? "" : Curves;
                    objCommand.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    objCommand.Parameters.Add("cfactor", DbType.Int32).Value = row == null ? 0 : Cfactor;
                    objCommand.Parameters.Add("roughness", DbType.Double).Value = row == null ? 0 : ConvertMetricImperial.MmToInch(Roughness);
                    objCommand.Parameters.Add("schedule_gid", DbType.String).Value = row == null ? "none" : ScheduleGID;
                    objCommand.Parameters.Add("size_id", DbType.Int32).Value = row == null ? 0 : SizeId;
                    objCommand.Parameters.Add("diameter_name", DbType.String).Value = row == null ? "" : DiameterName;
                    objCommand.Parameters.Add("schedule_name", DbType.String).Value = row == null ? "" : sName;
                    objCommand.Parameters.Add("check_valve", DbType.Int32).Value = row == null ? 0 : CheckValve;
                    objCommand.Parameters.Add("direction", DbType.String).Value = row == null ? "+X" : Direction;
                    objCommand.Parameters.Add("X", DbType.Double).Value = row == null ? 1 : X;
                    objCommand.Parameters.Add("Y", DbType.Double).Value = row == null ? 0 : Y;
                    objCommand.Parameters.Add("Z", DbType.Double).Value = row == null ? 0 : Z;
                    objCommand.Parameters.Add("dry_pipe", DbType.Int32).Value = 0;
                    objCommand.ExecuteNonQuery();
                    // The new row's id is used for ordering and in the insert event.
                    var lastId = table.lastInsertedProjectId();

                    // Makes room after a given position. Example: afterDisplayId 5 moves rows from
                    // display id 6 upward by one and gives the new pipe 6.
                    if (afterDisplayId > 0)
                    {
                        var newDisplayId = afterDisplayId + 1;
                        SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id + 1 WHERE display_id >= {newDisplayId} AND id != {lastId}");
                        SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = {newDisplayId} WHERE id = {lastId}");
                    }

                    updateDryPipe();
                    this.changedEvent("insert", lastId);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;

                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, insert error:" + ex.Message);

            }
        }
        /// <summary>
        /// Inserts a pipe with both ends unassigned and zero values at the position after
        /// afterDisplayId. With the default 0 it becomes display id 1 and every other row moves
        /// down by one.
        /// </summary>
        internal void insertBlank(long afterDisplayId = 0)
        {
            try
            {
                var newDisplayId = afterDisplayId + 1;

                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // The statement is run through SqlUtils, so the command created above is never
                    // used.
                    SqlUtils.executeNonQuery("Insert into " + TableName +
                        "( start, end, pipe_length, eql, length, components, diameter,start_elevation,end_elevation, " +
                        "pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name," +
                        "schedule_name, components_ids,check_valve,direction,X,Y,Z,dry_pipe) " +
                        "values (-1,-1,0,0,0,'','',0,0,0,0,0,'','',-1,'','','',0,'+X',1,0,0,0) ");
                    var lastId = table.lastInsertedProjectId();

                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id + 1 WHERE display_id >= {newDisplayId} AND id != {lastId}");
                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = {newDisplayId} WHERE id = {lastId}");
                    changedEvent("blank", lastId);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, insertBlank error:" + ex.Message);

            }
        }

        /// <summary>
        /// Adds a pipe from an existing node to a new end node, taking roughness, C factor and
        /// names from the schedule, and returns the new node id or -1 on failure.
        /// </summary>
        public long insert(long startNodeId, double pipeLength, string scheduleGID, long sizeId,
            string direction, double X, double Y, double Z)
        {
            try
            {
                long EndNodeId = table.nodeNames.nextFreeId();
                string EndNodeName;
                long bIsSprinkler = 0;
                // A start node named with the sprinkler prefix makes the new end node a sprinkler
                // too.
                if (table.nodeNames.getNodeName(startNodeId).StartsWith(configHA.sprinklerPrefix))
                {
                    EndNodeName = table.nodeNames.findNextFreeSprinklerName();
                    bIsSprinkler = 1;
                }
                else
                {
                    EndNodeName = table.nodeNames.findNextFreeNodeName();
                }

                long CFactor_ = 0;
                string ComponentStr_ = "";
                double Roughness_ = 0;
                double Eql_ = 0;
                string scheduleName_ = "";
                // Reads the start node's elevation from the pipes already in memory, which is 0
                // when no loaded pipe touches it.
                double Elevation_ = getElevationOfNode(startNodeId);
                double NewElevation_ = 0;
                // Only vertical runs change elevation. Example: start at 3 with length 2 gives 5
                // for +Z and 1 for -Z.
                if (direction == "+Z")
                    NewElevation_ = Elevation_ + pipeLength;
                else if (direction == "-Z")
                {
                    NewElevation_ = Elevation_ - pipeLength;
                }
                else
                    NewElevation_ = Elevation_;

                // Values are converted to stored units before they are written to the node and
                // pipe tables.
                pipeLength = ConvertMetricImperial.MtoF(pipeLength, true);
                NewElevation_ = ConvertMetricImperial.MtoF(NewElevation_, true);
                Elevation_ = ConvertMetricImperial.MtoF(Elevation_, true);

                table.nodeNames.insert(EndNodeId, EndNodeName, bIsSprinkler, NewElevation_);

                var redoEle = table.projectInformation.ReverseInput == 1 ? -1 : 1;

                table.components.read(scheduleGID);
                scheduleName_ = table.components.Name;
                Roughness_ = ConvertMetricImperial.MmToInch(table.components.Roughness);
                CFactor_ = table.components.CFactor;
                var diameterName = table.sizes.getName(sizeId);

                table.eqlCurve.read(scheduleGID, sizeId);
                // Rows found for this schedule and size decide the EQL value used; otherwise 0 is
                // used.
                if (table.eqlCurve.dt.Rows.Count > 0)
                {
                    Eql_ = table.eqlCurve.Eql;  // for sizeless, it is not 0.
                }
                else
                {
                    Eql_ = 0;
                }

                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "Insert into " + TableName +
                        "( start, end, pipe_length, eql, length, components, diameter,start_elevation,end_elevation, " +
                        " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name," +
                        "schedule_name, components_ids,check_valve,direction,X,Y,Z) " +
                        "values (:start,:end,:pipe_length,:eql,:length,:components,:diameter," +
                        ":start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,:curves," +
                        ":schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve,:direction,:X,:Y,:Z) ";

                    objCommand.CommandText = strSql;
                    objCommand.Parameters.Add("start", DbType.Int32).Value = startNodeId;
                    objCommand.Parameters.Add("end", DbType.Int32).Value = EndNodeId;
                    objCommand.Parameters.Add("components", DbType.String).Value = "";
                    objCommand.Parameters.Add("components_ids", DbType.String).Value = "";
                    objCommand.Parameters.Add("pipe_length", DbType.Double).Value = pipeLength;
                    objCommand.Parameters.Add("eql", DbType.Double).Value = 0;
                    objCommand.Parameters.Add("length", DbType.Double).Value = pipeLength;
                    objCommand.Parameters.Add("diameter", DbType.Double).Value = Eql_;
                    objCommand.Parameters.Add("start_elevation", DbType.Double).Value = Elevation_;
                    objCommand.Parameters.Add("end_elevation", DbType.Double).Value = NewElevation_;
                    objCommand.Parameters.Add("curves", DbType.String).Value = "";
                    objCommand.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    objCommand.Parameters.Add("cfactor", DbType.Int32).Value = CFactor_;
                    objCommand.Parameters.Add("roughness", DbType.Double).Value = Roughness_;
                    objCommand.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    objCommand.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                    objCommand.Parameters.Add("diameter_name", DbType.String).Value = diameterName;
                    objCommand.Parameters.Add("components_ids", DbType.String).Value = "";
                    objCommand.Parameters.Add("schedule_name", DbType.String).Value = scheduleName_;
                    objCommand.Parameters.Add("check_valve", DbType.Int32).Value = 0;
                    objCommand.Parameters.Add("direction", DbType.String).Value = direction;
                    objCommand.Parameters.Add("X", DbType.Double).Value = X;
                    objCommand.Parameters.Add("Y", DbType.Double).Value = Y;
                    objCommand.Parameters.Add("Z", DbType.Double).Value = Z;
                    objCommand.ExecuteNonQuery();
                    var lastId = table.lastInsertedProjectId();
                    updateDryPipe();

                    this.changedEvent("insert", lastId);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;

                }
                // The caller can use the returned end node to chain the next pipe.
                return EndNodeId;
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, insert error:" + ex.Message);

            }
            return -1;
        }

        /// <summary>
        /// Replaces the whole pipes table with generated pipes, numbering display ids from 1, then
        /// reloads and raises one insert event.
        /// </summary>
        public void insertBulkGenerated(List<vCalc.Managers.SimpleDrawPipe> pipes, vCalc.Managers.ProxyPGO pgo)
        {
            // All rows are deleted before the loop, so a failing insert leaves fewer pipes than
            // were passed in.
            deleteAll();

            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                long dispId = 1;
                foreach (var pipe in pipes)
                {
                    try
                    {
                        var endNodeId = pipe.end.node_id;
                        var startNodeId = pipe.start.node_id;
                        double elevationStart = pipe.start.position.Z;
                        double elevationEnd = pipe.end.position.Z;

                        string scheduleGID = pipe.getSchedule();

                        long CFactor_ = 0;
                        string componentStr = "";
                        double Roughness_ = 0;
                        double Eql_ = 0;
                        string scheduleName_ = "";

                        long sizeId = pipe.getSizeId();
                        double pipeLength = pipe.length;
                        double Length_ = pipe.length;
                        string curves = "";
                        long checkValve = 0;
                        string flexGidLen = "";

                        table.components.read(scheduleGID);
                        scheduleName_ = table.components.Name;
                        Roughness_ = table.components.Roughness;
                        CFactor_ = table.components.CFactor;
                        var diameterName = table.sizes.getName(sizeId);
                        table.eqlCurve.read(scheduleGID, sizeId);
                        if (table.eqlCurve.dt.Rows.Count > 0)
                        {
                            Eql_ = table.eqlCurve.Eql;  // for scheduless, it is not 0.
                        }
                        else
                        {
                            Eql_ = 0;
                        }
                        string Direction = pipe.getDirectionString();
                        string ComponentIds = pipe.getComponentIds();

                        Point3D dXYZ = pipe.getDirectionXYZ();

                        // dispId stands in as the pipe id here, because the database row does not
                        // exist yet.
                        recalcValuesForInsert(dispId, ref pipeLength, ref Length_, scheduleGID,
                            ref Eql_, ref Roughness_, ref CFactor_, ref scheduleName_, ComponentIds, ref componentStr, sizeId, out double EQLR_,
                            out double EQL_, ref curves, ref checkValve, flexGidLen);

                        var startSql = "Insert into " + TableName +
                            "( start, end, pipe_length, eql, length, components, diameter,start_elevation,end_elevation, " +
                            " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name," +
                            "schedule_name, components_ids,check_valve,direction,X,Y,Z,display_id) " +
                            "values (:start,:end,:pipe_length,:eql,:length,:components,:diameter," +
                            ":start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,:curves," +
                            ":schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve,:direction," +
                            ":X,:Y,:Z,:display_id) ";
                        objCommand.CommandText = startSql;
                        objCommand.Parameters.Add("start", DbType.Int32).Value = startNodeId;
                        objCommand.Parameters.Add("end", DbType.Int32).Value = endNodeId;
                        objCommand.Parameters.Add("components", DbType.String).Value = componentStr;
                        objCommand.Parameters.Add("pipe_length", DbType.Double).Value = pipeLength;
                        objCommand.Parameters.Add("eql", DbType.Double).Value = EQL_;
                        objCommand.Parameters.Add("length", DbType.Double).Value = Length_;
                        objCommand.Parameters.Add("diameter", DbType.Double).Value = Eql_;
                        objCommand.Parameters.Add("start_elevation", DbType.Double).Value = elevationStart;
                        objCommand.Parameters.Add("end_elevation", DbType.Double).Value = elevationEnd;
                        objCommand.Parameters.Add("curves", DbType.String).Value = curves;
                        objCommand.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                        objCommand.Parameters.Add("cfactor", DbType.Int32).Value = CFactor_;
                        objCommand.Parameters.Add("roughness", DbType.Double).Value = Roughness_;
                        objCommand.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                        objCommand.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                        objCommand.Parameters.Add("diameter_name", DbType.String).Value = diameterName;
                        objCommand.Parameters.Add("components_ids", DbType.String).Value = ComponentIds;
                        objCommand.Parameters.Add("schedule_name", DbType.String).Value = scheduleName_;
                        objCommand.Parameters.Add("check_valve", DbType.Int32).Value = checkValve;
                        objCommand.Parameters.Add("direction", DbType.String).Value = Direction;
                        objCommand.Parameters.Add("X", DbType.Double).Value = dXYZ.X;
                        objCommand.Parameters.Add("Y", DbType.Double).Value = dXYZ.Y;
                        objCommand.Parameters.Add("Z", DbType.Double).Value = dXYZ.Z;
                        objCommand.Parameters.Add("display_id", DbType.Int32).Value = dispId;
                        objCommand.ExecuteNonQuery();

 
                        dispId++;

                        // The progress bar is advanced through its dispatcher after each pipe,
                        // including pipes whose insert failed part way.
                        pgo.pm.form.Dispatcher.Invoke(() =>
                        {
                            pgo.pm.form.progressBar.Value += 1;
                        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
                    }
                    catch (Exception ex)
                    {
                        // A failure is logged and the loop goes on with the next pipe.
                        log.fatal(eApp.vCalc, "Table Pipe, bulk insert error:" + ex.Message);
                    }
                }

            }
            // Only one read and one insert event follow the whole batch, instead of one per pipe.
            updateDryPipe();
            read();
            this.changedEvent("insert", 1);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;



        }

        /// <summary>
        /// Returns the elevation of the first loaded pipe end that uses the node, in display units,
        /// or 0 if none does or its value is null.
        /// </summary>
        public double getElevationOfNode(long node_id)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (dr["start"].GetType() != typeof(DBNull) && (long)dr["start"] == node_id)
                {
                    if ((dr["start_elevation"].GetType() != typeof(DBNull)))
                        return (double)dr["start_elevation"];
                }
                else if (dr["end"].GetType() != typeof(DBNull) && (long)dr["end"] == node_id)
                {
                    if ((dr["end_elevation"].GetType() != typeof(DBNull)))
                        return (double)dr["end_elevation"];
                }
            }

            return 0;

        }

        public void finishedReadingEvent()
        {
            pipeFinishedReadingEvent?.Invoke();
        }

        public void changedEvent(string typ, long idx)
        {
            pipeChangedEvent?.Invoke(typ, idx);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted SQL literal; null passes
        /// through as null.
        /// </summary>
        private static string escapeSql(string value)
        {
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds one parenthesised VALUES tuple with a trailing comma for a multi-row insert that
        /// the caller assembles. Returns "" when the diameter maps to no size.
        /// </summary>
        public string buildSql(int idx, long start, long end, double length, double diameter, double start_elevation, double end_elevation, double elevation,
            string scheuleGuid, string pipe_fittings_gids, string flex_gid_len, string direction, double x, double y, double z)
        {
            // A diameter with no known size skips the pipe; the log names the start argument.
            long sizeId = table.sizes.getSizeIdFromRevitDiameter(diameter);
            if (sizeId == -1)
            {
                log.info(eApp.vCalc, "Ignoring pipe elementId=" + start.ToString());
                return "";
            }
            // The diameter is replaced by the catalogue value for the matched size.
            diameter = table.sizes.getValue(sizeId);
            var diameterName = table.sizes.getName(sizeId);

            double redoEle = table.projectInformation.ReverseInput == 1 ? -1 : 1;
            double PipeLength_ = length;
            double Length_ = 0;
            double EndElev = end_elevation;
            double StartElev = start_elevation;
            double Elevation_ = elevation;
            string pipe_fitting_gids = pipe_fittings_gids;
            string ScheduleGID_ = scheuleGuid;
            double Diameter_ = diameter;

            long sizeId_ = sizeId;
            double Roughness_ = 0;
            long Cfactor_ = 0;
            string Curves_ = "";
            string componentStr_ = "";
            string scheduleName_ = "";
            long CheckValve_ = 0;
            string flex_gid_len_ = flex_gid_len;

            recalcValuesForInsert(idx, ref PipeLength_, ref Length_, ScheduleGID_,
                ref Diameter_, ref Roughness_, ref Cfactor_, ref scheduleName_,
                pipe_fitting_gids, ref componentStr_, sizeId_, out double dEQLR_, out double dEQL_,
                ref Curves_, ref CheckValve_, flex_gid_len_);

            // Every value is quoted, and numbers use the invariant culture so the decimal point
            // stays '.' whatever the user's locale.
            string sql = "('" +

            idx.ToString() + "','" +
            start.ToString() + "','" +
            end.ToString() + "','" +
            Length_.ToString(CultureInfo.InvariantCulture) + "','" +
            Diameter_.ToString(CultureInfo.InvariantCulture) + "','" +
            (Math.Round(Elevation_ * redoEle, ConvertMetricImperial.decimalPts_ft)).ToString(CultureInfo.InvariantCulture) + "','" +
             "0','" +
            Cfactor_.ToString() + "','" +
            Roughness_.ToString(CultureInfo.InvariantCulture) + "','" +
            escapeSql(Curves_) + "','" +
            (Math.Round(length, ConvertMetricImperial.decimalPts_ft)).ToString(CultureInfo.InvariantCulture) + "','" +
            dEQL_.ToString(CultureInfo.InvariantCulture) + "','" +
            sizeId_.ToString() + "','" +
            escapeSql(diameterName) + "','" +
            escapeSql(componentStr_) + "','" +
            escapeSql(pipe_fitting_gids) + "','" +
            escapeSql(scheduleName_) + "','" +
            CheckValve_.ToString() + "','" +
            escapeSql(ScheduleGID_) + "','" +
            escapeSql(flex_gid_len_) + "','" +
            EndElev.ToString(CultureInfo.InvariantCulture) + "','" +
            StartElev.ToString(CultureInfo.InvariantCulture) + "','" +
            escapeSql(direction) + "','" +
            x.ToString(CultureInfo.InvariantCulture) + "','" +
            y.ToString(CultureInfo.InvariantCulture) + "','" +
            z.ToString(CultureInfo.InvariantCulture) + "','" +
            "0','" +
            idx.ToString() + "'),";

            return sql;

        }
        /// <summary>
        /// Runs any SQL text on the project connection; errors are logged, not thrown.
        /// </summary>
        public void executeSql(string strSql)
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    objCommand.CommandText = strSql;
                    objCommand.ExecuteNonQuery();

                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, executeSql error:" + ex.Message);

            }
        }
        /// <summary>
        /// Clears the pipes table; when rows were loaded it also removes the table's
        /// sqlite_sequence entry, so new ids start again from 1.
        /// </summary>
        internal void deleteAll()
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "delete from " + TableName + ";";


                    // reset asuto sequence 
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        strSql += "delete from sqlite_sequence where name ='" + TableName + "';";
                    }
                    objCommand.CommandText = strSql;
                    objCommand.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Delete the specified entry. Calling read at the end breaks the enumeration
        /// </summary>
        public void delete(long idx)
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    objCommand.CommandText = "delete from " + TableName + " where id=:id";
                    objCommand.Parameters.Add("id", DbType.Int32).Value = idx;
                    objCommand.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                throw;
            }
            // No read follows, so dt still holds the deleted row until listeners reload.
            this.changedEvent("delete", idx);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Empties every component, flex, curve and EQL field of the current row and optionally
        /// saves it, keeping the components table's current row unchanged.
        /// </summary>
        internal void clearComponents(bool bSave = true)
        {
            var ocomp = table.components.getRow();

            ComponentIdsNW = "";
            ComponentStr = "";
            FlexGidLenNW = "";
            Curves = "";
            EQL = 0;
            EQLR = 0;
            CheckValve = 0;
            if (bSave)
                save();

            table.components.setRow(ocomp);
        }

        /// <summary>
        /// Every calculation state change reloads results, whatever the new status is.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            readResults();
        }

        /// <summary>
        /// Returns 0 when a supply exists, has a node and at least one pipe starts there; otherwise
        /// it logs the first failing case and returns what messages.log returns.
        /// </summary>
        public long validateSourceNode()
        {
            if (table.supply.dt == null || table.supply.dt.Rows.Count == 0)
            {
                return table.messages.log(Messages.eNumber.eSupplyIsNotDefined, table.supply.TableName, -1, "", "", 0);
            }

            if (table.supply.NodeId <= -1)
            {
                return table.messages.log(Messages.eNumber.eSupplyIsUnassigned, table.supply.TableName, -1, "", "", 0);
            }

            // The supply node must be the start of some pipe.
            var result = SqlUtils.executeScalar("select id from " + TableName + " where start=" + table.supply.NodeId + " Limit 1;");

            if (result == null || (long)result == 0)
            {
                return table.messages.log(Messages.eNumber.eSupplyIsNotAStartNode, table.pipes.TableName, -1, "endNodeName", "", 0);
            }
            return 0;
        }
        /// <summary>
        /// Logs each pipe with an unassigned start, an unassigned end, or equal start and end, and
        /// returns the total count; a pipe can be counted in more than one check.
        /// </summary>
        public int validatePipe()
        {
            int iError = 0;
            var lIds = SqlUtils.read("select id from " + TableName + " where start <0").AsEnumerable()
                .Select(p => p.Field<Int64>(0)).ToList();
            iError += lIds.Count;
            foreach (var id in lIds)
            {
                table.messages.log(Messages.eNumber.eUnassignedNodesStart, TableName, id, "startNodeName", "", 0);
            }
            lIds = SqlUtils.read("select id from " + TableName + " where end <0")
                .AsEnumerable().Select(p => p.Field<Int64>(0)).ToList();
            iError += lIds.Count;
            foreach (var id in lIds)
            {
                table.messages.log(Messages.eNumber.eUnassignedNodesEnd, TableName, id, "endNodeName", "", 0);
            }
            lIds = SqlUtils.read("select id from " + TableName + " where end==start")
                .AsEnumerable().Select(p => p.Field<Int64>(0)).ToList();
            iError += lIds.Count;
            foreach (var id in lIds)
            {
                table.messages.log(Messages.eNumber.eStartEndMustBeDifferent, TableName, id, "startNodeName", "", 0);
            }
            return iError;
        }

        /// <summary>
        /// Stops at the first failing check and returns 1. The no-sprinkler error is logged only
        /// when there are also no fixed flows.
        /// </summary>
        public long validateSprinklers()
        {
            if (table.sprinklers.dt == null || table.sprinklers.dt.Rows.Count == 0)
            {
                if (table.fixedFlows.dt == null || table.fixedFlows.dt.Rows.Count == 0)
                {
                    string msg = string.Format(Messages.MessageText[Messages.eNumber.eNoSprinklersInDesignArea].Msg, table.designAreas.Name);
                    table.messages.log(Messages.eNumber.eNoSprinklersInDesignArea, table.sprinklers.TableName, 0, "", msg, 0);
                    return 1;
                }
            }

            if (table.sprinklers.validate_Unassigned() != 0)
                return 1;

            if (table.sprinklers.validate_Exists() != 0)
                return 1;

            if (table.sprinklers.validate_KFactors() != 0)
                return 1;

            if (table.sprinklers.validate_MinFlow() != 0)
                return 1;

            return 0;
        }

        public string validateDirection()
        {
            return "";
        }
        /// <summary>
        /// Checks each distinct component gid and size used by pipes against the component and EQL
        /// tables. It returns 1 at the first problem and otherwise 0.
        /// </summary>
        public int validateComponents()
        {
            HashSet<string> lError = new HashSet<string>();
            string[] seperators = { configHA.pairSeperator };
            int iError = 0;
            string[] seperator2 = { configHA.qtyIdxSeperator };
            try
            {
                // Grouping by size and id string checks each combination only once.
                DataTable dt = SqlUtils.read("select id,size_id,components_ids,start from " + TableName + " WHERE components_ids != '' group by size_id,components_ids");
                foreach (DataRow rec in dt.Rows)
                {
                    var components = rec["components_ids"].ToString().Split(seperators, StringSplitOptions.RemoveEmptyEntries);
                    long startNodeId = (long)rec["start"];

                    int ndx = 0;
                    foreach (string component in components)
                    {
                        ndx++;
                        string[] uniqIndex = component.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                        if (uniqIndex.Length != 2)
                        {
                            log.warn(eApp.vCalc, string.Format(res.Str("Pipes Id= {0}"), rec["id"].ToString() + " has invalid quantity/guid format. ignoring "));
                            continue;
                        }
                        string gid = uniqIndex[1];
                        long SizeId_ = (long)rec["size_id"];
                        // A gid and size pair that passed is cached, so later pipes with the same
                        // pair skip the queries.
                        string key = gid + ":" + SizeId_;
                        if (!lError.Contains(key))
                        {
                            // get the eql and name

                            var dt2 = SqlUtils.read(" select name,eql,component_type from eqlcurve join components on eqlcurve.component_gid=components.gid where eqlcurve.component_gid='" + escapeSql(gid) + "'");
                            if (dt2.Rows.Count == 0)
                            {
                                string errorString1 = string.Format(Messages.MessageText[Messages.eNumber.eComponentUnknown].Msg, (long)rec["id"], ndx);
                                table.messages.log(Messages.eNumber.eComponentUnknown, TableName, (long)rec["id"], "components", errorString1, startNodeId);
                                return 1;
                            }
                            else
                            {
                                var cType = (Components.eComponentType)((long)dt2.Rows[0]["component_type"]);
                                // For curve, pump and flex-pipe types, continue moves to the next
                                // component, so those pass without a size-specific EQL and are not
                                // cached.
                                switch (cType)
                                {
                                    case (Components.eComponentType.Curve):
                                    case (Components.eComponentType.Pump):
                                    case (Components.eComponentType.FlexPipe):
                                        continue;
                                }
                            }

                            var name = dt2.Rows[0]["name"].ToString();
                            if(!table.sizes.tryGetName(SizeId_, out string szname))
                            {
                                string errorString1 = string.Format(Messages.MessageText[Messages.eNumber.eComponentSizeUnknown].Msg, (long)rec["id"], name, SizeId_);
                                table.messages.log(Messages.eNumber.eComponentSizeUnknown, TableName, (long)rec["id"], "components", errorString1, startNodeId);
                                return 1;
                            }

                            // The component must have an EQL row for this exact size, and its
                            // value must not be 0.
                            dt2 = SqlUtils.read(" select eql from eqlcurve where component_gid='" + escapeSql(gid) + "' and size_id='" + SizeId_.ToString() + "'");
                            if (dt2.Rows.Count == 0)
                            {
                                string errorString1 = string.Format(Messages.MessageText[Messages.eNumber.eComponentNoEql].Msg, (long)rec["id"], name, szname);
                                table.messages.log(Messages.eNumber.eComponentNoEql, TableName, (long)rec["id"], "components", errorString1, startNodeId);
                                return 1;
                            }
                            if ((double)dt2.Rows[0]["eql"] == 0)
                            {
                                string errorString1 = string.Format(Messages.MessageText[Messages.eNumber.eComponentZeroEql].Msg, (long)rec["id"], name, szname);
                                table.messages.log(Messages.eNumber.eComponentZeroEql, TableName, (long)rec["id"], "components", errorString1, startNodeId);
                                return 1;
                            }
                            lError.Add(key);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "validateComponents error:" + ex.Message);

            }
            return iError;

        }

        /// <summary>
        /// Checks each curve gid used by pipes for missing points, a single point or repeated x
        /// values, logging and returning at the first problem; returns 0 otherwise.
        /// </summary>
        public long validateCurves()
        {
            HashSet<string> lError = new HashSet<string>();
            string[] seperators = { "," };
            DataTable dt = SqlUtils.read(" select id,size_id,curves,start from " + TableName + " group by curves");

            foreach (DataRow rec in dt.Rows)
            {
                var curves = rec["curves"].ToString().Split(seperators, StringSplitOptions.RemoveEmptyEntries);
                var szname = table.sizes.getName((long)rec["size_id"]);
                long startNodeId = (long)rec["start"];
                foreach (string curve in curves)
                {
                    string sCurve = curve;
                    // The minus that marks a negative curve is stripped, so both forms are looked
                    // up as the same curve.
                    if (curve[0] == '-')
                    {
                        sCurve = curve.Substring(1);
                    }

                    if (!lError.Contains(sCurve))
                    {

                        DataTable dt2 = SqlUtils.read(
                            "select name,x,y from curves join eqlcurve on curves.eqlcurve_gid=eqlcurve.gid join components on components.gid= eqlcurve.component_gid " +
                            "WHERE eqlcurve_gid='" + escapeSql(sCurve) + "' order by x,y");

                        if (dt2.Rows.Count == 0)
                        {
                            string str = string.Format(Messages.MessageText[Messages.eNumber.eCurveNoPoints].Msg, (long)rec["id"], table.eqlCurve.getName(sCurve), szname);
                            return table.messages.log(Messages.eNumber.eCurveNoPoints, TableName, (long)rec["id"], "components", str, startNodeId);
                        }
                        var name = dt2.Rows[0]["name"].ToString();
                        if (dt2.Rows.Count == 1)
                        {
                            string str = string.Format(Messages.MessageText[Messages.eNumber.eCurveOnePoint].Msg, (long)rec["id"], name, szname);
                            return table.messages.log(Messages.eNumber.eCurveOnePoint, TableName, (long)rec["id"], "components", str, startNodeId);
                        }
                        // check for dup entries
                        for (int ndx = 0; ndx < dt2.Rows.Count - 1; ndx++)
                        {
                            DataRow dri = dt2.Rows[ndx];
                            DataRow drj = dt2.Rows[ndx + 1];

                            // Points are sorted by x, so equal x values sit next to each other and
                            // only neighbours need comparing.
                            double x = (double)dri["x"];
                            if (Math.Abs((double)drj["x"] - x) < 0.000001)
                            {
                                string str = string.Format(Messages.MessageText[Messages.eNumber.eCurveDupPoint].Msg, (long)rec["id"], name, szname);
                                return table.messages.log(Messages.eNumber.eCurveDupPoint, TableName, (long)rec["id"], "components", str, startNodeId);

                            }
                        }
                        lError.Add(sCurve);
                    }


                }
            }

            return 0;
        }

        /// <summary>
        /// Returns the stored start pressure of the first pipe starting at the supply node for the
        /// given design area, or 0 when there is no such value.
        /// </summary>
        public double GetSystemPressure(long designAreaId)
        {
            double systemPressure = 0;

            // Get System Correction Pressure
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText = "select  pipes_results.start_pressure from " + TableName +
                    " left join pipes_results on pipes.id=pipes_results.pipes_id and pipes_results.design_area_id=:design_area_id where pipes.start=:id";
                objCommand.Parameters.Add("id", DbType.Int32).Value = table.supply.NodeId;
                objCommand.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                var retval = objCommand.ExecuteScalar();
                if (retval != null && retval.GetType() != typeof(DBNull))
                {
                    systemPressure = (double)retval;
                }
            }
            return systemPressure;

        }
        /// <summary>
        /// Scans loaded pipes only; a null start or end would fail the cast.
        /// </summary>
        public bool findNode(long nodeId)
        {
            foreach (DataRow dr in dt.Rows)
            {
                if (nodeId == (long)dr["end"] || nodeId == (long)dr["start"])
                    return true;
            }
            return false;
        }

        /// <summary>
        ///  primarily used by reveit exports to jump to an pipe id
        /// </summary>
        /// <param name="id"></param>
        public void setRowId(long id)
        {
            if (pipeRowMap.ContainsKey(id))
            {
                row = pipeRowMap[id];
            }
            else
            {
                // An unknown id selects the first row instead.
                row = dt.Rows[0];
            }
        }
        /// <summary>
        /// Deletes stored results for every design area, not only the current one; the rows in
        /// memory keep their values.
        /// </summary>
        internal void resetResults()
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    objCommand.CommandText = "delete from " + TableNameResults;
                    objCommand.ExecuteNonQuery();
                    changedEvent("deleteresults", 0);
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, TableName + " resetResults() error:" + ex.Message);

            }
        }
        /// <summary>
        /// True when rows are loaded and the current row has a non-null real_flow.
        /// </summary>
        public bool validResults()
        {
            // check set row, results may have not run yet
            try
            {
                if (dt == null)
                    return false;
                if (dt.Rows.Count == 0)
                    return false;
                // Selecting the first row here is a side effect: the cursor stays there
                // afterwards.
                if (row == null)
                    row = dt.Rows[0];
                if (row["real_flow"].GetType() == typeof(DBNull))
                    return false;

            }
            catch
            {
                return false;
            }
            return true;

        }
        /// <summary>
        /// The node counts as flowing when any pipe touching it carries at least 0.01 in magnitude.
        /// </summary>
        internal bool isflowing(long nId)
        {
            // Without results every node counts as not flowing.
            if (!validResults())
            {
                return false;
            }
            foreach (DataRow dr in dt.Rows)
            {
                if (((long)dr["start"] == nId || (long)dr["end"] == nId) && Math.Abs((double)dr["real_flow"]) >= 0.01)
                {
                    return true;
                }
            }
            return false;

        }
        /// <summary>
        /// Saves a new pipe length and total length directly to the database, using the EQL of the
        /// row that setRowId selects; the rows in memory are left unchanged.
        /// </summary>
        internal void changePipeLength(long pipeId, double peakLength)
        {
            try
            {
                setRowId(pipeId);
                utils.saveNow(TableName, pipeId, "pipe_length", ConvertMetricImperial.MtoF(peakLength));
                utils.saveNow(TableName, pipeId, "length", ConvertMetricImperial.MtoF(peakLength + EQL));
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, changePipeLength() error:" + ex.Message);

            }
        }
        /// <summary>
        /// Moves one pipe to a new display position and shifts the rows between the two positions
        /// by one, in the database and in memory. Example: moving 7 to 3 adds 1 to rows 3 through
        /// 6, and moving 3 to 7 subtracts 1 from rows 4 through 7.
        /// </summary>
        private void resequenceDisplayId(long newDisplayId, long currentDisplayId)
        {
            try
            {
                if (newDisplayId == currentDisplayId)
                    return;

                if (newDisplayId < currentDisplayId)
                {
                    // Rows the pipe moves in front of shift down by one; the pipe itself is
                    // excluded because its own row is set last.
                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id + 1 WHERE display_id >= {newDisplayId} AND display_id < {currentDisplayId} AND id != {Id}");
                }
                else
                {
                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id - 1 WHERE display_id > {currentDisplayId} AND display_id <= {newDisplayId} AND id != {Id}");
                }

                SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = {newDisplayId} WHERE id = {Id}");
                updateDisplayIdsInMemory(newDisplayId, currentDisplayId);
                changedEvent("reorder", Id);
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "resequenceDisplayId error:" + ex.Message);
            }
        }

        /// <summary>
        /// Applies the same shift as resequenceDisplayId to dt, so the grid shows the new order
        /// without a reload.
        /// </summary>
        private void updateDisplayIdsInMemory(long newDisplayId, long currentDisplayId)
        {
            if (dt == null || row == null || !dt.Columns.Contains("display_id"))
                return;

            // Decided before any value changes, so the sort is only reapplied when the view was
            // unsorted or already sorted by display_id.
            var shouldSort = shouldSortByDisplayId();

            foreach (DataRow dr in dt.Rows)
            {
                if ((long)dr["id"] == Id)
                {
                    dr["display_id"] = newDisplayId;
                    continue;
                }

                var currentRowDisplayId = (long)dr["display_id"];
                if (newDisplayId < currentDisplayId)
                {
                    if (currentRowDisplayId >= newDisplayId && currentRowDisplayId < currentDisplayId)
                        dr["display_id"] = currentRowDisplayId + 1;
                }
                else if (currentRowDisplayId > currentDisplayId && currentRowDisplayId <= newDisplayId)
                {
                    dr["display_id"] = currentRowDisplayId - 1;
                }
            }

            if (shouldSort)
                dt.DefaultView.Sort = "display_id ASC";
        }

        /// <summary>
        /// Brackets, case and spaces are ignored. Example: "[display_id] ASC" counts, while
        /// "display_id DESC" does not.
        /// </summary>
        private bool shouldSortByDisplayId()
        {
            if (dt?.DefaultView == null)
                return false;

            var sort = dt.DefaultView.Sort;
            if (string.IsNullOrWhiteSpace(sort))
                return true;

            sort = sort.Replace("[", string.Empty).Replace("]", string.Empty).Trim().ToLowerInvariant();
            return sort == "display_id"
                || sort == "display_id asc";
        }

        /// <summary>
        /// Saves one end elevation, copies it to the node table and to every pipe end on that node,
        /// then reselects the original row.
        /// </summary>
        private void saveElevation(bool changeStart, double newElevation)
        {
            var lastRowPipeId = Id;

            utils.saveNow(TableName, Id, changeStart ? "start_elevation" : "end_elevation", ConvertMetricImperial.MtoF(newElevation, true)); // update pipe table

            // The row already holds the new value, since write set it before calling here.
            double fpElev = (double)row["start_elevation"];
            double fpEndElev = (double)row["end_elevation"];
            long nodeId = changeStart ? (long)row["start"] : (long)row["end"];
            double ele = changeStart ? fpElev : fpEndElev;


            // Positions the node-name table on this node so its Elevation setter changes the right
            // node.
            table.nodeNames.setRow(nodeId);
            table.nodeNames.Elevation = ele;

            // update any pipes that also use this node
            foreach (DataRow dr in dt.Rows)
            {
                string fld = "";
                // A pipe whose start and end are the same node gets only its start elevation
                // updated.
                if ((long)dr["start"] == nodeId)
                    fld = "start_elevation";
                else if ((long)dr["end"] == nodeId)
                    fld = "end_elevation";

                if (fld != "")
                {
                    var pipeId = (long)dr["id"];
                    dr[fld] = ele;
                    utils.saveNow(TableName, pipeId, fld, ConvertMetricImperial.MtoF(ele, true)); // update pipe table
                }
            }

            // setRowId is needed because the loop above does not move the cursor but the caller's
            // row must stay current.
            setRowId(lastRowPipeId);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;

            changedEvent("update", 0);
        }

        /// <summary>
        /// Sets the elevation of every loaded pipe end on a node, in memory and in the database,
        /// without touching the node table.
        /// </summary>
        public void setElevation(long node, double elevation)
        {
            foreach (DataRow dr in dt.Rows)
            {
                string fld = "";
                if ((long)dr["start"] == node)
                    fld = "start_elevation";
                else if ((long)dr["end"] == node)
                    fld = "end_elevation";

                if (fld != "")
                {
                    var pipeId = (long)dr["id"];
                    dr[fld] = elevation;
                    utils.saveNow(TableName, pipeId, fld, ConvertMetricImperial.MtoF(elevation, true)); // update pipe table
                }
            }
            changedEvent("update", 0);
        }

        /// <summary>
        /// Detaches a node from every pipe in the database and zeroes the elevations of pipe ends
        /// on it; dt keeps the old node ids until the next read.
        /// </summary>
        internal void setNodeUnAssigned(long node)
        {
            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // Both UPDATE statements run in one command and share the same parameters.
                    string strSql = "Update " + TableName + " set start =:unassignedNodeNumber where start =:node;";
                    strSql += "Update " + TableName + " set end =:unassignedNodeNumber where end =:node";

                    objCommand.CommandText = strSql;

                    objCommand.Parameters.Add("node", DbType.Int64).Value = node;
                    objCommand.Parameters.Add("unassignedNodeNumber", DbType.Int32).Value = -1;
                    objCommand.ExecuteNonQuery();
                    setElevation(node, 0);
                    changedEvent("update", 0);
                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "Table Pipe, setNodeUnAssigned error:" + ex.Message);

            }
        }


        /// <summary>
        /// Returns the diameter names of all pipes starting at a node, each prefixed by " x ".
        /// Example: two such pipes give " x A x B".
        /// </summary>
        public string getFittingSize(long endId)
        {
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText = "select * from " + TableName + " where start=:node ";
                objCommand.Parameters.Add("node", DbType.Int32).Value = endId;
                SQLiteDataReader reader = objCommand.ExecuteReader();
                DataTable dt = new DataTable();
                dt.Load(reader);
                string sRetVal = "";
                foreach (DataRow dr in dt.Rows)
                {
                    sRetVal += " x " + (string)dr["diameter_name"];
                }
                return sRetVal;

            }
        }

        /// <summary>
        /// Copies each pipe's dry_pipe flag from its schedule component; a pipe whose schedule has
        /// no component gets null.
        /// </summary>
        public void updateDryPipe()
        {
            string updatestr = "update pipes set dry_pipe = " +
                               "(select dry_pipe from components where components.gid = pipes.schedule_gid)";
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    objCommand.CommandText = updatestr;
                    objCommand.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    log.fatal(eApp.vCalc, "Update dry pipe column : " + ex.Message);

                }
            }
        }

        /// <summary>
        /// Returns the stored flow of the first result row whose pipe starts at the given id, or 0
        /// when there is none or the query fails.
        /// </summary>
        internal double flowAddedThisStep(long pipeId)
        {
            try
            {

                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    objCommand.CommandText = "select real_flow,start from pipes_results left join pipes on pipes.id = pipes_results.pipes_id where start =:node";
                    objCommand.Parameters.Add("node", DbType.Int32).Value = pipeId;
                    SQLiteDataReader reader = objCommand.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    return (double)dt.Rows[0][0];
                }
            }
            catch
            {
                return 0;
            }

        }

        /// <summary>
        /// Adds each distinct component gid, curve key and flex gid used by loaded pipes to the
        /// given lists, without adding entries already there.
        /// </summary>
        internal void getComponents(ref List<string> componentGids, ref List<string> curveGids, ref List<string> flexGids)
        {
            string[] seperators = { configHA.pairSeperator };
            string[] seperator2 = { configHA.qtyIdxSeperator };
            foreach (DataRow dr in dt.Rows)
            {
                var components = dr["components_ids"].ToString().Split(seperators, StringSplitOptions.RemoveEmptyEntries);
                var flexGidLen = dr["flex_gid_len"].ToString().Split(seperators, StringSplitOptions.RemoveEmptyEntries);

                foreach (string component in components)
                {
                    string[] uniqIndex = component.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                    if (uniqIndex.Length != 2)
                    {
                        log.warn(eApp.vCalc, string.Format(res.Str("Pipes Id= {0}"), dr["id"].ToString() + " has invalid quantity/guid format. ignoring "));
                        continue;
                    }
                    string gid = uniqIndex[1];
                    table.components.read(gid);
                    // Types 0 and 3 add nothing. Negative curves are keyed with size 0 and plain
                    // curves with the pipe's size, matching how setVals looks up their curve gids.
                    if (table.components.ComponentType != 0 &&
                        table.components.ComponentType != 3)
                        if (table.components.ComponentType == 4) // negative curve
                        {
                            var glen = "0" + configHA.qtyIdxSeperator + gid;
                            if (!curveGids.Contains(glen))
                                curveGids.Add(glen);
                        }
                        else if (table.components.ComponentType == 2) // curve
                        {
                            var glen = ((long)dr["size_id"]).ToString() + configHA.qtyIdxSeperator + gid;
                            if (!curveGids.Contains(glen))
                                curveGids.Add(glen);
                        }
                        else if (table.components.ComponentType == 1 // component
                              || table.components.ComponentType == 5) // length
                        {
                            if (!componentGids.Contains(gid))
                                componentGids.Add(gid);
                        }
                }

                foreach (string gid in flexGidLen)
                {
                    string[] glen = gid.Split(seperator2, StringSplitOptions.RemoveEmptyEntries);
                    if (glen.Length != 2)
                    {
                        log.warn(eApp.vCalc, string.Format(res.Str("Pipes Id= {0}"), dr["id"].ToString() + " has invalid flex quantity/guid format. ignoring "));
                        continue;
                    }
                    // The first part of a flex entry is its gid, which is what gets collected.
                    string lenGid = glen[0];
                    table.components.read(lenGid);
                    if (!flexGids.Contains(lenGid))
                        flexGids.Add(lenGid);
                }
            }
        }
        /// <summary>
        /// Counts pump pipes whose rounded flow differs from the rounded total absolute flow of
        /// pipes starting at src nodes in the same design area.
        /// </summary>
        public long DivergentPumpFlowCount(long designAreaId)
        {
            long iRetVal = 0;
            // Get System Correction Pressure
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText =
                    $@"SELECT COUNT(*) 
                                            FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            AND ROUND(real_flow,2) != (SELECT ROUND(SUM(ABS(real_flow)),2) 
                                                                        FROM pipes_results 
                                                                        JOIN pipes ON pipes.id = pipes_results.pipes_id 
                                                                        JOIN src ON src.node = pipes.start 
                                                                        WHERE design_area_id = :design_area_id);";
                objCommand.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                var retval = objCommand.ExecuteScalar();
                if (retval.GetType() != typeof(DBNull) && retval != null)
                {
                    iRetVal = (long)retval;
                }
            }
            return iRetVal;
        }

        /// <summary>
        /// Counts distinct flows, rounded to two places, among pipes with a positive pump effect in
        /// the design area.
        /// </summary>
        public long DistictPumpFlowCount(long designAreaId)
        {
            long iRetVal = 0;
            // Get System Correction Pressure
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText = 
                    $@"SELECT COUNT(*) FROM 
                                            (SELECT * FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            GROUP BY ROUND(real_flow,2)
                                            )";
                objCommand.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                var retval = objCommand.ExecuteScalar();
                if (retval.GetType() != typeof(DBNull) && retval != null)
                {
                    iRetVal = (long)retval;
                }
                return iRetVal;
            }
        }
        /// <summary>
        /// Counts how often each negative-curve gid appears on pipes with a positive pump effect.
        /// Example: curves "A,-P,-P" give {P: 2}; design area 0 returns an empty map.
        /// </summary>
        public Dictionary<string, int> GetPumps(long designAreaId)
        {
            Dictionary<string, int> retval = new Dictionary<string, int>();
            if (designAreaId == 0)
            {
                return retval;
            }

            DataTable dt = new DataTable();
            using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                objCommand.CommandText =
                    $@"SELECT p.curves FROM pipes_results pr
                                JOIN pipes p ON p.id = pr.pipes_id
                                WHERE pr.design_area_id = :design_area_id
                                AND pr.pump_effect > 0";
                objCommand.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                SQLiteDataReader reader = objCommand.ExecuteReader();
                dt.Load(reader);
                if (dt.Rows.Count == 0)
                {
                    return retval;
                }

                foreach (DataRow dr in dt.Rows)
                {
                    char[] dm = { ',' };
                    string[] curves = ((string)dr["curves"]).Split(dm, StringSplitOptions.None);
                    foreach (string curve in curves)
                    {
                        if (!curve.StartsWith("-"))
                        {
                            continue;
                        }
                        string sCurve = curve.Remove(0, 1);
                        if (retval.ContainsKey(sCurve))
                        {
                            retval[sCurve]++;
                        }
                        else
                        {
                            retval[sCurve] = 1;
                        }
                    }
                }
            }
            return retval;
        }

        /// <summary>
        /// Recalculates and saves every loaded row whose component ids, flex entries or schedule
        /// contain the gid, then restores the cursor.
        /// </summary>
        public void reCalcAll(string gid)
        {
            if (dt == null)
                return;

            // Gids shorter than five characters are rejected, since a short string would match far
            // too many rows by substring.
            if (gid == null || gid.Length < 5)
            {
                log.fatal(eApp.vCalc, "reCalcAll gid invalid");
                return;
            }
            var lastRow = row;
            bool bCalc = false;

            // Automatic calculations are held off during the loop and restored afterwards, so each
            // saved row does not trigger a run.
            var pmode = hydraulicCalculation.disableCalcs;
            hydraulicCalculation.disableCalcs = true;


            foreach (DataRow dr in dt.Rows)
            {
                setRow(dr);
                // A substring match, so a gid contained in a longer one also matches.
                if (ComponentIds.Contains(gid) || FlexGidLen.Contains(gid) || ScheduleGID.Contains(gid))
                {
                    table.pipes.recalcValuesCurrentRow();
                    bCalc = true;
                }
            }
            row = lastRow;

            hydraulicCalculation.disableCalcs = pmode;

            if (bCalc)
                hydraulicCalculation.calcState = eCalcStatus.outofDate;

        }

        /// <summary>
        /// events
        /// </summary>
        private void EQLCurve_eqlChangedEvent(string actionName, string gid)
        {
            // Every action listed leads to the same recalculation; other actions are ignored.
            if (actionName == "delete" || actionName == "update")
            {
                table.pipes.reCalcAll(gid);
            }
            else if (actionName == "deleteSize" || actionName == "insertSize")
            {
                table.pipes.reCalcAll(gid);
            }

        }

        private void Curves_curvesChangedEvent(string actionName, string gid)
        {
            // Any curve change recalculates pipes that use the gid.
            table.pipes.reCalcAll(gid);
        }
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            // A changed pipe schedule reloads schedule data for the rows using it before
            // recalculating them; any other action recalculates by substring match through
            // reCalcAll.
            if (actionName == "pipeChanged")
            {
                // component no longer available
                var lastRow = row;

                bool bCalc = false;
                var pmode = hydraulicCalculation.disableCalcs;
                hydraulicCalculation.disableCalcs = true;
                foreach (DataRow dr in dt.Rows)
                {
                    setRow(dr);
                    if (gid == ScheduleGID)
                    {
                        table.pipes.getScheduleInfo(gid, SizeId, out double dDiameter, out double dRoughness, out long lCfactor, out string scheduleName);
                        Diameter = dDiameter;
                        Roughness = dRoughness;
                        Cfactor = lCfactor;
                        ScheduleName = scheduleName;
                        save();
                        bCalc = true;
                        table.pipes.recalcValuesCurrentRow();
                    }
                }
                row = lastRow;

                hydraulicCalculation.disableCalcs = pmode;

                if (bCalc)
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;

            }
            else
            {
                table.pipes.reCalcAll(gid);
            }



        }


        /// <summary>
        /// Removes a component from every pipe whose id string contains the gid, setting its
        /// quantity to 0 in absolute mode so setQtyIdx drops the entry, recalculates and saves.
        /// </summary>
        internal void deleteComponent(string gid_)
        {

            try
            {
                using (var objCommand = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    // LIKE with '%' on both sides matches the gid anywhere in the string.
                    string strSql = "select id from pipes where components_ids LIKE '%' || :gid || '%';";
                    objCommand.CommandText = strSql;
                    objCommand.Parameters.Add("gid", DbType.String).Value = gid_;
                    SQLiteDataReader reader = objCommand.ExecuteReader();
                    DataTable dt = new DataTable();
                    dt.Load(reader);

                    var lIdxs = dt.AsEnumerable().Select(p => p.Field<long>("id")).ToList();
                    foreach (var id in lIdxs)
                    {
                        table.pipes.setRow(id);
                        table.pipes.setQtyIdx(0, gid_, true, true);
                    }


                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "deleteComponent :" + ex.Message);
            }
        }

        /// <summary>
        /// Static, so the zoom request needs no instance.
        /// </summary>
        internal static void LookAtPipe(long id)
        {
            pipeZoomEvent?.Invoke(id);
        }

        /// <summary>
        /// Reverses pipes in the database, either all of them or only those with clearly negative
        /// flow, then reloads and reselects the previous pipe.
        /// </summary>
        internal void flipColumns(bool skipPositiveFlows)
        {
            var lastRowPipeId = Id;
            res.waitCursor();
            try
            {
                foreach (DataRow dr in dt.Rows)
                {
                    if (skipPositiveFlows)
                    {
                        try
                        {
                            // Flows at or above -0.001 count as positive; a null flow fails the
                            // cast and that row is skipped.
                            if ((double)dr["real_flow"] >= 0 - 0.001)
                                continue;
                        }
                        catch
                        {
                            continue;
                        }
                    }


                    flipRow(dr);

                }
            }
            catch (Exception ex)
            {
                log.fatal(eApp.vCalc, "flipColumns :" + ex.Message);
            }

            // flipRow writes only to the database, so dt is reloaded once after the loop.
            read();
            setRow(lastRowPipeId);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
            res.normalCursor(false);
        }
        /// <summary>
        /// Swaps the start and end nodes and elevations of one pipe and reverses its direction,
        /// saving straight to the database. Example: +Z becomes -Z with vector (0,0,-1).
        /// </summary>
        public void flipRow(DataRow row, bool emitAndRead = false)
        {
            try
            {
                long pipeId = (long)row["id"];
                long start = (long)row["start"];
                long end = (long)row["end"];
                var direction = (string)row["direction"];
                double start_elevation = (double)row["start_elevation"];
                double end_elevation = (double)row["end_elevation"];
                direction = getOppositeDirection(direction);
                // A code outside the six known ones keeps its text, and its stored vector is
                // negated instead.
                if (direction != "")
                {
                    utils.saveNow(TableName, pipeId, "direction", direction);
                    utils.saveNow(TableName, pipeId, "x", dDirection[direction].X);
                    utils.saveNow(TableName, pipeId, "y", dDirection[direction].Y);
                    utils.saveNow(TableName, pipeId, "z", dDirection[direction].Z);
                }
                else
                {
                    utils.saveNow(TableName, pipeId, "x", (double)row["x"] * -1);
                    utils.saveNow(TableName, pipeId, "y", (double)row["y"] * -1);
                    utils.saveNow(TableName, pipeId, "z", (double)row["z"] * -1);
                }
                utils.saveNow(TableName, pipeId, "start", end);
                utils.saveNow(TableName, pipeId, "end", start);
                // Elevations are converted with MtoF because the row holds display units.
                utils.saveNow(TableName, pipeId, "start_elevation", ConvertMetricImperial.MtoF(end_elevation, true));
                utils.saveNow(TableName, pipeId, "end_elevation", ConvertMetricImperial.MtoF(start_elevation, true));
            }
            catch (Exception ex)
            {
                log.info(eApp.vCalc, "flipColumns row failure:" + ex.Message);
            }

            // dt is stale until read() runs, so callers that flip a single row pass emitAndRead as
            // true.
            if (emitAndRead)
            {
                read();
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
        }

        /// <summary>
        /// Returns the opposite of one of the six axis codes, or "" for any other value.
        /// </summary>
        private static string getOppositeDirection(string dir)
        {
            if (dir == "+X")
                return "-X";
            if (dir == "-X")
                return "+X";
            if (dir == "+Y")
                return "-Y";
            if (dir == "-Y")
                return "+Y";
            if(dir == "+Z")
                return "-Z";
            if (dir == "-Z")
                return "+Z";
            return "";
        }
    }

}
