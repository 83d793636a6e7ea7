// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Vector2d: a 2D vector.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector2d : IEquatable<Vector2d>
    {
        public Vector2d(double x, double y) { X = x; Y = y; }

        public double X { get; }
        public double Y { get; }

        public static Vector2d XAxis => new Vector2d(1, 0);
        public static Vector2d YAxis => new Vector2d(0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y);
        public double LengthSqrd => X * X + Y * Y;

        /// <summary>Angle from the X axis, 0..2π.</summary>
        public double Angle
        {
            get
            {
                var a = Math.Atan2(Y, X);
                return a < 0 ? a + 2 * Math.PI : a;
            }
        }

        public Vector2d GetNormal() => Length == 0 ? this : this / Length;
        public Vector2d Negate() => new Vector2d(-X, -Y);
        public Vector2d MultiplyBy(double f) => this * f;
        public Vector2d DivideBy(double f) => this / f;
        public double DotProduct(Vector2d v) => X * v.X + Y * v.Y;
        public Vector2d GetPerpendicularVector() => new Vector2d(-Y, X);

        /// <summary>Angle between the two, 0..π.</summary>
        public double GetAngleTo(Vector2d v) => Math.Abs(Math.Atan2(X * v.Y - Y * v.X, DotProduct(v)));

        public Vector2d RotateBy(double angle) =>
            new Vector2d(X * Math.Cos(angle) - Y * Math.Sin(angle), X * Math.Sin(angle) + Y * Math.Cos(angle));

        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;
        public bool IsEqualTo(Vector2d v) => (this - v).Length <= Tolerance.Global.EqualVector;
        public bool IsParallelTo(Vector2d v) => Math.Abs(GetNormal().X * v.GetNormal().Y - GetNormal().Y * v.GetNormal().X) <= 1e-10;

        public Vector3d Convert3d() => new Vector3d(X, Y, 0);

        public double[] ToArray() => new[] { X, Y };

        public static Vector2d operator +(Vector2d a, Vector2d b) => new Vector2d(a.X + b.X, a.Y + b.Y);
        public static Vector2d operator -(Vector2d a, Vector2d b) => new Vector2d(a.X - b.X, a.Y - b.Y);
        public static Vector2d operator -(Vector2d a) => a.Negate();
        public static Vector2d operator *(Vector2d a, double f) => new Vector2d(a.X * f, a.Y * f);
        public static Vector2d operator *(double f, Vector2d a) => a * f;
        public static Vector2d operator /(Vector2d a, double f) => new Vector2d(a.X / f, a.Y / f);
        public static bool operator ==(Vector2d a, Vector2d b) => a.Equals(b);
        public static bool operator !=(Vector2d a, Vector2d b) => !a.Equals(b);

        public bool Equals(Vector2d v) => X == v.X && Y == v.Y;
        public override bool Equals(object obj) => obj is Vector2d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397);
        public override string ToString() => Point3d.Format(X, Y);
    }
}
