/*
 * Screens survey points and breaklines for problems that would distort a terrain surface, and
 * turns each problem into a DataIssue with a point to jump to and a message. Check runs the point
 * tests in order: zero elevation, percentile-based extremes, conflicting duplicates, spikes
 * against the nearest neighbours, and finally Islands on all non-zero points. The other public
 * methods each take results the caller has already gathered and condense them into one line per
 * breakline or cluster. SpatialGrid serves every neighbour search, a small union-find chains
 * nearby points into clusters, and PickKeeper with PlaneAt decides which duplicate elevation to
 * keep.
 */
using Polyfills;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Kiểm tra "sạch" trước khi tạo mặt địa hình. Trong thực tế số liệu lấy từ
/// nhiều nguồn hay lẫn các loại lỗi sau — bỏ qua thì mặt ra méo / không có:
///
///  1. Cao độ = 0 hoặc quá khác thường (thường là điểm polyline 2D không có
///     cao độ, hoặc đo hỏng): kéo cả tam giác theo, mặt sai.
///  2. Trùng vị trí nhưng khác cao độ: chỉ một điểm được giữ, các điểm khác
///     trùng bị bỏ qua → mặt sai mà không ai biết.
///  3. Vùng tách rời xa phần còn lại (thường là 1 cái điểm lỗi nằm một mình):
///     cạnh nối vươn ra xa tạo hình chóp nhọn giữa bãi.
///
/// Lưới không gian điều chỉnh theo mật độ điểm để tìm lân cận nhanh.
/// </summary>
public static class DataChecker
{
    /// <param name="duplicateTolerance">Bán kính coi là "trùng vị trí" (m).</param>
    /// <param name="spikeThreshold">Ngưỡng đột biến cao độ (m); ≤ 0 = mặc
    /// định 3 m.</param>
    public static List<DataIssue> Check(IReadOnlyList<P3> pts, double duplicateTolerance = 0.05,
        double spikeThreshold = 0)
    {
        var issues = new List<DataIssue>();
        // Empty input returns the empty list before any sort or grid is built.
        if (pts.Count == 0) return issues;

        // Z = 0.
        foreach (var p in pts.Where(p => Math.Abs(p.Z) < 1e-9))
            issues.Add(new DataIssue(IssueKind.ZeroZ, p, "Cao độ = 0 (có thể thiếu số liệu)"));

        // Cao độ quá khác thường so với số đông — lấy dải dựa phân vị thay vì
        // min/max để số rác rất xa không kéo dãn cả dải chấp nhận.
        var zs = pts.Select(p => p.Z).Where(z => Math.Abs(z) > 1e-9).OrderBy(z => z).ToList();
        // With fewer than 8 non-zero elevations these defaults let every non-zero Z pass the range
        // filter below, so no Extreme issue is raised.
        double lo = double.MinValue, hi = double.MaxValue;
        if (zs.Count >= 8)
        {
            // Quartiles are read by index from the sorted list, with no interpolation: for 20
            // values q1 = zs[5] and q3 = zs[15].
            double q1 = zs[zs.Count / 4], q3 = zs[zs.Count * 3 / 4];
            // The spread is floored at 1 m, so on a flat site where q1 equals q3 the band is still
            // ±10 m and small real relief is not flagged.
            double span = Math.Max(q3 - q1, 1);
            // Example: q1 = 100 and q3 = 104 give span 4 and an accepted band of 60 … 144 m.
            lo = q1 - 10 * span;
            hi = q3 + 10 * span;
            // Zero elevations are left out here because they were already reported as ZeroZ.
            foreach (var p in pts.Where(p => Math.Abs(p.Z) > 1e-9 && (p.Z < lo || p.Z > hi)))
                issues.Add(new DataIssue(IssueKind.Extreme, p,
                    $"Cao độ bất thường {p.Z:0.##} m (ngoài khoảng {lo:0} … {hi:0} m)"));
        }

        // Only non-zero, in-band points feed the grid, duplicate and spike tests, so every index
        // below refers to this list and not to pts.
        var valid = pts.Where(p => Math.Abs(p.Z) > 1e-9 && p.Z >= lo && p.Z <= hi).ToList();
        var grid = new SpatialGrid(valid);

        // Trùng vị trí khác cao độ: cụm liên thông (2 điểm trở lên, gom lân
        // cận để so một thể — không cặp-từng-cặp).
        {
            // Each unordered pair is stored once because k > i. Points within 1 cm of the same
            // elevation count as the same point and are never reported.
            var pairs = new List<(int, int)>();
            for (int i = 0; i < valid.Count; i++)
                foreach (int k in grid.Near(valid[i].X, valid[i].Y, duplicateTolerance))
                    if (k > i && Math.Abs(valid[i].Z - valid[k].Z) > 0.01) pairs.Add((i, k));
            if (pairs.Count > 0)
            {
                // Union-find joins the pairs transitively: if A conflicts with B and B with C, all
                // three form one cluster even when A and C are farther apart than the tolerance.
                var uf = new UnionFind(valid.Count);
                foreach (var (i, k) in pairs) uf.Union(i, k);
                // Only indices that occur in some pair are grouped, by their union-find root,
                // which gives one issue per cluster.
                foreach (var grp in pairs.SelectMany(p => new[] { p.Item1, p.Item2 }).Distinct()
                             .GroupBy(uf.Find))
                {
                    // grp.Key is the root index returned by Find, so the issue is placed on the
                    // root point.
                    var anchor = valid[grp.Key];
                    // The members are gathered again as every valid point within tolerance of the
                    // anchor, so this list also holds neighbours whose elevation matches another
                    // member.
                    var all = grid.Near(anchor.X, anchor.Y, duplicateTolerance).Select(i => valid[i]).ToList();
                    // At most six distinct elevations are shown, each rounded to two decimals.
                    var sample = string.Join(" / ",
                        all.Select(m => m.Z.ToString("0.##")).Distinct().Take(6));
                    issues.Add(new DataIssue(IssueKind.Duplicate, anchor,
                        $"{all.Count} điểm trùng vị trí khác cao độ: {sample}") { Members = all });
                }
            }
        }

        // Đột biến cao độ: điểm nổi hẳn lên/chìm hẳn xuống so với mọi điểm
        // xung quanh — so với 8 điểm gần nhất (cần ít nhất 4 điểm lân cận).
        if (valid.Count >= 9)
        {
            // A threshold of zero or below falls back to 3 m.
            double spike = spikeThreshold > 0 ? spikeThreshold : 3;
            for (int i = 0; i < valid.Count; i++)
            {
                // Nearest can return fewer than 8 indices where points are sparse within its six
                // rings of cells.
                var nb = grid.Nearest(valid[i].X, valid[i].Y, 8, exclude: i);
                // With fewer than 4 neighbours there is too little context to call a spike, so the
                // point is skipped.
                if (nb.Count < 4) continue;
                // A spike must clear the whole neighbour range: with neighbours spanning 10 … 12 m
                // and a 3 m threshold, only Z above 15 or below 7 is flagged.
                double up = nb.Max(j => valid[j].Z), dn = nb.Min(j => valid[j].Z);
                double z = valid[i].Z;
                if (z > up + spike)
                    issues.Add(new DataIssue(IssueKind.Spike, valid[i],
                        $"Cao độ đột biến {z:0.##} m (cao hơn mọi điểm xung quanh {z - up:0.##} m)"));
                else if (z < dn - spike)
                    issues.Add(new DataIssue(IssueKind.Spike, valid[i],
                        $"Cao độ đột biến {z:0.##} m (thấp hơn mọi điểm xung quanh {dn - z:0.##} m)"));
            }
        }

        // Vùng tách rời: liên thông theo lưới; vùng nhỏ ở xa quá.
        issues.AddRange(Islands(pts.Where(p => Math.Abs(p.Z) > 1e-9).ToList()));
        return issues;
    }

    /// <summary>Gộp các đỉnh đường gãy lệch cao độ so với điểm đo quanh thành
    /// một dòng cho mỗi đường. Mỗi đường lấy đỉnh lệch xa nhất làm vị trí
    /// báo.</summary>
    /// <param name="tolerance">Ngưỡng lệch đã dùng lọc outlier (m).</param>
    public static List<DataIssue> OffBreaklines(IEnumerable<BreaklineOutlier> outliers, double tolerance) =>
        outliers.GroupBy(o => o.Line).Select(g =>
        {
            // For each vertex the larger of the two gaps is its distance outside the neighbour
            // range, and the vertex with the largest distance represents the whole line.
            var o = g.OrderByDescending(o => Math.Max(o.NearMin - o.Vertex.Z, o.Vertex.Z - o.NearMax)).First();
            // "Above" or "below" is taken from the representative vertex only.
            var below = o.Vertex.Z < o.NearMin ? "thấp hơn" : "cao hơn";
            // The "whole line" wording is used when every vertex of the line appears among the
            // outliers, meaning the group count equals LineVertices.
            return new DataIssue(IssueKind.BreaklineOff, o.Vertex,
                (g.Count() == o.LineVertices
                    ? $"Đường gãy {o.LineVertices} đỉnh nằm hẳn {below} điểm đo quanh"
                    : $"Đường gãy có {g.Count()} / {o.LineVertices} đỉnh {below} điểm đo quanh")
                + $" > {tolerance:0.#} m (đỉnh {o.Vertex.Z:0.##}, {o.Near} điểm đo trong {30:0} m: {o.NearMin:0.##}…{o.NearMax:0.##}) — đã bỏ khỏi bề mặt; "
                + "thường là polyline 2D có cao độ / đỉnh sai lẫn vào lớp đường gãy");
        }).ToList();

    /// <summary>Đường gãy có đỉnh ở cao độ 0 — thường là đồng mức / polyline
    /// 2D chưa gán cao độ. Mang cao độ 0 vào bề mặt sẽ kéo tam giác xuống sai.</summary>
    public static List<DataIssue> ZeroBreaklines(IEnumerable<Breakline> lines)
    {
        var issues = new List<DataIssue>();
        foreach (var ln in lines)
        {
            // A vertex counts as zero when |Z| < 1e-9, the same test Check uses.
            var zero = ln.Points.Where(p => Math.Abs(p.Z) < 1e-9).ToList();
            if (zero.Count == 0) continue;
            // One issue per affected line, placed on its first zero vertex; the message tells a
            // fully flat line apart from one with only some zero vertices.
            issues.Add(zero.Count == ln.Points.Count
                ? new DataIssue(IssueKind.ZeroZ, zero[0],
                    $"Đường nằm hẳn ở cao độ 0 ({ln.Points.Count} đỉnh) — đồng mức / polyline 2D chưa gán cao độ hoặc lẫn vào layer đường")
                : new DataIssue(IssueKind.ZeroZ, zero[0],
                    $"Đường 3D có {zero.Count} / {ln.Points.Count} đỉnh cao độ = 0"));
        }
        return issues;
    }

    /// <summary>Vùng tách rời: gom điểm liên thông theo bán kính r = max(15 ×
    /// khoảng cách điển hình tới điểm gần nhất, 100 m); mọi vùng trừ vùng
    /// đông nhất đều được báo.</summary>
    public static List<DataIssue> Islands(IReadOnlyList<P3> pts)
    {
        var issues = new List<DataIssue>();
        int n = pts.Count;
        // Fewer than 10 points are never split into islands.
        if (n < 10) return issues;

        // Khoảng cách ngang tới điểm gần nhất; trung vị là khoảng cách điểm
        // điển hình.
        var grid = new SpatialGrid(pts);
        // Each entry holds the horizontal distance to the point's nearest other point, or MaxValue
        // when Nearest finds none in its search rings.
        var zGap = new double[n];
        for (int i = 0; i < n; i++)
        {
            var nb = grid.Nearest(pts[i].X, pts[i].Y, 1, exclude: i);
            zGap[i] = nb.Count == 0 ? double.MaxValue
                : Math.Sqrt((pts[nb[0]].X - pts[i].X) * (pts[nb[0]].X - pts[i].X)
                          + (pts[nb[0]].Y - pts[i].Y) * (pts[nb[0]].Y - pts[i].Y));
        }
        var finite = zGap.Where(d => d < double.MaxValue).OrderBy(d => d).ToList();
        // The median of the finite distances, taking the upper middle value for an even count,
        // gives the typical spacing; it is 0 when no point found a neighbour.
        double typical = finite.Count == 0 ? 0 : finite[finite.Count / 2];
        // Example: a typical spacing of 2 m gives 30 m, which is raised to the 100 m floor; a
        // spacing of 10 m gives 150 m.
        double r = Math.Max(15 * typical, 100);
        // The cell diagonal equals r, so any two points in the same cell are within r and can be
        // joined without a distance test.
        double cell = r / Math.Sqrt(2);
        var buckets = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var key = ((long)Math.Floor(pts[i].X / cell), (long)Math.Floor(pts[i].Y / cell));
            if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<int>();
            list.Add(i);
        }

        var parent = Enumerable.Range(0, n).ToArray();
        // Find uses path halving, so chains flatten while they are walked.
        int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
        void Union(int a, int b) { a = Find(a); b = Find(b); if (a != b) parent[a] = b; }
        foreach (var bucket in buckets.Values)
            for (int a = 1; a < bucket.Count; a++) Union(bucket[0], bucket[a]);
        // A cell of side r/√2 can hold a point within r of a point two cells away but not three,
        // so offsets −2 … 2 are enough.
        foreach (var ((kx, ky), binI) in buckets)
            for (long dx = -2; dx <= 2; dx++)
                for (long dy = -2; dy <= 2; dy++)
                {
                    // Only half of the 5×5 offsets are visited, so each pair of buckets is
                    // compared once.
                    if (dx < 0 || (dx == 0 && dy <= 0)) continue;
                    // Buckets already in the same component are skipped, which saves the pairwise
                    // scan.
                    if (!buckets.TryGetValue((kx + dx, ky + dy), out var binJ) || Find(binI[0]) == Find(binJ[0])) continue;
                    // Ô cạnh r/√2: hai ô cách nhau tới 2 ô vẫn có thể có cặp
                    // điểm trong bán kính r — một cặp là đủ để nối hai ô.
                    bool merge = false;
                    // The scan stops at the first pair within r, since one link joins both
                    // buckets.
                    foreach (int a2 in binI)
                    {
                        foreach (int b2 in binJ)
                        {
                            if (((pts[a2].X - pts[b2].X) * (pts[a2].X - pts[b2].X)
                                 + (pts[a2].Y - pts[b2].Y) * (pts[a2].Y - pts[b2].Y)) <= r * r)
                            { Union(a2, b2); merge = true; break; }
                        }
                        if (merge) break;
                    }
                }

        // Components are sorted by size, and the largest is taken as the main area and never
        // reported.
        var groups = Enumerable.Range(0, n).GroupBy(Find).OrderByDescending(g => g.Count()).ToList();
        if (groups.Count < 2) return issues;
        // Every other component gets its own issue, even a single point.
        foreach (var g in groups.Skip(1))
        {
            var idx = g.ToList();
            double cx = idx.Average(i => pts[i].X), cy = idx.Average(i => pts[i].Y);
            // The anchor is the real member nearest the component's horizontal centroid, so it
            // always lies on an existing point.
            var anchor = pts[idx.MinBy(i => (pts[i].X - cx) * (pts[i].X - cx) + (pts[i].Y - cy) * (pts[i].Y - cy))];
            var zmin = idx.Min(i => pts[i].Z);
            var zmax = idx.Max(i => pts[i].Z);
            // A single point shows one elevation; a larger group shows its min … max.
            string lvl = idx.Count == 1 ? $"cao độ {zmin:0.##} m" : $"cao độ {zmin:0.##} … {zmax:0.##} m";
            issues.Add(new DataIssue(IssueKind.Island, anchor,
                $"Vùng tách rời: {idx.Count} điểm ({lvl}) cách phần còn lại hơn {r:0} m"
                + $" — bề mặt gồm {groups.Count} vùng; nên tách bề mặt riêng hoặc đặt ranh giới"));
        }
        return issues;
    }

    /// <summary>Gom các chỗ đỉnh đường gãy / điểm đo trùng vị trí nhưng khác
    /// cao độ thành cụm liên thông — mỗi cụm một dòng soát.</summary>
    /// <param name="clusterRadius">Các chỗ cách nhau ≤ bán kính này (m) tính
    /// cùng một cụm.</param>
    public static List<DataIssue> MergedConflicts(IReadOnlyList<(P3 vertex, P3 gap, bool withLine)> conflicts, double clusterRadius = 2)
    {
        var issues = new List<DataIssue>();
        if (conflicts.Count == 0) return issues;
        var pts = conflicts.Select(c => c.vertex).ToList();
        // The grid indexes only the vertex side of each conflict; gap points play no part in the
        // clustering.
        var grid = new SpatialGrid(pts);
        var uf = new UnionFind(pts.Count);
        // Conflicts within clusterRadius chain transitively: with 2 m, three spots 1.5 m apart in
        // a row form one cluster 3 m long.
        for (int i = 0; i < pts.Count; i++)
            foreach (int k in grid.Near(pts[i].X, pts[i].Y, clusterRadius))
                if (k > i) uf.Union(i, k);
        // Largest clusters come first in the result.
        foreach (var grp in Enumerable.Range(0, pts.Count).GroupBy(uf.Find)
                     .OrderByDescending(g => g.Count()))
        {
            var m = grp.Select(i => conflicts[i]).ToList();
            // The share of conflicts flagged withLine picks the wording: all, none, or mixed.
            int betweenLines = m.Count(c => c.withLine);
            // The reported difference is the largest |vertex.Z − gap.Z| in the cluster.
            double diff = m.Max(c => Math.Abs(c.vertex.Z - c.gap.Z));
            string what = betweenLines == m.Count ? "đỉnh đường gãy trùng đỉnh đường gãy khác"
                : betweenLines == 0 ? "điểm đo trùng đỉnh đường gãy" : "đỉnh đường gãy / điểm đo trùng nhau";
            // Members hold both sides of every conflict, with duplicates removed.
            var members = m.SelectMany(c => new[] { c.vertex, c.gap }).Distinct().ToList();
            // The kept and dropped elevations in the message come from the cluster's first
            // conflict only.
            issues.Add(new DataIssue(IssueKind.Merged, m[0].vertex,
                $"{m.Count} chỗ {what} mà khác cao độ (lệch tới {diff:0.##} m) — bề mặt giữ cao độ đường gãy vẽ trước ({m[0].vertex.Z:0.##}), bỏ {m[0].gap.Z:0.##}")
            { Members = members });
        }
        return issues;
    }

    /// <summary>Đường gãy bị loại vì cắt / chồng đường khác (tối đa 50 đường):
    /// tìm chỗ cắt đầu tiên để dòng soát nhảy tới đó.</summary>
    public static List<DataIssue> CrossingBreaklines(IReadOnlyList<Breakline> lines, IReadOnlyList<int> rejected)
    {
        var issues = new List<DataIssue>();
        // Indices outside lines are dropped, and at most 50 rejected lines are examined.
        foreach (int li in rejected.Where(k => k >= 0 && k < lines.Count).Take(50))
        {
            var line = lines[li];
            // A line with fewer than 2 points has no segment and gets no issue.
            if (line.Points.Count < 2) continue;
            // The rejected line's bounding box lets other lines whose boxes cannot overlap skip
            // the segment scan.
            double minX = line.Points.Min(p => p.X), maxX = line.Points.Max(p => p.X);
            double minY = line.Points.Min(p => p.Y), maxY = line.Points.Max(p => p.Y);
            (P3 at, double z1, double z2)? hit = null;
            // Every line is scanned, the rejected line included (m == li), so self-crossings are
            // found; scanning stops at the first crossing.
            for (int m = 0; m < lines.Count && hit == null; m++)
            {
                var other = lines[m];
                if (other.Points.Count < 2) continue;
                if (other.Points.Max(p => p.X) < minX || other.Points.Min(p => p.X) > maxX
                    || other.Points.Max(p => p.Y) < minY || other.Points.Min(p => p.Y) > maxY) continue;
                for (int a = 0; a + 1 < line.Points.Count && hit == null; a++)
                    for (int b = 0; b + 1 < other.Points.Count; b++)
                    {
                        // Hai đoạn kề nhau của cùng một đường luôn chung đỉnh — không tính là cắt.
                        if (m == li && Math.Abs(a - b) <= 1) continue;
                        var x = SegCross(line.Points[a], line.Points[a + 1], other.Points[b], other.Points[b + 1]);
                        if (x != null) { hit = x; break; }
                    }
            }
            // The issue goes to the crossing point when one was found; otherwise it goes to the
            // line's first vertex and is worded as an overlap, because SegCross ignores parallel
            // and end-to-end touches.
            if (hit is { } h)
                issues.Add(new DataIssue(IssueKind.BreaklineCross, h.at,
                    $"Đường gãy ({line.Points.Count} đỉnh) cắt "
                    + (Math.Abs(h.z1 - h.z2) > 0.01
                        ? $"đường gãy khác, tại chỗ cắt cao độ {h.z1:0.##} / {h.z2:0.##}"
                        : "đường gãy khác / tự cắt")
                    + " — bề mặt chỉ dùng đỉnh, không làm cạnh bắt buộc. Sửa chỗ cắt rồi Cập nhật."));
            else
                issues.Add(new DataIssue(IssueKind.BreaklineCross, line.Points[0],
                    $"Đường gãy ({line.Points.Count} đỉnh) chồng / trùng đường khác — bề mặt chỉ dùng đỉnh, không làm cạnh bắt buộc."));
        }
        return issues;
    }

    /// <summary>Chọn điểm giữ lại trong một cụm trùng vị trí: ưu tiên điểm
    /// khớp chữ cao độ, không thì điểm gần mặt các điểm xung quanh nhất;
    /// -1 khi không chắc.</summary>
    public static (int, string) PickKeeper(IReadOnlyList<P3> members, IReadOnlyList<P3> neighbours,
        IReadOnlyList<ElevTextBox> labels)
    {
        // No members means no choice.
        if (members.Count == 0) return (-1, "");
        if (labels.Count > 0)
        {
            // Targets are numbered by their position in members, so any index in the match result
            // maps straight back to members.
            var targets = members.Select((m, i) => new CosTarget(i, m.X, m.Y, m.Z)).ToList();
            var match = CosTextMatch.Match(targets, labels, CosTextMode.CheckOnly, 3, IntegerLabels.Accept);
            // agreed keeps the targets present in LabelOfTarget that never appear as the first
            // item of an Assign entry. When it is empty, or its elevations differ at millimetre
            // rounding, the label route gives no answer.
            var agreed = match.LabelOfTarget.Keys.Where(t => !match.Assign.Any(a => a.Item1 == t)).ToList();
            // Chỉ giữ theo chữ khi mọi điểm khớp chữ cùng một cao độ.
            if (agreed.Select(t => Math.Round(members[t].Z, 3)).Distinct().ToList().Count == 1)
                return (agreed[0], $"khớp chữ cao độ {members[agreed[0]].Z:0.##}");
        }
        if (neighbours.Count > 0)
        {
            var first = members[0];
            // The estimate is the least-squares plane through the neighbours, read at the first
            // member's XY; when PlaneAt returns null it falls back to the neighbours' median Z
            // (upper middle).
            double est = PlaneAt(neighbours, first.X, first.Y)
                ?? neighbours.Select(p => p.Z).OrderBy(z => z).ElementAt(neighbours.Count / 2);
            var order = Enumerable.Range(0, members.Count).OrderBy(i => Math.Abs(members[i].Z - est)).ToList();
            double best = Math.Abs(members[order[0]].Z - est);
            // The runner-up is the nearest member whose Z differs from the best by more than 1 cm,
            // so copies of the same elevation are not rivals; with no such member it is MaxValue.
            double next = order.Skip(1).Where(i => Math.Abs(members[i].Z - members[order[0]].Z) > 0.01)
                .Select(i => Math.Abs(members[i].Z - est)).DefaultIfEmpty(double.MaxValue).First();
            // Example: est = 100, best Z 100.2 (0.2 off) and a rival 100.5 (0.5 off): 0.5 is not
            // below 2·0.2 + 0.05 = 0.45, so 100.2 is kept. A rival at 100.4 (0.4 off) would make
            // the result -1.
            if (next < 2 * best + 0.05)
                return (-1, $"không chắc: các cao độ cách mặt xung quanh ({est:0.##}) gần như nhau");
            return (order[0], $"gần mặt {neighbours.Count} điểm xung quanh ({est:0.##}) nhất");
        }
        // Reached only when the labels decided nothing and there are no neighbours.
        return (-1, "");
    }

    /// <summary>Cao độ tại (x, y) của mặt phẳng bình phương tối thiểu qua các
    /// điểm; null khi ít hơn 3 điểm hoặc các điểm suy biến.</summary>
    internal static double? PlaneAt(IReadOnlyList<P3> pts, double x, double y)
    {
        // A plane needs at least three points.
        if (pts.Count < 3) return null;
        double sxx = 0, sxy = 0, syy = 0, sx = 0, sy = 0;
        double sz = 0, sxz = 0, syz = 0;
        foreach (var p in pts)
        {
            // Coordinates are shifted so that (x, y) is the origin, which makes the plane's
            // constant term the elevation at (x, y).
            var u = p.X - x; var v = p.Y - y;
            sxx += u * u; sxy += u * v; syy += v * v; sx += u; sy += v;
            sz += p.Z; sxz += u * p.Z; syz += v * p.Z;
        }
        double n = pts.Count;
        // Determinant of the 3×3 normal equations [sxx sxy sx; sxy syy sy; sx sy n] for z = a·u +
        // b·v + c.
        double det = sxx * (syy * n - sy * sy) - sxy * (sxy * n - sy * sx) + sx * (sxy * sy - syy * sx);
        // Collinear or coincident points give a determinant near zero; the tolerance scales with
        // sxx·syy·n so it follows the spread of the coordinates.
        if (Math.Abs(det) < 1e-9 * Math.Max(1, sxx * syy * n)) return null;
        // Cramer's rule with the third column replaced by (sxz, syz, sz) yields only c, the
        // elevation at (x, y).
        return (sxx * (syy * sz - syz * sy) - sxy * (sxy * sz - syz * sx) + sxz * (sxy * sy - syy * sx)) / det;
    }

    /// <summary>Giao điểm trong của hai đoạn AB, CD (không tính đầu mút);
    /// kèm cao độ nội suy trên từng đoạn.</summary>
    private static (P3, double, double)? SegCross(P3 a, P3 b, P3 c, P3 d)
    {
        double ex = b.X - a.X, ey = b.Y - a.Y;
        double fx = d.X - c.X, fy = d.Y - c.Y;
        // This is the 2D cross product of the two directions; zero means the segments are parallel
        // or collinear, and these are never reported as crossing.
        double den = ex * fy - ey * fx;
        if (Math.Abs(den) < 1e-12) return null;
        // Solving A + t·E = C + s·F: t and s are cross products with F and E, each divided by den.
        double t = ((c.X - a.X) * fy - (c.Y - a.Y) * fx) / den;
        double s = ((c.X - a.X) * ey - (c.Y - a.Y) * ex) / den;
        // Both parameters must lie strictly inside (0, 1) with a 1e-9 margin, so segments that
        // only touch at an endpoint or a shared vertex do not count.
        if (t <= 1e-9 || t >= 1 - 1e-9 || s <= 1e-9 || s >= 1 - 1e-9) return null;
        double z1 = a.Z + t * (b.Z - a.Z);
        double z2 = c.Z + s * (d.Z - c.Z);
        // The point lies on AB with AB's interpolated Z; z2 is the Z on CD at the same spot.
        return (new P3(a.X + t * ex, a.Y + t * ey, z1), z1, z2);
    }

    private sealed class UnionFind
    {
        private readonly int[] _p;
        public UnionFind(int n) => _p = Enumerable.Range(0, n).ToArray();
        /// <summary>
        /// Path halving, as in the local Find in Islands.
        /// </summary>
        public int Find(int x) { while (_p[x] != x) { _p[x] = _p[_p[x]]; x = _p[x]; } return x; }
        /// <summary>
        /// Links a's root under b's root with no rank or size balancing.
        /// </summary>
        public void Union(int a, int b) => _p[Find(a)] = Find(b);
    }

    /// <summary>Lưới ô vuông để tìm lân cận; cỡ ô theo mật độ điểm.</summary>
    internal sealed class SpatialGrid
    {
        private readonly IReadOnlyList<P3> _pts;
        private readonly double _size;
        /// <summary>
        /// Each key is a cell's integer (column, row) pair; its list holds indices into _pts.
        /// </summary>
        private readonly Dictionary<(long, long), List<int>> _cells = new();

        public SpatialGrid(IReadOnlyList<P3> pts)
        {
            _pts = pts;
            // An empty grid still gets size 1 so that Key never divides by zero.
            if (pts.Count == 0) { _size = 1; return; }
            double w = pts.Max(p => p.X) - pts.Min(p => p.X);
            double h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
            // Cell side is about 1.5 × √(area per point): a 1000 × 500 m extent with 5000 points
            // gives √100 × 1.5 = 15 m. The area is floored at 1 m² and the side at 1 cm.
            _size = Math.Max(Math.Sqrt(Math.Max(w * h, 1) / pts.Count) * 1.5, 0.01);
            // Vài điểm rác ở rất xa làm khung bao phình ra: đo lại trên dải bỏ
            // 2% mỗi đầu, ô quá to so với đó thì dùng cỡ đo lại.
            if (pts.Count >= 50)
            {
                var xs = pts.Select(p => p.X).OrderBy(v => v).ToList();
                var ys = pts.Select(p => p.Y).OrderBy(v => v).ToList();
                // Trims Count/50 values from each end, so 200 points drop 4 on each side.
                int cut = pts.Count / 50;
                double tw = xs[pts.Count - 1 - cut] - xs[cut];
                double th = ys[pts.Count - 1 - cut] - ys[cut];
                double trimmed = Math.Max(Math.Sqrt(Math.Max(tw * th, 1) / pts.Count) * 1.5, 0.01);
                // The trimmed size replaces the full one only when the full size is more than four
                // times larger.
                if (_size > 4 * trimmed) _size = trimmed;
            }
            for (int i = 0; i < pts.Count; i++)
            {
                var key = Key(pts[i].X, pts[i].Y);
                if (!_cells.TryGetValue(key, out var list)) _cells[key] = list = new List<int>();
                list.Add(i);
            }
        }

        /// <summary>
        /// Floor maps negative coordinates consistently: x = −0.5 with size 1 falls in cell −1, not
        /// 0.
        /// </summary>
        private (long, long) Key(double x, double y) =>
            ((long)Math.Floor(x / _size), (long)Math.Floor(y / _size));

        /// <summary>Chỉ số các điểm cách (x, y) không quá r.</summary>
        public IEnumerable<int> Near(double x, double y, double r)
        {
            var (cx, cy) = Key(x, y);
            // Enough rings of cells to cover a square of half-side r around the query cell; the
            // exact distance test below trims the corners.
            int reach = (int)Math.Ceiling(r / _size);
            for (long i = cx - reach; i <= cx + reach; i++)
                for (long j = cy - reach; j <= cy + reach; j++)
                {
                    if (!_cells.TryGetValue((i, j), out var cell)) continue;
                    foreach (int k in cell)
                        if ((_pts[k].X - x) * (_pts[k].X - x) + (_pts[k].Y - y) * (_pts[k].Y - y) <= r * r)
                            yield return k;
                }
        }

        /// <summary>Tối đa <paramref name="count"/> điểm gần (x, y) nhất, bỏ
        /// điểm <paramref name="exclude"/>; quét rộng dần tới 6 vòng ô.</summary>
        public List<int> Nearest(double x, double y, int count, int exclude)
        {
            var (cx, cy) = Key(x, y);
            // Each pass rescans the full (2·ring+1)² block of cells, up to six rings.
            for (int ring = 1; ring <= 6; ring++)
            {
                var cand = new List<(int k, double d2)>();
                for (long i = cx - ring; i <= cx + ring; i++)
                    for (long j = cy - ring; j <= cy + ring; j++)
                    {
                        if (!_cells.TryGetValue((i, j), out var cell)) continue;
                        foreach (int k in cell)
                            if (k != exclude)
                                cand.Add((k, (_pts[k].X - x) * (_pts[k].X - x) + (_pts[k].Y - y) * (_pts[k].Y - y)));
                    }
                // Too few candidates moves on to a wider ring, except at the last ring.
                if (cand.Count < count && ring < 6) continue;
                var best = cand.OrderBy(c => c.d2).Take(count).ToList();
                // Bán kính chắc chắn đã quét hết quanh (x, y).
                double safe = (ring - 1) * _size + Math.Min(Math.Min(x - cx * _size, (cx + 1) * _size - x),
                    Math.Min(y - cy * _size, (cy + 1) * _size - y));
                // Results are accepted once the farthest chosen candidate is inside the safe
                // radius. At ring 6 whatever was found is returned, even if it is fewer than count
                // or not proven nearest.
                if (ring == 6 || best.Count >= count && best[best.Count - 1].d2 <= safe * safe)
                    return best.Select(c => c.k).ToList();
            }
            return new List<int>();
        }
    }
}
