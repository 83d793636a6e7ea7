// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point3d: a 3D point.
using System;
using System.Globalization;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Point3d(double[] xyz) : this(xyz[0], xyz[1], xyz.Length > 2 ? xyz[2] : 0) { }
        public Point3d(Plane plane, Point2d p) : this(0, 0, 0) { this = plane.PointOnPlane + plane.U * p.X + plane.V * p.Y; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public static Point3d Origin => new Point3d(0, 0, 0);

        public double DistanceTo(Point3d p) => (p - this).Length;
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public Vector3d GetAsVector() => new Vector3d(X, Y, Z);
        public Point3d Add(Vector3d v) => this + v;
        public Point3d Subtract(Vector3d v) => this - v;
        public Point3d MultiplyBy(double f) => new Point3d(X * f, Y * f, Z * f);
        public Point3d DivideBy(double f) => new Point3d(X / f, Y / f, Z / f);
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) => TransformBy(Matrix3d.Rotation(angle, axis, center));
        public Point3d ScaleBy(double factor, Point3d center) => TransformBy(Matrix3d.Scaling(factor, center));

        public Point2d Convert2d(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            var v = this - cs.Origin;
            return new Point2d(v.DotProduct(cs.Xaxis), v.DotProduct(cs.Yaxis));
        }

        /// <summary>Projects the point onto the plane along the given direction.</summary>
        public Point3d Project(Plane plane, Vector3d direction)
        {
            var n = plane.Normal;
            var d = direction.DotProduct(n);
            if (Math.Abs(d) < 1e-15) return this;
            var t = (plane.PointOnPlane - this).DotProduct(n) / d;
            return this + direction * t;
        }

        public Point3d OrthoProject(Plane plane) => Project(plane, plane.Normal);

        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        public double[] ToArray() => new[] { X, Y, Z };

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Point3d operator *(Matrix3d m, Point3d p) => m.Apply(p);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => Format(X, Y, Z);

        internal static string Format(params double[] v) =>
            "(" + string.Join(",", Array.ConvertAll(v, d => d.ToString("0.########", CultureInfo.InvariantCulture))) + ")";
    }
}
