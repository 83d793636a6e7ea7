/*
 * Clips polylines to the region within a given distance of a polyline axis. Clip walks each edge
 * of the input line. For every axis segment whose padded bounding box touches that edge, it asks
 * Capsule for the parameter span that lies inside the segment's rounded buffer; Capsule combines
 * the circle test Disk at both segment ends with the strip test Slab. Union merges the spans of
 * one edge, and Clip stitches them to the spans of neighbouring edges to form open pieces; for a
 * closed ring the last and first pieces are joined across the start vertex. ClipAll applies Clip
 * to each contour record, and Distance gives the point-to-axis distance on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Geometry of the COS gradient corridor: the road centreline buffered by the half road
/// width, used to clip terrain contours. Pure geometry, no AutoCAD dependency.
/// </summary>
public static class ContourCorridor
{
    /// <summary>Intersection of segment p0–p1 with a <b>rounded-cap</b> capsule: disks of radius r at the
    /// endpoints a and b plus the slab between them. This is the exact set of points within distance r
    /// of a–b; the &lt;= r boundaries are inclusive.</summary>
    public static (double Lo, double Hi)? Capsule(
        (double X, double Y) p0, (double X, double Y) p1,
        (double X, double Y) a, (double X, double Y) b, double r)
    {
        // Parameters are fractions of p0–p1, with 0 at p0 and 1 at p1. The start is an empty
        // interval (lo above hi), so the final check returns null when no part is hit.
        double lo = double.MaxValue, hi = double.MinValue;
        // Takes the hull of the three parts. The capsule is convex, so its intersection with the
        // segment is a single interval, and the covering parts reach exactly to that interval's
        // ends.
        void Merge((double Lo, double Hi)? iv) { if (!iv.HasValue) { return; } lo = Math.Min(lo, iv.Value.Lo); hi = Math.Max(hi, iv.Value.Hi); }
        Merge(Disk(p0, p1, a, r));
        Merge(Disk(p0, p1, b, r));
        Merge(Slab(p0, p1, a, b, r));
        return lo <= hi ? (lo, hi) : null;
    }

    /// <summary>Quadratic intersection of segment p0–p1 with a circle (O(1)); inclusive &lt;= r.</summary>
    private static (double Lo, double Hi)? Disk((double X, double Y) p0, (double X, double Y) p1,
                                                 (double X, double Y) c, double r)
    {
        double a = p1.X - p0.X, b = p1.Y - p0.Y;
        double d = p0.X - c.X, e = p0.Y - c.Y;
        // Solves |p0 + t(p1−p0) − c|² = r² as A t² + B t + C = 0. Example: segment (0,0)–(10,0),
        // centre (5,0) and r 2 give A 100, B −100 and C 21, so the roots are 0.3 and 0.7, that is
        // x from 3 to 7.
        double A = a * a + b * b, B = 2.0 * (d * a + e * b), C = d * d + e * e - r * r;
        if (A < 1e-18) { return C <= 0 ? (0, 1) : null; }          // zero-length segment: a point
        double disc = B * B - 4.0 * A * C;
        if (disc < 0) { return null; }                             // no crossing
        double s = Math.Sqrt(disc);
        double lo = (-B - s) / (2.0 * A), hi = (-B + s) / (2.0 * A);
        // Clamps the roots to the segment; if the whole chord lies beyond either end, lo ends up
        // above hi and null follows.
        lo = Math.Max(0, lo); hi = Math.Min(1, hi);
        return lo <= hi ? (lo, hi) : null;
    }

    /// <summary>Intersection of segment p0–p1 with the slab along the capsule axis a–b.</summary>
    private static (double Lo, double Hi)? Slab((double X, double Y) p0, (double X, double Y) p1,
                                                 (double X, double Y) a, (double X, double Y) b, double r)
    {
        double ux = b.X - a.X, uy = b.Y - a.Y;
        double ulen = Math.Sqrt(ux * ux + uy * uy);
        // A zero-length axis segment has no slab, so the end disks alone cover it.
        if (ulen < 1e-12) { return null; }
        ux /= ulen; uy /= ulen;
        double nx = -uy, ny = ux;
        double t0 = 0.0, t1 = 1.0;
        // Narrows the shared t0–t1 window to where the projected coordinate lies in [min, max]. A
        // coordinate that does not change along the segment either keeps the whole window or
        // rejects it.
        bool where(double v0, double v1, double min, double max)
        {
            double dd = v1 - v0;
            if (Math.Abs(dd) < 1e-15) { return v0 >= min && v0 <= max; }
            double lo = (min - v0) / dd, hi = (max - v0) / dd;
            if (lo > hi) { (lo, hi) = (hi, lo); }
            t0 = Math.Max(t0, lo); t1 = Math.Min(t1, hi);
            return t0 <= t1;
        }
        double Along((double X, double Y) q) => (q.X - a.X) * ux + (q.Y - a.Y) * uy;
        double Across((double X, double Y) q) => (q.X - a.X) * nx + (q.Y - a.Y) * ny;
        // Both tests narrow the same t0/t1, so the across test narrows the along result, and &&
        // skips it once the along test fails. Example: axis (0,0)–(10,0), r 1 and segment
        // (5,−3)–(5,3): along stays at 5, across runs from −3 to 3, giving t from 1/3 to 2/3.
        bool ok = where(Along(p0), Along(p1), 0.0, ulen) && where(Across(p0), Across(p1), -r, r);
        return ok ? (t0, t1) : null;
    }

    /// <summary>Merges overlapping/abutting intervals.</summary>
    private static List<(double Lo, double Hi)> Union(List<(double Lo, double Hi)> iv)
    {
        // Sorts the caller's list in place. Example: (0.3,0.7), (0,0.4), (0.8,1) merge into
        // (0,0.7), (0.8,1).
        iv.Sort((p, q) => p.Lo.CompareTo(q.Lo));
        var merged = new List<(double Lo, double Hi)>();
        foreach (var v in iv)
        {
            // Intervals that overlap the last merged one, or touch it within 1e-12, are folded
            // into it.
            if (merged.Count > 0 && v.Lo <= merged[^1].Hi + 1e-12)
            { merged[^1] = (merged[^1].Lo, Math.Max(merged[^1].Hi, v.Hi)); }
            else { merged.Add(v); }
        }
        return merged;
    }

    /// <summary>Split a polyline against all corridor segments; returns the pieces of the polyline
    /// that lie inside the corridor.</summary>
    public static List<(List<(double X, double Y)> Points, bool Closed)> Clip(
        IReadOnlyList<(double X, double Y)> line, bool closed,
        IReadOnlyList<(double X, double Y)> axis, double halfWidth)
    {
        var result = new List<(List<(double, double)>, bool)>();
        // Too few points, or a half width that is zero, negative or NaN, yields no pieces.
        if (line.Count < 2 || axis.Count < 2 || !(halfWidth > 0)) { return result; }

        var pts = new List<(double X, double Y)>(line);
        // A closed ring gets its first vertex appended so that the closing edge is walked too.
        if (closed && !Same(line[0], line[^1])) { pts.Add(line[0]); }
        var segs = new List<((double X, double Y) A, (double X, double Y) B, double Lo, double Bmin, double Hi, double Bmax)>();
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            var s = axis[i]; var e = axis[i + 1];
            // Stores each axis segment's bounding box widened by halfWidth, so that edges which
            // cannot reach the segment are skipped cheaply.
            segs.Add((s, e, Math.Min(s.X, e.X) - halfWidth, Math.Min(s.Y, e.Y) - halfWidth,
                           Math.Max(s.X, e.X) + halfWidth, Math.Max(s.Y, e.Y) + halfWidth));
        }

        var pieces = new List<List<(double, double)>>();
        List<(double, double)> cur = null;
        bool allClear = true;
        for (int vi = 0; vi + 1 < pts.Count; vi++)
        {
            var p0 = pts[vi]; var p1 = pts[vi + 1];
            double b0 = Math.Min(p0.X, p1.X), b1 = Math.Min(p0.Y, p1.Y), b2 = Math.Max(p0.X, p1.X), b3 = Math.Max(p0.Y, p1.Y);
            // Per segment the clipped span is a rounded-cap capsule A–B (radius halfWidth).
            var ivs = new List<(double, double)>();
            foreach (var s in segs)
            {
                if (b2 < s.Lo || b0 > s.Hi || b3 < s.Bmin || b1 > s.Bmax) { continue; }
                if (Capsule(p0, p1, s.A, s.B, halfWidth) is { } iv) { ivs.Add(iv); }
            }
            var u = Union(ivs);
            // allClear stays true only if every edge is covered end to end by a single merged
            // span.
            if (u.Count != 1 || u[0].Lo > 1e-12 || u[0].Hi < 1.0 - 1e-12) { allClear = false; }
            // The edge start is outside the corridor, so a piece carried over from the previous
            // edge ends there.
            if (u.Count == 0 || u[0].Lo > 1e-12)
            {
                if (cur != null) { pieces.Add(cur); cur = null; }
            }
            foreach (var (lo, hi) in u)
            {
                // A span starting at 0 continues the open piece, whose last point is already this
                // edge's start. Any other span opens a new piece at its entry point.
                if (cur == null || lo > 1e-12)
                {
                    if (cur != null) { pieces.Add(cur); }
                    cur = new List<(double, double)> { At(lo, p0, p1) };
                }
                cur.Add(At(hi, p0, p1));
                // A span that ends before the edge end closes its piece; a span reaching 1 leaves
                // the piece open for the next edge.
                if (hi < 1.0 - 1e-12) { pieces.Add(cur); cur = null; }
            }
        }
        if (cur != null) { pieces.Add(cur); }

        // A closed contour lying wholly inside the corridor is returned with its original points
        // and stays closed.
        if (closed && allClear)
        {
            result.Add((line.ToList(), true));
            return result;
        }

        // The closing vertex belongs to the first piece: glue if adjacent.
        if (closed && pieces.Count >= 2)
        {
            var first = pieces[0]; var last = pieces[^1];
            // For a closed ring, pts[^1] equals pts[0], so pieces touching the start from both
            // sides form one run. Appending the first piece without its repeated start point joins
            // them.
            if (Same(first[0], pts[0]) && Same(last[^1], pts[^1]))
            {
                last.AddRange(first.Skip(1));
                pieces.RemoveAt(0);
            }
        }

        foreach (var piece in pieces)
        {
            var ds = new List<(double, double)>();
            // Drops consecutive near-duplicate points. A zero-length span leaves a single point,
            // which the count check then discards.
            foreach (var p in piece) { if (ds.Count == 0 || !Same(ds[^1], p)) { ds.Add(p); } }
            if (ds.Count >= 2) { result.Add((ds, false)); }
        }
        return result;
    }

    private static (double X, double Y) At(double t, (double X, double Y) p0, (double X, double Y) p1)
        => (p0.X + t * (p1.X - p0.X), p0.Y + t * (p1.Y - p0.Y));

    private static bool Same((double X, double Y) a, (double X, double Y) b)
        => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;

    public static List<ContourLine> ClipAll(IEnumerable<ContourLine> lines,
        IReadOnlyList<(double X, double Y)> axis, double halfWidth)
    {
        var result = new List<ContourLine>();
        foreach (var l in lines)
        {
            // Each clipped piece becomes a copy of the source record with only Points and Closed
            // replaced.
            foreach (var (pts, closed) in Clip(l.Points, l.Closed, axis, halfWidth))
            { result.Add(l with { Points = pts, Closed = closed }); }
        }
        return result;
    }

    /// <summary>Distance from a point to the nearest axis segment (for the buffer filter).</summary>
    public static double Distance(double x, double y, IReadOnlyList<(double X, double Y)> axis)
    {
        double best = double.MaxValue;
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            double ax = axis[i].X, ay = axis[i].Y;
            double bx = axis[i + 1].X, by = axis[i + 1].Y;
            double dx = bx - ax, dy = by - ay;
            double l2 = dx * dx + dy * dy;
            // Projects the point onto the segment and clamps t to [0,1], so the nearest point is
            // an endpoint when the projection falls outside. A zero-length segment uses its start.
            double t = l2 < 1e-18 ? 0.0
                : Math.Max(0.0, Math.Min(1.0, ((x - ax) * dx + (y - ay) * dy) / l2));
            double ddx = ax + t * dx - x, ddy = ay + t * dy - y;
            best = Math.Min(best, Math.Sqrt(ddx * ddx + ddy * ddy));
        }
        // With fewer than two axis points the result stays double.MaxValue.
        return best;
    }
}
