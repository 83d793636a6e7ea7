// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Matrix3d: a 4x4 transformation matrix (row-major,
// applied to column vectors).
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix3d : IEquatable<Matrix3d>
    {
        private readonly double[] _m;

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16) throw new ArgumentException("16 values expected");
            _m = (double[])data.Clone();
        }

        private double[] M => _m ?? IdentityArray();

        private static double[] IdentityArray() => new double[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public double this[int row, int column] => M[row * 4 + column];

        public static Matrix3d Identity => new Matrix3d(IdentityArray());

        public static Matrix3d Displacement(Vector3d v) =>
            new Matrix3d(new double[] { 1, 0, 0, v.X, 0, 1, 0, v.Y, 0, 0, 1, v.Z, 0, 0, 0, 1 });

        public static Matrix3d Scaling(double f, Point3d center) =>
            new Matrix3d(new double[] { f, 0, 0, center.X * (1 - f), 0, f, 0, center.Y * (1 - f), 0, 0, f, center.Z * (1 - f), 0, 0, 0, 1 });

        /// <summary>Rotation by angle (right hand) about the axis through center.</summary>
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var u = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            double x = u.X, y = u.Y, z = u.Z;
            var r = new double[]
            {
                t * x * x + c, t * x * y - s * z, t * x * z + s * y, 0,
                t * x * y + s * z, t * y * y + c, t * y * z - s * x, 0,
                t * x * z - s * y, t * y * z + s * x, t * z * z + c, 0,
                0, 0, 0, 1
            };
            var rot = new Matrix3d(r);
            var moved = rot.Apply(center);
            return Displacement(center - moved) * rot;
        }

        /// <summary>Reflection in the plane.</summary>
        public static Matrix3d Mirroring(Plane plane)
        {
            var n = plane.Normal.GetNormal();
            var d = -n.DotProduct(plane.PointOnPlane.GetAsVector());
            return new Matrix3d(new double[]
            {
                1 - 2 * n.X * n.X, -2 * n.X * n.Y, -2 * n.X * n.Z, -2 * n.X * d,
                -2 * n.Y * n.X, 1 - 2 * n.Y * n.Y, -2 * n.Y * n.Z, -2 * n.Y * d,
                -2 * n.Z * n.X, -2 * n.Z * n.Y, 1 - 2 * n.Z * n.Z, -2 * n.Z * d,
                0, 0, 0, 1
            });
        }

        /// <summary>Maps the coordinate system (origin, x, y, z) to world coordinates.</summary>
        public static Matrix3d AlignCoordinateSystem(Point3d fromOrigin, Vector3d fromXAxis, Vector3d fromYAxis, Vector3d fromZAxis,
            Point3d toOrigin, Vector3d toXAxis, Vector3d toYAxis, Vector3d toZAxis)
        {
            var from = FromAxes(fromOrigin, fromXAxis, fromYAxis, fromZAxis);
            var to = FromAxes(toOrigin, toXAxis, toYAxis, toZAxis);
            return to * from.Inverse();
        }

        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new double[] { x.X, y.X, z.X, o.X, x.Y, y.Y, z.Y, o.Y, x.Z, y.Z, z.Z, o.Z, 0, 0, 0, 1 });

        /// <summary>From a plane's coordinates (its X axis chosen by the arbitrary-axis rule) to world.</summary>
        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));
        public static Matrix3d PlaneToWorld(Plane plane)
        {
            var cs = plane.GetCoordinateSystem();
            return FromAxes(cs.Origin, cs.Xaxis, cs.Yaxis, cs.Zaxis);
        }

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();
        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(Apply(Point3d.Origin), Apply(Vector3d.XAxis), Apply(Vector3d.YAxis));

        public Vector3d Translation => new Vector3d(M[3], M[7], M[11]);

        public Matrix3d PostMultiplyBy(Matrix3d right) => this * right;
        public Matrix3d PreMultiplyBy(Matrix3d left) => left * this;

        public Matrix3d Transpose()
        {
            var r = new double[16];
            for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i * 4 + j] = M[j * 4 + i];
            return new Matrix3d(r);
        }

        public double Determinant()
        {
            var m = M;
            double det = 0;
            for (int c = 0; c < 4; c++) det += (c % 2 == 0 ? 1 : -1) * m[c] * Minor(m, 0, c);
            return det;
        }

        private static double Minor(double[] m, int row, int col)
        {
            var s = new double[9];
            int k = 0;
            for (int i = 0; i < 4; i++)
            {
                if (i == row) continue;
                for (int j = 0; j < 4; j++) if (j != col) s[k++] = m[i * 4 + j];
            }
            return s[0] * (s[4] * s[8] - s[5] * s[7]) - s[1] * (s[3] * s[8] - s[5] * s[6]) + s[2] * (s[3] * s[7] - s[4] * s[6]);
        }

        public Matrix3d Inverse()
        {
            var m = M;
            var det = Determinant();
            if (Math.Abs(det) < 1e-300) throw new InvalidOperationException("Singular matrix");
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                    r[j * 4 + i] = ((i + j) % 2 == 0 ? 1 : -1) * Minor(m, i, j) / det;
            return new Matrix3d(r);
        }

        /// <summary>Uniform scale factor of the linear part.</summary>
        public double GetScale() => Math.Pow(Math.Abs(new Matrix3d(new[] { M[0], M[1], M[2], 0, M[4], M[5], M[6], 0, M[8], M[9], M[10], 0, 0, 0, 0, 1 }).Determinant()), 1.0 / 3);

        public bool IsUniscaledOrtho()
        {
            var x = Apply(Vector3d.XAxis); var y = Apply(Vector3d.YAxis); var z = Apply(Vector3d.ZAxis);
            var l = x.Length;
            return Math.Abs(y.Length - l) < 1e-9 && Math.Abs(z.Length - l) < 1e-9
                && Math.Abs(x.DotProduct(y)) < 1e-9 && Math.Abs(y.DotProduct(z)) < 1e-9 && Math.Abs(x.DotProduct(z)) < 1e-9;
        }

        internal Point3d Apply(Point3d p)
        {
            var m = M;
            return new Point3d(m[0] * p.X + m[1] * p.Y + m[2] * p.Z + m[3],
                               m[4] * p.X + m[5] * p.Y + m[6] * p.Z + m[7],
                               m[8] * p.X + m[9] * p.Y + m[10] * p.Z + m[11]);
        }

        internal Vector3d Apply(Vector3d v)
        {
            var m = M;
            return new Vector3d(m[0] * v.X + m[1] * v.Y + m[2] * v.Z,
                                m[4] * v.X + m[5] * v.Y + m[6] * v.Z,
                                m[8] * v.X + m[9] * v.Y + m[10] * v.Z);
        }

        public double[] ToArray() => (double[])M.Clone();

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var x = a.M; var y = b.M;
            var r = new double[16];
            for (int i = 0; i < 4; i++)
                for (int j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (int k = 0; k < 4; k++) s += x[i * 4 + k] * y[k * 4 + j];
                    r[i * 4 + j] = s;
                }
            return new Matrix3d(r);
        }

        public static bool operator ==(Matrix3d a, Matrix3d b) => a.Equals(b);
        public static bool operator !=(Matrix3d a, Matrix3d b) => !a.Equals(b);

        public bool IsEqualTo(Matrix3d other) => IsEqualTo(other, Tolerance.Global);
        public bool IsEqualTo(Matrix3d other, Tolerance tol)
        {
            var a = M; var b = other.M;
            for (int i = 0; i < 16; i++) if (Math.Abs(a[i] - b[i]) > Math.Max(tol.EqualPoint, 1e-12)) return false;
            return true;
        }

        public bool Equals(Matrix3d other)
        {
            var a = M; var b = other.M;
            for (int i = 0; i < 16; i++) if (a[i] != b[i]) return false;
            return true;
        }

        public override bool Equals(object obj) => obj is Matrix3d m && Equals(m);
        public override int GetHashCode() => M[3].GetHashCode() ^ M[7].GetHashCode() ^ M[0].GetHashCode();
        public override string ToString() => Point3d.Format(M);
    }
}
