/*
 * Holds two bindable editors for the model selection. PlaceHolderNode covers a selected node plus
 * the default pipe that would be added from it, and PlaceHolderPipe covers a selected pipe. Each
 * keeps local copies of values for display: updateData fills them from the shared vCalcData tables
 * after set(id), and clearSelection resets them to the "No Selection" text with Id -1. Setters
 * write straight to those tables, which act as cursors. A row is selected first with setRowId or
 * setRow, then fields of that current row are written, so that order is needed. Name edits and
 * node elevation edits also mark the hydraulic calculation out of date.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Numerics;
using System.Windows;
using System.Windows.Media.Media3D;
using BelsaVia;
using ZenbeRel;

namespace vCalc.Managers
{
    /// <summary>
    /// Selected-node editor. Its size, schedule, length and direction fields are what insertPipe
    /// uses to add a pipe from this node, while name, elevation and significance mirror the node's
    /// nodeNames rows.
    /// </summary>
    public class PlaceHolderNode
    {
        long id;

        string start_node_name;
        string end_node_name;

        long start_node_id = -1;
        bool significant;


        /// <summary>
        /// Starting values for a new pipe are length 10 and size id 6 until the user changes them.
        /// </summary>
        double pipe_length_w = 10;
        double node_elevation = 0;

        long size_id = 6;
        /// <summary>
        /// One of two fixed schedule identifiers, chosen by the project's isEMEA flag when the
        /// object is created.
        /// </summary>
        string schedule_gid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";

        string direction = "+X"; //this direction is the direction from the placeholder to the selected node
        public List<string> dDirection = new()
        {
            "+X",
            "-X",
            "+Y",
            "-Y",
            "+Z",
            "-Z"
        };
        /// <summary>
        /// Unit vector for each direction name; Direction3D and insertPipe look it up by key.
        /// </summary>
        public Dictionary<string, Point3D> dDirection3D = new()
        {
            { "+X", new Point3D(1, 0, 0) },
            { "-X", new Point3D(-1, 0, 0) },
            { "+Y", new Point3D(0, 1, 0) },
            { "-Y", new Point3D(0, -1, 0) },
            { "+Z", new Point3D(0, 0, 1) },
            { "-Z", new Point3D(0, 0, -1) },
        };

        /// <summary>
        /// Display text shown until a node is selected; clearSelection resets it.
        /// </summary>
        string node_xyz = res.Str("No Selection");

        bool follow_new_nodes = true;

        public SelectedModelObject smo;

        public PlaceHolderNode(SelectedModelObject smo)
        {
            this.smo = smo;
            clearSelection();
        }

        public long Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public string StartNodeName
        {
            get
            {
                return start_node_name;
            }
            set
            {
                // Renames the node, re-reads the pipes table so pipe rows show the new name,
                // raises a pipes "update" event and marks results out of date. The field itself is
                // refilled from the table by updateData, not taken from value.
                vCalcData.table.nodeNames.setNodeName(value, this.Id);
                vCalcData.table.pipes.read();
                vCalcData.table.pipes.changedEvent("update", 1);
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
                updateData();
            }
        }
        public string EndNodeName
        {
            get
            {
                return end_node_name;
            }
            set
            {

            }
        }
        public double PipeLengthW
        {
            get
            {
                return pipe_length_w;
            }
            set
            {
                pipe_length_w = value;
            }
        }
        public long SizeId
        {
            get
            {
                return size_id;
            }
            set
            {
                size_id = value;
            }
        }
        public string ScheduleGID
        {
            get
            {
                return schedule_gid;
            }
            set
            {
                schedule_gid = value;
                smo.dm.form.bindNewSelectedPipeSizes();
            }
        }
        public string Direction
        {
            get
            {
                return direction;
            }
            set
            {
                // Unknown names are ignored, so the setter only stores keys that Direction3D can
                // look up.
                if (!dDirection3D.ContainsKey(value))
                {
                    return;
                }
                direction = value;
            }
        }
        public bool Significant
        {
            get
            {
                return significant;
            }
            set
            {
                significant = value;
                // Every nodeNames row for this node gets is_significant written, and rows with no
                // id are skipped. The local flag is set even if no row matches.
                foreach (DataRow r in vCalcData.table.nodeNames.dt.Rows)
                {
                    if (r["id"].GetType() == typeof(DBNull)) { continue; }
                    if ((long)r["node"] == id)
                    {
                        vCalcData.table.nodeNames.setRow(r);
                        vCalcData.table.nodeNames.setFieldValue("is_significant", value);
                    }
                }
                updateData();
            }
        }
        public Point3D Direction3D
        {
            get
            {
                return dDirection3D[direction];
            }
            set
            {

            }
        }
        public double NodeElevation
        {
            get
            {
                return node_elevation;
            }
            set
            {
                // The elevation is written as text, and node_elevation changes only when a
                // matching row exists. The calculation is marked out of date either way.
                foreach (DataRow r in vCalcData.table.nodeNames.dt.Rows)
                {
                    if (r["id"].GetType() == typeof(DBNull)) { continue; }
                    if ((long)r["node"] == id)
                    {
                        vCalcData.table.nodeNames.setRow(r);
                        string v = value.ToString();
                        vCalcData.table.nodeNames.setFieldValue("elevation", v);
                        node_elevation = value;
                        updateData();
                    }
                }
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
            }
        }

        public string NodeXYZ
        {
            get
            {
                return node_xyz;
            }
        }

        public bool FollowNewNodes
        {
            get
            {
                return follow_new_nodes;
            }
            set
            {
                follow_new_nodes = value;
            }
        }

        public void clearSelection()
        {
            // Id -1 marks no selection. updateData returns early only for negative ids, so id 0
            // still counts as a node here.
            start_node_name = end_node_name = node_xyz = res.Str("No Selection");
            node_elevation = 0;
            Id = -1;
        }

        public void set(long id)
        {
            Id = id;
            updateData();
        }

        public long insertPipe()
        {
            // Creates a pipe starting at node Id from the stored length, schedule, size, direction
            // name and that direction's unit vector, and returns whatever pipes.insert returns.
            return vCalcData.table.pipes.insert(Id, pipe_length_w, ScheduleGID, SizeId, direction, Direction3D.X, Direction3D.Y, Direction3D.Z);
        }

        public void updateData()
        {
            if (id < 0) { return; }
            // Scans every row; if several rows match, the values of the last match remain.
            foreach (DataRow r in vCalcData.table.nodeNames.dt.Rows)
            {
                if (r["id"].GetType() == typeof(DBNull)) { continue; }
                if ((long)r["node"] == id)
                {
                    vCalcData.table.nodeNames.setRow(r);
                    start_node_id = vCalcData.table.nodeNames.Node;
                    start_node_name = vCalcData.table.nodeNames.NodeName;
                    node_elevation = vCalcData.table.nodeNames.Elevation;
                    significant = (vCalcData.table.nodeNames.Significant) == 1;
                }
            }
            // The coordinates come from the node held by smo, and are set even when no table row
            // matched.
            node_xyz = "(" + smo.selected_node.position.ToString() + ")";
        }
    }


    /// <summary>
    /// Selected-pipe editor. Each setter ignores edits while Id is 0 or less, positions the pipes
    /// table on this pipe, and writes there.
    /// </summary>
    public class PlaceHolderPipe
    {
        long id;

        string start_node_name;
        string end_node_name;
        string components_text = res.Str("No Selection");
        string start_xyz = res.Str("No Selection");
        string end_xyz = res.Str("No Selection");


        double start_node_elevation;
        double end_node_elevation;
        double pipe_length_w;

        long size_id = 6;
        /// <summary>
        /// Same defaults as PlaceHolderNode until updateData copies the pipe's own size and
        /// schedule.
        /// </summary>
        string schedule_gid = vCalcData.table.projectInformation.isEMEA ? "d1a20531-1730-45c9-bdbd-5ca6db830a5d" : "2ae0376d-bab3-471c-a035-a9c4681dc630";

        string direction;
        public List<string> dDirection = new()
        {
            "+X",
            "-X",
            "+Y",
            "-Y",
            "+Z",
            "-Z"
        };
        public Dictionary<string, Point3D> dDirection3D = new()
        {
            { "+X", new Point3D(1,0,0) },
            { "-X", new Point3D(-1, 0, 0) },
            { "+Y", new Point3D(0, 1, 0) },
            { "-Y", new Point3D(0, -1, 0) },
            { "+Z", new Point3D(0, 0, 1) },
            { "-Z", new Point3D(0, 0, -1) },
        };


        private SelectedModelObject smo;

        public PlaceHolderPipe(SelectedModelObject smo)
        {
            this.smo = smo;
            clearSelection();
        }

        public long Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }
        public string StartNodeName
        {
            get
            {
                return start_node_name;
            }
            set
            {
                if (Id <= 0)  { return; }
                // The pipes cursor must be on this pipe before EndId and the length fields are
                // read or written below.
                vCalcData.table.pipes.setRowId(Id);

                // When the new name resolves to a nodeNames row whose node is drawn, the pipe
                // length becomes the straight distance from that node to the pipe's end node. For
                // example, nodes at (0,0,0) and (3,4,0) give 5 before FtoM conversion. The start
                // elevation is taken from the node's Z.
                if (vCalcData.table.nodeNames.setRow(value))
                {
                    if (smo.dm.nodes.ContainsKey(vCalcData.table.nodeNames.Node))
                    {
                        Vector3 node1 = smo.dm.nodes[vCalcData.table.nodeNames.Node].position;
                        Vector3 node2 = smo.dm.nodes[vCalcData.table.pipes.EndId].position;
                        vCalcData.table.pipes.PipeLength = BelsaVia.ConvertMetricImperial.FtoM(Math.Sqrt(Math.Pow(node2.X - node1.X, 2) + Math.Pow(node2.Y - node1.Y, 2) + Math.Pow(node2.Z - node1.Z, 2)), false);
                        vCalcData.table.pipes.StartElevationNW = BelsaVia.ConvertMetricImperial.FtoM(node1.Z, false);
                        start_node_elevation = vCalcData.table.pipes.StartElevationNW;
                        // Length is PipeLength plus EQL, rounded to decimalPts_ft places. All
                        // three values are then saved at once through saveNow after MtoF
                        // conversion.
                        vCalcData.table.pipes.Length = Math.Round(vCalcData.table.pipes.PipeLength + vCalcData.table.pipes.EQL, ConvertMetricImperial.decimalPts_ft);
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "pipe_length", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.PipeLength, true));
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "start_elevation", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.StartElevationNW, true));
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "length", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.Length, true));
                    }
                }

                // The name is written whether or not it matched a drawn node. An unmatched name
                // still replaces the stored one but leaves length and elevation unchanged.
                vCalcData.table.pipes.write("startNodeName", value);
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
            }
        }
        public string ComponentsText
        {
            get
            {
                return components_text;
            }
        }
        public string StartNodeXYZ
        {
            get
            {
                return start_xyz;
            }
        }
        public string EndNodeXYZ
        {
            get
            {
                return end_xyz;
            }
        }
        public string EndNodeName
        {
            get
            {
                return end_node_name;
            }
            set
            {
                if (Id <= 0) { return; }
                vCalcData.table.pipes.setRowId(Id);
                if (vCalcData.table.nodeNames.setRow(value))
                {
                    if (smo.dm.nodes.ContainsKey(vCalcData.table.nodeNames.Node))
                    {
                        Vector3 node1 = smo.dm.nodes[vCalcData.table.nodeNames.Node].position;
                        // Mirror of StartNodeName: the length is the distance from the new end
                        // node to the pipe's start node, and the end elevation comes from the new
                        // node's Z.
                        Vector3 node2 = smo.dm.nodes[vCalcData.table.pipes.StartId].position;
                        vCalcData.table.pipes.PipeLength = BelsaVia.ConvertMetricImperial.FtoM(Math.Sqrt(Math.Pow(node2.X - node1.X, 2) + Math.Pow(node2.Y - node1.Y, 2) + Math.Pow(node2.Z - node1.Z, 2)), false);
                        vCalcData.table.pipes.EndElevationNW = BelsaVia.ConvertMetricImperial.FtoM(node1.Z, false);
                        end_node_elevation = vCalcData.table.pipes.EndElevationNW;
                        vCalcData.table.pipes.Length = Math.Round(vCalcData.table.pipes.PipeLength + vCalcData.table.pipes.EQL, ConvertMetricImperial.decimalPts_ft);
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "pipe_length", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.PipeLength, true));
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "end_elevation", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.EndElevationNW, true));
                        vCalcData.utils.saveNow("pipes", vCalcData.table.pipes.Id, "length", BelsaVia.ConvertMetricImperial.MtoF(vCalcData.table.pipes.Length, true));
                    }
                }
                vCalcData.table.pipes.write("endNodeName", value);
                vCalc.Calculations.hydraulicCalculation.calcState = vCalc.Calculations.eCalcStatus.outofDate;
            }
        }
        public double StartNodeElevation
        {
            get
            {
                return start_node_elevation;
            }
            set
            {
                if (Id <= 0) 
                { 
                    return; 
                }
                vCalcData.table.pipes.setRowId(Id);
                // Only the stored start elevation changes; end elevation and length stay as they
                // are.
                vCalcData.table.pipes.StartElevation = value;
                start_node_elevation = value;
            }
        }
        public double EndNodeElevation
        {
            get
            {
                return end_node_elevation;
            }
            set
            {
                if (Id <= 0) { return; }
                vCalcData.table.pipes.setRowId(Id);
                vCalcData.table.pipes.EndElevation = value;
                end_node_elevation = value;
            }
        }
        public double PipeLengthW
        {
            get
            {
                return pipe_length_w;
            }
            set
            {
                if (Id <= 0) 
                { 
                    return; 
                }
                vCalcData.table.pipes.setRowId(Id);
                // For a vertical pipe, the end elevation follows the new length along Z; start 10,
                // length 4 and Z -1 give an end of 6. Horizontal pipes keep their end elevation.
                if (vCalcData.table.pipes.Z != 0)
                {
                    vCalcData.table.pipes.EndElevation = vCalcData.table.pipes.StartElevation + (value * vCalcData.table.pipes.Z);
                }
                // pipe_length_w is refilled from the table by updateData.
                vCalcData.table.pipes.PipeLengthW = value;
            }
        }
        public long SizeId
        {
            get
            {
                return size_id;
            }
            set
            {
                if (Id <= 0)
                {
                    return;
                }
                vCalcData.table.pipes.setRowId(Id);
                // After the size changes, the diameter name comes from sizes and the diameter from
                // the eqlCurve row for the pipe's schedule and new size. setValsCurrentRow is then
                // called on the updated row.
                vCalcData.table.pipes.SizeId = value;
                vCalcData.table.pipes.DiameterName = vCalcData.table.sizes.getName(vCalcData.table.pipes.SizeId);
                vCalcData.table.eqlCurve.read(vCalcData.table.pipes.ScheduleGID, vCalcData.table.pipes.SizeId);
                vCalcData.table.pipes.Diameter = vCalcData.table.eqlCurve.Eql;
                vCalcData.table.pipes.setValsCurrentRow();
            }
        }
        public string ScheduleGID
        {
            get
            {
                return schedule_gid;
            }
            set
            {
                if (Id <= 0) 
                { 
                    return; 
                }
                vCalcData.table.pipes.setRowId(Id);

                // Loads the component for this schedule and copies its name, roughness and C
                // factor onto the pipe.
                vCalcData.table.components.read(value);
                vCalcData.table.pipes.ScheduleGID = value;
                vCalcData.table.pipes.ScheduleName = vCalcData.table.components.Name;
                vCalcData.table.pipes.Roughness = vCalcData.table.components.Roughness;
                vCalcData.table.pipes.Cfactor = vCalcData.table.components.CFactor;

                vCalcData.table.eqlCurve.read(value, vCalcData.table.pipes.SizeId);
                // When no curve exists for this schedule and the current size, the diameter is set
                // to 0.
                if (vCalcData.table.eqlCurve.dt.Rows.Count > 0)
                {
                    vCalcData.table.pipes.Diameter = vCalcData.table.eqlCurve.Eql;
                }
                else
                {
                    vCalcData.table.pipes.Diameter = 0;
                }

                vCalcData.table.pipes.setValsCurrentRow();
            }
        }

        public string Direction
        {
            get
            {
                return direction;
            }
            set
            {
                // Unknown names are rejected before the Id check, so this setter only writes one
                // of the six keys.
                if (!dDirection3D.ContainsKey(value))
                {
                    return;
                }
                if (Id <= 0) 
                { 
                    return; 
                }
                vCalcData.table.pipes.setRowId(Id);
                vCalcData.table.pipes.Direction = value;
                vCalcData.table.pipes.X = dDirection3D[value].X;
                vCalcData.table.pipes.Y = dDirection3D[value].Y;
                vCalcData.table.pipes.Z = dDirection3D[value].Z;

                // The end elevation follows the vertical component. With start 100 and length 5,
                // +Z gives 105, -Z gives 95, and a horizontal direction keeps 100. save then
                // stores the row.
                if (dDirection3D[value].Z > 0)
                {
                    vCalcData.table.pipes.EndElevationNW = vCalcData.table.pipes.StartElevation + vCalcData.table.pipes.PipeLength;
                }
                else if (dDirection3D[value].Z < 0)
                {
                    vCalcData.table.pipes.EndElevationNW = vCalcData.table.pipes.StartElevation - vCalcData.table.pipes.PipeLength;
                }
                else
                {
                    vCalcData.table.pipes.EndElevationNW = vCalcData.table.pipes.StartElevation;
                }

                vCalcData.table.pipes.save();
            }
        }
        public Point3D Direction3D
        {
            get
            {
                return dDirection3D[direction];
            }
            set
            {

            }
        }

        public void clearSelection()
        {
            // The chained assignment briefly sets direction to the No Selection text; it is then
            // reset to +X so Direction3D still finds a key.
            start_node_name = end_node_name = direction = start_xyz = end_xyz = components_text = res.Str("No Selection");
            Id = -1;
            pipe_length_w = start_node_elevation = end_node_elevation = 0;
            direction = "+X";
        }

        public void set(long id)
        {
            Id = id;
            updateData();
        }

        public void delete()
        {
            // Deletes the pipe row by id, then clears the selection held by smo.
            vCalcData.table.pipes.delete(id);
            smo.clearSelection();
        }

        public void updateData()
        {
            // Ids of 0 and below mean no selection. Otherwise the cursor is moved and every
            // display field is copied from the current pipe row.
            if (id <= 0) { return; }
            vCalcData.table.pipes.setRowId(Id);
            start_node_name = vCalcData.table.pipes.StartNodeName;
            end_node_name = vCalcData.table.pipes.EndNodeName;
            pipe_length_w = vCalcData.table.pipes.PipeLength;
            start_node_elevation = vCalcData.table.pipes.StartElevation;
            end_node_elevation = vCalcData.table.pipes.EndElevation;
            size_id = vCalcData.table.pipes.SizeId;
            schedule_gid = vCalcData.table.pipes.ScheduleGID;
            direction = vCalcData.table.pipes.Direction;
            components_text = vCalcData.table.pipes.ComponentStr;
            // Coordinates come from the drawn pipe held by smo rather than from the table.
            start_xyz = "(" + smo.selected_pipe.start.position.ToString() + ")";
            end_xyz = "(" + smo.selected_pipe.end.position.ToString() + ")";
        }
    }
}
