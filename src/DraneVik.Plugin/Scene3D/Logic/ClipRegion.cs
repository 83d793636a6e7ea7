/*
 * Turns a raw point list into a cleaned ring, passed through P3 with zero z for
 * RegionClip.CleanRing and turned counter-clockwise, then precomputes bounds, an edge grid and a
 * polygon index; Contains and BoxDisjoint answer queries from these.
 */
namespace DraneVik.Plugin.Features.Scene3D.Logic;

using Plugin.Core.Geometry;
using Plugin.Features.OpenPit.Logic;

/// <summary>The profile region prepared for clipping and containment tests: a
/// cleaned, counter-clockwise ring with its bounds, an edge grid and a
/// point-in-polygon index.</summary>
public sealed class ClipRegion
{
    internal const double Eps = 1e-6;

    private readonly PolygonIndex _index;

    public IReadOnlyList<(double X, double Y)> Ring { get; }
    internal EdgeGrid Edges { get; }
    public double XMin { get; }
    public double YMin { get; }
    public double XMax { get; }
    public double YMax { get; }
    public bool IsValid { get; }

    /// <summary>Whether the ring is a simple polygon; Sutherland-Hodgman clipping
    /// assumes a simple clip polygon.</summary>
    public bool IsSimple { get; }

    public ClipRegion(IReadOnlyList<(double X, double Y)> region)
    {
        var ring = RegionClip.CleanRing(region.Select(p => new P3(p.X, p.Y, 0)).ToList())
                             .Select(p => (p.X, p.Y)).ToList();
        // A negative signed area means clockwise order, so reversing makes the ring
        // counter-clockwise.
        if (ring.Count >= 3 && Polygon2D.SignedArea(ring) < 0) ring.Reverse();
        Ring = ring;
        // An invalid ring still gets its grid, index and bounds; an empty one has all bounds zero.
        IsValid = ring.Count >= 3 && Polygon2D.Area(ring) > 1e-9;
        Edges = new EdgeGrid(ring);
        _index = new PolygonIndex(ring);
        XMin = ring.Count == 0 ? 0 : ring.Min(p => p.X);
        YMin = ring.Count == 0 ? 0 : ring.Min(p => p.Y);
        XMax = ring.Count == 0 ? 0 : ring.Max(p => p.X);
        YMax = ring.Count == 0 ? 0 : ring.Max(p => p.Y);
        // Needs Edges built first, and an invalid ring is never reported simple.
        IsSimple = IsValid && RegionClip.IsSimple(ring, Edges);
    }

    public bool Contains(double x, double y) => _index.Contains(x, y);

    /// <summary>
    /// The comparisons are strict, so a box that only touches the bounds is not disjoint.
    /// </summary>
    internal bool BoxDisjoint(double x0, double y0, double x1, double y1) =>
        x1 < XMin || x0 > XMax || y1 < YMin || y0 > YMax;
}
