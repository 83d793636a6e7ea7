/*
 * Helpers for numbered spots read from a table. They treat a zero height as missing, find the
 * nearest existing point within a radius, report rows that share a position, and shorten a label
 * list for a message.
 */
namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>
/// Một điểm ghi nhãn lấy từ bảng tính. <paramref name="Z"/> null khi bảng không
/// có cao độ.
/// </summary>
public sealed record NumberedSpot(string Label, double X, double Y, double? Z);

public static class NumberedCoordinates
{
    /// <summary>Độ cao 0 coi như không tồn tại (ô bỏ trống) → caller dùng nguồn khác.</summary>
    public static double? Height(double z) => Math.Abs(z) < 1e-9 ? null : z;

    /// <summary>Điểm gần nhất trong bán kính <paramref name="radius"/> (2D). -1 nếu không có điểm nào đủ gần.</summary>
    public static int Nearest(IReadOnlyList<(double X, double Y, double Z)> points, double x, double y, double radius)
    {
        var best = -1;
        // Starting bestSq at radius squared makes the radius the first cutoff, so a point exactly
        // on the radius is accepted. Squared distances avoid a square root per point.
        var bestSq = radius * radius;
        for (var i = 0; i < points.Count; i++)
        {
            var dx = points[i].X - x;
            var dy = points[i].Y - y;
            var sq = dx * dx + dy * dy;
            if (sq > bestSq) continue;
            // The strict < keeps the earlier index when two points are equally close.
            if (best < 0 || sq < bestSq) { best = i; bestSq = sq; }
        }
        return best;
    }

    /// <summary>
    /// Các điểm trùng vị trí (nhiều dòng trong bảng cùng toạ độ) — cảnh báo
    /// trước khi ghi vì hai nhãn chồng nhau đè lên nhau không đọc được.
    /// </summary>
    public static List<string> SameSpot(IReadOnlyList<NumberedSpot> spots, double tolerance = 1e-3) =>
        spots.GroupBy(s => (Math.Round(s.X / tolerance), Math.Round(s.Y / tolerance)))
             .Where(g => g.Count() > 1)
             .Select(g => string.Join(" = ", g.Select(s => s.Label)))
             .ToList();

    /// <summary>Ghép danh sách tên ngắn gọn, tối đa <paramref name="max"/> tên.</summary>
    public static string Brief(IReadOnlyList<string> labels, int max = 10) =>
        string.Join(", ", labels.Take(max)) +
        (labels.Count > max ? string.Format(System.Globalization.CultureInfo.InvariantCulture, "… ({0} số)", labels.Count) : "");
}
