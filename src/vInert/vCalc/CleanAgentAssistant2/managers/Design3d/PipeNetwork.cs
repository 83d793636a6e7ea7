/*
 * Builds the drawable pipe network from xDesignManagerData's pipe table. BuildModel resets all
 * maps, copies each pipe row into a cloned table as a DrawPipe and indexes pipes by start and end
 * node. When some pipe starts at node 0, it walks outward from that root level by level, placing
 * each end node from its start node, the pipe direction and length, and building geometry and
 * captions on the way. Nozzles are then attached and all captions rendered into one billboard
 * texture; later calls refresh labels, node sizes and nozzles without a rebuild.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HelixToolkit.Wpf.SharpDX;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;
using System.Windows.Media.Media3D;

using System.Numerics;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    class PipeNetwork {
        /// <summary>
        /// Filled during the walk or by UpdateLabels and always rendered into Labels.Geometry as a
        /// whole.
        /// </summary>
        public List<TextInfoExt> LabelsText { get; private set; }
        public BillboardTextModel3D Labels = new BillboardTextModel3D();

        public Dictionary<string, DrawPipe> Pipes { get; private set; }
        public Dictionary<long, DrawNode> Nodes { get; private set; }

        private Dictionary<string, DrawPipe> lastPipes;
        private Dictionary<string, bool> seenPipes;
        private Dictionary<string, bool> validPipes;
        private Dictionary<long, DrawNode> lastNodes;

        /// <summary>
        /// Node id to the ids of pipes starting there; endMap likewise for pipes ending there. A
        /// duplicate pipe id appears twice in a list, but Pipes keeps only the last DrawPipe.
        /// </summary>
        Dictionary<long, List<string>> startMap;
        Dictionary<long, List<string>> endMap;
        /// <summary>
        /// Schema-only clone from clearData; each DrawPipe's row is a copy imported here, so pipes
        /// hold the row values as of the build.
        /// </summary>
        DataTable dtClone;

        DrawModel parent;
        public PipeNetwork(DrawModel parent) {
            this.parent = parent;
            // Captions are excluded from hit testing so clicks reach the meshes behind them.
            Labels.IsHitTestVisible = false;
        }

        /// <summary>
        /// ImportRow appends, so the last row of the clone is the copy just made.
        /// </summary>
        DrawPipe importRow(DataRow row) {
            dtClone.ImportRow(row);
            var dp = new DrawPipe(dtClone.Rows[dtClone.Rows.Count - 1]);

            Pipes[dp.Id] = dp;
            return dp;
        }


        /// <summary>
        /// Requires clearData first. Node 0 is created as the red root whenever a pipe starts at
        /// it, at a height that depends on whether FlaschenAnzahl is at most one.
        /// </summary>
        void buildStartMap() {
            foreach (DataRow row in xDesignManagerData.table.pipe.dt.Rows) {
                var dp = importRow(row);
                validPipes[dp.Id] = true;

                if (dp.Start == 0) {
                    float HSensor = 6.4829397f;
                    if (xDesignManagerData.table.plant.FlaschenAnzahl <= 1) {
                        HSensor = 5.325f;
                    }
                    Nodes[0] = new DrawNode(new System.Numerics.Vector3(0f, 0f, HSensor), 0, PhongMaterials.Red);
                }
                if (startMap.ContainsKey(dp.Start)) {
                    startMap[dp.Start].Add(dp.Id);
                } else {
                    startMap[dp.Start] = new List<string> { dp.Id };
                }
                if (endMap.ContainsKey(dp.End)) {
                    endMap[dp.End].Add(dp.Id);
                } else {
                    endMap[dp.End] = new List<string> { dp.Id };
                }
            }
        }


        /// <summary>
        /// Any node closer than 12 units to the camera switches nodes to Extra Small, otherwise
        /// back to Normal; geometry is rebuilt only on a change, e.g. moving from 15 to 10 units
        /// away triggers one rebuild.
        /// </summary>
        internal void CheckNodeResize(Point3D camPos, long lastCameraCheckTime) {
            bool nodeNear = false;
            foreach (var nodeId in Nodes.Keys) {
                var len = Math.Sqrt(Math.Pow(camPos.X - Nodes[nodeId].Point.X, 2) + Math.Pow(camPos.Y - Nodes[nodeId].Point.Y, 2) + Math.Pow(camPos.Z - Nodes[nodeId].Point.Z, 2));
                if (len < 12) {
                    nodeNear = true;
                    break;
                }
            }
            if (nodeNear && DrawOptions.NodeSize != "Extra Small") {
                DrawOptions.NodeSize = "Extra Small";
                UpdateNodeSize();
            } else if (!nodeNear && DrawOptions.NodeSize != "Normal") {
                DrawOptions.NodeSize = "Normal";
                UpdateNodeSize();
            }
        }

        /// <summary>
        /// Centre of the pipe mesh's bounding sphere; the id must exist in Pipes.
        /// </summary>
        internal Point3D GetPipeZoomPoint(string uniqueId) {
            var pp = Pipes[uniqueId].Geometry.BoundingSphere.Center;
            return new Point3D(pp.X, pp.Y, pp.Z);
        }

        /// <summary>
        /// Nothing happens until the pipe table exists. Without a pipe starting at node 0, Nodes
        /// stays empty and the billboard is rendered from an empty list.
        /// </summary>
        public void BuildModel() {
            if (xDesignManagerData.table.pipe.dt == null) {
                return;
            }
            clearData();
            buildStartMap();
            if (Nodes.ContainsKey(0)) {
                followPipeNetwork();
                setNozzles();
            }

            Labels.Geometry = BitmapExtensions.ToBillboardImage3D(LabelsText, parent.EffectsManager, 2048, 2048, true);
        }

        private void addOrphanedPipes() {
            if (xDesignManagerData.table.pipe.dt.Rows.Count == seenPipes.Count || lastPipes == null) {
                return;
            }
            foreach (KeyValuePair<string, DrawPipe> entry in lastPipes) {
                if (!(seenPipes.ContainsKey(entry.Value.Id)) && validPipes.ContainsKey(entry.Value.Id)) {
                    addOrphanedPipe(entry.Value);
                }
            }

        }
        private void addOrphanedPipe(DrawPipe pipe) {
            Pipes[pipe.Id] = pipe;
            LabelsText.Add(pipe.GetLabelText());

            if (!Nodes.ContainsKey(pipe.Start)) {
                Nodes[pipe.Start] = pipe.StartNode;
                LabelsText.Add(pipe.StartNode.GetLabelText());
            }
            if (!Nodes.ContainsKey(pipe.End)) {
                Nodes[pipe.End] = pipe.EndNode;
                LabelsText.Add(pipe.EndNode.GetLabelText());
            }
        }

        /// <summary>
        /// Each nozzle goes to its RP_ein node if that node was reached, with the first pipe ending
        /// there, or null when none does.
        /// </summary>
        private void setNozzles() {
            foreach (DataRow row in xDesignManagerData.table.nozzle.dt.Rows) {
                long ein = (long)row["RP_ein"];
                if (Nodes.ContainsKey(ein)) {
                    DrawPipe pipe = null;
                    if (endMap.ContainsKey(ein)) {
                        pipe = Pipes[endMap[ein][0]];
                    }
                    Nodes[ein].SetNozzle(pipe);
                }
            }
        }

        /// <summary>
        /// seenStarts keeps a node from being expanded twice, so loops and converging branches end.
        /// Nodes not reachable from node 0 never get a position and their pipes are never drawn.
        /// </summary>
        void followPipeNetwork() {
            List<long> startNodes = new List<long>() { 0 };
            var seenStarts = new Dictionary<long, bool>();
            while (startNodes.Count > 0) {
                List<long> endNodes = new List<long>();
                foreach (var start in startNodes) {
                    if (!seenStarts.ContainsKey(start)) {
                        seenStarts[start] = true;
                        endNodes.AddRange(processStartNode(start));
                    }
                }
                startNodes = endNodes;
            }
        }

        /// <summary>
        /// Only the first pipe to reach an end node places it, at the start node moved along the
        /// pipe direction by LengthI; later pipes reuse that position. End nodes of pipes leaving
        /// node 0 are blue.
        /// </summary>
        void processPipeNodes(string pipeId) {
            if (!Nodes.ContainsKey(Pipes[pipeId].End)) {
                if (Pipes[pipeId].Start == 0) {
                    Nodes[Pipes[pipeId].End] = new DrawNode(
                        (Nodes[Pipes[pipeId].Start].GetOffset(DrawOptions.VDirections[Pipes[pipeId].Direction], Pipes[pipeId].LengthI))
                        , Pipes[pipeId].End, PhongMaterials.Blue
                    );
                } else {
                    Nodes[Pipes[pipeId].End] = new DrawNode(
                        (Nodes[Pipes[pipeId].Start].GetOffset(DrawOptions.VDirections[Pipes[pipeId].Direction], Pipes[pipeId].LengthI))
                        , Pipes[pipeId].End
                    );
                }
            }
        }

        internal void UpdateNodeSize() {
            foreach (long nodeId in Nodes.Keys) {
                Nodes[nodeId].buildGeom();
            }
        }

        /// <summary>
        /// Nodes first, then pipes; pass refreshOffset after offset options change so anchors are
        /// recomputed before rendering.
        /// </summary>
        internal void UpdateLabels(bool refreshOffset = false) {
            LabelsText = new List<TextInfoExt>();
            foreach (long nodeId in Nodes.Keys) {
                if (refreshOffset) {
                    Nodes[nodeId].SetOffsetPoint();
                }
                LabelsText.Add(Nodes[nodeId].GetLabelText());
            }
            foreach (string pipeId in Pipes.Keys) {
                if (refreshOffset) {
                    Pipes[pipeId].SetOffsetPoint();
                }
                LabelsText.Add(Pipes[pipeId].GetLabelText());
            }

            Labels.Geometry = BitmapExtensions.ToBillboardImage3D(LabelsText, parent.EffectsManager, 2048, 2048, true);
        }

        /// <summary>
        /// The start node is already in Nodes, being the root or an end node placed on an earlier
        /// level.
        /// </summary>
        List<long> processStartNode(long startNode) {
            List<long> endNodes = new List<long>();

            if (!startMap.ContainsKey(startNode)) {
                return endNodes;
            }

            foreach (string pipeId in startMap[startNode]) {

                processPipeNodes(pipeId);

                Pipes[pipeId].SetNodes(Nodes[Pipes[pipeId].Start], Nodes[Pipes[pipeId].End]);


                // Checked before this pipe is marked seen, so a node where several pipes end gets
                // its caption only once. endMap holds this End because both maps come from the
                // same rows.
                bool endLabelled = endMap[Pipes[pipeId].End].Exists(id => seenPipes.ContainsKey(id));
                seenPipes[pipeId] = true;
                LabelsText.Add(Pipes[pipeId].GetLabelText());
                if (!endLabelled) {
                    LabelsText.Add(Nodes[Pipes[pipeId].End].GetLabelText());
                }
                endNodes.Add(Pipes[pipeId].End);
            }
            return endNodes;
        }

        /// <summary>
        /// The previous dictionaries are kept in lastPipes and lastNodes before being replaced.
        /// </summary>
        void clearData() {
            startMap = new Dictionary<long, List<string>>();
            endMap = new Dictionary<long, List<string>>();
            seenPipes = new Dictionary<string, bool>();
            validPipes = new Dictionary<string, bool>();
            lastPipes = Pipes;
            Pipes = new Dictionary<string, DrawPipe>();
            lastNodes = Nodes;
            Nodes = new Dictionary<long, DrawNode>();
            LabelsText = new List<TextInfoExt>();

            dtClone = xDesignManagerData.table.pipe.dt.Clone();
        }

        private void clearNozzles() {
            foreach (var nodeId in Nodes.Keys) {
                Nodes[nodeId].ClearNozzle();
            }
        }

        /// <summary>
        /// Clearing first removes nozzles whose rows no longer exist.
        /// </summary>
        internal void UpdateNozzles() {
            clearNozzles();
            setNozzles();
        }
    }
}
