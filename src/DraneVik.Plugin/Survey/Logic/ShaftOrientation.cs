/*
 * Computes the orientation of underground traverses carried down a shaft. For one shaft, Run
 * solves the surface and underground connection triangles with Solve and checks them with
 * CheckTriangle. It then carries azimuth and coordinates from surface side C–D through plumb wires
 * A and B to the underground start side, and OneShaft averages independent runs. TwoShafts fits an
 * underground traverse between two wires using LocalTraverse and FitTwo, and predicts its azimuth
 * error by numeric differencing; Gyro turns gyro readings into grid azimuths. Every check is a
 * DirectionCheck read against a ShaftLimits key, where a null verdict means not assessed, and the
 * Sheet methods turn results into report tables.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Định hướng đường chuyền qua giếng thẳng đứng/nghiêng bằng 2 dây dọi (TCVN 10673:2015, mục 9).
///
///   • Đưa phương vị + toạ độ sang mặt đất: mỗi lần đo cho đủ bộ 3 giá trị — hai góc δ, ε nối
///     hai dây dọi và cạnh c, cộng góc γ các vòng đo tại trạm; giải tam giác định lý sin để ra
///     phương vị và toạ độ từng dây dọi (9.2.11, hình 54); lặp đo tối thiểu 2 lần độc lập.
///   • Đưa phương vị + toạ độ xuống cạnh khởi tính của đường chuyền dưới hầm: mỗi lần đánh ngắm
///     ra đủ 3 cạnh a', b', c' để giải tam giác tránh bị đồng tuyến với dây dọi (9.2.13.2, hình 56).
///
/// Phương vị lấy theo chiều kim đồng hồ tính từ bắc.
/// </summary>
public static class ShaftOrientation
{
    public const string T = "TCVN 10673:2015";

    /// <summary>
    /// D formats with this culture so numbers always use a dot as the decimal separator, whatever
    /// the machine's locale.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Column order matches the five fields CheckRows copies out of each DirectionCheck.
    /// </summary>
    public static readonly string[] CheckHeader = ["Chỉ tiêu", "Trị thực", "Giới hạn", "Kết luận", "Căn cứ"];

    /// <summary>Vị trí nghỉ của dây dọi = trung bình toạ độ dao động phải và trái (9.2.7, (17), (18)).</summary>
    public static (List<double> Rounds, double RestPos) RestPosition(IReadOnlyList<(double Right, double Left)> swings)
    {
        // Without this guard, Average would throw on an empty sequence; here the user gets a
        // readable message instead.
        if (swings.Count == 0) throw new ArgumentException("Chưa có số đọc biên độ dao động dây dọi.");
        // Each round's rest position is the midpoint of its right and left swing readings, e.g.
        // right 12.4 and left 10.0 give 11.2.
        var rounds = swings.Select(s => (s.Right + s.Left) / 2).ToList();
        return (rounds, rounds.Average());
    }

    /// <summary>Kiểm tra vị trí dây dọi xác định từ 2 lần chiếu độc lập (9.2.8.6); trả toạ độ trung bình.</summary>
    public static (DirectionCheck Check, NE Mean) PlumbTwice(NE p1, NE p2, ShaftLimits lim)
    {
        // Distance is in metres, so ×100 gives centimetres, e.g. 0.004 m becomes 0.4 cm, which is
        // compared with the dh.plumb limit.
        double mm = SurveyMath.Distance(p1, p2) * 100;
        // The 1e-9 slack lets a value equal to the limit pass despite floating-point error; the
        // returned position is the midpoint of the two projections.
        return (new DirectionCheck("Vị trí dây dọi 2 lần chiếu độc lập lệch nhau", $"{mm:0.0} cm",
            lim.Text("dh.plumb", "≤"), mm <= lim["dh.plumb"] + 1e-9, lim.Clause("dh.plumb")), (p1 + p2) * 0.5);
    }

    /// <summary>
    /// A list with fewer than two readings has no spread, so it yields 0 and spread checks then
    /// pass.
    /// </summary>
    private static double Spread(IReadOnlyList<double> v) => v.Count >= 2 ? v.Max() - v.Min() : 0;

    /// <summary>
    /// Giải tam giác từ một mức đo: trị tin cậy góc γ = trung bình N vòng đo (14)+(15), độ lệch
    /// trung phương m_γ từ độ chênh giữa các vòng (16); góc nhỏ và cạnh chưa biết qua định lý sin (25).
    /// </summary>
    public static TriangleSolution Solve(LinkLevelObs o, double mGammaPrior, string level)
    {
        if (o.Gamma.Count == 0) throw new ArgumentException($"{level}: chưa có góc γ.");
        if (o.SideA.Count == 0 || o.SideB.Count == 0 || o.SideC.Count == 0) throw new ArgumentException($"{level}: thiếu cạnh a, b hoặc c.");
        // Norm180 turns each round into a signed angle, and the sign records which side of the
        // wire line the station lies on; Run later uses this sign to turn azimuths.
        var gs = o.Gamma.Select(Angle.Norm180).ToList();
        // Mixing signs would average rounds toward zero and give a meaningless γ, so every round
        // must share the first round's sign.
        if (gs.Any(x => Math.Sign(x) != Math.Sign(gs[0])))
            throw new ArgumentException($"{level}: các vòng đo γ khác dấu — kiểm tra thứ tự ngắm A, B.");
        double gamma = gs.Average();
        int n = gs.Count;
        // With two or more rounds, m_γ is the sample standard deviation in degrees ×3600, giving
        // arcseconds. For example, rounds 0.5000° and 0.5010° have mean 0.5005°, squared
        // deviations summing to 5e-7 and divided by 1, so the result is about 2.5". With a single
        // round, the caller's prior value is used.
        double mGamma = n >= 2 ? Math.Sqrt(gs.Sum(x => (x - gamma) * (x - gamma)) / (n - 1)) * 3600 : mGammaPrior;
        // Each side is the mean of its repeated tape readings, and only the averaged values enter
        // the triangle.
        double a = o.SideA.Average(), b = o.SideB.Average(), c = o.SideC.Average();
        if (a <= 0 || b <= 0 || c <= 0) throw new ArgumentException($"{level}: cạnh phải dương.");
        double gAbs = Math.Abs(gamma);
        double sinGamma = Math.Sin(Angle.ToRad(gAbs));
        // On a tie (a equal to b), the small angle is placed at A.
        bool nearB = a <= b;                  // cạnh a đối diện góc α — góc nhỏ nằm tại điểm gần hơn (hình 55)
        double near = nearB ? a : b;
        // By the sine rule, sin(small) = near·sin γ / c. For example, near 5 m, γ 1° and c 4 m
        // give a ratio of 0.0218 and a small angle of about 1.25°.
        double ratio = near * sinGamma / c;
        // A tiny overshoot above 1 from rounding is tolerated, and the Min on the next line clamps
        // it so Asin stays defined.
        if (ratio > 1 + 1e-12) throw new ArgumentException($"{level}: tam giác không giải được (a·sin γ / c > 1) — kiểm tra a, b, c, γ.");
        double small = Angle.ToDeg(Math.Asin(Math.Min(1, ratio)));
        // The third angle follows from the angle sum of 180°, taking γ by its magnitude.
        double big = 180 - small - gAbs;
        // Small-angle error propagation: m_small = (near/c)·m_γ. For example, a ratio of 1.25 with
        // m_γ of 3" gives 3.75".
        double rElem = near / c;
        double mSmallAbs = rElem * mGamma;
        var sol = new TriangleSolution
        {
            Gamma = gamma, Rounds = n, MGamma = mGamma, MGammaPrior = n < 2, RoundSpread = Spread(gs) * 3600,
            A = a, B = b, C = c, NA = o.SideA.Count, NB = o.SideB.Count, NC = o.SideC.Count,
            SpreadA = Spread(o.SideA) * 1000, SpreadB = Spread(o.SideB) * 1000, SpreadC = Spread(o.SideC) * 1000,
            CCalc = Math.Sqrt(Math.Max(0, a * a + b * b - 2 * a * b * Math.Cos(Angle.ToRad(gAbs)))),
        };
        // The angle opposite the shorter of a and b is the small one, and the other vertex takes
        // the remaining large angle.
        sol.AngleA = nearB ? small : big;
        sol.AngleB = nearB ? big : small;
        // SmallApprox is the linear form γ·near/c, reported on the sheet beside the exact
        // sine-rule value.
        sol.NearB = nearB; sol.Small = small; sol.SmallApprox = gAbs * rElem;
        sol.Ratio = rElem; sol.MSmall = mSmallAbs;
        // If the angle at A is the large one, it equals 180 − small − γ, so the errors of small
        // and γ combine in quadrature.
        sol.MAngleA = nearB ? mSmallAbs : Math.Sqrt(mSmallAbs * mSmallAbs + mGamma * mGamma);
        // Closure is computed only when both δ and ε are present, as (ε − δ − γ) normalised and
        // expressed in arcseconds; a null skips the ε check.
        sol.Closure = o.Delta is double d && o.Epsilon is double e ? Angle.Norm180(e - d - gamma) * 3600 : null;
        return sol;
    }

    /// <summary>
    /// Fixed decimal places, three by default, e.g. D(1234.5) gives "1234.500", and D(x, 4) gives
    /// four places.
    /// </summary>
    private static string D(double v, int d = 3) => v.ToString("0." + new string('0', d), Inv);

    /// <summary>Các hạng mục kiểm tra một tam giác liên hệ (9.2.2–9.2.4).</summary>
    public static void CheckTriangle(TriangleSolution s, bool top, string label, ShaftLimits lim, List<DirectionCheck> checks)
    {
        // Checks are appended to the caller's list in a fixed order that the report keeps; top
        // only chooses which c-limit key applies.
        double gAbs = Math.Abs(s.Gamma);
        string near = s.NearB ? "α (tại A)" : "β (tại B)";
        checks.Add(new DirectionCheck($"{label}: góc γ tại trạm", Angle.ToDms(gAbs),
            lim.Text("dh.gamma", "≤"), gAbs <= lim["dh.gamma"] + 1e-12, lim.Clause("dh.gamma")));
        checks.Add(new DirectionCheck($"{label}: góc nhỏ {near}", Angle.ToDms(s.Small),
            lim.Text("dh.small", "≤"), s.Small <= lim["dh.small"] + 1e-12, lim.Clause("dh.small")));
        // Unlike the other checks, this one uses a strict less-than with no tolerance slack.
        checks.Add(new DirectionCheck($"{label}: giải góc nhỏ bằng định lý sin", Angle.ToDms(s.Small, 0),
            lim.Text("dh.sine", "<"), s.Small < lim["dh.sine"], lim.Clause("dh.sine")));
        checks.Add(new DirectionCheck($"{label}: SSTP góc tính m = ({(s.NearB ? "a" : "b")}/c)·m_γ (26)",
            $"{s.MSmall:0.0}\" ({(s.NearB ? "a" : "b")}/c = {s.Ratio:0.000})", lim.Text("dh.malpha", "≤"),
            s.MSmall <= lim["dh.malpha"] + 1e-9, lim.Clause("dh.malpha")));
        // With a single round, m_γ is only the prior, so the verdict is null (not assessed) rather
        // than pass or fail.
        checks.Add(new DirectionCheck($"{label}: SSTP đo góc γ" + (s.MGammaPrior ? " (tiên nghiệm — mới 1 vòng)" : $" ({s.Rounds} vòng)"), $"{s.MGamma:0.0}\"",
            lim.Text("dh.mgamma", "≤"), s.MGammaPrior ? null : s.MGamma <= lim["dh.mgamma"] + 1e-9, lim.Clause("dh.mgamma")));
        // A spread between rounds exists only with at least two rounds, so the row is omitted
        // otherwise.
        if (s.Rounds >= 2)
            checks.Add(new DirectionCheck($"{label}: chênh γ giữa các vòng đo", $"{s.RoundSpread:0.0}\"",
                lim.Text("dh.rounds", "≤"), s.RoundSpread <= lim["dh.rounds"] + 1e-9, lim.Clause("dh.rounds")));
        if (s.Closure is double cl)
            checks.Add(new DirectionCheck($"{label}: hiệu ε − δ − γ", $"{cl:+0.0;-0.0}\"", lim.Text("dh.eps", "≤"),
                Math.Abs(cl) <= lim["dh.eps"] + 1e-9, lim.Clause("dh.eps")));
        // The required count is stored as a double and truncated to int; the smallest count among
        // a, b and c must reach it.
        int need = (int)lim["dh.sides_n"];
        checks.Add(new DirectionCheck($"{label}: số lần đo cạnh a / b / c", $"{s.NA} / {s.NB} / {s.NC}", $"≥ {need} lần",
            Math.Min(s.NA, Math.Min(s.NB, s.NC)) >= need, lim.Clause("dh.sides_n")));
        // Only the worst of the three side spreads, in millimetres, is judged against the limit.
        double spread = Math.Max(s.SpreadA, Math.Max(s.SpreadB, s.SpreadC));
        checks.Add(new DirectionCheck($"{label}: chênh các lần đo một cạnh (a / b / c)", $"{s.SpreadA:0.0} / {s.SpreadB:0.0} / {s.SpreadC:0.0} mm",
            lim.Text("dh.sides_spread", "≤"), spread <= lim["dh.sides_spread"] + 1e-9, lim.Clause("dh.sides_spread")));
        // Surface and underground triangles have separate limits on computed-minus-measured c.
        string ckey = top ? "dh.c_top" : "dh.c_bottom";
        // The difference is in millimetres, e.g. a computed 4.0012 m against a measured 4.0000 m
        // gives +1.2 mm.
        double cDiffMm = (s.CCalc - s.C) * 1000;
        checks.Add(new DirectionCheck($"{label}: c tính √(a² + b² − 2ab·cos γ) so với c đo", $"{s.CCalc:0.0000} / {s.C:0.0000} m ({cDiffMm:+0.0;-0.0} mm)",
            lim.Text(ckey, "≤"), Math.Abs(cDiffMm) <= lim[ckey] + 1e-9, lim.Clause(ckey)));
    }

    // ---------------- Một tầng giếng ----------------
    /// <summary>
    /// Một lần định hướng qua một giếng: giải tam giác liên hệ trên mặt đất và dưới hầm, chuyền
    /// phương vị và toạ độ từ cạnh C–D qua hai dây dọi xuống cạnh khởi tính C'–D'.
    /// </summary>
    public static LinkRunResult Run(NE c, NE d, LinkRun run, LinkOptions o, ShaftLimits lim, string label = "")
    {
        // A station and target closer than 1 cm cannot define a starting azimuth.
        if (SurveyMath.Distance(c, d) < 0.01) throw new ArgumentException("Trạm mặt đất C trùng điểm định hướng D.");
        // δ is required at both levels because the azimuth chain starts from it; ε is optional and
        // only feeds the closure check.
        if (run.Top.Delta is not double delta) throw new ArgumentException($"{label}mặt đất: chưa có góc δ (từ D tới dây A).");
        if (run.Bottom.Delta is not double delta2) throw new ArgumentException($"{label}dưới hầm: chưa có góc δ' (từ D' tới dây A).");

        // Both levels share the same prior m_γ, which is used when only one round was measured.
        var top = Solve(run.Top, o.MGammaPrior, label + "mặt đất");
        var bot = Solve(run.Bottom, o.MGammaPrior, label + "dưới hầm");

        // ----- Đưa qua mặt đất: tam giác C – dây A – dây B -----
        double alphaCD = SurveyMath.Azimuth(c, d);
        // δ is added clockwise to the C→D azimuth to give the direction from the station to wire
        // A.
        double alphaCA = Angle.Norm360(alphaCD + delta);
        // Side b of the surface triangle is taken as the station-to-wire-A distance.
        var wireA = SurveyMath.Forward(c, alphaCA, top.B);      // C → A
        // The back azimuth A→C is turned by the angle at A, and the sign of γ chooses the turn
        // direction. For example, with αCA 45°, γ > 0 and an angle at A of 178.7°, the result is
        // 45 + 180 − 178.7 = 46.3°.
        double alphaAB = Angle.Norm360(alphaCA + 180 - Math.Sign(top.Gamma) * top.AngleA);
        // Wire B is placed from A along the measured surface wire spacing c.
        var wireB = SurveyMath.Forward(wireA, alphaAB, top.C);  // A → B

        // ----- Đưa xuống hầm: từ dây A tới trạm C', rồi C' → D' -----
        double alphaAC2 = Angle.Norm360(alphaAB + Math.Sign(bot.Gamma) * bot.AngleA);
        // C' is placed from wire A along side b' of the underground triangle.
        var station2 = SurveyMath.Forward(wireA, alphaAC2, bot.B);
        // Adding 180° reverses A→C' into C'→A, and subtracting δ' then gives the azimuth of C'→D'.
        double alphaC2D2 = Angle.Norm360(alphaAC2 + 180 - delta2);

        // D' is computed only when a positive target distance was entered.
        var d2 = run.TargetDist is double td && td > 0 ? SurveyMath.Forward(station2, alphaC2D2, td) : (NE?)null;

        // ----- SSTP chuyền phương vị, có xét sai số chiếu dây dọi -----
        double cAvg = (top.C + bot.C) / 2;
        // Each wire may be displaced by the projection error (mm converted to m), √2 accounts for
        // two wires, and the result is divided by the mean wire spacing and scaled to arcseconds.
        // For example, 1 mm over 4 m gives about 72.9".
        double mCchord = o.ProjectionMm > 0 ? 206264.80624709636 * Math.Sqrt(2) * o.ProjectionMm / 1000 / cAvg : 0;   // ρ''·√2·m_proj/D
        // The chain passes through the angle at A on each level plus both γ angles, so these terms
        // and the projection term are summed in quadrature.
        double mVz = Math.Sqrt(top.MGamma * top.MGamma + top.MAngleA * top.MAngleA + bot.MAngleA * bot.MAngleA + bot.MGamma * bot.MGamma + mCchord * mCchord);

        var res = new LinkRunResult
        {
            Top = top, Bottom = bot, AlphaCD = alphaCD, AlphaCA = alphaCA, WireA = wireA, WireB = wireB,
            AlphaAB = alphaAB, AlphaAC2 = alphaAC2, C2 = station2, AlphaC2D2 = alphaC2D2, D2 = d2,
            MTransfer = mVz, CDiffMm = (top.C - bot.C) * 1000,
        };
        CheckTriangle(top, true, label + "Mặt đất", lim, res.Checks);
        CheckTriangle(bot, false, label + "Dưới hầm", lim, res.Checks);
        // Compares the wire spacing measured on the surface with that measured underground, in
        // millimetres.
        res.Checks.Add(new DirectionCheck(label + "Khoảng cách 2 dây dọi mặt đất – dưới hầm chênh", $"{res.CDiffMm:+0.0;-0.0} mm", lim.Text("dh.c_diff", "≤"),
            Math.Abs(res.CDiffMm) <= lim["dh.c_diff"] + 1e-9, lim.Clause("dh.c_diff")));
        res.Checks.Add(new DirectionCheck(label + "SSTP chuyền phương vị xuống cạnh C'D'" + (o.ProjectionMm > 0 ? $" (có sai số chiếu {o.ProjectionMm:0.0} mm)" : " (chưa xét sai số chiếu dây dọi)"),
            $"{mVz:0.0}\"", lim.Text("dh.transfer", "≤"), mVz <= lim["dh.transfer"] + 1e-9, lim.Clause("dh.transfer")));
        return res;
    }

    /// <summary>Một mức giếng: một hoặc nhiều lần định hướng (each run = một bộ số đọc đầy đủ), rồi kiểm tra hàng chỉ tiêu.</summary>
    public static LinkResult OneShaft(NE c, NE d, IReadOnlyList<LinkRun> runs, LinkOptions o, ShaftLimits lim,
        string station2 = "C'", string target2 = "D'")
    {
        // Empty runs are skipped, so a run's "Lần i" number counts only non-empty runs.
        var used = runs.Where(r => !r.IsEmpty).ToList();
        if (used.Count == 0) throw new ArgumentException("Chưa có số liệu đo nối lần nào.");
        // A label prefix is added only when there are several runs, so a single run's check items
        // stay unprefixed.
        var rs = used.Select((r, i) => Run(c, d, r, o, lim, used.Count > 1 ? $"Lần {i + 1} — " : "")).ToList();

        // Only the first two runs enter the azimuth. The signed difference is normalised before
        // halving so that values straddling north average correctly, e.g. 359°59'50" and 0°00'10"
        // give a difference of +20" and a mean of 0°00'00".
        double az = rs[0].AlphaC2D2;
        double? diff = null;
        if (rs.Count >= 2)
        {
            diff = Angle.Norm180(rs[1].AlphaC2D2 - rs[0].AlphaC2D2) * 3600;
            az = Angle.Norm360(rs[0].AlphaC2D2 + diff.Value / 3600 / 2);
        }
        // C' is the plain mean of every run's station coordinates.
        var c2 = rs.Aggregate(new NE(0, 0), (s, x) => s + x.C2) * (1.0 / rs.Count);
        // D' is averaged only if every run produced it; otherwise it is omitted.
        NE? d2 = rs.All(x => x.D2 is not null) ? rs.Aggregate(new NE(0, 0), (s, x) => s + x.D2!.Value) * (1.0 / rs.Count) : null;
        var res = new LinkResult { Azimuth = az, C2 = c2, D2 = d2, DiffSec = diff, Station2 = station2, Target2 = target2 };
        res.Runs.AddRange(rs);

        // The depth check is added only when a positive depth was entered.
        if (o.Depth > 0)
            res.Checks.Add(new DirectionCheck("Chiều sâu giếng (định hướng qua một giếng)", $"{o.Depth:0.0} m",
                lim.Text("dh.depth", "≤"), o.Depth <= lim["dh.depth"] + 1e-9, lim.Clause("dh.depth")));
        // With fewer than two runs, TwoRuns receives nulls and reports a failed "no second run"
        // row.
        res.Checks.Add(TwoRuns("Phương vị cạnh khởi tính 2 lần độc lập lệch nhau", rs.Count < 2 ? null : rs[0].AlphaC2D2,
            rs.Count < 2 ? null : rs[1].AlphaC2D2, o.Levels, "dh.two", lim).Check);
        // Per-run triangle checks follow the summary checks in the report order.
        foreach (var r in rs) res.Checks.AddRange(r.Checks);
        if (rs.Count < 2) res.Warnings.Add("Mới có 1 lần định hướng — TCVN yêu cầu 2 lần độc lập (9.1.2).");
        // The 2° warning threshold is fixed here and does not come from ShaftLimits.
        if (rs.Any(r => r.Top.Small > 2 || Math.Abs(r.Top.Gamma) > 2 || r.Bottom.Small > 2 || Math.Abs(r.Bottom.Gamma) > 2))
            res.Warnings.Add("Góc γ hoặc góc nhỏ > 2°: nên đặt trạm sát đường nối 2 dây dọi hơn (9.2.11.2).");
        if (o.ProjectionMm <= 0) res.Warnings.Add("SSTP chuyền phương vị chưa gồm sai số chiếu dây dọi — nhập sai số chiếu (mm) nếu đã ước tính.");
        return res;
    }

    /// <summary>Hai lần đo một đại lượng, kiểm tra độ lệch theo giới hạn / √số mức (9.1.2); trả trung bình và hiệu (giây cung).</summary>
    public static (DirectionCheck Check, double? Mean, double? DiffSec) TwoRuns(string item, double? az1, double? az2, int levels, string key, ShaftLimits lim)
    {
        // levels is floored at 1. The limit is in minutes, so ×60 gives seconds, and it is divided
        // by √levels; e.g. 2' over 4 levels gives 60".
        int k = Math.Max(1, levels);
        double limSec = lim[key] * 60 / Math.Sqrt(k);
        string limit = k > 1 ? $"≤ {lim[key]:0.##}'/√{k} = {limSec:0}\"" : lim.Text(key, "≤");
        // If either value is missing, the check fails and the mean is whichever value exists.
        if (az1 is not double a || az2 is not double b)
            return (new DirectionCheck(item, "chưa có lần 2", limit, false, lim.Clause(key)), az1 ?? az2, null);
        // The signed difference b − a is normalised across north; the mean lies half of it past a.
        double diff = Angle.Norm180(b - a) * 3600;
        return (new DirectionCheck(item, $"{Math.Abs(diff):0.0}\"", limit, Math.Abs(diff) <= limSec + 1e-9, lim.Clause(key)),
            Angle.Norm360(a + diff / 3600 / 2), diff);
    }

    // ---------------- Đường chuyền qua 2 giếng (9.3, hình 59–60) ----------------
    /// <summary>
    /// Đường chuyền dưới hầm nối hai dây dọi qua 2 giếng: tính toạ độ trong hệ giả định, quay về
    /// phương vị đường nối A → B, phân bố sai số khép toạ độ theo tỷ lệ chiều dài cạnh; dự báo
    /// SSTP phương vị cạnh đầu bằng sai phân theo góc đo, cạnh đo và toạ độ hai dây dọi.
    /// </summary>
    public static TwoShaftResult TwoShafts(TwoShaftInput inp, ShaftLimits lim)
    {
        // Rows with blank names are dropped first, so all later indices refer to the remaining
        // points.
        var rows = inp.Rows.Where(r => r.Name.Trim().Length > 0).ToList();
        // First reruns the whole local traverse and fit, returning the azimuth of the first side;
        // the error loops below differentiate it numerically.
        double First(IReadOnlyList<double> ang, IReadOnlyList<double> ds, NE a, NE b)
        {
            var pts = FitTwo(a, b, LocalTraverse(ang, ds, inp.Kind), ds, out _, out _, out _);
            return SurveyMath.Azimuth(pts[0], pts[1]);
        }

        if (rows.Count < 2) throw new ArgumentException("Đường chuyền dưới hầm cần ít nhất 2 điểm (dây A … dây B).");
        if (SurveyMath.Distance(inp.A, inp.B) < 0.01) throw new ArgumentException("Hai dây dọi A, B trùng nhau.");

        var ds = new List<double>();
        // A row's distance is the side to the next row, so the last row's distance is never read;
        // a missing or non-positive distance throws.
        for (int i = 0; i + 1 < rows.Count; i++) ds.Add(rows[i].Dist is double dist && dist > 0 ? dist : throw new ArgumentException($"Thiếu cạnh {rows[i].Name} → {rows[i + 1].Name}."));
        var ang = new List<double>();
        // Angles are read only at interior points, because the end points are the wires
        // themselves.
        for (int i = 1; i + 1 < rows.Count; i++) ang.Add(rows[i].Angle ?? throw new ArgumentException($"Thiếu góc đo tại {rows[i].Name}."));

        var local = LocalTraverse(ang, ds, inp.Kind);
        var fitted = FitTwo(inp.A, inp.B, local, ds, out double rot, out var f, out var rotated);
        // distL is the wire spacing from the surface coordinates; distP is the same span from the
        // unrotated local traverse.
        double distL = SurveyMath.Distance(inp.A, inp.B), distP = SurveyMath.Distance(local[0], local[^1]);
        double az1 = SurveyMath.Azimuth(fitted[0], fitted[1]);

        double mk = 0;                                            // dự báo hàm mục tiêu m_K
        for (int i = 0; i < ang.Count; i++)                       // SSTP góc đo m_β
        {
            // Each angle is perturbed by ±1", giving a central difference in arcseconds of
            // first-side azimuth per arcsecond of angle, which is weighted by m_β².
            const double dda = 1.0 / 3600;
            var up = ang.ToList(); up[i] += dda;
            var dn = ang.ToList(); dn[i] -= dda;
            double dAlpha = Angle.Norm180(First(up, ds, inp.A, inp.B) - First(dn, ds, inp.A, inp.B)) * 3600 / 2;
            mk += dAlpha * dAlpha * inp.MBeta * inp.MBeta;
        }
        for (int i = 0; i < ds.Count; i++)                        // SSTP chiều dài: m_S = m_dlA + ppm·S
        {
            // Each side is perturbed by ±1 mm, so dAlpha is in arcseconds per metre and needs m_S
            // in metres.
            const double sh = 0.001;
            var up = ds.ToList(); up[i] += sh;
            var dn = ds.ToList(); dn[i] -= sh;
            double d = First(ang, up, inp.A, inp.B) - First(ang, dn, inp.A, inp.B);
            double dAlpha = Angle.Norm180(d) * 3600 / (2 * sh);
            // m_S in millimetres is DistA plus ppm·S/1000, then converted to metres; e.g. 2 mm + 2
            // ppm over 100 m gives 2.2 mm, or 0.0022 m.
            double mS = (inp.DistA + inp.DistPpm * ds[i] / 1000) / 1000;
            mk += dAlpha * dAlpha * mS * mS;
        }
        // Perturbs A north, A east, B north and B east by 1 mm in turn; the central difference
        // spans 0.002 m, and each coordinate's error is the point error divided by √2.
        foreach (var (da, db) in new[] { (new NE(0.001, 0), new NE(0, 0)), (new NE(0, 0.001), new NE(0, 0)), (new NE(0, 0), new NE(0.001, 0)), (new NE(0, 0), new NE(0, 0.001)) })
        {
            double dAlpha = Angle.Norm180(First(ang, ds, inp.A + da, inp.B + db) - First(ang, ds, inp.A - da, inp.B - db)) * 3600 / 0.002;
            double m = (da.Length > 0 ? inp.MA : inp.MB) / Math.Sqrt(2);
            mk += dAlpha * dAlpha * m * m;
        }
        double mkSec = Math.Sqrt(mk);
        // Error of the A→B azimuth from the two wire positions alone, in arcseconds: ρ''·√((m_A² +
        // m_B²)/2) / spacing.
        double mab = 206264.80624709636 * Math.Sqrt((inp.MA * inp.MA + inp.MB * inp.MB) / 2) / distL;

        var res = new TwoShaftResult
        {
            CSurface = distL, CUnder = distP, Rotation = rot, FN = f.N, FE = f.E,
            Length = ds.Sum(), FirstAzimuth = az1, MAB = mab, MK = mkSec,
        };
        double cum = 0;
        // cum is the chainage from the first point, used for the points table.
        for (int i = 0; i < rows.Count; i++) { if (i > 0) cum += ds[i - 1]; res.Points.Add(new TwoShaftPoint(rows[i].Name.Trim(), local[i], rotated[i], fitted[i], cum)); }
        res.Checks.Add(new DirectionCheck("Dự báo SSTP phương vị đường nối 2 dây dọi", $"{mab:0.0}\"", lim.Text("dh.ab", "≤"),
            mab <= lim["dh.ab"] + 1e-9, lim.Clause("dh.ab")));
        res.Checks.Add(new DirectionCheck($"Dự báo SSTP cạnh định hướng {rows[0].Name.Trim()} → {rows[1].Name.Trim()} (M_αK)", $"{mkSec:0.0}\"",
            lim.Text("dh.k", "≤"), mkSec <= lim["dh.k"] + 1e-9, lim.Clause("dh.k")));
        // The relative closure is shown as 1/(length/f_S); a near-zero f_S prints 1/1000000000
        // instead of dividing by zero. The null verdict marks this row as information only.
        res.Checks.Add(new DirectionCheck("Sai số khép toạ độ f_S (phân bố tỷ lệ chiều dài cạnh)",
            $"{res.FS * 1000:0.0} mm = 1/{(res.FS > 1e-9 ? res.Length / res.FS : 1e9):0}", "—", null, "TCVN 10673:2015 9.3.3"));
        res.Checks.Add(new DirectionCheck("Khoảng cách 2 dây dọi: mặt đất – đường chuyền dưới hầm",
            $"{distL:0.000} / {distP:0.000} m ({(distP - distL) * 1000:+0.0;-0.0} mm)", "—", null, "TCVN 10673:2015 9.3"));
        // This warning is added on every call, because the method handles one orientation run at a
        // time.
        res.Warnings.Add("TCVN 9.3.3: định hướng 2 lần độc lập, trị chính thức = trung bình — ghi mỗi lần vào sổ định hướng rồi so 2 lần.");
        return res;
    }

    /// <summary>Toạ độ đường chuyền trong hệ giả định: điểm đầu (0, 0), cạnh đầu có phương vị 0.</summary>
    public static List<NE> LocalTraverse(IReadOnlyList<double> angles, IReadOnlyList<double> dists, AngleKind kind)
    {
        // The output has one more point than dists; angles must hold dists − 1 values, one per
        // interior point.
        var pts = new List<NE> { new(0, 0) };
        double az = 0;                                  // phương vị giả định của cạnh đầu
        for (int i = 0; i < dists.Count; i++)
        {
            // Left angles add and right angles subtract, each with a 180° reversal, so a left
            // angle of 180° continues straight on.
            if (i > 0) az = Angle.Norm360(kind == AngleKind.Left ? az + angles[i - 1] - 180 : az - angles[i - 1] + 180);
            pts.Add(SurveyMath.Forward(pts[^1], az, dists[i]));
        }
        return pts;
    }

    /// <summary>
    /// Đặt điểm đầu trùng dây A, quay cả đường chuyền cho hướng điểm đầu → điểm cuối trùng hướng A → B, rồi phân bố tỷ lệ chiều dài
    /// cạnh chỗ hở; trả toạ độ nội suy, cùng góc xoay, hở và toạ độ sau quay.
    /// </summary>
    private static List<NE> FitTwo(NE a, NE b, List<NE> local, IReadOnlyList<double> dists, out double rot, out NE f, out List<NE> rotated)
    {
        // rot is the signed turn that aligns the local start→end direction with A→B.
        rot = Angle.Norm180(SurveyMath.Azimuth(a, b) - SurveyMath.Azimuth(local[0], local[^1]));
        // Rotating clockwise in (N, E) keeps azimuths clockwise from north, e.g. rot 90° sends the
        // point (1, 0) to (0, 1).
        double cs = Math.Cos(Angle.ToRad(rot)), sn = Math.Sin(Angle.ToRad(rot));
        // Quay cả chuỗi quanh điểm đầu; hở ở điểm cuối được phân bố theo tỷ lệ chiều dài cộng dồn từ đầu (hình 60).
        rotated = local.Select(p => a + new NE(p.N * cs - p.E * sn, p.N * sn + p.E * cs)).ToList();
        // Once the direction matches, the misclosure f at the last point comes only from the
        // length mismatch and angle errors.
        f = rotated[^1] - b;
        double total = dists.Sum();
        double run = 0;
        var result = new List<NE>();
        // Each point is corrected in proportion to its chainage, so the first point stays on A and
        // the last point lands exactly on B.
        for (int i = 0; i < rotated.Count; i++) { if (i > 0) run += dists[i - 1]; result.Add(rotated[i] - f * (total > 0 ? run / total : 0)); }
        return result;
    }

    // ---------------- Con quay ----------------
    /// <summary>Phương vị cạnh từ 2 lần đo con quay, có hằng số máy và hội tụ kinh tuyến (9.2.9.5, (19)–(21)); toạ độ lấy từ danh mục mốc — cảnh báo khi điểm chưa có toạ độ.</summary>
    public static GyroResult Gyro(IReadOnlyList<GyroRow> rows, double constantSec, Func<string, NE?> pos, Func<NE, double>? convergence, ShaftLimits lim)
    {
        var r = new GyroResult();
        // Rows without both end names are skipped entirely.
        foreach (var row in rows.Where(x => x.From.Trim().Length > 0 && x.To.Trim().Length > 0))
        {
            var p1 = pos(row.From.Trim());
            var p2 = pos(row.To.Trim());
            // Convergence is taken at the From point, and only when its coordinates are known and
            // a convergence function exists; otherwise 0.
            double gammaFrom = p1 is { } q && convergence is not null ? convergence(q) : 0;
            // Grid azimuth = gyro reading + instrument constant (seconds converted to degrees) +
            // convergence, normalised to 0–360.
            double? az1 = row.Read1 is double t1 ? Angle.Norm360(t1 + constantSec / 3600 + gammaFrom) : null;
            double? az2 = row.Read2 is double t2 ? Angle.Norm360(t2 + constantSec / 3600 + gammaFrom) : null;
            // Passing levels = 1 applies the full dh.gyro_two limit with no √k reduction.
            var c = TwoRuns("Cạnh " + row.From.Trim() + " → " + row.To.Trim() + ": 2 lần con quay lệch nhau", az1, az2, 1, "dh.gyro_two", lim);
            double? mean = c.Mean;
            double? diff = c.DiffSec;
            // A side's midpoint exists only when both end points are known, and it feeds the
            // spacing checks below.
            r.Sides.Add(new GyroSide(row.Level.Trim(), row.From.Trim(), row.To.Trim(), gammaFrom, az1, az2, diff, mean, p1 is { } a && p2 is { } b ? (a + b) * 0.5 : null));
            r.Checks.Add(c.Check);
            if (p1 is null) r.Warnings.Add($"Điểm {row.From.Trim()} chưa có trong danh mục mốc — chưa tính độ hội tụ kinh tuyến, khoảng cách các cạnh.");
        }
        // Trong cùng một mức phải gom đủ cạnh định hướng bằng con quay (9.2.9.3)
        foreach (var level in r.Sides.GroupBy(s => s.Level))
        {
            var sides = level.ToList();
            string tag = level.Key.Length > 0 ? $"Mức {level.Key}" : "Mức (chưa ghi)";
            // Fewer than two sides gives a null verdict, not a failure, since a single side
            // measured both ways is also accepted.
            r.Checks.Add(new DirectionCheck($"{tag}: số cạnh định hướng con quay", sides.Count.ToString(Inv),
                "≥ 2 (đường chuyền ngắn: 1 cạnh, đo đi – về)", sides.Count >= 2 ? true : null, lim.Clause("dh.gyro_min")));
            // Consecutive sides in input order are compared by the distance between their
            // midpoints, which must lie within the min–max band.
            for (int i = 0; i + 1 < sides.Count; i++)
            {
                string item = $"{tag}: khoảng cách cạnh {sides[i].From}–{sides[i].To} và {sides[i + 1].From}–{sides[i + 1].To}";
                if (sides[i].Mid is NE m1 && sides[i + 1].Mid is NE m2)
                {
                    double d = SurveyMath.Distance(m1, m2);
                    r.Checks.Add(new DirectionCheck(item, $"{d:0} m", $"{lim["dh.gyro_min"]:0} – {lim["dh.gyro_max"]:0} m",
                        d >= lim["dh.gyro_min"] - 1e-9 && d <= lim["dh.gyro_max"] + 1e-9, lim.Clause("dh.gyro_min")));
                }
                else r.Checks.Add(new DirectionCheck(item, "thiếu toạ độ", $"{lim["dh.gyro_min"]:0} – {lim["dh.gyro_max"]:0} m", null, lim.Clause("dh.gyro_min")));
            }
        }
        if (convergence is null) r.Warnings.Add("Bản vẽ chưa khai báo hệ toạ độ — độ hội tụ kinh tuyến lấy bằng 0.");
        return r;
    }

    // ---------------- Hạng mục kiểm tra ngoài liên hệ ----------------
    /// <summary>Mốc tiệm cận (6.1.4), độ chính xác lưới (6.1.5, 9.4) và độ dốc giếng nghiêng (9.1.3, 9.2.12.2).</summary>
    public static List<DirectionCheck> AditChecks(double? approachDist, bool approachGrade1, double? inclineDeg, ShaftLimits lim)
    {
        // With no approach distance, the value reads "chưa có toạ độ" and the verdict is null; the
        // grade-1 row is a plain yes/no requirement.
        var checks = new List<DirectionCheck>
        {
            new("Mốc tiệm cận cách cửa lò / miệng giếng", approachDist is double q ? $"{q:0.0} m" : "chưa có toạ độ",
                lim.Text("dh.approach", "≤"), approachDist is double q2 ? q2 <= lim["dh.approach"] + 1e-9 : null, lim.Clause("dh.approach")),
            new("Mốc tiệm cận có độ chính xác tương đương lưới khu vực cấp 1", approachGrade1 ? "có" : "không", "bắt buộc",
                approachGrade1, "TCVN 10673:2015 6.1.4, 6.1.5, 9.4"),
        };
        // The incline check is added only when an incline angle is given.
        if (inclineDeg is double g)
            checks.Add(new DirectionCheck("Độ dốc giếng nghiêng (định hướng bằng đường chuyền qua giếng)", $"{g:0.0}°",
                lim.Text("dh.incline", "≤"), g <= lim["dh.incline"] + 1e-9, lim.Clause("dh.incline")));
        return checks;
    }

    /// <summary>
    /// Each row's fields follow CheckHeader's column order.
    /// </summary>
    public static List<string[]> CheckRows(IEnumerable<DirectionCheck> checks) => checks.Select(c => new[] { c.Item, c.Value, c.Limit, c.Verdict, c.Clause }).ToList();

    /// <summary>
    /// Sổ tính định hướng qua một giếng: kết quả, số liệu tam giác liên hệ mặt đất và dưới hầm của
    /// từng lần đo, rồi bảng kiểm tra chỉ tiêu.
    /// </summary>
    public static List<SheetBlock> OneShaftSheet(LinkResult r, string topStation, string topTarget)
    {
        // Nine rows per run, each prefixed "Lần k:" when there are several runs.
        var calc = new List<string[]>();
        for (int k = 0; k < r.Runs.Count; k++)
        {
            var run = r.Runs[k];
            string tag = r.Runs.Count > 1 ? $"Lần {k + 1}: " : "";
            calc.Add([tag + $"Mặt đất γ ({run.Top.Rounds} vòng) · a · b · c", Angle.ToDms(run.Top.Gamma) + " · " + D(run.Top.A, 4) + " · " + D(run.Top.B, 4) + " · " + D(run.Top.C, 4) + " m", "9.2.11"]);
            calc.Add([tag + "Mặt đất: góc tại A · tại B (định lý sin)", Angle.ToDms(run.Top.AngleA) + " · " + Angle.ToDms(run.Top.AngleB) + $"  ((25): {Angle.ToDms(run.Top.SmallApprox)})", "9.2.11.3 (25)"]);
            calc.Add([tag + $"Phương vị {topStation}→{topTarget} · {topStation}→A · A→B", Angle.ToDms(run.AlphaCD) + " · " + Angle.ToDms(run.AlphaCA) + " · " + Angle.ToDms(run.AlphaAB), ""]);
            calc.Add([tag + "Dây A · dây B (X, Y)", D(run.WireA.N) + ", " + D(run.WireA.E) + " · " + D(run.WireB.N) + ", " + D(run.WireB.E), ""]);
            calc.Add([tag + $"Dưới hầm γ' ({run.Bottom.Rounds} vòng) · a' · b' · c'", Angle.ToDms(run.Bottom.Gamma) + " · " + D(run.Bottom.A, 4) + " · " + D(run.Bottom.B, 4) + " · " + D(run.Bottom.C, 4) + " m", "9.2.11"]);
            calc.Add([tag + "Dưới hầm: góc tại A · tại B", Angle.ToDms(run.Bottom.AngleA) + " · " + Angle.ToDms(run.Bottom.AngleB) + $"  ((25): {Angle.ToDms(run.Bottom.SmallApprox)})", "9.2.11.3 (25)"]);
            calc.Add([tag + $"Phương vị A→{r.Station2} · {r.Station2}→{r.Target2}", Angle.ToDms(run.AlphaAC2) + " · " + Angle.ToDms(run.AlphaC2D2), ""]);
            calc.Add([tag + $"Toạ độ {r.Station2}" + (run.D2 is not null ? $" · {r.Target2}" : ""), D(run.C2.N) + ", " + D(run.C2.E) + (run.D2 is { } q ? " · " + D(q.N) + ", " + D(q.E) : ""), ""]);
            calc.Add([tag + "SSTP chuyền phương vị", $"{run.MTransfer:0.0}\"", "9.2.10"]);
        }
        var result = new List<string[]>
        {
            new[] { "Phương vị cạnh khởi tính " + r.Station2 + " → " + r.Target2, Angle.ToDms(r.Azimuth), r.Runs.Count > 1 ? "Trung bình 2 lần (9.1.2)" : "1 lần" },
            new[] { "Toạ độ " + r.Station2, "X " + D(r.C2.N) + " · Y " + D(r.C2.E), "" },
        };
        // The D' row appears only when every run produced D'.
        if (r.D2 is NE d) result.Add(["Toạ độ " + r.Target2, "X " + D(d.N) + " · Y " + D(d.E), ""]);
        if (r.DiffSec is double diff) result.Add(["2 lần lệch nhau", $"{Math.Abs(diff):0.0}\"", "9.1.2"]);
        foreach (var w in r.Warnings) result.Add(["Lưu ý", w, ""]);
        // Blocks are returned as result summary first, then triangle data, then checks.
        return
        [
            new SheetBlock("KẾT QUẢ ĐỊNH HƯỚNG", ["Đại lượng", "Trị số", "Căn cứ"], result),
            new SheetBlock("SỐ LIỆU TAM GIÁC LIÊN HỆ", ["Đại lượng", "Trị số", "Căn cứ"], calc),
            new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", CheckHeader, CheckRows(r.Checks)),
        ];
    }

    /// <summary>
    /// Points[0] and Points[1] always exist because TwoShafts rejects fewer than two rows. The
    /// points table shows local and final coordinates; the rotated-only stage is not printed.
    /// </summary>
    public static List<SheetBlock> TwoShaftSheet(TwoShaftResult r)
    {
        var summary = new List<string[]>
        {
            new[] { "Khoảng cách 2 dây dọi mặt đất / dưới hầm", D(r.CSurface) + " / " + D(r.CUnder) + " m", "9.3" },
            new[] { "Góc xoay hệ giả định → hệ toạ độ", Angle.ToDms(r.Rotation), "" },
            new[] { "Sai số khép f_X · f_Y · f_S", $"{r.FN * 1000:+0.0;-0.0} · {r.FE * 1000:+0.0;-0.0} · {r.FS * 1000:0.0} mm", "9.3.3" },
            new[] { "Chiều dài đường chuyền", D(r.Length, 2) + " m", "" },
            new[] { "Phương vị cạnh đầu " + r.Points[0].Name + " → " + r.Points[1].Name, Angle.ToDms(r.FirstAzimuth), "" },
        };
        foreach (var w in r.Warnings) summary.Add(["Lưu ý", w, ""]);
        var pts = r.Points.Select(p => new[] { p.Name, D(p.Cum, 2), D(p.Local.N), D(p.Local.E), D(p.Final.N), D(p.Final.E) }).ToList();
        return
        [
            new SheetBlock("KẾT QUẢ ĐỊNH HƯỚNG QUA 2 GIẾNG", ["Đại lượng", "Trị số", "Căn cứ"], summary),
            new SheetBlock("TOẠ ĐỘ ĐƯỜNG CHUYỀN DƯỚI HẦM", ["Điểm", "Cộng dồn (m)", "x giả định", "y giả định", "X", "Y"], pts),
            new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", CheckHeader, CheckRows(r.Checks)),
        ];
    }

    public static List<SheetBlock> GyroSheet(GyroResult r, double constantSec)
    {
        // Convergence is stored in degrees and printed in signed arcseconds; a missing azimuth
        // leaves its cell empty.
        var rows = r.Sides.Select(s => new[]
        {
            s.Level, s.From + " → " + s.To, $"{s.Convergence * 3600:+0.0;-0.0}\"",
            s.Grid1 is double a ? Angle.ToDms(a) : "",
            s.Grid2 is double b ? Angle.ToDms(b) : "",
            s.DiffSec is double d ? $"{Math.Abs(d):0.0}\"" : "",
            s.Mean is double m ? Angle.ToDms(m) : "",
        }).ToList();
        return
        [
            new SheetBlock($"CON QUAY — hằng số máy Δ = {constantSec:+0.0;-0.0}\"",
                ["Mức", "Cạnh", "Hội tụ γ", "Phương vị lần 1", "Phương vị lần 2", "Lệch", "Trung bình"], rows),
            new SheetBlock("KIỂM TRA THEO TCVN 10673:2015", CheckHeader, CheckRows(r.Checks)),
        ];
    }
}
