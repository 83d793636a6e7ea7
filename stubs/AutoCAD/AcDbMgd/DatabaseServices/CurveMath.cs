// Part of the AutoCAD stand-in: the geometry under every curve. A curve is a chain of pieces,
// straight or circular, each covering a range of the curve's parameter; lengths, points,
// parameters, closest points, areas and intersections are worked out on the pieces.
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal abstract class Piece
    {
        public double P0, P1;
        public abstract double Length { get; }
        public abstract Point3d At(double f);
        /// <summary>Derivative of the point by the fraction.</summary>
        public abstract Vector3d Tangent(double f);
        /// <summary>Fraction of the nearest point, 0..1 (or beyond when extend is set, for lines).</summary>
        public abstract double Closest(Point3d p, bool extend);
        public double FractionOf(double param) => P1 == P0 ? 0 : (param - P0) / (P1 - P0);
        public double ParamOf(double f) => P0 + (P1 - P0) * f;
    }

    internal sealed class LinePiece : Piece
    {
        public LinePiece(Point3d a, Point3d b, double p0, double p1) { A = a; B = b; P0 = p0; P1 = p1; }

        public Point3d A, B;
        public override double Length => A.DistanceTo(B);
        public override Point3d At(double f) => A + (B - A) * f;
        public override Vector3d Tangent(double f) => B - A;

        public override double Closest(Point3d p, bool extend)
        {
            var d = B - A;
            var l2 = d.LengthSqrd;
            if (l2 == 0) return 0;
            var t = (p - A).DotProduct(d) / l2;
            return extend ? t : Math.Max(0, Math.Min(1, t));
        }
    }

    internal sealed class ArcPiece : Piece
    {
        /// <summary>Arc about center in the plane of normal, from start angle through sweep (signed, about normal).</summary>
        public ArcPiece(Point3d center, double radius, Vector3d normal, double start, double sweep, double p0, double p1)
        {
            Center = center; Radius = radius; Normal = normal.GetNormal(); Start = start; Sweep = sweep; P0 = p0; P1 = p1;
            var cs = new Plane(center, Normal).GetCoordinateSystem();
            U = cs.Xaxis; V = cs.Yaxis;
        }

        public Point3d Center;
        public double Radius, Start, Sweep;
        public Vector3d Normal, U, V;

        public override double Length => Radius * Math.Abs(Sweep);
        public double AngleAt(double f) => Start + Sweep * f;
        public override Point3d At(double f)
        {
            var a = AngleAt(f);
            return Center + U * (Radius * Math.Cos(a)) + V * (Radius * Math.Sin(a));
        }

        public override Vector3d Tangent(double f)
        {
            var a = AngleAt(f);
            return (U * (-Math.Sin(a)) + V * Math.Cos(a)) * (Radius * Sweep);
        }

        public override double Closest(Point3d p, bool extend)
        {
            var v = p - Center;
            var a = Math.Atan2(v.DotProduct(V), v.DotProduct(U));
            if (Sweep == 0) return 0;
            // Angle measured from Start in the sweep's direction, 0..2π.
            var rel = (a - Start) * Math.Sign(Sweep);
            rel = Geo.Norm(rel);
            var f = rel / Math.Abs(Sweep);
            if (f <= 1) return f;
            // Outside the arc: the nearer end.
            return p.DistanceTo(At(0)) <= p.DistanceTo(At(1)) ? 0 : 1;
        }
    }

    internal static class Geo
    {
        public const double Tau = 2 * Math.PI;

        public static double Norm(double a)
        {
            a %= Tau;
            return a < 0 ? a + Tau : a;
        }

        /// <summary>A bulge segment from a to b in the plane of normal (bulge = tan of a quarter of the included angle, + counter-clockwise).</summary>
        public static Piece Segment(Point3d a, Point3d b, double bulge, Vector3d normal, double p0, double p1)
        {
            if (Math.Abs(bulge) < 1e-12 || a.IsEqualTo(b)) return new LinePiece(a, b, p0, p1);
            var n = normal.GetNormal();
            var chord = b - a;
            var c = chord.Length;
            var theta = 4 * Math.Atan(bulge);
            var r = c * (1 + bulge * bulge) / (4 * Math.Abs(bulge));
            var s = Math.Abs(bulge) * c / 2;
            var left = n.CrossProduct(chord).GetNormal();
            var mid = a + chord * 0.5;
            var center = mid + left * ((r - s) * Math.Sign(bulge));
            var cs = new Plane(center, n).GetCoordinateSystem();
            var va = a - center;
            var start = Math.Atan2(va.DotProduct(cs.Yaxis), va.DotProduct(cs.Xaxis));
            return new ArcPiece(center, r, n, start, theta, p0, p1);
        }

        /// <summary>Bulge of the arc through a, then m, to b.</summary>
        public static double BulgeOf(Point3d a, Point3d m, Point3d b, Vector3d normal)
        {
            var chord = b - a;
            var c = chord.Length;
            if (c == 0) return 0;
            var left = normal.CrossProduct(chord).GetNormal();
            var h = (m - a).DotProduct(left);
            return 2 * h / c;
        }

        public static double Length(IList<Piece> pieces) => pieces.Sum(p => p.Length);

        public static (Piece Piece, double F) AtParam(IList<Piece> pieces, double param)
        {
            if (pieces.Count == 0) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
            var tol = 1e-9 * Math.Max(1, Math.Abs(param));
            if (param < pieces[0].P0 - tol || param > pieces[pieces.Count - 1].P1 + tol)
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Parameter out of range");
            foreach (var p in pieces) if (param <= p.P1 + tol) return (p, Math.Max(0, Math.Min(1, p.FractionOf(param))));
            return (pieces[pieces.Count - 1], 1);
        }

        public static double DistanceAtParam(IList<Piece> pieces, double param)
        {
            var (piece, f) = AtParam(pieces, param);
            double d = 0;
            foreach (var p in pieces)
            {
                if (p == piece) return d + p.Length * f;
                d += p.Length;
            }
            return d;
        }

        public static double ParamAtDistance(IList<Piece> pieces, double dist)
        {
            var total = Length(pieces);
            if (dist < -1e-9 || dist > total + 1e-9 * Math.Max(1, total)) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Distance out of range");
            double d = 0;
            foreach (var p in pieces)
            {
                var l = p.Length;
                if (dist <= d + l || p == pieces[pieces.Count - 1])
                    return p.ParamOf(l == 0 ? 0 : Math.Max(0, Math.Min(1, (dist - d) / l)));
                d += l;
            }
            return pieces[pieces.Count - 1].P1;
        }

        public static (Piece Piece, double F, Point3d Point) Closest(IList<Piece> pieces, Point3d p, bool extend)
        {
            Piece best = null; double bestF = 0, bestD = double.MaxValue; Point3d bestP = default;
            for (int i = 0; i < pieces.Count; i++)
            {
                var piece = pieces[i];
                var f = piece.Closest(p, extend && piece is LinePiece);
                var q = piece.At(f);
                var d = q.DistanceTo(p);
                if (d < bestD) { bestD = d; best = piece; bestF = f; bestP = q; }
            }
            if (best == null) throw new Runtime.Exception(ErrorStatus.DegenerateGeometry);
            return (best, bestF, bestP);
        }

        public static double ParamAtPoint(IList<Piece> pieces, Point3d p)
        {
            var (piece, f, q) = Closest(pieces, p, false);
            if (q.DistanceTo(p) > 1e-6 * Math.Max(1, Length(pieces))) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Point is not on the curve");
            return piece.ParamOf(f);
        }

        /// <summary>Area enclosed by a closed chain, measured in the plane of normal.</summary>
        public static double Area(IList<Piece> pieces, Vector3d normal)
        {
            if (pieces.Count == 0) return 0;
            var cs = new Plane(pieces[0].At(0), normal).GetCoordinateSystem();
            (double X, double Y) P(Point3d q) { var v = q - cs.Origin; return (v.DotProduct(cs.Xaxis), v.DotProduct(cs.Yaxis)); }
            double twice = 0;
            foreach (var piece in pieces)
            {
                if (piece is ArcPiece arc)
                {
                    // ∮ x dy − y dx along the arc, in plane coordinates.
                    var c = P(arc.Center);
                    var sign = arc.Normal.DotProduct(normal.GetNormal()) >= 0 ? 1 : -1;
                    var a0v = P(arc.At(0)); var a1v = P(arc.At(1));
                    var a0 = Math.Atan2(a0v.Y - c.Y, a0v.X - c.X);
                    var sweep = arc.Sweep * sign;
                    var a1 = a0 + sweep;
                    var r = arc.Radius;
                    twice += r * c.X * (Math.Sin(a1) - Math.Sin(a0)) - r * c.Y * (Math.Cos(a1) - Math.Cos(a0)) + r * r * sweep;
                }
                else
                {
                    var a = P(piece.At(0)); var b = P(piece.At(1));
                    twice += a.X * b.Y - b.X * a.Y;
                }
            }
            return Math.Abs(twice) / 2;
        }

        /// <summary>Points along the chain: ends of lines, and arcs cut into steps of at most the given angle.</summary>
        public static List<Point3d> Sample(IList<Piece> pieces, double maxAngle = Math.PI / 16)
        {
            var pts = new List<Point3d>();
            foreach (var piece in pieces)
            {
                var n = piece is ArcPiece arc ? Math.Max(1, (int)Math.Ceiling(Math.Abs(arc.Sweep) / maxAngle)) : 1;
                for (int i = pts.Count == 0 ? 0 : 1; i <= n; i++) pts.Add(piece.At(i / (double)n));
            }
            return pts;
        }

        /// <summary>Extent points of a chain: every end, and the arcs' quadrant points that lie on them.</summary>
        public static IEnumerable<Point3d> Extent(IList<Piece> pieces) => Sample(pieces, Math.PI / 64);
    }

    /// <summary>Crossings of two curves, worked out on their pieces in the XY plane.</summary>
    internal static class Intersections
    {
        public static void Find(Entity a, Entity b, Intersect mode, Point3dCollection points)
        {
            if (!(a is Curve ca) || !(b is Curve cb)) return;
            var pa = ca.Pieces(); var pb = cb.Pieces();
            var extA = (mode == Intersect.ExtendThis || mode == Intersect.ExtendBoth) && (a is Line || a is Xline || a is Ray);
            var extB = (mode == Intersect.ExtendArgument || mode == Intersect.ExtendBoth) && (b is Line || b is Xline || b is Ray);
            var sa = Geo.Sample(pa, Math.PI / 90); var sb = Geo.Sample(pb, Math.PI / 90);
            for (int i = 0; i + 1 < sa.Count; i++)
                for (int j = 0; j + 1 < sb.Count; j++)
                    if (Cross(sa[i], sa[i + 1], sb[j], sb[j + 1], extA && sa.Count == 2, extB && sb.Count == 2, out var p)
                        && !points.Cast<Point3d>().Any(q => q.DistanceTo(p) < 1e-9))
                        points.Add(p);
        }

        private static bool Cross(Point3d a, Point3d b, Point3d c, Point3d d, bool extAB, bool extCD, out Point3d p)
        {
            p = default;
            double rX = b.X - a.X, rY = b.Y - a.Y, sX = d.X - c.X, sY = d.Y - c.Y;
            var den = rX * sY - rY * sX;
            if (Math.Abs(den) < 1e-15) return false;
            var t = ((c.X - a.X) * sY - (c.Y - a.Y) * sX) / den;
            var u = ((c.X - a.X) * rY - (c.Y - a.Y) * rX) / den;
            const double e = 1e-12;
            if (!extAB && (t < -e || t > 1 + e)) return false;
            if (!extCD && (u < -e || u > 1 + e)) return false;
            p = a + (b - a) * t;
            return true;
        }
    }
}
