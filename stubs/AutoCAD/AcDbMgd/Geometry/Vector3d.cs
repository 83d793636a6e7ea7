// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Vector3d: a 3D vector with its products and angles.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public Vector3d(double[] xyz) : this(xyz[0], xyz[1], xyz[2]) { }
        public Vector3d(Plane plane, Vector2d v) : this(0, 0, 0) { this = plane.U * v.X + plane.V * v.Y; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(LengthSqrd);
        public double LengthSqrd => X * X + Y * Y + Z * Z;

        public Vector3d GetNormal() => GetNormal(Tolerance.Global);
        public Vector3d GetNormal(Tolerance tol)
        {
            var l = Length;
            return l <= tol.EqualVector ? this : this / l;
        }

        public Vector3d Negate() => new Vector3d(-X, -Y, -Z);
        public Vector3d MultiplyBy(double f) => this * f;
        public Vector3d DivideBy(double f) => this / f;
        public Vector3d Add(Vector3d v) => this + v;
        public Vector3d Subtract(Vector3d v) => this - v;
        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;
        public Vector3d CrossProduct(Vector3d v) => new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        /// <summary>Angle between the two, 0..π.</summary>
        public double GetAngleTo(Vector3d v)
        {
            var l = Length * v.Length;
            if (l == 0) return 0;
            return Math.Atan2(CrossProduct(v).Length, DotProduct(v));
        }

        /// <summary>Angle from this to v turning about reference, 0..2π.</summary>
        public double GetAngleTo(Vector3d v, Vector3d reference)
        {
            var a = GetAngleTo(v);
            return CrossProduct(v).DotProduct(reference) < 0 ? 2 * Math.PI - a : a;
        }

        /// <summary>Angle of the vector projected on the plane, from the plane's X axis, 0..2π.</summary>
        public double AngleOnPlane(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            var a = Math.Atan2(DotProduct(cs.Yaxis), DotProduct(cs.Xaxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        public Vector2d Convert2d(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            return new Vector2d(DotProduct(cs.Xaxis), DotProduct(cs.Yaxis));
        }

        public Vector3d GetPerpendicularVector()
        {
            var other = Math.Abs(X) < 1.0 / 64 && Math.Abs(Y) < 1.0 / 64 ? YAxis : ZAxis;
            return other.CrossProduct(this).GetNormal();
        }

        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);
        public Vector3d RotateBy(double angle, Vector3d axis) => TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

        public bool IsZeroLength() => IsZeroLength(Tolerance.Global);
        public bool IsZeroLength(Tolerance tol) => Length <= tol.EqualVector;
        public bool IsUnitLength() => Math.Abs(Length - 1) <= Tolerance.Global.EqualVector;
        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);
        public bool IsEqualTo(Vector3d v, Tolerance tol) => (this - v).Length <= tol.EqualVector;
        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);
        public bool IsParallelTo(Vector3d v, Tolerance tol) =>
            !IsZeroLength(tol) && !v.IsZeroLength(tol) && GetNormal().CrossProduct(v.GetNormal()).Length <= tol.EqualVector;
        public bool IsPerpendicularTo(Vector3d v) => IsPerpendicularTo(v, Tolerance.Global);
        public bool IsPerpendicularTo(Vector3d v, Tolerance tol) =>
            !IsZeroLength(tol) && !v.IsZeroLength(tol) && Math.Abs(GetNormal().DotProduct(v.GetNormal())) <= tol.EqualVector;
        public bool IsCodirectionalTo(Vector3d v) => IsParallelTo(v) && DotProduct(v) > 0;

        public double[] ToArray() => new[] { X, Y, Z };

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => a.Negate();
        public static Vector3d operator *(Vector3d a, double f) => new Vector3d(a.X * f, a.Y * f, a.Z * f);
        public static Vector3d operator *(double f, Vector3d a) => a * f;
        public static Vector3d operator *(Matrix3d m, Vector3d a) => m.Apply(a);
        public static Vector3d operator /(Vector3d a, double f) => new Vector3d(a.X / f, a.Y / f, a.Z / f);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => Point3d.Format(X, Y, Z);
    }
}
