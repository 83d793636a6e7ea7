/*
 * Adjusts a single survey traverse approximately. Run prepares known points, scaled distances and
 * azimuths, then calls Solve once, or three times when scale or gyro reduction depends on
 * position, with each later pass using the coordinates from the pass before. Solve walks from a
 * known start orientation along a chain of angles and legs, and rejects junctions, loops and
 * leftover observations with an ArgumentException. It then shares the angular misclosure equally
 * over the measured angles and the coordinate misclosure by leg length, giving one row per point.
 * TryRun turns those exceptions into a reason string.
 */
using System;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Bình sai gần đúng đường chuyền: tính góc khép, phân phối sai số góc đều cho các góc đo, rồi
/// phân phối sai số toạ độ theo chiều dài cạnh.
/// Chỉ đường chuyền đơn giải được bằng công thức; còn lại → bình sai chặt.</summary>
public static class TraverseApprox
{
    /// <summary>Bình sai hồ sơ; <param name="heights"/> = cao độ gần đúng của từng điểm (để đổi tỉ lệ theo
    /// điểm, giống bình sai chặt). Không chạy được bằng công thức → lý do vào <param name="reason"/>.</summary>
    public static TraverseResult? TryRun(AdjProject proj, out string reason, CoordSystem? cs = null,
        System.Collections.Generic.IReadOnlyDictionary<string, double>? heights = null)
    {
        // Only ArgumentException, which Solve raises for every unsupported or inconsistent file,
        // becomes a reason; any other exception still propagates.
        try { reason = ""; return Run(proj, cs, heights); }
        catch (ArgumentException e) { reason = e.Message; return null; }
    }

    public static TraverseResult Run(AdjProject proj, CoordSystem? cs = null,
        System.Collections.Generic.IReadOnlyDictionary<string, double>? heights = null)
    {
        cs ??= new CoordSystem();
        // Known points are keyed by normalised name, and the first point wins on duplicates. A
        // point flagged KnownPlan must carry both N and E, or Value throws.
        var known = proj.Points.Where(p => p.KnownPlan).GroupBy(p => K(p.Name))
            .ToDictionary(g => g.Key, g => new NE(g.First().N!.Value, g.First().E!.Value));

        // hệ số tại bước gần đúng: mặc định một hệ số; tỉ lệ theo điểm → lấy theo toạ độ ước lượng của điểm
        var dists = proj.Distances.Where(d => !d.Off)
            .Select(d => (K(d.From), K(d.To), PlanAdjust.CorrectDistance(proj, d.Dist))).ToList();

        var azs = proj.Azimuths.Where(a => !a.Off).ToList();
        bool hasGyro = azs.Any(a => a.Kind != AzimuthKind.Grid);

        bool perLine = proj.Reduce == ReduceMode.PerLine;
        double delta = hasGyro ? PlanAdjust.GyroConstantSec(proj, cs!, azs, known, K, null) : 0.0;
        var heightOf = new System.Collections.Generic.Dictionary<string, double>();
        foreach (var p in proj.Points.Where(p => p.H.HasValue))
            heightOf[K(p.Name)] = p.H!.Value;
        // Supplied heights only fill gaps: TryAdd keeps a height already stored on the point.
        if (heights != null)
            foreach (var kv in heights) heightOf.TryAdd(K(kv.Key), kv.Value);

        NE center = known.Count > 0 ? new NE(known.Values.Average(v => v.N), known.Values.Average(v => v.E)) : new NE(0, 0);
        System.Collections.Generic.Dictionary<string, NE>? coords = null;
        TraverseResult? res = null;
        // Constant factors need one pass; otherwise the later passes recompute scale and
        // convergence from the previous pass's coordinates, which the local functions read through
        // the captured coords.
        int passes = hasGyro || perLine ? 3 : 1;
        for (int it = 0; it < passes; it++)
        {
            // Repeated measurements of one leg, in either direction, share a key and are averaged
            // after scaling, e.g. 100.02 and 100.04 at factor 1 give 100.03.
            var dd = dists.GroupBy(d => Key(d.Item1, d.Item2)).ToDictionary(g => g.Key, g => g.Average(d => d.Item3 * LineFactor(d.Item1, d.Item2)));
            var az = azs.Select(a => (K(a.From), K(a.To),
                a.Kind == AzimuthKind.Grid ? a.Deg : PlanAdjust.GyroToGrid(a.Deg, delta, PlanAdjust.Convergence(cs!, PointPos(K(a.From)))))).ToList();
            res = Solve(proj, known, dd, az); // bước 1: không đổi (không có toạ độ); bước sau: theo tỉ lệ
            coords = new System.Collections.Generic.Dictionary<string, NE>();
            foreach (var r in res.Rows) coords[K(r.Name)] = r.Pos;
        }
        return res!;

        // Prefers the last solved position, then the known coordinate, then the mean of the known
        // points.
        NE PointPos(string n) => coords?.TryGetValue(n, out var v) == true ? v : (known.TryGetValue(n, out var k) ? k : center);
        double LineFactor(string a, string b)
        {
            if (!perLine) return proj.GridFactor;
            // The first per-line pass has no coordinates yet, so it uses distances unscaled.
            if (coords == null) return 1.0;
            double hbar = (heightOf.GetValueOrDefault(a, proj.MeanH) + heightOf.GetValueOrDefault(b, proj.MeanH)) / 2.0;
            return PlanAdjust.LineScale(cs!, PointPos(a), PointPos(b), hbar);
        }
    }

    /// <summary>
    /// Names match after trimming and upper-casing, so " a1" and "A1" are one point.
    /// </summary>
    static string K(string n) => n.Trim().ToUpperInvariant();

    static TraverseResult Solve(AdjProject proj, System.Collections.Generic.Dictionary<string, NE> known,
        System.Collections.Generic.Dictionary<string, double> dists, System.Collections.Generic.List<(string From, string To, double Az)> azs)
    {
        // Maps each normalised name to the first trimmed spelling met, with the point list first,
        // for messages and result rows.
        var orig = new System.Collections.Generic.Dictionary<string, string>();
        foreach (var n in proj.Points.Select(p => p.Name).Concat(proj.Angles.SelectMany(a => new[] { a.Back, a.At, a.Fore }))
                     .Concat(proj.Distances.SelectMany(d => new[] { d.From, d.To }))
                     .Concat(proj.Azimuths.SelectMany(d => new[] { d.From, d.To })))
            orig.TryAdd(K(n), n.Trim());

        // góc: (lùi, đỉnh, trước, góc trái = hướng trước − hướng lùi)
        var angles = proj.Angles.Where(a => !a.Off)
            .Select(a => (K(a.Back), K(a.At), K(a.Fore), proj.LeftAngle(a))).ToList();
        if (dists.Count == 0) throw new ArgumentException("Chưa có cạnh đo.");

        // bắt đầu: g1 = điểm gốc đầu tuyến, g2 = điểm kế tiếp
        string? g1 = null, g2 = null;
        double h1 = 0;
        string refLabel = "";
        int known_start = 0;
        double? bTurn = null; // góc quay tại g1
        // Start at the first angle with a known vertex, one known arm and one unknown arm. The
        // bearing to the unknown arm is the known bearing plus the left angle, e.g. 90° + 200° =
        // 290°, normalised later.
        foreach (var (Lui, Dinh, Truoc, Beta) in angles)
        {
            if (known.ContainsKey(Lui) && known.ContainsKey(Dinh) && !known.ContainsKey(Truoc))
            {
                g1 = Dinh; g2 = Truoc; bTurn = Beta;
                h1 = SurveyMath.Azimuth(known[Dinh], known[Lui]) + Beta;
                refLabel = orig[Lui];
                known_start++;
                break;
            }
            // With the known point on the forward arm, the traverse runs against the angle's
            // direction, so the turn becomes 360 − β and β is subtracted.
            if (known.ContainsKey(Truoc) && known.ContainsKey(Dinh) && !known.ContainsKey(Lui))
            {
                g1 = Dinh; g2 = Lui; bTurn = 360 - Beta;
                h1 = SurveyMath.Azimuth(known[Dinh], known[Truoc]) - Beta; refLabel = orig[Truoc];
                known_start++;
                break;
            }
        }

        // hoặc phương vị đo từ điểm gốc đến điểm chưa biết
        if (g1 == null)
        {
            // Without a start angle, a measured azimuth from a known point to an unknown one sets
            // the first bearing, and bTurn stays null, so g1 has no angle to correct. A default
            // tuple has a null From.
            var az0 = azs.FirstOrDefault(x => known.ContainsKey(x.From) && !known.ContainsKey(x.To));
            if (az0.From == null) throw new ArgumentException("Không tìm thấy góc nối phương vị ở điểm đầu (điểm gốc + điểm định hướng gốc) — dùng bình sai chặt.");
            g1 = az0.From; g2 = az0.To; h1 = az0.Az; refLabel = "phương vị đo";
        }

        var path = new System.Collections.Generic.List<string> { g1, g2 };
        // Entry i is the turn at path[i], or null where none was measured.
        var betaTurn = new System.Collections.Generic.List<double?> { bTurn };
        string prev = g1, cur = g2;
        string? endRef = null;
        double? endBeta = null;
        var usedAngleSet = new System.Collections.Generic.HashSet<int>();
        {
            int ai0 = angles.FindIndex(g => g.Item2 == g1 && (g.Item3 == g2 || g.Item1 == g2));
            if (ai0 >= 0) usedAngleSet.Add(ai0);
        }
        const int maxSteps = 10000;
        for (int step = 0; step < maxSteps; step++)
        {
            if (!dists.ContainsKey(Key(prev, cur))) throw new ArgumentException($"Thiếu cạnh {orig[prev]} – {orig[cur]}.");
            // hướng rời cur ≠ hướng đến prev
            var leave = angles.Select((g, i) => (g, i)).Where(x => x.g.Item2 == cur && !usedAngleSet.Contains(x.i)
                                                                && (x.g.Item1 == prev || x.g.Item3 == prev)).ToList();
            // A known point ends the walk. An unused angle there whose other arm is another known
            // point gives the closing orientation, turned into the traverse direction as at the
            // start; without one the traverse ends unoriented.
            if (known.ContainsKey(cur))
            {
                var usable = leave.FirstOrDefault(x => known.ContainsKey(x.g.Item1 == prev ? x.g.Item3 : x.g.Item1)
                                                                && (x.g.Item1 == prev ? x.g.Item3 : x.g.Item1) != prev);
                if (usable.g.Item2 == null) break; // hết
                usedAngleSet.Add(usable.i);
                endBeta = usable.g.Item1 == prev ? usable.g.Item4 : 360 - usable.g.Item4;
                endRef = usable.g.Item1 == prev ? usable.g.Item3 : usable.g.Item1;
                known_start++;
                break;
            }
            // At an unknown point, no angle at all means an open end, while an angle naming other
            // neighbours means a naming mismatch.
            if (leave.Count == 0)
            {
                // cuối tuyến: không có góc tại điểm cuối = hết
                bool any = angles.Any(g => g.Item2 == cur);
                if (!any) break;
                throw new ArgumentException($"Góc tại {orig[cur]} không có hướng về {orig[prev]} — kiểm tra tên điểm sau / trước.");
            }
            // More than one angle on the incoming leg means a junction, which the formulas cannot
            // handle.
            if (leave.Count > 1) throw new ArgumentException($"Điểm {orig[cur]} có nhiều góc đo (điểm nút) — dùng bình sai chặt.");
            {
                var (g, gi) = leave[0];
                usedAngleSet.Add(gi);
                known_start++;
                bool fwd = g.Item1 == prev;
                var nxt = fwd ? g.Item3 : g.Item1;
                betaTurn.Add(fwd ? g.Item4 : 360 - g.Item4);
                path.Add(nxt);
                prev = cur; cur = nxt;
            }
            if (path.Count > angles.Count + 3) throw new ArgumentException("Đường chuyền lặp vòng — kiểm tra tên điểm.");
        }

        betaTurn.Add(endBeta);

        // mỗi góc đo chỉ được dùng một lần; góc thừa / trị đo ngoài tuyến → từ chối
        var legKeys = path.Zip(path.Skip(1), Key).ToHashSet();
        // Every enabled angle must be consumed and every distance must lie on a walked leg;
        // anything left over means a network.
        if (usedAngleSet.Count < angles.Count || dists.Keys.Any(k => !legKeys.Contains(k)))
            throw new ArgumentException("Hồ sơ có nhiều tuyến / điểm nút hoặc trị đo thừa ngoài tuyến — bình sai gần đúng chỉ cho đường chuyền đơn, dùng bình sai chặt.");

        // phân loại loại đường chuyền
        string end = path[^1];
        bool endKnown = known.ContainsKey(end);
        var type = (!endKnown) ? TraverseType.KhongChat
            : (endBeta == null) ? TraverseType.UocLuongPhuongVi
            : (end == g1) ? TraverseType.ThanhPhan
            : TraverseType.ThuanNghich;

        var res = new TraverseResult { Type = type, StartRef = refLabel, EndRef = endRef != null ? orig[endRef] : "" };
        int nAng = betaTurn.Count(b => b != null);
        res.AngleCount = nAng;

        // --- sai số khép góc và số hiệu chỉnh góc t (giây), chia đều cho các góc đo ---
        double t = 0;
        // Only these types have a closing angle, so nAng is at least 1 here.
        if (type is TraverseType.ThanhPhan or TraverseType.ThuanNghich)
        {
            double sum = h1;
            for (int i = 1; i < path.Count; i++)
            {
                // Carries the bearing through each turn, the closing one included; h1 already
                // holds the turn at g1.
                sum += 180 + (betaTurn[i] ?? 0);
            }
            double calc = SurveyMath.Azimuth(known[end], known[endRef!]);
            res.FBeta = Angle.Norm180(sum - calc) * 3600;   // giây
            // For example, a misclosure of +12″ over 4 angles gives t = −3″ per angle.
            t = -res.FBeta / nAng;
        }

        // --- hướng cạnh + số gia toạ độ gần đúng ---
        var ang = new System.Collections.Generic.List<double>();
        // h1 already includes the start turn, so only its share of t is added, and only when that
        // angle was measured.
        double hh = h1 + (betaTurn[0] != null ? t / 3600 : 0); // hướng g1→g2
        for (int i = 0; i < path.Count - 1; i++)
        {
            if (i > 0) hh += 180 + (betaTurn[i] ?? 0) + t / 3600;
            ang.Add(Angle.Norm360(hh));
        }
        var s = path.Zip(path.Skip(1), (x, y) => dists[Key(x, y)]).ToList();
        var dN = ang.Zip(s, (a, d) => d * Math.Cos(Angle.ToRad(a))).ToList();
        var dE = ang.Zip(s, (a, d) => d * Math.Sin(Angle.ToRad(a))).ToList();
        res.SumS = s.Sum();

        NE gStart = known[g1];
        if (endKnown)
        {
            res.FN = dN.Sum() - (known[end].N - gStart.N);
            res.FE = dE.Sum() - (known[end].E - gStart.E);
        }

        // --- phân phối sai số toạ độ theo chiều dài cạnh ---
        NE gPos = gStart;
        for (int i = 0; i < path.Count; i++)
        {
            bool last = i == path.Count - 1;
            double? beta = null; double w = 0;
            if (betaTurn[i] is { } bt) { w = t; beta = Angle.Norm360(bt + t / 3600); }
            double vN = 0, vE = 0;
            if (i < s.Count && endKnown)
            {
                // Each leg takes a share in proportion to its length, e.g. FN = 0.030 over legs of
                // 100 and 200 gives −0.010 and −0.020.
                vN = -res.FN * s[i] / res.SumS;
                vE = -res.FE * s[i] / res.SumS;
            }
            // Corrections are reported multiplied by 1000. A known end shows its given coordinate
            // rather than the accumulated one.
            res.Rows.Add(new TraverseRow(orig[path[i]], betaTurn[i], w, beta,
                i < ang.Count ? ang[i] : null, i < s.Count ? s[i] : null,
                i < dN.Count ? dN[i] : null, i < dE.Count ? dE[i] : null,
                vN * 1000, vE * 1000, (last && endKnown) ? known[end] : gPos, known.ContainsKey(path[i])));
            if (i < s.Count) gPos = new NE(gPos.N + dN[i] + vN, gPos.E + dE[i] + vE);
        }
        return res;
    }

    /// <summary>
    /// Order-independent leg key with the ordinally smaller name first, so A–B and B–A match.
    /// </summary>
    static string Key(string a, string b) => string.CompareOrdinal(a, b) < 0 ? a + "\n" + b : b + "\n" + a;
}
