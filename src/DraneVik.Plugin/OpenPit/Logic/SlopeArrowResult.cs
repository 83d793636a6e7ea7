using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Thiết lập vẽ mũi tên dốc.
/// </summary>
public sealed class SlopeArrowSettings
{
    public SlopeArrowPlacement Placement { get; set; } = SlopeArrowPlacement.Grid;
    public double Step { get; set; } = 5.0;
    public bool Smooth { get; set; } = true;
    public SlopeArrowLength LengthMode { get; set; } = SlopeArrowLength.ByClass;
    public double ArrowMm { get; set; } = 11.0;
    public double FullPercent { get; set; } = 30.0;
    public SlopeLabelUnit Label { get; set; } = SlopeLabelUnit.None;
    public double TextMm { get; set; } = 7.5;
    public double FlatPercent { get; set; } = 2.0;
    public List<double> Breaks { get; set; } = new() { 5.0, 15.0, 30.0 };
    public List<int> Colors { get; set; } = new() { 5, 3, 2, 1 };
    public bool ColorByClass { get; set; } = true;
    public bool Legend { get; set; } = true;
    public bool UseBoundary { get; set; } = true;
    public int MapScale { get; set; }

    public string Validate()
    {
        if (Placement == SlopeArrowPlacement.Grid && !(Step > 0.0)) return "Bước lưới phải > 0.";
        if (!(ArrowMm > 0.0)) return "Độ dài mũi tên phải > 0 mm.";
        if (LengthMode == SlopeArrowLength.BySlope && !(FullPercent > 0.0)) return "Độ dốc ứng với mũi tên dài đủ phải > 0 %.";
        if (Label != SlopeLabelUnit.None && !(TextMm > 0.0)) return "Cao chữ phải > 0 mm.";
        if (FlatPercent < 0.0) return "Ngưỡng gần phẳng không được âm.";
        for (int i = 0; i < Breaks.Count; i++)
            if (!(Breaks[i] > 0.0) || (i > 0 && Breaks[i] <= Breaks[i - 1])) return "Ranh giới cấp dốc phải dương và tăng dần (vd 5; 15; 30).";
        if (Colors.Count != Breaks.Count + 1) return $"Cần {Breaks.Count + 1} màu cho {Breaks.Count + 1} cấp dốc (đang có {Colors.Count}).";
        if (Colors.Any(c => c < 1 || c > 255)) return "Màu là số ACI từ 1 đến 255.";
        return null;
    }
}

/// <summary>
/// Một mũi tên dốc: vị trí, gradient, độ dốc %, cấp dốc và độ dài.
/// </summary>
public sealed record SlopeArrow(double X, double Y, double Z, double Gx, double Gy,
    double Percent, int Class, double Length)
{
    /// <summary>Độ dốc tính bằng độ.</summary>
    public double Degrees => SlopeArrows.Degrees(Percent);
    /// <summary>Góc hướng xuống dốc.</summary>
    public double Angle => SlopeArrows.DownAngle(Gx, Gy);

    /// <summary>Phương vị hướng xuống dốc.</summary>
    public double DownAzimuth => SlopeArrows.DownAzimuth(Gx, Gy);
}

/// <summary>
/// Kết quả vẽ mũi tên dốc: danh sách mũi tên + thống kê (số mẫu, số ngoài lưới/biên, số gần phẳng).
/// </summary>
public sealed record SlopeArrowResult(List<SlopeArrow> Arrows, int Samples, int Outside,
    int Flat, int OutsideBoundary);

/// <summary>Hình một mũi tên: đuôi → cổ (thân mảnh), cổ → mũi (đầu rộng HeadWidth nhọn dần).</summary>
public readonly record struct ArrowShape((double X, double Y) Tail, (double X, double Y) Neck, (double X, double Y) Tip, double HeadWidth);
