/*
 * Computes cut and fill volumes between two triangulated surfaces. Each triangle of the first
 * surface is overlaid on the nearby triangles of the second, and each pair is clipped to the area
 * they share, and also to the boundary when it has at least three vertices. Each triangle becomes
 * a plane z = A·x + B·y + C. The difference of the two planes is split into its positive and
 * negative halves, and each half is integrated exactly over the clipped polygon. All geometry is
 * shifted into the first surface's offset frame, so the arithmetic works on small coordinates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>Khối lượng giữa hai mặt TIN.</summary>
    public static class TinTinVolume
    {
        /// <summary>
        /// Cut builds up where the first surface lies above the second, and fill where it lies
        /// below; both come out non-negative. Area and the triangle count include only overlaps
        /// that survive clipping with an area of at least 1e-10.
        /// </summary>
        public static TinTinResult Compute(TinModel before, TinModel after,
            IReadOnlyList<(double X, double Y)> boundary = null)
        {
            double ox = before.OffsetX, oy = before.OffsetY;
            // Adding dx and dy to the second surface's local coordinates moves them into the first
            // surface's frame.
            double dx = after.OffsetX - ox, dy = after.OffsetY - oy;
            List<(double X, double Y)> bnd = boundary != null && boundary.Count >= 3
                ? boundary.Select(p => (p.X - ox, p.Y - oy)).ToList() : null;
            double vc = 0, vf = 0, area = 0; int tris = 0;
            for (int i = 0; i < before.TriangleCount; i++)
            {
                var (a, b, c) = before.Triangle(i);
                var t = new List<(double X, double Y)>
                    { (before.X[a], before.Y[a]), (before.X[b], before.Y[b]), (before.X[c], before.Y[c]) };
                if (!Plane(t, new[] { before.Z[a], before.Z[b], before.Z[c] }, out var p1)) continue;
                double tminX = t.Min(p => p.X), tmaxX = t.Max(p => p.X);
                double tminY = t.Min(p => p.Y), tmaxY = t.Max(p => p.Y);
                // The spatial query needs world coordinates, so the offsets are added back; the
                // exact box test below then drops candidates that do not overlap.
                foreach (int j in after.TrianglesNear(tminX + ox, tminY + oy, tmaxX + ox, tmaxY + oy))
                {
                    var (p, q, r) = after.Triangle(j);
                    var u = new List<(double X, double Y)>
                        { (after.X[p] + dx, after.Y[p] + dy), (after.X[q] + dx, after.Y[q] + dy), (after.X[r] + dx, after.Y[r] + dy) };
                    if (u.Max(v => v.X) < tminX || u.Min(v => v.X) > tmaxX ||
                        u.Max(v => v.Y) < tminY || u.Min(v => v.Y) > tmaxY) continue;
                    if (!Plane(u, new[] { after.Z[p], after.Z[q], after.Z[r] }, out var p2)) continue;
                    var isect = ClipConvex(t, u);
                    if (isect.Count < 3) continue;
                    if (bnd != null) isect = ClipConvex(bnd, isect);
                    if (isect.Count < 3) continue;
                    double A = Math.Abs(SignedArea(isect));
                    if (A < 1e-10) continue;
                    tris++; area += A;
                    // d is the plane of first-minus-second elevation. Its negative half integrates
                    // to a negative value, so that integral is subtracted to give a positive fill.
                    var d = (p1.A - p2.A, p1.B - p2.B, p1.C - p2.C);
                    vc += Integral(Half(isect, d, true), d);
                    vf -= Integral(Half(isect, d, false), d);
                }
            }
            return new TinTinResult(vc, vf, area, tris);
        }

        /// <summary>sσ = σ(z) · S · √(1/n₁ + 1/n₂) (QT bước II.B.3.d).</summary>
        public static double VolumeSigma(double sigmaH, double area, double points1, double points2)
        {
            // Non-positive point counts return NaN instead of dividing by zero. Example: σ 0.05 m,
            // area 10 000 m² and 100 points on each surface give 0.05·10000·√0.02 ≈ 70.7.
            if (points1 <= 0 || points2 <= 0) return double.NaN;
            return sigmaH * area * Math.Sqrt(1.0 / points1 + 1.0 / points2);
        }

        /// <summary>
        /// Solves the plane through the three vertices by Cramer's rule. A triangle whose plan
        /// determinant is below 1e-12 reports false, so callers skip it. Example: (0,0,0), (1,0,2),
        /// (0,1,3) gives det 1, A 2, B 3, C 0.
        /// </summary>
        static bool Plane(List<(double X, double Y)> t, double[] z, out (double A, double B, double C) p)
        {
            double vx1 = t[1].X - t[0].X, vy1 = t[1].Y - t[0].Y, vz1 = z[1] - z[0];
            double vx2 = t[2].X - t[0].X, vy2 = t[2].Y - t[0].Y, vz2 = z[2] - z[0];
            double det = vx1 * vy2 - vx2 * vy1;
            p = default;
            if (Math.Abs(det) < 1e-12) return false;
            double a = (vz1 * vy2 - vz2 * vy1) / det;
            double b = (vx1 * vz2 - vx2 * vz1) / det;
            p = (a, b, z[0] - a * t[0].X - b * t[0].Y);
            return true;
        }

        static double SignedArea(List<(double X, double Y)> p) => Polygon2D.SignedArea(p);

        /// <summary>
        /// A linear function integrated over a polygon equals the area times its value at the
        /// centroid. The shoelace area and centroid are therefore enough, and the absolute area
        /// makes winding irrelevant. Example: unit square with f = 2 gives 2.
        /// </summary>
        static double Integral(List<(double X, double Y)> p, (double A, double B, double C) f)
        {
            if (p.Count < 3) return 0;
            double area = 0, cx = 0, cy = 0;
            for (int i = 0; i < p.Count; i++)
            {
                var (x0, y0) = p[i]; var (x1, y1) = p[(i + 1) % p.Count];
                double cross = x0 * y1 - x1 * y0;
                area += cross; cx += (x0 + x1) * cross; cy += (y0 + y1) * cross;
            }
            area /= 2.0;
            if (Math.Abs(area) < 1e-14) return 0;
            cx /= 6.0 * area; cy /= 6.0 * area;
            return Math.Abs(area) * (f.A * cx + f.B * cy + f.C);
        }

        /// <summary>
        /// Keeps the part of the polygon where d is non-negative (non-positive when positive is
        /// false), inserting the crossing point on each edge that changes sign. Example: −1 at prev
        /// and 3 at cur give t = 0.25.
        /// </summary>
        static List<(double X, double Y)> Half(List<(double X, double Y)> poly, (double A, double B, double C) d, bool positive)
        {
            int s = positive ? 1 : -1; var o = new List<(double X, double Y)>();
            double F((double X, double Y) p) => s * (d.A * p.X + d.B * p.Y + d.C);
            for (int i = 0; i < poly.Count; i++)
            {
                var cur = poly[i]; var prev = poly[(i + poly.Count - 1) % poly.Count];
                double fc = F(cur), fp = F(prev);
                if (fc >= 0) { if (fp < 0) o.Add(Lerp(prev, cur, fp / (fp - fc))); o.Add(cur); }
                else if (fp >= 0) o.Add(Lerp(prev, cur, fp / (fp - fc)));
            }
            return o;
        }

        /// <summary>
        /// Sutherland–Hodgman clipping: the subject is cut by each clip edge's inner half-plane in
        /// turn, and orient lets either winding work. A zero-area clip polygon returns an empty
        /// list.
        /// </summary>
        static List<(double X, double Y)> ClipConvex(List<(double X, double Y)> subject, List<(double X, double Y)> clip)
        {
            double orient = Math.Sign(SignedArea(clip));
            if (orient == 0) return new List<(double X, double Y)>();
            var output = subject;
            for (int i = 0; i < clip.Count && output.Count > 0; i++)
            {
                var e0 = clip[i]; var e1 = clip[(i + 1) % clip.Count];
                double F((double X, double Y) p) => orient * ((e1.X - e0.X) * (p.Y - e0.Y) - (e1.Y - e0.Y) * (p.X - e0.X));
                var input = output; output = new List<(double X, double Y)>();
                for (int j = 0; j < input.Count; j++)
                {
                    var cur = input[j]; var prev = input[(j + input.Count - 1) % input.Count];
                    double fc = F(cur), fp = F(prev);
                    if (fc >= 0) { if (fp < 0) output.Add(Lerp(prev, cur, fp / (fp - fc))); output.Add(cur); }
                    else if (fp >= 0) output.Add(Lerp(prev, cur, fp / (fp - fc)));
                }
            }
            return output;
        }

        static (double X, double Y) Lerp((double X, double Y) a, (double X, double Y) b, double t) =>
            (a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
    }
}
