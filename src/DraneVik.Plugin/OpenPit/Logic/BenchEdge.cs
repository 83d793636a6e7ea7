/*
 * Geometry helpers for placing a bench slope along a 2D polyline given as (x, y) tuples. SideOf
 * and MajoritySide find which side of the line points lie on, using the nearest segment.
 * ChooseSide picks the slope side: first from an explicit setting, then by probing the terrain at
 * the points Stations spaces along the line, then from the ring's winding. The ClipByTerrain
 * overloads and ClipTicks trim edges and tick segments to where the terrain allows them. ZAlong
 * and SlopedLevels handle edges whose elevation varies from vertex to vertex.
 */
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public static class BenchEdge
{
    /// <summary>
    /// Horizontal run of a slope from its height and face angle in degrees: height 15 at 60° gives
    /// 15 / tan(60°) ≈ 8.66.
    /// </summary>
    public static double Run(double height, double angleDeg) => height / Math.Tan(angleDeg * Math.PI / 180);
    /// <summary>
    /// Any elevation within 1e-9 of zero counts as unset, so LineZ(0, 120) returns 120.
    /// </summary>
    public static double LineZ(double ownZ, double fallback) => Math.Abs(ownZ) > 1e-9 ? ownZ : fallback;
    /// <summary>
    /// Head edges keep z at the station and drop by height beyond it; other kinds rise by height at
    /// the station. With z = 100 and height 15, Head gives (100, 85) and the others give (115,
    /// 100).
    /// </summary>
    public static (double atStation, double beyond) Levels(BenchEdgeKind kind, double z, double height) =>
        kind == BenchEdgeKind.Head ? (z, z - height) : (z + height, z);
    public static double SignedArea(IReadOnlyList<(double x, double y)> p) => Polygon2D.SignedArea(p);
    /// <summary>
    /// Returns +1 when q is left of the nearest segment, -1 when right and 0 when on it. The sign
    /// is the cross product of that segment's direction with the vector from its start to q.
    /// </summary>
    public static int SideOf(IReadOnlyList<(double x, double y)> line, bool closed, (double x, double y) q)
    {
        // A closed line also tests the segment from the last vertex back to the first, using index
        // wrap by % n.
        int n = line.Count, last = closed ? n : n - 1;
        double bestD = double.MaxValue, cross = 0;
        for (int i = 0; i < last; i++)
        {
            var a = line[i]; var b = line[(i + 1) % n];
            double dx = b.x - a.x, dy = b.y - a.y, llen = dx * dx + dy * dy;
            // Projection parameter clamped to the segment, so points beyond an end measure to that
            // end vertex; a zero-length segment uses t = 0.
            double t = llen < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.x - a.x) * dx + (q.y - a.y) * dy) / llen));
            double px = q.x - (a.x + t * dx), py = q.y - (a.y + t * dy), d = px * px + py * py;
            // On a distance tie, a segment whose foot falls strictly inside it replaces an earlier
            // one. At a shared vertex this lets a segment that actually faces q decide the side.
            if (d < bestD - 1e-12 || (Math.Abs(d - bestD) <= 1e-12 && t > 0 && t < 1)) { bestD = d; cross = dx * (q.y - a.y) - dy * (q.x - a.x); }
        }
        return cross > 1e-12 ? 1 : cross < -1e-12 ? -1 : 0;
    }
    public static int MajoritySide(IReadOnlyList<(double x, double y)> line, bool closed, IEnumerable<(double x, double y)> pts)
    {
        var list = pts.ToList();
        // Tests at most about 40 points: 100 points give step 2, so 50 samples. The sign of the
        // vote sum is returned, which is 0 on an empty list or an even split.
        int step = Math.Max(1, list.Count / 40), sum = 0;
        for (int i = 0; i < list.Count; i += step) sum += SideOf(line, closed, list[i]);
        return Math.Sign(sum);
    }
    /// <summary>
    /// Places count points at the midpoints of equal arc-length pieces, each paired with the unit
    /// direction of its segment. A total of 100 with count 4 gives targets 12.5, 37.5, 62.5 and
    /// 87.5.
    /// </summary>
    public static List<((double x, double y) at, (double dx, double dy) n)> Stations(
        IReadOnlyList<(double x, double y)> line, bool closed, int count)
    {
        var v = line.ToList();
        if (closed && v.Count > 2) v.Add(v[0]);
        double total = 0;
        for (int i = 1; i < v.Count; i++) total += Dist(v[i - 1], v[i]);
        var res = new List<((double, double), (double, double))>();
        if (total < 1e-9) return res;
        for (int k = 0; k < count; k++)
        {
            double target = total * (k + 0.5) / count, run = 0;
            for (int i = 1; i < v.Count; i++)
            {
                double seg = Dist(v[i - 1], v[i]);
                // The seg > 1e-12 test skips zero-length segments, so a target never lands on a
                // repeated vertex and divides by zero.
                if (run + seg >= target && seg > 1e-12)
                {
                    double t = (target - run) / seg;
                    var (x1, y1) = v[i - 1]; var (x2, y2) = v[i];
                    res.Add(((x1 + t * (x2 - x1), y1 + t * (y2 - y1)), ((x2 - x1) / seg, (y2 - y1) / seg)));
                    break;
                }
                run += seg;
            }
        }
        return res;
    }
    /// <summary>
    /// Returns +1 or -1 with decided = true, or (1, false) when neither terrain nor winding settles
    /// it.
    /// </summary>
    public static (int side, bool decided) ChooseSide(
        IReadOnlyList<(double x, double y)> line, bool closed, Func<double, double, double?> terrain,
        BenchEdgeKind kind, ComposeMode mode, BenchSide side, double probe)
    {
        if (side == BenchSide.Left) return (1, true);
        if (side == BenchSide.Right) return (-1, true);
        double votes = 0; int seen = 0;
        foreach (var (at, n) in Stations(line, closed, 24))
        {
            // (-dy, dx) is the direction turned a quarter to the left. votes adds left-probe
            // height minus right-probe height, and stations where either probe lacks terrain are
            // skipped.
            double px = -n.dy, py = n.dx;
            if (terrain(at.x + px * probe, at.y + py * probe) is { } a && terrain(at.x - px * probe, at.y - py * probe) is { } b) { votes += a - b; seen++; }
        }
        // The mean height difference must reach 0.05 to count. A lower left side (votes < 0) gives
        // 1, and non-Head kinds take the opposite side.
        if (seen > 0 && Math.Abs(votes / seen) >= 0.05)
        {
            int whichSide = votes < 0 ? 1 : -1;
            return (kind == BenchEdgeKind.Head ? whichSide : -whichSide, true);
        }
        if (closed && line.Count >= 3)
        {
            // Fallback for rings only: the sign of the signed area picks the outer side, Fill
            // flips it, and Head/other kinds apply as above.
            int outer = SignedArea(line) > 0 ? 1 : -1;
            int which = mode == ComposeMode.Fill ? -outer : outer;
            return (kind == BenchEdgeKind.Head ? which : -which, true);
        }
        return (1, false);
    }
    /// <summary>
    /// Lifts the line to a flat z and keeps only the parts where terrain exists. For Cut, z must
    /// not exceed terrain plus tol; for Fill, z must not fall below terrain minus tol; any other
    /// mode needs terrain only.
    /// </summary>
    public static List<Breakline> ClipByTerrain(
        IReadOnlyList<(double x, double y)> line, bool closed, double z, Func<double, double, double?> terrain,
        ComposeMode mode, double step, double tol = 0.01) =>
        SurfaceComposite.ClipPolyline(line.Select(p => new P3(p.x, p.y, z)).ToList(), closed,
            (x, y) => terrain(x, y) is { } t && (mode == ComposeMode.Cut ? z <= t + tol : mode == ComposeMode.Fill ? z >= t - tol : true), step);
    /// <summary>
    /// Same test with z taken from zAt at each point. Every output point then gets its Z recomputed
    /// from zAt, so clipped pieces stay on the sloped edge.
    /// </summary>
    public static List<Breakline> ClipByTerrain(
        IReadOnlyList<(double x, double y)> line, bool closed, Func<double, double, double> zAt,
        Func<double, double, double?> terrain, ComposeMode mode, double step, double tol = 0.01) =>
        SurfaceComposite.ClipPolyline(line.Select(p => new P3(p.x, p.y, zAt(p.x, p.y))).ToList(), closed,
                (x, y) => terrain(x, y) is { } t && (mode == ComposeMode.Cut ? zAt(x, y) <= t + tol : mode == ComposeMode.Fill ? zAt(x, y) >= t - tol : true), step)
            .Select(b => new Breakline(b.Points.Select(p => new P3(p.X, p.Y, zAt(p.X, p.Y))).ToList(), b.Closed)).ToList();
    /// <summary>
    /// Finds the nearest segment as SideOf does and interpolates its end elevations. A point
    /// projecting at t = 0.3 on a segment going from 100 to 110 gets 103. Distance ties keep the
    /// earlier segment.
    /// </summary>
    public static double ZAlong(IReadOnlyList<(double x, double y)> line, bool closed, IReadOnlyList<double> zs, (double x, double y) q)
    {
        int n = line.Count;
        if (n == 0 || zs.Count != n) throw new ArgumentException("Số cao độ phải bằng số đỉnh của đường.");
        if (n == 1) return zs[0];
        // Unlike SideOf, the closing segment is only used when the ring has more than two
        // vertices.
        int last = closed && n > 2 ? n : n - 1;
        double bestD = double.MaxValue, z = zs[0];
        for (int i = 0; i < last; i++)
        {
            int j = (i + 1) % n;
            var a = line[i]; var b = line[j];
            double dx = b.x - a.x, dy = b.y - a.y, llen = dx * dx + dy * dy;
            double t = llen < 1e-18 ? 0 : Math.Max(0, Math.Min(1, ((q.x - a.x) * dx + (q.y - a.y) * dy) / llen));
            double px = q.x - (a.x + t * dx), py = q.y - (a.y + t * dy), d = px * px + py * py;
            if (d < bestD - 1e-12) { bestD = d; z = zs[i] + t * (zs[j] - zs[i]); }
        }
        return z;
    }
    /// <summary>
    /// Returns a copy of the elevations only when there are at least two of them, all finite and
    /// non-zero, and their spread exceeds tolerance. [100, 100.005] returns null; [100, 112]
    /// returns a copy.
    /// </summary>
    public static List<double>? SlopedLevels(IReadOnlyList<double> zs, double tolerance = 0.01)
    {
        if (zs.Count < 2 || zs.Any(z => Math.Abs(z) <= 1e-9 || double.IsNaN(z) || double.IsInfinity(z))) return null;
        if (zs.Max() - zs.Min() <= tolerance) return null;
        return zs.ToList();
    }
    /// <summary>
    /// Points without terrain count as reached, so an empty set or one entirely off the terrain
    /// returns true. The comparison is strict, so equality is not reached.
    /// </summary>
    public static bool Reached(IEnumerable<(double x, double y)> pts, Func<double, double, double> zAt,
        Func<double, double, double?> terrain, bool above) =>
        pts.All(p => terrain(p.x, p.y) is not { } t || (above ? zAt(p.x, p.y) > t : zAt(p.x, p.y) < t));
    public static bool Reached(IEnumerable<(double x, double y)> pts, double z, Func<double, double, double?> terrain, bool above) =>
        pts.All(p => terrain(p.x, p.y) is not { } t || (above ? z > t : z < t));
    /// <summary>
    /// Trims each tick to the stretch between its first and last winning samples; a losing gap
    /// between them is kept. Ticks with no winning sample, or whose kept fraction is below
    /// minFraction, are dropped.
    /// </summary>
    public static List<((double x, double y) a, (double x, double y) b)> ClipTicks(
        IEnumerable<((double x, double y) a, (double x, double y) b)> ticks, Func<double, double, bool> wins,
        double minFraction = 0.15, int samples = 16)
    {
        var result = new List<((double, double), (double, double))>();
        foreach (var (a, b) in ticks)
        {
            (double x, double y) At(double t) => (a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
            int first = -1, last = -1;
            for (int k = 0; k <= samples; k++)
            {
                var (x, y) = At((double)k / samples);
                if (wins(x, y)) { if (first < 0) first = k; last = k; }
            }
            if (first < 0) continue;
            static double Boundary(double tOut, double tIn, Func<double, double, bool> wins2, Func<double, (double, double)> at)
            {
                // Bisection keeps tIn on the winning side. Thirty halvings of a 1/16 step leave
                // the boundary within about 6e-11 of the tick length.
                for (int j = 0; j < 30; j++) { double m = (tOut + tIn) / 2; var (x, y) = at(m); if (wins2(x, y)) tIn = m; else tOut = m; }
                return tIn;
            }
            // An end that already wins at its first or last sample stays at 0 or 1 without
            // refinement.
            double lo = first == 0 ? 0 : Boundary((first - 1.0) / samples, (double)first / samples, wins, At);
            double hi = last == samples ? 1 : Boundary((last + 1.0) / samples, (double)last / samples, wins, At);
            if (hi - lo >= minFraction) result.Add((At(lo), At(hi)));
        }
        return result;
    }
    public static double Length(IReadOnlyList<(double x, double y)> line, bool closed = false)
    {
        double total = 0;
        for (int i = 1; i < line.Count; i++) total += Dist(line[i - 1], line[i]);
        // The closing segment is only added for closed lines with more than two vertices, matching
        // Stations.
        if (closed && line.Count > 2) total += Dist(line[line.Count - 1], line[0]);
        return total;
    }
    private static double Dist((double x, double y) a, (double x, double y) b) => Math.Sqrt((b.x - a.x) * (b.x - a.x) + (b.y - a.y) * (b.y - a.y));
}
