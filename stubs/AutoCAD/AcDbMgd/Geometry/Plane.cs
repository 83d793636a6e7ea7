// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Plane: a plane by point and normal; its X axis
// follows the arbitrary-axis rule of the drawing format.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public class Plane
    {
        public Plane() : this(Point3d.Origin, Vector3d.ZAxis) { }

        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
            var n = Normal;
            var ax = Math.Abs(n.X) < 1.0 / 64 && Math.Abs(n.Y) < 1.0 / 64
                ? Vector3d.YAxis.CrossProduct(n)
                : Vector3d.ZAxis.CrossProduct(n);
            U = ax.GetNormal();
            V = n.CrossProduct(U).GetNormal();
        }

        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            PointOnPlane = origin;
            U = uAxis.GetNormal();
            Normal = uAxis.CrossProduct(vAxis).GetNormal();
            V = Normal.CrossProduct(U);
        }

        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d U { get; }
        internal Vector3d V { get; }

        public CoordinateSystem3d GetCoordinateSystem() => new CoordinateSystem3d(PointOnPlane, U, V);

        public double DistanceTo(Point3d p) => Math.Abs(SignedDistanceTo(p));
        public double SignedDistanceTo(Point3d p) => (p - PointOnPlane).DotProduct(Normal);
        public Point3d ClosestPointTo(Point3d p) => p - Normal * SignedDistanceTo(p);
        public bool IsOn(Point3d p) => DistanceTo(p) <= Tolerance.Global.EqualPoint;
    }
}
