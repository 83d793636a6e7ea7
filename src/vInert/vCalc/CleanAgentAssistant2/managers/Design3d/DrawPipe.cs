/*
 * Represents one pipe of the design as a renderable mesh whose values live in a DataRow. Getters
 * read that row, and setters update it and forward the change to xDesignManagerData.table.pipe
 * after pointing that table at this pipe's Id. After SetNodes links the start and end DrawNode,
 * SetOffsetPoint places the mid point and label anchor. buildGeom then turns the node positions
 * into a solid tube, or into a double cone for selector valves. GetLabelText packs the diameter
 * and length caption at the anchor for PipeNetwork's billboard.
 */
using System;
using System.Data;
using ConvertMetricImperialCAA;
using System.Numerics;

using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    public class DrawPipe : MeshGeometryModel3D {
        /// <summary>
        /// The UniqueId is also the key under which PipeNetwork stores this pipe in Pipes, so
        /// changing it on a live pipe leaves that dictionary keyed by the old value until the next
        /// build.
        /// </summary>
        public string Id {
            get { return (string)row["UniqueId"]; }
            set { row["UniqueId"] = value; }
        }

        public long Start {
            get { return (long)row["RP_ein"]; }
        }
        public string StartNodeName {
            get {
                return (string)row["RP_einText"];
            }
            // Order matters: setRowUniqueId gets the Id from before the rename, then the text is
            // stored and the Id is rebuilt as start-end, e.g. "A" and "B" give "A-B". Exceptions
            // are swallowed, so a failure leaves whatever steps already ran.
            set {
                try {
                    xDesignManagerData.table.pipe.setRowUniqueId(Id);
                    row["RP_einText"] = value;
                    Id = string.Format("{0}-{1}", StartNodeName, EndNodeName);
                    xDesignManagerData.table.pipe.setFieldValue("RP_ein", value, true);
                } catch { }
            }
        }
        public long End {
            get { return (long)row["RP_aus"]; }
        }
        public string EndNodeName {
            get {
                return (string)row["RP_ausText"];
            }
            // Mirrors the StartNodeName setter for the end side; renaming either end changes the
            // pipe's key.
            set {
                try {
                    xDesignManagerData.table.pipe.setRowUniqueId(Id);
                    row["RP_ausText"] = value;
                    Id = string.Format("{0}-{1}", StartNodeName, EndNodeName);
                    xDesignManagerData.table.pipe.setFieldValue("RP_aus", value, true);
                } catch { }
            }
        }
        /// <summary>
        /// Pressure reducers report zero and ignore writes. Otherwise the getter converts the
        /// stored Laenge with MtoF, and the setter converts back with FtoM, stores it in the local
        /// row and sends the same value through writeNow; errors are swallowed.
        /// </summary>
        public double Length {
            get { 
                if (isPressureReducer) {
                    return 0;
                }
                return convertMetricImperialCAA.MtoF((double)row["Laenge"], true, false); 
            }
            set {
                if (isPressureReducer) {
                    return;
                }
                try {
                    var v = convertMetricImperialCAA.FtoM(value, false);
                    row["Laenge"] = v;

                    xDesignManagerData.table.pipe.setRowUniqueId(Id);
                    xDesignManagerData.table.pipe.writeNow("Laenge", v, "Rohrnetz", true);
                } catch { }
            }
        }

        private bool isSelectorValve {
            get {
                return (int)row["Component"] == (int)xDesignManagerData.PipeData.eComponent.SelectorValve;
            }
        }
        private bool isPressureReducer {
            get {
                return (int)row["SystemPart"] == (int)xDesignManagerData.PipeData.eSystemPart.PressureReducer;
            }
        }
        /// <summary>
        /// True when nomPressure is within 0.01 of 300; a missing or non-double value makes the
        /// cast throw, which is caught and read as false.
        /// </summary>
        private bool isHighPressure {
            get {
                try {
                    return Math.Abs((double)row["nomPressure"] - 300) < 0.01;
                } catch { return false; }
            }
        }
        private bool isAdapter {
            get {
                return (int)row["Component"] == (int)xDesignManagerData.PipeData.eComponent.Adapter;
            }
        }

        /// <summary>
        /// Same stored length as Length but converted with other flag arguments and narrowed to
        /// float; geometry and node placement use this value.
        /// </summary>
        public float LengthI {
            get { 
                if (isPressureReducer) {
                    return 0;
                }
                return (float)convertMetricImperialCAA.MtoF((double)row["Laenge"], true, true); 
            }
        }

        /// <summary>
        /// Adapters always report 50 and ignore writes. The setter writes only through the pipe
        /// table's NennweiteNow after selecting this pipe's Id, not into the local row.
        /// </summary>
        public int Diameter {
            get {
                if (isAdapter) {
                    return 50;
                }
                return (int)(long)row["Nennweite"]; 
            }
            set {
                if (isAdapter) {
                    return;
                }
                xDesignManagerData.table.pipe.setRowUniqueId(Id);
                xDesignManagerData.table.pipe.NennweiteNow = value;
            }
        }
        public string DiameterText {
            get { return (string)row["NennweiteText"]; }
        }

        /// <summary>
        /// Index into DrawOptions.VDirections; like Diameter, the setter writes only through the
        /// pipe table.
        /// </summary>
        public int Direction {
            get { return (int)row["Ausrichtung"]; }
            set {
                xDesignManagerData.table.pipe.setRowUniqueId(Id);
                xDesignManagerData.table.pipe.AusrichtungNow = value;
            }
        }

        /// <summary>
        /// Backs every data property; the parameterless constructor leaves it null, so those
        /// properties then throw NullReferenceException.
        /// </summary>
        DataRow row;
        Vector3 OffsetPoint;
        Vector3 midPoint;

        public string LabelText;

        public DrawNode StartNode;
        public DrawNode EndNode;

        public DrawPipe() : base() { }
        /// <summary>
        /// Colour is fixed here from nomPressure, blue for high pressure and black otherwise;
        /// buildGeom overrides it with yellow for selector valves.
        /// </summary>
        public DrawPipe(DataRow row) : base() {
            this.row = row;

            if (isHighPressure) {
                Material = DiffuseMaterials.Blue;
            } else {
                Material = DiffuseMaterials.Black;
            }
        }

        /// <summary>
        /// Must run before buildGeom draws anything, since buildGeom reads both nodes and the mid
        /// point set here. A pressure reducer flags both of its nodes.
        /// </summary>
        public void SetNodes(DrawNode start, DrawNode end) {
            this.StartNode = start;
            this.EndNode = end;

            if (isPressureReducer) {
                start.IsPressureReducer = true;
                end.IsPressureReducer = true;
            }

            SetOffsetPoint();
            buildGeom();
        }

        /// <summary>
        /// Empty for zero or negative length, which covers every pressure reducer. Otherwise
        /// diameter text and/or length plus the feet unit string, split by CRLF when both are
        /// shown.
        /// </summary>
        internal void UpdateLabelText() {
            LabelText = "";
            if (Length <= 0) {
                return;
            }

            if (DrawOptions.ShowDiameter) {
                LabelText += DiameterText;
            }
            if (DrawOptions.ShowLength) {
                if (LabelText != "") {
                    LabelText += "\r\n";
                }
                LabelText += Length + " " + convertMetricImperialCAA.strFeet;
            }
        }
        internal TextInfoExt GetLabelText() {
            UpdateLabelText();

            var t1 = new TextInfoExt();
            t1.Text = LabelText;
            t1.Origin = OffsetPoint;
            t1.Size = DrawOptions.TextSize;

            return t1;
        }

        /// <summary>
        /// Skipped until StartNode is set. The mid point is the start node moved along the pipe
        /// direction by half of LengthI; the anchor shifts it by OffsetXY on X and Y and OffsetZ on
        /// Z.
        /// </summary>
        public void SetOffsetPoint() {
            if (StartNode == null) {
                return;
            }
            midPoint = StartNode.GetOffset(DrawOptions.VDirections[Direction], LengthI / 2);
            // Vector3 is a value type, so the shifts below change only OffsetPoint and leave
            // midPoint on the pipe axis.
            OffsetPoint = midPoint;
            OffsetPoint.X += DrawOptions.OffsetXY;
            OffsetPoint.Y += DrawOptions.OffsetXY;
            OffsetPoint.Z += DrawOptions.OffsetZ;
        }

        public void buildGeom() {
            var mb = new MeshBuilder();

            // The factor turns millimetres into feet, e.g. 50 becomes about 0.164.
            float diameterFt = (float)((Diameter * .0032808416));
            // Drawn as two cones back to back from the mid point, each half the length long, with
            // base radius half the diameter and a tip 0.1 wider, e.g. 0.082 widening to 0.182 for
            // diameter 50. A zero-length valve still turns yellow but keeps its old geometry.
            if (isSelectorValve) {
                Material = DiffuseMaterials.Yellow;
                diameterFt /= 2;
                if (LengthI <= 0) {
                    return;
                }
                mb.AddCone(midPoint, DrawOptions.VDirections[Direction], diameterFt, diameterFt + 0.1f, LengthI / 2, true, true, 32);
                mb.AddCone(midPoint, DrawOptions.VDirections[Direction] * -1, diameterFt, diameterFt + 0.1f, LengthI / 2, true, true, 32);
            } else {
                Vector3 s = StartNode.Point;
                Vector3 e = EndNode.Point;

                // A NaN or infinite coordinate on either end leaves the existing Geometry
                // untouched.
                if (float.IsNaN(s.X) || float.IsNaN(s.Y) || float.IsNaN(s.Z)
                    || float.IsNaN(e.X) || float.IsNaN(e.Y) || float.IsNaN(e.Z)
                    || float.IsInfinity(s.X) || float.IsInfinity(s.Y) || float.IsInfinity(s.Z)
                    || float.IsInfinity(e.X) || float.IsInfinity(e.Y) || float.IsInfinity(e.Z)) {
                    return;
                }
                // Coincident end points give the tube no direction, so nothing is rebuilt.
                if (s.X == e.X && s.Y == e.Y && s.Z == e.Z) {
                    return;
                }
                // Inner diameter 0 makes a solid tube of outer diameter diameterFt with 30
                // segments around.
                mb.AddPipe(s, e, 0, diameterFt, 30);
            }

            Geometry = mb.ToMeshGeometry3D();
        }
    }
}
