/*
 * Converts slope text to and from a signed rise-over-run ratio, and uses that ratio to compute
 * heights over horizontal distances and along polylines.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Đường dốc giữa các điểm: đọc / hiển thị độ dốc và tính độ cao dọc tuyến.
/// Logic ở đây hoàn toàn thuần tuý (không đụng AutoCAD).
/// </summary>
public static class SlopeLine
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Đọc độ dốc dạng chuỗi: "1‰", "1o/oo", "1%", "2.5°", "2.5d", hoặc số trơn theo đơn vị
    /// mặc định trong tham số. ratio là tỉ số dốc (dz/dx), có dấu phân biệt
    /// dốc thuận / ngược. Không parse được → false.
    /// </summary>
    public static bool TryParse(string? text, SlopeUnit defaultUnit, out double ratio, out SlopeUnit unit)
    {
        ratio = 0;
        unit = defaultUnit;
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Commas become dots and all spaces are removed, so "2,5 %" reads as "2.5%". Suffixes are
        // then tested in order, and the first match sets the unit and is cut off.
        string t = text.Trim().Replace(',', '.').Replace(" ", "");
        foreach (var (suffix, u) in new[]
        {
            ("‰", SlopeUnit.PerMille), ("o/oo", SlopeUnit.PerMille),
            ("%", SlopeUnit.Percent), ("°", SlopeUnit.Degree), ("d", SlopeUnit.Degree),
        })
        {
            if (t.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                unit = u;
                t = t[..^suffix.Length];
                break;
            }
        }

        // Without a suffix the caller's default unit applies. Example: "2.5%" gives 0.025, "12.5‰"
        // gives 0.0125, and "45°" gives tan 45°, about 1. Degree values of magnitude 89.9 or more
        // become NaN and return false. On failure, unit may already hold the suffix's unit, as
        // with "abc%".
        if (!double.TryParse(t, NumberStyles.Float, Inv, out var v)) return false;
        ratio = unit switch
        {
            SlopeUnit.PerMille => v / 1000,
            SlopeUnit.Percent => v / 100,
            _ => Math.Abs(v) >= 89.9 ? double.NaN : Math.Tan(v * Math.PI / 180),
        };
        return !double.IsNaN(ratio) && !double.IsInfinity(ratio);
    }

    /// <summary>Chuỗi hiển thị của một ratio theo đơn vị cho trước.</summary>
    public static string Format(double ratio, SlopeUnit unit) => unit switch
    {
        SlopeUnit.PerMille => (ratio * 1000).ToString("0.#", Inv) + "‰",
        SlopeUnit.Percent => (ratio * 100).ToString("0.##", Inv) + "%",
        _ => (Math.Atan(ratio) * 180 / Math.PI).ToString("0.##", Inv) + "°",
    };

    /// <summary>
    /// Độ cao sau khi đi thêm một đoạn NGANG horizontal (m) theo dốc ratio từ độ cao z.
    /// </summary>
    public static double NextZ(double z, double ratio, double horizontal) => z + ratio * horizontal;

    /// <summary>
    /// Nội suy độ cao đều từ z0 tới z1 dọc chuỗi điểm, theo tỉ lệ chiều dài cộng dồn.
    /// Trả mảng độ cao, pts[0] là z0 và pts[^1] là z1.
    /// </summary>
    public static double[] Interpolate(IReadOnlyList<(double X, double Y)> pts, double z0, double z1)
    {
        var z = new double[pts.Count];
        if (pts.Count == 0) return z;

        var dist = new double[pts.Count];
        for (int i = 1; i < pts.Count; i++)
            dist[i] = dist[i - 1] + Math.Sqrt(Sq(pts[i].X - pts[i - 1].X) + Sq(pts[i].Y - pts[i - 1].Y));
        // dist holds the cumulative run length: points (0,0), (3,4), (6,8) give 0, 5, 10, so
        // z0=100 and z1=110 yield heights 100, 105, 110.
        double total = dist[^1];
        for (int i = 0; i < pts.Count; i++)
            z[i] = total <= 1e-12 ? z0 : z0 + (z1 - z0) * dist[i] / total;
        return z;
    }

    /// <summary>Chiều dài (m) của đường gấp khúc qua các điểm trong chuỗi.</summary>
    public static double Length(IReadOnlyList<(double X, double Y)> pts)
    {
        // Sums the same segment lengths as Interpolate's dist, so the result equals dist[^1]
        // there; fewer than two points give 0.
        double len = 0;
        for (int i = 1; i < pts.Count; i++)
            len += Math.Sqrt(Sq(pts[i].X - pts[i - 1].X) + Sq(pts[i].Y - pts[i - 1].Y));
        return len;
    }

    private static double Sq(double v) => v * v;
}
