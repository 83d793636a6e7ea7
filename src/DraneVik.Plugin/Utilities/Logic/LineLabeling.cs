/*
 * Pure calculations for labeling lines. They place labels along a length, turn text so it reads
 * upright, test whether a value falls on a major interval, print numbers, and pick one height to
 * stand for a set of heights. LineLabelSettings holds the options. The static methods share no
 * state and can be called in any order.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Quy tắc tính toán của "ghi nhãn đường" — thuần, không phụ thuộc AutoCAD.</summary>
public sealed class LineLabelSettings
{
    public LabelSource Source { get; set; }
    public double Spacing { get; set; } = 100;
    public double TextHeight { get; set; } = 2;
    public LabelMask Mask { get; set; }
    public int Decimals { get; set; }
    public double MajorInterval { get; set; } = 10;
    public bool MajorOnly { get; set; }
    public string Prefix { get; set; } = "";
    public string Suffix { get; set; } = "";
    public string Layer { get; set; } = "GC-NHAN_DUONG";
    public bool ReplaceOld { get; set; } = true;
}

public static class LineLabeling
{
    /// <summary>
    /// Chữ luôn đứng thuận chiều đọc: giữ góc trong khoảng [-90, 90] độ,
    /// ngoài khoảng đó → xoay 180°.
    /// </summary>
    public static double Upright(double angle)
    {
        const double tau = Math.PI * 2;
        const double half = Math.PI;
        const double q = Math.PI / 2;
        // IEEERemainder puts r in [-π, π]. Values above π/2, or at or below -π/2, turn half a
        // circle, so the result lies in (-π/2, π/2]. For example, 120° becomes -60° and -90°
        // becomes 90°.
        var r = Math.IEEERemainder(angle, tau);
        if (r > q + 1e-9) r -= half;
        else if (r <= -(q - 1e-9)) r += half;
        return r;
    }

    /// <summary>
    /// Vị trí lấy nhãn dọc theo đường.
    ///
    /// <para>
    /// Đường hở: điểm đầu cách 1/2 khoảng cách tính từ đỉnh, sau đó đều đặn.
    /// Đường ngắn hơn 1 khoảng → 1 nhãn ở giữa. Đường kín: chia đều thành
    /// số khoảng bằng nhau gần nhất (đường tròn chu vi 62.83, khoảng cách
    /// 10 → 6 nhãn, mỗi khoảng 10.47).
    /// </para>
    /// </summary>
    public static List<double> Stations(double length, double spacing, bool closed, double minLength = 0)
    {
        var list = new List<double>();
        // A NaN, zero or negative length fails the first test and yields no labels.
        if (!(length > 0) || length < minLength) return list;
        // Zero, negative or NaN spacing also falls back to a single mid-point label.
        if (!(spacing > 0) || length <= spacing) { list.Add(length / 2); return list; }
        if (closed)
        {
            var k = Math.Max(1, (int)Math.Round(length / spacing));
            var step = length / k;
            for (var i = 0; i < k; i++) list.Add(step * (i + 0.5));
            return list;
        }
        // The last station must lie at least a quarter spacing before the end. Length 250 with
        // spacing 100 gives 50 and 150 (250 > 225), while length 280 also adds 250.
        for (var s = spacing / 2; s <= length - spacing / 4 + 1e-9; s += spacing) list.Add(s);
        if (list.Count == 0) list.Add(length / 2);
        return list;
    }

    /// <summary>True nếu <paramref name="value"/> là bội số của <paramref name="interval"/> (trong sai số tương đối 1e-6).</summary>
    public static bool IsMultiple(double value, double interval)
    {
        // A zero, negative or NaN interval counts every value as a multiple.
        if (!(interval > 0)) return true;
        var q = value / interval;
        // The tolerance grows with the quotient. When q is near 1000, a gap of up to 1e-3 is still
        // accepted.
        return Math.Abs(q - Math.Round(q)) < 1e-6 * Math.Max(1, Math.Abs(q));
    }

    /// <summary>
    /// Định dạng số cho nhãn. Làm tròn số học (AwayFromZero) với 0–3 chữ số
    /// thập phân cố định.
    /// </summary>
    public static string Format(double value, int decimals, string prefix = "", string suffix = "")
    {
        // decimals is clamped, so 5 behaves as 3 and -1 behaves as 0.
        var n = Math.Max(0, Math.Min(3, decimals));
        var r = Math.Round(value, n, MidpointRounding.AwayFromZero);
        // For example, -0.0004 at 3 decimals rounds to a negative zero. This check replaces it
        // with 0, so it prints 0.000.
        if (Math.Abs(r) < 0.5 * Math.Pow(10, -n)) r = 0; // tránh "-0"
        return prefix + r.ToString("F" + n, System.Globalization.CultureInfo.InvariantCulture) + suffix;
    }

    /// <summary>
    /// Giá trị đại diện của các cao độ: median của toàn bộ mẫu.
    /// Trả null khi danh sách rỗng.
    /// </summary>
    public static double? ValueFromZ(IReadOnlyList<double> z)
    {
        if (z.Count == 0) return null;
        var sorted = z.OrderBy(v => v).ToList();
        var mid = sorted.Count / 2;
        // Even counts average the two middle values: 3, 1, 2, 10 sorts to 1, 2, 3, 10 and gives (2
        // + 3) / 2 = 2.5.
        return sorted.Count % 2 == 1 ? sorted[mid] : (sorted[mid - 1] + sorted[mid]) / 2;
    }

    /// <summary>True nếu toàn bộ cao độ chỉ lệch nhau trong sai số cho phép.</summary>
    public static bool IsLevel(IReadOnlyList<double> z, double tolerance = 0.01) =>
        z.Count == 0 || z.Max() - z.Min() <= tolerance;
}
