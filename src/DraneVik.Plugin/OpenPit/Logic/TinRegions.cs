/*
 * Turns TIN triangles into world-coordinate map regions. BoundaryLoops orients every triangle
 * counter-clockwise, cancels interior edges that occur in both directions, and walks the remaining
 * directed edges into closed rings of vertex indices. ToRegions shifts those rings by the TIN
 * offset, keeps positive-area rings as outer regions and attaches each negative-area ring as a
 * hole of the smallest outer ring containing it. Outline runs this on the whole TIN. PeelAlpha
 * first strips boundary triangles whose circumradius exceeds alpha, and SlopeClasses buckets
 * triangles by slope threshold and sends each bucket through the same loop-then-region path.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Dựng <b>vùng</b> từ tam giác TIN.
/// <para>
/// Cạnh biên của tập tam giác (cạnh chỉ thuộc một tam giác) được nối thành vòng kín
/// có hướng; vòng diện tích dương là vùng ngoài, vòng diện tích âm là lỗ và được
/// gán cho vùng ngoài nhỏ nhất chứa nó (<see cref="TinBuilder.PointInPolygon"/>).
/// </para>
/// </summary>
public static class TinRegions
{
    /// <summary>
    /// Twice the signed area of a, b, c, positive when a→b→c turns counter-clockwise with y up; for
    /// (0,0), (1,0), (0,1) it gives 1.
    /// </summary>
    private static double Cross(double[] x, double[] y, int a, int b, int c)
        => (x[b] - x[a]) * (y[c] - y[a]) - (y[b] - y[a]) * (x[c] - x[a]);

    /// <summary>
    /// Các vòng biên của phủ tam giác {(a,b,c)}.
    /// <para>
    /// Mọi tam giác được chuẩn hoá về cùng chiều (tích có hướng dương), tam giác suy biến
    /// bị bỏ. Cạnh trong xuất hiện hai lần theo hai chiều ngược nhau nên bị loại; cạnh
    /// biên chỉ có một chiều và được nối thành vòng. Ở đỉnh có nhiều cạnh ra, chọn cạnh
    /// chưa dùng có góc quay nhỏ nhất so với hướng tới; mỗi cạnh chỉ dùng một lần.
    /// </para>
    /// <para>Chỉ trả về vòng khép kín có từ 3 đỉnh trở lên.</para>
    /// </summary>
    public static List<List<int>> BoundaryLoops(double[] x, double[] y, IEnumerable<(int A, int B, int C)> tris)
    {
        // set holds every directed edge of the oriented triangles, and edges keeps them in
        // first-seen order so traversal is repeatable; a repeated triangle adds no second copy.
        var set = new HashSet<(int, int)>();
        var edges = new List<(int, int)>();
        foreach (var (a0, b0, c0) in tris)
        {
            int a = a0, b = b0, c = c0;
            // Chuẩn hoá để tích có hướng dương (nghịch kim khi y hướng lên).
            double cr = Cross(x, y, a, b, c);
            // A triangle with |cross| below 1e-12 contributes no edges at all.
            if (Math.Abs(cr) < 1e-12) continue;         // tam giác suy biến
            // Swapping b and c makes every triangle counter-clockwise, so an edge shared by two
            // neighbours appears once in each direction.
            if (cr < 0) { (b, c) = (c, b); }
            foreach (var (s, t) in new[] { (a, b), (b, c), (c, a) })
                if (set.Add((s, t))) edges.Add((s, t));
        }
        // Only edges whose reverse is absent reach next, keyed by start vertex; for triangles
        // (0,1,2) and (0,2,3), 0→2 and 2→0 cancel, leaving 0→1, 1→2, 2→3, 3→0.
        var next = new Dictionary<int, List<int>>();
        foreach (var (s, t) in edges)
            if (!set.Contains((t, s)))                  // cạnh trong giữa hai tam giác: bỏ
                (next.TryGetValue(s, out var l) ? l : next[s] = new List<int>()).Add(t);
        // Nhiều vòng có thể dùng chung đỉnh: cạnh đã dùng không được đi lại.
        var used = new HashSet<(int, int)>();
        var loops = new List<List<int>>();
        // Each step of a walk consumes one unused edge, so no ring can need more steps than there
        // are boundary edges; the counter stops a walk that never closes.
        int limit = next.Sum(kv => kv.Value.Count);          // mọi cạnh chỉ đi qua một lần
        // Ascending start vertices make the order of the returned loops repeatable.
        foreach (int start in next.Keys.OrderBy(k => k).ToList())
            foreach (int into in next[start])
            {
                // An edge consumed by an earlier ring is skipped, so two loops touching at one
                // vertex each take their own outgoing edges.
                if (used.Contains((start, into))) continue;
                used.Add((start, into));
                var ring = new List<int> { start };
                int u = start, v = into;
                int lim = 0;
                while (v != start && lim++ <= limit)
                {
                    ring.Add(v);
                    // Direction from v back to the previous vertex u, the reference for choosing
                    // the next edge.
                    double inA = Math.Atan2(y[u] - y[v], x[u] - x[v]);   // hướng từ v về đỉnh trước
                    int far = -1; double best = double.MaxValue;
                    if (next.TryGetValue(v, out var out_))
                        foreach (int w in out_)
                        {
                            if (used.Contains((v, w))) continue;          // cạnh đã dùng
                            double outA = Math.Atan2(y[w] - y[v], x[w] - x[v]);
                            // d is the clockwise rotation from the back direction to the
                            // candidate, folded into (0, 2π]; an exact reversal becomes 2π and is
                            // tried last. From u=(0,0), v=(1,0): w=(1,1) gives π/2 and w=(2,0)
                            // gives π, so the left turn wins.
                            double d = inA - outA;
                            while (d <= 1e-12) d += 2 * Math.PI;
                            while (d > 2 * Math.PI + 1e-12) d -= 2 * Math.PI;
                            if (d < best) { best = d; far = w; }
                        }
                    // No unused outgoing edge at v: the walk stops open.
                    if (far < 0) break;
                    used.Add((v, far));
                    u = v; v = far;
                }
                // Only walks that returned to start with at least three vertices become loops; the
                // edges of a dropped walk stay marked used.
                if (v == start && ring.Count >= 3) loops.Add(ring);
            }
        return loops;
    }

    /// <summary>Diện tích có dấu (shoelace) — dương = vùng ngoài, âm = lỗ.</summary>
    public static double SignedArea(IReadOnlyList<(double X, double Y)> ring)
        => Polygon2D.SignedArea(ring);

    /// <summary>Chu vi vòng kín (m).</summary>
    public static double Perimeter(IReadOnlyList<(double X, double Y)> ring)
    {
        double p = 0;
        int n = ring.Count;
        for (int i = 0; i < n; i++)
        {
            // Each vertex is paired with the previous one, wrapping at index 0, so the closing
            // edge is counted; a unit square gives 4 and an empty ring gives 0.
            var a = ring[i]; var b = ring[(i + n - 1) % n];
            p += Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));
        }
        return p;
    }

    /// <summary>
    /// Bỏ đỉnh <i>gần thẳng hàng</i> (cách đường nối hai hàng xóm không quá
    /// <paramref name="tol"/> m) — đỉnh nằm giữa cạnh thẳng không đổi hình nhưng làm
    /// tăng số đỉnh khi xuất đa tuyến.
    /// <para>Chỉ bỏ khi chân vuông góc của đỉnh rơi hẳn vào trong đoạn nối hai hàng
    /// xóm; vòng luôn giữ ít nhất 3 đỉnh.</para>
    /// </summary>
    public static List<(double X, double Y)> DropCollinear(List<(double X, double Y)> ring, double tol = 1e-4)
    {
        // Works on a copy, so the caller's list is unchanged.
        var r = ring.ToList();
        bool changed = true;
        // Passes repeat until nothing is removed, because removing a vertex changes the neighbours
        // seen by its former neighbours.
        while (changed && r.Count > 3)
        {
            changed = false;
            for (int i = 0; i < r.Count; i++)
            {
                if (r.Count <= 3) break;
                var a = r[(i + r.Count - 1) % r.Count]; var p = r[i]; var b = r[(i + 1) % r.Count];
                double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Sqrt(dx * dx + dy * dy);
                // Coincident neighbours give no line to measure against, so the vertex stays.
                if (len < 1e-12) continue;
                // Perpendicular distance from p to line a–b; for a=(0,0), b=(2,0), p=(1,0.00005)
                // it is 0.00005, within the default 1e-4, and param is 0.5, so p is removed.
                double d = Math.Abs((p.X - a.X) * dy - (p.Y - a.Y) * dx) / len;
                // Tham số chân vuông góc của p trên đoạn a -> b (0..1 là trong đoạn).
                double param = ((p.X - a.X) * dx + (p.Y - a.Y) * dy) / (len * len);
                // A vertex whose foot falls outside the segment, such as a spike doubling back, is
                // kept; i-- re-tests the vertex that moved into slot i.
                if (d <= tol && param > 0 && param < 1) { r.RemoveAt(i); changed = true; i--; }
            }
        }
        return r;
    }

    /// <summary>XY cục bộ → thế giới, dựng vùng có lỗ từ các vòng biên.</summary>
    public static List<TinRegion> ToRegions(int cls, double[] x, double[] y, List<List<int>> loops, double ox, double oy)
    {
        // Offsets are added here, so all later area and containment tests run in world
        // coordinates.
        var worldRings = loops.Select(l => l.Select(i => (X: x[i] + ox, Y: y[i] + oy)).ToList()).ToList();
        // Lỗ được gán cho vùng ngoài nhỏ nhất chứa trung điểm cạnh đầu của lỗ
        // (lọc theo khung bao rồi kiểm tra điểm trong đa giác trên toạ độ thế giới).
        var outerWorld = new List<(List<(double X, double Y)> Ring, double Area, double MinX, double MinY, double MaxX, double MaxY)>();
        var holeWorld = new List<List<(double X, double Y)>>();
        foreach (var w in worldRings)
        {
            // Rings with exactly zero area are neither outer rings nor holes and are dropped.
            double a = SignedArea(w);                       // ngoài > 0, lỗ < 0
            if (a > 0) outerWorld.Add((w, a, w.Min(p => p.X), w.Min(p => p.Y), w.Max(p => p.X), w.Max(p => p.Y)));
            else if (a < 0) holeWorld.Add(w);
        }
        // regions is built in outerWorld order, so the index found below addresses both lists.
        var regions = outerWorld.Select(o => new TinRegion(cls, o.Ring, new List<List<(double, double)>>(), o.Area)).ToList();
        foreach (var h in holeWorld)
        {
            // The test point is the midpoint of the hole's first edge.
            double px = (h[0].X + h[1].X) / 2, py = (h[0].Y + h[1].Y) / 2;
            int best = -1; double bestArea = double.MaxValue;
            for (int i = 0; i < outerWorld.Count; i++)
            {
                var o = outerWorld[i];
                // The bounding-box test rejects far outer rings before the polygon test.
                if (px < o.MinX || px > o.MaxX || py < o.MinY || py > o.MaxY) continue;
                // Outer rings not smaller than the current best are skipped, so the smallest
                // container wins and ties keep the earlier ring.
                if (o.Area >= bestArea) continue;
                if (!TinBuilder.PointInPolygon(px, py, o.Ring)) continue;
                best = i; bestArea = o.Area;
            }
            // The hole's negative area is added, so an outer of 100 m² with a -20 m² hole becomes
            // 80 m². The record is rebuilt with `with` while Holes is the same list. A hole with
            // no container is discarded.
            if (best >= 0) { regions[best].Holes.Add(h); regions[best] = regions[best] with { Area = regions[best].Area + SignedArea(h) }; }
        }
        return regions;
    }

    // ===================================================================
    // Chu tuyến biên + PEEL alpha-shape
    // ===================================================================

    /// <summary>
    /// Chu tuyến VIỀN của TIN — <see cref="BoundaryLoops"/> trên mọi tam giác, rồi
    /// dựng vùng có lỗ, sắp theo diện tích giảm dần.
    /// </summary>
    public static List<TinRegion> Outline(TinModel tin)
    {
        // Every triangle of the TIN is used, all regions get class 0 and the largest region comes
        // first.
        var tris = Enumerable.Range(0, tin.TriangleCount).Select(tin.Triangle);
        var loops = BoundaryLoops(tin.X, tin.Y, tris);
        return ToRegions(0, tin.X, tin.Y, loops, tin.OffsetX, tin.OffsetY)
            .OrderByDescending(r => r.Area).ToList();
    }

    /// <summary>Bán kính ngoại tiếp tam giác (m) — vô cực khi tam giác suy biến.</summary>
    public static double Circumradius(double ax, double ay, double bx, double by, double cx, double cy)
    {
        double a = Math.Sqrt((bx - cx) * (bx - cx) + (by - cy) * (by - cy));
        double b = Math.Sqrt((ax - cx) * (ax - cx) + (ay - cy) * (ay - cy));
        double c = Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));
        double area2 = Math.Abs((bx - ax) * (cy - ay) - (by - ay) * (cx - ax));
        // R = abc / (4K) with area2 = 2K, hence the 2·area2 divisor; the 3-4-5 right triangle
        // gives 60 / 24 = 2.5, half the hypotenuse.
        return area2 < 1e-12 ? double.PositiveInfinity : a * b * c / (2 * area2);
    }

    /// <summary>
    /// PEEL alpha-shape: bóc dần từ ngoài vào các tam giác nằm trên biên (có ít nhất
    /// một cạnh không còn tam giác nào khác giữ) mà bán kính ngoại tiếp &gt; alpha.
    /// Tam giác bên trong không bị đụng tới. Trả về TIN mới (đỉnh giữ nguyên).
    /// </summary>
    public static TinModel PeelAlpha(TinModel tin, double alpha)
    {
        int n = tin.TriangleCount;
        // Flattened triangle list, three vertex indices per triangle.
        var tris = new int[n * 3];
        for (int i = 0; i < n; i++)
        {
            var t = tin.Triangle(i);
            tris[3 * i] = t.A; tris[3 * i + 1] = t.B; tris[3 * i + 2] = t.C;
        }
        // Cạnh vô hướng -> danh sách tam giác chứa nó.
        var edgeTris = new Dictionary<(int, int), List<int>>();
        for (int i = 0; i < n; i++)
            for (int k = 0; k < 3; k++)
            {
                // The key ignores direction, so both triangles on an edge share one list.
                var key = Key(tris[3 * i + k], tris[3 * i + (k + 1) % 3]);
                if (!edgeTris.TryGetValue(key, out var list))
                    edgeTris[key] = list = new List<int>();
                list.Add(i);
            }
        var removed = new bool[n];
        // Every triangle is queued once at first; a triangle may be queued again later and is
        // skipped if already removed.
        var queue = new Queue<int>(Enumerable.Range(0, n));
        while (queue.Count > 0)
        {
            int i = queue.Dequeue();
            if (removed[i]) continue;
            // Chỉ xét tam giác trên biên: có một cạnh mà mọi tam giác khác chứa nó đã bị bóc.
            bool attached = false;
            // attached is true when some edge has no remaining owner other than i, meaning the
            // triangle sits on the current boundary; interior triangles wait until a neighbour is
            // peeled.
            for (int k = 0; k < 3 && !attached; k++)
                attached = edgeTris[Key(tris[3 * i + k], tris[3 * i + (k + 1) % 3])].All(j => j == i || removed[j]);
            if (!attached) continue;
            int a = tris[3 * i], b = tris[3 * i + 1], c = tris[3 * i + 2];
            // A boundary triangle with circumradius at most alpha is kept and stops the peel on
            // that side.
            if (Circumradius(tin.X[a], tin.Y[a], tin.X[b], tin.Y[b], tin.X[c], tin.Y[c]) <= alpha) continue;
            removed[i] = true;
            // Hàng xóm còn lại có thể vừa lộ ra biên: xét lại chúng.
            for (int k = 0; k < 3; k++)
                foreach (int j in edgeTris[Key(tris[3 * i + k], tris[3 * i + (k + 1) % 3])])
                    if (!removed[j]) queue.Enqueue(j);
        }
        var kept = new List<int>(tris.Length);
        for (int i = 0; i < n; i++)
            if (!removed[i]) kept.AddRange(new[] { tris[3 * i], tris[3 * i + 1], tris[3 * i + 2] });
        // Vertex arrays and offsets are passed unchanged, so only the triangle list differs.
        return new TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y, tin.Z, kept.ToArray());
    }

    /// <summary>Khoá vô hướng cho cạnh {a,b}: cặp (đỉnh nhỏ, đỉnh lớn).</summary>
    private static (int, int) Key(int a, int b) => a < b ? (a, b) : (b, a);

    /// <summary>Trung vị độ dài cạnh — đặt alpha = vài lần cỡ lưới cho ngang hàng.</summary>
    public static double MedianEdge(TinModel tin)
    {
        var lens = new List<double>();
        for (int i = 0; i < tin.TriangleCount; i++)
        {
            var (a, b, c) = tin.Triangle(i);
            foreach (var (u, v) in new[] { (a, b), (b, c), (c, a) })
            {
                // An edge is listed only from a triangle that names it with the smaller vertex
                // first.
                if (u >= v) continue; // mỗi cạnh một lần
                lens.Add(Math.Sqrt((tin.X[u] - tin.X[v]) * (tin.X[u] - tin.X[v])
                    + (tin.Y[u] - tin.Y[v]) * (tin.Y[u] - tin.Y[v])));
            }
        }
        if (lens.Count == 0) return 0;
        lens.Sort();
        // The upper middle element is returned for an even count: lengths 1, 2, 3, 4 give 3. A TIN
        // with no triangles gives 0.
        return lens[lens.Count / 2];
    }

    // ===================================================================
    // Tô màu độ dốc — dải theo ngưỡng, nhãn theo lớp
    // ===================================================================

    /// <summary>Độ dốc một tam giác: phần trăm (tgα × 100) hoặc α (độ), tính từ
    /// <see cref="SlopeArrows.TriangleGradient"/>. Tam giác không có gradient trả <c>null</c>.
    /// </summary>
    public static double? TriangleSlope(TinModel tin, int t, bool degrees)
    {
        // No gradient means no slope, and the caller counts the triangle as skipped.
        if (SlopeArrows.TriangleGradient(tin, t) is not (var dx, var dy, _)) return null;
        double g = Math.Sqrt(dx * dx + dy * dy);
        // g is the tangent of the slope, so g=1 gives 45° or 100 %.
        return degrees ? Math.Atan(g) * 180.0 / Math.PI : g * 100.0;
    }

    /// <summary>Phân tích mọi tam giác theo ngưỡng độ dốc + dựng vùng có lớp.</summary>
    public static SlopeClassResult SlopeClasses(TinModel tin, SlopeClassSettings s)
    {
        // n breaks make n+1 classes; the class index from Classify addresses these arrays.
        int nc = s.Breaks.Count + 1;
        var buckets = new List<(int, int, int)>[nc];
        for (int i = 0; i < nc; i++) buckets[i] = new List<(int, int, int)>();
        var area = new double[nc];
        var count = new int[nc];
        int skipped = 0;
        double realArea = 0;
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            // A skipped triangle adds no area and joins no region.
            if (TriangleSlope(tin, t, s.Degrees) is not double v) { skipped++; continue; }
            int c = SlopeArrows.Classify(v, s.Breaks);
            var tri = tin.Triangle(t);
            buckets[c].Add(tri);
            // Diện tích chiếu bằng của tam giác.
            double ar = Math.Abs((tin.X[tri.B] - tin.X[tri.A]) * (tin.Y[tri.C] - tin.Y[tri.A])
                - (tin.X[tri.C] - tin.X[tri.A]) * (tin.Y[tri.B] - tin.Y[tri.A])) / 2.0;
            // ar is the plan (XY) area, half the absolute cross product; realArea totals it over
            // all classified triangles.
            area[c] += ar; count[c]++; realArea += ar;
        }
        var regions = new List<TinRegion>();
        for (int c = 0; c < nc; c++)
        {
            // An empty class keeps its area and count slots at zero but yields no regions.
            if (buckets[c].Count == 0) continue;
            // Each class is traced on its own triangles, so region borders follow class changes.
            var loops = BoundaryLoops(tin.X, tin.Y, buckets[c]);
            regions.AddRange(ToRegions(c, tin.X, tin.Y, loops, tin.OffsetX, tin.OffsetY));
        }
        return new SlopeClassResult(regions, area, count, realArea, skipped);
    }

    /// <summary>Nhãn của lớp <paramref name="c"/> theo các ngưỡng <paramref name="breaks"/>
    /// (dấu thập phân là dấu phẩy; đơn vị độ hoặc %).</summary>
    public static string ClassName(int c, IReadOnlyList<double> breaks, bool degrees)
    {
        // Invariant formatting with up to two decimals, then the point becomes a comma: 12.5 gives
        // "12,5".
        static string N(double v) => v.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',');
        string u = degrees ? "°" : " %";
        if (breaks.Count == 0) return "mọi độ dốc";
        if (c == 0) return "0 – " + N(breaks[0]) + u;                                      // lớp đầu: từ 0
        // For breaks [5, 15] in percent: class 0 is "0 – 5 %", class 1 "5 – 15 %", class 2 "> 15
        // %".
        if (c >= breaks.Count) return "> " + N(breaks[breaks.Count - 1]) + u;           // lớp cuối: trên ngưỡng lớn nhất
        return N(breaks[c - 1]) + " – " + N(breaks[c]) + u;                               // giữa hai ngưỡng
    }
}
/// <summary>
/// Kết quả so sánh hai TIN: thể tích đào/đắp (m3), diện tích (m2), số mảnh.
/// </summary>
public sealed record TinTinResult(double Cut, double Fill, double Area, int Pieces)
{
    /// <summary>Đào trừ đắp. Dương = thừa, âm = thiếu.</summary>
    public double Net => Cut - Fill;
}
