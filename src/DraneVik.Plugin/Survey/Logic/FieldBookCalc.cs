/*
 * Reduces each station's raw readings into directions, zenith angles, horizontal distances and
 * height differences, checks them against the FieldTolerance limits, then orients every station
 * and places its detail points. Run makes one pass per station: SplitSets numbers the sets from
 * the repeated opening sightings, the per-target loop reduces face-left/face-right pairs against
 * those set offsets, and SetChecks scores the raw readings. After all stations, reciprocal
 * sightings are compared, and Orient chooses each station's orientation from a merged coordinate
 * lookup. ToProject is called separately with Run's result to turn the reduced shots into
 * adjustment observations and known points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Rút gọn sổ đo theo TCVN 10673:2015: đọc thuận – đọc đảo gộp thành hướng quy về "0"
/// (Bảng 11), tính cạnh ngang / chênh cao, định hướng trạm, toạ độ điểm chi tiết
/// và dựng dự án bình sai. Ngưỡng nghiệm thu lấy từ Bảng 7, số lần đo tối thiểu từ Bảng 6.
/// </summary>
public static class FieldBookCalc
{
    const string Clause7 = "TCVN 10673:2015 Bảng 7";

    /// <param name="known">Toạ độ/cao điểm tra cứu từ file (tên → N,E,H) để định hướng trạm sang sau.</param>
    public static FieldBookResult Run(FieldBook fb,
        IReadOnlyDictionary<string, (double? N, double? E, double? H)>? known = null,
        FieldTolerance? tol = null)
    {
        // A null tolerance set falls back to a default FieldTolerance, so every later check has
        // limits to compare against.
        tol ??= new FieldTolerance();
        var res = new FieldBookResult();
        // Merge order decides which coordinates win: file points first, then the caller's known
        // points overwrite them. Station coordinates only fill names that are still missing.
        // Lookups ignore case.
        var pts = new Dictionary<string, (double? N, double? E, double? H)>(StringComparer.OrdinalIgnoreCase);
        foreach (var (k, v) in fb.Points) pts[k] = v;
        if (known != null) foreach (var (k, v) in known) pts[k] = v;
        foreach (var s in fb.Stations.Where(s => s.N != null && s.E != null))
            if (!pts.ContainsKey(s.Name)) pts[s.Name] = (s.N, s.E, s.H);

        double refrK = fb.RefractionK; // hệ số khúc xạ của sổ
        for (int setup = 0; setup < fb.Stations.Count; setup++)
        {
            var st = fb.Stations[setup];
            // Shots marked Off and shots with a blank target take no part in reduction, set
            // splitting or SetChecks.
            var shots = st.Shots.Where(s => !s.Off && s.Target.Trim().Length > 0).ToList();
            var byTarget = shots
                .GroupBy(s => s.Target.Trim(), StringComparer.OrdinalIgnoreCase).ToList();

            // ==== Góc: tách lần đo và rút gọn hướng quy về "0" (Bảng 11) ====
            var twoCs = new List<double>();   // 2C từng cặp thuận – đảo của trạm
            // setOf maps each shot to its set index. collims holds each set's opening-reading
            // offset from set 0, in degrees. It always has at least one entry, so the Average
            // below never runs on an empty list.
            var (setOf, collims) = SplitSets(shots);
            var meanCollim = collims.Average();
            foreach (var g in byTarget)
            {
                var list = g.ToList();
                var d2c = new List<double>();   // rút gọn: hướng đã trừ 2C/2 (Hz-based)
                var ds = new List<double>();    // rút gọn: thiên đỉnh đã trừ i (V-based)
                double? twoC = null, iSec = null;
                // Shots that SplitSets did not number go to set 0. Sets are processed in index
                // order, so the last pair processed leaves its values in twoC and iSec.
                foreach (var set in list.Where(s => s.Hz != null)
                                        .GroupBy(s => setOf.TryGetValue(s, out var q) ? q : 0)
                                        .OrderBy(x => x.Key))
                {
                    // Each set's readings are shifted by that set's opening offset, which brings
                    // every set into the frame of set 0 before the sets are averaged.
                    double cs = collims[set.Key];
                    var F = set.Where(s => !s.FaceTwo).ToList();
                    var C = set.Where(s => s.FaceTwo).ToList();
                    // Face-left and face-right readings of one target within a set are paired by
                    // order of appearance. Any unpaired reading is still reduced on its own,
                    // without a 2C or index correction.
                    for (int i = 0; i < Math.Max(F.Count, C.Count); i++)
                    {
                        if (i < F.Count && i < C.Count)
                        {
                            // 2C is in arc seconds, from F − (C − 180) wrapped to ±180°. Example:
                            // F = 10°00'10" and C = 190°00'00" give 2C = 10". The direction then
                            // becomes F − 5" − cs, the mean of the two faces.
                            double c2 = Angle.Norm180(F[i].Hz!.Value - (C[i].Hz!.Value - 180)) * 3600;     // 2C cặp
                            twoCs.Add(c2);
                            twoC = c2;
                            d2c.Add(Angle.Norm360(F[i].Hz!.Value - c2 / 7200.0 - cs));
                            if (F[i].V != null && C[i].V != null)
                            {
                                // Example of the index error: V = 88°00'00" on face left and
                                // 272°00'20" on face right give i = 10". The reduced zenith is
                                // then 87°59'50".
                                var v = (F[i].V!.Value + C[i].V!.Value - 360) / 2;       // i = (thuận + đảo − 360)/2
                                iSec = v * 3600;
                                ds.Add(F[i].V!.Value - v);
                            }
                        }
                        else if (i < F.Count)
                        {
                            d2c.Add(Angle.Norm360(F[i].Hz!.Value - cs));
                            if (F[i].V != null) ds.Add(F[i].V!.Value);
                        }
                        else
                        {
                            // A face-right reading on its own is brought to face left by
                            // subtracting 180° for Hz. The zenith is taken as 360° − V.
                            d2c.Add(Angle.Norm360(C[i].Hz!.Value - 180 - cs));
                            if (C[i].V != null) ds.Add(360 - C[i].V!.Value);
                        }
                    }
                }
                // Cạnh: trung bình các lần đo
                var dists = list.Where(s => s.SD is > 0).Select(s => s.SD!.Value).ToList();
                var hds = list.Where(s => s.HD is > 0).Select(s => s.HD!.Value).ToList();
                var dhs = list.Where(s => s.DH != null).Select(s => s.DH!.Value).ToList();
                // Spread of the repeated slope distances, converted to mm. A check is added only
                // when the spread exceeds the limit, so it is always recorded as failed.
                if (dists.Count > 1 && (dists.Max() - dists.Min()) * 1000 > tol.DistRepeatMm)
                    res.Checks.Add(new ToleranceCheck($"Trạm {st.Name} → {g.Key}: chênh các lần đo cạnh",
                        $"{(dists.Max() - dists.Min()) * 1000:0.0} mm", $"≤ {tol.DistRepeatMm:0} mm (2a)", false,
                        "TCVN 10673:2015 4.2.1.15"));
                // The circular mean keeps readings near 0°/360° from averaging to 180°. Adding
                // meanCollim back puts the result in the frame of the average opening reading
                // instead of set 0's.
                double? hz = d2c.Count > 0 ? Angle.Norm360(CircMean(d2c) + meanCollim) : null;
                double? zen = ds.Count > 0 ? ds.Average() : null;
                double? dist = dists.Count > 0 ? dists.Average() : null;
                // Cao gương: giá trị đầu tiên có ghi
                double? tShot = list.Select(s => s.TH).FirstOrDefault(t => t != null);
                // Cạnh ngang và chênh cao từ cạnh nghiêng + thiên đỉnh (hiệu chỉnh cong đất – khúc xạ);
                // không có thì lấy cạnh ngang / chênh cao ghi trong sổ.
                double? hd = null, dh = null;
                if (dist != null && zen != null)
                {
                    // With a slope distance and a zenith, the horizontal distance is SD·sin z and
                    // the vertical component is SD·cos z.
                    hd = dist.Value * Math.Sin(Angle.ToRad(zen.Value));
                    var vert = dist.Value * Math.Cos(Angle.ToRad(zen.Value));
                    // Adds the combined curvature and refraction term (1 − k)·hd²/12 742 000.
                    // Example: hd = 1000 m and k = 0.13 give 0.87·10⁶/12 742 000 ≈ 0.068 m.
                    dh = vert + (1 - refrK) * hd.Value * hd.Value / 12_742_000.0;
                }
                else if (hds.Count > 0)
                {
                    // Used only when slope distance or zenith is missing. The book's own HD and DH
                    // are averaged. DH may stay null even when HD exists.
                    hd = hds.Average();
                    dh = dhs.Count > 0 ? dhs.Average() : null;
                }
                // Turns the instrument-to-prism difference into ground-to-ground by adding HI and
                // subtracting the target height. A missing one counts as 0. HeightsKnown, the last
                // argument below, records whether both were actually present.
                if (dh != null && (st.HI != null || tShot != null))
                    dh = dh.Value + (st.HI ?? 0) - (tShot ?? 0);
                // A target counts as a backsight if any shot says so or if its name matches the
                // station's backsight. Otherwise it is a foresight if any shot is one, and
                // otherwise a side shot.
                var kind = list.Any(s => s.Kind == ShotKind.Backsight) || g.Key.Equals(st.Backsight, StringComparison.OrdinalIgnoreCase)
                    ? ShotKind.Backsight
                    : list.Any(s => s.Kind == ShotKind.Foresight) ? ShotKind.Foresight : ShotKind.Side;
                res.Reduced.Add(new ReducedShot(st.Name, g.Key, kind, hz, zen, dist, hd,
                    dh, st.HI, tShot, list.Count, twoC, iSec, list[0].Code, setup, st.HI != null && tShot != null));
            }
            // The 2C range uses every face-left/face-right pair at the station, across all targets
            // and sets. It needs at least two pairs.
            if (twoCs.Count >= 2)
            {
                var rng = twoCs.Max() - twoCs.Min();
                res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: dao động 2C",
                    $"{rng:0.0}\"", $"≤ {tol.TwoCRangeSec:0}\"", rng <= tol.TwoCRangeSec, Clause7 + " mục 3"));
            }

            // Bảng 7 trên giá trị đã rút gọn
            SetChecks(st, shots, tol, res);
        }

        var red = res.Reduced;
        // Đo đi – về của cùng một cạnh
        foreach (var r in red.Where(r => r.HD != null))
        {
            // Looks for the reverse sighting of the same line, measured from the target's setup
            // back to this station.
            var back = red.FirstOrDefault(x => x.HD != null
                && x.Station.Equals(r.Target, StringComparison.OrdinalIgnoreCase)
                && x.Target.Equals(r.Station, StringComparison.OrdinalIgnoreCase));
            if (back == null) continue;
            // Each reciprocal pair is found twice, once from each end. Only the end whose
            // upper-cased station name sorts first reports, so a line gets one check.
            if (string.CompareOrdinal(r.Station.ToUpperInvariant(), r.Target.ToUpperInvariant()) > 0)
                continue; // chỉ ghi 1 lần mỗi cạnh
            var dd = (r.HD!.Value - back.HD!.Value) * 1000;
            res.Checks.Add(new ToleranceCheck($"Cạnh {r.Station} – {r.Target}: đo đi – về",
                $"{dd:0.0} mm", $"≤ {tol.DistRepeatMm:0} mm", Math.Abs(dd) <= tol.DistRepeatMm,
                "TCVN 10673:2015 4.2.1.15"));
            if (r.Dh != null && back.Dh != null && r.HeightsKnown && back.HeightsKnown)
            {
                // The limit is TrigCmPerM·l in cm, times 10 for mm. Example: TrigCmPerM = 0.04 and
                // HD = 250 m give 100 mm.
                var allow = tol.TrigCmPerM * r.HD!.Value * 10; // 0,04·l cm = l·m → cm
                // The forward and backward height differences have opposite signs, so their sum is
                // the misclosure. Example: +1.234 m and −1.228 m give 6 mm.
                var dh = (r.Dh.Value + back.Dh.Value) * 1000;
                res.Checks.Add(new ToleranceCheck($"Chênh cao {r.Station} – {r.Target}: đo đi – về",
                    $"{dh:0.0} mm", $"≤ {allow:0.0} mm (0,04·l cm)", Math.Abs(dh) <= allow,
                    "TCVN 10673:2015 5.1.3.8"));
            }
        }

        // Chi tiết: hướng từ trạm đã định hướng + cạnh ngang → toạ độ điểm
        for (int setup = 0; setup < fb.Stations.Count; setup++)
        {
            var st = fb.Stations[setup];
            // Orient sees only this setup's reduced shots, so a station occupied twice is oriented
            // once per setup.
            var orient = Orient(st, red.Where(r => r.Setup == setup).ToList(), pts);
            res.Orientations.Add(orient);
            // Without a station position or an orientation angle, none of this setup's details can
            // be placed. The reason is logged as a warning, and the loop moves to the next setup.
            if (orient.Pos == null || orient.Omega == null)
            { res.Warnings.Add($"Trạm {st.Name}: {(orient.Pos == null ? "chưa có toạ độ trạm" : "chưa định hướng được")} — không tính được toạ độ điểm chi tiết."); continue; }
            var om = orient.Omega.Value;
            // Backsights are excluded because they serve for orientation and are not output as
            // detail points.
            foreach (var r in red.Where(r => r.Setup == setup && r.Hz != null
                                             && r.HD != null && r.Kind != ShotKind.Backsight))
            {
                // Grid azimuth = reduced Hz + ω. The point is projected from the station position
                // by the horizontal distance.
                var p2 = SurveyMath.Forward(orient.Pos.Value, r.Hz!.Value + om, r.HD!.Value);
                double? h = orient.H != null && r.Dh != null ? orient.H.Value + r.Dh.Value : null;

                // So với toạ độ cùng tên ghi trong tệp (nếu có)
                var filePt = st.Shots.FirstOrDefault(s => s.Target.Equals(r.Target, StringComparison.OrdinalIgnoreCase)
                    && s.FileN != null && s.FileE != null);
                // The difference to a same-named file coordinate is in mm. It is computed only
                // when the station has its own N coordinate.
                double? dm = filePt == null || st.N == null ? null
                    : SurveyMath.Distance(p2, new NE(filePt.FileN!.Value, filePt.FileE!.Value)) * 1000.0;
                res.Details.Add(new DetailPoint(r.Target, st.Name, p2.N, p2.E, h, r.Code, dm, setup, r.HeightsKnown));
            }
        }

        // Any detail point more than 1 m from its same-named file coordinate is listed in the
        // warning. The list shows at most 10 distinct names, followed by an ellipsis if there are
        // more.
        var differs = res.Details.Where(d => d.DiffFileMm is > 1000).ToList();
        if (differs.Count > 0)
            res.Warnings.Add($"{differs.Count} điểm lệch trên 1 m so với toạ độ cùng tên đã có trong tệp — nhiều khả năng trùng tên với điểm khác " +
                             $"(vd trạm đặt sau), kiểm lại tên: {string.Join(", ", differs.Select(d => d.Name).Distinct().Take(10))}" +
                             (differs.Select(d => d.Name).Distinct().Count() > 10 ? "…" : "") + ".");
        return res;
    }

    /// <summary>
    /// Averages unit vectors rather than raw degrees, so 359.99° and 0.01° give 0°. An empty
    /// sequence yields atan2(0, 0) = 0, which is 0°.
    /// </summary>
    static double CircMean(IEnumerable<double> deg)
    {
        double s = 0, c = 0;
        foreach (var d in deg) { c += Math.Cos(Angle.ToRad(d)); s += Math.Sin(Angle.ToRad(d)); }
        return Angle.Norm360(Angle.ToDeg(Math.Atan2(s, c)));
    }

    /// <summary>
    /// Tách lần đo theo các lần ngắm về hướng mở đầu ở mặt vào đầu tiên: trả về số thứ tự
    /// lần đo của từng lần ngắm và độ lệch hướng mở đầu của mỗi lần so với lần đầu.
    /// </summary>
    internal static (Dictionary<Shot, int> setOf, List<double> collims) SplitSets(List<Shot> shots)
    {
        var setOf = new Dictionary<Shot, int>();
        var means = new List<double>();
        // With no Hz readings at all, every shot stays unmapped and a single zero offset is
        // returned, so callers still find set 0.
        var withHz = shots.Where(s => s.Hz != null).ToList();
        if (withHz.Count == 0) return (setOf, new List<double> { 0 });

        var first = withHz[0].Target.Trim();
        var leadFace = withHz[0].FaceTwo;
        // Sets are detected only on the face of the first Hz reading.
        var seq = withHz.Where(s => s.FaceTwo == leadFace).ToList(); // dải vào một mặt
        bool IsFirst(int i) => i >= 0 && i < seq.Count && seq[i].Target.Trim().Equals(first, StringComparison.OrdinalIgnoreCase);
        // An opening-target reading starts a set when it is the first reading, when it directly
        // follows another opening reading, or when a non-opening reading follows it. Example: A B
        // C A A B C A marks positions 0 and 4; positions 3 and 7 are closures.
        var closings = new HashSet<Shot>(seq.Where((s, i) => IsFirst(i) &&
            (i <= 0 || IsFirst(i - 1) || (i != seq.Count - 1 && !IsFirst(i + 1))))); // đánh dấu mở đầu mỗi lần đo

        int set = -1;
        // cum stays at the first opening reading, so every offset is measured from set 0 and not
        // from the previous set.
        double cum = withHz[0].Hz!.Value;
        // Walks all shots, both faces, in file order. A shot belongs to the most recently started
        // set, and shots before the first start get set 0.
        foreach (var s in shots)
        {
            if (closings.Contains(s)) { set++; means.Add(set == 0 ? 0 : Angle.Norm180(s.Hz!.Value - cum)); }
            setOf[s] = Math.Max(set, 0);
        }
        if (means.Count == 0) means.Add(0);
        return (setOf, means);
    }

    /// <summary>Bảng 7 trên dữ liệu đã rút gọn: góc (thuận–đảo cùng hướng), chênh giữa các lần đo.</summary>
    static void SetChecks(Station st, List<Shot> shots, FieldTolerance tol, FieldBookResult res)
    {
        var withHz = shots.Where(s => s.Hz != null).ToList();
        // Fewer than three Hz readings cannot form a closure or a comparison, so no Table 7 check
        // is added.
        if (withHz.Count < 3) return;
        var first = withHz[0].Target;

        // Khép góc: lần ngắm cuối cùng về hướng mở đầu (cùng mặt)
        for (int i = 1; i < withHz.Count; i++)
        {
            // The closure is the first later reading of the opening target, on the same face, at
            // index 2 or later. Only that one is checked.
            if (withHz[i].Target.Equals(first, StringComparison.OrdinalIgnoreCase)
                && withHz[i].FaceTwo == withHz[0].FaceTwo && i >= 2)
            {
                var diff = Angle.Norm180(withHz[i].Hz!.Value - withHz[0].Hz!.Value) * 3600;
                res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: khép về hướng mở đầu",
                    $"{diff:0.0}\"", $"≤ {tol.ClosureSec:0}\"", Math.Abs(diff) <= tol.ClosureSec,
                    "TCVN 10673:2015 Bảng 7 mục 4"));
                break;
            }
        }

        var targets = withHz.Select(s => s.Target).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        if (targets.Count < 2) return; // 1 hướng: không có gì để so

        // comp: target → [(mặt đảo, hướng quy về hướng mở đầu)] mọi lần rút gọn được
        var comp = new Dictionary<string, List<(bool face2, double deg)>>(StringComparer.OrdinalIgnoreCase);
        foreach (var face2 in new[] { false, true })
        {
            // Each face is reduced on its own. Its k-th reading of every target is paired with its
            // k-th kept reading of the opening target.
            var seq = withHz.Where(s => s.FaceTwo == face2).ToList();
            bool IsFirst(int i) => i >= 0 && i < seq.Count && seq[i].Target.Equals(first, StringComparison.OrdinalIgnoreCase);
            // Lần ngắm khép về hướng mở đầu ở cuối một lần đo
            bool Closing(int i) => IsFirst(i) && (i == seq.Count - 1 || IsFirst(i + 1));
            var occ = seq.GroupBy(s => s.Target, StringComparer.OrdinalIgnoreCase)
                         .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
            // Hướng mở đầu có nhiều lần ngắm hơn các hướng khác: bỏ các lần khép nếu còn đủ
            if (occ.ContainsKey(first))
            {
                // minRaw is the smallest reading count among the other targets. It is 0 when only
                // the opening target was read on this face, which adds no comparisons.
                var minRaw = occ.Where(kv => !kv.Key.Equals(first, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Value.Count).DefaultIfEmpty(0).Min();
                var listed = occ[first];
                if (listed.Count > minRaw)
                {
                    // Closure readings of the opening target are dropped only if enough readings
                    // remain to match minRaw. Otherwise the original list is kept.
                    var closings = new HashSet<Shot>(seq.Where((s, i) => IsFirst(i) && i > 0 && !IsFirst(i - 1) && Closing(i)));
                    var cleared = listed.Where(s => !closings.Contains(s)).ToList();
                    if (cleared.Count >= minRaw) listed = cleared;
                }
                var n = Math.Min(minRaw, listed.Count);
                for (int k = 0; k < n; k++)
                    foreach (var t in targets.Where(t => occ.ContainsKey(t) && !t.Equals(first, StringComparison.OrdinalIgnoreCase)))
                        (comp.TryGetValue(t, out var l) ? l : comp[t] = new()).Add((face2,
                            Angle.Norm360(occ[t][k].Hz!.Value - listed[k].Hz!.Value)));
            }
        }

        double maxDiff = 0, maxSetDiff = 0;
        bool any = false, anySet = false;
        int flagged = 0, minSets = int.MaxValue;
        foreach (var (t, list) in comp)
        {
            var withF1 = list.Where(x => !x.face2).Select(x => x.deg).ToList();
            var withF2 = list.Where(x => x.face2).Select(x => x.deg).ToList();
            // For one target, the set count is the smaller of the face counts when both faces
            // exist, and otherwise the count of the one face present. The station uses the minimum
            // over all targets.
            minSets = Math.Min(minSets, withF1.Count > 0 && withF2.Count > 0 ? Math.Min(withF1.Count, withF2.Count)
                                                                            : Math.Max(withF1.Count, withF2.Count));
            // Hạn sai chênh giữa nửa lần đo (thuận–đảo)
            double setDiff = 0, tMeanSpread = 0;
            // Face-left and face-right reduced directions of the same set are compared after
            // wrapping to ±180°, in seconds. The worst set is kept.
            for (int i = 0; i < Math.Min(withF1.Count, withF2.Count); i++)
            { any = true; setDiff = Math.Max(setDiff, Math.Abs(Angle.Norm180(withF1[i] - withF2[i]) * 3600)); }
            // Bảng 7 mục 5: độ lệch giữa các giá trị trung bình của các lần đo
            var means = Enumerable.Range(0, Math.Max(withF1.Count, withF2.Count)).Select(i => i < withF1.Count && i < withF2.Count
                ? CircMean(new[] { withF1[i], withF2[i] }) : i < withF1.Count ? withF1[i] : withF2[i]).ToList();
            if (means.Count > 1)
            {
                anySet = true;
                // Set means are taken relative to the first set's mean before max − min, so a
                // spread across 0°/360° is not inflated.
                tMeanSpread = (means.Max(m => Angle.Norm180(m - means[0])) - means.Min(m => Angle.Norm180(m - means[0]))) * 3600;
            }
            maxDiff = Math.Max(maxDiff, setDiff);
            maxSetDiff = Math.Max(maxSetDiff, tMeanSpread);
            // A direction is flagged if either its half-set difference or its set-to-set spread
            // exceeds its limit.
            if (setDiff > tol.HalfSetSec || tMeanSpread > tol.ReducedDirSec) flagged++;
        }

        if (any) res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: chênh góc giữa nửa lần đo (thuận – đảo)",
            $"{maxDiff:0.0}\"", $"≤ {tol.HalfSetSec:0}\"", maxDiff <= tol.HalfSetSec, Clause7 + " mục 2"));
        if (anySet) res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: chênh hướng quy \"0\" giữa các lần đo",
            $"{maxSetDiff:0.0}\"", $"≤ {tol.ReducedDirSec:0}\"", maxSetDiff <= tol.ReducedDirSec, Clause7 + " mục 1, 5"));
        if (flagged > 0 && comp.Count > 0)
        {
            // Integer test for more than a third without division. Example: 2 of 5 flagged gives 6
            // > 5, so the whole station must be re-measured, while 1 of 5 only asks for those
            // directions.
            bool overThird = flagged * 3 > comp.Count;   // vượt quá 1/3 → đo lại cả trạm
            res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: số hướng vượt Bảng 7",
                $"{flagged}/{comp.Count}", "≤ 1/3 số hướng (vượt → đo lại cả trạm)", !overThird, "TCVN 10673:2015 4.2.1.12"));
            res.Warnings.Add(overThird
                ? $"Trạm {st.Name}: {flagged}/{comp.Count} hướng vượt hạn sai Bảng 7 — quá 1/3, phải đo lại cả trạm (TCVN 4.2.1.12)."
                : $"Trạm {st.Name}: {flagged} hướng vượt hạn sai Bảng 7 — đo lại các hướng này (TCVN 4.2.1.12).");
        }
        // The set-count check runs only when RequiredSets is set and at least one comparison was
        // made.
        if (tol.RequiredSets is { } need && minSets != int.MaxValue && (any || anySet)) res.Checks.Add(new ToleranceCheck($"Trạm {st.Name}: số lần đo góc",
            minSets.ToString(), $"≥ {need}", minSets >= need, "TCVN 10673:2015 Bảng 6"));
    }

    /// <summary>
    /// Định hướng trạm: ưu tiên góc lúc lưu sổ (giữ định hướng) → Hz là phương vị →
    /// phương vị định hướng ghi trong tệp → điểm định hướng đã biết toạ độ →
    /// trung bình các điểm đã biết toạ độ.
    /// </summary>
    static StationOrientation Orient(Station st, List<ReducedShot> red, Dictionary<string, (double? N, double? E, double? H)> pts)
    {
        // The station's own coordinates take precedence over the merged lookup. The height also
        // falls back to the lookup when the station has none.
        var pos = st.N != null && st.E != null
            ? (NE?)new NE(st.N.Value, st.E.Value)
            : pts.TryGetValue(st.Name, out var p) && p.N != null && p.E != null ? new NE(p.N.Value, p.E.Value) : null;
        double? hst = st.H ?? (pts.TryGetValue(st.Name, out var p3) ? p3.H : null);

        if (st.FixedOmega is { } fo)
            return new StationOrientation(st.Name, pos, hst, fo, "giữ định hướng lúc lưu sổ (ω tính từ các điểm đã biết)");

        if (st.HzIsAzimuth)
            return new StationOrientation(st.Name, pos, hst, 0, "số đọc Hz là phương vị (máy đã định hướng)");

        // Phương vị định hướng ghi trong tệp cho hướng ngắm về điểm định hướng
        var bs0 = red.FirstOrDefault(r => r.Kind == ShotKind.Backsight && r.Hz != null);
        // ω = recorded backsight azimuth − reduced Hz of the first backsight with a direction.
        if (bs0 != null && st.BacksightAz is { } baz)
            return new StationOrientation(st.Name, pos, hst, Angle.Norm360(baz - bs0.Hz!.Value),
                $"phương vị định hướng ghi trong tệp ({bs0.Target})");

        // Phương vị tính từ toạ độ trạm tới điểm định hướng trừ số đọc Hz
        if (bs0 != null && pos != null && pts.TryGetValue(bs0.Target, out var bp))
            if (bp.N != null && bp.E != null)
                return new StationOrientation(st.Name, pos, hst,
                    Angle.Norm360(SurveyMath.Azimuth(pos.Value, new NE(bp.N.Value, bp.E.Value)) - bs0.Hz!.Value),
                    $"điểm định hướng {bs0.Target}");

        // The last resort needs the station position. Each known target gives its own ω = azimuth
        // − Hz.
        if (pos != null)
        {
            // chỉ các điểm đã biết đồng thuận (±60″) mới được bình quân
            var oms = red.Where(r => r.Hz != null && r.Target != st.Name && pts.TryGetValue(r.Target, out var t)
                                     && t.N != null && t.E != null)
                         .Select(r => { var t = pts[r.Target]; var to = new NE(t.N!.Value, t.E!.Value);
                                        return (om: SurveyMath.Azimuth(pos.Value, to) - r.Hz!.Value, dist: SurveyMath.Distance(pos.Value, to)); })
                         // bỏ điểm cách trạm không quá 0,5 m
                         .Where(x => x.dist > 0.5).ToList();
            if (oms.Count > 0)
            {
                // For each candidate ω, collects all candidates within 60" of it and keeps the
                // largest group. Outliers then do not pull the circular mean.
                var cluster = oms.Select(c => oms.Where(x => Math.Abs(Angle.Norm180(x.om - c.om)) * 3600 <= 60).ToList())
                                 .MaxBy(g => g.Count)!;
                var omega = CircMean(cluster.Select(x => x.om));
                // spread is the largest deviation within the kept group, in seconds. It is 0 when
                // only one point supports the orientation.
                double spread = cluster.Count > 1 ? cluster.Max(x => Math.Abs(Angle.Norm180(x.om - omega))) * 3600 : 0;
                int discarded = oms.Count - cluster.Count;
                return new StationOrientation(st.Name, pos, hst, omega,
                    $"trung bình {cluster.Count} điểm đã biết toạ độ" + (discarded > 0 ? $" (loại {discarded} điểm lệch)" : ""), spread,
                    ByKnownPoints: true);
            }
        }
        return new StationOrientation(st.Name, pos, hst, null, "chưa định hướng");
    }

    /// <summary>
    /// Dựng dự án bình sai từ sổ + kết quả rút gọn: hướng (Directions), cạnh ngang
    /// (Distances), chênh cao (Heights); cạnh nghiêng 3D (Slopes). Truyền <paramref name="into"/>
    /// để ghép vào dự án đang mở thay vì tạo dự án mới.
    /// </summary>
    public static AdjProject ToProject(FieldBook fb, FieldBookResult r, bool threeD,
        IEnumerable<string>? controlNames = null,
        IReadOnlyDictionary<string, (double? N, double? E, double? H)>? known = null,
        AdjProject? into = null)
    {
        // When into is given, observations and points are appended to that project and its Note is
        // extended. Otherwise a new project is named after the book.
        var project = into
            ?? new AdjProject { Name = Path.GetFileNameWithoutExtension(fb.Name), Note = "Từ sổ đo " + fb.Name };
        var stations = fb.Stations.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Điểm khống chế dùng làm mục tiêu phụ cũng không phải điểm chi tiết cần bình sai lại.
        var ctrl = new HashSet<string>(controlNames ?? [], StringComparer.OrdinalIgnoreCase);

        // Sightings whose target matches their own station name are skipped below. The count of
        // skipped sightings is noted on the project.
        int fwcPoints = r.Reduced.Count(x => FieldBookCalc.FwcPoint(x));
        if (fwcPoints > 0) project.Note += $" — bỏ {fwcPoints} lần ngắm tới điểm trùng tên với chính trạm máy (kiểm lại tên điểm)";
        var seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int nextSet = 1;
        int noHeightDim = 0;
        // Side shots are kept only when they aim at another station or a control name. Backsights
        // and foresights are always kept.
        foreach (var grp in r.Reduced.Where(x => !FwcPoint(x) &&
            (x.Kind != ShotKind.Side || stations.Contains(x.Target) || ctrl.Contains(x.Target))).GroupBy(x => x.Setup))
        {
            // Set labels run 1, 2, 3… in setup order. Two occupations of one station therefore
            // stay separate direction sets.
            var lan = (nextSet++).ToString(); // mỗi lần đặt máy là một lần đo riêng
            foreach (var x in grp)
            {
                seenNames.Add(x.Station); seenNames.Add(x.Target);
                if (x.Hz is { } hz) project.Directions.Add(new DirectionObs { At = x.Station, Set = lan, To = x.Target, Deg = hz });
                if (!x.HeightsKnown) noHeightDim++;
                // In 3D mode, a shot with both slope distance and zenith becomes a single slope
                // observation. A missing HI or HT enters as 0, and the horizontal distance and
                // height difference for that shot are skipped.
                if (threeD && x.SD is { } sd && x.Zenith is { } z)
                {
                    project.Slopes.Add(new SlopeObs { From = x.Station, To = x.Target, SD = sd, Zenith = z, HI = x.HI ?? 0, HT = x.TH ?? 0 });
                    continue;
                }
                if (x.HD is { } hd)
                    project.Distances.Add(new DistObs { From = x.Station, To = x.Target, Dist = hd });
                // The height observation's length is HD in km, with a floor of 0.001 km so that no
                // weight is based on zero length.
                if (x.HeightsKnown && x.Dh is { } dh && x.HD is { } hd2)        // đủ cao máy / cao gương mới dùng Δh
                    project.Heights.Add(new HeightObs { From = x.Station, To = x.Target, Dh = dh, Length = Math.Max(hd2 / 1000, 0.001) });
            }
        }

        // Toạ độ đã biết: hợp file + danh mục đang tra (RTK, điểm cũ)
        var have = new Dictionary<string, (double? N, double? E, double? H)>(StringComparer.OrdinalIgnoreCase);
        // Unlike Run, station coordinates here overwrite file points, and the caller's known
        // points overwrite both.
        foreach (var (k, v) in fb.Points) have[k] = v;
        foreach (var s in fb.Stations.Where(s => s.N != null && s.E != null)) have[s.Name] = (s.N, s.E, s.H);
        if (known != null) foreach (var (k, v) in known) have[k] = v;
        // Only names used by a kept observation are added, and a name already in the project is
        // not added twice.
        foreach (var n in seenNames.Where(have.ContainsKey).Where(n => !project.Points.Any(x => AdjProject.Same(x.Name, n))))
        {
            var (N, E, H) = have[n];
            project.Points.Add(new AdjPoint { Name = n, N = N, E = E, H = H });
        }

        if (fb.PrismMm is { } pm && Math.Abs(pm) < 100)
            project.Note += $" (hằng số gương trong tệp {pm:0} mm — máy đã cộng, không nhập lại)";
        // noHeightDim counts every kept shot lacking HI or target height. The note differs because
        // 3D mode keeps such shots with 0 heights, while 2D mode drops their height difference.
        if (noHeightDim > 0) project.Note += threeD
            ? $" — {noHeightDim} trị đo thiếu cao máy / cao gương (đang lấy 0): nhập ở thẻ Cạnh nghiêng trước khi bình sai độ cao"
            : $" — bỏ {noHeightDim} chênh cao vì thiếu cao máy / cao gương";
        project.RefractionK = fb.RefractionK;
        return project;
    }

    /// <summary>
    /// Names are trimmed and compared without case, so " s1" aiming at "S1" counts as the station
    /// sighting itself.
    /// </summary>
    internal static bool FwcPoint(ReducedShot x) =>
        // Lần ngắm tới điểm trùng tên với chính trạm máy
        x.Target.Trim().Equals(x.Station.Trim(), StringComparison.OrdinalIgnoreCase);
}
