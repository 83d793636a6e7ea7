/*
 * Decides, from per-layer object counts, which survey layers to tick and which ticked point layers
 * clash. Visible proposes the layers that are currently on, but only when visibility actually
 * separates the measured layers. MixedPeriods lists the ticked point layers whose Periods reach a
 * threshold, when two or more do.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System.Collections.Generic;
using System.Linq;

/// <summary>One entry describing a drawing layer — how many measured objects it holds, how many of
/// those are point-like versus line-like, how many of them are 3D polylines, and whether the layer
/// is currently switched on. A plain value with no AutoCAD dependency.</summary>
public sealed record LayerTickInfo(
    string Layer,
    int Measured,
    int PointLike,
    int LineLike,
    int Polylines3d,
    bool On);

/// <summary>Pure decisions on which survey layers to tick and which ticked layers would collide.</summary>
public static class LayerAutoTick
{
    /// <summary>Null when every measured layer is on, or none of them is. Otherwise the layers that
    /// are on: the point layers among them, and the line layers that hold no points or that hold
    /// 3D polylines.</summary>
    public static (List<string> Points, List<string> Lines)? Visible(IReadOnlyList<LayerTickInfo> layers)
    {
        // Layers with no point-like or line-like objects are ignored, whatever their On flag.
        var measured = layers.Where(l => l.PointLike + l.LineLike > 0).ToList();
        // All is also true for an empty list, so no measured layers gives null as well.
        if (measured.All(l => l.On)) return null;
        var shown = measured.Where(l => l.On).ToList();
        if (shown.Count == 0) return null;
        var points = shown.Where(l => l.PointLike > 0).Select(l => l.Layer).ToList();
        // A layer holding both points and lines counts as a line layer only when it has 3D
        // polylines. For example, PointLike 5, LineLike 2, Polylines3d 0 lands in Points only.
        var lines = shown.Where(l => l.LineLike > 0 && (l.PointLike == 0 || l.Polylines3d > 0)).Select(l => l.Layer).ToList();
        return (points, lines);
    }

    /// <summary>The ticked point layers that each carry at least the given number of points, when
    /// there are two or more of them; empty otherwise.</summary>
    public static List<string> MixedPeriods(IEnumerable<(string Layer, int Periods)> tickedPointLayers, int periodPoints)
    {
        // Example: Periods 3, 12 and 15 with periodPoints 10 return the two layers at 12 and 15,
        // while with only the 12 layer the list would be empty.
        var real = tickedPointLayers.Where(l => l.Periods >= periodPoints).Select(l => l.Layer).ToList();
        return real.Count >= 2 ? real : new List<string>();
    }
}
