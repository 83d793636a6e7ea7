/*
 * Turns adjustment results into check rows; each row holds a label, the measured text, the limit
 * text, a nullable verdict, a source and sometimes a provisional flag. Traverse, Plan and Height
 * each build their own list from their result type and the chosen grade. All three read limits
 * from the grade, and a missing limit drops the row or leaves its verdict null. Traverse and Plan
 * both end with the shared Sides checks. Traverse can also call PredictedClosure for an expected
 * f_S that the grade allows.
 */
using static DraneVik.Plugin.Features.Survey.Logic.ToleranceTable;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Chấm tiêu chuẩn từng lưới: biến kết quả bình sai thành danh sách kiểm tra
/// đậu/rớt theo đúng bậc.
///
/// Mỗi dòng mang ba thứ cùng lúc: giá trị đo được, ngưỡng tra ra, và trích dẫn
/// nguồn luật.
/// </summary>
public static class ToleranceEval
{
    /// <summary>
    /// Shorthand over the imported Fmt, with one decimal unless another count is given.
    /// </summary>
    private static string F(double v, int d = 1) => Fmt(v, d);

    private static IEnumerable<ToleranceCheck> Sides(ToleranceGrade g, IReadOnlyCollection<double> sides)
    {
        // Min and Max need a non-empty list, so no side checks come from a network without
        // measured sides.
        if (sides.Count == 0) yield break;
        if (g.MinSide is double a)
            yield return new("Cạnh ngắn nhất", F(sides.Min(), 3) + " m", $"≥ {F(a, 0)} m",
                sides.Min() >= a, g.Clause);
        if (g.MaxSide is double b)
            yield return new("Cạnh dài nhất", F(sides.Max(), 3) + " m", $"≤ {F(b, 0)} m",
                sides.Max() <= b, g.Clause);
    }

    /// <summary>Đường chuyền (khống chế toạ độ cơ sở hoặc phổ thông).</summary>
    public static List<ToleranceCheck> Traverse(TraverseResult t, ToleranceGrade g)
    {
        var list = new List<ToleranceCheck>();

        // Khép góc.
        if (!double.IsNaN(t.FBeta) && g.FBetaLimit(t.AngleCount) is double fb)
            list.Add(new("Sai số khép góc f_β", F(t.FBeta) + "\"",
                $"±{F(fb)}\" ({F(g.FBetaFactor!.Value, 0)}\"·√{t.AngleCount})",
                Math.Abs(t.FBeta) <= fb, g.FBetaSource, g.Provisional));

        // Khép toạ độ.
        if (!double.IsNaN(t.FN))
        {
            // This row is information only (null verdict); the three closures are in metres and
            // are shown as millimetres.
            list.Add(new("Sai số khép toạ độ f_x, f_y, f_S",
                $"{F(t.FN * 1000)} / {F(t.FE * 1000)} / {F(t.FS * 1000)} mm", "—", null));
            // A closed traverse uses the closed-loop limit when the grade sets one and falls back
            // to the general limit; other types always use the general limit. Example: [S] = 2000
            // m and f_S = 0.08 m give RelT = 25000, which passes against 1/15000.
            if ((t.Type == TraverseType.Closed ? g.RelClosureClosedT ?? g.RelClosureT : g.RelClosureT)
                is double rt)
                list.Add(new($"Sai số khép tương đối f_S/[S] ({(t.Type == TraverseType.Closed ? "khép kín" : "phù hợp")})",
                    t.FS > 0 ? $"1/{t.RelT:0}" : "0", $"≤ 1/{rt:0}", t.RelT >= rt,
                    g.RelClosurePractice ? g.PracticeLabel("f_S/[S]") : g.Clause,
                    g.Provisional));
            // Dự báo truyền sai số: trị mong đợi của f_S khi lưới chỉ sai ngẫu
            // nhiên (xem PredictedClosure).
            if (g.PredictClosure && PredictedClosure(t, g) is double pred)
                list.Add(new("Sai số khép toạ độ f_S so với 2·M dự báo",
                    $"{F(t.FS * 1000)} mm",
                    $"≤ {F(2 * pred * 1000)} mm (≈ 1/{t.SumS / (2 * pred):0})",
                    t.FS <= 2 * pred, g.PracticeLabel("M² = Σm_l² + (m_β/ρ)²·ΣR²"),
                    g.Provisional));
        }

        // SumS is in metres and the grade limit is in kilometres, so the length is divided by 1000
        // before the comparison.
        if (g.MaxLengthKm is double lenmax)
            list.Add(new("Chiều dài đường chuyền [S]",
                F(t.SumS / 1000, 3) + " km", $"≤ {F(lenmax)} km",
                t.SumS / 1000 <= lenmax, g.Clause));
        if (g.MaxSides is int nmax)
            list.Add(new("Số cạnh", t.Sides.ToString(), $"≤ {nmax}",
                t.Sides <= nmax, g.Clause));

        // Only rows with a measured distance count as sides. Rows with only an angle are left out.
        list.AddRange(Sides(g, t.Rows.Where(r => r.Dist != null).Select(r => r.Dist!.Value).ToList()));
        return list;
    }

    /// <summary>
    /// Dự báo f_S theo sự truyền sai số của chính lưới được bình sai.
    ///
    /// Mỗi bước đo j mang sai số dọc cạnh m_l,j = l/T và sai số ngang do sai số
    /// hướng m_β. So với điểm cuối, độ lệch tổng hợp là
    ///     M² = Σm_l² + (m_β/ρ)²·ΣR²,   f_S ~ M.
    /// Phần thứ nhất do sai số đo cạnh; phần thứ hai do sai số hướng, tăng bậc
    /// hai theo khoảng cách R từ mỗi trạm đo góc đến điểm cuối (với đường
    /// khép kín là trọng tâm các trạm).
    /// Trả null khi bậc không cho m_β hoặc sai số tương đối cạnh, hoặc lưới
    /// không có cạnh hay trạm đo góc.
    /// </summary>
    public static double? PredictedClosure(TraverseResult t, ToleranceGrade g)
    {
        // Without m_β or a positive side ratio T there is no model, so the method returns null and
        // Traverse leaves out the prediction row.
        if (g.MBeta is not double mb || g.SideRelT is not double st || st <= 0) return null;
        var sides = t.Rows.Where(r => r.Dist != null).Select(r => r.Dist!.Value).ToList();
        var stations = t.Rows.Where(r => r.Beta != null).Select(r => r.Pos).ToList();
        if (sides.Count == 0 || stations.Count == 0) return null;

        // For a closed loop the reference point is the mean of the angle stations. Otherwise it is
        // the last row's position, which exists because the side count is above zero.
        var end = t.Type == TraverseType.Closed
            ? new NE(stations.Average(p => p.N), stations.Average(p => p.E))
            : t.Rows[^1].Pos;

        // Each side adds (l/T)²; for example a 500 m side at T = 10000 adds 0.0025 m².
        double longP = sides.Sum(l => (l / st) * (l / st));
        double latP  = stations.Sum(p => (p.N - end.N) * (p.N - end.N) + (p.E - end.E) * (p.E - end.E));
        // m_β is in arc-seconds, and dividing by the seconds per radian gives radians. Example:
        // 10″ → 4.85e-5 rad, so a station 1000 m from the reference point adds about 0.00235 m² to
        // M².
        double mBetaRad = mb / 206264.80624709636;
        return Math.Sqrt(longP + mBetaRad * mBetaRad * latP);
    }

    /// <summary>Bình sai lưới mặt phẳng (khống chế tọa độ cơ sở hoặc phổ thông).</summary>
    public static List<ToleranceCheck> Plan(PlanResult r, ToleranceGrade g,
        IReadOnlyCollection<double> sides)
    {
        var list = new List<ToleranceCheck>();

        // The m_β and χ² checks need redundancy. With none, a single failing row replaces them,
        // because the network has no check.
        if (r.Redundancy > 0)
        {
            // The a-posteriori m₀ is graded as the angle error against the grade's m_β.
            if (g.MBeta is double mb)
                list.Add(new("Sai số trung phương đo góc sau bình sai m_β",
                    F(r.M0) + "\"", $"≤ {F(mb, 0)}\"", r.M0 <= mb, g.Clause));
            list.Add(new("Kiểm định χ² (m₀ so với tiên nghiệm)",
                $"χ² = {F(r.Chi2, 2)}", $"{F(r.Chi2Low, 2)} – {F(r.Chi2High, 2)}",
                r.GlobalTest, "Thống kê"));
        }
        else list.Add(new("Trị đo thừa", "0", "≥ 1", false, "Lưới không có kiểm tra"));

        // m_P is in millimetres and the grade limit in metres, hence the ×1000. When the grade has
        // no limit, the row shows "—" with a null verdict and no source.
        if (r.Weakest is { } wp)
            list.Add(new("Sai số vị trí điểm yếu nhất m_P",
                $"{F(wp.MP)} mm ({wp.Name})",
                g.MaxPointError is double mp ? $"≤ {F(mp * 1000, 0)} mm" : "—",
                g.MaxPointError is { } mpv ? wp.MP <= mpv * 1000 : null,
                g.MaxPointError is not null ? g.Clause : ""));

        if (r.WeakestSide is { } ws)
            list.Add(new("Sai số tương đối cạnh yếu nhất m_S/S",
                $"1/{ws.RelT:0} ({ws.From} – {ws.To})",
                g.RelSideT is double rs ? $"≤ 1/{rs:0}" : "—",
                g.RelSideT is { } rsv ? ws.RelT >= rsv : null,
                g.RelSideT is not null ? g.Clause : ""));

        // The count of observations flagged Suspect passes only at zero.
        int suspect = r.Obs.Count(o => o.Suspect);
        list.Add(new("Trị đo nghi sai số thô (|W| > 3,29)",
            suspect.ToString(), "0", suspect == 0, "Kiểm định Baarda"));

        // Độ bất định vị trí và độ tin cậy ngoài: chỉ báo, không chấm đậu/rớt.
        var maxAxis = r.Points.Where(p => !p.Fixed).MaxBy(p => p.EllA95);
        if (maxAxis is not null)
            list.Add(new("Bán trục lớn elip sai số 95 % lớn nhất",
                F(maxAxis.EllA95) + " mm (" + maxAxis.Name + ")", "—", null,
                "Elip tin cậy 95 % = 2,448 × elip chuẩn"));
        if (r.WorstExternal is { } we)
            list.Add(new("Độ tin cậy ngoài: điểm xê dịch tối đa nếu sai thô cỡ MDB lọt qua",
                F(we.External) + " mm (" + we.ExternalPoint + ", do " + we.Label + ")",
                "—", null, "Baarda α = 0,1 %, β = 80 %"));

        int unc = r.Obs.Count(o => !o.Controlled);
        // The count of uncontrolled observations is graded only when the network has redundancy.
        if (r.Redundancy > 0)
            list.Add(new("Trị đo không có kiểm tra (số thừa riêng ≈ 0)",
                unc.ToString(), "0", unc == 0, "Độ tin cậy trong"));

        // Each gyro repeat is graded on the absolute difference, so ±120″ both pass.
        foreach (var (name, diff) in r.GyroRepeats)
            list.Add(new("Con quay: chênh 2 lần xác định cạnh " + name,
                F(Math.Abs(diff), 0) + "\"", "≤ 120\" (2')", Math.Abs(diff) <= 120, "TCVN 10673:2015 9.5.4"));

        list.AddRange(Sides(g, sides));
        return list;
    }

    /// <summary>Bình sai độ cao.</summary>
    public static List<ToleranceCheck> Height(HeightResult r, ToleranceGrade g)
    {
        var list = new List<ToleranceCheck>();
        foreach (var rt in r.Routes)
        {
            // A weight mode of 0 labels the route by its length in km; any other mode labels it by
            // its station count.
            string wUnit = (int)r.Weight == 0 ? "L = " + F(rt.LengthKm, 3) + " km" : $"n = {rt.Stations}";
            // The grade may be null. Then no formula suffix, no source and no provisional flag are
            // shown, but the route's own Limit and Pass still apply.
            string f = g?.FhFormula(r.Weight);
            string fs = f is { Length: > 0 } ? $" ({f})" : "";
            list.Add(new("Sai số khép tuyến " + rt.Route + " (" + wUnit + ")",
                F(rt.Fh) + " mm",
                rt.Limit is double lim ? "±" + F(lim) + " mm" + fs : "—",
                rt.Pass, g?.Clause ?? "", g?.Provisional ?? false));
        }
        // μ is reported only with redundancy, per √km or per √station to match the weight mode.
        if (r.Redundancy > 0)
            list.Add(new("Sai số trung phương trọng số đơn vị μ",
                F(r.Mu, 2) + " mm/√" + ((int)r.Weight == 0 ? "km" : "trạm"), "—", null));
        // A NaN m_H means the height error is not available, so the row is skipped.
        if (r.Weakest is { } w && !double.IsNaN(w.MH))
            list.Add(new("Sai số độ cao điểm yếu nhất m_H", F(w.MH) + " mm (" + w.Name + ")", "—", null));
        int suspect = r.Obs.Count(o => o.Suspect);
        if (r.Redundancy > 0)
            list.Add(new("Chênh cao nghi sai số thô", suspect.ToString(), "0", suspect == 0, "Kiểm định"));
        return list;
    }
}
