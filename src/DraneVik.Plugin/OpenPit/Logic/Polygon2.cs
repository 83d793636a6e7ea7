/*
 * Finds where a horizontal line at y crosses the polygon's edges and pairs the sorted crossings
 * into inside spans. Contains tests a point against the spans at its own y, and Area hands off to
 * Polygon2D.
 */
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

// Tiện ích đa giác 2D.
public static class Polygon2
{
    // Giao của đa giác với đường ngang y, tính theo từng cạnh. Mỗi cặp giao điểm liên tiếp
    // tạo một dải nằm trọn trong đa giác.
    public static List<(double Left, double Right)> Intervals(IReadOnlyList<(double X, double Y)> poly, double y)
    {
        var xs = new List<double>();
        int n = poly.Count;
        for (int i = 0, j = n - 1; i < n; j = i++)
        {
            var (xi, yi) = poly[i];
            var (xj, yj) = poly[j];
            // The half-open test skips horizontal edges, so yj − yi is never zero here; edge
            // (0,0)–(4,2) at y=1 gives x=2.
            if (yi > y != yj > y) xs.Add(xi + (y - yi) / (yj - yi) * (xj - xi));
        }
        xs.Sort();
        var rows = new List<(double, double)>();
        for (int i = 0; i + 1 < xs.Count; i += 2) rows.Add((xs[i], xs[i + 1]));
        return rows;
    }

    public static bool InIntervals(List<(double Left, double Right)> row, double x)
    {
        foreach (var (l, r) in row)
            if (x >= l && x <= r) return true;
        return false;
    }

    public static bool Contains(IReadOnlyList<(double X, double Y)> poly, double x, double y)
        => InIntervals(Intervals(poly, y), x);

    public static double Area(IReadOnlyList<(double X, double Y)> poly) => Polygon2D.Area(poly);
}
