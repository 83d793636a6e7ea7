/*
 * Turns alignment stations into labelled stakes and curve setting-out points. Format renders a
 * station as a "Km{k}+{m}" label. Generate gathers stakes from several sources: the ends, the 100
 * m marks, the curves, the caller's extra and terrain lists, and an even step. It sorts them by
 * station and then by Priority, merges coincident ones, drops secondary stakes near main ones, and
 * only then numbers the unnamed kinds. TerrainBreaks scans a ground-height function for slope
 * changes that can feed Generate's terrain list. Stakeout, using the step from CurveStep, gives
 * local offsets along each curve and hands spiralled curves to StakeoutSpiral.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.MineRoad.Logic;

/// <summary>
/// Lý trình đường mỏ: "Km{k}+{m}" (vd Km0+150.00). Sinh cọc: đầu/cuối,
/// km & 100m (tuỳ chọn), đỉnh đường cong, thêm tay, địa hình, hoặc chèn chi tiết đều nhau mỗi D m.
/// </summary>
public static class Stationing
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>"Km{k}+{m}" — k là Km, m là mét lẻ (0-999.99).</summary>
    public static string Format(double s, int dec = 2)
    {
        var sign = s < 0 ? "-" : "";
        // Rounding happens before the split, so 999.999 with dec 2 becomes 1000.00 and gives
        // Km1+000.00 rather than Km0+1000.00.
        var v = Math.Round(Math.Abs(s), dec);
        // The 1e-9 keeps an exact multiple of 1000 that floats as 0.99999… thousands from dropping
        // to the lower kilometre.
        int km = (int)Math.Floor(v / 1000.0 + 1e-9);
        double m = v - km * 1000;
        // The epsilon above can lift km by one when v lies just below a multiple, leaving a tiny
        // negative remainder that is clamped here.
        if (m < 0) m = 0;
        // The metres always get three integer digits, so 5.2 gives Km0+005.20 and -150 gives
        // -Km0+150.00.
        var fmt = dec > 0 ? "000." + new string('0', dec) : "000";
        return $"{sign}Km{km}+" + m.ToString(fmt, Inv);
    }

    /// <summary>
    /// A lower number ranks higher: it sorts first among equal stations, and during merging it
    /// replaces a stake with a higher number.
    /// </summary>
    static int Priority(StakeKind k) => k switch
    {
        StakeKind.Km => 0,
        StakeKind.Hundred => 1,
        StakeKind.CurveStart or StakeKind.CurveMid or StakeKind.CurveEnd => 2,
        StakeKind.Start or StakeKind.End => 3,
        StakeKind.Extra => 4,
        StakeKind.Terrain => 5,
        _ => 6,
    };

    /// <summary>
    /// Sinh cọc: Đầu + Cuối + Km/H (tuỳ chọn) + Đỉnh đường cong + Thêm tay + Địa hình + Chi tiết
    /// đều nhau mỗi <paramref name="step"/> m (0 = không sinh). Gộp trùng (&lt;1cm).
    /// </summary>
    public static List<Stake> Generate(Alignment al, double step, bool hundred,
        IEnumerable<double>? extra = null, IEnumerable<double>? terrain = null)
    {
        double s0 = al.StartStation, s1 = al.EndStation;
        var raw = new List<Stake>
        {
            new("Đầu", s0, StakeKind.Start),
            new("Cuối", s1, StakeKind.End),
        };
        if (hundred)
        {
            // Starts at the first multiple of 100 at or after s0; the 1e-9 keeps s0 = 300 itself
            // rather than jumping to 400.
            for (double s = Math.Ceiling(s0 / 100.0 - 1e-9) * 100; s <= s1 + 1e-6; s += 100)
            {
                // For s = 2300, k = 2 and s is not a kilometre, so the label is H3 (300/100); for
                // s = 3000 the label is Km3.
                int k = (int)Math.Round(s / 1000.0, 6);
                bool isKm = Math.Abs(s - k * 1000.0) < 1e-6;
                raw.Add(isKm ? new Stake($"Km{k}", s, StakeKind.Km)
                             : new Stake($"H{(int)Math.Round((s - Math.Floor(s/1000.0 + 1e-9)*1000.0) / 100.0)}", s, StakeKind.Hundred));
            }
        }
        foreach (var c in al.Curves)
        {
            // The first character of the curve name is dropped to get its number, so every curve
            // name needs at least one character.
            string num = c.Name[1..];
            // Đường cong có đường xoắn: NĐ, TĐ, P, TC, NC.
            if (c.HasSpiral) raw.Add(new Stake("NĐ" + num, c.StationTd, StakeKind.CurveStart));
            raw.Add(new Stake("TĐ" + num, c.StationSc, StakeKind.CurveStart));
            raw.Add(new Stake("P" + num, c.StationP, StakeKind.CurveMid));
            raw.Add(new Stake("TC" + num, c.StationCs, StakeKind.CurveEnd));
            if (c.HasSpiral) raw.Add(new Stake("NC" + num, c.StationTc, StakeKind.CurveEnd));
        }
        // Extra and terrain stations are kept only when strictly inside the alignment, so the ends
        // stay Start and End stakes.
        if (extra != null) raw.AddRange(extra.Where(s => s > s0 + 1e-6 && s < s1 - 1e-6).Select(s => new Stake("", s, StakeKind.Extra)));
        if (terrain != null) raw.AddRange(terrain.Where(s => s > s0 + 1e-6 && s < s1 - 1e-6).Select(s => new Stake("", s, StakeKind.Terrain)));
        if (step > 0)
        {
            // The first detail is the next step multiple after s0: with s0 = 0 and step 20 it
            // gives 20, 40, … and stops short of s1.
            for (double s = (Math.Floor(s0 / step + 1e-9) + 1) * step; s < s1 - 1e-6; s += step)
                raw.Add(new Stake("", s, StakeKind.Detail));
        }
        // Within a group of equal stations, the highest-ranked kind comes first, so it becomes the
        // stake that the others merge into.
        var sorted = raw.OrderBy(x => x.Station).ThenBy(x => Priority(x.Kind)).ToList();
        var merged = new List<Stake>();
        foreach (var c in sorted)
        {
            // Stakes are compared with the last merged stake, whose station is never moved, so a
            // cluster is measured from its first member.
            if (merged.Count > 0 && Math.Abs(merged[^1].Station - c.Station) < 0.01)
            {
                var last = merged[^1];
                if (c.Kind is StakeKind.Detail or StakeKind.Terrain) continue;
                // Two main stakes with names share one stake with joined names, e.g. "Km1/TĐ1".
                // Otherwise a better-ranked stake takes the place of the last one but keeps the
                // earlier station.
                if (c.Main && last.Main && c.Name.Length > 0) merged[^1] = last with { Name = last.Name + "/" + c.Name };
                else if (Priority(c.Kind) < Priority(last.Kind)) merged[^1] = c with { Station = last.Station };
            }
            else merged.Add(c);
        }
        // Bỏ các cọc phụ nằm trong 0.5 m quanh một cọc chính, rồi đánh tên C/ĐH/BS trên chuỗi đã gộp.
        var named = new List<Stake>();
        for (int i = 0; i < merged.Count; i++)
        {
            var c = merged[i];
            // A stake is kept if it is main itself, or if no main stake lies within 0.5 m of it.
            if (c.Main || !merged.Any(m => m.Main && Math.Abs(m.Station - c.Station) < 0.5))
                named.Add(c);
        }
        merged = named;
        // Numbering runs after filtering, so the C, ĐH and BS counters stay consecutive in station
        // order.
        int ec = 0, et = 0, ex = 0;
        for (int i = 0; i < merged.Count; i++)
        {
            var c = merged[i];
            if (c.Kind == StakeKind.Detail) merged[i] = c with { Name = "C" + (++ec) };
            else if (c.Kind == StakeKind.Terrain) merged[i] = c with { Name = "ĐH" + (++et) };
            else if (c.Kind == StakeKind.Extra) merged[i] = c with { Name = "BS" + (++ex) };
        }
        return merged;
    }

    /// <summary>
    /// Lý trình đặc trưng địa hình: các cọc Địa Hình cách nhau ≥ <paramref name="minGap"/>,
    /// với góc đổi sườn dốc ≥ <paramref name="minAngleDeg"/> (gãy → thêm cọc).
    /// <paramref name="groundZ"/> lấy cao độ mặt đất; null nếu không có đo (khi đó bỏ qua).
    /// </summary>
    public static List<double> TerrainBreaks(Func<double, double?> groundZ, double s0, double s1,
        double minAngleDeg, double window = 5.0, double minGap = 5.0)
    {
        var breaks = new List<double>();
        // Negative infinity lets the first qualifying point pass the gap check.
        double lastAccepted = double.NegativeInfinity;
        // Slopes are sampled every 1 m, and only where a full window fits on both sides.
        for (double s = s0 + window; s <= s1 - window + 1e-9; s += 1.0)
        {
            var z0 = groundZ(s - window);
            var z1 = groundZ(s);
            var z2 = groundZ(s + window);
            // A point is skipped if any of its three heights is missing.
            if (z0 is not { } a || z1 is not { } b || z2 is not { } c) continue;
            double slope1 = Math.Atan((b - a) / window);
            double slope2 = Math.Atan((c - b) / window);
            // For window 5 and heights 100, 100, 101, slope1 is 0 and slope2 is atan(0.2), so
            // angle is about 11.3°.
            double angle = Math.Abs(slope2 - slope1) * 180.0 / Math.PI;
            if (angle < minAngleDeg) continue;
            if (s - lastAccepted < minGap) continue;
            // Dời sang điểm gãy mạnh hơn trong khoảng minGap/2 phía trước — chọn điểm cực trị cục bộ.
            double best = s; double bestAngle = angle;
            // Looks ahead at most minGap/2, and never past s1 − window, for a sharper angle at the
            // same break.
            for (double t = s + 1; t <= Math.Min(s1 - window, s + minGap / 2); t += 1.0)
            {
                var z0t = groundZ(t - window); var z1t = groundZ(t); var z2t = groundZ(t + window);
                if (z0t is not { } a2 || z1t is not { } b2 || z2t is not { } c2) continue;
                double ang = Math.Abs(Math.Atan((c2 - b2) / window) - Math.Atan((b2 - a2) / window)) * 180.0 / Math.PI;
                if (ang > bestAngle) { bestAngle = ang; best = t; }
            }
            breaks.Add(best);
            lastAccepted = best;
            // The scan resumes 1 m after the chosen point, and minGap then blocks nearby repeats.
            s = best;
        }
        return breaks;
    }

    /// <summary>
    /// Cọc chi tiết đường cong có đường xoắn: tọa độ cục bộ (x₀, y) theo chiều dài <c>l</c>,
    /// từ đầu đường cong (NĐ) tới điểm giữa và từ cuối (NC) ngược về điểm giữa.
    /// Nhánh xoắn theo clothoid, nhánh tròn tính thêm dịch <c>Xk</c>/<c>Shift</c>.
    /// Khoảng mỗi <paramref name="step"/> m.
    /// </summary>
    public static List<CurveStakePoint> StakeoutSpiral(Alignment al, CurveInfo c, double step)
    {
        var pts = new List<CurveStakePoint>();
        double half = c.K / 2;
        double L = c.Spiral, R = c.Radius;
        // R·L is passed to Clothoid.Point for the spiral branch.
        double a2 = R * L;
        // tau is the angle at the spiral end, where the circular branch continues; beyond L the
        // point is offset by Xk and Shift.
        double tau = L / (2 * R);

        (double X0, double Y) Local(double l) => l <= L
            ? Clothoid.Point(l, a2)
            : (X0: c.Xk + R * Math.Sin(tau + (l - L) / R),
               Y: c.Shift + R * (1 - Math.Cos(tau + (l - L) / R)));

        // With L = 30, half = 50 and step = 20, the lengths are 0, 20, 30, 40, 50. Rounding and
        // Distinct make a step that lands on L appear only once.
        var lengths = new List<double> { 0, Math.Min(L, half), half };
        for (double l = step; l < half - 1e-6; l += step) lengths.Add(l);
        lengths = lengths.Where(l => l >= 0 && l <= half + 1e-9)
                         .Select(l => Math.Round(l, 6)).Distinct().OrderBy(l => l).ToList();

        foreach (var l in lengths) // từ đầu đường cong tới điểm giữa → tên NĐ
        {
            var (X0, Y) = Local(l);
            var sp = al.At(c.StationTd + l);
            pts.Add(new CurveStakePoint(c.Name, "NĐ", l, X0, Y, sp.X, sp.Y, c.StationTd + l));
        }
        // The midpoint is skipped here so it is listed only once. The reversed lengths run from
        // StationTc − 40 up to StationTc, so the points stay in station order.
        foreach (var l in lengths.Where(l => l < half - 1e-6).Reverse()) // từ cuối về điểm giữa (bỏ điểm giữa) → tên NC
        {
            var (X0, Y) = Local(l);
            var sp = al.At(c.StationTc - l);
            pts.Add(new CurveStakePoint(c.Name, "NC", l, X0, Y, sp.X, sp.Y, c.StationTc - l));
        }
        return pts;
    }

    /// <summary>Khoảng cọc đường cong: &lt;100 → step100; 100–500 → step500; &gt;500 → stepBig.</summary>
    public static double CurveStep(double r, double step100, double step500, double stepBig)
        => r < 100 ? step100 : r <= 500 ? step500 : stepBig;

    /// <summary>
    /// Cọc chi tiết cho 1 đường cong theo tọa độ vuông góc. Không chuyển tiếp
    /// (cong tròn): x₀ = R·sin φ, lệch ngang y = R(1−cos φ) so với tiếp tuyến, φ = l/R (rad).
    /// Có đường xoắn → <see cref="StakeoutSpiral"/>.
    /// </summary>
    public static List<CurveStakePoint> Stakeout(Alignment al, CurveInfo c, double step)
    {
        if (c.HasSpiral) return StakeoutSpiral(al, c, step);
        var pts = new List<CurveStakePoint>();
        double half = c.K / 2;

        void Add(string from, double l, double station)
        {
            // For R = 200 and l = 20, phi = 0.1 rad, giving X0 ≈ 19.97 and Y ≈ 1.00.
            double phi = l / c.Radius;
            var sp = al.At(station);
            pts.Add(new CurveStakePoint(c.Name, from, l,
                Xl: c.Radius * Math.Sin(phi),
                Yl: c.Radius * (1 - Math.Cos(phi)),
                sp.X, sp.Y, station));
        }

        // Nửa trước (từ TĐ → đỉnh giữa): tên l tính từ TĐ
        Add("TĐ", 0, c.StationTd);
        for (double l = step; l < half - 1e-6; l += step)
            Add("TĐ", l, c.StationTd + l);
        // The midpoint is placed at StationP, not at StationTd + half.
        Add("TĐ", half, c.StationP); // đỉnh giữa = vừa TĐ→P vừa TC→P

        // Nửa sau (từ đỉnh → TC): tên l tính ngược từ TC
        for (double l = (Math.Ceiling(half / step - 1e-9) - 1) * step; l > 1e-6; l -= step)
            if (l < half - 1e-6) Add("TC", l, c.StationTc - l);
        // The loop above starts at the largest step multiple below half (half 50, step 20 gives
        // 40, then 20). The stake at TC itself closes the list.
        Add("TC", 0, c.StationTc);

        return pts;
    }
}
