/*
 * Builds and updates the 3D marker and label for one node of a pipe network. Each node is a
 * sphere, plus a cone for sprinklers, with a material chosen by its type. Hydraulic results come
 * in through setPressure, setNoPressure and setSprinklerFlow. These record whether pressure and
 * flow are known, and they hide the marker when DrawOptions hides no-flow pipes. GetLabelCandidate
 * combines that stored state with the current DrawOptions settings and either returns a positioned
 * label or null.
 */
using Autodesk.Revit.DB.Electrical;
using HelixToolkit.Wpf;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Numerics;
using System.Windows.Media.Media3D;
using BelsaVia;

namespace vCalc.Managers
{
    /// <summary>
    /// A UIElement3D whose Visual3DModel is modelGroup. A node is hidden by detaching model from
    /// that group, not by removing the element from the scene.
    /// </summary>
    public class DrawNode : System.Windows.UIElement3D
    {
        public long node_id;
        public string node_label;
        /// <summary>
        /// Stored rounded to two decimals by setPosition. It is the sphere centre and the base for
        /// label placement.
        /// </summary>
        public Vector3 position;
        private bool flowing = false;
        public bool IsFlowing { get { return flowing; } }
        public NodeType nt;
        private Vector3 offset_position;
        private Vector3 sprinkler_apex;

        /// <summary>
        /// The -1 values are only initial values. has_pressure and has_spk_flow decide whether
        /// pressure and spk_flow are used, not the sign of the numbers.
        /// </summary>
        private double pressure = -1;
        private double spk_flow = -1;

        private bool has_spk_flow = false;
        private bool has_pressure = false;
        public bool src;

        /// <summary>
        /// Set to false whenever model is detached from modelGroup, and back to true when the node
        /// is shown again.
        /// </summary>
        public bool Show = true;

        public enum NodeType
        {
            NODE,
            SPRINKLER,
            SOURCE,
        }

        public Model3DGroup modelGroup = new Model3DGroup();
        public GeometryModel3D model = new GeometryModel3D();
        /// <summary>
        /// setPosition must run before setNodeType, because setNodeType rebuilds the mesh from
        /// position and sprinkler_apex. The mesh model is then attached once, so the node starts
        /// out visible.
        /// </summary>
        public DrawNode(long node_id, string node_label, Vector3 position)
        {
            this.node_id = node_id;
            this.node_label = node_label;
            this.offset_position = new Vector3();
            this.sprinkler_apex = new Vector3();
            
            this.setPosition(position);
            this.setNodeType(NodeType.NODE);

            this.modelGroup.Children.Add(model);
            this.Visual3DModel = this.modelGroup;

        }

        /// <summary>
        /// Marks the node as having no result. The stored pressure value is kept but ignored
        /// because has_pressure is false. The node is detached only while
        /// DrawOptions.PipeHideNoFlow is on.
        /// </summary>
        public void setNoPressure()
        {
            this.has_pressure = false;
            flowing = false;
            Show = true;
            if (DrawOptions.PipeHideNoFlow && !flowing)
            {
                modelGroup.Children.Remove(model);
                Show = false;
            }
        }

        /// <summary>
        /// A negative flow clears the flag and leaves the old spk_flow untouched. Zero counts as a
        /// real flow and is stored.
        /// </summary>
        public void setSprinklerFlow(double flow)
        {
            if (flow < 0)
            {
                has_spk_flow = false;
            }
            else
            {
                has_spk_flow = true;
                spk_flow = flow;

            }
            updateLabel();
        }
        /// <summary>
        /// A flowing node is re-added only when it is not already attached; on the first call it is
        /// still attached from the constructor.
        /// </summary>
        public void setPressure(double pressure, bool flowing)
        {
            this.flowing = flowing;
            // If hiding is off and the node is not flowing, neither branch runs. Show and the
            // attachment then stay as they were.
            if (DrawOptions.PipeHideNoFlow && !flowing)
            {
                modelGroup.Children.Remove(model);
                Show = false;
            } else if(flowing) {
                this.Show = true;
                if (!this.modelGroup.Children.Contains(model))
                    this.modelGroup.Children.Add(model);
            }
            this.has_pressure = true;
            this.pressure = pressure;
            this.updateLabel();
        }

        /// <summary>
        /// The material is set before updateModel. A type value outside the three enum members
        /// leaves the previous material in place.
        /// </summary>
        public void setNodeType(NodeType nt)
        {
            this.nt = nt;
            if (nt == NodeType.NODE)
            {
                this.model.Material = DrawOptions.NodeMaterial;
            }
            else if (nt == NodeType.SOURCE)
            {
                this.model.Material = DrawOptions.SourceNodeMaterial;
            }
            else if (nt == NodeType.SPRINKLER)
            {
                this.model.Material = DrawOptions.SprinklerNodeMaterial;
            }
            this.updateModel();
        }


        /// <summary>
        /// Replaces the whole mesh on each call. The sphere has radius 0.25 at position.
        /// </summary>
        public void updateModel()
        {
            HelixToolkit.Geometry.MeshBuilder b = new HelixToolkit.Geometry.MeshBuilder();
            // create a small sphere
            b.AddSphere(this.position, 0.25f, 32, 32);

            if(nt == NodeType.SPRINKLER)
            {
                // The cone spans from sprinkler_apex, 0.5 below the node, up to the node centre,
                // with radius 0.5 and 30 segments. Because it reads sprinkler_apex, setPosition
                // must have run first.
                b.AddCone(this.sprinkler_apex, this.position, 0.5f, true, 30);
            }

            this.model.Geometry = b.ToMesh().ToWndMeshGeometry3D(false);
        }

        public void updateLabel()
        {
        }

        /// <summary>
        /// Returns null whenever the node should carry no label. The caller-supplied priority is
        /// passed through unchanged into the candidate.
        /// </summary>
        public LabelCandidate GetLabelCandidate(int priority)
        {
            // A node with a pressure result that is not flowing gets no label while no-flow items
            // are hidden.
            if (this.has_pressure && DrawOptions.PipeHideNoFlow && !this.flowing)
            {
                return null;
            }

            string labelText = "";
            if (DrawOptions.LabelNodes != DrawOptions.NodeLabel.NONE)
            {
                // The significant-node filter applies only once simplePipes has entries. With an
                // empty table every node passes.
                if (vCalcData.table.simplePipes.Count > 0 && DrawOptions.LabelNodes == DrawOptions.NodeLabel.SIGNIFICANT && !vCalcData.table.simplePipes.significantNodes.ContainsKey(this.node_id))
                {
                    return null;
                }

                // The pressure line appears only when pressure display is on and a pressure is
                // known. Otherwise only the label text is used, subject to the same no-flow rule.
                if (DrawOptions.ShowPressure == true && this.has_pressure == true)
                {
                    if (DrawOptions.ShowNoFlow || this.flowing)
                    {
                        if (this.has_spk_flow)
                        {
                            // Flow is rounded to two places, for example 15.678 becomes "15.68".
                            // Lines are joined with CRLF.
                            labelText = this.node_label + "\r\n" + ConvertMetricImperial.formatPressure(this.pressure, "0.##") + " " + ConvertMetricImperial.strPsi + "\r\n" + Math.Round(this.spk_flow, 2).ToString() + " " + ConvertMetricImperial.strGpm;
                        }
                        else
                        {
                            labelText = this.node_label + "\r\n" + ConvertMetricImperial.formatPressure(this.pressure, "0.##") + " " + ConvertMetricImperial.strPsi;
                        }
                    }
                    else
                    {
                        return null;
                    }
                }
                else
                {
                    if (DrawOptions.ShowNoFlow || this.flowing)
                    {
                        labelText = this.node_label;
                    }
                    else
                    {
                        return null;
                    }
                }
            }
            else
            {
                return null;
            }

            // An empty or blank node_label with no pressure line produces no candidate.
            if (string.IsNullOrWhiteSpace(labelText))
            {
                return null;
            }

            // Recomputed here from the rounded position and the current offsets, so offset changes
            // take effect without calling setPosition. For example, position (1,2,3) with offsets
            // 0.5 and 1 gives (1.5,2.5,4).
            this.offset_position.X = (float)(this.position.X + DrawOptions.LabelOffset);
            this.offset_position.Y = (float)(this.position.Y + DrawOptions.LabelOffset);
            this.offset_position.Z = (float)(this.position.Z + DrawOptions.LabelOffsetZ);

            // The key "node:" plus the id, for example "node:42", identifies this node's label.
            return new LabelCandidate
            {
                Key = "node:" + this.node_id.ToString(),
                Text = labelText,
                Position = new Point3D(this.offset_position.X, this.offset_position.Y, this.offset_position.Z),
                Priority = priority,
                FontSize = DrawOptions.FontSize
            };
        }

        /// <summary>
        /// Vector3 is a struct, so this assignment copies the argument before its components are
        /// rounded in the field.
        /// </summary>
        public void setPosition(Vector3 position)
        {
            this.position = position;
            this.position.X = (float) Math.Round(this.position.X, 2);
            this.position.Y = (float) Math.Round(this.position.Y, 2);
            this.position.Z = (float) Math.Round(this.position.Z, 2);
            // These lines read the unrounded argument, not the rounded field. GetLabelCandidate
            // later recomputes the offset from the rounded position.
            this.offset_position.X = (float) (position.X + DrawOptions.LabelOffset);
            this.offset_position.Y = (float)(position.Y + DrawOptions.LabelOffset);
            this.offset_position.Z = (float)(position.Z + DrawOptions.LabelOffsetZ);

            this.sprinkler_apex.X = position.X;
            this.sprinkler_apex.Y = position.Y;
            // The cone end point sits 0.5 below the node, matching the cone height used in
            // updateModel.
            this.sprinkler_apex.Z = position.Z - 0.5F;
            this.updateLabel();
        }
    }
}
