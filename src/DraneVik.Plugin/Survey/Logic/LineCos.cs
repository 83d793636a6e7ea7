/*
 * Checks whether the straight lines of a set share one slope, skipping lines that are not
 * straight, and returns that slope when they agree.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Decides whether the straight lines of a layer agree on one slope.
/// </summary>
public static class LineCos
{
    /// <summary>
    /// Common slope of a layer's lines, given as <c>(straight, slope)</c> pairs. Only straight lines
    /// count; a slope differing from the first by more than tol makes the lines disagree.
    /// </summary>
    /// <returns>
    /// <c>null</c> if the straight lines disagree or there are none; otherwise the slope of the first
    /// straight line.
    /// </returns>
    public static double? Plan(IReadOnlyList<(bool Straight, double Slope)> lines, double tol = VertexCos.FlatTolerance)
    {
        double? res = null;
        foreach (var (straight, slope) in lines)
        {
            if (!straight) continue;   // only straight lines count
            // Each slope is compared with the first straight one, not with the others. With tol
            // 0.001, slopes 0.5, 0.5008 and 0.4995 all pass and give 0.5, even though the last two
            // differ by 0.0013.
            if (res == null) res = slope;
            else if (Math.Abs(slope - res.Value) > tol + 1e-12) return null;
        }
        return res;
    }

    /// <summary>
    /// True when either flag is set.
    /// </summary>
    /// <param name="flat">Whether the line is flat.</param>
    public static bool Accepts(bool flat, bool add) => add || flat;
}
