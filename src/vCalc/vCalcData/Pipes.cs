/*
 * Keeps the project's pipe table in memory as a DataTable loaded from SQLite and exposes one
 * current row through typed properties. read() loads every pipe with its node names, size names
 * and schedule name joined in. convert() then builds pipeRowMap and, when the project is not
 * imperial, switches the stored feet, inches, gpm and psi values to metric; readResults() overlays
 * the calculation results of the current design area. Edits go three ways: plain or NW setters
 * change only memory, write() dispatches per column and persists, and writeNow()/save() store at
 * once. Most methods move the shared current row, so callers must select a row before using the
 * properties.
 */
using RevitCmdNameSpace;
using configNameSpace;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Linq;
using System.Windows;
using System.Windows.Media.Media3D;
using BelsaVia;
using vCalc;
using vCalc.Calculations;
using vCalc.helpers;
using vCalc.Managers;
using vCalcData;
using FenmeRia;

namespace vCalcData
{
    /// <summary>
    /// Every instance property reads or writes the private current row, so they throw while no row
    /// is selected. Static events report changes, finished reads and zoom requests to listeners.
    /// </summary>
    public class Pipes
    {
        /// <summary>
        /// The current row. setRow, setRowId, convert, reCalcAll and several handlers move it;
        /// convert leaves it on the last loaded row unless read() restores the previous id.
        /// </summary>
        private DataRow row;
        /// <summary>
        /// Display table built by read(). It is set to null when the project closes, which is why
        /// several methods check it before looping.
        /// </summary>
        public DataTable dt;
        /// <summary>
        /// Result rows of the current design area, reloaded on each readResults() call.
        /// </summary>
        public DataTable dtResults;
        /// <summary>
        /// Maps a pipe id to its DataRow in dt. read() replaces it and convert() fills it, so ids
        /// from the database resolve to rows without scanning the table.
        /// </summary>
        public Dictionary<long, DataRow> pipeRowMap;
        /// <summary>
        /// Re-entrancy guard for read(). It is set before the query and cleared after convert(), so
        /// a nested read() returns 0 without reloading.
        /// </summary>
        private bool bInRead;
        public readonly string TableName = "pipes";
        /// <summary>
        /// Name of the per-design-area results table, used by readResults and resetResults.
        /// </summary>
        private readonly string TableNameResults = "pipes_results";

        /// <summary>
        /// Unit vectors for the six axis labels. flipRow uses them to write the X, Y and Z columns
        /// that match the reversed label, for example "+Z" becomes "-Z" with (0, 0, -1).
        /// </summary>
        public static Dictionary<string, XYZ> dDirection = new Dictionary<string, XYZ> {
            {"+X", new XYZ("+X",1 ,0,0) },
            {"-X", new XYZ("-X",-1,0,0) },
            {"+Y", new XYZ("+Y",0 ,1,0) },
            {"-Y", new XYZ("-Y",0,-1,0) },
            {"+Z", new XYZ("+Z",0 ,0,1) },
            {"-Z", new XYZ("-Z",0,0,-1) } };

        public static Dictionary<string, string> kvpDirection = new Dictionary<string, string>
        {
            {"+X", "+X" },
            {"-X", "-X" },
            {"+Y", "+Y" },
            {"-Y", "-Y" },
            {"+Z", "+Z" },
            {"-Z", "-Z" },
        };

        /// <summary>
        /// Small holder pairing an axis label with its vector components.
        /// </summary>
        public class XYZ
        {
            public XYZ(string strDirection, double x, double y, double z)
            {
                this.Direction = strDirection;
                this.X = x;
                this.Y = y;
                this.Z = z;
            }
            public string Direction { get; set; }
            public double X { get; set; }
            public double Y { get; set; }
            public double Z { get; set; }
        }
        /// <summary>
        /// When true, save() returns before ending the edit, writing the row or marking the
        /// calculation out of date.
        /// </summary>
        private static bool isDefferedSave { get; set; } = false;

        public long Id
        {
            // The cast throws when no row is selected or the value is DBNull, which is why read()
            // wraps its use in a try block.
            get { return (long)row["id"]; }
        }
        public long DisplayId
        {
            get { return (long)row["display_id"]; }
            // Goes through write(), which moves the other pipes' display ids around the new
            // position.
            set { write("display_id", value); }
        }
        /// <summary>
        /// Setting the id through write() saves the column, creates a new node-name entry under the
        /// next free name for that id and raises an update event.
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
        /// Plain assignment, so it changes only the display. Renaming a node with
        /// write("startNodeName", ...) runs changeNodeName instead.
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
        public double PipeLength
        {
            get { return (double)row["pipe_length"]; }
            set { row["pipe_length"] = value; }
        }
        /// <summary>
        /// Same column as PipeLength, but the setter goes through write(). There a negative value
        /// is rejected, length is recomputed as pipe length plus EQL, both are saved in feet and
        /// the calculation is marked out of date.
        /// </summary>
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
        /// EQLR, EQL and Length round to ConvertMetricImperial.decimalPts_ft digits on every set,
        /// so a value read back can differ slightly from the one assigned.
        /// </summary>
        public double EQLR
        {
            get { return (double)row["eqlraw"]; }
            set { row["eqlraw"] = Math.Round((double)value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double EQL
        {
            get { return (double)row["eql"]; }
            set { row["eql"] = Math.Round((double)value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double Length
        {
            get { return (double)row["length"]; }
            set { row["length"] = Math.Round((double)value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double Diameter
        {
            get { return (double)row["diameter"]; }
            set { row["diameter"] = value; }
        }
        /// <summary>
        /// writeNow stores only this column at once. EQL is not recomputed and the calculation
        /// state is left as it is.
        /// </summary>
        public double DiameterW
        {
            get { return (double)row["diameter"]; }
            set { writeNow("diameter", value); }
        }
        /// <summary>
        /// Rounds, then calls write(), which runs saveElevation so that every pipe sharing the
        /// start node gets the same elevation.
        /// </summary>
        public double StartElevation
        {
            get { return (double)row["start_elevation"]; }
            set { write("start_elevation", Math.Round((double)value, ConvertMetricImperial.decimalPts_ft)); }
        }
        public double EndElevation
        {
            get { return (double)row["end_elevation"]; }
            set { write("end_elevation", Math.Round((double)value, ConvertMetricImperial.decimalPts_ft)); }
        }
        /// <summary>
        /// End minus start, negated when the project uses reverse input. Example: start 10 and end
        /// 13 give 3, or -3 when ReverseInput is 1.
        /// </summary>
        public double Elevation
        {
            get { return ((table.projectInformation.ReverseInput == 1) ? -1 : 1) * (EndElevation - StartElevation); }
        }

        /// <summary>
        /// Memory-only setters used by convert() so that unit conversion on load does not run
        /// saveElevation and write to the database.
        /// </summary>
        public double StartElevationNW
        {
            get { return (double)row["start_elevation"]; }
            set { row["start_elevation"] = Math.Round((double)value, ConvertMetricImperial.decimalPts_ft); }
        }
        public double EndElevationNW
        {
            get { return (double)row["end_elevation"]; }
            set { row["end_elevation"] = Math.Round((double)value, ConvertMetricImperial.decimalPts_ft); }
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
        public string ComponentStr
        {
            get { return (string)row["components"]; }
            set { row["components"] = value; }
        }
        /// <summary>
        /// write2 stores the value and saves the whole row through save(). ComponentIdsNW changes
        /// memory only, and write() itself returns on this column without saving.
        /// </summary>
        public string ComponentIds
        {
            get { return (string)row["components_ids"]; }
            set { write2("components_ids", value); }
        }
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
        /// writeNow persists the flex entries at once. FlexGidLenNW below only changes memory, as
        /// clearComponents needs before an optional save.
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
        /// Read-only; the value is never written through this class.
        /// </summary>
        public long DesignAreaId
        {
            get { return (long)row["design_area_id"]; }
        }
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
        /// Read-only here; clearResults and readResults set the column directly.
        /// </summary>
        public double dw_f
        {
            get { return (double)row["dw_f"]; }
        }

        /// <summary>
        /// Raised through changedEvent with the actions "update", "insert", "blank", "delete",
        /// "reorder" or "deleteresults" and the pipe id involved; 0 is used when several rows
        /// changed.
        /// </summary>
        public static event pipeChangedEventDelegate pipeChangedEvent;
        public delegate void pipeChangedEventDelegate(string actionName, long id);

        /// <summary>
        /// Raised when read() or readResults() finishes, including when readResults() returns early
        /// because there are no design areas.
        /// </summary>
        public static event pipeFinishedReadingEventDelegate pipeFinishedReadingEvent;
        public delegate void pipeFinishedReadingEventDelegate();

        /// <summary>
        /// Raised by LookAtPipe with the pipe id to bring into view.
        /// </summary>
        public static event zoomToPipeDelegate pipeZoomEvent;
        public delegate void zoomToPipeDelegate(long pipeID);

        /// <summary>
        /// Subscribes this instance to static events of other classes. Those subscriptions keep the
        /// instance alive and active for as long as the events exist.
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
        /// On close the table is dropped so later calls see a null dt. Any other project action
        /// reloads it.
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
        /// A unit-system change reloads from the database so that convert() runs again against the
        /// new setting.
        /// </summary>
        private void Pipes_massSystemChangedEvent(long newMassSystem)
        {
            read();
        }
        /// <summary>
        /// Returns one "start-end" key per pipe with flow, for example "4-7" for a pipe from node 4
        /// to node 7. The flow threshold comes from readFlowingNodes.
        /// </summary>
        public HashSet<string> getFlowingSections()
        {
            DataTable flowingNodes = table.pipes.readFlowingNodes();
            HashSet<string> srcTargetSections = new HashSet<string>();

            foreach (DataRow row_ in flowingNodes.Rows)
            {
                long start = (long)row_["start"];
                long end = (long)row_["end"];
                srcTargetSections.Add(start.ToString() + "-" + end.ToString());
            }
            return srcTargetSections;
        }
        /// <summary>
        /// Central per-column writer. It stores the new value first, then the switch persists it
        /// and runs that column's side effects. object.Equals on boxed values also compares types,
        /// so a boxed int 5 does not equal a stored long 5 and the write goes ahead.
        /// </summary>
        public void write(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }

            // The old value is kept because display_id resequencing needs both positions.
            object oldVal = row[index];
            row[index] = newVal;
            switch (index)
            {
                // Only kept in memory here; write2 is the path that saves it.
                case "components_ids":
                    return;

                // The row's own node id and elevation go to changeNodeName, which decides whether
                // to rename the node or rebind to an existing one.
                case "startNodeName":
                    changeNodeName(Id, "start", StartId, StartElevation, (string)newVal);
                    return;

                case "endNodeName":
                    changeNodeName(Id, "end", EndId, EndElevation, (string)newVal);
                    return;

                // A negative length is replaced in memory by its absolute value and reported, and
                // the method returns without saving. Example: -5 shows as 5 but is not written and
                // length is not recomputed.
                case "pipe_length":
                    if ((double)PipeLength < 0)
                    {
                        PipeLength = Math.Abs(PipeLength);
                        MsgBox.Show(ZenbeRel.res.Str("Pipe length cannot be negative."), System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                        return;
                    }
                    // Total length is pipe length plus EQL, rounded. Example: 10 plus 2.5 gives
                    // 12.5, and both 10 and 12.5 are then saved converted to feet.
                    double totalLength = Math.Round((double)PipeLength + (double)EQL, ConvertMetricImperial.decimalPts_ft);
                    row["length"] = totalLength;

                    ConvertMetricImperial.MtoF(PipeLength, false);
                    utils.saveNow(TableName, Id, "pipe_length", ConvertMetricImperial.MtoF(PipeLength, false));
                    utils.saveNow(TableName, Id, "length", ConvertMetricImperial.MtoF(totalLength, false));
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    return;

                // Both elevation cases call saveElevation; the flag is true only for the start
                // column, which chooses the node to propagate.
                case "start_elevation":
                    saveElevation(index == "start_elevation", (double)row[index]);
                    return;

                case "end_elevation":
                    saveElevation(index == "start_elevation", (double)row[index]);
                    return;

                // Only a value that parses as a long moves the other rows; the value has already
                // been stored in the row above.
                case "display_id":
                    if (!long.TryParse(newVal.ToString(), out long newDisplayId))
                        return;

                    resequenceDisplayId(newDisplayId, (long)oldVal);
                    return;

                // Assigning a node id saves it and registers a fresh node name for that id with
                // zero elevation. The new name is copied into the matching name column, for
                // example startNodeName for "start".
                case "start":
                case "end":
                    utils.saveNow(TableName, Id, index, (long)newVal);
                    string strName = table.nodeNames.findNextFreeNodeName();
                    table.nodeNames.insert((long)newVal, strName, 0, 0);
                    row[index + "NodeName"] = strName;
                    changedEvent("update", Id);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                    return;

                // Every other column is saved with the full-row UPDATE in save().
                default:
                    save();
                    return;
            }
        }
        /// <summary>
        /// Stores and saves the whole row, without the per-column handling of write().
        /// </summary>
        public void write2(string index, object newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            row[index] = newVal;
            save();
            return;
        }
        /// <summary>
        /// Handles a node rename for either end; column is "start" or "end" even though the
        /// parameters are named for the start. Three cases: an unassigned end (negative id) adopts
        /// an existing node of that name or a new id; an assigned end whose new name already exists
        /// is rebound to that node; otherwise the node keeps its id and is renamed in place.
        /// </summary>
        private void changeNodeName(long id, string column, long startId, double startElevation, string newVal)
        {
            long newId;
            long oldStartId = startId;
            double newEle = startElevation;

            string columnElevation = column + "_elevation";

            // Unassigned end. If nodeNames already has the name, its node id and elevation are
            // taken; otherwise the next free id is used with the pipe's current elevation.
            if (oldStartId < 0)
            {
                if (table.nodeNames.setRow(newVal))
                {
                    newEle = table.nodeNames.Elevation;
                    newId = table.nodeNames.Node;
                }
                else
                    newId = table.nodeNames.nextFreeId();

                // update() returns the node id used. That id and the elevation in feet are saved,
                // then mirrored into the row.
                long newNodeId = table.nodeNames.update(newId, newVal, newEle);
                utils.saveNow(TableName, id, column, newNodeId);
                utils.saveNow(TableName, id, columnElevation, ConvertMetricImperial.MtoF(newEle, true));
                row[column + "_elevation"] = newEle;
                row[column] = newNodeId;
            }
            else if (table.nodeNames.setRow(newVal))
            {
                newEle = table.nodeNames.Elevation;
                utils.saveNow(TableName, id, column, table.nodeNames.Node);
                utils.saveNow(TableName, id, columnElevation, ConvertMetricImperial.MtoF(newEle, true));
                row[column + "_elevation"] = newEle;
                row[column] = table.nodeNames.Node;
            }
            else
            {
                // The name is new, so the existing node is renamed. updateNodeNames gets the same
                // id twice and only rewrites the names on every pipe using it.
                long newId_ = oldStartId;
                table.nodeNames.update(newId_, newVal, newEle);
                updateNodeNames(newId_, oldStartId, newVal, newEle);
                row[column + "_elevation"] = newEle;
                row[column] = newId_;
            }
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }
        /// <summary>
        /// Recomputes the in-memory total from pipe length and EQL. update() calls it first so the
        /// saved length matches.
        /// </summary>
        public void updatePipeLength()
        {
            row["length"] = Math.Round((double)PipeLength + (double)EQL,
                ConvertMetricImperial.decimalPts_ft);
        }
        /// <summary>
        /// Saves one string column at once when it changed. It raises no event and leaves the
        /// calculation state unchanged.
        /// </summary>
        public void writeNow(string index, string newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }
        /// <summary>
        /// Double overload of the immediate single-column save. Equality uses the boxed double, so
        /// a value that differs only by rounding is still written.
        /// </summary>
        public void writeNow(string index, double newVal)
        {
            if (row[index].Equals(newVal))
            {
                return;
            }
            row[index] = newVal;
            utils.saveNow(TableName, Id, index, newVal);
        }

        /// <summary>
        /// Same as write(); the caller must already have selected the row.
        /// </summary>
        internal void setFieldValue(string fieldName, object value)
        {
            this.write(fieldName, value);
        }

        /// <summary>
        /// Renames a section end by editing the one real pipe that touches the edited node inside
        /// that section. Only node-name fields are accepted. On success the current row is left on
        /// that boundary pipe.
        /// </summary>
        internal bool setSimpleSectionFieldValue(string fieldName, object value, long sectionStart, long sectionEnd)
        {
            if (fieldName != "startNodeName" && fieldName != "endNodeName")
                return false;

            // For startNodeName the section start is edited and the search runs toward the section
            // end; for endNodeName it is the reverse.
            long editedNode = fieldName == "startNodeName" ? sectionStart : sectionEnd;
            long oppositeNode = fieldName == "startNodeName" ? sectionEnd : sectionStart;

            if (!tryGetSimpleSectionBoundaryPipe(editedNode, oppositeNode, out DataRow boundaryPipe, out string pipeFieldName))
            {
                log.warn(log.eApp.RevitAddin, "Simple Sections could not uniquely resolve the boundary pipe between nodes " + sectionStart + " and " + sectionEnd + ". The node name was not changed.");
                return false;
            }

            this.setRow(boundaryPipe);
            this.setFieldValue(pipeFieldName, value);
            return true;
        }

        /// <summary>
        /// Builds a node-to-pipes adjacency from dt and a set of all section endpoints from
        /// simplePipes. A pipe at the edited node is a candidate when its far node leads to the
        /// opposite node without crossing another section endpoint. Example: node 1 has pipes to 2
        /// and 5, and only 2 leads to node 9, so pipe 1-2 is chosen.
        /// </summary>
        private bool tryGetSimpleSectionBoundaryPipe(long editedNode, long oppositeNode, out DataRow boundaryPipe, out string pipeFieldName)
        {
            boundaryPipe = null;
            pipeFieldName = null;

            if (this.dt == null || table.simplePipes?.dt == null)
                return false;

            var adjacency = new Dictionary<long, List<DataRow>>();
            foreach (DataRow row in this.dt.Rows)
            {
                // Pipes with a missing endpoint are left out, so the casts below and in the search
                // never meet DBNull.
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

            // A node used by no pipe cannot have a boundary pipe.
            if (!adjacency.TryGetValue(editedNode, out List<DataRow> editedPipes))
                return false;

            var sectionBoundaries = new HashSet<long>();
            foreach (DataRow row in table.simplePipes.dt.Rows)
            {
                if (row["start"] != DBNull.Value)
                    sectionBoundaries.Add((long)row["start"]);
                if (row["end"] != DBNull.Value)
                    sectionBoundaries.Add((long)row["end"]);
            }

            var candidates = new List<DataRow>();
            foreach (DataRow editedPipe in editedPipes)
            {
                long editedPipeStart = (long)editedPipe["start"];
                long editedPipeEnd = (long)editedPipe["end"];
                long firstNode = editedPipeStart == editedNode ? editedPipeEnd : editedPipeStart;

                if (canReachSimpleSectionBoundary(firstNode, oppositeNode, editedNode, sectionBoundaries, adjacency))
                    candidates.Add(editedPipe);
            }

            // No candidate or several candidates mean the section cannot be resolved, and the
            // caller logs a warning.
            if (candidates.Count != 1)
                return false;

            boundaryPipe = candidates[0];
            // The field follows the chosen pipe's orientation: a pipe stored from 2 to 1 with
            // edited node 1 gets endNodeName.
            pipeFieldName = (long)boundaryPipe["start"] == editedNode ? "startNodeName" : "endNodeName";
            return true;
        }

        /// <summary>
        /// Breadth-first search from the pipe's far node. The edited node is marked visited so the
        /// search never goes back through it. Section endpoints block further travel, but the
        /// opposite node is tested before that check, so reaching it counts even though it is an
        /// endpoint itself.
        /// </summary>
        private static bool canReachSimpleSectionBoundary(long firstNode, long oppositeNode, long editedNode, HashSet<long> sectionBoundaries, Dictionary<long, List<DataRow>> adjacency)
        {
            // The pipe spans the whole section, as when node 1 connects straight to node 9.
            if (firstNode == oppositeNode)
                return true;
            // The far node is another section's endpoint, so this pipe leaves the section.
            if (sectionBoundaries.Contains(firstNode))
                return false;

            var visited = new HashSet<long>();
            var queue = new Queue<long>();
            visited.Add(editedNode);
            visited.Add(firstNode);
            queue.Enqueue(firstNode);

            while (queue.Count > 0)
            {
                long node = queue.Dequeue();
                if (!adjacency.TryGetValue(node, out List<DataRow> pipes))
                    continue;

                foreach (DataRow pipe in pipes)
                {
                    long pipeStart = (long)pipe["start"];
                    long pipeEnd = (long)pipe["end"];
                    long nextNode = pipeStart == node ? pipeEnd : pipeStart;

                    if (nextNode == oppositeNode)
                        return true;
                    if (visited.Contains(nextNode) || sectionBoundaries.Contains(nextNode))
                        continue;

                    visited.Add(nextNode);
                    queue.Enqueue(nextNode);
                }
            }

            return false;
        }

        /// <summary>
        /// ComponentIds holds entries of the form quantity, qtyIdxSeperator, gid, each followed by
        /// pairSeperator. The entry for componentgId gets qty added, or replaced when absolute is
        /// true, and is dropped when the result is zero or less. An entry that is missing and has a
        /// positive qty is put in front. The result is stored in memory and, when recalc is true,
        /// the row is recomputed and saved.
        /// </summary>
        public void setQtyIdx(long qty, string componentgId, bool absolute = false, bool recalc = true)
        {
            string[] pairs = (ComponentIds).Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
            string[] qtyIdx;
            string strNewComponentIds = "";
            bool bFound = false;

            foreach (string sQtyGid in pairs)
            {
                // Matching is a substring test on the separator followed by the gid, so any entry
                // containing that text counts as the component.
                if (sQtyGid.Contains(configHA.qtyIdxSeperator + componentgId))
                {
                    qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (qtyIdx.Length == 2)
                    {
                        // A quantity that does not parse starts from 0.
                        long.TryParse(qtyIdx[0], out long newQty);

                        // Example: with entry "2", separator, "A", a relative qty of 1 gives 3
                        // while an absolute qty of 0 removes the entry; deleteComponent uses the
                        // absolute 0 form.
                        if (absolute)
                            newQty = qty;
                        else
                            newQty += qty;

                        if (newQty > 0)
                        {
                            strNewComponentIds += newQty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator;
                            bFound = true;
                        }
                        else
                        {
                            bFound = false;
                        }
                    }
                }
                else
                {
                    // Entries for other components are copied unchanged, each with its trailing
                    // separator.
                    strNewComponentIds += (sQtyGid + configHA.pairSeperator);
                }
            }

            // Prepending puts the new component first. Example: adding 1 of B to the entry for A
            // gives the entry for B followed by the one for A.
            if (bFound == false && qty > 0)
            {
                table.pipes.ComponentIdsNW = qty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator + strNewComponentIds;
            }
            else
            {
                table.pipes.ComponentIdsNW = strNewComponentIds;
            }

            // Recalculation rebuilds EQL, curves and the component text from the new list and
            // saves the row.
            if (recalc)
                table.pipes.recalcValuesCurrentRow();

        }
        /// <summary>
        /// String-only version: always relative, touches no row, and returns the rebuilt list with
        /// a trailing pair separator.
        /// </summary>
        public string setQtyIdx(long qty, string componentgId, string componentGids)
        {
            string[] pairs = (componentGids).Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
            string[] qtyIdx;
            string strNewComponentIds = "";
            bool bFound = false;

            foreach (string sQtyGid in pairs)
            {
                if (sQtyGid.Contains(configHA.qtyIdxSeperator + componentgId))
                {
                    qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (qtyIdx.Length == 2)
                    {
                        long.TryParse(qtyIdx[0], out long newQty);

                        newQty += qty;

                        if (newQty > 0)
                        {
                            strNewComponentIds += newQty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator;
                            bFound = true;
                        }
                        else
                        {
                            bFound = false;
                        }
                    }
                }
                else
                {
                    strNewComponentIds += (sQtyGid + configHA.pairSeperator);
                }
            }

            if (bFound == false && qty > 0)
            {
                return qty.ToString() + configHA.qtyIdxSeperator + componentgId + configHA.pairSeperator + strNewComponentIds;
            }
            return strNewComponentIds;
        }

        /// <summary>
        /// Checks every distinct curve id used by any pipe. A leading minus sign is stripped before
        /// lookup. The first non-empty message from table.curves.validate_CurveIds is returned, and
        /// "" means all passed.
        /// </summary>
        internal string validate_curves()
        {
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                //let's get them all so we can cache component findihs
                string strSql = "select * from " + TableName + " where curves!='' ";
                command.CommandText = strSql;
                var reader = command.ExecuteReader();
                DataTable pipesDt = new DataTable();
                pipesDt.Load(reader);
                // No pipe has curves, so there is nothing to validate.
                if (pipesDt.Rows.Count == 0)
                    return "";

                // Validation moves the current rows of curves and eqlCurve, so both are saved here
                // and restored in finally.
                var curDataRow = table.eqlCurve.getRow();
                var curveRow = table.curves.getRow();

                List<string> _cache = new List<string>();
                string ret;

                char[] delim = new char[] { ',' };
                try
                {
                    foreach (DataRow rRow in pipesDt.Rows)
                    {
                        foreach (string c in ((string)rRow["curves"]).Split(delim, StringSplitOptions.RemoveEmptyEntries))
                        {
                            var lookUp = c;
                            // setVals writes check-valve curve ids with a leading minus; that sign
                            // is not part of the id.
                            if (c[0] == '-')
                                lookUp = c.Substring(1);

                            // Each curve id is checked once, even when many pipes or repeats use
                            // it.
                            if (_cache.Contains(lookUp))
                                continue;//nothing to do, already validated

                            if ((ret = table.curves.validate_CurveIds((long)rRow["id"], lookUp)) != "")
                            {
                                return ret;
                            }

                            _cache.Add(lookUp);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An unexpected error is logged and the method still returns "", so the caller
                    // sees no validation message.
                    log.fatal(log.eApp.RevitAddin, "validate_curves unexpected error:" + ex.Message, true);
                }
                finally
                {
                    //restore state of editing forms.
                    table.curves.setRow(curveRow);
                    table.eqlCurve.setRow(curDataRow);
                }
            }


            return "";
        }

        /// <summary>
        /// Finds pipes that repeat the same start and end pair, logs the first such pipe against
        /// its start node name and returns 1. A pipe from 2 to 1 and one from 1 to 2 fall in
        /// different groups and are not duplicates.
        /// </summary>
        internal long validate_DuplicateStartEndNodes()
        {
            DataTable dtDupStartEndNode = SqlUtils.read("SELECT id,start FROM " + TableName + " GROUP BY start, end HAVING COUNT(*) > 1 limit 1");
            if (dtDupStartEndNode.Rows.Count == 0)
                return 0;

            DataRow row = dtDupStartEndNode.Rows[0];
            table.messages.log(Messages.eNumber.eDuplicateStartEndNodes, TableName, (long)row["id"], "startNodeName", "", (long)row["start"]);
            return 1;

        }
        /// <summary>
        /// Any pipe whose C-factor or roughness is zero is an error. One message is logged, for the
        /// first row returned, and 1 is returned.
        /// </summary>
        internal int validate_CfactorRoughness()
        {
            DataTable dtRoughness = SqlUtils.read("select id,start from " + TableName + " where cfactor=0 or roughness=0 group by schedule_gid limit 1");
            if (dtRoughness.Rows.Count == 0)
                return 0;

            DataRow row = dtRoughness.Rows[0];
            table.messages.log(Messages.eNumber.eCfactorRoughness, TableName, (long)row["id"], "schedule_name", "", (long)row["start"]);
            return 1;

        }
        /// <summary>
        /// Any pipe with zero diameter is an error. Only the first row returned is logged, so one
        /// message is reported however many schedules are affected.
        /// </summary>
        internal int validate_pipe_diameter()
        {
            DataTable dtRoughness = SqlUtils.read("select id,start from " + TableName + " where diameter=0 group by schedule_gid");
            if (dtRoughness.Rows.Count == 0)
                return 0;

            DataRow row = dtRoughness.Rows[0];
            table.messages.log(Messages.eNumber.ePipeDiameter, TableName, (long)row["id"], "diameter_name", "", (long)row["start"]);
            return 1;

        }
        /// <summary>
        /// Recomputes EQL, curves, check-valve flag and component text from the row's own C-factor
        /// and diameter, then saves. recalcValuesCurrentRow differs by first refreshing those from
        /// the schedule.
        /// </summary>
        public void setValsCurrentRow()
        {
            string strSysComponents = ComponentStr;
            string strComponentIdsNW = ComponentIds;
            string curvesNW = Curves;
            long checkValveW = CheckValve;
            setVals(Id, ref strComponentIdsNW, ref strSysComponents, SizeId,
                Cfactor, Diameter, out double EQLRNW, out double EQLNW, ref curvesNW, ref checkValveW, FlexGidLen);
            ComponentStr = strSysComponents;
            ComponentIdsNW = strComponentIdsNW;
            // setVals returns feet, so the values are converted before the rounding setters store
            // them.
            EQLR = ConvertMetricImperial.FtoM(EQLRNW);
            EQL = ConvertMetricImperial.FtoM(EQLNW);
            Curves = curvesNW;
            CheckValve = checkValveW;
            save();
        }
        //EQLR is basically EQL with Roughness not smoothed
        public void setVals(long pipeTableId,
                        ref string ComponentIds_,
                        ref string ComponentStr_,
                        long PipeSizeId_,
                        long CFactor_,
                        double Diameter_,
                        out double EQLR_,
                        out double EQL_,
                        ref string Curves_,
                        ref long CheckValve_,
                        string FlexGidLen_)
        {
            // Outputs are zeroed before the re-entrancy check so an early return still assigns
            // them. The guard is the static inSetVal, shared by every instance. From component
            // entries of the form quantity, separator, gid, setVals sums equivalent lengths, lists
            // curve ids and builds the display text, then adds flex-pipe lengths and scales the
            // sum with AdjustEQL.
            EQLR_ = 0;
            EQL_ = 0;
            double totalEql = 0;
            //don't let recursion call us
            if (inSetVal)
                return;
            inSetVal = true;
            try
            {
                // Entries are split on pairSeperator and then on qtyIdxSeperator. Only entries
                // with exactly two fields and a non-empty gid are considered.
                string[] pairs = (ComponentIds_).Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
                string[] qtyIdx;
                string components = "";
                string strCurves = "";
                string newComponentIds = "";
                bool bCheckValve = false;

                foreach (string sQtyGid in pairs)
                {
                    qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);
                    if (qtyIdx.Length == 2)
                    {
                        // A quantity that does not parse counts as 0, which adds no EQL and no
                        // curve copies.
                        long.TryParse(qtyIdx[0], out long qty);
                        string gid = qtyIdx[1];
                        if (gid.Length > 0)
                        {
                            // readEQL returns a count greater than 0 when the component exists. An
                            // entry whose component is not found is left out of the rebuilt id
                            // list.
                            if (table.components.readEQL(gid, out string name, out long type, out bool checkValve, out double pipeLength)  > 0)
                            {
                                // Type 6 components are skipped completely and also dropped from
                                // the rebuilt id list.
                                if (type == 6)
                                    continue;

                                if (checkValve)
                                    bCheckValve = true;
                                if (components.Length > 0)
                                    components += Environment.NewLine;

                                // Display text is the quantity and trimmed name, one per line, for
                                // example "2(Elbow)".
                                components += qtyIdx[0] + "(" + name.Trim() + ")";

                                // Types 1 and 5 add quantity times the equivalent length for this
                                // pipe size. Example: 2 fittings of 3.5 add 7.
                                if (type == 1)//EQL Component
                                    totalEql += qty * table.eqlCurve.readEQL(gid, PipeSizeId_);
                                else if (type == 5)//Heater Component
                                    totalEql += qty * table.eqlCurve.readEQL(gid, PipeSizeId_);
                                else if (type == 2)//Curve
                                {
                                    // Type 2 adds the curve id once per unit of quantity, so a
                                    // quantity of 3 adds it three times.
                                    string curveGid = table.eqlCurve.readGID(gid, PipeSizeId_);
                                    for (int i = 0; i < qty; i++)
                                        strCurves += curveGid + ",";
                                }
                                else if (type == 4) //check valve curve
                                {
                                    // Type 4 curves are looked up with size 0 and stored with a
                                    // leading minus sign, which validate_curves and validateCurves
                                    // strip again.
                                    string curveGid = table.eqlCurve.readGID(gid, 0);
                                    for (int i = 0; i < qty; i++)
                                        strCurves += "-" + curveGid + ",";
                                }
                                else
                                {
                                    // Any other type is logged as an error, but the entry is still
                                    // kept in the rebuilt id list.
                                    string str = ZenbeRel.res.Str("Component '{0}' is not an EQL or Curve");
                                    log.fatal(log.eApp.RevitAddin, string.Format(str, name), true);
                                }
                                newComponentIds += sQtyGid + configHA.pairSeperator;
                            }
                        }
                    }
                }

                // Flex-pipe entries add their own equivalent length and append to the display
                // text.
                double dFlexGidLen = 0;
                if (FlexGidLen_.Length > 0)
                {
                    processFlexPipeGIDLen(pipeTableId, FlexGidLen_, ref dFlexGidLen, ref components, out string strCompQtyGid);
                }

                ComponentStr_ = components;
                // EQLR_ is the raw sum; EQL_ is the same sum adjusted to this pipe's diameter and
                // C-factor.
                EQLR_ = totalEql + dFlexGidLen;
                EQL_ = AdjustEQL(totalEql + dFlexGidLen, PipeSizeId_, Diameter_, CFactor_);

                // Drops the trailing comma: "a,b," becomes "a,b". A result of one character or
                // less counts as empty.
                if (strCurves.Length > 1)
                {
                    Curves_ = strCurves.Substring(0, strCurves.Length - 1);
                }
                else
                {
                    Curves_ = "";
                }
                // Drops the last character, the separator appended after the last kept entry; with
                // no kept entries the list becomes "".
                if (newComponentIds.Length > 1)
                {
                    ComponentIds_ = newComponentIds.Substring(0, newComponentIds.Length - 1);
                }
                else
                {
                    ComponentIds_ = "";
                }
                // The flag is 1 when any listed component reports a check valve.
                CheckValve_ = bCheckValve == true ? 1 : 0;
            }

            catch (Exception ex)
            {
                log.fatal(log.eApp.RevitAddin, "pipes setval() " + ex.Message, true);
            }
            // The guard is cleared after the catch, so a logged exception does not block later
            // calls.
            inSetVal = false;
        }
        /// <summary>
        /// Flex entries hold the gid first and the length second, the reverse of component entries.
        /// Identical entries are counted, each distinct one is looked up once, and its equivalent
        /// length is added once per count. Example: the same gid with length 1.5 listed twice adds
        /// 2 times the length found for it, and appends "2(symbol name)".
        /// </summary>
        public void processFlexPipeGIDLen(long pipeTableId, string flexGidLen, ref double eql, ref string componentQtyNames, out string componentQtyGid)
        {
            string[] pairs = (flexGidLen).Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);

            string[] qtyIdx;
            componentQtyGid = "";

            Dictionary<string, long> d = new Dictionary<string, long>();

            foreach (string sGidLen in pairs)
            {
                if (d.ContainsKey(sGidLen))
                {
                    d[sGidLen]++;
                }
                else
                {
                    d[sGidLen] = 1;
                }
            }
            foreach (string sGidLen in d.Keys)
            {
                qtyIdx = sGidLen.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);
                if (qtyIdx.Length == 2)
                {
                    string flexPipeGid = qtyIdx[0];
                    // A length that does not parse is passed on as 0.
                    double.TryParse(qtyIdx[1], out double len);
                    table.eqlCurve.lookUpFlexEql(pipeTableId, flexPipeGid, len, out double cmpLen, out string componentName, out string symbol);
                    eql += cmpLen * d[sGidLen];
                    // Names are joined with pairSeperator here, while setVals joins its own with a
                    // line break.
                    if (componentQtyNames.Length > 0)
                        componentQtyNames += configHA.pairSeperator;
                    componentQtyNames += d[sGidLen] + "(" + symbol.Trim() + " " + componentName + ")";
                    // componentQtyGid collects the count and gid per entry; setVals does not use
                    // it.
                    componentQtyGid += d[sGidLen] + configHA.qtyIdxSeperator + flexPipeGid + configHA.pairSeperator;
                }
            }
        }
        /// <summary>
        /// Scales an equivalent length with the Hazen-Williams exponents: the diameter ratio raised
        /// to 4.87 and the C-factor over 120 raised to 1.85. Example: equal diameters and a
        /// C-factor of 150 give 1.25 to the power 1.85, about 1.51, so 10 becomes about 15.1. A
        /// missing Schedule 40 diameter or a C-factor of 0 leaves that factor at 1.
        /// </summary>
        private double AdjustEQL(double eql, long SizeId_, double Diameter_, long CFactor_)
        {
            // 1. Adjust de EQL to current sprinkler inside diameter, assuming same material (same roughness)
            // 2. Adjust to current cfactor, assuming same material (same roughness)

            double diamAdjust = 1;
            // The Schedule 40 inside diameter for this size is the reference the stored equivalent
            // lengths refer to.
            double sch40Diameter = table.sizes.getSch40(SizeId_);
            if (sch40Diameter > 0)
            {
                diamAdjust = Diameter_ / sch40Diameter;
                diamAdjust = Math.Pow(diamAdjust, 4.87);
            }

            double cFactor = 1;
            if (CFactor_ > 0)
            {
                cFactor = CFactor_ / 120.0;
                cFactor = Math.Pow(cFactor, 1.85);
            }

            return eql * diamAdjust * cFactor;
        }

        /// <summary>
        /// Zeroes the result columns of every loaded pipe in memory only; the results table is not
        /// touched.
        /// </summary>
        internal void clearResults()
        {
            if (this.dt == null)
                return;

            foreach (DataRow row in dt.Rows)
            {
                row["flowdir"] = 0;
                row["real_flow"] = 0;
                row["pf"] = 0;
                row["pe"] = 0;
                row["start_pressure"] = 0;
                row["end_pressure"] = 0;
                row["velocity"] = 0;
                row["pump_effect"] = 0;
                row["curve_effect"] = 0;
                row["reynolds"] = 0;
                row["dw_f"] = 0;
            }
        }
        /// <summary>
        /// Loads this design area's results and copies them onto the loaded pipes. Every pipe is
        /// zeroed first, so pipes without a result row show zeros. Values pass through the
        /// ConvertMetricImperial helpers. With no design areas only the finished event fires.
        /// </summary>
        internal void readResults()
        {
            if (table.designAreas.dt.Rows.Count == 0)
            {
                finishedReadingEvent();
                return;
            }
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                string strSql = "select * from " + TableNameResults + " where design_area_id=:design_area_id";
                command.CommandText = strSql;
                command.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                var reader = command.ExecuteReader();
                dtResults = new DataTable();
                dtResults.Load(reader);
            }

            // Keyed by pipe id; if a pipe has several result rows the last one read wins.
            Dictionary<long, DataRow> pipesResultsMap = new Dictionary<long, DataRow>();

            foreach (DataRow row in dtResults.Rows)
            {
                long pipeId = (long)row["pipes_id"];
                pipesResultsMap[pipeId] = row;
            }

            foreach (DataRow row in dt.Rows)
            {
                row["flowdir"] = 0;
                row["real_flow"] = 0;
                row["pf"] = 0;
                row["pe"] = 0;
                row["start_pressure"] = 0;
                row["end_pressure"] = 0;
                row["velocity"] = 0;
                row["pump_effect"] = 0;
                row["curve_effect"] = 0;
                row["reynolds"] = 0;
                row["dw_f"] = 0;

                long id = (long)row["id"];
                if (pipesResultsMap.ContainsKey(id))
                {
                    DataRow rowResult = pipesResultsMap[id];
                    // If a cast fails partway, for example on a DBNull result, the columns already
                    // copied keep their values and the rest stay at zero.
                    try
                    {
                        row["flowdir"] = rowResult["flowdir"];
                        row["real_flow"] = ConvertMetricImperial.gpmToLpm((double)rowResult["real_flow"], true);
                        row["pf"] = ConvertMetricImperial.psiToBar((double)rowResult["pf"]);
                        row["pe"] = ConvertMetricImperial.psiToBar((double)rowResult["pe"]);
                        row["start_pressure"] = ConvertMetricImperial.psiToBar((double)rowResult["start_pressure"]);
                        row["end_pressure"] = ConvertMetricImperial.psiToBar((double)rowResult["end_pressure"]);
                        row["velocity"] = ConvertMetricImperial.FtoM((double)rowResult["velocity"]);
                        row["pump_effect"] = ConvertMetricImperial.psiToBar((double)rowResult["pump_effect"]);
                        row["curve_effect"] = ConvertMetricImperial.psiToBar((double)rowResult["curve_effect"]);
                        row["reynolds"] = rowResult["reynolds"];
                        row["dw_f"] = rowResult["dw_f"];
                    }
                    catch
                    {
                    }
                }
            }

            finishedReadingEvent();
        }
        /// <summary>
        /// Selects any row without checking it belongs to dt.
        /// </summary>
        public void setRow(DataRow r)
        {
            row = r;
        }
        /// <summary>
        /// An id not in pipeRowMap leaves the current row unchanged. setRowId falls back to the
        /// first row instead.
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
        /// <summary>
        /// Returns 1 or 0 rather than a bool.
        /// </summary>
        public int isValidRow(long id)
        {
            return pipeRowMap.ContainsKey(id) ? 1 : 0;
        }
        /// <summary>
        /// Outputs start as "unknown" and zeros. They are replaced only when the schedule and size
        /// are both found and the size has a real name, so a failed lookup still leaves defined
        /// values. Exceptions are logged.
        /// </summary>
        public void getScheduleInfo(string schedulegId, long sizeId, out double Diameter_, out double Roughness_, out long Cfactor_, out string ScheduleName_)
        {
            ScheduleName_ = ZenbeRel.res.Str("unknown");
            Diameter_ = 0;
            Roughness_ = 0;
            Cfactor_ = 0;
            try
            {
                string sizeName = table.sizes.getName(sizeId);
                if (table.components.readPipe(schedulegId, sizeId, out double diam, out double roughness, out long cFactor, out string name) > 0 && sizeName != ZenbeRel.res.Str("unknown"))
                {
                    Diameter_ = diam;
                    Roughness_ = roughness;
                    Cfactor_ = cFactor;
                    ScheduleName_ = name;
                }
            }
            catch
            {
                log.fatal(log.eApp.RevitAddin, "pipe getScheduleInfo", true);
            }
        }
        /// <summary>
        /// Reloads the whole table, converts units and restores the previously selected pipe by id.
        /// pipeRowMap is replaced before the re-entrancy check, so a nested call returns 0 with an
        /// empty map until the outer call refills it.
        /// </summary>
        public int read()
        {
          
            this.pipeRowMap = new Dictionary<long, DataRow>();
            if (bInRead)
                return 0;

            long id = -1;
            // The old row may be null or detached, so getting its id is guarded and -1 is used on
            // failure.
            try
            {
                if (this.row != null)
                    id = this.Id;
            }
            catch
            {
            }

            bInRead = true;
            try
            {
                // With no valid design area, -1 is used in the results join.
                long designAreaId = (DesignAreas.isValidDesignArea) ? table.designAreas.Id : -1;
                // Unassigned (negative) node ids display configHA.unassigned; eqlraw is loaded as
                // 0.0. hideRow, seq and the image columns are constant values for the grid.
                // Results come from the left join, so pipes without results get DBNull there. Rows
                // are ordered by display_id.
                string strSql = $@"select ps.id, ps.display_id, ps.start, ps.end,
                    IIF(ps.start < 0,'{configHA.unassigned }',ns.node_name) AS startNodeName,
                    IIF(ps.end < 0, '{configHA.unassigned }',ne.node_name) AS endNodeName,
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
                    '{configCommon.delPng     }'    as delete_image,
                    '{configCommon.dupPng     }'    as dup_image,
                    '{configCommon.copyPng    }'   as add_image
                    from pipes as ps
                    LEFT join pipes_results on ps.id = pipes_results.pipes_id
                        and pipes_results.design_area_id = {designAreaId}
                    LEFT JOIN node_names ns ON ns.node = ps.start
                    LEFT JOIN node_names ne ON ne.node = ps.end
                    LEFT JOIN sizes2 s ON s.id = ps.size_id
                    LEFT JOIN components c ON c.gid = ps.schedule_gid
                    ORDER BY ps.display_id";
                dt = SqlUtils.read(strSql);
            }
            catch (Exception e)
            {
                // A failed query is logged and dt keeps whatever table it held before.
                log.info(log.eApp.RevitAddin, "Read failed " + e);
            }

            convert();

            bInRead = false;
            // If the remembered id is no longer loaded, the current row stays on the last row
            // convert() visited.
            setRow(id);
            finishedReadingEvent();
            return dt.Rows.Count;
        }
        /// <summary>
        /// Returns start and end of pipes whose result flow magnitude is above 0.001 for the
        /// current design area, using -1 when none is valid. Returns null on error.
        /// </summary>
        public DataTable readFlowingNodes()
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSqlr = @"select ps.start,ps.end 
                        FROM pipes as ps 
                        LEFT join pipes_results on ps.id=pipes_results.pipes_id 
                            and pipes_results.design_area_id=:design_area_id
                        WHERE abs(real_flow) > .001";
                    command.CommandText = strSqlr;
                    if (DesignAreas.isValidDesignArea)
                        command.Parameters.Add("design_area_id", DbType.String).Value = table.designAreas.Id;
                    else
                        command.Parameters.Add("design_area_id", DbType.String).Value = -1;

                    var reader = command.ExecuteReader();
                    DataTable dtFlows = new DataTable();
                    dtFlows.Load(reader);
                    return dtFlows;
                }

            }
            catch (Exception e)
            {
                log.info(log.eApp.RevitAddin, "readFlowingNodes failed " + e);
            }
            return null;
        }
        /// <summary>
        /// Moves pipe ends from nodeId to newNodeId and writes the new name. A pipe starting at
        /// nodeId changes only when its end is not newNodeId, and the same rule applies to ends.
        /// Ids and names change in memory; ids and elevations in feet are saved. The node rename is
        /// then passed to HACommands.
        /// </summary>
        public void updateNodeNames(long nodeId, long newNodeId,
            string nodeName, double ele)
        {
            foreach (DataRow row in dt.Rows)
            {
                if ((long)row["start"] == nodeId &&
                    (long)row["end"] != newNodeId)
                {
                    row["startNodeName"] = nodeName;
                    row["start"] = newNodeId;
                    utils.saveNow(TableName, (long)row["id"],
                        "start", newNodeId);

                    utils.saveNow(TableName, (long)row["id"],
                        "start_elevation", ConvertMetricImperial.MtoF(ele, true));
                }
                if ((long)row["end"] == nodeId &&
                    (long)row["start"] != newNodeId)
                {
                    row["endNodeName"] = nodeName;
                    row["end"] = newNodeId;
                    utils.saveNow(TableName, (long)row["id"],
                        "end", newNodeId);
                    utils.saveNow(TableName, (long)row["id"],
                        "end_elevation", ConvertMetricImperial.MtoF(ele, true));
                }
            }
            HACommands.changeNodeName(nodeId, nodeName);
        }
        /// <summary>
        /// Refreshes both name columns of every loaded pipe from nodeNames. Only the in-memory
        /// table changes.
        /// </summary>
        public void updateAllNodeNames()
        {
            if (this.dt == null)
                return;

            using (var transaction = table.vCalcProjectSqlConnection.BeginTransaction())
            {
                foreach (DataRow row in this.dt.Rows)
                {
                    row["startNodeName"] = table.nodeNames.getNodeName((long)row["start"]);
                    row["endNodeName"] = table.nodeNames.getNodeName((long)row["end"]);
                }
                transaction.Commit();
            }
        }
        /// <summary>
        /// Runs once per read(). It fills pipeRowMap and picks the imperial or metric size name. In
        /// metric mode it converts lengths from feet, roughness from inches and pressures and flows
        /// to metric, using memory-only setters so nothing is written back. Any uncaught error
        /// stops the loop for the remaining rows, and the cursor is restored either way.
        /// </summary>
        private void convert()
        {
            try
            {
                ZenbeRel.res.waitCursor();
                bool bConvert = true;
                foreach (DataRow r in dt.Rows)
                {
                    setRow(r);
                    // The flag is reset for every row, so a failed result conversion affects only
                    // that row.
                    bConvert = true;
                    pipeRowMap[Id] = r;
                    if (ConvertMetricImperial.isImperial)
                    {
                        DiameterName =  r["imperialName"].ToString();
                    }
                    else
                    {
                        DiameterName = r["metricName"].ToString();
                        PipeLength = ConvertMetricImperial.FtoM(PipeLength);
                        EQL = ConvertMetricImperial.FtoM(EQL);
                        // eqlraw is loaded as 0.0, so this converts zero.
                        EQLR = ConvertMetricImperial.FtoM(EQLR);
                        Length = ConvertMetricImperial.FtoM(Length);
                        Roughness = ConvertMetricImperial.InchtoMm(Roughness);
                        StartElevationNW = ConvertMetricImperial.FtoM(StartElevation);
                        EndElevationNW = ConvertMetricImperial.FtoM(EndElevation);

                        // A row whose results fail to convert (for example null results before
                        // any calculation) keeps the rest of its results unconverted.
                        if (bConvert)
                        {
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
                                bConvert = false;
                            }
                        }
                    }
                }
            }
            catch
            { }
            ZenbeRel.res.normalCursor(true);
        }
        /// <summary>
        /// With showFlowing set, pipes whose flow is exactly 0 get hideRow 1; otherwise every row
        /// is shown. A DBNull flow makes the cast throw and leaves the row visible.
        /// </summary>
        public void setHidden(bool showFlowing)
        {
            //table builder will hide rows set hideRow=1
            foreach (DataRow row in dt.Rows)

            {
                int hideRow = 0; ;
                try
                {
                    if (!showFlowing)
                    {
                        hideRow = 0;
                    }
                    else
                    {
                        hideRow = ((double)row["real_flow"] == 0) ? 1 : 0;
                    }
                }
                catch
                { }
                row["hideRow"] = hideRow;
            }
        }
        /// <summary>
        /// Refreshes diameter, roughness, C-factor and schedule name from the schedule and size,
        /// then recomputes EQL, curves and component text with that C-factor and diameter, and
        /// saves. The lookup comes first because AdjustEQL needs the new diameter and C-factor.
        /// </summary>
        public void recalcValuesCurrentRow()
        {
            string strSysComponents = ComponentStr;
            string strComponentIdsNW = ComponentIds;
            string curvesNW = Curves;
            long checkValveW = CheckValve;
            double EQLRNW;
            long Cfactor_;
            string ScheduleName_;
            getScheduleInfo(ScheduleGID,
               SizeId,
               out double Diameter_,
               out double Roughness_,
               out Cfactor_,
               out ScheduleName_
               );

            setVals(Id, ref strComponentIdsNW, ref strSysComponents, SizeId,
                Cfactor_, Diameter_, out EQLRNW, out double EQLNW, ref curvesNW, ref checkValveW, FlexGidLen);

            Roughness = Roughness_;
            Cfactor = Cfactor_;
            ScheduleName = ScheduleName_;

            ComponentStr = strSysComponents;
            ComponentIdsNW = strComponentIdsNW;
            // setVals returns feet, which are converted before storing.
            EQLR = ConvertMetricImperial.FtoM(EQLRNW);
            EQL = ConvertMetricImperial.FtoM(EQLNW);
            Curves = curvesNW;
            CheckValve = checkValveW;
            Diameter = Diameter_;
            save();
        }
        /// <summary>
        /// The same calculation as recalcValuesCurrentRow, run on loose values for a pipe not yet
        /// stored. Length_ becomes EQL_ plus PipeLength_, without rounding or unit conversion.
        /// </summary>
        public void recalcValuesForInsert(long pipeId,
            ref double PipeLength_,
            ref double Length_,
            string ScheduleGID_,
            ref double Diameter_,
            ref double Roughness_,
            ref long Cfactor_,
            ref string ScheduleName_,
            string ComponentIds_,
            ref string ComponentStr_,
            long PipeSizeId_,
            out double EQLR_,
            out double EQL_,
            ref string Curves_,
            ref long CheckValve_,
            string FlexGidLen_)
        {
            getScheduleInfo(ScheduleGID_,
               PipeSizeId_,
               out Diameter_,
               out Roughness_,
               out Cfactor_,
               out ScheduleName_
               );
            setVals(pipeId, ref ComponentIds_, ref ComponentStr_, PipeSizeId_,
                Cfactor_, Diameter_, out EQLR_, out EQL_, ref Curves_, ref CheckValve_, FlexGidLen_);
            Length_ = EQL_ + PipeLength_;
        }
        /// <summary>
        /// Ends the row edit, writes the full row and marks the calculation out of date. It throws
        /// when no row is selected.
        /// </summary>
        public void save()
        {
            if (isDefferedSave)
                return;

            row.EndEdit();

            update();
            vCalc.Calculations.hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }
        /// <summary>
        /// Recomputes the in-memory total length, then writes every editable column of the current
        /// row. Lengths are converted to feet and roughness to inches. Afterwards dry_pipe is
        /// refreshed for all pipes from their schedules and an update event is raised. Errors are
        /// logged.
        /// </summary>
        private void update()
        {
            try
            {
                updatePipeLength();
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "Update " + TableName + " set "
                        + "pipe_length" + "=:pipe_length"
                        + ",eql" + "=:eql"
                        + ",length" + "=:length"
                        + ",components" + "=:components"
                        + ",components_ids" + "=:components_ids"
                        + ",diameter" + "=:diameter"
                        + ",pipetype" + "=:pipetype"
                        + ",cfactor" + "=:cfactor"
                        + ",roughness" + "=:roughness"
                        + ",curves" + "=:curves"
                        + ",schedule_gid" + "=:schedule_gid"
                        + ",size_id" + "=:size_id"
                        + ",schedule_name" + "=:schedule_name"
                        + ",diameter_name" + "=:diameter_name"
                        + ",direction" + "=:direction"
                        + ",check_valve" + "=:check_valve"
                        + ",flex_gid_len" + "=:flex_gid_len"
                        + ",X" + "=:X"
                        + ",Y" + "=:Y"
                        + ",Z" + "=:Z"
                        ;
                    strSql += " where " + "id" + "=:id";
                    command.CommandText = strSql;
                    command.Parameters.Add("id", DbType.Int32).Value = Id;
                    command.Parameters.Add("components", DbType.String).Value = ComponentStr;
                    command.Parameters.Add("components_ids", DbType.String).Value = ComponentIds;
                    command.Parameters.Add("pipe_length", DbType.Double).Value = ConvertMetricImperial.MtoF(PipeLength);
                    command.Parameters.Add("eql", DbType.Double).Value = ConvertMetricImperial.MtoF(EQL);
                    command.Parameters.Add("length", DbType.Double).Value = ConvertMetricImperial.MtoF(Length);
                    command.Parameters.Add("diameter", DbType.Double).Value = Diameter;
                    command.Parameters.Add("start_elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(StartElevation);
                    command.Parameters.Add("end_elevation", DbType.Double).Value = ConvertMetricImperial.MtoF(EndElevation);
                    command.Parameters.Add("curves", DbType.String).Value = Curves;
                    // pipetype is always stored as 0.
                    command.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    command.Parameters.Add("cfactor", DbType.Int32).Value = Cfactor;
                    command.Parameters.Add("roughness", DbType.Double).Value = ConvertMetricImperial.MmToInch(Roughness);
                    command.Parameters.Add("schedule_gid", DbType.String).Value = ScheduleGID;
                    command.Parameters.Add("size_id", DbType.Int32).Value = SizeId;
                    command.Parameters.Add("schedule_name", DbType.String).Value = ScheduleName;
                    command.Parameters.Add("diameter_name", DbType.String).Value = DiameterName;
                    command.Parameters.Add("check_valve", DbType.Int32).Value = CheckValve;
                    command.Parameters.Add("direction", DbType.String).Value = Direction;
                    command.Parameters.Add("flex_gid_len", DbType.String).Value = FlexGidLen; ;
                    command.Parameters.Add("X", DbType.Double).Value = X;
                    command.Parameters.Add("Y", DbType.Double).Value = Y;
                    command.Parameters.Add("Z", DbType.Double).Value = Z;

                    command.ExecuteNonQuery();
                    updateDryPipe();
                    changedEvent("update", Id);
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, update error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Adds a pipe that copies the current row's settings. When nodes are assigned it continues
        /// from the current pipe: with forward input the new pipe starts at the current end, with
        /// reverse input it ends at the current start. With bAssignNodes false both node ids stay
        /// -1, but the elevations are still copied.
        /// </summary>
        public void insert(bool bAssignNodes = true, long afterDisplayId = 0)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string str1 = "Insert into " + TableName + "( start, end, pipe_length, eql, length, components, diameter"
                             + ",start_elevation,end_elevation,"
                             + " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name,schedule_name,"
                             + " components_ids,check_valve,direction,X,Y,Z,dry_pipe)" +
                             " values (:start,:end,:pipe_length,:eql,:length,:components,:diameter,:start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,:curves,:schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve,:direction,:X,:Y,:Z,:dry_pipe) ";
                    command.CommandText = str1;

                    long startNodeNumber = -1, endNodeNumber = -1;
                    // Elevations start from the current pipe, or 0 when there is no current row or
                    // no pipe.
                    double newStartElevation = (row == null || dt.Rows.Count == 0) ? 0 : StartElevation;
                    double newEndElevation = (row == null || dt.Rows.Count == 0) ? 0 : EndElevation;
                    if (bAssignNodes)
                    {
                        if (dt.Rows.Count > 0)
                        {
                            if (table.projectInformation.isReverseInput)
                            {
                                endNodeNumber = StartId;
                                newEndElevation = StartElevation;

                            }
                            else
                            {
                                startNodeNumber = EndId;
                                newStartElevation = EndElevation;
                            }
                        }
                        else //no pipe exists yes, so source node is -1 until we assign a supply
                        {
                            // With no pipes yet, the current row is cleared so every value below
                            // takes its default. The instance then has no current row until the
                            // next read.
                            row = null;
                            if (table.projectInformation.isReverseInput)
                            {
                                endNodeNumber = table.nodeNames.nextFreeId();//end
                                table.nodeNames.insert(endNodeNumber, table.nodeNames.findNextFreeNodeName(), 0, 0);
                                startNodeNumber = table.nodeNames.nextFreeId();
                                table.nodeNames.insert(startNodeNumber, table.nodeNames.findNextFreeNodeName(), 0, 0);
                            }
                            else
                            {
                                startNodeNumber = table.nodeNames.nextFreeId(); //start 
                                table.nodeNames.insert(startNodeNumber, table.nodeNames.findNextFreeNodeName(), 0, 0);
                                endNodeNumber = table.nodeNames.nextFreeId();//end
                                table.nodeNames.insert(endNodeNumber, table.nodeNames.findNextFreeNodeName(), 0, 0);
                            }
                        }
                        // For a continued pipe the far node is new. Its elevation moves by
                        // PipeLength for vertical directions. Example: forward input, current end
                        // at 10, length 3, "+Z" gives a new end at 13; "-Z" gives 7.
                        if (row != null)
                        {
                            //new nodes, we have to update the elevation if the direction is up
                            //or down
                            if (table.projectInformation.isReverseInput)
                            {
                                startNodeNumber = table.nodeNames.nextFreeId();
                                if (this.Direction == "+Z")
                                    newStartElevation = Math.Round(newStartElevation - PipeLength, ConvertMetricImperial.decimalPts_ft);
                                else if (this.Direction == "-Z")
                                    newStartElevation = Math.Round(newStartElevation + PipeLength, ConvertMetricImperial.decimalPts_ft);

                                table.nodeNames.insert(startNodeNumber, table.nodeNames.findNextFreeNodeName(),
                                    0, (dt.Rows.Count > 0) ? newStartElevation : 0);
                            }
                            else
                            {
                                endNodeNumber = table.nodeNames.nextFreeId();
                                if (this.Direction == "+Z")
                                    newEndElevation = Math.Round(newEndElevation + PipeLength, ConvertMetricImperial.decimalPts_ft);
                                else if (this.Direction == "-Z")
                                    newEndElevation = Math.Round(newEndElevation - PipeLength, ConvertMetricImperial.decimalPts_ft);

                                table.nodeNames.insert(endNodeNumber, table.nodeNames.findNextFreeNodeName(),
                                    0, (dt.Rows.Count > 0) ? newEndElevation : 0);
                            }
                        }
                    }

                    // The schedule name can be DBNull, which the string cast turns into an
                    // exception, so it falls back to "".
                    string strScheduleName = "";
                    try
                    {
                        if (row != null)
                            strScheduleName = ScheduleName;
                    }
                    catch { strScheduleName = ""; }

                    command.Parameters.Add("start", DbType.Int32).Value = startNodeNumber;
                    command.Parameters.Add("end", DbType.Int32).Value = endNodeNumber;
                    command.Parameters.Add("components", DbType.String).Value = (row == null) ? "" : ComponentStr;
                    command.Parameters.Add("components_ids", DbType.String).Value = (row == null) ? "" : ComponentIds;
                    command.Parameters.Add("pipe_length", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MtoF(PipeLength);
                    command.Parameters.Add("eql", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MtoF(EQL);
                    command.Parameters.Add("length", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MtoF(Length);
                    command.Parameters.Add("diameter", DbType.Double).Value = (row == null) ? 0 : Diameter;
                    command.Parameters.Add("start_elevation", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MtoF(newStartElevation);
                    command.Parameters.Add("end_elevation", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MtoF(newEndElevation);
                    command.Parameters.Add("curves", DbType.String).Value = (row == null) ? "" : Curves;
                    command.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    command.Parameters.Add("cfactor", DbType.Int32).Value = (row == null) ? 0 : Cfactor;
                    command.Parameters.Add("roughness", DbType.Double).Value = (row == null) ? 0 : ConvertMetricImperial.MmToInch(Roughness);
                    command.Parameters.Add("schedule_gid", DbType.String).Value = (row == null) ? "none" : ScheduleGID;
                    command.Parameters.Add("size_id", DbType.Int32).Value = (row == null) ? 0 : SizeId;
                    command.Parameters.Add("diameter_name", DbType.String).Value = (row == null) ? "" : DiameterName;
                    command.Parameters.Add("schedule_name", DbType.String).Value = (row == null) ? "" : strScheduleName;
                    command.Parameters.Add("check_valve", DbType.Int32).Value = (row == null) ? 0 : CheckValve;
                    command.Parameters.Add("direction", DbType.String).Value = (row == null) ? "+X" : Direction;
                    command.Parameters.Add("X", DbType.Double).Value = (row == null) ? 1 : X;
                    command.Parameters.Add("Y", DbType.Double).Value = (row == null) ? 0 : Y;
                    command.Parameters.Add("Z", DbType.Double).Value = (row == null) ? 0 : Z;
                    command.Parameters.Add("dry_pipe", DbType.Int32).Value = 0; // 0 by default

                    command.ExecuteNonQuery();
                    long pipeId = table.lastInsertedProjectId();

                    // Example: afterDisplayId 4 moves every pipe at display_id 5 or higher up by
                    // one and puts the new pipe at 5.
                    if (afterDisplayId > 0)
                    {
                        long newDisplayId = afterDisplayId + 1;
                        SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id + 1 WHERE display_id >= {newDisplayId} AND id != {pipeId}");
                        SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = {newDisplayId} WHERE id = {pipeId}");
                    }

                    // dry_pipe is refreshed for every pipe, including the new one inserted with 0.
                    updateDryPipe();
                    changedEvent("insert", pipeId);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, insert error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Inserts an empty pipe with both ends unassigned (-1), zero lengths and direction "+X"
        /// (1, 0, 0), then places it after afterDisplayId. With the default 0 it becomes display_id
        /// 1 and every other pipe moves down by one.
        /// </summary>
        internal void insertBlank(long afterDisplayId = 0)
        {
            try
            {
                long newDisplayId = afterDisplayId + 1;
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    SqlUtils.executeNonQuery("Insert into " + TableName + "( start, end, pipe_length, eql, length, components, diameter"
                             + ",start_elevation,end_elevation,"
                             + " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name,schedule_name,"
                             + " components_ids,check_valve,direction,X,Y,Z,dry_pipe)" +
                             " values (-1,-1,0,0,0,'','',0,0,0,0,0,'','',-1,'','','',0,'+X',1,0,0,0) ");

                    long id = table.lastInsertedProjectId();

                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = display_id + 1 WHERE display_id >= {newDisplayId} AND id != {id}");
                    SqlUtils.executeNonQuery($"UPDATE {TableName} SET display_id = {newDisplayId} WHERE id = {id}");
                    changedEvent("blank", id);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;

                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, insertBlank error:" + e.Message, true);
            }
        }

        //insert a pipe that is linked to an existing start node
        public long insert(long startNodeId, double pipeLength, string scheduleGID,
            long sizeId, string direction, double X, double Y, double Z)
        {
            // Adds a pipe from an existing node to a new one and returns the new node id, or -1 on
            // failure. The new node gets a sprinkler name and flag when the start node's name
            // begins with configHA.sprinklerPrefix.
            try
            {
                long endNodeId = table.nodeNames.nextFreeId();
                string strNodeName;
                long isSprinkler = 0;
                if (table.nodeNames.getNodeName(startNodeId).StartsWith(configHA.sprinklerPrefix))
                {
                    strNodeName = table.nodeNames.findNextFreeSprinklerName();
                    isSprinkler = 1;
                }
                else
                {
                    strNodeName = table.nodeNames.findNextFreeNodeName();
                }

                long pipeId = 0;
                double Roughness = 0;
                double EQL;
                string scheduleName = "";
                string sizeName;

                //update the node table
                double startElevation = getElevationOfNode(startNodeId);
                // The start elevation comes from the first loaded pipe that uses the node.
                // Vertical pipes change the end elevation by their length; example: start 2,
                // length 3, "-Z" gives -1, before conversion to feet.
                double endElevation = 0;
                //may need reording this logic when we want a +z that doesn't have a source
                //right now the source node is always an inlet

                if (direction == "+Z")
                    endElevation = startElevation + pipeLength;
                else if (direction == "-Z")
                    endElevation = startElevation - pipeLength;
                else
                    endElevation = startElevation;

                //need to convert to imperial
                pipeLength = ConvertMetricImperial.MtoF(pipeLength, true);
                endElevation = ConvertMetricImperial.MtoF(endElevation, true);
                startElevation = ConvertMetricImperial.MtoF(startElevation, true);
                // The new node is stored with the converted end elevation before the pipe row
                // refers to it.
                table.nodeNames.insert(endNodeId, strNodeName, isSprinkler, endElevation);

                //read component and size data
                table.components.read(scheduleGID);
                scheduleName = table.components.Name;
                Roughness = ConvertMetricImperial.MmToInch(table.components.Roughness);
                pipeId = table.components.CFactor;
                sizeName = table.sizes.getName(sizeId);
                table.eqlCurve.read(scheduleGID, sizeId);
                // With no equivalent-length row for this schedule and size, 0 is used.
                if (table.eqlCurve.dt.Rows.Count > 0)
                    EQL = table.eqlCurve.Eql; //used userdata inches/pipe
                else
                    EQL = 0;

                //we now have the info we need to the post the pipe
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string str1 = "Insert into " + TableName + "( start, end, pipe_length, eql, length, components, diameter"
                             + ",start_elevation,end_elevation,"
                             + " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name,schedule_name,"
                             + " components_ids,check_valve,direction,X,Y,Z)" +
                             " values (:start,:end,:pipe_length,:eql,:length,:components,:diameter,:start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,"
                             + ":curves,:schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve,:direction,:X,:Y,:Z) ";
                    command.CommandText = str1;

                    command.Parameters.Add("start", DbType.Int32).Value = startNodeId;
                    command.Parameters.Add("end", DbType.Int32).Value = endNodeId;
                    command.Parameters.Add("components", DbType.String).Value = ""; // computed when revit calls us
                    command.Parameters.Add("components_ids", DbType.String).Value = ""; // computed when revit calls us
                    command.Parameters.Add("pipe_length", DbType.Double).Value = pipeLength;
                    command.Parameters.Add("eql", DbType.Double).Value = 0;
                    command.Parameters.Add("length", DbType.Double).Value = pipeLength;
                    command.Parameters.Add("diameter", DbType.Double).Value = EQL;
                    command.Parameters.Add("start_elevation", DbType.Double).Value = startElevation;
                    command.Parameters.Add("end_elevation", DbType.Double).Value = endElevation;
                    command.Parameters.Add("curves", DbType.String).Value = "";//on revit may compute this
                    command.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                    command.Parameters.Add("cfactor", DbType.Int32).Value = pipeId;
                    command.Parameters.Add("roughness", DbType.Double).Value = Roughness;
                    command.Parameters.Add("schedule_gid", DbType.String).Value = scheduleGID;
                    command.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                    command.Parameters.Add("diameter_name", DbType.String).Value = sizeName;
                    command.Parameters.Add("components_ids", DbType.String).Value = "";
                    command.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                    command.Parameters.Add("check_valve", DbType.Int32).Value = 0;
                    command.Parameters.Add("direction", DbType.String).Value = direction;
                    command.Parameters.Add("X", DbType.Double).Value = X;
                    command.Parameters.Add("Y", DbType.Double).Value = Y;
                    command.Parameters.Add("Z", DbType.Double).Value = Z;

                    command.ExecuteNonQuery();
                    long id = table.lastInsertedProjectId();

                    updateDryPipe();
                    changedEvent("insert", id);
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
                }
                return endNodeId;
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, insert error:" + e.Message, true);
            }
            return -1;//we don't know its id
        }

        /// <summary>
        /// Replaces every pipe with the generated set. The table is cleared first, then one row is
        /// inserted per drawn pipe with node ids and elevations taken from the drawing. Schedule
        /// data comes from components and sizes, and EQL, curves and check valve from
        /// recalcValuesForInsert. Display ids run from 1 in list order. Afterwards dry_pipe is
        /// refreshed, the table reloaded and one insert event raised.
        /// </summary>
        public void insertBulkGenerated(List<SimpleDrawPipe> pipes, ProxyPGO pgo)
        {

            deleteAll();

            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                long display_id = 1;

                foreach (SimpleDrawPipe pipe in pipes)
                {

                    try
                    {
                        /*
                         * A node can be in multiple pipes but if it's already been read, it won't be re-read.
                         * e.g. Pipe A is start 1 >> end 2 and Pipe B is start 2 >> end 3, node 2 will already be read by pipe A. Therefore
                         * we can get the node id if we read it from from the node dict already.
                         * 
                         * We can just use the ids from SimpleDrawPipe.
                         */
                        long endNodeId = pipe.end.node_id;
                        long startNodeId = pipe.start.node_id;

                        double startElevation = pipe.start.position.Z;
                        double endElevation = pipe.end.position.Z;


                        //read component and size data
                        string schedule = pipe.getSchedule();
                        long sizeId = pipe.getSizeId();
                        double pipeLength = pipe.length;
                        double Length = pipe.length;
                        long pipeId = 0; // don't know what these are
                        string scheduleName = ""; // get from components table
                        double Roughness = 0; // get from components table
                        double EQL = 0; // unknown
                        string sizeName = ""; // get from sizes table
                        string strDirection = pipe.getDirectionString();
                        Point3D strDirection_XYZ = pipe.getDirectionXYZ();

                        table.components.read(schedule);
                        scheduleName = table.components.Name;
                        Roughness = table.components.Roughness;
                        pipeId = table.components.CFactor;
                        sizeName = table.sizes.getName(sizeId);
                        table.eqlCurve.read(schedule, sizeId);
                        if (table.eqlCurve.dt.Rows.Count > 0)
                            EQL = table.eqlCurve.Eql; //used userdata inches/pipe
                        else
                            EQL = 0;

                        string componentStr = "";
                        string componentIds = pipe.getComponentIds();
                        string strCurves = "";
                        long bCheckValve = 0;

                        // display_id is passed as the pipe id, and flex entries are empty, so that
                        // id is not used for a flex lookup.
                        recalcValuesForInsert(display_id, ref pipeLength, ref Length, schedule, ref EQL, ref Roughness, ref pipeId, ref scheduleName,
                            componentIds, ref componentStr, sizeId,
                              out double EQLR,
                              out double EQLNW,
                              ref strCurves,
                              ref bCheckValve,
                              "");// flexpipe unknown

                        string sQl = @"Insert into " + TableName + "( start, end, pipe_length, eql, length, components, diameter"
                                 + ",start_elevation,end_elevation,"
                                 + " pipetype, cfactor, roughness, curves, schedule_gid, size_id, diameter_name,schedule_name,"
                                 + " components_ids,check_valve,direction,X,Y,Z,display_id)" +
                                 " values (:start,:end,:pipe_length,:eql,:length,:components,:diameter,:start_elevation,:end_elevation,:pipetype,:cfactor,:roughness,"
                                 + ":curves,:schedule_gid,:size_id,:diameter_name,:schedule_name,:components_ids,:check_valve,:direction,:X,:Y,:Z,:display_id) ";
                        command.CommandText = sQl;

                        command.Parameters.Add("start", DbType.Int32).Value = startNodeId;
                        command.Parameters.Add("end", DbType.Int32).Value = endNodeId;
                        command.Parameters.Add("components", DbType.String).Value = componentStr;
                        command.Parameters.Add("pipe_length", DbType.Double).Value = pipeLength;
                        command.Parameters.Add("eql", DbType.Double).Value = EQLNW;
                        command.Parameters.Add("length", DbType.Double).Value = Length;
                        command.Parameters.Add("diameter", DbType.Double).Value = EQL;
                        command.Parameters.Add("start_elevation", DbType.Double).Value = startElevation;
                        command.Parameters.Add("end_elevation", DbType.Double).Value = endElevation;
                        command.Parameters.Add("curves", DbType.String).Value = strCurves;
                        command.Parameters.Add("pipetype", DbType.Int32).Value = 0;
                        command.Parameters.Add("cfactor", DbType.Int32).Value = pipeId;
                        command.Parameters.Add("roughness", DbType.Double).Value = Roughness;
                        command.Parameters.Add("schedule_gid", DbType.String).Value = schedule;
                        command.Parameters.Add("size_id", DbType.Int32).Value = sizeId;
                        command.Parameters.Add("diameter_name", DbType.String).Value = sizeName;
                        command.Parameters.Add("components_ids", DbType.String).Value = componentIds;
                        command.Parameters.Add("schedule_name", DbType.String).Value = scheduleName;
                        command.Parameters.Add("check_valve", DbType.Int32).Value = bCheckValve;
                        command.Parameters.Add("direction", DbType.String).Value = strDirection;
                        command.Parameters.Add("X", DbType.Double).Value = strDirection_XYZ.X;
                        command.Parameters.Add("Y", DbType.Double).Value = strDirection_XYZ.Y;
                        command.Parameters.Add("Z", DbType.Double).Value = strDirection_XYZ.Z;
                        command.Parameters.Add("display_id", DbType.Int32).Value = display_id;

                        command.ExecuteNonQuery();

                        // The display id advances only after a successful insert, so a failed pipe
                        // leaves no gap.
                        display_id++;

                        // Invoke blocks until the UI thread has advanced the progress bar by one
                        // per inserted pipe.
                        pgo.pm.form.Dispatcher.Invoke(() =>
                        {
                            
                            pgo.pm.form.progressBar.Value += 1;

                        }, System.Windows.Threading.DispatcherPriority.ContextIdle);

                    }
                    catch (Exception e)
                    {
                        //catch here inside the area the transacts so we don't have to abort the entire transaction
                        log.fatal(log.eApp.RevitAddin, "Table Pipe, bulk insert error:" + e.Message, true);
                    }
                }

            }

            //hack to ge the proper recalcs done
            updateDryPipe();
            read();
            changedEvent("insert",1);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Returns the elevation stored on the first pipe that names the node as start, or failing
        /// that as end. A start match whose elevation is DBNull moves on to the next row. Returns 0
        /// when no pipe uses the node.
        /// </summary>
        public double getElevationOfNode(long node_id)
        {
            foreach (DataRow row_ in dt.Rows)
            {
                if (row_["start"].GetType() != typeof(System.DBNull) && (long)row_["start"] == node_id)
                {
                    if (row_["start_elevation"].GetType() != typeof(System.DBNull))
                        return (double)row_["start_elevation"];
                    continue;
                }

                if (row_["end"].GetType() != typeof(System.DBNull) && (long)row_["end"] == node_id)
                {
                    if (row_["end_elevation"].GetType() != typeof(System.DBNull))
                        return (double)row_["end_elevation"];
                }
            }
            return 0;
        }
        public void finishedReadingEvent()
        {
            // The null-conditional call makes raising safe when nothing is subscribed.
            pipeFinishedReadingEvent?.Invoke();
        }
        public void changedEvent(string typ, long idx)
        {
            pipeChangedEvent?.Invoke(typ, idx);
        }

        private static string escapeSql(string value)
        {
            // Doubles single quotes for SQL literals, so a'b becomes a''b; null stays null.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Builds one parenthesised, comma-terminated value tuple for a multi-row insert, or ""
        /// when no size matches the diameter. The diameter is replaced by the size table value.
        /// Numbers use the invariant culture so the decimal mark is always a dot, and strings are
        /// quote-escaped.
        /// </summary>
        public string buildSql(int idx, long start, long end,
                                    double length, double diameter,
                                    double start_elevation, 
                                    double end_elevation, 
                                    double elevation, string scheuleGuid,
                               string pipe_fittings_gids,
                               string flex_gid_len,
                               string direction, double x,
                               double y, double z)
        {

            long sizeId = table.sizes.getSizeIdFromRevitDiameter(diameter, 0);
            if (sizeId == -1)
            {
                log.info(log.eApp.RevitAddin, "Ignoring pipe elementId=" + start.ToString());
                return "";
            }

            diameter = table.sizes.getValue(sizeId);
            string diameterName = table.sizes.getName(sizeId);
            double reverseState = ((table.projectInformation.ReverseInput == 1) ? -1 : 1);
            double pipeLength = length;
            double EQL = 0;
            double cmp_diameter = diameter;
            double Roughness = 0;
            long cFactor = 0;
            string scheduleName = "";

            string componentIds = pipe_fittings_gids;
            string scheduleGid = scheuleGuid;

            string curves = "";
            long bCheckValve = 0;
            string componentQtyNames = "";
            string strFlexGidLen = flex_gid_len;
            string strDirection = direction;
            double strDirection_X = x;
            double strDirection_Y = y;
            double strDirection_Z = z;

            // The variable EQL is passed as Length_, so afterwards it holds pipe length plus the
            // computed EQL (12 and 3 give 15). EQLNW holds the adjusted EQL alone.
            recalcValuesForInsert(idx, ref pipeLength, ref EQL, scheduleGid, ref cmp_diameter, ref Roughness, ref cFactor, ref scheduleName,
                componentIds, ref componentQtyNames, sizeId,
                  out double EQLR,
                  out double EQLNW,
                  ref curves,
                  ref bCheckValve,
                  strFlexGidLen);


            // The elevation is negated under reverse input and rounded; idx appears both first and
            // last in the tuple.
            return "('" +
                idx + "','" +
                start + "','" +
                end + "','" +
                EQL.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                cmp_diameter.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                Math.Round(elevation * reverseState, ConvertMetricImperial.decimalPts_ft).ToString(System.Globalization.CultureInfo.InvariantCulture) + "','0','" +
                cFactor + "','" +
                Roughness.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                escapeSql(curves) + "','" +
                Math.Round(length, ConvertMetricImperial.decimalPts_ft).ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                EQLNW.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                sizeId + "','" +
                escapeSql(diameterName) + "','" +
                escapeSql(componentQtyNames) + "','" +
                escapeSql(pipe_fittings_gids) + "','" +
                escapeSql(scheduleName) + "','" +
                bCheckValve + "','" +
                escapeSql(scheduleGid) + "','" +
                escapeSql(strFlexGidLen) + "','" +
                end_elevation.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
                start_elevation.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
               escapeSql(strDirection) + "','" +
               strDirection_X.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
               strDirection_Y.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','" +
               strDirection_Z.ToString(System.Globalization.CultureInfo.InvariantCulture) + "','0','" +
               idx + "'),";
         
        }
        /// <summary>
        /// Runs any SQL text, such as a statement built from buildSql tuples, and logs failures
        /// instead of throwing.
        /// </summary>
        public void executeSql(string strSql)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = strSql;
                    command.ExecuteNonQuery();
                }

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, executeSql error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Deletes every pipe. The table's sqlite_sequence entry is also cleared when rows are
        /// loaded, so new ids start again from 1. dt is not cleared, and errors are rethrown.
        /// </summary>
        internal void deleteAll()
        {
            try
            {
                //reset the sequence to 1, the deletion works when we run 
                //one curve at a time, one after the ther without reseting the sequence
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "delete from " + TableName + ";";
                    if (dt != null && dt.Rows.Count > 0)
                    {
                        command.CommandText += "delete from sqlite_sequence where name ='" + TableName + "';";
                    }
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Deletes by id, raises a delete event and marks the calculation out of date. dt and
        /// pipeRowMap keep the row until the next read().
        /// </summary>
        public void delete(long idx)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "delete from " + TableName + " where id=:id";
                    command.Parameters.Add("id", DbType.Int32).Value = idx;
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception)
            {
                throw;
            }

            changedEvent("delete", idx);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
        }

        /// <summary>
        /// Empties components, flex entries and curves, and zeroes EQL and the check-valve flag on
        /// the current row. With bSave false nothing is written. The components table's current row
        /// is restored afterwards.
        /// </summary>
        internal void clearComponents(bool bSave = true)
        {
            var toRestore = table.components.getRow();
            ComponentIdsNW = "";
            ComponentStr = "";
            FlexGidLenNW = "";
            Curves = "";
            EQL = 0;
            EQLR = 0;
            CheckValve = 0;
            if (bSave)
                save();
            table.components.setRow(toRestore);


        }

        /// <summary>
        /// Any calculation state change reloads the results of the current design area.
        /// </summary>
        private void HydraulicCalculation_calculationStateChangedEvent(eCalcStatus status)
        {
            readResults();
        }
        /// <summary>
        /// The supply must exist, be assigned to a node and be the start of at least one pipe. Each
        /// failure returns the value of messages.log; 0 means valid.
        /// </summary>
        public long validateSourceNode()
        {
            if (table.supply.dt == null || table.supply.dt.Rows.Count == 0)
                return table.messages.log(Messages.eNumber.eSupplyIsNotDefined, table.supply.TableName, -1, "", "", 0);
            if (table.supply.NodeId <= -1)
                return table.messages.log(Messages.eNumber.eSupplyIsUnassigned, table.supply.TableName, -1, "", "", 0);


            //search for the node starts at supply
            object obj = SqlUtils.executeScalar("select id from " + TableName + " where start=" + table.supply.NodeId.ToString() + " Limit 1;", true);
            if (obj == null || (long)obj == 0)
            {
                return table.messages.log(Messages.eNumber.eSupplyIsNotAStartNode, table.pipes.TableName, -1, "endNodeName", "", 0);
            }

            return 0;
        }
        /// <summary>
        /// Logs and counts pipes with an unassigned start, an unassigned end, or equal ends. A pipe
        /// with both ends at -1 counts three times, since -1 also equals -1.
        /// </summary>
        public int validatePipe()
        {
            int errors = 0;
            List<long> lids;
            lids = SqlUtils.read("select id from " + TableName + " where start <0").AsEnumerable().Select(p => p.Field<Int64>(0)).ToList();
            errors += lids.Count();
            foreach (long id in lids)
            {
                table.messages.log(Messages.eNumber.eUnassignedNodesStart, TableName, id, "startNodeName");
            }

            lids = SqlUtils.read("select id from " + TableName + " where end <0").AsEnumerable().Select(p => p.Field<Int64>(0)).ToList();
            errors += lids.Count(); ;
            foreach (long id in lids)
            {
                table.messages.log(Messages.eNumber.eUnassignedNodesEnd, TableName, id, "endNodeName");
            }

            lids = SqlUtils.read("select id from " + TableName + " where end==start").AsEnumerable().Select(p => p.Field<Int64>(0)).ToList();
            errors += lids.Count();
            foreach (long id in lids)
            {
                table.messages.log(Messages.eNumber.eStartEndMustBeDifferent, TableName, id, "startNodeName");
            }

            return errors;
        }
        /// <summary>
        /// Without sprinklers or fixed flows the design area has nothing to supply. Otherwise the
        /// sprinkler checks run in order and stop at the first failure, returning 1.
        /// </summary>
        public long validateSprinklers()
        {
            if (table.sprinklers.dt == null || table.sprinklers.dt.Rows.Count == 0)
            {
                if (table.fixedFlows.dt == null || table.fixedFlows.dt.Rows.Count == 0)
                {
                    string msg_ = string.Format(Messages.MessageText[Messages.eNumber.eNoSprinklersInDesignArea].Msg, table.designAreas.Name);
                    table.messages.log(Messages.eNumber.eNoSprinklersInDesignArea, table.sprinklers.TableName, 0, "", msg_);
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
        /// Checks each component and size pair once across all pipes: the component must exist, the
        /// size must be known, and an equivalent length must exist for that size and be non-zero.
        /// Curve, pump and flex components skip the size checks. The first error logs a message and
        /// returns 1; malformed entries are only warned about. Exceptions are logged and 0 is
        /// returned.
        /// </summary>
        public int validateComponents()
        {
            HashSet<string> hsQtyGidSizeId = new HashSet<string>();

            string[] pairs;
            string[] qtyIdx;
            int errors = 0;

            try
            {


                DataTable dtPipes = SqlUtils.read("select id,size_id,components_ids,start from "
                                    + TableName + " WHERE components_ids != '' group by size_id,components_ids");

                foreach (DataRow row in dtPipes.Rows)
                {
                    string strGid = row["components_ids"].ToString();

                    pairs = (strGid).Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);

                    long startNode = (long)row["start"];

                    // count is the entry's 1-based position within the pipe's list, used in the
                    // unknown-component message.
                    int count = 0;

                    foreach (string sQtyGid in pairs)
                    {
                        count++;
                        qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);

                        if (qtyIdx.Length != 2)
                        {
                            log.warn(log.eApp.RevitAddin, string.Format(ZenbeRel.res.Str("Pipes Id= {0}"), row["id"].ToString() + " has invalid quantity/guid format. ignoring "));
                            continue;
                        }

                        string gid = qtyIdx[1];

                        long sizeId = (long)row["size_id"];
                        // The key joins gid and size so the same component is checked again for
                        // each size it is used with.
                        string key = gid + ":" + sizeId;
                        if (hsQtyGidSizeId.Contains(key))
                            continue;

                        DataTable dt = SqlUtils.read(" select name,eql,component_type from eqlcurve "
                            + "join components on eqlcurve.component_gid=components.gid "
                            + "where eqlcurve.component_gid='" + escapeSql(gid) + "'");

                        Components.eComponentType type;
                        string componentDescription;
                        string strSizeName;

                        if (dt.Rows.Count == 0)
                        {
                            string str = string.Format(Messages.MessageText[Messages.eNumber.eComponentUnknown].Msg, (long)row["id"], count);
                            table.messages.log(Messages.eNumber.eComponentUnknown, TableName, (long)row["id"], "components", str, startNode);
                            return 1;
                        }

                        type = (Components.eComponentType)(long)dt.Rows[0]["component_type"];
                        if (type == Components.eComponentType.Curve || type == Components.eComponentType.Pump || type == Components.eComponentType.FlexPipe)
                            continue; //those components don' need valid sizes

                        componentDescription = dt.Rows[0]["name"].ToString();
                        if (table.sizes.tryGetName(sizeId, out strSizeName) == false)
                        {
                            string txt1 = string.Format(Messages.MessageText[Messages.eNumber.eComponentSizeUnknown].Msg, (long)row["id"], componentDescription, sizeId);
                            table.messages.log(Messages.eNumber.eComponentSizeUnknown, TableName, (long)row["id"], "components", txt1, startNode);
                            return 1;
                        }

                        //check for valid component / size combo has an EQL
                        dt = SqlUtils.read(" select eql from eqlcurve where component_gid='" + escapeSql(gid) + "' and size_id='" + sizeId + "'");
                        if (dt.Rows.Count == 0)
                        {
                            string txt2 = string.Format(Messages.MessageText[Messages.eNumber.eComponentNoEql].Msg, (long)row["id"], componentDescription, strSizeName);
                            table.messages.log(Messages.eNumber.eComponentNoEql, TableName, (long)row["id"], "components", txt2, startNode);
                            return 1;
                        }

                        if ((double)dt.Rows[0]["eql"] == 0)
                        {
                            string txt3 = string.Format(Messages.MessageText[Messages.eNumber.eComponentZeroEql].Msg, (long)row["id"], componentDescription, strSizeName);
                            table.messages.log(Messages.eNumber.eComponentZeroEql, TableName, (long)row["id"], "components", txt3, startNode);
                            return 1;
                        }

                        hsQtyGidSizeId.Add(key);
                    }
                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.RevitAddin, "validateComponents error:" + ex.Message, true);

            }
            return errors;

        }
        /// <summary>
        /// Checks each distinct curve id, with a leading minus stripped. The curve needs at least
        /// two points and no two points may share an x value. Points are sorted by x, so equal x
        /// values sit next to each other and only neighbours need comparing. Example: x values 0,
        /// 50, 50 fail. The first failure returns the value of messages.log.
        /// </summary>
        public long validateCurves()
        {
            HashSet<string> curveGids = new HashSet<string>();

            string[] pairs;
            char[] delim5 = new char[] { ',' };

            DataTable dtPipes = SqlUtils.read(" select id,size_id,curves,start from " + TableName + " group by curves");
            foreach (DataRow row in dtPipes.Rows)
            {
                pairs = row["curves"].ToString().Split(delim5, StringSplitOptions.RemoveEmptyEntries);
                string diameterName = table.sizes.getName((long)row["size_id"]);
                long startNode = (long)row["start"];
                foreach (string gid_ in pairs)
                {
                    string gid = gid_;
                    if (gid_[0] == '-')
                    {
                        gid = gid_.Substring(1);
                    }
                    if (curveGids.Contains(gid))
                        continue;

                    DataTable dt2 = SqlUtils.read("select name,x,y from curves join eqlcurve on curves.eqlcurve_gid=eqlcurve.gid "
                        + "join components on components.gid= eqlcurve.component_gid " +
                            "WHERE eqlcurve_gid='" + escapeSql(gid) + "' order by x,y");

                    if (dt2.Rows.Count == 0)
                    {
                        string str = string.Format(Messages.MessageText[Messages.eNumber.eCurveNoPoints].Msg, (long)row["id"], table.eqlCurve.getName(gid), diameterName);
                        return table.messages.log(Messages.eNumber.eCurveNoPoints, TableName, (long)row["id"], "components", str, startNode);
                    }

                    string curveName = dt2.Rows[0]["name"].ToString();
                    if (dt2.Rows.Count <= 1)
                    {
                        string txt1 = string.Format(Messages.MessageText[Messages.eNumber.eCurveOnePoint].Msg, (long)row["id"], curveName, diameterName);
                        return table.messages.log(Messages.eNumber.eCurveOnePoint, TableName, (long)row["id"], "components", txt1, startNode);
                    }
                    for (int x = 0; x < dt2.Rows.Count - 1; x++)
                    {
                        DataRow current = dt2.Rows[x];
                        DataRow next = dt2.Rows[x + 1];

                        double currentX = (double)current["x"];
                        // x values closer than 0.000001 count as the same point.
                        if (Math.Abs((double)next["x"] - currentX) < 0.000001)
                        {
                            string txt2 = string.Format(Messages.MessageText[Messages.eNumber.eCurveDupPoint].Msg, (long)row["id"], curveName, diameterName);
                            return table.messages.log(Messages.eNumber.eCurveDupPoint, TableName, (long)row["id"], "components", txt2, startNode);
                        }
                    }

                    curveGids.Add(gid);
                }
            }
            return 0;
        }

        /// <summary>
        /// Returns the start pressure of a pipe starting at the supply node in the given design
        /// area. ExecuteScalar takes the first row, so with several such pipes only one is used. 0
        /// when there is none or it is null.
        /// </summary>
        public double GetSystemPressure(long designAreaId)
        {
            double pressure = 0;

            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {

                command.CommandText = "select  pipes_results.start_pressure from " + TableName
                    + " left join pipes_results on pipes.id=pipes_results.pipes_id" +
                    " and pipes_results.design_area_id=:design_area_id where pipes.start=:id";
                command.Parameters.Add("id", DbType.Int32).Value = table.supply.NodeId;
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;


                object obj = command.ExecuteScalar();
                if (obj != null && obj.GetType() != typeof(System.DBNull))
                    pressure = (double)obj;

            }

            return pressure;
        }
        /// <summary>
        /// True when any loaded pipe uses the node at either end.
        /// </summary>
        public bool findNode(long nodeId)
        {
            foreach (DataRow row in dt.Rows)
            {
                if (nodeId == (long)row["end"] || nodeId == (long)row["start"])
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Unlike setRow(long), an unknown id selects the first row, and an empty table makes
        /// Rows[0] throw.
        /// </summary>
        public void setRowId(long id)
        {
            if (pipeRowMap.ContainsKey(id))
            {
                row = pipeRowMap[id];
            }
            else
            {
                row = dt.Rows[0];
            }
        }
        /// <summary>
        /// Deletes results for every design area, raises "deleteresults" with id 0, and leaves the
        /// in-memory result columns as they are.
        /// </summary>
        internal void resetResults()
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "delete from " + TableNameResults;
                    command.ExecuteNonQuery();
                    changedEvent("deleteresults", 0);
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, TableName + " resetResults() error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Judges from one row only: the current one, or the first one, which also becomes current
        /// when none is selected. Results count as present when its flow is not DBNull. Any
        /// exception gives false.
        /// </summary>
        public bool validResults()
        {
            try
            {
                if (dt == null)
                    return false;
                if (dt.Rows.Count == 0)
                    return false;
                if (row == null)
                    row = dt.Rows[0];
                if (row["real_flow"].GetType() == typeof(System.DBNull))
                    return false;
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any pipe touching the node with a flow magnitude of 0.01 or more makes it flowing.
        /// </summary>
        internal bool isflowing(long nId)
        {
            // The threshold here is 0.01, while readFlowingNodes uses 0.001, so a pipe with a flow
            // between the two can count in one and not the other.
            if (validResults() == false)
                return false;

            foreach (DataRow row_ in dt.Rows)
            {
                if (((long)row_["start"] == nId || (long)row_["end"] == nId) && Math.Abs((double)row_["real_flow"]) >= .01)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Selects the pipe (or the first row when the id is unknown) only to read its EQL. Pipe
        /// length and total length are then saved in feet; the in-memory row is not changed.
        /// </summary>
        internal void changePipeLength(long pipeId, double peakLength)
        {
            try
            {
                setRowId(pipeId);

                utils.saveNow(TableName, pipeId, "pipe_length", ConvertMetricImperial.MtoF(peakLength));
                utils.saveNow(TableName, pipeId, "length", ConvertMetricImperial.MtoF(peakLength + (double)EQL));
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, changePipeLength() error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Moves a pipe to a new display position and shifts the pipes in between. Example: moving
        /// from 7 to 3 changes 3 through 6 into 4 through 7; moving from 3 to 7 changes 4 through 7
        /// into 3 through 6. The pipe then takes its new id, memory is updated to match and a
        /// reorder event is raised.
        /// </summary>
        private void resequenceDisplayId(long newDisplayId, long currentDisplayId)
        {
            try
            {
                if (newDisplayId == currentDisplayId)
                    return;

                if (newDisplayId < currentDisplayId)
                {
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
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "resequenceDisplayId error:" + e.Message, true);
            }
        }

        /// <summary>
        /// Applies the same shift to dt so the grid matches the database without a reload. The view
        /// is re-sorted only when it was unsorted or already sorted by display_id ascending.
        /// </summary>
        private void updateDisplayIdsInMemory(long newDisplayId, long currentDisplayId)
        {
            if (dt == null || row == null || !dt.Columns.Contains("display_id"))
                return;

            bool shouldSortAfterUpdate = shouldSortByDisplayId();
            foreach (DataRow displayRow in dt.Rows)
            {
                if ((long)displayRow["id"] == Id)
                {
                    displayRow["display_id"] = newDisplayId;
                    continue;
                }

                long rowDisplayId = (long)displayRow["display_id"];
                if (newDisplayId < currentDisplayId)
                {
                    if (rowDisplayId >= newDisplayId && rowDisplayId < currentDisplayId)
                        displayRow["display_id"] = rowDisplayId + 1;
                }
                else if (rowDisplayId > currentDisplayId && rowDisplayId <= newDisplayId)
                {
                    displayRow["display_id"] = rowDisplayId - 1;
                }
            }

            if (shouldSortAfterUpdate)
                dt.DefaultView.Sort = "display_id ASC";
        }

        /// <summary>
        /// Normalises the sort text so that "[display_id] ASC" becomes "display_id asc". An empty
        /// sort also counts, while "display_id DESC" does not.
        /// </summary>
        private bool shouldSortByDisplayId()
        {
            if (dt?.DefaultView == null)
                return false;

            string sort = dt.DefaultView.Sort;
            if (string.IsNullOrWhiteSpace(sort))
                return true;

            sort = sort.Replace("[", string.Empty).Replace("]", string.Empty).Trim().ToLowerInvariant();
            return sort == "display_id" || sort == "display_id asc";
        }

        /// <summary>
        /// Called after write() has stored the new elevation. It saves that column, sets the node's
        /// elevation in nodeNames, then gives every loaded pipe touching the node the same
        /// elevation in memory and in the database, in feet. A pipe using the node at both ends
        /// updates only its start. The current row is restored afterwards.
        /// </summary>
        private void saveElevation(bool changeStart, double newElevation)
        {
            long id = Id;
            utils.saveNow(TableName, Id, changeStart ? "start_elevation" : "end_elevation", ConvertMetricImperial.MtoF(newElevation, true));

            //update memory
            double newStart = (double)row["start_elevation"];
            double newEnd = (double)row["end_elevation"];
            long nodeId = changeStart ? (long)row["start"] : (long)row["end"];

            double elevationValue = changeStart ? newStart : newEnd;

            table.nodeNames.setRow(nodeId);
            table.nodeNames.Elevation = elevationValue;

            //update the pipes in the memory dt, save changed rows to database
            foreach (DataRow iterativeRow in dt.Rows)
            {
                string column_name = "";
                if ((long)iterativeRow["start"] == nodeId)
                {
                    column_name = "start_elevation";
                }
                else if ((long)iterativeRow["end"] == nodeId)
                {
                    column_name = "end_elevation";
                }

                if (column_name != "")
                {
                    long data_id_iterative = (long)iterativeRow["id"];
                    iterativeRow[column_name] = elevationValue;
                    utils.saveNow(TableName, data_id_iterative, column_name, ConvertMetricImperial.MtoF(elevationValue, true));
                }
            }
            //reset current row, 
            setRowId(id);
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
            changedEvent("update", 0);
            return;
        }

        /// <summary>
        /// Same propagation as saveElevation for a given node, without updating nodeNames or the
        /// calculation state.
        /// </summary>
        public void setElevation(long node, double elevation)
        {
            foreach (DataRow iterativeRow in dt.Rows)
            {
                string column_name = "";
                if ((long)iterativeRow["start"] == node)
                {
                    column_name = "start_elevation";
                }
                else if ((long)iterativeRow["end"] == node)
                {
                    column_name = "end_elevation";
                }

                if (column_name != "")
                {
                    long data_id_iterative = (long)iterativeRow["id"];
                    iterativeRow[column_name] = elevation;
                    utils.saveNow(TableName, data_id_iterative, column_name, ConvertMetricImperial.MtoF(elevation, true));
                }
            }

            changedEvent("update", 0);
            return;
        }


        /// <summary>
        /// Two UPDATE statements in one command set every pipe end on this node to -1. setElevation
        /// then zeroes the elevations of the matching in-memory rows, which still carry the old
        /// node id, and saves them. An update event is raised by setElevation and again here.
        /// </summary>
        internal void setNodeUnAssigned(long node)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "Update " + TableName + " set " + "start" + "=:unassignedNodeNumber"
                           + " where start=:node;";
                    strSql += "Update " + TableName + " set " + "end" + "=:unassignedNodeNumber"
                           + " where end=:node";
                    command.CommandText = strSql;
                    command.Parameters.Add("node", DbType.Int64).Value = node;
                    command.Parameters.Add("unassignedNodeNumber", DbType.Int32).Value = -1;
                    command.ExecuteNonQuery();
                    setElevation(node, 0);
                    changedEvent("update", 0);
                }
            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "Table Pipe, setNodeUnAssigned error:" + e.Message, true);
            }
        }
        /// <summary>
        /// Joins the size names of every pipe starting at the node, each preceded by " x ".
        /// Example: pipes sized A and B give " x A x B"; no pipes give "".
        /// </summary>
        public string getFittingSize(long endId)
        {
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = "select * from " + TableName + " where start=:node ";
                command.Parameters.Add("node", DbType.Int32).Value = endId;
                SQLiteDataReader reader = command.ExecuteReader();
                DataTable dtt = new DataTable();
                dtt.Load(reader);
                string sizes = "";
                foreach (DataRow row_ in dtt.Rows)
                {
                    sizes += " x " + (string)row_["diameter_name"];
                }
                return sizes;
            }
        }
        /// <summary>
        /// Copies each pipe's dry_pipe from the component matching its schedule. A pipe with no
        /// matching component gets NULL, since the subquery then yields no row.
        /// </summary>
        public void updateDryPipe()
        {
            /**
             * Our dry pipe in the pipes table = the dry pipe of the schedule in the components table
             */
            string sql = $@"update pipes set dry_pipe = (select dry_pipe from components where components.gid = pipes.schedule_gid)";
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                try
                {
                    command.CommandText = sql;
                    command.ExecuteNonQuery();
                    return;
                }
                catch (Exception e)
                {
                    log.fatal(log.eApp.RevitAddin, "Update dry pipe column : " + e.Message, true);
                    return;
                }
            }
        }
        /// <summary>
        /// The argument is used as a start node id. Returns the flow of the first result row, from
        /// any design area, for a pipe starting there, or 0 when none exists.
        /// </summary>
        internal double flowAddedThisStep(long pipeId)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    command.CommandText = "select real_flow,start from pipes_results left join pipes on pipes.id = pipes_results.pipes_id where start =:node";
                    command.Parameters.Add("node", DbType.Int32).Value = pipeId;
                    SQLiteDataReader reader = command.ExecuteReader();
                    DataTable dtt = new DataTable();
                    dtt.Load(reader);
                    return (double)dtt.Rows[0][0];
                }
            }
            catch
            {
                return 0;
            }
        }
        /// <summary>
        /// Collects distinct ids from all pipes. EQL and heater components go to componentGids,
        /// curves as "0", separator, gid, and pumps as the pipe's size id, separator, gid. Flex
        /// entries add their first field to flexGids. The components table is left on the last id
        /// read.
        /// </summary>
        internal void getComponents(ref List<string> componentGids,
            ref List<string> curveGids, ref List<string> flexGids)
        {
            string[] pairs;
            string[] qtyIdx;

            foreach (DataRow row in dt.Rows)
            {
                pairs = row["components_ids"].ToString().Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);
                string[] flexPairs = row["flex_gid_len"].ToString().Split(new string[] { configHA.pairSeperator }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string sQtyGid in pairs)
                {
                    qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);

                    if (qtyIdx.Length != 2)
                    {
                        log.warn(log.eApp.RevitAddin, string.Format(ZenbeRel.res.Str("Pipes Id= {0}"), row["id"].ToString() + " has invalid quantity/guid format. ignoring "));
                        continue;
                    }
                    string gid = qtyIdx[1];

                    table.components.read(gid);
                    if (table.components.ComponentType == (long)Components.eComponentType.EQL)
                    {
                        if (!componentGids.Contains(gid))
                        {
                            componentGids.Add(gid);
                        }
                    }
                    else if (table.components.ComponentType == (long)Components.eComponentType.Curve)
                    {
                        string gidQty = "0" + configHA.qtyIdxSeperator + gid;

                        if (!curveGids.Contains(gidQty))
                        {
                            curveGids.Add(gidQty);
                        }
                    }
                    else if (table.components.ComponentType == (long)Components.eComponentType.Pump)
                    {
                        string gidQty = (long)row["size_id"] + configHA.qtyIdxSeperator + gid;// EQLCurve shares pump curves
                        if (!curveGids.Contains(gidQty))
                        {
                            curveGids.Add(gidQty);
                        }
                    }
                    else if (table.components.ComponentType == (long)Components.eComponentType.Heater)
                    {
                        if (!componentGids.Contains(gid))
                        {
                            componentGids.Add(gid);
                        }
                    }
                }

                foreach (string sQtyGid in flexPairs)
                {
                    qtyIdx = sQtyGid.Split(new string[] { configHA.qtyIdxSeperator }, StringSplitOptions.RemoveEmptyEntries);

                    if (qtyIdx.Length != 2)
                    {
                        log.warn(log.eApp.RevitAddin, string.Format(ZenbeRel.res.Str("Pipes Id= {0}"), row["id"].ToString() + " has invalid flex quantity/guid format. ignoring "));
                        continue;
                    }
                    string gid = qtyIdx[0];
                    table.components.read(gid);

                    if (!flexGids.Contains(gid))
                    {
                        flexGids.Add(gid);
                    }
                }

            }
        }

        /// <summary>
        /// Example: if source pipes carry 100 in total, a pump pipe carrying 100 is not counted and
        /// one carrying 60 is.
        /// </summary>
        public long DivergentPumpFlowCount(long designAreaId)
        {
            //This is the count of all the pipes with pump_effect greater than 0 
            //and the real flow doesn't equal the sum of all the flows coming from the source
            //it indicates the count of pipes bypassing any pumps

            long count = 0;
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = @"SELECT COUNT(*) 
                                            FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            AND ROUND(real_flow,2) != (SELECT ROUND(SUM(ABS(real_flow)),2) 
                                                                        FROM pipes_results 
                                                                        JOIN pipes ON pipes.id = pipes_results.pipes_id 
                                                                        JOIN src ON src.node = pipes.start 
                                                                        WHERE design_area_id = :design_area_id);";

                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object obj = command.ExecuteScalar();
                if (obj.GetType() != typeof(System.DBNull) && obj != null)
                    count = (long)obj;
            }
            return count;
        }

        /// <summary>
        /// Counts the distinct flows, rounded to two decimals, among pipes with a pump effect in
        /// the design area. Example: 50.004, 50.001 and 30 give 2.
        /// </summary>
        public long DistictPumpFlowCount(long designAreaId)
        {
            long count = 0;
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = @"SELECT COUNT(*) FROM 
                                            (SELECT * FROM pipes_results 
                                            WHERE design_area_id = :design_area_id AND pump_effect > 0 
                                            GROUP BY ROUND(real_flow,2)
                                            )";
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                object obj = command.ExecuteScalar();
                if (obj.GetType() != typeof(System.DBNull) && obj != null)
                    count = (long)obj;
            }
            return count;
        }

        /// <summary>
        /// For pipes with a pump effect in the design area, counts how often each minus-prefixed
        /// curve id occurs. Example: "-A,B,-A" gives A = 2. Design area 0 returns an empty map.
        /// </summary>
        public Dictionary<string, int> GetPumps(long designAreaId)
        {
            Dictionary<string, int> pumps = new Dictionary<string, int>();
            if (designAreaId == 0)
            {
                return pumps;
            }

            DataTable dt = new DataTable();
            using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
            {
                command.CommandText = @"SELECT p.curves FROM pipes_results pr
                                JOIN pipes p ON p.id = pr.pipes_id
                                WHERE pr.design_area_id = :design_area_id
                                AND pr.pump_effect > 0";
                command.Parameters.Add("design_area_id", DbType.Int32).Value = designAreaId;
                SQLiteDataReader reader = command.ExecuteReader();
                dt.Load(reader);
                if (dt.Rows.Count == 0)
                {
                    return pumps;
                }
                foreach (DataRow row in dt.Rows)
                {
                    foreach (string curveId in ((string)row["curves"]).Split(new char[] { ',' }))
                    {
                        if (curveId.StartsWith("-"))
                        {
                            string cleanCurveId = curveId.Remove(0, 1);//remove the - sign, we only need to know which curve is the pump
                            if (pumps.ContainsKey(cleanCurveId))
                            {
                                pumps[cleanCurveId]++;
                            }
                            else
                            {
                                pumps[cleanCurveId] = 1;
                            }
                        }
                    }
                }
            }
            return pumps;
        }

        /// <summary>
        /// Recomputes every pipe whose component, flex or schedule text contains the gid, using a
        /// substring test. Ids shorter than 5 characters are rejected and logged. disableCalcs is
        /// held true during the loop, then the previous row and setting are restored and, if
        /// anything changed, the calculation is marked out of date.
        /// </summary>
        public void reCalcAll(string gid)
        {
            //if any pipes use this gid recalc all
            if (dt == null)
                return;

            if (gid == null || gid.Length < 5)
            {
                log.fatal(log.eApp.RevitAddin, "reCalcAll gid invalid", true);
                return;
            }

            DataRow currentRow = row;
            bool bChanged = false;
            bool oldDisableCalcs = hydraulicCalculation.disableCalcs;

            hydraulicCalculation.disableCalcs = true;
            foreach (DataRow row in this.dt.Rows)
            {
                setRow(row);

                if (this.ComponentIds.Contains(gid) ||
                    this.FlexGidLen.Contains(gid) || this.ScheduleGID.Contains(gid))
                {
                    table.pipes.recalcValuesCurrentRow();
                    bChanged = true;
                }
            }
            row = currentRow;
            hydraulicCalculation.disableCalcs = oldDisableCalcs;

            if (bChanged)
                hydraulicCalculation.calcState = eCalcStatus.outofDate;

        }
        /// <summary>
        /// Delete, update, size delete and size insert all trigger a full recalculation; other
        /// actions are ignored.
        /// </summary>
        private void EQLCurve_eqlChangedEvent(string actionName, string gid)
        {
            if (actionName == "delete" || actionName == "update")
            {
                table.pipes.reCalcAll(gid);
            }
            else if (actionName == "deleteSize")
            {
                table.pipes.reCalcAll(gid);
            }
            else if (actionName == "insertSize")
            {
                table.pipes.reCalcAll(gid);
            }
        }
        /// <summary>
        /// Any curve change triggers a full recalculation for that id.
        /// </summary>
        private void Curves_curvesChangedEvent(string actionName, string gid)
        {
            table.pipes.reCalcAll(gid);
        }

        /// <summary>
        /// For "pipeChanged", only pipes whose schedule equals the gid exactly get their diameter,
        /// roughness, C-factor and name refreshed, saved and recalculated. Other actions go through
        /// reCalcAll and its substring match.
        /// </summary>
        private void Components_componentChangedEvent(string actionName, string gid)
        {
            //from componentsForm.saveToDbButton.Click
            if (actionName == "pipeChanged")
            {
                DataRow statusBefore = row;
                bool bChanged = false;
                bool oldDisableCalcs = hydraulicCalculation.disableCalcs;

                hydraulicCalculation.disableCalcs = true;

                foreach (DataRow row in dt.Rows)
                {
                    setRow(row);
                    if (gid == ScheduleGID)
                    {
                        getScheduleInfo(gid,
                            SizeId,
                            out double Diameter_,
                            out double Roughness_,
                            out long Cfactor_,
                            out string ScheduleName_
                            );
                        Diameter = Diameter_;
                        Roughness = Roughness_;
                        Cfactor = Cfactor_;
                        ScheduleName = ScheduleName_;
                        save();
                        bChanged = true;
                        table.pipes.recalcValuesCurrentRow();
                    }
                }

                row = statusBefore;
                hydraulicCalculation.disableCalcs = oldDisableCalcs;
                if (bChanged)
                    hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
            else
                table.pipes.reCalcAll(gid);
        }

        /// <summary>
        /// Finds pipes whose component list contains the gid and sets its quantity to an absolute 0
        /// on each. That removes the entry, then recomputes and saves the row.
        /// </summary>
        internal void deleteComponent(string gid_)
        {
            try
            {
                using (var command = new SQLiteCommand(table.vCalcProjectSqlConnection))
                {
                    string strSql = "select id from pipes where components_ids LIKE '%' || :gid || '%';";
                    command.CommandText = strSql;
                    command.Parameters.Add("gid", DbType.String).Value = gid_;
                    SQLiteDataReader reader = command.ExecuteReader();
                    DataTable dtDeleteComponen = new DataTable();
                    dtDeleteComponen.Load(reader);
                    List<long> pipeIds;
                    pipeIds = dtDeleteComponen.AsEnumerable().Select(p => p.Field<Int64>("id")).ToList();

                    foreach (long id in pipeIds)
                    {
                        setRow(id);
                        table.pipes.setQtyIdx(0, gid_, true, true);
                    }

                }
            }
            catch (Exception ex)
            {
                log.fatal(log.eApp.RevitAddin, "deleteComponent :" + ex.Message, true);
            }
        }

        /// <summary>
        /// Static, so any caller can request a zoom without an instance.
        /// </summary>
        internal static void LookAtPipe(long id)
        {
            pipeZoomEvent?.Invoke(id);
        }

        /// <summary>
        /// Reverses pipes in the database, either all of them or, with skipPositiveFlows, only
        /// those with a flow below -0.001. Pipes without results are skipped in that mode. Example:
        /// flows -5, 0 and 3 flip only the first. The table is then reloaded and the previous pipe
        /// selected again.
        /// </summary>
        internal void flipColumns(bool skipPositiveFlows)
        {
            long id = Id;
            ZenbeRel.res.waitCursor();
            try
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (skipPositiveFlows == true)
                    {
                        //skip any pipes with a positive flow, because that pipe is already flowing in the correct direction
                        try
                        {
                            if ((double)row["real_flow"] >= -.001)
                                continue;
                        }
                        catch
                        {
                            continue;//no results yet
                        }
                    }
                    flipRow(row);
                }

            }
            catch (Exception e)
            {
                log.fatal(log.eApp.RevitAddin, "flipColumns :" + e.Message, true);
            }

            read();
            setRow(id);//restore
            hydraulicCalculation.calcState = eCalcStatus.outofDate;
            ZenbeRel.res.normalCursor(false);

        }
        //by reversing the row(not current row) elements without a save
        public void flipRow(DataRow row, bool emitAndRead = false)
        {
            try
            {
                long idr = (long)row["id"];
                long startr = (long)row["start"];
                long endr = (long)row["end"];
                string directionr = (string)row["direction"];
                double startElevationr = (double)row["start_elevation"];
                double endElevationr = (double)row["end_elevation"];


                directionr = getOppositeDirection(directionr);

                if (directionr != "")
                {

                    utils.saveNow(TableName, idr, "direction", directionr);
                    utils.saveNow(TableName, idr, "x", dDirection[directionr].X);
                    utils.saveNow(TableName, idr, "y", dDirection[directionr].Y);
                    utils.saveNow(TableName, idr, "z", dDirection[directionr].Z);
                }
                else
                {
                    utils.saveNow(TableName, idr, "x", (double)row["x"] * -1);
                    utils.saveNow(TableName, idr, "y", (double)row["y"] * -1);
                    utils.saveNow(TableName, idr, "z", (double)row["z"] * -1);
                }
                utils.saveNow(TableName, idr, "start", endr);
                utils.saveNow(TableName, idr, "end", startr);
                utils.saveNow(TableName, idr, "start_elevation", ConvertMetricImperial.MtoF(endElevationr, true));//reversed
                utils.saveNow(TableName, idr, "end_elevation", ConvertMetricImperial.MtoF(startElevationr, true));//reversed
            }
            catch (Exception e)
            {
                log.info(log.eApp.RevitAddin, "flipColumns row failure:" + e.Message);
            }
            if (emitAndRead)
            {
                read();
                hydraulicCalculation.calcState = eCalcStatus.outofDate;
            }
        }
        /// <summary>
        /// Returns the opposite axis label, or "" for any other text.
        /// </summary>
        static string getOppositeDirection(string dir)
        {
            switch (dir)
            {
                case "+X": { return "-X"; }
                case "-X": { return "+X"; }
                case "+Y": { return "-Y"; }
                case "-Y": { return "+Y"; }
                case "+Z": { return "-Z"; }
                case "-Z": { return "+Z"; }
            }
            return "";

        }


        /// <summary>
        /// Static, so one guard serves every instance while setVals runs.
        /// </summary>
        static bool inSetVal = false;
    }
}
