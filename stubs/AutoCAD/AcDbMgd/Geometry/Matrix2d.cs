// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Matrix2d: a 2D affine transformation.
using System;

namespace Autodesk.AutoCAD.Geometry
{
    public struct Matrix2d
    {
        private readonly double _a, _b, _c, _d, _tx, _ty;

        private Matrix2d(double a, double b, double tx, double c, double d, double ty)
        {
            _a = a; _b = b; _tx = tx; _c = c; _d = d; _ty = ty;
        }

        public static Matrix2d Identity => new Matrix2d(1, 0, 0, 0, 1, 0);
        public static Matrix2d Displacement(Vector2d v) => new Matrix2d(1, 0, v.X, 0, 1, v.Y);

        public static Matrix2d Rotation(double angle, Point2d center)
        {
            double c = Math.Cos(angle), s = Math.Sin(angle);
            return new Matrix2d(c, -s, center.X - c * center.X + s * center.Y, s, c, center.Y - s * center.X - c * center.Y);
        }

        public static Matrix2d Scaling(double f, Point2d center) =>
            new Matrix2d(f, 0, center.X * (1 - f), 0, f, center.Y * (1 - f));

        internal Point2d Apply(Point2d p) => new Point2d(_a * p.X + _b * p.Y + _tx, _c * p.X + _d * p.Y + _ty);

        public static Matrix2d operator *(Matrix2d m, Matrix2d n) =>
            new Matrix2d(m._a * n._a + m._b * n._c, m._a * n._b + m._b * n._d, m._a * n._tx + m._b * n._ty + m._tx,
                         m._c * n._a + m._d * n._c, m._c * n._b + m._d * n._d, m._c * n._tx + m._d * n._ty + m._ty);
    }
}
