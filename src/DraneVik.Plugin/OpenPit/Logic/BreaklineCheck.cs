/*
 * Checks terrain breaklines against surveyed spot heights, using a DataChecker.SpatialGrid built
 * over the point list on each call. SnapToPoints replaces vertices that coincide in plan with a
 * survey point but differ from it in height. AlignShiftedPoints finds survey points that share a
 * vertex's height but sit off it by a common vector, and moves those points in place. Run drops
 * vertices lying outside the height range of nearby points and splits the lines around them.
 * Snapping and realignment change the caller's lists, so they affect Run only if they are called
 * before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Kiểm đường gãy theo bề mặt đo: đỉnh của đường gãy không được lệch xa mặt đo
/// cục bộ. Tự nhận ra điểm đo lệch có hệ so với đường gãy để xử lý riêng.</summary>
public static class BreaklineCheck
{
    /// <summary>Ngưỡng lệch cao độ cho phép (m) so với khoảng cao độ của các điểm đo lân cận.</summary>
    public const double DefaultTolerance = 10;

    /// <summary>Bán kính tìm điểm đo quanh đỉnh đường gãy (m).</summary>
    public const double Radius = 30;

    /// <summary>Số điểm đo gần nhất lấy ra kiểm.</summary>
    public const int NearCount = 8;

    /// <summary>Tối thiểu bao nhiêu điểm đo trong bán kính (thiếu thì bỏ qua đỉnh).</summary>
    public const int MinNear = 3;

    /// <summary>Bán kính nhỏ (m) để khớp đỉnh đường gãy với điểm đo trùng vị trí.</summary>
    public const double SnapRadius = 0.05;

    /// <summary>Bán kính (m) tìm điểm đo cùng cao độ với đỉnh đường gãy khi dò kiểu lệch
    /// có hệ: điểm đo bị xô về cùng một phía so với đường gãy.</summary>
    public const double ShiftRadius = 12;

    /// <summary>Khớp đỉnh đường gãy vào điểm đo gần nhất trong <see cref="SnapRadius"/>
    /// khi cao độ hai bên khác nhau: đỉnh lấy đúng điểm đo (cả cao độ).
    /// Trả về số đỉnh đã khớp.</summary>
    public static int SnapToPoints(IReadOnlyList<P3> points, List<Breakline> lines)
    {
        // With no points or no lines it returns 0 and leaves the lines untouched.
        if (points.Count == 0 || lines.Count == 0) return 0;
        var grid = new DataChecker.SpatialGrid(points);
        int n = 0;
        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            List<P3>? moved = null;
            for (int i = 0; i < line.Points.Count; i++)
            {
                var v = line.Points[i];
                int best = -1;
                // The search starts at the squared snap radius, so only points within 0.05 m in
                // plan qualify, and comparing squares avoids a square root.
                double bestD = SnapRadius * SnapRadius;
                foreach (int k in grid.Near(v.X, v.Y, SnapRadius))
                {
                    double d = (points[k].X - v.X) * (points[k].X - v.X)
                             + (points[k].Y - v.Y) * (points[k].Y - v.Y);
                    // Using <= means that among equally distant points the later index wins.
                    if (d <= bestD)
                    { bestD = d; best = k; }
                }
                if (best < 0) continue;
                // A vertex already within 0.005 m of the point's height is left as is and is not
                // counted.
                if (Math.Abs(points[best].Z - v.Z) <= 0.005) continue;
                // The vertex list is copied only on the first change, so unchanged lines keep
                // their original Breakline object.
                moved ??= line.Points.ToList();
                moved[i] = points[best];
                n++;
            }
            // A new Breakline with the same Closed flag is written back into the caller's list.
            if (moved != null)
                lines[li] = new Breakline(moved, line.Closed);
        }
        return n;
    }

    /// <summary>Dò điểm đo lệch CÓ HỆ khỏi đường gãy: với mỗi đỉnh, lấy điểm đo cùng cao
    /// độ gần nhất trong <see cref="ShiftRadius"/>; nếu các độ lệch dồn thành cụm trội thì
    /// dời các điểm đo thuộc cụm về đúng vị trí đỉnh (giữ cao độ của điểm đo).
    /// Không thấy hệ lệch thì trả về null.</summary>
    public static ShiftAlignResult? AlignShiftedPoints(List<P3> points,
        IReadOnlyList<Breakline> lines)
    {
        // Fewer than 20 survey points, or no lines, gives null without searching.
        if (points.Count < 20 || lines.Count == 0) return null;
        var grid = new DataChecker.SpatialGrid(points);
        var cands = new List<(int idx, P3 v, double dx, double dy)>(); // điểm đo, đỉnh, độ lệch
        int matched = 0;
        foreach (var line in lines)
            foreach (var v in line.Points)
            {
                // Vertices with zero height are skipped and take no part in any count.
                if (Math.Abs(v.Z) < 1e-9)
                    continue; // bỏ đỉnh cao độ 0
                int best = -1;
                double bestD = double.MaxValue;
                foreach (int k in grid.Near(v.X, v.Y, ShiftRadius))
                {
                    // Only points within 0.005 m of the vertex height are considered; among them
                    // the closest in plan, within 12 m, wins.
                    if (Math.Abs(points[k].Z - v.Z) > 0.005) continue;
                    double d = (points[k].X - v.X) * (points[k].X - v.X)
                             + (points[k].Y - v.Y) * (points[k].Y - v.Y);
                    if (d < bestD) { bestD = d; best = k; }
                }
                if (best < 0) continue;
                // A point within 0.05 m counts towards matched but is not a candidate.
                if (bestD <= SnapRadius * SnapRadius)
                { matched++; continue; } // đã trùng đỉnh
                // The offset runs from the vertex to the point. For example, vertex (100, 200) and
                // point (100.34, 198.74) give (0.34, -1.26), which Bin puts in cell (3, -13).
                cands.Add((best, v, points[best].X - v.X, points[best].Y - v.Y));
            }
        // total counts every vertex that found a same-height point, whether it was coincident or
        // offset.
        int total = cands.Count + matched;
        if (cands.Count < 20)
            return null;
        // Đếm số điểm lệch theo ô lưới của độ lệch (dx, dy).
        var bins = new Dictionary<(long, long), int>();
        foreach (var c in cands)
            bins[Bin(c.dx, c.dy)] = bins.TryGetValue(Bin(c.dx, c.dy), out int cc) ? cc + 1 : 1;
        // Điểm của mỗi ô = tổng số điểm trong khối 3x3 ô quanh nó.
        int Score((long, long) b)
        {
            int s = 0;
            for (long ddx = -1; ddx <= 1; ddx++)
                for (long ddy = -1; ddy <= 1; ddy++)
                    if (bins.TryGetValue((b.Item1 + ddx, b.Item2 + ddy), out int cnt))
                        s += cnt;
            return s;
        }
        // Bins are sorted by neighbourhood score, highest first; scored is never empty here
        // because cands holds at least 20 entries.
        var scored = bins.Keys.Select(b => (key: b, score: Score(b)))
                              .OrderByDescending(x => x.score).ToList();
        // Cụm trội phải chiếm đủ phần: ít nhất 20 điểm và 1/4 số đỉnh có điểm đo cùng cao độ.
        if (scored[0].score < Math.Max(20, total / 4))
            return null;
        // Heights are rounded to 0.01 m before the distinct values are counted.
        var top = scored[0].key;
        // Cụm trội phải trải trên ít nhất 10 mức cao độ khác nhau.
        if (cands.Where(p => Math.Abs(Bin(p.dx, p.dy).Item1 - top.Item1) <= 1
                          && Math.Abs(Bin(p.dx, p.dy).Item2 - top.Item2) <= 1)
                 .Select(p => Math.Round(p.v.Z, 2))
                 .Distinct().Count() < 10)
            return null;
        // This is the minimum score for a bin to start a cluster: a total of 800 gives 8, and any
        // total below 600 gives 5.
        int minN = Math.Max(5, total / 100);
        // Gom các ô đủ dày (xét từ điểm cao xuống thấp) thành cụm; ô kề một cụm đã có
        // thì thuộc cụm đó.
        var clusters = new List<(long, long)>();
        // Bins are visited in descending score, so each cluster is centred on its densest bin, and
        // a weaker bin within one cell of an existing centre starts no new cluster. The top bin
        // always becomes the first cluster, since its score already passed the higher max(20,
        // total/4) threshold.
        foreach (var kv in scored.Where(kv => kv.score >= minN))
            if (!clusters.Any(f => Math.Abs(f.Item1 - kv.key.Item1) <= 1
                                && Math.Abs(f.Item2 - kv.key.Item2) <= 1))
                clusters.Add(kv.key);
        // Dời từng điểm đo thuộc một cụm (lệch ít trước) về đúng vị trí đỉnh, giữ cao độ;
        // điểm ngoài cụm giữ nguyên.
        int fixN = 0;
        var moved = new HashSet<int>();
        var dcounts = new int[clusters.Count];
        // Candidates are taken shortest offset first. When one survey point is nearest to several
        // vertices, the smallest offset decides where it goes, and the HashSet skips the later
        // ones.
        foreach (var c in cands.OrderBy(c => c.dx * c.dx + c.dy * c.dy))
        {
            var (cx, cy) = Bin(c.dx, c.dy);
            // A candidate joins the first cluster whose centre lies within one cell; candidates
            // outside every cluster stay where they are.
            int ci = clusters.FindIndex(f => Math.Abs(f.Item1 - cx) <= 1 && Math.Abs(f.Item2 - cy) <= 1);
            if (ci < 0 || !moved.Add(c.idx))
                continue;
            // The caller's point list is changed in place: each moved point gets the vertex's X
            // and Y but keeps its own Z.
            points[c.idx] = new P3(c.v.X, c.v.Y, points[c.idx].Z);
            dcounts[ci]++;
            fixN++;
        }
        // Vector lệch (m) của từng cụm kèm số điểm đã dời, cụm nhiều điểm đứng đầu.
        var deltas = clusters.Select((f, i) => (dx: f.Item1 / DefaultTolerance,
                dy: f.Item2 / DefaultTolerance, n: dcounts[i]))
                .Where(v => v.n > 0).OrderByDescending(v => v.n).ToList();
        // Cluster centres are turned back into metres by dividing by 10, since cells are 0.1 m
        // wide. Clusters that moved no point are dropped, and Matched receives total.
        return fixN == 0 ? null : new ShiftAlignResult(fixN, total, deltas);
    }

    /// <summary>Ô lưới theo độ lệch (dx, dy); mỗi ô rộng 1/<see cref="DefaultTolerance"/> m.</summary>
    internal static (long, long) Bin(double dx, double dy)
        => ((long)Math.Round(dx * DefaultTolerance), (long)Math.Round(dy * DefaultTolerance));

    /// <summary>Kiểm toàn bộ đường gãy theo các bề mặt đo. Mỗi đỉnh: so cao độ với khoảng
    /// min/max của các điểm đo lân cận; đỉnh nằm ngoài khoảng đó quá ngưỡng thì bỏ và ghi
    /// nhận. Đường gãy có đỉnh bị bỏ được tách thành các đoạn liên tục (không khép kín);
    /// đoạn dưới 2 đỉnh bị loại. Đường không có đỉnh nào bị bỏ giữ nguyên.</summary>
    public static BreaklineCheckResult Run(IReadOnlyList<P3> points,
        IReadOnlyList<Breakline> lines, double tolerance = DefaultTolerance)
    {
        var fixedLines = new List<Breakline>();
        var outliers = new List<BreaklineOutlier>();
        // With too few points, no lines or a non-positive tolerance, it returns a copy of the
        // input lines, no outliers and zero.
        if (points.Count < MinNear || lines.Count == 0 || tolerance <= 0)
            return new BreaklineCheckResult(lines.ToList(), outliers, 0);

        var grid = new DataChecker.SpatialGrid(points);
        int shortened = 0;

        for (int li = 0; li < lines.Count; li++)
        {
            var line = lines[li];
            var bad = new bool[line.Points.Count];
            bool any = false;
            for (int i = 0; i < line.Points.Count; i++)
            {
                var v = line.Points[i];
                // It takes up to 8 nearest points and keeps only those within 30 m in plan, so a
                // sparse area can leave fewer than three.
                var near = grid.Nearest(v.X, v.Y, NearCount, -1)
                               .Where(k => (points[k].X - v.X) * (points[k].X - v.X)
                                         + (points[k].Y - v.Y) * (points[k].Y - v.Y)
                                         <= Radius * Radius)
                               .ToList();
                // A vertex with fewer than 3 neighbours cannot be judged and is kept.
                if (near.Count < MinNear) continue;
                double zmin = near.Min(k => points[k].Z);
                double zmax = near.Max(k => points[k].Z);
                // The test is written as negated comparisons so that a NaN height also counts as
                // bad. For example, neighbour heights from 100 to 104 with tolerance 10 accept 90
                // to 114, so a vertex at 115 is dropped.
                if (!(v.Z >= zmin - tolerance) || !(v.Z <= zmax + tolerance))
                {
                    bad[i] = any = true;
                    // The record holds the vertex, the neighbour range and count, the line's
                    // vertex count and the line's index in the input list.
                    outliers.Add(new BreaklineOutlier(v, zmin, zmax, near.Count,
                        line.Points.Count, li));
                }
            }
            // A line with no dropped vertex is passed through as the same object, keeping its
            // Closed flag.
            if (!any) { fixedLines.Add(line); continue; }

            // Chia đường gãy thành các đoạn giữ nguyên.
            var segs = new List<List<P3>>();
            var cur = new List<P3>();
            for (int i = 0; i < line.Points.Count; i++)
            {
                // A dropped vertex ends the current run, and consecutive dropped vertices add no
                // empty segments.
                if (bad[i])
                {
                    if (cur.Count > 0) segs.Add(cur);
                    cur = new List<P3>();
                }
                else cur.Add(line.Points[i]);
            }
            if (cur.Count > 0) segs.Add(cur);

            // Đường khép kín: nối phần đuôi với phần đầu (trừ khi đỉnh đầu/cuối bị bỏ).
            if (line.Closed && segs.Count > 1
                && !bad[0] && !bad[bad.Length - 1])
            {
                // For example, a closed line of six vertices with vertex 2 dropped gives runs
                // [0,1] and [3,4,5], joined as [3,4,5,0,1] so the closing edge survives.
                segs[segs.Count - 1].AddRange(segs[0]);
                segs.RemoveAt(0);
            }

            // Runs of a single vertex are discarded, and every kept run becomes an open line.
            var keep = segs.Where(p => p.Count >= 2).ToList();
            // shortened counts lines that lost every run, not lines that were split.
            if (keep.Count == 0) shortened++; else fixedLines.AddRange(keep.Select(p => new Breakline(p, false)));
        }
        return new BreaklineCheckResult(fixedLines, outliers, shortened);
    }
}

/// <summary>
/// Holds what AlignShiftedPoints returns: Moved is the number of points moved, Matched receives
/// total, and Vectors holds each cluster's offset in metres with its point count, largest count
/// first. Message formats at most four vectors, with invariant culture and one decimal.
/// </summary>
public sealed record ShiftAlignResult(int Moved, int Matched, List<(double dx, double dy, int n)> Vectors)
{
    /// <summary>Thông báo tiếng Việt cho một bề mặt: số điểm đo đã dời và tối đa 4 vector
    /// lệch (m) kèm số điểm của mỗi vector.</summary>
    public string Message(string surface)
        => $"Bề mặt \"{surface}\": {Moved} điểm đo cùng cao độ với đỉnh đường gãy nhưng lệch có hệ thống "
         + string.Join(", ", Vectors.Take(4)
             .Select(v => FormattableString.Invariant(
                 $"({v.dx:0.0}; {v.dy:0.0}) m × {v.n}")))
         + " — thường do điểm đo đặt theo vị trí chữ cao độ chứ không ở tâm điểm cos. "
           + "Đã lấy vị trí đỉnh đường gãy cho các điểm này (mặt cắt hết khe / gai); nên kiểm lại "
           + "layer điểm đo. Không muốn máy tự sửa: Sửa bề mặt → bỏ tick \"Bỏ đỉnh đường gãy lệch điểm đo\".";
}
