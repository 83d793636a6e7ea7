/*
 * Clips section lines and profiles to a closed 2D boundary ring given as a list of vertices, where
 * the last vertex joins back to the first. Chord intersects an infinite line with every ring side
 * and returns the outermost crossings. Inside walks a polyline, splits each segment at its ring
 * crossings, and keeps the distance intervals that lie inside the ring or on it. Clip then cuts
 * every profile part to those intervals, and Covers checks whether a single interval spans the
 * whole line.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// برش خطوط و پروفیل‌ها با حلقهٔ مرز (صفحهٔ 2D). تقاطع خط برش با مرز پیدا می‌شود و فقط بخش‌های درون مرز یا روی آن نگه داشته می‌شوند.
/// </summary>
public static class SectionBoundary
{
    /// <summary>تقاطع خط برش (گذرنده از cx,cy با جهت nx,ny) با حلقهٔ مرز. خروجی دو سر وتر است: اول سرِ بزرگ‌ترین پارامتر، سپس سرِ کوچک‌ترین.
    /// اگر تقاطعی نباشد یا وتر تبهگن باشد، null برمی‌گردد.</summary>
    public static ((double X, double Y) a, (double X, double Y) b)? Chord(double cx, double cy, double nx, double ny,
        IReadOnlyList<(double X, double Y)> ring)
    {
        // tmin and tmax collect the smallest and largest line parameters over all crossed sides,
        // so the result spans the outermost pair. Example: direction (1,0) through (1,1) on the
        // square (0,0)-(2,2) gives t=1 on the right side and t=-1 on the left, returning
        // ((2,1),(0,1)).
        double tmin = double.PositiveInfinity, tmax = double.NegativeInfinity;
        int m = ring.Count;
        for (int e = 0; e < m; e++)
        {
            var (px, py) = ring[e];
            var (qx, qy) = ring[(e + 1) % m];
            double ex = qx - px, ey = qy - py;
            double den = nx * ey - ny * ex;                 // n × e — ضلع موازی خط برش
            if (Math.Abs(den) < 1e-12) continue;
            double wx = px - cx, wy = py - cy;
            // t is the position along the cut line in multiples of (nx,ny), and s is the fraction
            // along the side; the 1e-9 slack on s keeps hits that land exactly on a vertex.
            double t = (wx * ey - wy * ex) / den, s = (wx * ny - wy * nx) / den;
            if (s < -1e-9 || s > 1 + 1e-9) continue;        // محل برخورد بیرون از این ضلع است
            if (t < tmin) tmin = t;
            if (t > tmax) tmax = t;
        }
        // With no crossing, tmin stays infinite. A span under 1e-6, such as a line touching a
        // single vertex, is rejected as degenerate.
        return double.IsInfinity(tmin) || tmax - tmin < 1e-6
            ? null
            : ((cx + nx * tmax, cy + ny * tmax), (cx + nx * tmin, cy + ny * tmin));
    }
    /// <summary>بازه‌های طولی (از آغاز خط) از خط چندپاره که درون مرز یا روی آن قرار دارند. بازه‌های پیوسته یکی می‌شوند.</summary>
    public static List<(double Ox, double Oy)> Inside(IReadOnlyList<(double X, double Y)> line,
        IReadOnlyList<(double X, double Y)> ring)
    {
        var pieces = new List<(double, double)>();
        // Fewer than two line points or fewer than three ring vertices yields an empty list.
        if (line.Count < 2 || ring.Count < 3) return pieces;
        double s = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (ox, oy) = line[i]; var (dx, dy) = line[i + 1];
            double ex = dx - ox, ey = dy - oy, segLen = Math.Sqrt(ex * ex + ey * ey);
            if (segLen < 1e-12) continue;
            // پارامترهای عبور از مرز روی این پاره (به نسبت پاره در [0,1])
            var prm = new List<double> { 0d, 1d };
            for (int e = 0; e < ring.Count; e++)
            {
                var (px, py) = ring[e]; var (qx, qy) = ring[(e + 1) % ring.Count];
                double wx = qx - px, wy = qy - py, den = ex * wy - ey * wx;
                if (Math.Abs(den) < 1e-12) continue;
                double rx = px - ox, ry = py - oy;
                double t = (rx * wy - ry * wx) / den, u = (rx * ey - ry * ex) / den;
                // Only strictly interior crossings are added, because 0 and 1 are already in the
                // list as the segment ends.
                if (t > 0 && t < 1 && u >= -1e-9 && u <= 1 + 1e-9) prm.Add(t);
            }
            prm.Sort();
            for (int k = 0; k + 1 < prm.Count; k++)
            {
                double a = prm[k], b = prm[k + 1];
                if (b - a < 1e-12) continue;
                // Between two consecutive crossings the sub-segment is wholly in or wholly out, so
                // its midpoint decides; counting points on the ring keeps pieces that run along a
                // boundary side.
                double m = (a + b) / 2;
                if (!(Polygon2D.Contains(ring, ox + ex * m, oy + ey * m) || OnRing(ring, ox + ex * m, oy + ey * m))) continue;
                // Converts to distances from the start of the whole line, since s holds the length
                // of earlier segments. Example: (-1,1) to (3,1) across the square (0,0)-(2,2)
                // crosses at 0.25 and 0.75 of length 4, giving the piece (1,3).
                double ps = s + a * segLen, pe = s + b * segLen;
                // بازه‌های پیوسته را یکی می‌کنیم.
                if (pieces.Count > 0 && Math.Abs(pieces[^1].Item2 - ps) < 1e-6) pieces[^1] = (pieces[^1].Item1, pe);
                else pieces.Add((ps, pe));
            }
            s += segLen;
        }
        return pieces;
    }
    /// <summary>آیا نقطهٔ (x,y) روی مرز است. در Inside نقطه‌های روی مرز درون به حساب می‌آیند.</summary>
    private static bool OnRing(IReadOnlyList<(double X, double Y)> ring, double x, double y)
    {
        for (int e = 0; e < ring.Count; e++)
        {
            var (px, py) = ring[e]; var (qx, qy) = ring[(e + 1) % ring.Count];
            double ex = qx - px, ey = qy - py, L2 = ex * ex + ey * ey;
            // Projects the point onto each side, clamped to the side's ends; a squared distance of
            // 1e-6 means within 0.001 units.
            double u = L2 < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((x - px) * ex + (y - py) * ey) / L2));
            double dx = px + u * ex - x, dy = py + u * ey - y;
            if (dx * dx + dy * dy <= 1e-6) return true;
        }
        return false;
    }

    /// <summary>هر بخش پروفیل را به بازه‌های درون مرز می‌بُرد. تکه‌های کمتر از دو نقطه حذف می‌شوند و بقیه بر اساس S مرتب می‌شوند.</summary>
    public static Profile Clip(Profile p, IReadOnlyList<(double Ox, double Oy)> inside)
    {
        var outP = new Profile { Length = p.Length };
        foreach (var part in p.Parts)
            foreach (var (a, b) in inside)
            {
                // Each part is cut once per interval, so a part that crosses the boundary several
                // times can yield several pieces.
                var c = SectionPlan.Clip(part, a, b);
                if (c.Count >= 2) outP.Parts.Add(c);
            }
        // Pieces are appended part by part, then interval by interval, so sorting by the first
        // point's S restores order along the line.
        outP.Parts.Sort((x, y) => x[0].S.CompareTo(y[0].S));
        return outP;
    }

    /// <summary>آیا یک بازهٔ درون مرز تمام طول خط را می‌پوشاند.</summary>
    public static bool Covers(IReadOnlyList<(double Ox, double Oy)> inside, double length) =>
        inside.Count == 1 && inside[0].Ox < 1e-6 && inside[0].Oy > length - 1e-6;
}
