/*
 * Cuts a scene's lines, areas, points, block instances and texts to an export boundary polygon,
 * producing a new scene that shares the input's header. Clean first merges duplicates through
 * GeometryDedupe and then calls Clip. Clip sorts each line into the area path, which uses ClipArea
 * with a node graph and Trace, or the open-path path, which uses ClipPath and Pieces; point-like
 * objects are kept or dropped by their insertion point alone. Invalid shapes are tallied in a
 * DropLog that becomes one warning per reason. Counters are added into the caller's stats
 * dictionary under the Stat* keys, so repeated calls accumulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>Cắt phong cảnh theo vùng xuất — giữ phần nằm trong vùng, bỏ phần nằm ngoài.</summary>
/// <remarks>Vùng khép kín được cắt thành các mảnh vùng, đường hở thành các đoạn; điểm, khối và chữ
/// giữ khi điểm đặt nằm trong vùng. Hình không hợp lệ bị bỏ và được báo theo lý do và layer.</remarks>
public static class RegionClip
{
    /// <summary>
    /// Distance tolerance in drawing units. Segment code turns it into a parameter tolerance by
    /// dividing by segment length; for example, a 10-unit segment gets 1e-7.
    /// </summary>
    private const double Eps = 1e-6;

    public const string StatDuplicates = "dropped_duplicates"; // Số hình trùng đã gộp.
    /// <summary>
    /// Counts whole lines, areas, points, instances and texts dropped because nothing of them lies
    /// inside the region.
    /// </summary>
    public const string StatOutside = "dropped_outside";
    /// <summary>
    /// Counts shapes dropped by the validity checks in Clip; each one also adds an entry to the
    /// drop warnings.
    /// </summary>
    public const string StatInvalid = "dropped_invalid";
    public const string StatClipped = "clipped";              // Số hình bị cắt qua biên vùng.

    /// <summary>Gộp hình trùng rồi cắt theo vùng.</summary>
    public static SceneInput Clean(SceneInput input, Scene3DOptions o, Func<double, double, double?>? terrainZ,
        List<string> warnings, Dictionary<string, int> stats)
    {
        // The dedupe result replaces every geometry list, while the region, terrain and names come
        // from the input header.
        DedupeResult r = GeometryDedupe.Run(input.Lines, input.Instances, input.Texts, input.Points, o, terrainZ);
        Bump(stats, StatDuplicates, r.DroppedTotal);
        var deduped = CopyHeader(input);
        deduped.Lines.AddRange(r.Lines);
        deduped.Instances.AddRange(r.Instances);
        deduped.Texts.AddRange(r.Texts);
        deduped.Points.AddRange(r.Points);
        return Clip(deduped, terrainZ, warnings, stats);
    }

    /// <summary>Cắt phong cảnh theo vùng. Khi vùng không hợp lệ, mọi hình hợp lệ được giữ nguyên
    /// và điều đó được báo trong `warnings`.</summary>
    public static SceneInput Clip(SceneInput input, Func<double, double, double?>? terrainZ,
        List<string> warnings, Dictionary<string, int> stats)
    {
        // The region polygon is built once and shared by every containment and intersection test
        // below. If the input has no region at all, clip is false and no warning is raised.
        var ring = new ClipRegion(input.Region);
        bool clip = ring.IsValid;
        if (input.Region.Count > 0 && !clip)
            warnings.Add("Vùng xuất không hợp lệ (ít hơn 3 đỉnh hoặc diện tích bằng 0) — không cắt theo vùng.");
        else if (clip && !ring.IsSimple)
            warnings.Add("Vùng xuất tự cắt — kết quả cắt theo vùng có thể sai, nên vẽ lại vùng xuất.");

        var drops = new DropLog();
        int droppedOutside = 0, droppedInvalid = 0, clipped = 0;
        // A new scene with the same header and no geometry; only kept or cut shapes are added to
        // it.
        var o = CopyHeader(input);

        foreach (var l in input.Lines)
        {
            // Only an empty vertex list is rejected here; one-vertex and degenerate lines are
            // caught after cleaning, where the message depends on the raw vertex count.
            if (l.Points.Count == 0)
            {
                drops.Add("đường ít hơn 2 đỉnh", l.Layer);
                droppedInvalid++;
                continue;
            }
            // The raw first vertex is kept only to give a location in the drop warning, because
            // cleaning may remove it.
            P3 first = l.Points[0];
            List<P3> path = CleanPath(l.Points);
            // Đường có đỉnh cuối trùng đỉnh đầu coi như khép kín, kể cả khi không có cờ khép kín.
            bool closed = path.Count >= 3 && Near(path[0], path[path.Count - 1]);
            // Area-role lines that are neither flagged closed nor geometrically closed fall
            // through and are clipped as open lines.
            if (SceneRoles.IsArea(l.Role) && (l.Closed || closed))
            {
                List<P3> ar = CleanRing(path);
                if (ar.Count < 3)
                {
                    drops.Add("vùng ít hơn 3 đỉnh", l.Layer, first.X, first.Y);
                    droppedInvalid++;
                    continue;
                }
                var ac2 = ar.Select(p => (p.X, p.Y)).ToList();
                // The ring is made to have positive signed area before the simplicity check,
                // because ClipArea's internal overload and its graph assume that orientation.
                if (Polygon2D.SignedArea(ac2) < 0) { ar.Reverse(); ac2.Reverse(); }
                var g = new EdgeGrid(ac2);
                if (!IsSimple(ac2, g))
                {
                    drops.Add("vùng tự cắt", l.Layer, first.X, first.Y);
                    droppedInvalid++;
                    continue;
                }
                if (Math.Abs(Polygon2D.SignedArea(ac2)) < Eps)
                {
                    drops.Add("vùng diện tích bằng 0", l.Layer, first.X, first.Y);
                    droppedInvalid++;
                    continue;
                }
                // Without a valid region, valid areas are kept unchanged and are never simplified.
                if (!clip) { o.Lines.Add(l); continue; }
                switch (ClipArea(ar, g, ring, terrainZ, out List<List<P3>> parts))
                {
                    // Inside keeps the original line, not the cleaned ring, so its handle and raw
                    // vertices pass through unchanged.
                    case AreaClip.Inside: o.Lines.Add(l); break;
                    case AreaClip.Outside: droppedOutside++; break;
                    case AreaClip.Cut:
                        clipped++;
                        foreach (var part in parts)
                            o.Lines.Add(new RawLine(l.Layer, l.Role, part, true, l.HasZ, l.Handle));
                        break;
                }
                continue;
            }
            if (path.Count < 2 || Length(path) < Eps)
            {
                // Example: three identical vertices clean to one point, but the raw count is 3, so
                // the reason is zero length rather than fewer than 2 vertices.
                drops.Add(path.Count < 2 && l.Points.Count < 2 ? "đường ít hơn 2 đỉnh" : "đường dài 0", l.Layer,
                    first.X, first.Y);
                droppedInvalid++;
                continue;
            }
            if (!clip) { o.Lines.Add(l); continue; }
            bool wasClosed = l.Closed || closed;
            // A geometrically closed path repeats its start vertex; removing the repeat stops ring
            // mode from adding a zero-length closing segment.
            if (wasClosed && closed) path.RemoveAt(path.Count - 1);
            List<List<P3>> pieces = ClipPath(path, wasClosed && path.Count >= 2, ring, out bool anyIn, out bool anyOut);
            if (!anyIn) { droppedOutside++; continue; }
            // A line entirely inside is kept as the original object, including its closed flag.
            // Only lines that actually cross the border are split.
            if (!anyOut) { o.Lines.Add(l); continue; }
            clipped++;
            foreach (var part in pieces)
            {
                if (part.Count < 2 || Length(part) < Eps) continue;
                // Pieces are always emitted as open lines, even when the source was closed, and
                // slivers shorter than Eps are skipped.
                o.Lines.Add(new RawLine(l.Layer, l.Role, part, false, l.HasZ, l.Handle));
            }
        }

        foreach (var p in input.Points)
        {
            // Points, instances and texts are tested only at their insertion coordinates, so a
            // block or text whose extent crosses the border is kept or dropped whole.
            if (!clip || ring.Contains(p.X, p.Y)) o.Points.Add(p);
            else droppedOutside++;
        }
        foreach (var i in input.Instances)
        {
            if (!clip || ring.Contains(i.X, i.Y)) o.Instances.Add(i);
            else droppedOutside++;
        }
        foreach (var t in input.Texts)
        {
            if (!clip || ring.Contains(t.X, t.Y)) o.Texts.Add(t);
            else droppedOutside++;
        }

        Bump(stats, StatOutside, droppedOutside);
        Bump(stats, StatInvalid, droppedInvalid);
        Bump(stats, StatClipped, clipped);
        // Drop warnings come after any region warning added above, in the order each reason first
        // occurred.
        drops.Flush(warnings);
        return o;
    }

    /// <summary>
    /// Inside means the caller keeps the original shape and parts is empty; Outside means drop it;
    /// Cut means parts holds replacement rings.
    /// </summary>
    public enum AreaClip { Inside, Outside, Cut }

    /// <summary>
    /// Groups dropped shapes by reason. For each reason it keeps a count, per-layer counts that
    /// ignore case, and the first known coordinate.
    /// </summary>
    private sealed class DropLog
    {
        private readonly List<string> _order = new();
        private readonly Dictionary<string, (int Count, Dictionary<string, int> Layers, double X, double Y)> _items
            = new();

        public void Add(string reason, string layer, double x = double.NaN, double y = double.NaN)
        {
            if (!_items.TryGetValue(reason, out var it))
            {
                _order.Add(reason);
                it = (0, new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase), double.NaN, double.NaN);
            }
            it.Layers[layer ?? ""] = it.Layers.TryGetValue(layer ?? "", out int c) ? c + 1 : 1;
            if (double.IsNaN(it.X) && !double.IsNaN(x)) { it.X = x; it.Y = y; }
            it.Count++;
            // The entry is a value tuple, so the changed Count and X/Y must be written back. The
            // Layers dictionary is a shared reference and changes in place.
            _items[reason] = it;
        }

        public void Flush(List<string> warnings)
        {
            foreach (string reason in _order)
            {
                var it = _items[reason];
                // Layers are listed by count, highest first, then by name. Only the top five are
                // shown, and an ellipsis marks the rest.
                var ls = it.Layers.OrderByDescending(kv => kv.Value)
                    .ThenBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase).ToList();
                string layers = string.Join(", ", ls.Take(5).Select(kv => $"{kv.Key}: {kv.Value}"))
                                + (ls.Count > 5 ? ", …" : "");
                // Uses the Vn format, so 12345.678 prints as "12 345,68". Reasons logged without a
                // coordinate print no location.
                string where = double.IsNaN(it.X) ? "" : $" — gần X {it.X.ToString("#,##0.00", Vn)} Y {it.Y.ToString("#,##0.00", Vn)}";
                warnings.Add($"Bỏ {it.Count} {reason} (layer {layers}){where}");
            }
        }
    }

    /// <summary>
    /// Copies only header references; the geometry lists of the result start without the input's
    /// shapes.
    /// </summary>
    private static SceneInput CopyHeader(SceneInput s) => new()
    {
        SourceName = s.SourceName,
        SurfaceName = s.SurfaceName,
        Region = s.Region,
        Terrain = s.Terrain,
    };

    /// <summary>
    /// Adds to any existing value, so stats gathered by Clean and then Clip sum across calls.
    /// Adding zero still creates the key.
    /// </summary>
    private static void Bump(Dictionary<string, int> stats, string key, int n) =>
        stats[key] = (stats.TryGetValue(key, out int c) ? c : 0) + n;

    /// <summary>Cắt một đường qua biên vùng, trả về các mảnh nằm trong vùng. `anyIn`/`anyOut` cho biết
    /// đường có phần nằm trong/ngoài vùng hay không.</summary>
    public static List<List<P3>> ClipPath(IReadOnlyList<P3> pts, bool ring, ClipRegion region,
        out bool anyIn, out bool anyOut)
    {
        var parts = new List<List<P3>>();
        anyIn = anyOut = false;
        // Ring mode adds the closing segment from the last vertex back to pts[0]. Open mode has
        // one segment fewer than it has vertices.
        int segs = ring ? pts.Count : pts.Count - 1;
        List<P3>? cur = null;
        bool first = true, firstIn = false;
        var tv = new List<double>();
        var edgeHits = new List<int>();

        for (int i = 0; i < segs; i++)
        {
            P3 a = pts[i];
            P3 b = pts[(i + 1) % pts.Count];
            tv.Clear();
            double len = Dist(a.X, a.Y, b.X, b.Y);
            // Zero-length segments and segments whose box misses the region get no split points
            // and form one piece, judged by its midpoint.
            if (len > 0 && !region.BoxDisjoint(
                    Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)))
            {
                region.Edges.Query(Math.Min(a.X, b.X) - Eps, Math.Min(a.Y, b.Y) - Eps,
                    Math.Max(a.X, b.X) + Eps, Math.Max(a.Y, b.Y) + Eps, edgeHits);
                foreach (int e in edgeHits)
                {
                    var (cx, cy, dx, dy) = region.Edges.Edge(e);
                    foreach (var (t, _) in Intersect(a.X, a.Y, b.X, b.Y, cx, cy, dx, dy)) tv.Add(t);
                }
            }
            foreach (var (t0, t1) in Pieces(tv, len))
            {
                double tm = (t0 + t1) / 2;
                // Between consecutive crossings a piece lies wholly on one side of the border, so
                // its midpoint decides in or out for the whole piece.
                bool m = region.Contains(a.X + (b.X - a.X) * tm, a.Y + (b.Y - a.Y) * tm);
                if (first) { firstIn = m; first = false; }
                if (m)
                {
                    anyIn = true;
                    // A new part starts at the piece's start point. Consecutive inside pieces only
                    // append their end point, so shared vertices are not repeated.
                    if (cur == null) { cur = new List<P3> { Lerp(a, b, t0) }; parts.Add(cur); }
                    cur.Add(Lerp(a, b, t1));
                }
                else { anyOut = true; cur = null; }
            }
        }
        // Đường khép bắt đầu ở trong vùng: mảnh cuối chạy tiếp vào mảnh đầu — nối chúng thành một mảnh.
        if (ring && anyOut && cur != null && firstIn && parts.Count >= 2 && !ReferenceEquals(cur, parts[0]))
        {
            // parts[0] starts at pts[0], which is also the last point of cur, so its first point
            // is skipped to avoid a duplicate vertex.
            var firstPart = parts[0];
            cur.AddRange(firstPart.Skip(1));
            parts.RemoveAt(0);
        }
        return parts;
    }

    private static P3 Lerp(P3 a, P3 b, double t)
    {
        // Parameters at or beyond the ends return the original vertices exactly, keeping their X,
        // Y and Z. Interior points interpolate Z linearly.
        if (t <= 0) return a;
        if (t >= 1) return b;
        return new P3(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    }

    /// <summary>Cắt đa giác bằng đa giác — vùng cắt có thể LÕM nên không dùng Sutherland-Hodgman.</summary>
    public static AreaClip ClipArea(IReadOnlyList<P3> ring, ClipRegion region,
        Func<double, double, double?>? terrainZ, out List<List<P3>> parts)
    {
        // The public overload normalises any ring by cleaning it and giving it positive signed
        // area. It then builds the edge grid the internal overload requires.
        List<P3> s = CleanRing(ring);
        parts = new List<List<P3>>();
        if (s.Count < 3) return AreaClip.Outside;
        var src = s.Select(p => (p.X, p.Y)).ToList();
        if (Polygon2D.SignedArea(src) < 0) { s.Reverse(); src.Reverse(); }
        return ClipArea(s, new EdgeGrid(src), region, terrainZ, out parts);
    }

    internal static AreaClip ClipArea(IReadOnlyList<P3> s, EdgeGrid sGrid, ClipRegion region,
        Func<double, double, double?>? terrainZ, out List<List<P3>> parts)
    {
        parts = new List<List<P3>>();
        int n = s.Count;
        double bx0 = s.Min(p => p.X), by0 = s.Min(p => p.Y), bx1 = s.Max(p => p.X), by1 = s.Max(p => p.Y);
        // A box-only rejection, so polygons far from the region skip all intersection work.
        if (region.BoxDisjoint(bx0, by0, bx1, by1)) return AreaClip.Outside;

        IReadOnlyList<(double X, double Y)> r = region.Ring;
        int rn = r.Count;
        // Split parameters per subject edge and per region edge. rSplit is filled using the
        // edge-grid index and read back per ring segment, so region edge e must run from r[e] to
        // r[e+1].
        var sSplit = new List<double>?[n];
        var rSplit = new List<double>?[rn];
        bool cross = false;
        var cand = new List<int>();

        for (int i = 0; i < n; i++)
        {
            P3 a = s[i];
            P3 b = s[(i + 1) % n];
            region.Edges.Query(Math.Min(a.X, b.X) - Eps, Math.Min(a.Y, b.Y) - Eps,
                Math.Max(a.X, b.X) + Eps, Math.Max(a.Y, b.Y) + Eps, cand);
            foreach (int e in cand)
            {
                var (cx, cy, dx, dy) = region.Edges.Edge(e);
                foreach (var (t, u) in Intersect(a.X, a.Y, b.X, b.Y, cx, cy, dx, dy))
                {
                    // Touching within Eps also counts as a crossing, because Intersect accepts
                    // endpoints inside its tolerance.
                    cross = true;
                    (sSplit[i] ??= new List<double>()).Add(t);
                    (rSplit[e] ??= new List<double>()).Add(u);
                }
            }
        }

        var poly0 = new PolygonIndex(s.Select(p => (p.X, p.Y)).ToList());

        // Hai biên không giao nhau: hình nằm gọn trong vùng, vùng nằm gọn trong hình, hoặc hai bên rời nhau.
        if (!cross)
        {
            // With no crossings, one vertex decides for the whole polygon.
            if (region.Contains(s[0].X, s[0].Y)) return AreaClip.Inside;
            if (poly0.Contains(r[0].X, r[0].Y))
            {
                double zMean = s.Average(p => p.Z);
                // The region lies wholly inside the area, so the result is the region ring itself.
                // Its Z comes from the terrain where available, otherwise from the subject's mean
                // vertex Z.
                parts.Add(r.Select(p => new P3(p.X, p.Y, FillZ(p.X, p.Y, terrainZ, zMean))).ToList());
                return AreaClip.Cut;
            }
            return AreaClip.Outside;
        }

        // Nodes are shared between subject and region pieces through the Eps-tolerance NodeSet, so
        // crossing points from both boundaries join in the graph.
        var nodes = new NodeSet(Eps);
        var edges = new List<(int, int)>();

        for (int i = 0; i < n; i++)
        {
            P3 a = s[i];
            P3 b = s[(i + 1) % n];
            foreach (var (t0, t1) in Pieces(sSplit[i], Dist(a.X, a.Y, b.X, b.Y)))
            {
                P3 pa = Lerp(a, b, t0);
                P3 pb = Lerp(a, b, t1);
                int na = nodes.Get(pa.X, pa.Y, pa.Z);
                int nb = nodes.Get(pb.X, pb.Y, pb.Z);
                // Pieces whose ends resolve to the same node are degenerate and would give
                // zero-length graph edges.
                if (na == nb) continue;
                double mx = (pa.X + pb.X) / 2, my = (pa.Y + pb.Y) / 2;
                int e = OnEdge(region.Edges, mx, my);
                bool keep;
                if (e >= 0)
                {
                    var (cx, cy, dx, dy) = region.Edges.Edge(e);
                    // A subject piece lying along a region edge is kept only when both run the
                    // same direction. Boundaries running opposite ways add no edge.
                    keep = (pb.X - pa.X) * (dx - cx) + (pb.Y - pa.Y) * (dy - cy) > 0;
                }
                else keep = region.Contains(mx, my);
                if (keep) edges.Add((na, nb));
            }
        }

        for (int i = 0; i < rn; i++)
        {
            var pa = r[i];
            var pb = r[(i + 1) % rn];
            foreach (var (t0, t1) in Pieces(rSplit[i], Dist(pa.X, pa.Y, pb.X, pb.Y)))
            {
                double x0 = pa.X + (pb.X - pa.X) * t0, y0 = pa.Y + (pb.Y - pa.Y) * t0;
                double x1 = pa.X + (pb.X - pa.X) * t1, y1 = pa.Y + (pb.Y - pa.Y) * t1;
                if (t0 <= 0) { x0 = pa.X; y0 = pa.Y; } // hai đầu dùng đúng đỉnh gốc của vùng
                if (t1 >= 1) { x1 = pb.X; y1 = pb.Y; }
                // Region-only nodes carry NaN Z, which is filled from the terrain or the subject
                // average when rings are built.
                int na = nodes.Get(x0, y0, double.NaN);
                int nb = nodes.Get(x1, y1, double.NaN);
                if (na == nb) continue;
                double mx = (x0 + x1) / 2, my = (y0 + y1) / 2;
                // Region pieces on a subject edge are skipped because the subject pass already
                // decided shared boundary; the rest are kept if inside the subject.
                if (OnEdge(sGrid, mx, my) < 0 && poly0.Contains(mx, my)) edges.Add((na, nb));
            }
        }

        double zAvg = s.Average(p => p.Z);
        foreach (var ring2 in Trace(edges, nodes))
        {
            var part = ring2.Select(k =>
            {
                var (x, y, z) = nodes[k];
                return new P3(x, y, double.IsNaN(z) ? FillZ(x, y, terrainZ, zAvg) : z);
            }).ToList();
            if (part.Count < 3) continue;
            // Traced rings with fewer than 3 vertices or near-zero area are discarded as slivers.
            if (Math.Abs(Polygon2D.SignedArea(part.Select(p => (p.X, p.Y)).ToList())) > Eps) parts.Add(part);
        }
        if (parts.Count == 0) return AreaClip.Outside;
        // One resulting ring with the same area as the subject means the border only touched it,
        // so it is reported Inside and the original is kept.
        if (parts.Count == 1
            && Math.Abs(Polygon2D.Area(parts[0].Select(p => (p.X, p.Y)).ToList())
                      - Polygon2D.Area(s.Select(p => (p.X, p.Y)).ToList())) < Eps)
        {
            parts.Clear();
            return AreaClip.Inside;
        }
        return AreaClip.Cut;
    }

    private static double FillZ(double x, double y, Func<double, double, double?>? terrainZ, double fallback)
        => terrainZ?.Invoke(x, y) is double z && !double.IsNaN(z) ? z : fallback;

    /// <summary>
    /// Yields consecutive parameter intervals covering 0..1. For example, with len 10 and splits
    /// {0.3, 0.5, 0.5000000001}, the result is (0,0.3), (0.3,0.5), (0.5,1), because splits within
    /// Eps/len of the previous one merge. The final 1.0 is never skipped, and when len is 0 or
    /// splits is null the result is just (0,1).
    /// </summary>
    private static IEnumerable<(double T0, double T1)> Pieces(List<double>? splits, double len)
    {
        double te = len > 0 ? Eps / len : 1.0;
        var ts = new List<double> { 0.0, 1.0 };
        if (splits != null) ts.AddRange(splits.Where(t => t > te && t < 1 - te));
        ts.Sort();
        double prev = 0;
        for (int i = 1; i < ts.Count; i++)
        {
            if (ts[i] - prev <= te && i < ts.Count - 1) continue;
            yield return (prev, ts[i]);
            prev = ts[i];
        }
    }

    /// <summary>
    /// Returns the index of the nearest grid edge within 4·Eps of the point, or -1. On equal
    /// distance the later candidate wins.
    /// </summary>
    private static int OnEdge(EdgeGrid g, double x, double y)
    {
        var cand = new List<int>();
        g.Query(x - 4 * Eps, y - 4 * Eps, x + 4 * Eps, y + 4 * Eps, cand);
        int best = -1;
        double bd = 4 * Eps;
        foreach (int c in cand)
        {
            var (cx, cy, dx, dy) = g.Edge(c);
            double d = Polygon2D.DistanceToSegment(x, y, cx, cy, dx, dy);
            if (d <= bd) { bd = d; best = c; }
        }
        return best;
    }

    /// <summary>Ghép các cạnh có hướng thành vòng khép kín: tại mỗi nút chọn cạnh ra có góc rẽ nhỏ nhất.</summary>
    private static List<List<int>> Trace(List<(int A, int B)> edges, NodeSet nodes)
    {
        // Outgoing edges are indexed by start node. Several can leave one node where a crossing
        // joins subject and region pieces.
        var outAt = new Dictionary<int, List<int>>();
        for (int e = 0; e < edges.Count; e++)
        {
            if (!outAt.TryGetValue(edges[e].A, out var l)) outAt[edges[e].A] = l = new List<int>();
            l.Add(e);
        }
        var used = new bool[edges.Count];
        var rings = new List<List<int>>();
        for (int start = 0; start < edges.Count; start++)
        {
            if (used[start]) continue;
            var ring = new List<int>();
            int cur = start;
            bool closed = false;
            // Caps each walk at one more step than there are edges, so a broken graph cannot loop
            // forever.
            for (int guard = 0; guard <= edges.Count; guard++)
            {
                used[cur] = true;
                ring.Add(edges[cur].A);
                int v = edges[cur].B;
                if (!outAt.TryGetValue(v, out var outs)) break;
                var (vx, vy, _) = nodes[v];
                var (ux, uy, _) = nodes[edges[cur].A];
                double back = Math.Atan2(uy - vy, ux - vx);
                double best = double.MaxValue;
                int bestE = -1;
                foreach (int e in outs)
                {
                    // Used edges are skipped, except the starting edge, which is how the walk
                    // recognises that the ring has closed.
                    if (used[e] && e != start) continue;
                    var (wx, wy, _) = nodes[edges[e].B];
                    // Turn is the clockwise rotation from the direction back to the previous node,
                    // brought into (0, 2π]. The smallest value is the sharpest left turn, and an
                    // exact reversal counts as 2π so it is chosen last.
                    double turn = back - Math.Atan2(wy - vy, wx - vx);
                    while (turn <= 1e-12) turn += 2 * Math.PI;
                    while (turn > 2 * Math.PI) turn -= 2 * Math.PI;
                    if (turn < best) { best = turn; bestE = e; }
                }
                if (bestE < 0) break;
                if (bestE == start) { closed = true; break; }
                cur = bestE;
            }
            // Walks that never return to their start are dropped, but their edges stay marked
            // used.
            if (closed && ring.Count >= 3) rings.Add(ring);
        }
        return rings;
    }

    /// <summary>Điểm giao hai đoạn kèm (t trên AB, u trên CD).</summary>
    internal static IEnumerable<(double T, double U)> Intersect(
        double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
    {
        // For example, AB (0,0)-(10,0) and CD (5,-5)-(5,5) give det 100 and t = u = 0.5.
        double lx = bx - ax, ly = by - ay, mx = dx - cx, my = dy - cy;
        double la = Math.Sqrt(lx * lx + ly * ly), ma = Math.Sqrt(mx * mx + my * my);
        if (la <= 0 || ma <= 0) yield break;
        double te = Eps / la, ue = Eps / ma;
        double det = lx * my - ly * mx;
        double rx = cx - ax, ry = cy - ay;
        // The parallel test scales with both lengths, so it behaves the same whatever the drawing
        // units are.
        if (Math.Abs(det) > 1e-12 * la * ma)
        {
            double t = (rx * my - ry * mx) / det;
            double u = (rx * ly - ry * lx) / det;
            // Hits up to Eps beyond either end are accepted and clamped into 0..1, so a touch at a
            // vertex still registers.
            if (t >= -te && t <= 1 + te && u >= -ue && u <= 1 + ue)
                yield return (Clamp01(t), Clamp01(u));
            yield break;
        }
        // Parallel segments more than Eps apart never meet.
        if (Math.Abs(lx * ry - ly * rx) / la > Eps) yield break;
        double ll = la * la;
        double t0 = (rx * lx + ry * ly) / ll;
        double t1 = ((dx - ax) * lx + (dy - ay) * ly) / ll;
        // Hai đoạn thẳng hàng: trả về các đầu mút của đoạn này nằm trên đoạn kia.
        double u0 = ((ax - cx) * mx + (ay - cy) * my) / (ma * ma);
        double u1 = ((bx - cx) * mx + (by - cy) * my) / (ma * ma);
        // Each collinear hit pairs an endpoint of one segment with its parameter on the other.
        // There can be up to four hits, and some may coincide.
        if (t0 >= -te && t0 <= 1 + te) yield return (Clamp01(t0), 0.0);
        if (t1 >= -te && t1 <= 1 + te) yield return (Clamp01(t1), 1.0);
        if (u0 >= -ue && u0 <= 1 + ue) yield return (0.0, Clamp01(u0));
        if (u1 >= -ue && u1 <= 1 + ue) yield return (1.0, Clamp01(u1));
    }

    private static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    private static double Dist(double ax, double ay, double bx, double by)
        => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));

    /// <summary>
    /// Compares X and Y separately within Eps, a square rather than a circle, and ignores Z.
    /// </summary>
    private static bool Near(P3 a, P3 b) => Math.Abs(a.X - b.X) <= Eps && Math.Abs(a.Y - b.Y) <= Eps;

    /// <summary>
    /// Planar length only; Z differences do not count.
    /// </summary>
    private static double Length(IReadOnlyList<P3> pts)
    {
        double s = 0;
        for (int i = 1; i < pts.Count; i++) s += Dist(pts[i - 1].X, pts[i - 1].Y, pts[i].X, pts[i].Y);
        return s;
    }

    /// <summary>Bỏ đỉnh có toạ độ NaN và đỉnh TRÙNG NHAU liền kề.</summary>
    internal static List<P3> CleanPath(IReadOnlyList<P3> pts)
    {
        // Only NaN X or Y removes a vertex; NaN Z is kept. Among near-equal neighbours the first
        // one is kept.
        var o = new List<P3>(pts.Count);
        foreach (P3 p in pts)
        {
            if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
            if (o.Count == 0 || !Near(o[o.Count - 1], p)) o.Add(p);
        }
        return o;
    }

    /// <summary>Làm sạch vòng: bỏ đỉnh trùng liền kề, đỉnh cuối lặp lại đỉnh đầu và các mũi nhọn
    /// quay ngược trên cùng một đường thẳng, lặp lại tới khi không còn gì để bỏ.</summary>
    internal static List<P3> CleanRing(IReadOnlyList<P3> pts)
    {
        // Example: (0,0),(10,0),(5,0),(5,5) loses (10,0), because its two edges are collinear and
        // reverse, leaving (0,0),(5,0),(5,5). The result may fall below 3 vertices, and callers
        // drop it then.
        var o = CleanPath(pts);
        while (o.Count >= 2 && Near(o[0], o[o.Count - 1])) o.RemoveAt(o.Count - 1);
        bool again = true;
        while (again && o.Count >= 3)
        {
            again = false;
            for (int i = 0; i < o.Count && o.Count >= 3; i++)
            {
                P3 p = o[(i - 1 + o.Count) % o.Count], c = o[i], p2 = o[(i + 1) % o.Count];
                double dx = c.X - p.X, dy = c.Y - p.Y, bx = p2.X - c.X, by = p2.Y - c.Y;
                double ba = Math.Sqrt(dx * dx + dy * dy), bb = Math.Sqrt(bx * bx + by * by);
                // Đỉnh mà hai cạnh kề thẳng hàng nhưng quay ngược chiều, hoặc hai đỉnh kề nó trùng nhau.
                if (Math.Abs(dx * by - dy * bx) <= Eps * Math.Max(ba, bb) && dx * bx + dy * by < 0
                    || (Near(p, p2) && o.Count > 3))
                {
                    o.RemoveAt(i);
                    again = true;
                    i--;
                }
            }
            // Removing spikes can bring equal vertices together, so duplicates are removed again
            // and the whole pass repeats.
            for (int i = o.Count - 1; i > 0; i--)
                if (Near(o[i], o[i - 1])) { o.RemoveAt(i); again = true; }
            while (o.Count >= 2 && Near(o[0], o[o.Count - 1])) { o.RemoveAt(o.Count - 1); again = true; }
        }
        return o;
    }

    /// <summary>Vòng có tự cắt hay không; hai cạnh kề chỉ chung một đỉnh thì không tính là cắt.</summary>
    public static bool IsSimple(IReadOnlyList<(double X, double Y)> ring)
        => IsSimple(ring, new EdgeGrid(ring));

    /// <summary>
    /// The grid must be built from this same ring, so grid edge j is the segment from ring[j] to
    /// ring[j+1]. Rings with fewer than 3 vertices are never simple.
    /// </summary>
    internal static bool IsSimple(IReadOnlyList<(double X, double Y)> ring, EdgeGrid grid)
    {
        int n = ring.Count;
        if (n < 3) return false;
        var hits = new List<int>();
        for (int i = 0; i < n; i++)
        {
            var (ax, ay) = ring[i];
            var (bx, by) = ring[(i + 1) % n];
            grid.Query(Math.Min(ax, bx) - Eps, Math.Min(ay, by) - Eps,
                       Math.Max(ax, bx) + Eps, Math.Max(ay, by) + Eps, hits);
            foreach (int j in hits)
            {
                // Each pair is tested once. The first and last edges are neighbours through the
                // closing vertex.
                if (j <= i) continue;
                bool adjacent = j == i + 1 || (i == 0 && j == n - 1);
                var (cx, cy) = ring[j];
                var (dx, dy) = ring[(j + 1) % n];
                if (Crosses(ax, ay, bx, by, cx, cy, dx, dy, adjacent)) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Crossing means meeting strictly inside both segments, or overlapping collinearly over more
    /// than Eps. Touching only at endpoints does not count.
    /// </summary>
    private static bool Crosses(double ax, double ay, double bx, double by,
                               double cx, double cy, double dx, double dy, bool adjacent)
    {
        double lx = bx - ax, ly = by - ay, mx = dx - cx, my = dy - cy;
        double la = Math.Sqrt(lx * lx + ly * ly), ma = Math.Sqrt(mx * mx + my * my);
        if (la <= 0 || ma <= 0) return false;
        double det = lx * my - ly * mx;
        double rx = cx - ax, ry = cy - ay;
        double tEps = Eps / la, uEps = Eps / ma;
        if (Math.Abs(det) > 1e-12 * la * ma)
        {
            // hai cạnh kề không song song chỉ gặp nhau ở đỉnh chung — không phải tự cắt.
            if (adjacent) return false;
            double t = (rx * my - ry * mx) / det;
            double u = (rx * ly - ry * lx) / det;
            // The Eps margins exclude the segment ends, so T-junctions at a vertex and shared
            // vertices are not reported.
            return t > tEps && t < 1 - tEps && u > uEps && u < 1 - uEps;
        }
        if (Math.Abs(lx * ry - ly * rx) / la > Eps) return false;
        double ll = la * la;
        double t0 = (rx * lx + ry * ly) / ll;
        double t1 = ((dx - ax) * lx + (dy - ay) * ly) / ll;
        double lo = Math.Max(0, Math.Min(t0, t1)), hi = Math.Min(1, Math.Max(t0, t1));
        // Collinear overlap counts for neighbouring edges too, which is how a ring that folds back
        // on itself is caught.
        return (hi - lo) * la > Eps;
    }

    /// <summary>
    /// Formats drop-warning coordinates with a comma decimal and space grouping, independent of the
    /// machine's culture.
    /// </summary>
    private static readonly System.Globalization.NumberFormatInfo Vn = new()
    {
        NumberDecimalSeparator = ",",
        NumberGroupSeparator = " ",
    };
}
