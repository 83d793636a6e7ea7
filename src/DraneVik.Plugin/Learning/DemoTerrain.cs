/*
 * Turns a gzip-compressed JSON resource of centimetre integers into a training dataset in metres.
 * Each survey period goes through Consistent, then Clean and Renumber, and then CheckLines. After
 * that, InjectErrors corrupts three second-period points in place and records their true heights.
 * Generate and ExpectedVolume keep their first result in static fields, so every caller sees the
 * same lists. Compute reverses the recorded errors before measuring cut and fill between the two
 * periods inside the boundary. PointFileText and UniqueBaseName prepare the exported point file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using WinPath = System.IO.Path;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Learning;

// ============================================================================
//  DemoTerrain — synthetic survey dataset for learning. Two periods of points
//  and breaklines are read from an embedded resource, cleaned and checked,
//  then a few point errors, control marks and boreholes are added.
// ============================================================================
public static class DemoTerrain
{
    /// <summary>
    /// Filled by the first Generate call; later calls return this same instance, including the
    /// second-period list that InjectErrors has altered.
    /// </summary>
    private static DemoData? _cache;
    /// <summary>
    /// Filled by the first ExpectedVolume call; later calls return it whatever DemoData they pass.
    /// </summary>
    private static (double Cut, double Fill)? _expected;

    public static DemoData Generate() => _cache ??= Build(Load());

    public static (double Cut, double Fill) ExpectedVolume(DemoData d)
    {
        if (_expected is { } e) return e;
        var result = Compute(d);
        _expected = result;
        return result;
    }

    private static (double Cut, double Fill) Compute(DemoData d)
    {
        // Names are distinct: the duplicate copy gets the unused number n+1, so ToDictionary meets
        // no repeated key.
        var err = d.Points2Errors.ToDictionary(x => x.Name, x => x);
        // InjectErrors adds the copy's record last, so this picks the copy; it is dropped while
        // the original point stays.
        var dup = d.Points2Errors.LastOrDefault(x => x.Kind == "Trùng vị trí")?.Name;
        var pts = d.Points2.Where(p => p.Name != dup)
            .Select(p => err.TryGetValue(p.Name, out var x) ? p with { Z = x.TrueZ } : p);
        var eO = ToSurface(d.Points1, d.Lines1);
        var eN = ToSurface(pts, d.Lines2);
        // Each period becomes a TIN; the volume between them is measured only inside the boundary
        // polygon.
        var tin1 = TinBuilder.Build(eO).Tin;
        var tin2 = TinBuilder.Build(eN).Tin;
        var t = TinTinVolume.Compute(tin1, tin2, d.Boundary.Select(b => (b.Item1, b.Item2)).ToList());
        // Rounded to 0.1, e.g. a cut of 1234.56 becomes 1234.6.
        return (Math.Round(t.Cut, 1), Math.Round(t.Fill, 1));
    }

    /// <summary>
    /// Property names are lower case to match the JSON keys. Each point is [east, north, height,
    /// code] and each line vertex is [east, north, height], all in centimetres except the code.
    /// </summary>
    private sealed class RawPeriod
    {
        public List<int[]> points { get; set; } = [];
        public List<int[][]> lines { get; set; } = [];
    }
    private sealed class Raw
    {
        public int version { get; set; }
        public int[] rect { get; set; } = [];
        public RawPeriod k1 { get; set; } = new();
        public RawPeriod k2 { get; set; } = new();
        public List<int[]> boundary { get; set; } = [];
        public List<int[]> axis { get; set; } = [];
    }

    private static Raw Load()
    {
        // A missing resource stops the build with an exception instead of returning an empty
        // dataset.
        using var s = typeof(DemoTerrain).Assembly.GetManifestResourceStream("ZALDELIA.MoongDemo.v2")
            ?? throw new InvalidOperationException("Thiếu số liệu moong demo (ZALDELIA.MoongDemo.v2) trong plugin.");
        using var gz = new GZipStream(s, CompressionMode.Decompress);
        using var mem = new MemoryStream();
        // The whole decompressed stream is held in memory and decoded as UTF-8 before
        // deserializing.
        gz.CopyTo(mem);
        return JsonSerializer.Deserialize<Raw>(Encoding.UTF8.GetString(mem.ToArray()))
            ?? throw new InvalidOperationException("Số liệu moong demo hỏng.");
    }

    /// <summary>
    /// Centimetres to metres, e.g. 12345 becomes 123.45.
    /// </summary>
    private static double M(int cm) => cm / 100.0;

    private static DemoData Build(Raw r)
    {
        // Names follow list position from start; Renumber replaces them after Clean has removed
        // points.
        List<DemoPoint> Pts(RawPeriod p, int start) =>
            p.points.Select((v, i) => new DemoPoint(
                (start + i).ToString(CultureInfo.InvariantCulture), M(v[0]), M(v[1]), M(v[2]), Code(v[3]))).ToList();

        var x = new DemoExtents(M(r.rect[0]), M(r.rect[1]), M(r.rect[2]), M(r.rect[3]));
        var boundary = r.boundary.Select(v => (M(v[0]), M(v[1]))).ToList();
        // Zero-height line vertices are removed before Consistent, so they cannot split a
        // breakline there.
        var (p2, l2) = Consistent(Pts(r.k2, 1), CleanLines(Lines(r.k2)));
        var (p1, l1) = Consistent(Pts(r.k1, 1), CleanLines(Lines(r.k1)));
        // Renumbering after Clean keeps the names contiguous from 1 to n; InjectErrors relies on
        // this to give its copy an unused name.
        p1 = Renumber(Clean(p1));
        p2 = Renumber(Clean(p2));
        l1 = CheckLines(p1, l1);
        l2 = CheckLines(p2, l2);
        // Runs after CheckLines, so the breakline check never sees the injected errors; p2 is
        // modified and grows by one point.
        var errors = InjectErrors(p2, boundary);
        var axis = r.axis.Select(v => (M(v[0]), M(v[1]))).ToList();
        return new DemoData(p1, p2, errors, l1, l2, boundary, axis, BuildControl(x, p1), BuildBores(x, p1, p2), x);
    }

    // Runs the breakline check against the non-zero points and keeps only the lines it accepts.
    private static List<List<(double, double, double)>> CheckLines(
        List<DemoPoint> pts, List<List<(double, double, double)>> lines) =>
        BreaklineCheck.Run(pts.Where(p => p.Z != 0).Select(p => new P3(p.East, p.North, p.Z)).ToList(),
                lines.Select(l => new Breakline(l.Select(v => new P3(v.Item1, v.Item2, v.Item3)).ToList(), false)).ToList(), 10.0)
            .Kept.Select(b => b.Points.Select(v => (v.X, v.Y, v.Z)).ToList()).ToList();

    // DH points more than 15 m off the median height of their neighbours are dropped (two passes).
    // Other points and breakline vertices must fit the remaining DH grid; a breakline is split
    // where a vertex, or a 5 m step along a segment, does not fit.
    static (List<DemoPoint>, List<List<(double, double, double)>>) Consistent(List<DemoPoint> pts, List<List<(double, double, double)>> lines)
    {
        // Only non-zero DH points form the reference grid; other codes are tested against it but
        // never shape it.
        var kept = pts.Where(p => p.Code == "DH" && Math.Abs(p.Z) >= 0.01).ToList();
        // The index is rebuilt each pass, because removing an outlier changes its neighbours'
        // medians.
        for (int pass = 0; pass < 2; pass++)
        {
            var g = new NearIndex(kept);
            kept = kept.Where(p =>
            {
                var near = g.Nearest(p, 8);
                // With fewer than four neighbours the point is kept. Example: neighbour median
                // 101.5 and Z 120 gives a difference of 18.5, which is over 15, so the point is
                // dropped.
                return near.Count < 4 || Math.Abs(p.Z - Median(near)) <= 15;
            }).ToList();
        }
        var grid = new NearIndex(kept);
        var dhKeep = new HashSet<DemoPoint>(kept);
        bool Grid(DemoPoint p)
        {
            // Zero-height DH points pass here though they are not in the grid; Clean removes them
            // later.
            if (p.Code == "DH") return dhKeep.Contains(p) || Math.Abs(p.Z) < 0.01;
            var near = grid.Nearest(new DemoPoint("", p.East, p.North, p.Z, ""), 8);
            return near.Count < 4 || Math.Abs(p.Z - Median(near)) <= 15;
        }
        var keptPoints = pts.Where(Grid).ToList();
        var keptLines = new List<List<(double, double, double)>>();
        foreach (var line in lines)
        {
            var seg = new List<(double, double, double)>();
            foreach (var v in line)
            {
                // A vertex joins the current piece only if it fits the grid and the stretch from
                // the last kept vertex passes Step.
                if (Grid(new DemoPoint("", v.Item1, v.Item2, v.Item3, "")) && (seg.Count == 0 || Step(seg[^1], v)))
                    seg.Add(v);
                else
                {
                    if (seg.Count >= 2) keptLines.Add(seg);
                    // A failed step closes the piece and starts a new one at this vertex; a vertex
                    // that does not fit starts an empty piece. Pieces with fewer than two vertices
                    // are discarded.
                    seg = Grid(new DemoPoint("", v.Item1, v.Item2, v.Item3, "")) ? [v] : [];
                }
            }
            if (seg.Count >= 2) keptLines.Add(seg);
        }
        return (keptPoints, keptLines);

        bool Step((double, double, double) a, (double, double, double) b)
        {
            const double u = 5.0;
            var len = Math.Sqrt((b.Item1 - a.Item1) * (b.Item1 - a.Item1) + (b.Item2 - a.Item2) * (b.Item2 - a.Item2));
            // Samples lie every 5 m strictly inside the segment. A 12 m segment is tested at 5 and
            // 10 m; for a 10 m segment, f reaches 1 at the second sample and stops, so only the
            // midpoint is tested; segments under 5 m are not tested.
            var n = (int)Math.Floor(len / u);
            for (var i = 1; i <= n; i++)
            {
                var f = i * u / len;
                if (f >= 1) break;
                if (!Grid(new DemoPoint("", a.Item1 + f * (b.Item1 - a.Item1),
                        a.Item2 + f * (b.Item2 - a.Item2), a.Item3 + f * (b.Item3 - a.Item3), ""))) return false;
            }
            return true;
        }
    }

    // Drops zero heights and points within 0.3 m of an earlier one, then runs the data check up to
    // ten times: flagged points are removed, except spikes, which are clamped 2 m beyond the range
    // of their neighbours.
    private static List<DemoPoint> Clean(List<DemoPoint> pts)
    {
        var seen = new HashSet<(long, long)>();
        // The first point in each rounded 0.3 m cell wins. Points close together can still fall
        // into different cells: east 10.04 and 10.16 round to 33 and 34, so both stay.
        var kept = pts.Where(p => Math.Abs(p.Z) >= 0.01
            && seen.Add(((long)Math.Round(p.East / 0.3), (long)Math.Round(p.North / 0.3)))).ToList();
        // Stops as soon as a pass finds no issues, after at most ten passes.
        for (int pass = 0; pass < 10; pass++)
        {
            var issues = DataChecker.Check(kept.Select(p => new P3(p.East, p.North, p.Z)).ToList(), 0.05);
            if (issues.Count == 0) break;
            // Issues are matched back to points by exact east and north, since the P3 values were
            // built from those same numbers.
            var out1 = new HashSet<(double, double)>(issues.Where(i => i.Kind != IssueKind.Spike).Select(i => (i.Point.X, i.Point.Y)));
            var spike = new HashSet<(double, double)>(issues.Where(i => i.Kind == IssueKind.Spike).Select(i => (i.Point.X, i.Point.Y)));
            // The index is built before this pass removes anything, so clamping may use neighbours
            // that are being dropped.
            var index = new NearIndex(kept);
            kept = kept.Where(p => !out1.Contains((p.East, p.North)))
                .Select(p =>
                {
                    if (!spike.Contains((p.East, p.North))) return p;
                    var near = index.Nearest(p, 8);
                    var hi = near.Max(q => q.Z);
                    var lo = near.Min(q => q.Z);
                    // Example: neighbours 100–110 and a spike of 140 give 112; a dip to 80 gives
                    // 98.
                    return p with { Z = Math.Round(p.Z > hi ? hi + 2 : lo - 2, 2) };
                }).ToList();
        }
        return kept;
    }

    // Renumbered 1..n in list order.
    private static List<DemoPoint> Renumber(List<DemoPoint> pts) =>
        pts.Select((p, i) => p with { Name = (i + 1).ToString(CultureInfo.InvariantCulture) }).ToList();

    // Vertices with a near-zero height are dropped; lines left with fewer than two vertices go.
    private static List<List<(double, double, double)>> CleanLines(List<List<(double, double, double)>> lines) =>
        lines.Select(l => l.Where(v => Math.Abs(v.Item3) >= 0.01).ToList()).Where(l => l.Count >= 2).ToList();

    // Three known mistakes in the second period: a zero height, a +15 m spike and a duplicate
    // position. Each is noted with the true height.
    private static List<DemoPointError> InjectErrors(List<DemoPoint> p2, List<(double E, double N)> boundary)
    {
        var noted = new List<DemoPointError>();
        // With fewer than three boundary vertices, or fewer than three spaced candidates, p2 is
        // left untouched and no errors are recorded.
        if (boundary.Count < 3) return noted;
        // DH points inside the boundary, nearest the centre first, at least 60 m apart.
        var cx = boundary.Average(b => b.E);
        var cy = boundary.Average(b => b.N);
        var order = p2.Select((p, i) => (p, i))
            .Where(x => x.p.Code == "DH" && PointInPolygon(x.p.East, x.p.North, boundary))
            .OrderBy(x => Math.Abs(x.p.East - cx) + Math.Abs(x.p.North - cy)).ToList();
        var chosen = new List<int>();
        foreach (var (p, idx) in order)
        {
            if (chosen.Any(j => Math.Abs(p2[j].East - p.East) + Math.Abs(p2[j].North - p.North) < 60)) continue;
            chosen.Add(idx);
            if (chosen.Count == 3) break;
        }
        if (chosen.Count < 3) return noted;
        var a = p2[chosen[0]];
        var b = p2[chosen[1]];
        var c = p2[chosen[2]];
        p2[chosen[0]] = a with { Z = 0 };
        noted.Add(new DemoPointError(a.Name, "Cao độ 0", "cao độ ghi 0 (thiếu số liệu)", a.Z));
        // Stored to three decimals; the note shows two, e.g. 100.00 becomes 115.00.
        p2[chosen[1]] = b with { Z = Math.Round(b.Z + 15, 3) };
        noted.Add(new DemoPointError(b.Name, "Đột biến +15 m", $"cao độ {b.Z + 15:0.00} thay vì {b.Z:0.00}", b.Z));
        // Same position as c, 0.35 m higher, named one past the current count.
        var dup = c with { Name = (p2.Count + 1).ToString(CultureInfo.InvariantCulture), Z = Math.Round(c.Z + 0.35, 3) };
        p2.Add(dup);
        noted.Add(new DemoPointError(c.Name, "Trùng vị trí", "trùng vị trí điểm " + dup.Name, c.Z));
        noted.Add(new DemoPointError(dup.Name, "Trùng vị trí", "trùng vị trí điểm " + c.Name, c.Z));
        return noted;
    }

    /// <summary>
    /// Scans every point by squared distance for each call.
    /// </summary>
    private static double NearestZ(List<DemoPoint> pts, double e, double n) =>
        pts.OrderBy(p => (p.East - e) * (p.East - e) + (p.North - n) * (p.North - n)).First().Z;

    // Median height of a neighbourhood.
    static double Median(List<DemoPoint> near)
    {
        var z = near.Select(q => q.Z).OrderBy(v => v).ToList();
        // Example: 1, 2, 3, 10 gives (2 + 3) / 2 = 2.5.
        return z.Count % 2 == 1 ? z[z.Count / 2] : (z[z.Count / 2 - 1] + z[z.Count / 2]) / 2;
    }

    // Four control marks 60 m in from the corners of the extents.
    private static List<DemoControl> BuildControl(DemoExtents x, List<DemoPoint> p1)
    {
        var spots = new[] { ("M1", x.MinE + 60, x.MinN + 60), ("M2", x.MaxE - 60, x.MinN + 60),
            ("M3", x.MaxE - 60, x.MaxN - 60), ("M4", x.MinE + 60, x.MaxN - 60) };
        // Each mark's height is the nearest first-period point plus 0.2 m.
        return spots.Select(a => new DemoControl(a.Item1, Math.Round(a.Item2, 3), Math.Round(a.Item3, 3),
            Math.Round(NearestZ(p1, a.Item2, a.Item3) + 0.2, 3))).ToList();
    }

    // Six boreholes at fixed fractions of the extents, layered down to a tilted coal seam.
    private static List<DemoBore> BuildBores(DemoExtents x, List<DemoPoint> p1, List<DemoPoint> p2)
    {
        var fracs = new[] { ("LK1", 0.30, 0.50), ("LK2", 0.45, 0.45), ("LK3", 0.60, 0.55),
            ("LK4", 0.45, 0.70), ("LK5", 0.50, 0.25), ("LK6", 0.75, 0.40) };
        // Seam levels are set from the lowest second-period height.
        var acI = p2.Where(p => Math.Abs(p.Z) >= 0.01).Min(p => p.Z);
        var bores = new List<DemoBore>();
        foreach (var (name, fe, fn) in fracs)
        {
            var e = Math.Round(x.MinE + fe * x.Width, 3);
            var n = Math.Round(x.MinN + fn * x.Height, 3);
            var horizon = Math.Round(NearestZ(p1, e, n), 3);
            // Seam plane: 15 m below acI at the centre of the extents, rising 0.05 m per metre
            // east and falling 0.03 m per metre north; 100 m east of centre adds 5 m.
            var coalZ = acI - 15 + 0.05 * (e - x.MinE - 0.5 * x.Width) - 0.03 * (n - x.MinN - 0.5 * x.Height);
            // Thickness is 4 m at MinE plus 0.2 m per 100 m east, e.g. 500 m east gives 5.0.
            var coal = Math.Round(4 + 0.002 * (e - x.MinE), 1);
            // The cover layer is added only where the collar is more than 60 m above acI.
            var ground = horizon > acI + 60;
            var b = new List<DemoBoreLayer>();
            double d = 0;
            void Layer(double to, string rock)
            {
                to = Math.Round(to, 1);
                // Depths are rounded to 0.1; a layer that is not more than 0.05 m deeper than the
                // previous one is skipped, so each layer starts where the last one ended.
                if (to <= d + 0.05) return;
                b.Add(new DemoBoreLayer(d, to, rock));
                d = to;
            }
            if (ground) Layer(4, "Đất phủ");
            // Example: horizon 200 and seam 150 give layer bottoms at 38 and 50, then 50 plus the
            // coal thickness, then 6 m more.
            Layer(horizon - (coalZ + 12), "Cát kết");
            Layer(horizon - coalZ, "Bột kết");
            Layer(horizon - coalZ + coal, "Than");
            Layer(horizon - coalZ + coal + 6, "Sét kết");
            bores.Add(new DemoBore(name, e, n, horizon, b));
        }
        return bores;
    }

    public static string PointFileText(DemoData d)
    {
        var b = new StringBuilder();
        // Only the second period is written, including the injected errors. Fields use invariant
        // culture, three decimals and CRLF line endings, with north before east.
        b.Append("# ZALDELIA CAD - SO LIEU DE HOC (DA AN DANH, KHONG PHAI TOA DO THAT). Diem do ky ")
            .Append("T9-2026").Append(" (").Append(DemoSite.Period2Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture)).Append("), VN-2000 gia: X = Bac, Y = Dong\r\n");
        b.Append("STT,X,Y,Z,Ma\r\n");
        foreach (var p in d.Points2)
            b.Append(p.Name).Append(',').Append(p.North.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.East.ToString("0.000", CultureInfo.InvariantCulture)).Append(',')
                .Append(p.Z.ToString("0.000", CultureInfo.InvariantCulture)).Append(',').Append(p.Code).Append("\r\n");
        return b.ToString();
    }

    // Base name from the date and time to the minute; a counter is appended while a .dwg or
    // .txt of that name already exists in the folder.
    public static string UniqueBaseName(string folder, DateTime now, Func<string, bool> exists)
    {
        // A name counts as taken if either the drawing or the text file exists, tested through the
        // caller's predicate.
        bool Taken(string name) => exists(WinPath.Combine(folder, name + ".dwg")) || exists(WinPath.Combine(folder, name + ".txt"));
        // Minute precision, e.g. 14:05 becomes 14h05; later candidates are "(2)", "(3)" and so on.
        var baseName = "ZALDELIA demo Lo thien " + now.ToString("yyyy-MM-dd HH'h'mm", CultureInfo.InvariantCulture);
        if (!Taken(baseName)) return baseName;
        // The loop ends only when the predicate rejects a candidate.
        for (int i = 2; ; i++)
        {
            var cand = $"{baseName} ({i})";
            if (!Taken(cand)) return cand;
        }
    }

    public static bool PointInPolygon(double x, double y, IReadOnlyList<(double X, double Y)> poly)
    {
        var inside = false;
        // Even-odd ray casting; j trails i, so the last vertex closes the polygon.
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var pi = poly[i];
            var pj = poly[j];
            // The first test ensures the edge's two Y values differ, so the division never divides
            // by zero.
            if (pi.Y > y != pj.Y > y && x < pi.X + (y - pi.Y) / (pj.Y - pi.Y) * (pj.X - pi.X))
                inside = !inside;
        }
        return inside;
    }

    internal static SurfaceData ToSurface(IEnumerable<DemoPoint> pts, List<List<(double, double, double)>> lines)
    {
        var s = new SurfaceData();
        foreach (var p in pts)
            s.Points.Add(new P3(p.East, p.North, p.Z));
        foreach (var l in lines)
            s.Breaklines.Add(new Breakline(l.Select(v => new P3(v.Item1, v.Item2, v.Item3)).ToList(), false));
        return s;
    }

    /// <summary>
    /// Any code other than 1 becomes DH.
    /// </summary>
    internal static string Code(int c) => c == 1 ? "TANG" : "DH";

    private static List<List<(double, double, double)>> Lines(RawPeriod p) =>
        p.lines.Select(l => l.Select(v => (M(v[0]), M(v[1]), M(v[2]))).ToList()).ToList();

    // Points bucketed in 25 m cells for nearest-neighbour lookups.
    private sealed class NearIndex
    {
        /// <summary>
        /// Cell size in metres; searches reach at most four cells out, about 100–125 m.
        /// </summary>
        private const double Cell = 25.0;
        private readonly Dictionary<(long, long), List<DemoPoint>> _cells = new();

        public NearIndex(IEnumerable<DemoPoint> pts)
        {
            foreach (var p in pts)
            {
                var key = ((long)Math.Floor(p.East / Cell), (long)Math.Floor(p.North / Cell));
                if (!_cells.TryGetValue(key, out var list))
                    _cells[key] = list = new List<DemoPoint>();
                list.Add(p);
            }
        }

        public List<DemoPoint> Nearest(DemoPoint p, int k)
        {
            var cx = (long)Math.Floor(p.East / Cell);
            var cy = (long)Math.Floor(p.North / Cell);
            var found = new List<DemoPoint>();
            // k+1 points are gathered so k remain after the query point is excluded. The square is
            // collected again for each larger ring, and with fewer points found the caller gets
            // fewer than k.
            for (var r = 1; r <= 4 && found.Count < k + 1; r++)
            {
                found.Clear();
                for (var i = cx - r; i <= cx + r; i++)
                    for (var j = cy - r; j <= cy + r; j++)
                        if (_cells.TryGetValue((i, j), out var cell))
                            found.AddRange(cell);
            }
            // Only the same instance is excluded; a probe with equal coordinates is not.
            return found.Where(q => !ReferenceEquals(q, p))
                .OrderBy(q => (q.East - p.East) * (q.East - p.East) + (q.North - p.North) * (q.North - p.North))
                .Take(k).ToList();
        }
    }
}
