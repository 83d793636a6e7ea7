/*
 * Records holding the settings for building a triangulated surface and what the build returns: the
 * model, counts, the edge length used and warnings.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

// TIN inşa seçenekleri ve sonucu.
public sealed record TinBuildOptions(
    double MaxEdgeLength = 0,
    double DuplicateTolerance = 0.001,
    EdgeMode Edge = EdgeMode.KeepPoints);

public sealed record TinBuildResult(
    TinModel Tin,
    int MergedDuplicates,
    int ClippedTriangles,
    double MaxEdgeUsed,
    List<string> Warnings)
{
    /// <summary>
    /// These lists default to empty arrays, so readers get no null unless a builder sets one.
    /// </summary>
    public IReadOnlyList<P3> Outside { get; init; } = System.Array.Empty<P3>();
    public IReadOnlyList<(P3, P3, bool)> Conflicts { get; init; } = System.Array.Empty<(P3, P3, bool)>();
    public IReadOnlyList<int> RejectedBreaklines { get; init; } = System.Array.Empty<int>();
}
