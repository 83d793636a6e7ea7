/*
 * Measures how densely surveyed points cover a triangulated surface. Run first keys the breakline
 * segments, counts how many triangles share each edge, then checks every interior edge against the
 * rule's limit. The larger straight limit applies on breakline segments. Triangles with a failing
 * edge add their area to the over-limit total. Failing edges are then merged with a union-find,
 * linking close midpoints on a grid and shared endpoints, and each merged set becomes a gap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Polyfills;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Giới hạn khoảng cách điểm theo tỉ lệ bản đồ (TCVN 10673:2015):
/// TLBĐ 1/1000 — tối đa 20 m, 30 m với cạnh nằm trên đường phá;
/// TLBĐ 1/2000 — 30 m / 40 m.
/// </summary>
public sealed record DensityRule(int Scale, double MaxSpacing, double MaxSpacingStraight)
{
    /// <summary>Các bậc theo TLBĐ 1/1000 và 1/2000.</summary>
    public static readonly DensityRule[] All =
    {
        new(1000, 20, 30),
        new(2000, 30, 40),
    };

    public const string Clause = "TCVN 10673:2015 5.2.2.4";

    /// <summary>Bậc có đúng tỉ lệ đã cho; null nếu không có.</summary>
    public static DensityRule For(int scale)
        => All.FirstOrDefault(r => r.Scale == scale);

    /// <summary>Chọn bậc theo tỉ lệ bản đồ: ≤ 1000 → 1000, còn lại 2000.</summary>
    public static int ScaleForMap(int mapScale) => mapScale <= 1000 ? 1000 : 2000;
}

/// <summary>
/// One cluster of over-long edges: X and Y are the mean of the edge midpoints, MaxLength is its
/// longest edge and Edges is its edge count.
/// </summary>
public sealed record DensityGap(double X, double Y, double MaxLength, int Edges);

public sealed class DensityResult
{
    public double Area { get; set; }
    /// <summary>
    /// Area of triangles with at least one over-long interior edge, counted once per triangle; e.g.
    /// Area 1000 and AreaOver 250 give PercentOk 75, and Area 0 gives 100.
    /// </summary>
    public double AreaOver { get; set; }

    /// <summary>Phần trăm diện tích đủ mật độ.</summary>
    public double PercentOk => Area > 0 ? 100 * (1 - AreaOver / Area) : 100;

    public double LongestEdge { get; set; }

    /// <summary>Chuẩn đã dùng (TLBĐ 1/1000 hoặc 1/2000).</summary>
    public DensityRule Rule { get; init; } = DensityRule.All[0];

    /// <summary>Các cạnh trong vượt khoảng cách cho phép.</summary>
    public List<(P3 A, P3 B)> LongEdges { get; } = new();

    /// <summary>Cụm cạnh quá dài gần nhau, dài nhất trước.</summary>
    public List<DensityGap> Gaps { get; } = new();
}

/// <summary>
/// Kiểm mật độ số liệu (TCVN 10673:2015 5.2.2.4): các cạnh tam giác trong
/// dài hơn khoảng cách cho phép (lớn hơn nếu nằm trên đường phá) được ghi lại,
/// diện tích tam giác có cạnh vượt được cộng dồn, các cạnh vượt gần nhau
/// hoặc chung đỉnh được gom thành cụm.
/// </summary>
public static class DensityCheck
{
    public static DensityResult Run(
        TinModel tin, IEnumerable<Breakline> breaklines, DensityRule rule)
    {
        var res = new DensityResult { Rule = rule };
        // An empty TIN returns Area 0 and no edges or gaps, so PercentOk reports 100.
        if (tin.TriangleCount == 0) return res;

        // Cạnh nằm trên đường phá (dùng giới hạn MaxSpacingStraight).
        var straight = new HashSet<(long, long, long, long)>();
        foreach (var bl in breaklines)
        {
            // A closed breakline gets an extra segment from the last point back to the first
            // through the modulo below; e.g. 4 closed points give nLines 5 and segments 0-1, 1-2,
            // 2-3, 3-0.
            int nLines = bl.Points.Count + (bl.Closed ? 1 : 0);
            for (int i = 0; i + 1 < nLines; i++)
            {
                var p0 = bl.Points[i];
                var p1 = bl.Points[(i + 1) % bl.Points.Count];
                // Breakline points are shifted by the TIN offset to match the TIN's local X, Y
                // values. Key rounds to thousandths and orders the endpoints, so a segment matches
                // in either direction.
                straight.Add(Key(p0.X - tin.OffsetX, p0.Y - tin.OffsetY,
                                 p1.X - tin.OffsetX, p1.Y - tin.OffsetY));
            }
        }

        // Cạnh biên (chỉ thuộc 1 tam giác) bỏ qua: đếm số tam giác của mỗi cạnh.
        var edgeCount = new Dictionary<(int, int), int>();
        // An edge seen once belongs to a single triangle and lies on the hull; the check below
        // skips such edges.
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            foreach (var (u, v) in new[] { E(a, b), E(b, c), E(c, a) })
                edgeCount[(u, v)] = edgeCount.GetValueOrDefault((u, v)) + 1;
        }

        var longEdges = new HashSet<(int, int)>();
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            // Half the absolute cross product of two sides gives the plan area whatever the
            // winding.
            double area = Math.Abs((tin.X[b] - tin.X[a]) * (tin.Y[c] - tin.Y[a])
                                 - (tin.X[c] - tin.X[a]) * (tin.Y[b] - tin.Y[a])) / 2;
            res.Area += area;
            bool over = false;
            foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
            {
                if (edgeCount[E(u, v)] < 2) continue;
                double len = Math.Sqrt(Sq(tin.X[v] - tin.X[u]) + Sq(tin.Y[v] - tin.Y[u]));
                // Only an edge whose rounded endpoints equal two consecutive breakline points gets
                // the larger limit.
                double limit = straight.Contains(Key(tin.X[u], tin.Y[u], tin.X[v], tin.Y[v]))
                    ? rule.MaxSpacingStraight : rule.MaxSpacing;
                // The 1e-6 tolerance lets an edge equal to the limit pass; under the 1/1000 rule
                // an edge of 20.0000005 is accepted.
                if (len <= limit + 1e-6) continue;
                over = true;
                // An interior edge is met from both its triangles: both add to AreaOver, but the
                // edge is listed once.
                if (!longEdges.Add(E(u, v))) continue;   // cạnh đã ghi, không ghi lại
                res.LongEdges.Add((tin.World(u), tin.World(v)));
                res.LongestEdge = Math.Max(res.LongestEdge, len);
            }
            if (over) res.AreaOver += area;
        }

        // Ô lưới cạnh 2*MaxSpacing: các cạnh quá-dài kề nhau/cùng đỉnh nối thành cụm.
        double cell = rule.MaxSpacing * 2;
        // The cell side is twice the normal spacing (40 for the 1/1000 rule) and is also the
        // midpoint linking distance, so the 3×3 block of cells holds every candidate.
        int n = res.LongEdges.Count;
        var parent = Enumerable.Range(0, n).ToArray();
        int Find(int a)
        {
            while (parent[a] != a) a = parent[a] = parent[parent[a]];
            return a;
        }
        (double X, double Y)[] mid = res.LongEdges
            .Select(Mid).ToArray();

        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < n; i++)
        {
            // Each midpoint is compared only with edges already placed, then added to its own
            // cell, so each pair is checked once and no edge links to itself.
            var gk = ((long)Math.Floor(mid[i].X / cell), (long)Math.Floor(mid[i].Y / cell));
            for (long dx = -1; dx <= 1; dx++)
                for (long dy = -1; dy <= 1; dy++)
                    if (grid.TryGetValue((gk.Item1 + dx, gk.Item2 + dy), out var others))
                        foreach (int j in others)
                            if (Dist(mid[j], mid[i]) <= cell)
                                parent[Find(j)] = Find(i);
            if (!grid.TryGetValue(gk, out var list)) grid[gk] = list = new();
            list.Add(i);
        }

        // Cạnh quá-dài dùng chung đỉnh cũng liên thông.
        var byVert = new Dictionary<(long, long), int>();
        for (int i = 0; i < n; i++)
            foreach (var v in new[] { res.LongEdges[i].A, res.LongEdges[i].B })
            {
                // Endpoints are matched on world coordinates rounded to thousandths; the first
                // edge at a vertex is stored, and later edges there are joined to it.
                var vk = ((long)Math.Round(v.X * 1000), (long)Math.Round(v.Y * 1000));
                if (byVert.TryGetValue(vk, out int j)) parent[Find(j)] = Find(i);
                else byVert[vk] = i;
            }

        // Edges grouped by final root form the gaps, and a lone edge becomes a gap of one.
        var comps = Enumerable.Range(0, n).GroupBy(Find);
        foreach (var comp in comps.Select(g => g.ToList()).ToList())
        {
            var pts = comp.Select(i => mid[i]).ToList();
            res.Gaps.Add(new DensityGap(
                X: pts.Average(p => p.X),
                Y: pts.Average(p => p.Y),
                MaxLength: comp.Max(e => Math.Sqrt(Sq(res.LongEdges[e].B.X - res.LongEdges[e].A.X)
                                                 + Sq(res.LongEdges[e].B.Y - res.LongEdges[e].A.Y))),
                Edges: comp.Count));
        }
        res.Gaps.Sort((a, b) => b.MaxLength.CompareTo(a.MaxLength));
        return res;
    }

    /// <summary>
    /// Orders the vertex indices so an edge has one key whichever way a triangle lists it.
    /// </summary>
    private static (int, int) E(int a, int b) => a < b ? (a, b) : (b, a);

    private static (long, long, long, long) Key(double x1, double y1, double x2, double y2)
    {
        long a = (long)Math.Round(x1 * 1000), b = (long)Math.Round(y1 * 1000);
        long c = (long)Math.Round(x2 * 1000), d = (long)Math.Round(y2 * 1000);
        // The smaller endpoint goes first, e.g. (5,9)-(2,3) becomes (2,3,5,9).
        return (a, b).CompareTo((c, d)) <= 0 ? (a, b, c, d) : (c, d, a, b);
    }

    private static double Sq(double v) => v * v;

    private static (double X, double Y) Mid((P3 A, P3 B) e)
        => ((e.A.X + e.B.X) / 2, (e.A.Y + e.B.Y) / 2);

    private static double Dist((double X, double Y) a, (double X, double Y) b)
        => Math.Sqrt(Sq(a.X - b.X) + Sq(a.Y - b.Y));
}
