/*
 * Scores each planned-versus-measured line of a reporting period against its tolerance band and
 * adds the year's running total. The two-argument Evaluate finds the earlier periods of the same
 * calendar year and sums their measured values per item key. It then hands each item, with that
 * sum, to the single-item Evaluate, which builds the band through Band and sets the verdict. Key
 * joins name and unit, so items match across periods regardless of letter case or surrounding
 * spaces; FromPeriod uses it to turn one period's measured cut, coal and fill into the four
 * standard items. VerdictName, ToleranceText and Basis only turn results into text for the table
 * and the Excel notes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

// Phần tính của bảng so sánh dự kiến / thực hiện.
// Tất cả là công thức; không đụng AutoCAD.
public sealed record ForecastResult(ForecastItem Item, double Lo, double Hi, double? Diff, double? DiffPercent,
    double? Completion, ForecastVerdict Verdict, double? Cumulative, double? YearCompletion)
{
    /// <summary>
    /// The verdict text always comes from VerdictName, so the record and the table show the same
    /// wording.
    /// </summary>
    public string VerdictText => ForecastMath.VerdictName(Verdict);
}

public static class ForecastMath
{
    /// <summary>Khóa hạng mục = tên + "|" + đơn vị, in hoa.</summary>
    public static string Key(string name, string unit) => (name ?? "").Trim().ToUpperInvariant() + "|" + (unit ?? "").Trim().ToUpperInvariant();

    /// <summary>Nhãn hạng mục dùng chung: tên + (đơn vị).</summary>
    public static readonly (string Name, string Unit)[] Standard =
    {
        ("Đất đá bóc", "m³"),
        ("Than nguyên khai", "m³"),
        ("Than nguyên khai", "tấn"),
        ("Đất đắp", "m³"),
    };

    /// <summary>4 hạng mục chuẩn từ giá trị TH của một kỳ (Đất đá bóc lấy max 0 để có số không âm).</summary>
    public static Dictionary<string, double> FromPeriod(double cut, double coal, double coalTonnes, double fill) =>
        new()
        {
            [Key("Đất đá bóc", "m³")] = Math.Max(0, cut - coal),
            [Key("Than nguyên khai", "m³")] = coal,
            [Key("Than nguyên khai", "tấn")] = coalTonnes,
            [Key("Đất đắp", "m³")] = fill,
        };

    /// <summary>Cận dưới – cận trên (đã quy tuyệt đối), tự đổi nếu nhập ngược.</summary>
    public static (double Lo, double Hi) Band(ForecastItem i) => i.Mode switch
    {
        ForecastTolerance.Percent => (
            i.Planned * (1 - i.Low / 100.0), i.Planned * (1 + i.High / 100.0)),
        ForecastTolerance.Absolute => (i.Planned - i.Low, i.Planned + i.High),
        _ => (Math.Min(i.Low, i.High), Math.Max(i.Low, i.High)),
    };

    /// <summary>Chấm một hạng mục. <paramref name="before"/> = TH lũy kế các kỳ trước trong năm (null = chưa tính).</summary>
    public static ForecastResult Evaluate(ForecastItem i, double? before = null)
    {
        // The band is worked out even when nothing is measured yet, so the limits can still be
        // shown. Example in percent mode: planned 1000, low 5, high 10 gives 950 … 1100.
        var (lo, hi) = Band(i);
        if (i.Actual is not double actual)
        {
            // With no measured value, every derived number stays null and the verdict is
            // NotEntered, whatever tolerance was entered.
            return new ForecastResult(i, lo, hi, null, null, null, ForecastVerdict.NotEntered, null, null);
        }
        double diff = actual - i.Planned;
        // Percentages stay null when the plan is effectively zero, rather than dividing by it.
        // With planned 1000 and measured 940, the difference is −60, the percent is −6 and
        // completion is 94.
        double? pct = Math.Abs(i.Planned) > 1e-9 ? diff / i.Planned * 100.0 : null;
        double? comp = Math.Abs(i.Planned) > 1e-9 ? actual / i.Planned * 100.0 : null;
        // The 1e-6 slack keeps a value that equals a limit up to rounding inside the band; 940
        // against 950 … 1100 is Under. Without a tolerance the verdict is NoTolerance, even though
        // limits were computed.
        var verdict = !i.HasTolerance ? ForecastVerdict.NoTolerance
            : actual < lo - 1e-6 ? ForecastVerdict.Under
            : actual > hi + 1e-6 ? ForecastVerdict.Over
            : ForecastVerdict.Within;
        // Cumulative exists only when the caller passed the earlier sum; the year percentage also
        // needs a positive year plan.
        double? cum = before is double b ? b + actual : null;
        double? yearPct = cum is double c && i.YearPlan > 0 ? c / i.YearPlan * 100.0 : null;
        return new ForecastResult(i, lo, hi, diff, pct, comp, verdict, cum, yearPct);
    }

    /// <summary>Chấm cả kỳ: cộng dồn TH các kỳ trước cùng hạng mục và cùng năm, theo đúng ngày kỳ.</summary>
    public static List<ForecastResult> Evaluate(ForecastPeriod p, IEnumerable<ForecastPeriod> all)
    {
        // Earlier means the same calendar year and a strictly earlier date. The period itself and
        // any period with the same name are left out.
        var earlier = all.Where(o => !ReferenceEquals(o, p) && o.Name != p.Name && o.Date.Year == p.Date.Year && o.Date < p.Date).ToList();
        return p.Items.Select(i =>
        {
            // Sums the measured values of items with the same key over all earlier periods; items
            // without a measured value add nothing, and no match gives 0.
            double b = earlier.SelectMany(o => o.Items).Where(o => o.Key == i.Key && o.Actual is double).Sum(o => (double)o.Actual!);
            // A zero sum is passed on only when there is a year plan or at least one earlier
            // period; otherwise null is passed, so Cumulative stays empty instead of repeating
            // this period's value.
            return Evaluate(i, i.YearPlan > 0 || earlier.Count > 0 ? (double?)b : null);
        }).ToList();
    }

    public static string VerdictName(ForecastVerdict v) => v switch
    {
        ForecastVerdict.Within => "Trong khoảng",
        ForecastVerdict.Over => "Vượt",
        ForecastVerdict.Under => "Thiếu",
        ForecastVerdict.NoTolerance => "Chưa nhập ngưỡng",
        _ => "Chưa có số TH",
    };

    /// <summary>
    /// Equal low and high are shown once with ±. The last mode shows the absolute limits in
    /// ascending order, the same way Band orders them.
    /// </summary>
    public static string ToleranceText(ForecastItem i)
    {
        var inv = CultureInfo.InvariantCulture;
        if (!i.HasTolerance)
        {
            return "chưa nhập";
        }
        return i.Mode switch
        {
            ForecastTolerance.Percent => Math.Abs(i.Low - i.High) < 1e-9
                ? "±" + i.Low.ToString("0.##", inv) + " %"
                : "−" + i.Low.ToString("0.##", inv) + " % / +" + i.High.ToString("0.##", inv) + " %",
            ForecastTolerance.Absolute => Math.Abs(i.Low - i.High) < 1e-9
                ? "±" + i.Low.ToString("#,##0.##", inv) + " " + i.Unit
                : "−" + i.Low.ToString("#,##0.##", inv) + " / +" + i.High.ToString("#,##0.##", inv) + " " + i.Unit,
            _ => Math.Min(i.Low, i.High).ToString("#,##0.##", inv) + " … " + Math.Max(i.Low, i.High).ToString("#,##0.##", inv) + " " + i.Unit,
        };
    }

    /// <summary>Các dòng ghi chú căn cứ để đưa ra Excel.</summary>
    public static List<string> Basis(ForecastPeriod p) =>
        new()
        {
            p.Basis.Trim().Length > 0
                ? "Ngưỡng sai lệch cho phép theo: " + p.Basis.Trim() + "."
                : "Ngưỡng sai lệch cho phép: do người dùng nhập — CHƯA CÓ CĂN CỨ VĂN BẢN (Công ty / phòng chưa ban hành quy định đưa vào ZALDELIA; ghi số, ngày văn bản vào ô Căn cứ khi có).",
            "Ký hiệu: DK = khối lượng dự kiến (kế hoạch) của kỳ; TH = khối lượng thực hiện (đo tính); KH năm = kế hoạch cả năm của hạng mục.",
            "Công thức: Lệch = TH − DK; Lệch % = (TH − DK) / DK × 100; Hoàn thành % = TH / DK × 100; Lũy kế năm = Σ TH các kỳ trong năm đến hết kỳ này; % KH năm = Lũy kế / KH năm × 100.",
            "Kết luận: TRONG KHOẢNG khi cận dưới ≤ TH ≤ cận trên; cận = DK × (1 − a %) … DK × (1 + b %) (nhập theo %), DK − a … DK + b (nhập theo đơn vị), hoặc cận nhập thẳng; TH nhỏ hơn cận dưới = THIẾU, lớn hơn cận trên = VƯỢT.",
            "Bảng này so số đo tính với kế hoạch (quản lý sản xuất) — KHÔNG thay việc đối chiếu số đo tính với số thống kê theo TCVN 10673:2015 Trắc địa mỏ, mục 5.2.4.10 (chênh lệch cho phép: đất đá bóc ±3,0 %, than / quặng nguyên khai ±1,5 % — lệnh ZALDELIA_LT_DOICHIEU).",
        };
}
