/*
 * Runs a plan (north–east) network adjustment from start to finish. Run reads angles, distances,
 * azimuths and direction sets into one observation list keyed by trimmed upper-case point names,
 * checks that list, and derives approximate coordinates from the fixed points. ApplyGyro turns
 * gyro readings into grid azimuths, first with convergence taken at fixed points or at their
 * centroid and later at solved coordinates; per-line distance reduction is redone the same way.
 * Solve runs once for each left/right choice of an ambiguous intersection, the lowest [pvv] wins,
 * and Fill writes the outputs. The obs list is changed in place, so its azimuth block and distance
 * order must stay aligned with azList and distRaw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Polyfills;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Bình sai lưới khống chế toạ độ mặt bằng theo phương pháp gián tiếp (tham số), bình
/// phương nhỏ nhất lặp Gauss-Newton. Trị đo: góc, hướng (mỗi nhóm hướng một ẩn định hướng), cạnh,
/// phương vị (kể cả phương vị <b>con quay</b> quy về lưới qua hằng số con quay và hội tụ kinh
/// tuyến). Toạ độ là Bắc–Đông (mét). Kết quả: toạ độ đã bình sai, sai số trung phương toạ độ
/// (ellipse sai số), m₀, χ² và W của từng trị đo. Toạ độ gần đúng tính bằng lan truyền và giao
/// hội cạnh; khi chưa rõ phía giao hội (trái/phải) thì thử các tổ hợp và giữ nghiệm tốt nhất.</summary>
public static partial class PlanAdjust
{
    /// <summary>Tham số dùng tính sai số thô nhỏ nhất phát hiện được của trị đo.</summary>
    public const double Delta0 = 4.13;

    /// <summary>Hội tụ kinh tuyến tại điểm (độ): phương vị lưới của kinh tuyến đi qua điểm.</summary>
    public static double Convergence(CoordSystem cs, NE p)
    {
        var proj = cs.Projection;
        var (lat, lon) = proj.Inverse(p);
        // A point 0.001° further north on the same longitude lies on the meridian through p, so
        // the grid azimuth p→q is the meridian's grid bearing. Norm180 gives a small westward
        // deflection as a small negative angle, not as a value near 360.
        var q = proj.Forward(lat + 0.001, lon);
        return Angle.Norm180(SurveyMath.Azimuth(p, q));
    }

    /// <summary>Hiệu chỉnh khoảng cách đo: (D + hằng số gương)·(1 + ppm). PrismMm = 0, AtmPpm = 0
    /// thì trả về raw nguyên xi.</summary>
    public static double CorrectDistance(AdjProject proj, double raw)
        => (raw + proj.PrismMm / 1000.0) * (1.0 + proj.AtmPpm * 1E-6);

    /// <summary>Ngược của <see cref="CorrectDistance"/>.</summary>
    public static double UncorrectDistance(AdjProject proj, double corrected)
        => corrected / (1.0 + proj.AtmPpm * 1E-6) - proj.PrismMm / 1000.0;

    /// <summary>Hệ số rút cạnh về mặt chiếu: hệ số tỉ lệ tại trung điểm cạnh nhân R / (R + H̄).</summary>
    public static double LineScale(CoordSystem cs, NE a, NE b, double hm)
        => cs.Projection.ScaleFactor(new NE((a.N + b.N) / 2, (a.E + b.E) / 2)) * 6371000.0 / (6371000.0 + hm);

    /// <summary>Phương vị lưới từ số đọc con quay: số đọc + hằng số (giây) + γ (hội tụ kinh
    /// tuyến), đưa về [0, 360).</summary>
    public static double GyroToGrid(double reading, double deltaSec, double gamma)
        => Angle.Norm360(reading + deltaSec / 3600.0 + gamma);

    /// <summary>Hằng số con quay (giây) trung bình trên các cạnh hiệu chuẩn: phương vị lưới − số
    /// đọc − hội tụ kinh tuyến. Chênh &gt; 2' giữa các cạnh thì cảnh báo; không có cạnh hiệu
    /// chuẩn thì dùng hằng số nhập tay.</summary>
    public static double GyroConstantSec(AdjProject proj, CoordSystem cs, IReadOnlyList<AzimuthObs> azList,
        IReadOnlyDictionary<string, NE> fixedPts, Func<string, string> K, Action<string>? warn = null)
    {
        // Holds one constant per usable calibration line, in arcseconds.
        List<double> consts = [];
        foreach (var az in azList)
            if (az.Kind == AzimuthKind.GyroCalibration)
            {
                // Both ends must be fixed points, because the true grid azimuth comes from their
                // coordinates. Names pass through K, so case and padding differences still match.
                if (!fixedPts.TryGetValue(K(az.From), out var a) || !fixedPts.TryGetValue(K(az.To), out var b))
                {
                    warn?.Invoke($"Cạnh hiệu chuẩn con quay {az.From} → {az.To} phải có cả hai đầu là điểm gốc — bỏ qua.");
                    continue;
                }
                // Constant = grid azimuth − reading − convergence at the From point. Example: grid
                // 45°00'00", reading 44°58'30", convergence 0.01° gives 90" − 36" = 54".
                consts.Add(Angle.Norm180(SurveyMath.Azimuth(a, b) - az.Deg - Convergence(cs, a)) * 3600);
            }
        if (consts.Count > 1)
        {
            // The spread is in arcseconds, so 120 means 2'.
            var spread = consts.Max() - consts.Min();
            if (spread > 120) warn?.Invoke($"Hằng số con quay trên các cạnh hiệu chuẩn chênh nhau {spread:0}\" (> 2') — kiểm tra lại số đọc hiệu chuẩn.");
        }
        // This warns only when plain gyro observations need a constant and no calibration line
        // supplied one.
        if (consts.Count == 0 && azList.Any(a => a.Kind == AzimuthKind.Gyro))
            warn?.Invoke($"Không có cạnh hiệu chuẩn con quay — dùng hằng số máy nhập tay {proj.GyroConstantSec:0.0}\".");
        // The mean of the calibration constants wins; the manual project value is used only when
        // there are none.
        return consts.Count > 0 ? consts.Average() : proj.GyroConstantSec;
    }

    /// <summary>
    /// Returns the filled result, or throws ArgumentException for blank or duplicate point names,
    /// non-positive distances, no fixed points, an unorientable network, an unsolvable normal
    /// matrix or non-convergence. heights adds point heights for per-line reduction but never
    /// overrides H stored on project points.
    /// </summary>
    public static PlanResult Run(AdjProject proj, CoordSystem? cs = null, IReadOnlyDictionary<string, double>? heights = null)
    {
        // MBeta is the a-priori standard deviation that every weight is scaled to (P =
        // Sigma0²/σ²).
        var result = new PlanResult { Sigma0 = proj.MBeta };
        cs ??= new CoordSystem();

        var names = new Dictionary<string, string>();                     // KEY → tên hiển thị gốc
        // The first trimmed spelling seen for a key becomes its display name. Later spellings that
        // differ only in case map to the same key.
        string K(string n) { var key = n.Trim().ToUpperInvariant(); names.TryAdd(key, n.Trim()); return key; }
        var fixedPts = new Dictionary<string, NE>();
        // Only points flagged KnownPlan with a non-blank name become fixed; their N and E are read
        // with ! and so must be set.
        foreach (var p in proj.Points.Where(p => p.KnownPlan && p.Name.Trim().Length > 0))
            fixedPts[K(p.Name)] = new(p.N!.Value, p.E!.Value);
        // The centroid is the fallback position for convergence when a gyro station has no
        // coordinates yet.
        var center = fixedPts.Count > 0
            ? new NE(fixedPts.Values.Average(v => v.N), fixedPts.Values.Average(v => v.E))
            : new NE(0, 0);

        // ----- trị đo (góc/hướng/phương vị ở độ, cạnh m) -----
        var obs = new List<Ob>();
        // Off observations are skipped everywhere. Angle rows store back, station and fore in
        // P1..P3.
        foreach (var a in proj.Angles.Where(a => !a.Off))
            obs.Add(new(ObsKind.Angle, K(a.Back), K(a.At), K(a.Fore), proj.LeftAngle(a), proj.MBeta,
                a.Back.Trim() + " – " + a.At.Trim() + " – " + a.Fore.Trim()));
        // cạnh: hiệu chỉnh hằng số gương / khí quyển trước; khi rút theo từng cạnh (PerLine) hệ số
        // rút nhân lại trong Recompute. distRaw giữ trị đã hiệu chỉnh theo đúng thứ tự cạnh trong obs.
        var distRaw = new List<(DistObs D, double Raw)>();
        foreach (var d in proj.Distances.Where(d => !d.Off))
        {
            // With ReduceMode.None the corrected length is scaled by GridFactor at once. Otherwise
            // it enters unscaled, and PerLine later replaces it with raw × LineScale inside
            // Recompute.
            double raw = CorrectDistance(proj, d.Dist), reduced = proj.Reduce == ReduceMode.None ? raw * proj.GridFactor : raw;
            distRaw.Add((d, raw));
            // Sigma 0 is never used for distances, because SigmaOf derives their precision from
            // DistA, DistPpm and centring.
            obs.Add(new(ObsKind.Distance, K(d.From), K(d.To), "", reduced, 0, d.From.Trim() + " – " + d.To.Trim()));
        }
        var azList = proj.Azimuths.Where(a => !a.Off).ToList();
        // The azimuth rows fill obs[azStart .. azStart + azList.Count) in azList order. ApplyGyro
        // and the GridAzimuths output rely on that index mapping.
        int azStart = obs.Count;
        foreach (var az in azList)
            obs.Add(new(ObsKind.Azimuth, K(az.From), K(az.To), "", Angle.Norm360(az.Deg), proj.MAzimuth,
                az.From.Trim() + " → " + az.To.Trim() + (az.Kind == AzimuthKind.Gyro ? " (con quay)" : az.Kind == AzimuthKind.GyroCalibration ? " (hiệu chuẩn)" : "")));

        // hướng: mỗi nhóm (trạm đo + nhóm) có một ẩn định hướng riêng; lưu chỉ số dòng của từng nhóm.
        var dirGroups = new List<(string At, List<int> Rows)>();
        // A direction is half an angle, so without MDirection its sigma is MBeta/√2. Example:
        // MBeta 5" gives 3.54".
        var coordSigma = proj.MDirection > 0 ? proj.MDirection : proj.MBeta / Math.Sqrt(2);
        // Each (station, set label) pair gets its own orientation unknown, so two sets at one
        // station are oriented separately.
        foreach (var grp in proj.Directions.Where(d => !d.Off).GroupBy(d => (At: K(d.At), Set: d.Set.Trim())))
        {
            var rows = new List<int>();
            foreach (var d in grp)
            {
                rows.Add(obs.Count);
                // The group index passed is dirGroups.Count before the Add below, which is the
                // index this set will receive.
                obs.Add(new(ObsKind.Direction, grp.Key.At, K(d.To), "", Angle.Norm360(d.Deg), coordSigma,
                    d.At.Trim() + " → " + d.To.Trim() + " (nhóm " + grp.Key.Set + ")", dirGroups.Count));
            }
            dirGroups.Add((grp.Key.At, rows));
        }
        result.DirectionSets = dirGroups.Count;

        if (obs.Count == 0) throw new ArgumentException("Chưa có trị đo mặt bằng (góc, hướng, cạnh, phương vị).");
        // Angles need three point names; every other kind needs two.
        foreach (var o in obs.Where(o => o.P1.Length == 0 || o.P2.Length == 0 || (o.Kind == ObsKind.Angle && o.P3.Length == 0)))
            throw new ArgumentException($"Trị đo \"{o.Label}\" thiếu tên điểm.");
        foreach (var o in obs.Where(o => o.Kind == ObsKind.Distance && o.Value <= 0))
            throw new ArgumentException($"Cạnh {o.Label} không hợp lệ ({o.Value:0.###} m).");
        foreach (var o in obs.Where(o => o.P1 == o.P2 || (o.Kind == ObsKind.Angle && (o.P2 == o.P3 || o.P1 == o.P3))))
            throw new ArgumentException($"Trị đo {o.Label}: hai điểm trùng tên.");
        if (fixedPts.Count == 0) throw new ArgumentException("Chưa có điểm gốc toạ độ (điểm có X, Y).");
        // A lone direction only fixes its own orientation unknown, so it adds no redundancy.
        foreach (var g in dirGroups.Where(g => g.Rows.Count < 2))
            result.Warnings.Add($"Nhóm hướng tại {names[g.At]} chỉ có 1 hướng — không đóng góp gì (cần ≥ 2 hướng).");

        // ----- con quay: quy số đọc về phương vị lưới, hội tụ kinh tuyến tạm tính tại điểm gốc
        // hoặc trọng tâm các điểm gốc -----
        ApplyGyro(proj, cs, azList, obs, azStart, fixedPts, p => fixedPts.TryGetValue(p, out var v) ? v : center, result, K, record: false);

        var all = obs.SelectMany(o => new[] { o.P1, o.P2, o.P3 }).Where(n => n.Length > 0).Distinct().ToList();
        // Natural ordering by display name fixes the column layout: unknown point k uses column 2k
        // for N and 2k+1 for E.
        var unknown = all.Where(n => !fixedPts.ContainsKey(n)).OrderBy(n => names[n], NaturalComparer.Instance).ToList();
        // Fixed points that no observation references are dropped, so they never appear in the
        // output.
        foreach (var key in fixedPts.Keys.Where(n => !all.Contains(n)).ToList())
            fixedPts.Remove(key);
        // Two coordinates per unknown point, plus one orientation per direction set.
        result.Unknowns = unknown.Count * 2 + dirGroups.Count(g => g.Rows.Count >= 1);
        result.ObservationCount = obs.Count;
        // With one fixed point and no azimuth, the network can rotate freely about that point.
        if (!obs.Any(o => o.Kind == ObsKind.Azimuth) && fixedPts.Count < 2 && unknown.Count > 0)
            throw new ArgumentException("Lưới chỉ có 1 điểm gốc và không có phương vị gốc — không định hướng được. Thêm điểm gốc thứ hai hoặc một phương vị (con quay).");

        // ----- toạ độ gần đúng: hướng trong nhóm đổi thành góc giữa các hướng liên tiếp (thêm góc
        // khép khi nhóm có hơn 2 hướng) -----
        var approxObs = new List<Ob>(obs.Where(o => o.Kind != ObsKind.Direction));
        // Directions become angles between consecutive rays, plus a closing angle when a set has
        // more than two. Example: 0°, 90°, 200° give 90°, 110° and the closing 160°.
        foreach (var (at, rows) in dirGroups)
        {
            var dirs = rows.Select(i => obs[i]).ToList();
            for (int i = 0; i + 1 < dirs.Count; i++)
                approxObs.Add(new(ObsKind.Angle, dirs[i].P2, at, dirs[i + 1].P2, Angle.Norm360(dirs[i + 1].Value - dirs[i].Value), coordSigma, ""));
            if (dirs.Count > 2)
                approxObs.Add(new(ObsKind.Angle, dirs[dirs.Count - 1].P2, at, dirs[0].P2, Angle.Norm360(dirs[0].Value - dirs[dirs.Count - 1].Value), coordSigma, ""));
        }
        // Mask 0 takes the right side at every tie. ambiguous counts the tie-broken intersections,
        // and missing names the first point left unplaced.
        var first = Approx(fixedPts, approxObs, 0, out int ambiguous, out string? missing);
        if (first is null)
            throw new ArgumentException($"Không tính được toạ độ gần đúng của điểm {names[missing!]} — lưới thiếu trị đo để xác định điểm này (kiểm tra tên điểm, góc, cạnh).");

        var heightOf = new Dictionary<string, double>();
        foreach (var p in proj.Points.Where(p => p.H.HasValue))
            heightOf[K(p.Name)] = p.H!.Value;
        // Uses TryAdd, so heights from project points keep priority.
        if (heights is not null)
            foreach (var (name, h) in heights)
                heightOf.TryAdd(K(name), h);

        // phương vị con quay và hệ số rút cạnh (PerLine) phụ thuộc toạ độ điểm: tính lại theo toạ độ cho trước.
        void Recompute(Dictionary<string, NE> coords)
        {
            // The recording pass rebuilds the gyro table and warnings from the given coordinates.
            ApplyGyro(proj, cs, azList, obs, azStart, fixedPts, p => coords.TryGetValue(p, out var v) ? v : center, result, K, record: true);
            if (proj.Reduce != ReduceMode.PerLine) return;
            // next walks distRaw in step with the distance rows, since both were appended in the
            // same order and none are removed.
            int next = 0;
            for (int i = 0; i < obs.Count; i++)
                if (obs[i].Kind == ObsKind.Distance)
                {
                    double raw = distRaw[next++].Raw;
                    NE a = coords[obs[i].P1], b = coords[obs[i].P2];
                    // Ends without a known height use the project MeanH.
                    double hm = (heightOf.GetValueOrDefault(obs[i].P1, proj.MeanH) + heightOf.GetValueOrDefault(obs[i].P2, proj.MeanH)) / 2;
                    // Rescaling always starts from the raw corrected length, so repeated calls
                    // never compound the factor.
                    obs[i] = obs[i] with { Value = raw * LineScale(cs, a, b, hm) };
                }
        }

        Recompute(first);
        // Centring errors are converted from mm to metres here.
        var ctx = new Ctx(proj.MBeta, proj.CenterInstrumentMm / 1000.0, proj.CenterTargetMm / 1000.0, unknown.Count * 2, proj.DistA, proj.DistPpm);

        // điểm giao hội cạnh chưa rõ phía: thử các tổ hợp trái / phải (tối đa 16), giữ nghiệm có [pvv] nhỏ nhất
        Solution? m = null;
        // At most 16 combinations. Ambiguities past the fourth always see bit 0, which is the
        // right side. Example: ambiguous = 2 gives masks 0..3.
        int tries = 1 << Math.Min(ambiguous, 4);
        for (int mask = 0; mask < tries; mask++)
        {
            // Mask 0 reuses the coordinates already computed.
            var start = mask == 0 ? first : Approx(fixedPts, approxObs, mask, out _, out _);
            if (start is null) continue;
            var sol = Solve(start, unknown, dirGroups, obs, ctx, names);
            // A new solution must be smaller by more than 1e-9, so ties keep the lower mask.
            if (sol is not null && (m is null || sol.Vpv < m.Vpv - 1E-9)) m = sol;
        }
        if (m is null) throw new ArgumentException("Bình sai không hội tụ — kiểm tra lại số liệu (đơn vị góc, góc trái / phải, tên điểm).");
        // With no redundancy, the wrong side would still fit perfectly and could not be detected.
        if (ambiguous > 0 && result.Redundancy <= 0)
            result.Warnings.Add("Có điểm chỉ xác định bằng giao hội cạnh mà không có trị đo kiểm tra — vị trí (bên trái / phải) có thể nhầm.");

        // tính lại phương vị con quay / cạnh rút theo toạ độ đã bình sai rồi bình sai lại một lần.
        if (azList.Any(a => a.Kind != AzimuthKind.Grid) || proj.Reduce == ReduceMode.PerLine)
        {
            // ApplyGyro appends when recording, so both lists are emptied before the rerun.
            result.Gyro.Clear();
            result.GyroRepeats.Clear();
            Recompute(m.Coords);
            // This restarts from the adjusted coordinates and orientations; if that solve fails,
            // the earlier solution stays.
            m = Solve(m.Coords, unknown, dirGroups, obs, ctx, names, m.Orient) ?? m;
        }
        // The reported reduced distance keeps the original record, with Dist replaced by the value
        // actually adjusted.
        int di = 0;
        for (int i = 0; i < obs.Count; i++)
            if (obs[i].Kind == ObsKind.Distance)
                result.ReducedDistances.Add(distRaw[di++].D with { Dist = obs[i].Value });
        // Every azimuth is reported as a grid azimuth, using the value fed into the adjustment.
        for (int i = 0; i < azList.Count; i++)
            result.GridAzimuths.Add(azList[i] with { Deg = obs[azStart + i].Value, Kind = AzimuthKind.Grid });

        Fill(result, m, fixedPts, unknown, obs, ctx, names);
        return result;
    }

    /// <summary>Quy phương vị con quay (và cạnh hiệu chuẩn) về phương vị lưới: số đọc + hằng số
    /// con quay + hội tụ kinh tuyến tại điểm đứng. Khi ghi kết quả: bảng con quay, cảnh báo và
    /// chênh lệch giữa các lần đo con quay lặp trên cùng cạnh (cùng chiều hoặc ngược chiều).</summary>
    private static void ApplyGyro(AdjProject proj, CoordSystem cs, List<AzimuthObs> azList, List<Ob> obs,
        int azStart, Dictionary<string, NE> fixedPts, Func<string, NE> pos, PlanResult res,
        Func<string, string> K, bool record)
    {
        // Nothing happens when every azimuth is already a grid azimuth.
        if (!azList.Any(a => a.Kind != AzimuthKind.Grid)) return;
        // Warnings are raised only on the recording pass and are de-duplicated, because the
        // recording pass can run twice.
        double constSec = GyroConstantSec(proj, cs, azList, fixedPts, K, record ? (string msg) => { if (!res.Warnings.Contains(msg)) res.Warnings.Add(msg); } : null);
        if (record) res.GyroConstant = constSec;
        // phương vị con quay đã quy về lưới theo cạnh — chỉ dùng để so các lần đo lặp, không tham gia bình sai.
        List<(string A, string B, double G)> gyroDead = [];
        for (int i = 0; i < azList.Count; i++)
        {
            var az = azList[i];
            if (az.Kind == AzimuthKind.Grid) continue;
            string A = K(az.From), B = K(az.To);
            // Convergence is taken at the From point, either at its current coordinates or at the
            // centroid fallback.
            double conv = Convergence(cs, pos(A));
            double corrected = GyroToGrid(az.Deg, constSec, conv);
            // Calibration rows are overwritten as well, so they also enter the adjustment as grid
            // azimuths.
            var o = obs[azStart + i]; obs[azStart + i] = o with { Value = corrected };
            if (record)
            {
                // For calibration rows the misfit is the corrected value minus the fixed-point
                // azimuth, in arcseconds; other rows get null.
                res.Gyro.Add(new GyroLine(az.From.Trim(), az.To.Trim(), az.Kind, az.Deg, conv, corrected,
                    az.Kind == AzimuthKind.GyroCalibration && fixedPts.TryGetValue(A, out var ca) && fixedPts.TryGetValue(B, out var cb)
                        ? Angle.Norm180(corrected - SurveyMath.Azimuth(ca, cb)) * 3600 : null));
                // Only ordinary gyro lines are compared for repeat measurements.
                if (az.Kind == AzimuthKind.Gyro) gyroDead.Add((A, B, corrected));
            }
        }
        if (!record) return;
        // For reversed lines, 180° is removed before comparing. Example: 30°00'10" and 210°00'00"
        // differ by 10".
        for (int i = 0; i < gyroDead.Count; i++)
            for (int j = i + 1; j < gyroDead.Count; j++)
            {
                var (A1, B1, g1) = gyroDead[i]; var (A2, B2, g2) = gyroDead[j];
                double delta;
                if (A1 == A2 && B1 == B2) delta = Angle.Norm180(g1 - g2) * 3600;          // hai lần cùng chiều
                else if (A1 == B2 && B1 == A2) delta = Angle.Norm180(g1 - g2 - 180) * 3600; // hai lần đi ngược lại
                else continue;
                res.GyroRepeats.Add((A1 + " – " + B1, delta));
            }
    }

    /// <summary>
    /// For angles, P1/P2/P3 are back/station/fore; for other kinds they are from/to. Value is in
    /// degrees or metres, Sigma in arcseconds, and Group is the direction-set index or −1.
    /// </summary>
    private sealed record Ob(ObsKind Kind, string P1, string P2, string P3, double Value, double Sigma, string Label, int Group = -1);
    /// <summary>
    /// CenterI and CenterT are in metres. CoordUnknowns is the first orientation column.
    /// </summary>
    private sealed record Ctx(double Sigma0, double CenterI, double CenterT, int CoordUnknowns, double DistA, double DistPpm);

    // ----- bình sai gián tiếp (tham số), lặp Gauss-Newton -----

    private sealed class Solution
    {
        public required Dictionary<string, NE> Coords { get; init; }
        /// <summary>
        /// Holds one orientation per direction set, in degrees.
        /// </summary>
        public required double[] Orient { get; init; }
        /// <summary>
        /// The inverse normal matrix, in mm and arcsecond units, with the column layout used by
        /// Linearize.
        /// </summary>
        public required double[,] Qxx { get; init; }
        public required double Vpv { get; init; }
        public required int Iterations { get; init; }
    }
    /// <summary>
    /// A holds sparse column→coefficient pairs, and L is observed minus computed in arcseconds or
    /// mm. P = Sigma0²/Sigma².
    /// </summary>
    private sealed record Row(Dictionary<int, double> A, double L, double P, double Sigma);
}
