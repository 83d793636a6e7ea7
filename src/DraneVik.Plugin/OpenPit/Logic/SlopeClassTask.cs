/*
 * Holds the slope-classification inputs and outputs: break values and ACI colors with their
 * validation, each class region as an outer ring plus holes, and per-class area and triangle
 * tallies.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using Polyfills;
using WinPath = System.Windows.Shapes.Path;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Một miền của một cấp dốc: vòng ngoài, các lỗ và diện tích.
/// </summary>
public sealed record TinRegion(
    int Class,
    List<(double X, double Y)> Outer,
    List<List<(double X, double Y)>> Holes,
    double Area);

/// <summary>Tham số phân cấp dốc của lệnh.</summary>
public sealed class SlopeClassSettings
{
    /// <summary>Ranh giới cấp dốc, tăng dần (°: 0 &lt; b &lt; 90; tỷ lệ: b &gt; 0).</summary>
    public List<double> Breaks { get; set; } = new() { 5.0, 15.0, 30.0 };
    /// <summary>Màu ACI của từng cấp: |Breaks| + 1 màu.</summary>
    public List<int> Colors { get; set; } = new() { 5, 3, 2, 1 };
    /// <summary>Ranh giới tính bằng độ.</summary>
    public bool Degrees { get; set; }
    public bool Legend { get; set; }
    public bool Solid { get; set; }
    /// <summary>null nếu hợp lệ, ngược lại là thông báo lỗi.</summary>
    public string? Validate()
    {
        // Checks run in order and return the first failure's message.
        if (Breaks.Count == 0) return "Cần ít nhất một ranh giới cấp dốc.";
        for (int i = 0; i < Breaks.Count; i++)
        {
            // Written as !(b > 0) so NaN is rejected along with zero and negative values.
            if (!(Breaks[i] > 0) || double.IsInfinity(Breaks[i])) return "Ranh giới cấp dốc phải là số dương.";
            if (i > 0 && Breaks[i] <= Breaks[i - 1])              return "Ranh giới cấp dốc phải tăng dần.";
            // Only degree breaks are capped, so ratio breaks can be any positive finite value.
            if (Degrees && Breaks[i] >= 90)                       return "Góc dốc phải nhỏ hơn 90°.";
        }
        // Each class needs one color, so breaks [10, 25] split slopes into three classes and need
        // three colors.
        if (Colors.Count != Breaks.Count + 1) return $"Cần {Breaks.Count + 1} màu (số ranh giới + 1).";
        if (Colors.Any(c => c < 1 || c > 255)) return "Màu là số ACI 1 … 255.";
        return null;
    }
}

public sealed record SlopeClassResult(
    List<TinRegion> Regions,
    double[] ClassArea,
    int[] ClassTriangles,
    double TotalArea,
    int Degenerate)
{
    public double TotalArea { get; init; } = TotalArea;

    public int Degenerate { get; init; } = Degenerate;
}
