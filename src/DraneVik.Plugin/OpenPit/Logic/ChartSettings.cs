/*
 * Holds the user's settings for earthwork-volume and production charts, plus the plain data
 * objects a chart is built from. Colours are ACI indices kept in a list and addressed by the five
 * index constants. Color falls back to a default for a missing or out-of-range entry, and Validate
 * returns the first invalid size or colour it finds.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Tùy chỉnh cho biểu đồ khối đất và sản lượng. Màu là chỉ số màu AutoCAD
/// (ACI 1–255).</summary>
public sealed class ChartSettings
{
    /// <summary>
    /// These are positions in Colors, DefaultColors and ColorNames, so all three must keep this
    /// order.
    /// </summary>
    public const int CutColor = 0;      // Đào
    public const int FillColor = 1;     // Đắp
    public const int PlanColor = 2;     // Dự kiến
    public const int ActualColor = 3;   // Thực hiện
    public const int LineColor = 4;     // Lũy kế

    /// <summary>
    /// The defaults by the same index are cut 1, fill 3, plan 5, actual 30 and cumulative 6.
    /// </summary>
    public static readonly int[] DefaultColors = { 1, 3, 5, 30, 6 };
    public static readonly string[] ColorNames =
        { "đào", "đắp", "dự kiến", "thực hiện", "lũy kế" };

    public ChartKind Kind { get; set; }
    public ChartPeriodSource PeriodSource { get; set; }

    public string Title { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public string SectionSet { get; set; } = "";
    public string PeriodItem { get; set; } = "";
    public double Width { get; set; } = 120;
    public double Height { get; set; } = 80;
    public double TextHeight { get; set; } = 2.5;
    public bool ValueLabels { get; set; } = true;
    public bool Grid { get; set; } = true;
    public bool Cumulative { get; set; } = true;
    /// <summary>
    /// Colors starts as a copy, so editing it never changes DefaultColors.
    /// </summary>
    public List<int> Colors { get; set; } = DefaultColors.ToList();

    /// <summary>Chỉ số màu khi vẽ; thiếu phần tử hoặc ngoài 1–255 thì lấy màu mặc định.</summary>
    public short Color(int i)
        => (short)(i < Colors.Count && Colors[i] is >= 1 and <= 255 ? Colors[i] : DefaultColors[i]);

    /// <summary>Kiểm kích thước khung, cao chữ và màu; trả về thông báo lỗi hoặc null.</summary>
    public string? Validate()
    {
        // Rejects zero, negatives, NaN (because the comparison is false) and infinity.
        static bool Bad(double v) => !(v > 0) || double.IsInfinity(v);
        // The checks run in order and the first failure is returned. For example, a 120 × 80 frame
        // allows text up to 80/12 ≈ 6.67, so a text height of 7 fails.
        if (Bad(Width) || Bad(Height) || Bad(TextHeight))
            return "Rộng, cao, cao chữ phải là số dương.";
        // Khung phải rộng và cao ít nhất 12 lần cao chữ.
        if (TextHeight * 12 > Math.Min(Width, Height))
            return $"Cao chữ {TextHeight:0.###} quá to so với khung "
                 + $"{Width:0.###} × {Height:0.###} — khung cần ít nhất 12 lần cao chữ mỗi chiều.";
        // An out-of-range colour is reported here, whereas Color silently replaces it when
        // drawing.
        if (Colors.Any(c => c is < 1 or > 255))
            return "Màu là số ACI từ 1 tới 255.";
        return null;
    }
}

/// <summary>
/// A named list of values with its ACI colour and a Decimal flag.
/// </summary>
public sealed class ChartSeries
{
    public string Name { get; set; } = "";
    public List<double> Values { get; set; } = new();
    /// <summary>Chỉ số màu AutoCAD (ACI 7 = trắng/đen theo nền).</summary>
    public short Color { get; set; } = 7;
    public bool Decimal { get; set; }
}

/// <summary>
/// Everything one chart holds: category labels, bar series and an optional line series, with
/// Positions and Line allowed to be null.
/// </summary>
public sealed class ChartData
{
    public string Title { get; set; } = "";
    public string Subtitle { get; set; } = "";
    public string CategoryTitle { get; set; } = "";
    public string ValueTitle { get; set; } = "";
    public List<string> Categories { get; set; } = new();
    public List<ChartSeries> Bars { get; set; } = new();
    public List<double>? Positions { get; set; }
    public ChartSeries? Line { get; set; }
    public bool Horizontal { get; set; }
    public string SecondaryTitle { get; set; } = "";
}
