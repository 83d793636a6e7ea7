using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// Plane geometry of map symbols: cleaning paths, measuring and walking along them, dash
/// intervals, parallel offsets, and areas, containment, edge distance and label points of rings
/// with holes.
/// </summary>
public static class CartoGeometry
{
    private const double Eps = 1e-9;

    public static double Dist((double X, double Y) a, (double X, double Y) b) =>
        Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

    /// <summary>The path without repeated points; a closed path also drops a last point equal to the first.</summary>
    public static List<(double X, double Y)> Clean(IEnumerable<(double X, double Y)> pts, bool closed = true)
    {
        var r = new List<(double X, double Y)>();
        foreach (var p in pts)
            if (r.Count == 0 || Dist(r[^1], p) > 1e-7) r.Add(p);
        if (closed) while (r.Count > 1 && Dist(r[0], r[^1]) <= 1e-7) r.RemoveAt(r.Count - 1);
        return r;
    }

    public static double Length(IReadOnlyList<(double X, double Y)> p, bool closed)
    {
        double len = 0;
        for (int i = 1; i < p.Count; i++) len += Dist(p[i - 1], p[i]);
        if (closed && p.Count > 2) len += Dist(p[^1], p[0]);
        return len;
    }

    private static IEnumerable<((double X, double Y) A, (double X, double Y) B)> Segments(IReadOnlyList<(double X, double Y)> p, bool closed)
    {
        for (int i = 1; i < p.Count; i++) yield return (p[i - 1], p[i]);
        if (closed && p.Count > 2) yield return (p[^1], p[0]);
    }

    /// <summary>The point at arc length <paramref name="s"/> (clamped to the path) and the direction
    /// of the path there, in radians from the X axis.</summary>
    public static (double X, double Y, double Angle) At(IReadOnlyList<(double X, double Y)> p, bool closed, double s)
    {
        if (p.Count == 0) return (0, 0, 0);
        if (p.Count == 1) return (p[0].X, p[0].Y, 0);
        double run = 0;
        ((double X, double Y) A, (double X, double Y) B) last = default;
        foreach (var seg in Segments(p, closed))
        {
            double len = Dist(seg.A, seg.B);
            if (len < Eps) continue;
            last = seg;
            if (s <= run + len)
            {
                double t = Math.Max(0, (s - run) / len);
                return (seg.A.X + t * (seg.B.X - seg.A.X), seg.A.Y + t * (seg.B.Y - seg.A.Y),
                        Math.Atan2(seg.B.Y - seg.A.Y, seg.B.X - seg.A.X));
            }
            run += len;
        }
        return (last.B.X, last.B.Y, Math.Atan2(last.B.Y - last.A.Y, last.B.X - last.A.X));
    }

    /// <summary>The part of the path from arc length a to b, with both cut points.</summary>
    public static List<(double X, double Y)> SubPath(IReadOnlyList<(double X, double Y)> p, bool closed, double a, double b)
    {
        var r = new List<(double X, double Y)>();
        var (ax, ay, _) = At(p, closed, a);
        r.Add((ax, ay));
        double run = 0;
        foreach (var seg in Segments(p, closed))
        {
            run += Dist(seg.A, seg.B);
            if (run > a + Eps && run < b - Eps) r.Add(seg.B);
            if (run >= b) break;
        }
        var (bx, by, _) = At(p, closed, b);
        r.Add((bx, by));
        return r;
    }

    /// <summary>
    /// Dash intervals (start, end arc length) along a path of length <paramref name="len"/> for a
    /// pattern in millimetres scaled by <paramref name="k"/>: positive entries are dashes, negative
    /// ones gaps and 0 a dot (an interval of zero length). A closed path stretches the pattern to a
    /// whole number of repeats so that it meets itself.
    /// </summary>
    public static List<(double A, double B)> Dashes(double len, double[] pattern, double k, bool closed)
    {
        var r = new List<(double A, double B)>();
        double period = pattern.Sum(x => Math.Abs(x)) * k;
        if (len <= Eps || period <= Eps) { if (len > Eps) r.Add((0, len)); return r; }
        double f = closed ? len / (Math.Max(1, Math.Round(len / period)) * period) : 1;
        for (double s = 0; s < len - Eps;)
        {
            foreach (var x in pattern)
            {
                double d = Math.Abs(x) * k * f;
                if (x >= 0 && s <= len + Eps) r.Add((s, Math.Min(len, s + d)));
                s += d;
                if (s >= len - Eps) break;
            }
            if (r.Count > 1_000_000) break;
        }
        return r;
    }

    /// <summary>The path moved sideways by <paramref name="d"/> (positive to the left of its direction), with mitred corners.</summary>
    public static List<(double X, double Y)> Offset(IReadOnlyList<(double X, double Y)> p, bool closed, double d)
    {
        int n = p.Count;
        var r = new List<(double X, double Y)>(n);
        if (n < 2) return p.ToList();
        (double X, double Y) Normal((double X, double Y) a, (double X, double Y) b)
        {
            double len = Dist(a, b);
            return len < Eps ? (0, 0) : (-(b.Y - a.Y) / len, (b.X - a.X) / len);
        }
        for (int i = 0; i < n; i++)
        {
            bool hasPrev = closed || i > 0, hasNext = closed || i < n - 1;
            var nPrev = hasPrev ? Normal(p[(i - 1 + n) % n], p[i]) : Normal(p[i], p[i + 1]);
            var nNext = hasNext ? Normal(p[i], p[(i + 1) % n]) : nPrev;
            double mx = nPrev.X + nNext.X, my = nPrev.Y + nNext.Y, ml = Math.Sqrt(mx * mx + my * my);
            if (ml < Eps) { r.Add((p[i].X + nNext.X * d, p[i].Y + nNext.Y * d)); continue; }
            mx /= ml; my /= ml;
            // The mitre keeps both offset edges at distance d; very sharp corners are capped at 4·d.
            // A zero-length edge has no normal: the other edge's offset d is kept.
            double w = nPrev == (0, 0) || nNext == (0, 0) ? d : d / Math.Max(0.25, mx * nNext.X + my * nNext.Y);
            r.Add((p[i].X + mx * w, p[i].Y + my * w));
        }
        return r;
    }

    public static double Area(IReadOnlyList<(double X, double Y)> ring)
    {
        double a = 0;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var p = ring[i]; var q = ring[(i + 1) % n];
            a += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(a) / 2;
    }

    /// <summary>Point in polygon by ray crossing.</summary>
    public static bool Inside(double x, double y, IReadOnlyList<(double X, double Y)> ring)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            var a = ring[i]; var b = ring[j];
            if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
        }
        return inside;
    }

    /// <summary>Inside the outer ring and outside every hole.</summary>
    public static bool InRegion(double x, double y, IReadOnlyList<(double X, double Y)> outer,
        IEnumerable<IReadOnlyList<(double X, double Y)>>? holes) =>
        Inside(x, y, outer) && !(holes ?? []).Any(h => Inside(x, y, h));

    /// <summary>Distance from the point to the nearest edge of the ring.</summary>
    public static double EdgeDist(double x, double y, IReadOnlyList<(double X, double Y)> ring)
    {
        double best = double.MaxValue;
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % n];
            best = Math.Min(best, DraneVik.Plugin.Core.Geometry.Polygon2D.DistanceToSegment(x, y, a.X, a.Y, b.X, b.Y));
        }
        return best;
    }

    /// <summary>Distance from the point to the nearest edge of any of the rings.</summary>
    public static double EdgeDist(double x, double y, IEnumerable<IReadOnlyList<(double X, double Y)>> rings) =>
        rings.Select(r => EdgeDist(x, y, r)).DefaultIfEmpty(double.MaxValue).Min();

    /// <summary>
    /// A point well inside the region for its label: the in-region point farthest from every edge,
    /// found on a grid over the bounds and refined round the best cell; the vertex mean when the
    /// search finds nothing inside.
    /// </summary>
    public static (double X, double Y) LabelPoint(IReadOnlyList<(double X, double Y)> outer,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>>? holes = null)
    {
        if (outer.Count == 0) return (0, 0);
        var rings = new List<IReadOnlyList<(double X, double Y)>> { outer };
        if (holes != null) rings.AddRange(holes);
        double x0 = outer.Min(p => p.X), x1 = outer.Max(p => p.X), y0 = outer.Min(p => p.Y), y1 = outer.Max(p => p.Y);
        (double X, double Y) best = (outer.Average(p => p.X), outer.Average(p => p.Y));
        double bestD = InRegion(best.X, best.Y, outer, holes) ? EdgeDist(best.X, best.Y, rings) : -1;
        const int N = 24;
        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2, hw = (x1 - x0) / 2, hh = (y1 - y0) / 2;
        for (int round = 0; round < 6 && (hw > Eps || hh > Eps); round++)
        {
            for (int i = 0; i <= N; i++)
                for (int j = 0; j <= N; j++)
                {
                    double x = cx - hw + 2 * hw * i / N, y = cy - hh + 2 * hh * j / N;
                    if (!InRegion(x, y, outer, holes)) continue;
                    double d = EdgeDist(x, y, rings);
                    if (d > bestD) { bestD = d; best = (x, y); }
                }
            cx = best.X; cy = best.Y; hw *= 4.0 / N; hh *= 4.0 / N;
        }
        return best;
    }

    /// <summary>
    /// Groups rings into regions: each ring inside an even number of others is an outer ring, and
    /// the rings directly inside it (one level deeper) are its holes.
    /// </summary>
    public static List<(int Idx, List<int> Holes)> Nest(IReadOnlyList<IReadOnlyList<(double X, double Y)>> rings)
    {
        int n = rings.Count;
        bool In(int a, int b) => a != b && Area(rings[a]) < Area(rings[b]) && rings[a].All(p => Inside(p.X, p.Y, rings[b]));
        var parents = Enumerable.Range(0, n).Select(i => Enumerable.Range(0, n).Where(j => In(i, j)).ToList()).ToList();
        var result = new List<(int Idx, List<int> Holes)>();
        for (int i = 0; i < n; i++)
        {
            if (parents[i].Count % 2 != 0) continue;
            int depth = parents[i].Count;
            var holes = Enumerable.Range(0, n).Where(h => parents[h].Count == depth + 1 && parents[h].Contains(i)).ToList();
            result.Add((i, holes));
        }
        return result;
    }
}
