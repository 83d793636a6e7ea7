/*
 * Builds house outlines from picked corners, labels each house from its type code and floor count,
 * and shrinks label height to fit inside the outline. It also tallies houses per configured type.
 * Corner rings from FromCorners feed FitText, and Stats groups already measured houses by type
 * key.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Mẫu nhà: dáng đa giác, kiểu ghi số tầng, thống kê.</summary>
public static class Houses
{
    /// <summary>
    /// Keeps floor digits in labels independent of the current culture.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Nhãn hiển thị: mã kiểu nhà, nối thêm số tầng nếu kiểu có ghi số tầng và số tầng ≥ 1;
    /// kiểu không đếm tầng chỉ là mã.
    /// </summary>
    public static string Label(HouseType t, int floors) =>
        t.Code + (t.ShowFloors && floors >= 1 ? floors.ToString(Inv) : "");

    /// <summary>
    /// Thống kê theo loại: số nhà, tổng diện tích (m²), tổng diện tích sàn
    /// (diện tích × số tầng, ít nhất 1 tầng).
    /// Xếp theo thứ tự khai báo trong cấu hình, rồi theo tên.
    /// </summary>
    public sealed record StatRow(string Key, string Name, int Count, double Area, double FloorArea);

    /// <summary>
    /// Type keys group case-insensitively, and floor area counts zero or negative floors as one, so
    /// 50 m² with 3 floors gives 150. Keys not in the configured type list sort after every listed
    /// type, then by name.
    /// </summary>
    public static List<StatRow> Stats(
        IEnumerable<(string key, int floors, double area)> houses, HouseSettings set) =>
        houses
            .GroupBy(h => h.key, StringComparer.OrdinalIgnoreCase)
            .Select(g => new StatRow(
                g.Key, set.Find(g.Key)?.Name ?? g.Key,
                g.Count(), g.Sum(h => h.area), g.Sum(h => h.area * Math.Max(1, h.floors))))
            .OrderBy(r => set.Types.FindIndex(t =>
                       string.Equals(t.Key, r.Key, StringComparison.OrdinalIgnoreCase)) is var i && i >= 0
                   ? i : int.MaxValue)
            .ThenBy(r => r.Name, StringComparer.CurrentCulture)
            .ToList();

    // ----- hình học góc → vành + phân chữ -----

    public static List<(double x, double y)> FromCorners(IEnumerable<(double x, double y)> pts)
    {
        var ring = CartoGeometry.Clean(pts);
        if (ring.Count < 3) throw new ArgumentException("Nhà cần ít nhất 3 góc khác nhau.");
        // Rejects rings whose area is below 1e-6, such as corners that are all on one line.
        if (CartoGeometry.Area(ring) < 1e-6) throw new ArgumentException("Các góc nhà thẳng hàng — diện tích bằng 0.");
        return ring;
    }

    /// <summary>Cao chữ dùng: đúng h nếu lọt trong nhà, còn không thì co xuống cho không tràn ra ngoài (không dưới 30% của h).</summary>
    public static double FitText(IReadOnlyList<(double x, double y)> ring, double h)
    {
        var (x, y) = CartoGeometry.LabelPoint(ring);
        // Height is clamped between 30% of h and h. With h = 2 and edge distance 0.4, the result
        // is max(0.6, 0.4) = 0.6.
        return Math.Max(h * 0.3, Math.Min(h, CartoGeometry.EdgeDist(x, y, ring)));
    }
}
