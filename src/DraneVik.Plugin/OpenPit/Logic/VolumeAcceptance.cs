/*
 * Turns one comparison row into a verdict. Evaluate picks the tolerance percent for the row's
 * check kind from the volume band, then measures the reference's deviation as a percent of the
 * computed volume. It packages the limit, the clause text and a note showing how the limit was
 * derived. VolumeSigners checks the signer names on the sheet, and VolumeCheckSet groups rows with
 * their signers and a title for saving.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

// === Bảng hạn sai và phiếu kiểm tra khối lượng ===
// Hạn sai kiểm tra khối lượng theo TCVN 10673:2015: kiểm tra trực tiếp 5.2.4.6 với
// các mức 12/8/4/3/2/1 %; các kiểu kiểm tra còn lại theo 5.2.4.7–5.2.4.10.
public static class VolumeAcceptance
{
    // Điều khoản tổng quát — áp khi kiểu kiểm tra chưa biết rõ.
    public const string Clause = "TCVN 10673:2015 5.2.4.6";

    /// <summary>
    /// Bands use the absolute volume, and upper bounds are exclusive except 2,000,000, which still
    /// gets 2 %; for example, 150 000 gives 4 %.
    /// </summary>
    public static double RecheckPercent(double volume) => Math.Abs(volume) switch
    {
        < 20_000 => 12,
        < 50_000 => 8,
        < 200_000 => 4,
        < 500_000 => 3,
        <= 2_000_000 => 2,
        _ => 1
    };

    // Kiểm tra gián tiếp: hạn kiểm tra trực tiếp chia √2.
    public static double IndirectPercent(double volume) => RecheckPercent(volume) / Math.Sqrt(2);

    // So với nhiều năm: hạn = hạn năm kiểm tra × √(số năm).
    public static double YearsPercent(double volume, int years) => RecheckPercent(volume) * Math.Sqrt(Math.Max(years, 1));

    // So với số thống kê (5.2.4.10): than, quặng nguyên khai 1,5 %, đất đá bóc 3 %.
    public static double StatisticsPercent(bool coal) => coal ? 1.5 : 3;

    /// <summary>
    /// Any kind other than Direct, Indirect or MultiYear, Statistics included, falls to the
    /// statistics limit, which ignores both volume and years.
    /// </summary>
    public static double LimitPercent(VolumeCheckKind kind, double volume, bool coal, int years) => kind switch
    {
        VolumeCheckKind.Direct => RecheckPercent(volume),
        VolumeCheckKind.Indirect => IndirectPercent(volume),
        VolumeCheckKind.MultiYear => YearsPercent(volume, years),
        _ => StatisticsPercent(coal)
    };

    public static string ClauseOf(VolumeCheckKind kind) => kind switch
    {
        VolumeCheckKind.Direct => Clause,
        VolumeCheckKind.Indirect => "TCVN 10673:2015 5.2.4.7",
        VolumeCheckKind.MultiYear => "TCVN 10673:2015 5.2.4.8",
        _ => "TCVN 10673:2015 5.2.4.10"
    };

    public static string KindName(VolumeCheckKind kind) => kind switch
    {
        VolumeCheckKind.Direct => "Kiểm tra trực tiếp (đo vẽ lại)",
        VolumeCheckKind.Indirect => "Kiểm tra gián tiếp (vẽ lại theo số đo cũ)",
        VolumeCheckKind.MultiYear => "Kiểm tra tổng nhiều năm",
        _ => "So với số thống kê"
    };

    public static VolumeCheckResult Evaluate(VolumeCheckRow r)
    {
        var diff = r.Reference - r.Computed;
        // A computed volume within 1e-9 of zero gives NaN instead of dividing; computed 100 000
        // and reference 103 000 give diff 3000 and dp 3 %.
        var dp = Math.Abs(r.Computed) > 1e-9 ? diff / r.Computed * 100 : double.NaN;
        var limit = LimitPercent(r.Kind, r.Computed, r.Coal, r.Years);
        // A verdict is given only when the percent exists and both volumes are positive; otherwise
        // Pass is null. The 1e-9 margin lets a deviation exactly at the limit pass despite
        // rounding, so 4 % against a 4 % limit is Đạt.
        var pass = !double.IsNaN(dp) && r.Computed > 0 && r.Reference > 0
            ? Math.Abs(dp) <= limit + 1e-9 : (bool?)null;
        var note = r.Kind switch
        {
            VolumeCheckKind.Direct => $"{Band(r.Computed)} → {limit:0.#} %",
            VolumeCheckKind.Indirect => $"{Band(r.Computed)}: {RecheckPercent(r.Computed):0.#} % / √2",
            VolumeCheckKind.MultiYear => $"{Band(r.Computed)}: {RecheckPercent(r.Computed):0.#} % × √{Math.Max(r.Years, 1)}",
            _ => r.Coal ? "than, quặng nguyên khai" : "đất đá bóc"
        };
        return new VolumeCheckResult(r, diff, dp, limit, pass, ClauseOf(r.Kind), note);
    }

    // Tên khoảng khối lượng của bảng hạn sai.
    public static string Band(double volume) => Math.Abs(volume) switch
    {
        < 20_000 => "< 20 000 m³",
        < 50_000 => "20 000 – 50 000 m³",
        < 200_000 => "50 000 – 200 000 m³",
        < 500_000 => "200 000 – 500 000 m³",
        <= 2_000_000 => "500 000 – 2 triệu m³",
        _ => "> 2 triệu m³"
    };
}

// Một dòng so sánh; Computed/Reference tính theo cùng đơn vị.
public sealed record VolumeCheckRow
{
    public string Item { get; init; } = "";
    public bool Coal { get; init; }
    public double Computed { get; init; }
    public double Reference { get; init; }
    /// <summary>
    /// Rows default to the statistics check over one year.
    /// </summary>
    public VolumeCheckKind Kind { get; init; } = VolumeCheckKind.Statistics;
    public int Years { get; init; } = 1;
}

public sealed record VolumeCheckResult(
    VolumeCheckRow Row, double Diff, double DiffPercent, double LimitPercent,
    bool? Pass, string Clause, string Note)
{
    /// <summary>
    /// A null Pass shows as a dash rather than as pass or fail.
    /// </summary>
    public string Verdict => Pass is { } p ? (p ? "Đạt" : "Không đạt") : "—";
}

// Người ký trên phiếu. TCVN 10673:2015 5.2.4.1: khối lượng phải do 2 người độc lập
// tính và kiểm tra.
public sealed record VolumeSigners
{
    /// <summary>
    /// Titles are in the same order as Names, so index i of one labels index i of the other.
    /// </summary>
    public static readonly string[] Titles = ["NGƯỜI TÍNH", "NGƯỜI KIỂM TRA", "TRẮC ĐỊA TRƯỞNG"];
    public string Calculator { get; init; } = "";
    public string Checker { get; init; } = "";
    public string Chief { get; init; } = "";

    public string Warning()
    {
        // Names are compared trimmed; the chief is never checked.
        var a = Calculator.Trim();
        var b = Checker.Trim();
        if (a.Length == 0 || b.Length == 0)
            return "Chưa ghi đủ người tính và người kiểm tra (TCVN 10673:2015 5.2.4.1: "
                + "khối lượng phải do 2 người tính và kiểm tra).";
        // Returns empty when both signers are present and differ, ignoring case under the current
        // culture.
        return string.Equals(a, b, StringComparison.CurrentCultureIgnoreCase)
            ? "Người tính trùng người kiểm tra — TCVN 10673:2015 5.2.4.1 yêu cầu 2 người khác nhau."
            : "";
    }

    public string[] Names => [Calculator, Checker, Chief];
}

// Bộ đối chiếu đã lưu kèm tiêu đề.
public sealed class VolumeCheckSet
{
    public string Title { get; set; } = "";
    public DateTime Saved { get; set; }
    public List<VolumeCheckRow> Rows { get; set; } = new();
    public VolumeSigners Signers { get; set; } = new();
}
