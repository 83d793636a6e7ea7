/*
 * Region shapes for the 3D scene: a cleaned boundary ring with its area, an axis-aligned box, and
 * a box around points with the outlying 2 % cut on each side.
 */
namespace DraneVik.Plugin.Features.Scene3D.Logic;

using Plugin.Core.Geometry;

public static class SceneRegionBox
{
    /// <summary>The ring cleaned and turned counter-clockwise; null when it encloses no area.</summary>
    public static IReadOnlyList<(double X, double Y)>? CleanRing(IReadOnlyList<(double X, double Y)> ring, out double area)
    {
        var r = new ClipRegion(ring);
        area = r.IsValid ? Polygon2D.Area(r.Ring) : 0;
        return r.IsValid ? r.Ring : null;
    }

    /// <summary>Corners counter-clockwise from the lower left: (x0, y0), (x1, y0), (x1, y1), (x0, y1).</summary>
    public static IReadOnlyList<(double X, double Y)> Box(double x0, double y0, double x1, double y1) =>
        [(x0, y0), (x1, y0), (x1, y1), (x0, y1)];

    /// <summary>
    /// Box between the 2nd and 98th percentile of X and of Y; null for fewer than 3 points or a
    /// box under 1 m².
    /// </summary>
    public static IReadOnlyList<(double X, double Y)>? Trimmed(IReadOnlyList<(double X, double Y)> pts)
    {
        if (pts.Count < 3) return null;
        var xs = pts.Select(p => p.X).OrderBy(v => v).ToList();
        var ys = pts.Select(p => p.Y).OrderBy(v => v).ToList();
        int cut = (int)(pts.Count * 0.02);
        double x0 = xs[cut], x1 = xs[xs.Count - 1 - cut], y0 = ys[cut], y1 = ys[ys.Count - 1 - cut];
        return (x1 - x0) * (y1 - y0) >= 1 ? Box(x0, y0, x1, y1) : null;
    }
}
