// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Point2d: a 2D point.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Point2d : IEquatable<Point2d>
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public Point2d(double[] xy) : this(xy[0], xy[1]) { }

        public double X { get; }
        public double Y { get; }
        public double this[int i] => i == 0 ? X : Y;

        public static Point2d Origin => new Point2d(0, 0);

        public double GetDistanceTo(Point2d p) => (p - this).Length;
        public Vector2d GetVectorTo(Point2d p) => p - this;
        public Vector2d GetAsVector() => new Vector2d(X, Y);
        public Point2d Add(Vector2d v) => this + v;
        public Point2d Subtract(Vector2d v) => this - v;
        public Point2d MultiplyBy(double f) => new Point2d(X * f, Y * f);
        public Point2d DivideBy(double f) => new Point2d(X / f, Y / f);
        public Point2d RotateBy(double angle, Point2d center) => center + (this - center).RotateBy(angle);
        public Point2d TransformBy(Matrix2d m) => m.Apply(this);
        public bool IsEqualTo(Point2d p) => IsEqualTo(p, Tolerance.Global);
        public bool IsEqualTo(Point2d p, Tolerance tol) => GetDistanceTo(p) <= tol.EqualPoint;

        public Point3d Convert3d() => new Point3d(X, Y, 0);
        public Point3d Convert3d(Plane plane) => new Point3d(plane, this);

        public double[] ToArray() => new[] { X, Y };

        public static Point2d operator +(Point2d p, Vector2d v) => new Point2d(p.X + v.X, p.Y + v.Y);
        public static Point2d operator -(Point2d p, Vector2d v) => new Point2d(p.X - v.X, p.Y - v.Y);
        public static Vector2d operator -(Point2d a, Point2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static bool operator ==(Point2d a, Point2d b) => a.Equals(b);
        public static bool operator !=(Point2d a, Point2d b) => !a.Equals(b);

        public bool Equals(Point2d p) => X == p.X && Y == p.Y;
        public override bool Equals(object obj) => obj is Point2d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => Point3d.Format(X, Y);
    }
}
