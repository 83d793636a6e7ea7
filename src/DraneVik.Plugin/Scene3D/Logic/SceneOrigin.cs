using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// The drawing point that becomes (0, 0) of the scene: the centre of the export region's bounds,
/// rounded to a multiple of the rounding step, so that scene coordinates stay small for the
/// single-precision mesh buffers.
/// </summary>
public readonly record struct SceneOrigin(double X, double Y)
{
    public static SceneOrigin For(IReadOnlyList<(double X, double Y)> region, double round)
    {
        if (region.Count == 0) return new SceneOrigin(0, 0);
        double cx = (region.Min(p => p.X) + region.Max(p => p.X)) / 2;
        double cy = (region.Min(p => p.Y) + region.Max(p => p.Y)) / 2;
        return round > 0
            ? new SceneOrigin(Math.Round(cx / round) * round, Math.Round(cy / round) * round)
            : new SceneOrigin(cx, cy);
    }

    /// <summary>A drawing point in scene coordinates.</summary>
    public (double X, double Y) Local(double x, double y) => (x - X, y - Y);
}
