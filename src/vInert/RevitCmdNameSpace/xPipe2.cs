/*
 * Two plain data holders. xPipe2 pairs a point with its owning Revit element, a start node number
 * and an optional second point that defaults to null. xManifoldDetails keeps the length, size and
 * direction it was constructed with.
 */
using Autodesk.Revit.DB;

namespace RevitCmdNameSpace
{
    public class xPipe2
    {
        public XYZ xyz { get; set; }
        public Element owner { get; set; }
        public int startNode { get; set; }
        public XYZ redraw { get; set; }
        public xPipe2(XYZ xyz, Element owner, int startNode, XYZ redraw = null)
        {
            this.xyz = xyz;
            this.owner = owner;
            this.startNode = startNode;
            this.redraw = redraw;
        }

        public override string ToString()
        {
            return base.ToString();
        }
    }

    public class xManifoldDetails
    {
        public double length { get; set; }
        public double size { get; set; }
        public XYZ direction { get; set; }
        public xManifoldDetails(double length, double size, XYZ direction)
        {
            this.length = length;
            this.size = size;
            this.direction = direction;
        }
    }
}
