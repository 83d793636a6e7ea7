/*
 * Holds one bench plan's settings and checks them. Validate returns the first failing rule as a
 * message, or null when all pass. It checks width first, then the cut and/or fill height, angle
 * and berm through Range according to Kind, then grade, text height and period. SurfaceName and
 * CutSurfaceName build per-period surface names.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed class BenchPlanOptions
{
    public string Terrain { get; set; } = "";
    public string Period { get; set; } = BenchEdgeOptions.NextYear;
    public BenchLineRole Role { get; set; }
    /// <summary>Bề rộng mặt tầng <b>B</b> — chiều ngang giữa gót taluy đào và chân taluy đắp.</summary>
    public double Width { get; set; } = 10;

    public double CutHeight { get; set; } = 15;
    public double CutAngle { get; set; } = 60;
    public double CutBerm { get; set; } = 10;

    public double FillHeight { get; set; } = 15;
    public double FillAngle { get; set; } = 35;
    public double FillBerm { get; set; }

    public bool Taluy { get; set; } = true;

    public BenchCosMode CosMode { get; set; }
    public double StartZ { get; set; }
    public double EndZ { get; set; }
    public double Grade { get; set; }

    public bool Reverse { get; set; }
    public BenchPlanKind Kind { get; set; }

    public double TextHeight { get; set; } = 2;
    public bool Labels { get; set; } = true;

    public string? Validate()
    {
        // The pattern reads as (not >= 0.5) or > 500, so NaN fails too.
        if (Width is not >= 0.5 or > 500) return "Bề rộng mặt tầng B phải trong khoảng 0,5 … 500 m.";
        // Fill plans skip the cut checks and Cut plans skip the fill checks; any other kind checks
        // both sides.
        if (Kind != BenchPlanKind.Fill)
            if (Range(CutHeight, CutAngle, CutBerm) is { } e) return $"Phía đào: {e}";
        if (Kind != BenchPlanKind.Cut)
            if (Range(FillHeight, FillAngle, FillBerm) is { } e) return $"Phía đắp: {e}";
        // The negated form rejects NaN. Grade is only checked when CosMode is Grade.
        if (CosMode == BenchCosMode.Grade && !(Math.Abs(Grade) <= 1000)) return "Độ dốc dọc phải trong khoảng −1000 … 1000 ‰.";
        if (!(TextHeight > 0)) return "Cao chữ phải > 0.";
        if (string.IsNullOrWhiteSpace(Period)) return $"Nhập kỳ (vd {BenchEdgeOptions.NextYear}).";
        return null;
    }

    internal static string? Range(double h, double a, double b)
    {
        if (h is not >= 0.5 or > 200) return "chiều cao tầng H phải trong khoảng 0,5 … 200 m.";
        // The 89.5° cap keeps tan in BenchEdge.Run finite and non-zero.
        if (a is not >= 5 or > 89.5) return "góc taluy α phải trong khoảng 5° … 89,5°.";
        if (b is not >= 0 or > 200) return "đai bảo vệ phải trong khoảng 0 … 200 m.";
        return null;
    }

    /// <summary>Tên mặt tầng và mặt tầng phần đào của một kỳ.</summary>
    public static string SurfaceName(string period) => $"KH tầng {period}";
    public static string CutSurfaceName(string period) => $"KH tầng {period} - đào";

    /// <summary>
    /// Every property is a value type, enum or string, so the shallow copy shares nothing mutable.
    /// </summary>
    public BenchPlanOptions Clone() => (BenchPlanOptions)MemberwiseClone();
}
