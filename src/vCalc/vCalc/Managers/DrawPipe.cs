/*
 * Builds one pipe of the 3D model from a pipes DataRow and two DrawNode ends. It makes a solid
 * tube mesh between the node positions, picks a material by the current DrawOptions colour mode,
 * and on request produces a text label candidate. The constructor builds the mesh and decides
 * visibility from flow results when no-flow pipes are to be hidden, then refreshes label and
 * colour. Colouring and labels read the shared simplePipes table to tell whether hydraulic results
 * exist. With results, a missing flow value counts as no flow; without results, pipes get the
 * plain material.
 */
using HelixToolkit.Geometry;
using HelixToolkit.Wpf;
using System;
using System.Data;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using BelsaVia;
using ZenbeRel;
using static vCalc.Managers.DrawOptions;

namespace vCalc.Managers
{
    /// <summary>
    /// A WPF 3D element for one pipe; it keeps its row r, so colours and labels read live column
    /// values each time they are computed.
    /// </summary>
    public class DrawPipe : UIElement3D
    {
        public long pipe_id;
        public DrawNode start;
        public DrawNode end;
        Point3D label_position;
        Point3D original_label_position;
        double diameter;
        public DataRow r;
        GeometryModel3D model;

        public bool Show = true;

        public DrawPipe(DrawNode start, DrawNode end, DataRow r, Point3D label_position)
        {
            // The unshifted position is kept so GetLabelCandidate can add offsets to it on each
            // call without them piling up.
            original_label_position = this.label_position = label_position;
            this.start = start;
            this.end = end;
            this.r = r;
            pipe_id = (long)r["id"];

            // The GeometryModel3D is created once. updateModel only swaps its Geometry and the
            // colour methods only its Material, so the same object stays inside the group.
            model = new GeometryModel3D();
            updateModel();
            Model3DGroup group = new Model3DGroup();
            // With hiding on, a pipe whose real_flow magnitude is below 0.005 (for example -0.003)
            // is hidden. When results exist but the row has no flow value, it is hidden too. With
            // no results at all, it stays shown.
            if (DrawOptions.PipeHideNoFlow)
            {
                if (r["real_flow"].GetType() != typeof(DBNull))
                {
                    if (Math.Abs((double)r["real_flow"]) < .005)
                    {
                        Show = false;
                    }
                }
                else if ((vCalcData.table.simplePipes.Count > 0) && (r["real_flow"].GetType() == typeof(DBNull)))
                {
                    Show = false;
                }
            }
            // A hidden pipe still gets a group, just an empty one, so it remains a valid Visual3D;
            // Show also suppresses its label.
            if (Show)
            {
                group.Children.Add(model);
            }
            Visual3DModel = group;
            updateLabel();
            updateColor();
        }

        /// <summary>
        /// Returns true, after applying the invalid material itself, when the row length converted
        /// with MtoF differs from the straight distance between the node positions by more than
        /// 0.1. Rows with no length, or with a non-empty flex_gid_len, are not checked and return
        /// false.
        /// </summary>
        bool checkLength()
        {
            if (r["pipe_length"].GetType() != typeof(DBNull))
            {
                if (r["flex_gid_len"].GetType() == typeof(DBNull) || ((string)r["flex_gid_len"] == ""))
                {
                    if (Math.Abs(ConvertMetricImperial.MtoF((double)r["pipe_length"], true) - System.Numerics.Vector3.Distance(start.position, end.position)) > .1)
                    {
                        setInvalid();
                        return true;
                    }
                }
            }
            return false;
        }

        public void setInvalid()
        {
            model.Material = DrawOptions.InvalidPipeMaterial;
        }

        /// <summary>
        /// If model already exists for this duct
        /// then update its color
        /// </summary>
        public void updateColor()
        {
            // Only the three listed modes change the material; any other value leaves the current
            // material in place.
            switch(DrawOptions.PipeColorMethod)
            {
                case DrawOptions.PipeColorMethods.DEFAULT:
                    colorDefault();
                    break;
                case DrawOptions.PipeColorMethods.FLOW:
                    colorFlow();
                    break;
                case DrawOptions.PipeColorMethods.VELOCITY:
                    colorVelocity();
                    break;
            }
            return;
        }

        /// <summary>
        /// if it has flow color by threshold
        /// if it has zero flow color no flow
        /// </summary>
        void colorFlow()
        {
            //if real flow exists
            if(vCalcData.table.simplePipes.Count > 0 && r["real_flow"].GetType() != typeof(DBNull))
            {
                // Rounding to two decimals before the 0.001 test means a flow that rounds to 0.00,
                // such as 0.004, counts as no flow. A flow of 0.006 rounds to 0.01 and counts as
                // flowing.
                double flow = Math.Abs(Math.Round((double)r["real_flow"], 2));
                if (flow > 0.001)
                {
                    // Flow strictly above PipeThreshold gets the threshold material; flow equal to
                    // it gets the normal material.
                    if(flow > DrawOptions.PipeThreshold)
                    {
                        model.Material = DrawOptions.PipeThresholdMaterial;
                    }
                    else
                    {
                        model.Material = DrawOptions.PipeMaterial;
                    }
                }
                else
                {
                    model.Material = DrawOptions.NoFlowPipeMaterial;
                }
                return;
            }
            // Results exist, but this row has no flow value.
            if (vCalcData.table.simplePipes.Count > 0)
            {
                model.Material = DrawOptions.NoFlowPipeMaterial;
                return;
            }
            // No results exist yet, so the pipe gets the plain material.
            model.Material = DrawOptions.PipeMaterial;
            return;
        }

        /// <summary>
        /// Follows the same three-way rule as colorFlow, but tests the velocity column against the
        /// same PipeThreshold.
        /// </summary>
        void colorVelocity()
        {
            if (vCalcData.table.simplePipes.Count > 0 && r["velocity"].GetType() != typeof(DBNull))
            {
                double velocity = Math.Abs(Math.Round((double)r["velocity"], 2));
                if (velocity > 0.001)
                {
                    if (velocity > DrawOptions.PipeThreshold)
                    {
                        model.Material = DrawOptions.PipeThresholdMaterial;
                    }
                    else
                    {
                        model.Material = DrawOptions.PipeMaterial;
                    }
                }
                else
                {
                    model.Material = DrawOptions.NoFlowPipeMaterial;
                }
                return;
            }
            if (vCalcData.table.simplePipes.Count > 0)
            {
                model.Material = DrawOptions.NoFlowPipeMaterial;
                return;
            }
            model.Material = DrawOptions.PipeMaterial;
            return;
        }

        void colorDefault()
        {
            // checkLength has already applied the invalid material, and the length test takes
            // precedence over any flow state.
            if (checkLength())
            {
                model.Material = DrawOptions.InvalidPipeMaterial;
            }
            else
            {
                // Default mode has no threshold colour; it only separates flowing from not
                // flowing.
                if (vCalcData.table.simplePipes.Count > 0 && r["real_flow"].GetType() != typeof(DBNull))
                {
                    if(Math.Abs(Math.Round((double)r["real_flow"], 2)) > 0.001)
                    {
                        model.Material = DrawOptions.PipeMaterial;
                    }
                    else
                    {
                        model.Material = DrawOptions.NoFlowPipeMaterial;
                    }
                }
                else
                {
                    if (vCalcData.table.simplePipes.Count > 0)
                    {
                        model.Material = DrawOptions.NoFlowPipeMaterial;
                    }
                    else
                    {
                        model.Material = DrawOptions.PipeMaterial;
                    }
                }
            }
        }

        public void updateLabel()
        {
        }

        /// <summary>
        /// Returns null whenever there is nothing to show. Otherwise it returns a label keyed by
        /// pipe id, so repeated calls describe the same label.
        /// </summary>
        public LabelCandidate GetLabelCandidate(int priority)
        {
            // The state check comes first because reading fields of a deleted DataRow throws.
            if(r.RowState == DataRowState.Deleted)
            {
                return null;
            }
            if(!Show)
            {
                return null;
            }
            if(!DrawOptions.ShowPipeLabels)
            {
                return null;
            }

            //hides if pipe does not show off of reduced node
            if (vCalcData.table.simplePipes.Count > 0)
            {
                // In SIGNIFICANT mode, only pipes touching at least one significant node keep a
                // label.
                if(DrawOptions.LabelNodes == DrawOptions.NodeLabel.SIGNIFICANT)
                {
                    if (!(vCalcData.table.simplePipes.significantNodes.ContainsKey(start.node_id) || vCalcData.table.simplePipes.significantNodes.ContainsKey(end.node_id)))
                        return null;
                }
            }

            string label_text = "";
            // noFlowCheck starts as ShowNoFlow and becomes true when the rounded flow magnitude
            // exceeds 0.005. It also gates the diameter and length lines below, so with no results
            // those lines appear only if ShowNoFlow is set.
            bool noFlowCheck = DrawOptions.ShowNoFlow;
            if (vCalcData.table.simplePipes.Count > 0 && r["real_flow"].GetType() != typeof(DBNull))
            {
                double f = Math.Round((double)r["real_flow"], 2);
                if(DrawOptions.ShowNoFlow || Math.Abs(f) > 0.005)
                {
                    noFlowCheck = true;
                }
                if(noFlowCheck)
                {
                    if (DrawOptions.ShowFlow)
                    {
                        // Each line ends in \r\n; the Trim below removes the trailing one.
                        label_text = label_text + f.ToString() + " " + BelsaVia.ConvertMetricImperial.strGpm + "\r\n";
                    }

                    if (DrawOptions.ShowVelocity)
                    {
                        label_text = label_text + Math.Round((double)r["velocity"], 2).ToString() + " " + BelsaVia.ConvertMetricImperial.strFPS + "\r\n";
                    }
                }
            }

            if (noFlowCheck && DrawOptions.ShowPipeDiameter)
            {
                if(r["diameter_name"].GetType() != typeof(DBNull))
                {
                    label_text = label_text + (string)r["diameter_name"] + " " + BelsaVia.ConvertMetricImperial.strInch + "\r\n";
                }
            }

            if (noFlowCheck && DrawOptions.ShowPipeLength)
            {
                if(r["pipe_length"].GetType() != typeof(DBNull))
                {
                    label_text = label_text + Math.Round((double)r["pipe_length"], 2).ToString() + " " + BelsaVia.ConvertMetricImperial.strFeet + "\r\n";
                }
            }

            label_text = label_text.Trim();
            // If no line was selected, the method returns null rather than an empty candidate.
            if (string.IsNullOrWhiteSpace(label_text))
            {
                return null;
            }

            // Offsets are added to the saved original position, so a changed LabelOffset takes
            // effect on the next call.
            label_position.X = original_label_position.X + DrawOptions.LabelOffset;
            label_position.Y = original_label_position.Y + DrawOptions.LabelOffset;
            label_position.Z = original_label_position.Z + DrawOptions.LabelOffsetZ;

            return new LabelCandidate
            {
                Key = "pipe:" + pipe_id.ToString(),
                Text = label_text,
                Position = label_position,
                Priority = priority,
                FontSize = DrawOptions.FontSize
            };
        }

        public void updateModel()
        {
            MeshBuilder meshBuilder = new MeshBuilder();

            // An inner diameter of 0 gives a solid tube with 30 sides. The row diameter is divided
            // by 12, so a value of 6 gives a tube 0.5 units wide.
            meshBuilder.AddPipe(start.position, end.position, 0f, (float)((double)r["diameter"] / 12d), 30);
            // The HelixToolkit mesh is converted to a WPF mesh that replaces the geometry on the
            // same model object.
            model.Geometry = meshBuilder.ToMesh().ToWndMeshGeometry3D(false);
        }

        /// <summary>
        /// Stores the value and rebuilds the mesh; the mesh width itself is read from the row's
        /// diameter column.
        /// </summary>
        public void setDiameter(double diameter)
        {
            this.diameter = diameter;
            updateModel();
        }
    }
}
