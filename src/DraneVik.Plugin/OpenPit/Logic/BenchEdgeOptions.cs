/*
 * Holds and checks the settings for drawing planned bench-edge lines. Validate returns the first
 * problem as a message, or null when the settings are usable. EffectiveSurfaceName falls back to a
 * name built from Period when no surface name is given.
 */
using System;
using System.Globalization;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Tùy chọn vẽ đường kế hoạch bờ tầng.</summary>
public sealed class BenchEdgeOptions
{
    public BenchEdgeKind Kind { get; set; }
    public double DefaultZ { get; set; }
    public BenchSide Side { get; set; }
    public ComposeMode Mode { get; set; }

    public string Terrain { get; set; } = "";

    public double Height { get; set; } = 10;
    public double FaceAngle { get; set; } = 65;

    /// <summary>
    /// The default is next calendar year, formatted as an invariant-culture string.
    /// </summary>
    public string Period { get; set; } = NextYear;
    public bool ExtendToTerrain { get; set; } = true;
    public bool Taluy { get; set; } = true;
    public bool Labels { get; set; } = true;
    public double TextHeight { get; set; } = 2.0;

    /// <summary>Tên mặt. Rỗng = "KH bờ tầng {Period}".</summary>
    public string SurfaceName { get; set; } = "";

    public static string NextYear => (DateTime.Today.Year + 1).ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// A non-blank custom name is used after trimming; otherwise the name comes from
    /// DefaultSurfaceName.
    /// </summary>
    public string EffectiveSurfaceName => !string.IsNullOrWhiteSpace(SurfaceName)
        ? SurfaceName.Trim() : DefaultSurfaceName(Period);

    public static string DefaultSurfaceName(string period) => $"KH bờ tầng {period}";

    /// <summary>Lỗi đầu tiên (tiếng Việt) hoặc null.</summary>
    public string? Validate()
    {
        // The comparisons are negated so that a NaN value also fails. Height must be above 0 and
        // at most 200, and the face angle must be from 5 to 89.5 inclusive.
        if (!(Height > 0) || Height > 200) return "Chiều cao tầng H phải trong khoảng 0 … 200 m.";
        if (!(FaceAngle >= 5) || FaceAngle > 89.5) return "Góc sườn tầng α phải trong khoảng 5° … 89,5°.";
        if (!(TextHeight > 0)) return "Cao chữ phải > 0.";
        if (string.IsNullOrWhiteSpace(Period)) return "Nhập kỳ (vd " + NextYear + ").";
        return null;
    }
}
