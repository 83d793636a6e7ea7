/*
 * Collects the input for building a terrain surface: XYZ points and breaklines, plus plan (X, Y)
 * shapes for the boundary, holes, flip pairs and excluded areas, along with result-side lists for
 * zero points, zero lines, outliers and warnings. All lists start empty and are filled in place.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Immutable XYZ point used by the surface-modelling engine and its data structures.
/// </summary>
public readonly record struct P3(double X, double Y, double Z);

/// <summary>
/// An ordered 3D polyline contributed as a constraint during triangulation.
/// </summary>
public sealed record Breakline(IReadOnlyList<P3> Points, bool Closed = false);

/// <summary>
/// Input collected for building a surface: points, breaklines, boundary, holes and related lists.
/// </summary>
public sealed class SurfaceData
{
    /// <summary>Optional project boundary.</summary>
    public IReadOnlyList<(double X, double Y)>? Boundary { get; set; }

    public List<P3> Points { get; } = new();
    public List<Breakline> Breaklines { get; } = new();

    public List<IReadOnlyList<(double X, double Y)>> Holes { get; } = new();
    public List<((double X, double Y) A, (double X, double Y) B)> Flips { get; } = new();
    public List<(double X, double Y)[]> Excluded { get; } = new();

    public int AddedLinesFrom { get; set; } = int.MaxValue;

    public List<P3> ZeroPoints { get; } = new();
    public List<string> Warnings { get; } = new();

    public List<Breakline> ZeroLines { get; } = new();

    public List<BreaklineOutlier> BreaklineOutliers { get; } = new();

    /// <summary>
    /// Counts loose points plus every breakline vertex without merging shared ones, so 10 points
    /// and breaklines of 4 and 3 vertices give 17.
    /// </summary>
    public int VertexCount => Points.Count + Breaklines.Sum(b => b.Points.Count);
}
