/*
 * Turns one acceptance record into its period results: the day-offset adjustment, the rock and
 * coal volumes, the split across equipment, the volume-weighted density, tonne-km per equipment
 * row, and warning texts. Compute does the per-record arithmetic through Tt34. The other methods
 * look across all saved records of the same site to find what was accepted earlier, the previous
 * measured-to-statistic ratio, and any earlier periods that overlap. Sites match after trimming
 * and ignoring case under the current culture, and a record is never counted against another
 * record with the same name.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Trọn bộ số ra của một kỳ nghiệm thu (TT 34 Điều 10/11).</summary>
public sealed record AcceptanceResult(
    int ShiftDays, double Adjustment, double PeriodRock, double PeriodCoal, double Density,
    EquipmentSplit Split, IReadOnlyList<double> TonneKm, IReadOnlyList<string> Warnings);

/// <summary>Tính kết quả một kỳ nghiệm thu theo Điều 10/11 kèm các cảnh báo.</summary>
public static class AcceptanceCalc
{
    /// <summary>
    /// These are the bounds of a normal measured-to-statistic ratio. A previous ratio outside them
    /// only raises a warning in Compute and is still used in the calculation.
    /// </summary>
    public const double RatioMin = 0.5;
    public const double RatioMax = 2.0;

    /// <summary>
    /// Tính trọn kỳ. Đo lệch ngày: quy đổi khối lượng các ngày lệch theo Điều 11.2, nhân tỷ lệ
    /// đo ÷ thống kê của kỳ TRƯỚC.
    /// </summary>
    public static AcceptanceResult Compute(AcceptanceRecord a)
    {
        var warnings = new List<string>();
        int shift = a.ShiftDays;
        // Offsets of more than five days either way only raise a warning, and the calculation
        // still uses the full offset.
        if (Math.Abs(shift) > 5)
            warnings.Add(
                $"Ngày đo lệch {Math.Abs(shift)} ngày so với ngày cuối kỳ {a.PeriodEnd:dd/MM/yyyy} — " +
                $"TT 34/2018/TT-BCT Điều 11.1 cho phép tối đa ±{5} ngày.");

        double adjustment = Tt34.DayAdjustment(shift, a.ShiftStatistic, a.RatioPrev);
        // Here the offset days have statistics but there is no previous ratio to scale them by, so
        // the warning says the adjustment could not be applied.
        if (shift != 0 && a.ShiftStatistic > 0 && a.RatioPrev <= 0)
            warnings.Add("Chưa có tỷ lệ đo ÷ thống kê của tháng trước — chưa quy đổi được khối lượng các ngày đo lệch (Điều 11.2).");
        if (a.RatioPrev > 0 && (a.RatioPrev < RatioMin || a.RatioPrev > RatioMax))
            warnings.Add(
                $"Tỷ lệ đo ÷ thống kê tháng trước = {a.RatioPrev:0.###} — bất thường (thường {RatioMin:0.#} – {RatioMax:0.#}); " +
                "kiểm tra số thống kê theo mô hình xe.");
        if (shift != 0 && a.ShiftStatistic <= 0)
            warnings.Add($"Đo {(shift < 0 ? "sớm" : "muộn")} {Math.Abs(shift)} ngày: nhập khối lượng thống kê theo mô hình xe của các ngày đó để quy đổi (Điều 11.2).");

        // Rock for the period is the cumulative measured volume minus what earlier periods
        // accepted, plus the offset adjustment. For example, 50000 cumulative, 42000 accepted
        // before and an adjustment of 300 give 8300.
        double vR = a.RockCumulative - a.RockBefore + adjustment;
        // than không quy đổi theo thống kê các ngày đo lệch
        double q = a.CoalCumulative - a.CoalBefore;

        // The -0.5 threshold leaves room for rounding, so only a clearly negative volume raises
        // the warning.
        if (vR < -0.5)
            warnings.Add("Khối lượng kỳ âm: lũy kế đo nhỏ hơn tổng đã nghiệm thu các kỳ trước — kiểm tra bề mặt đầu năm / cuối kỳ.");
        // A quarter's volume is averaged over three months. For example, 36000 m³ in a quarter is
        // 12000 per month, which exceeds the 10000 limit.
        if (a.Quarterly && vR / 3 > 10000)
            warnings.Add($"Nghiệm thu theo quý chỉ cho khai trường ≤ {Tt34.N(10000)} m³/tháng (Điều 6.1) — kỳ này bình quân {Tt34.N(vR / 3)} m³/tháng.");

        // A negative period volume is split as zero.
        var split = Tt34.Split(Math.Max(vR, 0), a.Equipment.Select(e => new EquipmentInput(e.Separate, e.Measured, e.Statistic)).ToList());
        if (split.Warning.Length > 0) warnings.Add(split.Warning);

        // KLR trung bình theo khối lượng các bội lớp (Điều 9.2)
        double density = Tt34.WeightedDensity(a.Rocks.Select(r => (r.Cumulative, r.Density)));
        // Each equipment row is paired with the entry of split.Volumes at the same index, so the
        // split must keep one volume per row in input order.
        var tonneKm = a.Equipment.Select((e, i) => Tt34.TonneKm(split.Volumes[i], density, e.HaulKm)).ToList();

        return new AcceptanceResult(shift, adjustment, vR, q, density, split, tonneKm, warnings);
    }

    /// <summary>
    /// "Đã nghiệm thu các kỳ trước" — tổng khối lượng các kỳ kết thúc trước kỳ này, cùng năm và
    /// cùng công trường (không tính kỳ cùng tên).
    /// </summary>
    public static (double Rock, double Coal) AcceptedBefore(IEnumerable<AcceptanceRecord> all, AcceptanceRecord a)
    {
        // Only records of the same year whose period ends strictly earlier are counted, so a
        // record whose period ends on the same date as this one is left out.
        var before = all.Where(x => x.Name != a.Name && x.Year == a.Year && SameSite(x, a) && x.PeriodEnd < a.PeriodEnd).ToList();
        return (before.Sum(x => x.PeriodRock), before.Sum(x => x.PeriodCoal));
    }

    /// <summary>
    /// Cảnh báo các kỳ trước CHỒNG LÊN NHAU về thời gian — khi đó "Đã nghiệm thu các kỳ trước"
    /// cộng hai lần phần chồng. Trả null khi không có kỳ chồng.
    /// </summary>
    public static string? PriorOverlapWarning(IEnumerable<AcceptanceRecord> all, AcceptanceRecord a)
    {
        var prior = all
            .Where(x => x.Name != a.Name && x.Year == a.Year && SameSite(x, a) && x.PeriodEnd < a.PeriodEnd)
            .OrderBy(PeriodStart).ThenBy(x => x.PeriodEnd).ToList();
        var pairs = new List<string>();
        // Every pair of earlier periods is tested for overlap using inclusive ranges from first
        // day to last day. For example, a quarter 1 record and a month 2 record of the same year
        // overlap.
        for (int i = 0; i < prior.Count; i++)
            for (int k = i + 1; k < prior.Count; k++)
                if (PeriodStart(prior[k]) <= prior[i].PeriodEnd && PeriodStart(prior[i]) <= prior[k].PeriodEnd)
                    pairs.Add($"\"{prior[i].Name}\" và \"{prior[k].Name}\"");
        if (pairs.Count == 0) return null;
        // At most three pairs are named, and an ellipsis is added when there are more.
        return "Các kỳ đã nghiệm thu trước chồng thời gian lên nhau (" +
            string.Join("; ", pairs.Take(3)) + (pairs.Count > 3 ? "; …" : "") + ") — " +
            "\"Đã nghiệm thu các kỳ trước\" đang cộng cả hai nên bị trừ hai lần. Xóa kỳ lập thử / " +
            "kỳ trùng rồi tính lại.";
    }

    private static DateTime PeriodStart(AcceptanceRecord r)
    {
        int p = Polyfills.Polyfill.Clamp(r.Period, 1, r.Quarterly ? 4 : 12);
        // The start is day 1 of the period's first month, which for quarters is (p - 1) * 3 + 1;
        // quarter 3, for example, starts in month 7.
        return new DateTime(r.PeriodEnd.Year, r.Quarterly ? (p - 1) * 3 + 1 : p, 1);
    }

    /// <summary>Tỷ lệ đo ÷ thống kê của kỳ liền trước — dùng cho Điều 11.2. 0 = chưa có.</summary>
    public static double PreviousRatio(IEnumerable<AcceptanceRecord> all, AcceptanceRecord a)
    {
        // Unlike AcceptedBefore, this query does not filter by year, so it can pick the latest
        // earlier record of the site from a past year, as long as that record has statistics and
        // positive rock.
        var prev = all.Where(x => x.Name != a.Name && SameSite(x, a) && x.PeriodEnd < a.PeriodEnd && x.StatisticTotal > 0 && x.PeriodRock > 0)
            .OrderByDescending(x => x.PeriodEnd).FirstOrDefault();
        if (prev is null) return 0;
        // Measured volume from separately counted equipment with no statistic is removed so the
        // ratio compares only volume backed by statistics. For example, 12000 rock minus 2000 of
        // such volume, divided by a statistic total of 8000, gives 1.25.
        double measuredRock = prev.PeriodRock - prev.Equipment.Where(e => e.Separate && e.Statistic <= 0).Sum(e => Math.Max(e.Measured, 0));
        // The negated test also returns 0 when the difference is NaN.
        if (!(measuredRock > 0)) return 0;
        return measuredRock / prev.StatisticTotal;
    }

    /// <summary>
    /// The trimmed site is appended after a dash; an empty or blank site leaves just the period
    /// name.
    /// </summary>
    public static string DefaultName(AcceptanceRecord r) => r.PeriodName + (r.Site.Trim().Length > 0 ? " - " + r.Site.Trim() : "");

    /// <summary>
    /// <paramref name="a"/> có phải <b>cùng kỳ</b> với <paramref name="b"/> — cùng năm, cùng số
    /// kỳ, cùng loại quý/tháng và cùng công trường. So theo kỳ chứ không theo tên, vì tên là thứ
    /// người dùng sửa được.
    /// </summary>
    public static bool SamePeriod(AcceptanceRecord a, AcceptanceRecord b) =>
        a.Year == b.Year && a.Period == b.Period && a.Quarterly == b.Quarterly && SameSite(a, b);

    /// <summary>
    /// Tên lưu: giữ tên kỳ vừa nạp khi cùng kỳ, ngược lại dùng tên mặc định của kỳ hiện tại.
    /// </summary>
    public static (string Name, string? TextValue) SaveTarget(AcceptanceRecord? loaded, AcceptanceRecord cur) =>
        loaded is null || !SamePeriod(loaded, cur)
            ? (DefaultName(cur), null)
            : (loaded.Name, loaded.Name);

    private static bool SameSite(AcceptanceRecord x, AcceptanceRecord a) =>
        string.Equals(x.Site.Trim(), a.Site.Trim(), StringComparison.CurrentCultureIgnoreCase);
}
