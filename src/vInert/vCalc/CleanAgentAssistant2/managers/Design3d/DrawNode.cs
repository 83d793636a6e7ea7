using System.Numerics;
using HelixToolkit.Geometry;
using HelixToolkit.SharpDX;
using HelixToolkit.Wpf.SharpDX;

namespace vCalc.CleanAgentAssistant2.managers.Design3d {
    /// <summary>
    /// A node of the drawn network: a sphere at its point, sized by DrawOptions.NodeSize, with a cone
    /// along its pipe when a nozzle sits on it, and a label with its number.
    /// </summary>
    public class DrawNode : MeshGeometryModel3D {
        public long NodeId { get; private set; }
        public Vector3 Point { get; private set; }
        /// <summary>Set when a pressure reducer starts or ends at this node.</summary>
        public bool IsPressureReducer;

        bool isNozzle;
        DrawPipe nozzlePipe;
        Vector3 offsetPoint;

        public DrawNode(Vector3 point, long nodeId, Material material = null) {
            Point = point;
            NodeId = nodeId;
            Material = material ?? DiffuseMaterials.Gray;
            SetOffsetPoint();
            buildGeom();
        }

        public Vector3 GetOffset(Vector3 direction, float length) {
            return Point + direction * length;
        }

        /// <summary>The pipe is the one that ends at the nozzle; without one the nozzle points down.</summary>
        public void SetNozzle(DrawPipe pipe) {
            isNozzle = true;
            nozzlePipe = pipe;
            buildGeom();
        }

        public void ClearNozzle() {
            isNozzle = false;
            nozzlePipe = null;
            buildGeom();
        }

        public void SetOffsetPoint() {
            offsetPoint = Point + new Vector3(DrawOptions.OffsetXY, DrawOptions.OffsetXY, DrawOptions.OffsetZ);
        }

        internal TextInfoExt GetLabelText() {
            return new TextInfoExt { Text = NodeId.ToString(), Origin = offsetPoint, Size = DrawOptions.TextSize };
        }

        public void buildGeom() {
            var mb = new MeshBuilder();
            float radius = new ProxyOptions().NodeSizes[DrawOptions.NodeSize];
            mb.AddSphere(Point, radius, 16, 16);
            if (isNozzle) {
                var direction = nozzlePipe == null ? -Vector3.UnitZ : DrawOptions.VDirections[nozzlePipe.Direction];
                mb.AddCone(Point, Point + direction * radius * 3, radius * 2, true, 16);
            }
            Geometry = mb.ToMeshGeometry3D();
        }
    }
}
