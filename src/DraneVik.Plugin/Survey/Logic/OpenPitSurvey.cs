/*
 * Computes stake-out elements from an instrument station, lays out blast-hole grids inside a
 * closed boundary and matches them to drilled holes, and turns monitoring epochs into per-point
 * displacements, line strains and settlement checks. Pattern builds candidate grid points and
 * filters them through Inside and DistanceToEdge. Compute sorts the epochs by date and walks each
 * point through them, then calls Strains and merges both results through With; NextInterval turns
 * the worst last-epoch speed into a suggested interval. The sheet builders only format results
 * already computed, so Compute must run before MonitorSheet. Coordinates are in metres and
 * displacements are multiplied by 1000 into millimetres.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Trắc địa mỏ lộ thiên: cắm mốc, bố trí lỗ khoan nổ mìn, quan trắc dịch chuyển (TCVN 10673:2015).</summary>
public static class OpenPitSurvey
{
    public const string T = "TCVN 10673:2015";
    /// <summary>
    /// Epochs closer together than this many days get a NaN velocity and a date-conflict warning
    /// instead of a speed.
    /// </summary>
    public const double MinEpochDays = 0.5;
    /// <summary>
    /// Tilt and strain values are in units of 10⁻³, so 0.5 here means 0.5·10⁻³; reaching this puts
    /// a segment in level 1.
    /// </summary>
    public const double InfluenceTilt = 0.5;
    public const double InfluenceStrain = 0.5;
    /// <summary>
    /// Reaching any of these three danger limits puts a segment in level 2; curvature is in 10⁻³
    /// per metre.
    /// </summary>
    public const double DangerTilt = 4d;
    public const double DangerCurvature = 0.2;
    public const double DangerStrain = 2d;
    /// <summary>
    /// Settlements are in millimetres: the largest line settlement must reach this value before the
    /// end-of-process check runs.
    /// </summary>
    public const double StartSettlement = 15d;
    /// <summary>
    /// Upper cap on the allowed settlement over the last six months, applied together with the 10 %
    /// rule in Strains.
    /// </summary>
    public const double StopSettlementMax = 30d;

    /// <summary>Yếu tố cắm mốc từ trạm máy: phương vị, góc từ hướng định hướng, cạnh bằng và Δh = H − H_trạm − i + v.</summary>
    public static StakeRow Stake(
    NE station, double? hStation, NE backsight,
    string name, NE target, double? h, double hi = 0, double ht = 0, string code = "")
    {
        // The angle from the backsight is the difference of the two azimuths passed through
        // Norm360; for example, a target at 30° with the backsight at 350° gives −320, which
        // Norm360 turns into 40°.
        var azS = SurveyMath.Azimuth(station, target);
        var azB = SurveyMath.Azimuth(station, backsight);
        // Δh exists only when both the target and station heights are known; hi is subtracted and
        // ht is added.
        var dh = h.HasValue && hStation.HasValue
            ? h.Value - hStation.Value - hi + ht
            : (double?)null;
        return new StakeRow(name, target, h,
            azS, Angle.Norm360(azS - azB), SurveyMath.Distance(station, target), dh, code);
    }

    /// <summary>Điểm có nằm trong đa giác biên hay không (quy tắc tia chẵn-lẻ).</summary>
    public static bool Inside(IReadOnlyList<NE> poly, NE p)
    {
        bool z = false;
        // j trails k by one, so the closing edge from the last vertex back to the first is also
        // tested, and the vertex list need not repeat its first point.
        for (int k = 0, j = poly.Count - 1; k < poly.Count; j = k++)
            if (poly[k].N > p.N != poly[j].N > p.N
             && p.E < (poly[j].E - poly[k].E) * (p.N - poly[k].N) / (poly[j].N - poly[k].N) + poly[k].E) z = !z;
        return z;
    }

    /// <summary>Khoảng cách đến <b>CẠNH</b> gần nhất của biên (mét). Dùng cho mép bãi nổ.</summary>
    public static double DistanceToEdge(IReadOnlyList<NE> poly, NE p)
    {
        // An empty polygon returns double.MaxValue.
        double best = double.MaxValue;
        for (int k = 0, j = poly.Count - 1; k < poly.Count; j = k++)
        {
            var a = poly[j]; var ab = poly[k] - a;
            var len2 = Dot(ab, ab);
            // p is projected onto the edge and t is clamped to 0..1 so the nearest point stays on
            // the segment; a zero-length edge from duplicate vertices falls back to its start
            // vertex.
            var t = len2 < 1e-12 ? 0 : Polyfills.Polyfill.Clamp(Dot(p - a, ab) / len2, 0, 1);
            best = Math.Min(best, SurveyMath.Distance(p, a + ab * t));
        }
        return best;
    }

    /// <summary>Bố trí lỗ khoan trong biên bãi nổ theo các hàng song song với mép tầng AB.</summary>
    public static List<BlastHole> Pattern(
    IReadOnlyList<NE> boundary, NE a, NE b, BlastOptions o,
    Func<NE, double?>? collar = null)
    {
        // The hole pattern needs an area, a row direction and positive steps; Burden may be zero,
        // so the first row can lie on line AB itself.
        if (boundary.Count < 3) throw new ArgumentException("Biên bãi nổ cần polyline kín ≥ 3 đỉnh.");
        if (SurveyMath.Distance(a, b) < .1) throw new ArgumentException("Mép tầng (2 điểm chỉ hướng hàng lỗ) quá ngắn.");
        if (o.Spacing <= .1 || o.RowSpacing <= .1 || o.Burden < 0) throw new ArgumentException("Đường cản, khoảng cách lỗ, khoảng cách hàng phải dương.");

        var azRow = SurveyMath.Azimuth(a, b);
        var col = new NE(Math.Cos(Angle.ToRad(azRow)), Math.Sin(Angle.ToRad(azRow)));   // dọc hàng: AB
        var row = new NE(-col.E, col.N);                                                 // nhích hàng: +90°
        // row is perpendicular to col and is flipped when needed so it points toward the vertex
        // average of the boundary; rows then advance from AB into the blast area.
        if (Dot(boundary.Aggregate(new NE(0, 0), (s, p) => s + p) * (1.0 / boundary.Count) - a, row) < 0) row = row * -1;

        // Vertices are projected onto the local axes: u along AB bounds the holes in each row, and
        // v sets how far rows advance from AB.
        var us = boundary.Select(p => Dot(p - a, col)).ToList();
        var vs = boundary.Select(p => Dot(p - a, row)).ToList();
        var uMin = us.Min(); var uMax = us.Max();
        var vMax = vs.Max();

        var holes = new List<BlastHole>();
        // Inclination is clamped to 30–90° before use, so drill length = depth / sin; a 13 m depth
        // at 60° gives about 15.01 m, and at 90° the length equals the depth.
        double sin = Math.Sin(Angle.ToRad(Polyfills.Polyfill.Clamp(o.Inclination, 30.0, 90)));
        int r = 0;
        // The 1e-9 tolerance keeps a row that falls exactly on vMax.
        for (double v = o.Burden; v <= vMax + 1e-9; v += o.RowSpacing)
        {
            r++;
            // MaxRows of zero or less means no row limit.
            if (o.MaxRows > 0 && r > o.MaxRows) break;
            // Staggered patterns shift even rows by half a spacing; a 6 m spacing gives a 3 m
            // shift.
            double skew = o.Staggered && r % 2 == 0 ? o.Spacing / 2 : 0; // so le
            int i = 0;
            for (double u = uMin + skew; u <= uMax + 1e-9; u += o.Spacing)
            {
                var p = a + col * u + row * v;
                // A candidate outside the boundary or closer than EdgeMin to any edge is skipped
                // before i increments, so hole numbers count only kept holes; r still counts rows
                // that end up empty.
                if (!Inside(boundary, p) || DistanceToEdge(boundary, p) < o.EdgeMin - 1e-9) continue;
                i++;
                // The collar callback wins, and CollarZ is used when there is no callback or it
                // returns null.
                var z = (collar?.Invoke(p)) ?? o.CollarZ;
                // Depth = collar − floor + subdrill; collar 120, floor 108 and subdrill 1 give 13
                // m. A missing collar or floor makes both depth and length null.
                var floor = z.HasValue && o.FloorZ.HasValue ? z.Value - o.FloorZ.Value + o.Subdrill : (double?)null;
                // Names are prefix, row, a dash and a two-digit index; prefix "L", row 3, hole 7
                // gives "L3-07".
                holes.Add(new BlastHole($"{o.Prefix}{r}-{i:00}", r, i, p, z, floor, floor / sin));
            }
        }
        return holes;
    }

    /// <summary>Đối chiếu lỗ thiết kế với thực tế: khớp theo tên trước, sau đó theo tọa độ trong phạm vi 3 m.</summary>
    public static List<HoleDeviation> Compare(
    IReadOnlyList<BlastHole> design,
    IReadOnlyList<(string Name, NE Pos, double? Depth)> actual)
    {
        var rows = new List<HoleDeviation>();
        foreach (var m in actual)
        {
            // A case-insensitive name match wins; otherwise the nearest design hole within 3 m is
            // used. The same design hole can be matched by several drilled holes.
            var d = design.FirstOrDefault(h => string.Equals(h.Name, m.Name, StringComparison.OrdinalIgnoreCase))
                 ?? design.OrderBy(h => SurveyMath.Distance(h.Pos, m.Pos)).FirstOrDefault(h => SurveyMath.Distance(h.Pos, m.Pos) <= 3);
            // An unmatched drilled hole gets an empty design name, a NaN offset and a false flag.
            // Depth deviation is actual minus design.
            rows.Add(d is null
                ? new HoleDeviation("", m.Name, double.NaN, null, false)
                : new HoleDeviation(d.Name, m.Name, SurveyMath.Distance(d.Pos, m.Pos),
                    m.Depth.HasValue && d.Depth.HasValue ? m.Depth.Value - d.Depth.Value : (double?)null, true));
        }
        return rows;
    }

    /// <summary>Chu kỳ quan trắc (ngày) theo tốc độ dịch chuyển, nội suy log qua 3 mốc:
    /// 0,1 mm/ngđ → 730 ngày; 1 → 75 ngày; 10 → 10 ngày.</summary>
    public static double? NextInterval(double v)
    {
        // Pairs are (speed in mm/day, interval in days).
        var pts = new[] { (0.1, 730.0), (1.0, 75.0), (10.0, 10.0) };
        // A zero or negative speed returns the longest interval.
        if (v <= 0) return 730.0;
        if (v <= pts[0].Item1) return pts[0].Item2;
        if (v >= pts[^1].Item1) return pts[^1].Item2;
        for (int i = 0; i + 1 < pts.Length; i++)
            if (v <= pts[i + 1].Item1)
            {
                // Interpolation is linear in log speed and log interval; 0.316 mm/day lies halfway
                // between 0.1 and 1 in log terms, so t = 0.5 and the result is √(730·75) ≈ 234
                // days.
                var t = (Math.Log10(v) - Math.Log10(pts[i].Item1)) / (Math.Log10(pts[i + 1].Item1) - Math.Log10(pts[i].Item1));
                return Math.Exp(Math.Log(pts[i].Item2) + t * (Math.Log(pts[i + 1].Item2) - Math.Log(pts[i].Item2)));
            }
        // This is reached only when v is NaN, since NaN fails every comparison above.
        return null;
    }

    /// <summary>Tính dịch chuyển của các mốc so với chu kỳ trước và chu kỳ đầu; kiểm tra mốc cố định, tốc độ và biến dạng tuyến.</summary>
    public static MonResult Compute(MonitorProject p)
    {
        var res = new MonResult();
        // Epochs are sorted by date so that first and prev always mean earlier observations.
        var ep = p.Epochs.OrderBy(e => e.Date).ToList();
        // With fewer than two epochs, the result holds only this warning.
        if (ep.Count < 2) { res.Warnings.Add("Cần ít nhất 2 chu kỳ đo để tính dịch chuyển."); return res; }

        var fixedSet = new HashSet<string>(p.FixedPoints, StringComparer.OrdinalIgnoreCase);
        // Point names from all epochs are merged case-insensitively, keeping the first spelling
        // met.
        var pts = ep.SelectMany(e => e.Obs.Select(o => o.Point)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

        double maxVel = 0;
        var dateConflicts = new List<(System.DateTime A, System.DateTime B)>();
        foreach (var n in pts)
        {
            // first is the point's earliest observation and prev its latest one so far; an epoch
            // without the point is skipped, so the next interval spans the gap.
            MonObs? first = null, prev = null; DateTime prevDate = default;
            foreach (var e in ep)
            {
                var o = e.Obs.FirstOrDefault(x => string.Equals(x.Point, n, StringComparison.OrdinalIgnoreCase));
                if (o is null) continue;
                if (first is null) { first = prev = o; prevDate = e.Date; continue; }
                // Differences for this interval are in mm: the B components come from E and the L
                // components from N.
                double totB = (o.E - prev!.E) * 1000, totL = (o.N - prev.N) * 1000;
                double? totH = (o.H.HasValue && prev.H.HasValue) ? (o.H.Value - prev.H.Value) * 1000 : (double?)null;
                // b is horizontal and total is 3-D, with a missing height change counted as zero.
                double b = Math.Sqrt(totB * totB + totL * totL), total = Math.Sqrt(b * b + totH.GetValueOrDefault() * totH.GetValueOrDefault());
                double days = (e.Date - prevDate).TotalDays;
                // Cumulative values are measured from the point's first observation, not from the
                // first epoch.
                double dB = (o.E - first.E) * 1000, dL = (o.N - first.N) * 1000;
                double? dH = (o.H.HasValue && first.H.HasValue) ? (o.H.Value - first.H.Value) * 1000 : (double?)null;
                var tot2d = Math.Sqrt(dB * dB + dL * dL);
                // Speed is the 3-D interval movement divided by days; 12 mm over 6 days gives 2
                // mm/day.
                double vel = days >= MinEpochDays ? total / days : double.NaN;
                if (double.IsNaN(vel)) dateConflicts.Add((prevDate, e.Date));
                bool fix = fixedSet.Contains(n);
                // Fixed points and NaN speeds stay at level 0; otherwise level 2 at or above
                // AlarmVelocity and level 1 at or above WarnVelocity.
                int level = fix || double.IsNaN(vel) ? 0 : vel >= p.AlarmVelocity ? 2 : vel >= p.WarnVelocity ? 1 : 0;
                res.Rows.Add(new MonDisp(n, e.Date, fix, totL, totB, totH, b, totH, total,
                    b > 1e-9 ? Angle.Norm360(Angle.ToDeg(Math.Atan2(totB, totL))) : 0,
                    totH.HasValue && total > 1e-9 ? Angle.ToDeg(Math.Atan2(totH.Value, b)) : (double?)null,
                    days, vel, tot2d, dH, Math.Sqrt(tot2d * tot2d + dH.GetValueOrDefault() * dH.GetValueOrDefault()), level));
                // Only non-fixed speeds from the last epoch feed maxVel; if none qualifies it
                // stays 0, and NextInterval then returns 730.
                if (e == ep[^1] && !fix && !double.IsNaN(vel)) maxVel = Math.Max(maxVel, vel);
                prev = o; prevDate = e.Date;
            }
        }

        // Distinct removes the repeated pair that each point produces when two epochs are too
        // close.
        foreach (var (A, B) in dateConflicts.Distinct())
            res.Warnings.Add($"Hai chu kỳ {A.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} và {B.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture)} cách nhau dưới nửa ngày (trùng ngày?) — không tính tốc độ dịch chuyển giữa hai chu kỳ này; kiểm lại ngày đo.");

        // kiểm tra chu kỳ cuối: mốc cố định và tốc độ mốc thường
        var last = res.Rows.Where(r => r.Date == ep[^1].Date).ToList();
        // Only points observed in the last epoch get checks; fixed points are held to 10 mm with a
        // small tolerance.
        foreach (var r in last.Where(r => r.Fixed))
            res.Checks.Add(new DirectionCheck($"Mốc cố định {r.Point}: dịch chuyển so chu kỳ đầu", $"{r.TotalB:0.0} mm", "≤ 10 mm (sai số vị trí điểm)",
                r.TotalB <= 10 + 1e-9, "TCVN 10673:2015 12.2.3.3"));
        // A NaN speed yields a check whose pass value is null, so it is neither passed nor failed.
        foreach (var r in last.Where(r => !r.Fixed))
            res.Checks.Add(double.IsNaN(r.Velocity)
                ? new DirectionCheck($"Mốc {r.Point}: tốc độ chu kỳ cuối", "—", "hai chu kỳ trùng ngày — không tính", null, "TCVN 10673:2015 12.2.4.2 (44)")
                : new DirectionCheck($"Mốc {r.Point}: tốc độ chu kỳ cuối", $"{r.Velocity:0.00} mm/ngđ",
                    $"cảnh báo ≥ {p.WarnVelocity:0.##}, nguy hiểm ≥ {p.AlarmVelocity:0.##}", r.Level == 0, "TCVN 10673:2015 12.2.4.2 (44)"));

        // Strains appends to res, and its index-aligned curvature update needs res.Strains to be
        // empty at this point.
        Strains(ep, fixedSet, res);
        // The returned object carries the summary speed and interval, and res's rows, strains,
        // checks and warnings are appended into it.
        return With(new MonResult { MaxVelocity = maxVel, NextIntervalDays = NextInterval(maxVel) }, res);
    }

    // ── Biến dạng tuyến so CHU KỲ ĐẦU ─────────────────────────────────────
    // Tuyến = các mốc thường có mặt ở chu kỳ đầu và chu kỳ cuối, theo thứ tự đo của chu kỳ đầu.
    // Lún lớn nhất từ 15 mm trở lên: quá trình dịch chuyển đã bắt đầu, xét kết thúc theo lún 6 tháng gần nhất.
    static void Strains(List<MonEpoch> ep, HashSet<string> fixedSet, MonResult res)
    {
        // Strains compare only the first and last epochs; intermediate epochs matter only for the
        // six-month settlement check.
        var e1 = ep[0]; var e2 = ep[^1];
        var line = new List<(string Point, MonObs A, MonObs B)>();
        foreach (var a in e1.Obs)
        {
            if (fixedSet.Contains(a.Point)) continue;              // mốc cố định không đưa vào tuyến
            var b = e2.Obs.FirstOrDefault(o => string.Equals(o.Point, a.Point, StringComparison.OrdinalIgnoreCase));
            // Line order follows the first epoch's observation order, and a repeated name is added
            // only once.
            if (b is not null && line.All(l => !string.Equals(l.Point, a.Point, StringComparison.OrdinalIgnoreCase))) line.Add((a.Point, a, b));
        }
        var segs = new List<(int I, double Len, double? Tilt)>();
        for (int j = 0; j + 1 < line.Count; j++)
        {
            var a1 = line[j].A; var b1 = line[j].B;
            var a2 = line[j + 1].A; var b2 = line[j + 1].B;
            double dnA = a2.N - a1.N, deA = a2.E - a1.E, len1 = Math.Sqrt(dnA * dnA + deA * deA);
            // Skipping a short segment leaves a gap in I, which the curvature loop checks.
            if (len1 < 1) continue;                                  // hai mốc quá gần — không lập đoạn
            // The unit direction of the segment is taken from the first epoch's positions.
            double ux = dnA / len1, uy = deA / len1;
            double shr = ((b1.N - a1.N) * ux + (b1.E - a1.E) * uy) * 1000;
            // Strain is the difference of the two ends' movements along the segment, in mm per m
            // (10⁻³); 2 mm and 5 mm over 20 m give 0.15.
            double shr2 = (((b2.N - a2.N) * ux + (b2.E - a2.E) * uy) * 1000 - shr) / len1;
            // Tilt is the change in height difference in mm divided by length in m; a 40 mm
            // relative drop over 20 m gives −2.
            double? tilt = a1.H.HasValue && a2.H.HasValue && b1.H.HasValue && b2.H.HasValue
                ? (((b2.H.Value - a2.H.Value) - (b1.H.Value - a1.H.Value)) * 1000) / len1 : (double?)null;
            segs.Add((j, len1, tilt));
            res.Strains.Add(new MonStrain(line[j].Point, line[j + 1].Point,
                len1, tilt, shr2, null, null, 0));
        }
        for (int j = 0; j + 1 < segs.Count; j++)                    // K = (i₂−i₁)/l̄ — chỉ hai đoạn kề nhau
        {
            // Curvature needs two segments that share a point and both have tilts; res.Strains[j]
            // lines up with segs[j] because both lists grow together.
            if (segs[j + 1].I != segs[j].I + 1) continue;
            if (segs[j].Tilt is not { } t1 || segs[j + 1].Tilt is not { } t2) continue;
            double lbar = (segs[j].Len + segs[j + 1].Len) / 2;       // (l₁+l₂)/2
            // Tilts 1.0 and 3.0 on segments of 20 m and 30 m give (3 − 1) / 25 = 0.08·10⁻³/m,
            // recorded at the shared point.
            res.Strains[j] = res.Strains[j] with { Curvature = (t2 - t1) / lbar, CurvatureAt = line[segs[j].I + 1].Point };
        }
        for (int j = 0; j < res.Strains.Count; j++)
        {
            var s = res.Strains[j];
            // Any danger limit gives level 2, but only tilt and strain can give level 1; a missing
            // tilt or curvature counts as zero.
            int lv = Math.Abs(s.Tilt ?? 0) >= DangerTilt || Math.Abs(s.Strain) >= DangerStrain || Math.Abs(s.Curvature ?? 0) >= DangerCurvature ? 2
                : Math.Abs(s.Tilt ?? 0) >= InfluenceTilt || Math.Abs(s.Strain) >= InfluenceStrain ? 1 : 0;
            res.Strains[j] = s with { Level = lv };
        }
        if (res.Strains.Count > 0)
        {
            // The check fails only when the highest level found is 2.
            var worst = Polyfills.Polyfill.MaxBy(res.Strains, x => x.Level);
            res.Checks.Add(new DirectionCheck("Biến dạng tuyến i, K, ε so chu kỳ đầu (mặt đất trên vùng khai thác hầm lò)",
                $"{res.Strains.Count(x => x.Level == 2)} đoạn nguy hiểm · {res.Strains.Count(x => x.Level == 1)} đoạn ảnh hưởng",
                $"ảnh hưởng: i, ε ≥ 0,5·10⁻³; nguy hiểm: i ≥ 4·10⁻³, K ≥ 0,2·10⁻³/m, ε ≥ 2·10⁻³ — lớn nhất đoạn {worst.From}–{worst.To}: {Lv(worst.Level)}",
                worst.Level < 2, "TCVN 10673:2015 12.1.1.5, 12.1.1.7"));
        }

        static string Lv(int l) => l == 2 ? "vùng nguy hiểm" : l == 1 ? "trong vùng ảnh hưởng" : "ngoài vùng ảnh hưởng";

        // lún = −ΔH giữa chu kỳ đầu và chu kỳ cuối (mm)
        var set = (from x in line where x.A.H is not null && x.B.H is not null select (x.Point, s: -(x.B.H!.Value - x.A.H!.Value) * 1000)).ToList();
        // Without heights on both epochs, no settlement checks are added.
        if (set.Count == 0) return;
        var worstS = Polyfills.Polyfill.MaxBy(set, x => x.s);
        bool started = worstS.s >= StartSettlement;
        // This check is informational, so its pass value is null.
        res.Checks.Add(new DirectionCheck("Quá trình dịch chuyển (bắt đầu khi lún ≥ 15 mm)",
            $"lún lớn nhất {worstS.s:0.0} mm ({worstS.Point}) — {(started ? "ĐÃ BẮT ĐẦU" : "chưa bắt đầu")}", "≥ 15 mm", null, "TCVN 10673:2015 12.1.1.11"));
        if (!started) return;
        // e3 is the latest epoch dated at or before six calendar months before the last epoch.
        var cut = e2.Date.AddMonths(-6);                 // chu kỳ gần nhất trước mốc 6 tháng
        var e3 = ep.LastOrDefault(e => e.Date <= cut);
        if (e3 is null) { res.Warnings.Add("Chưa đủ 6 tháng số liệu để xét kết thúc quá trình dịch chuyển (12.1.1.11)."); return; }
        double recent = 0;
        // recent starts at 0, so rising marks never make it negative, and points missing from e3
        // are ignored.
        foreach (var (Point, _, B) in line)
        {
            var old = e3.Obs.FirstOrDefault(x => string.Equals(x.Point, Point, StringComparison.OrdinalIgnoreCase));
            if (old?.H is double h1 && B.H is double h2) recent = Math.Max(recent, -(h2 - h1) * 1000);
        }
        // The limit is 10 % of the largest settlement, capped at 30 mm; 120 mm allows 12 mm, while
        // 500 mm allows only 30 mm.
        double limit = Math.Min(0.1 * worstS.s, StopSettlementMax);
        res.Checks.Add(new DirectionCheck("Kết thúc quá trình dịch chuyển: lún 6 tháng gần nhất",
            $"{recent:0.0} mm (từ {e3.Date:dd.MM.yyyy})", $"≤ 10 % lún cực đại và ≤ 30 mm → ≤ {limit:0.0} mm", recent <= limit + 1e-9, "TCVN 10673:2015 12.1.1.11"));
    }
    /// <summary>
    /// Appends all four lists of src onto target and returns target.
    /// </summary>
    static MonResult With(this MonResult target, MonResult src)
    { target.Rows.AddRange(src.Rows); target.Strains.AddRange(src.Strains); target.Checks.AddRange(src.Checks); target.Warnings.AddRange(src.Warnings); return target; }

    // ── BẢNG CẮM MỐC ─────────────────────────────────────────────────────
    public static List<SheetBlock> StakeSheet(string station, string back,
        IReadOnlyList<StakeRow> rows) => [new($"YẾU TỐ CẮM MỐC — TRẠM {station}, ĐỊNH HƯỚNG {back}",
        ["Điểm", "X", "Y", "H", "Phương vị", "Góc từ hướng ĐH", "Cạnh bằng (m)", "Δh (m)", "Mã"],
        rows.Select(r => new[] { r.Name, F(r.Target.N), F(r.Target.E), r.H is { } hv ? F(hv) : "", Angle.ToDms(r.Azimuth, 0),
            Angle.ToDms(r.Angle, 0), F(r.Distance), r.Dh is { } dhv ? F(dhv) : "", r.Code }).ToList())];

    /// <summary>
    /// Builds a parameter block and a hole table; total drilled metres treats a missing length as
    /// zero.
    /// </summary>
    public static List<SheetBlock> BlastSheet(BlastProject p, IReadOnlyList<BlastHole> holes)
    {
        var o = p.Options;
        return [new($"BÃI NỔ {p.Name.ToUpperInvariant()} — THÔNG SỐ",
            ["Đại lượng", "Trị số"],
            [new[] { "Đường cản W · khoảng cách lỗ a · khoảng cách hàng b", $"{o.Burden:0.0#} · {o.Spacing:0.0#} · {o.RowSpacing:0.0#} m{(o.Staggered ? " · so le" : " · ô vuông")}" },
                new[] { "Cos đáy tầng · khoan thêm · góc nghiêng", $"{(o.FloorZ.HasValue ? F(o.FloorZ.Value, 2) : "—")} · {o.Subdrill:0.0#} m · {o.Inclination:0}°" },
                new[] { "Cos miệng lỗ", p.Surface.Length > 0 ? "theo bề mặt " + p.Surface : (o.CollarZ.HasValue ? F(o.CollarZ.Value, 2) : "—") },
                new[] { "Số lỗ · tổng mét khoan", $"{holes.Count} · {holes.Sum(h => h.Length.GetValueOrDefault()):0.0} m" }]),
            new SheetBlock("BẢNG LỖ KHOAN", ["Lỗ", "Hàng", "X", "Y", "Cos miệng", "Chiều sâu (m)", "Chiều dài khoan (m)"],
            holes.Select(h => new[] { h.Name, h.Row.ToString(), F(h.Pos.N), F(h.Pos.E),
                h.CollarZ is { } cz ? F(cz, 2) : "", h.Depth is { } dp ? F(dp, 2) : "", h.Length is { } ln ? F(ln, 2) : "" }).ToList())];
    }

    /// <summary>
    /// The point count comes from displacement rows, so a point observed in only one epoch is not
    /// counted.
    /// </summary>
    public static List<SheetBlock> MonitorSheet(MonitorProject p, MonResult r)
    {
        var info = new List<string[]>
        {
            new[] { "Số chu kỳ · số mốc", $"{p.Epochs.Count} · {r.Rows.Select(x => x.Point).Distinct().Count()}", "" },
            new[] { "Tốc độ lớn nhất chu kỳ cuối", $"{r.MaxVelocity:0.00} mm/ngđ", "(44)" },
            new[] { "Đề xuất chu kỳ đo kế tiếp", r.NextIntervalDays is { } dd ? $"≈ {dd:0} ngày" : "—", "12.2.3.2" }
        };
        // Each warning becomes its own row in the info block.
        foreach (var w in r.Warnings) info.Add(new[] { "Lưu ý", w, "" });
        // The strain block is spread in only when strains exist.
        return
        [
            new($"QUAN TRẮC DỊCH CHUYỂN — {p.Name.ToUpperInvariant()}", ["Đại lượng", "Trị số", "Căn cứ"], info),
            new("DỊCH CHUYỂN THEO CHU KỲ (mm)", ["Mốc", "Ngày", "ΔX", "ΔY", "ξ (45)", "η (40)", "b (41)", "Hướng α (46)", "Góc δ", "V mm/ngđ (44)", "ξ tổng", "η tổng", "Mức"],
                r.Rows.Select(x => new[] { x.Point + (x.Fixed ? " (cố định)" : ""), x.Date.ToString("dd.MM.yyyy"), F(x.DN, 1), F(x.DE, 1), F(x.Xi, 1), x.Eta is { } eta ? F(eta, 1) : "", F(x.B, 1),
                    Angle.ToDms(x.Azimuth, 0), x.Dip is { } v ? $"{v:0.0}°" : "", double.IsNaN(x.Velocity) ? "—" : F(x.Velocity, 2), F(x.TotalXi, 1), x.TotalEta is { } te ? F(te, 1) : "", LevelText(x.Level) }).ToList()),
            ..(r.Strains.Count == 0 ? [] : new SheetBlock[] {
            new("BIẾN DẠNG TUYẾN SO CHU KỲ ĐẦU (12.1.1.5, 12.1.1.7)", ["Đoạn", "Dài (m)", "Độ nghiêng i (10⁻³)", "Độ giãn ε (10⁻³)", "Độ cong K (10⁻³/m)", "Mức"],
                r.Strains.Select((s) => new[] { s.From + " – " + s.To, F(s.Length, 2), s.Tilt is { } ti ? F(ti, 2) : "", F(s.Strain, 2), (s.Curvature is { } k ? F(k, 3) + " (tại " + s.CurvatureAt + ")" : ""),
                    s.Level == 2 ? "NGUY HIỂM" : s.Level == 1 ? "Ảnh hưởng" : "" }).ToList()) }),
            new("KIỂM TRA", ShaftOrientation.CheckHeader, ShaftOrientation.CheckRows(r.Checks))
        ];
    }

    /// <summary>
    /// Formats with a fixed number of decimals in the invariant culture; F(12.5) gives "12.500" and
    /// F(3.14159, 2) gives "3.14".
    /// </summary>
    static string F(double v, int d = 3) => v.ToString("0." + new string('0', d), CultureInfo.InvariantCulture);
    /// <summary>
    /// Dot treats NE as a 2-D vector; LevelText leaves level 0 blank.
    /// </summary>
    internal static double Dot(NE x, NE y) => x.N * y.N + x.E * y.E;  internal static string LevelText(int l) => l == 2 ? "NGUY HIỂM" : l == 1 ? "Cảnh báo" : "";
}
