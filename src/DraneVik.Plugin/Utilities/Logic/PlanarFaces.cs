/*
 * Finds bounded regions in a set of segments. Polylines become segments, segments are split where
 * they cross or overlap, and endpoints within the tolerance are merged into shared nodes. Dangling
 * branches are then pruned. Each remaining directed edge is walked by taking the neighbour just
 * clockwise of the way back, which yields one ring per region plus one ring around each connected
 * group. Negative rings become holes of the smallest region containing them, and regions under the
 * minimum area are dropped with a note.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Tìm các vùng kín tạo bởi tập polyline/đoạn thẳng: tách đoạn tại giao điểm, gộp nút theo
/// dung sai bằng lưới băm, tỉa nút bậc &lt; 2, duyệt mặt theo thứ tự góc quanh mỗi nút, rồi gán
/// lỗ cho vùng nhỏ nhất chứa nó.
/// </summary>
public static class PlanarFaces
{
    public const int MaxSegments = 20000;

    public static List<PlanarFace> Find(
        IEnumerable<IReadOnlyList<(double X, double Y)>> polylines,
        IEnumerable<bool> closedFlags, double tol, double minArea, out string note)
    {
        note = "";
        var segs = new List<(double X0, double Y0, double X1, double Y1)>();
        using var cf = closedFlags.GetEnumerator();
        foreach (var pl in polylines)
        {
            // Flags pair with polylines by position, and once the flags run out the rest count as
            // open; the closing edge is added only for three or more points.
            bool closed = cf.MoveNext() && cf.Current;
            int n = pl.Count;
            for (int i = 0; i + 1 < n; i++)
                segs.Add((pl[i].X, pl[i].Y, pl[i + 1].X, pl[i + 1].Y));
            if (closed && n > 2)
                segs.Add((pl[n - 1].X, pl[n - 1].Y, pl[0].X, pl[0].Y));
        }
        return FindFromSegments(segs, tol, minArea, out note);
    }

    public static List<PlanarFace> FindFromSegments(
        List<(double X0, double Y0, double X1, double Y1)> input,
        double tol, double minArea, out string note)
    {
        note = "";
        // The tolerance is floored so the grid cell size and the divisions by it stay nonzero;
        // segments no longer than this in both X and Y are dropped as points.
        double tol2 = Math.Max(tol, 1e-9);
        List<(double X0, double Y0, double X1, double Y1)> segs =
            input.Where(s => Math.Abs(s.X1 - s.X0) > tol2 || Math.Abs(s.Y1 - s.Y0) > tol2).ToList();
        if (segs.Count > MaxSegments)
        {
            note = $"Quá nhiều đoạn ({segs.Count:N0} > {MaxSegments:N0}) — chọn ít đường hơn.";
            return new List<PlanarFace>();
        }

        // Each segment keeps split parameters along its length, starting with its two ends, and
        // Intersect appends crossing points to both lists.
        var t = segs.Select(_ => new List<double> { 0.0, 1.0 }).ToList();
        // This is a sweep by smallest X: once a later segment starts right of a's right end plus
        // the tolerance, no later one can touch a, so the inner loop breaks, while Y-range misses
        // are only skipped.
        int[] order = Enumerable.Range(0, segs.Count).OrderBy(i => Math.Min(segs[i].X0, segs[i].X1)).ToArray();
        for (int oi = 0; oi < order.Length; oi++)
        {
            int ai = order[oi];
            var a = segs[ai];
            double aMaxX = Math.Max(a.X0, a.X1) + tol2;
            double aMinY = Math.Min(a.Y0, a.Y1) - tol2, aMaxY = Math.Max(a.Y0, a.Y1) + tol2;
            for (int oj = oi + 1; oj < order.Length; oj++)
            {
                int bi = order[oj];
                var b = segs[bi];
                if (Math.Min(b.X0, b.X1) > aMaxX) break;
                if (Math.Max(b.Y0, b.Y1) < aMinY || Math.Min(b.Y0, b.Y1) > aMaxY) continue;
                Intersect(a, b, tol2, t[ai], t[bi]);
            }
        }

        // node indices
        var nodes = new List<(double X, double Y)>();
        var grid = new Dictionary<(long, long), List<int>>();
        int MergeNode(double x, double y)
        {
            // Grid cells are tol2 wide, so any node within tol2 on both axes lies in the 3x3 block
            // of cells around the point. With tol2 at 0.01, x 0.015 falls in cell 1 and still
            // finds a node at 0.006 in cell 0. The first match wins, so merging depends on
            // insertion order.
            long gx = (long)Math.Floor(x / tol2), gy = (long)Math.Floor(y / tol2);
            for (long dx = -1; dx <= 1; dx++) for (long dy = -1; dy <= 1; dy++)
                if (grid.TryGetValue((gx + dx, gy + dy), out var lst))
                    foreach (var j in lst)
                        if (Math.Abs(nodes[j].X - x) <= tol2 && Math.Abs(nodes[j].Y - y) <= tol2) return j;
            nodes.Add((x, y));
            if (!grid.TryGetValue((gx, gy), out var l)) grid[(gx, gy)] = l = new List<int>();
            l.Add(nodes.Count - 1);
            return nodes.Count - 1;
        }
        var adj = new HashSet<(int A, int B)>();
        for (int ai = 0; ai < segs.Count; ai++)
        {
            var s = segs[ai]; var ts = t[ai].Distinct().OrderBy(t => t).ToList();
            int prev = -1;
            foreach (var tt in ts)
            {
                int cur = MergeNode(s.X0 + (s.X1 - s.X0) * tt, s.Y0 + (s.Y1 - s.Y0) * tt);
                // Edges are stored with the smaller node first, so overlapping collinear pieces
                // collapse into one, and pieces merged down to a single node are skipped.
                if (prev >= 0 && prev != cur) adj.Add(prev < cur ? (prev, cur) : (cur, prev));
                prev = cur;
            }
        }

        var deg = new Dictionary<int, HashSet<int>>();
        foreach (var (x, y) in adj)
        {
            if (!deg.TryGetValue(x, out var hx)) deg[x] = hx = new HashSet<int>();
            if (!deg.TryGetValue(y, out var hy)) deg[y] = hy = new HashSet<int>();
            hx.Add(y); hy.Add(x);
        }
        // pruning
        var q = new Queue<int>(deg.Where(kv => kv.Value.Count < 2).Select(kv => kv.Key));
        // Nodes with fewer than two neighbours are removed repeatedly, so open ends and tree
        // branches vanish and only edges on cycles remain; a node may be queued twice, hence the
        // skip for removed ones.
        while (q.Count > 0)
        {
            int n = q.Dequeue();
            if (!deg.TryGetValue(n, out var set)) continue;
            foreach (var m in set.ToList()) { deg[m].Remove(n); if (deg[m].Count < 2) q.Enqueue(m); }
            deg.Remove(n);
        }
        if (deg.Count == 0) { note = "Các đường không tạo thành vùng kín nào (thiếu giao nhau / chưa khép kín)."; return new List<PlanarFace>(); }
        // sorted by angle
        var sorted = deg.ToDictionary(k => k.Key,
            v => v.Value.OrderBy(m => Math.Atan2(nodes[m].Y - nodes[v.Key].Y, nodes[m].X - nodes[v.Key].X)).ToList());
        // faces
        var visited = new HashSet<(int, int)>();
        var faces = new List<List<int>>();
        foreach (var (curRaw, nexts) in sorted)
        {
            int cur = curRaw;
            foreach (var nxt in nexts)
            {
                if (visited.Contains((cur, nxt))) continue;
                var path = new List<int>();
                int c0 = cur, n0 = nxt, guard = 0;
                // visited.Add fails when a directed edge repeats, which ends the ring back at its
                // start, so each directed edge is walked once; guard caps the walk length.
                while (visited.Add((c0, n0)) && guard++ < 1_000_000)
                {
                    // Neighbours are sorted by ascending Atan2, so the entry before c0 is the next
                    // one clockwise from the way back. For a unit square starting at (0,0) toward
                    // (1,0), the list at (1,0) is (1,1) at π/2 and then (0,0) at π, so the walk
                    // turns to (1,1).
                    path.Add(c0); var c = sorted[n0]; int i = c.IndexOf(c0); var back = c[(i - 1 + c.Count) % c.Count];
                    c0 = n0; n0 = back;
                }
                if (path.Count >= 3) faces.Add(path);
            }
        }
        var rings = faces.Select(f => f.Select(k => nodes[k]).ToList()).ToList();
        var faceRes = new List<PlanarFace>(); var holes_ = new List<List<(double X, double Y)>>();
        foreach (var r in rings)
        {
            double area = AreaMath.SignedArea(r);
            // Positive rings become regions and negative ones become hole candidates, while rings
            // whose area is within tol2 squared of zero are discarded.
            if (area > tol2 * tol2) faceRes.Add(new PlanarFace { Ring = r });
            else if (area < -tol2 * tol2) holes_.Add(r);
        }
        foreach (var hole in holes_)
        {
            // The owner must contain the midpoint of the hole's first edge and have no vertex at
            // the hole's first vertex, which excludes regions sharing that boundary; the smallest
            // remaining one is the nearest enclosing region.
            var mid = ((hole[0].X + hole[1].X) / 2, (hole[0].Y + hole[1].Y) / 2);
            var owner = faceRes.Where(f => AreaMath.Inside(f.Ring, mid.Item1, mid.Item2) && !f.Ring.Any(p => Math.Abs(p.Item1 - hole[0].X) <= tol2 && Math.Abs(p.Item2 - hole[0].Y) <= tol2)).OrderBy(f => Math.Abs(AreaMath.SignedArea(f.Ring))).FirstOrDefault();
            if (owner != null) { var rev = new List<(double, double)>(hole); rev.Reverse(); owner.Holes.Add(rev); }
        }
        // A hole whose first vertex lies inside another, larger hole of the same region is
        // dropped.
        foreach (var f in faceRes) f.Holes = f.Holes.Where(h => !f.Holes.Any(o => !ReferenceEquals(o, h) && AreaMath.Inside(o, h[0].Item1, h[0].Item2) && Math.Abs(AreaMath.SignedArea(o)) > Math.Abs(AreaMath.SignedArea(h)))).ToList();
        // This filter runs after holes are attached, and the number of regions it removes goes
        // into the note.
        int dropped = faceRes.RemoveAll(f => f.Area < minArea);
        if (dropped > 0) note = $"Bỏ {dropped} vùng nhỏ hơn {minArea:0.###}.";
        return faceRes;
    }

    private static void Intersect(
        (double X0, double Y0, double X1, double Y1) a, (double X0, double Y0, double X1, double Y1) b,
        double tol, List<double> ta, List<double> tb)
    {
        // This solves a0 + ta·d = b0 + tb·e with cross products. For a from (0,0) to (10,0) and b
        // from (5,-5) to (5,5), den is 100 and both parameters are 0.5.
        double dx = a.X1 - a.X0, dy = a.Y1 - a.Y0, ex = b.X1 - b.X0, ey = b.Y1 - b.Y0;
        double la = Math.Sqrt(dx * dx + dy * dy), lb = Math.Sqrt(ex * ex + ey * ey);
        double den = dx * ey - dy * ex;
        // The cross product is scaled by both lengths, so the parallel test depends on the angle
        // and not on segment size.
        if (Math.Abs(den) > 1e-12 * la * lb)
        {
            double rx = b.X0 - a.X0, ry = b.Y0 - a.Y0;
            double ta0 = (rx * ey - ry * ex) / den, tb0 = (rx * dy - ry * dx) / den;
            // The tolerance is converted to parameter units per segment, so hits slightly past an
            // end are kept and clamped to 0 or 1.
            double ea = tol / la, eb = tol / lb;
            if (ta0 < -ea || ta0 > 1 + ea || tb0 < -eb || tb0 > 1 + eb) return;
            ta.Add(Math.Max(0, Math.Min(1, ta0)));
            tb.Add(Math.Max(0, Math.Min(1, tb0)));
        }
        else
        {
            // If the parallel segments are more than tol apart they are separate; otherwise each
            // segment gets the projections of the other's endpoints that fall on it, splitting at
            // the overlap ends.
            if (Math.Abs((b.X0 - a.X0) * dy - (b.Y0 - a.Y0) * dx) / la > tol) return;
            ProjectOn((b.X0, b.Y0), a.X0, a.Y0, dx, dy, la * la, ta, tol);
            ProjectOn((b.X1, b.Y1), a.X0, a.Y0, dx, dy, la * la, ta, tol);
            ProjectOn((a.X0, a.Y0), b.X0, b.Y0, ex, ey, lb * lb, tb, tol);
            ProjectOn((a.X1, a.Y1), b.X0, b.Y0, ex, ey, lb * lb, tb, tol);
        }
    }

    private static void ProjectOn((double X, double Y) p, double ox, double oy, double dx, double dy, double len2, List<double> into, double tol)
    {
        // raw is the projection parameter along the segment, and e expresses tol in the same
        // units.
        double raw = ((p.X - ox) * dx + (p.Y - oy) * dy) / len2;
        double e = tol / Math.Sqrt(len2);
        if (raw > -e && raw < 1 + e) into.Add(Math.Max(0, Math.Min(1, raw)));
    }
}
