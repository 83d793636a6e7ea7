/*
 * Records that describe one level line on a seam's roof or floor side, and per-level totals of
 * line length and part count.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>One line of a level, on the roof or the floor side of a seam.</summary>
public sealed record LevelLine(double Level, SeamSide Side, List<(double X, double Y)> Points, bool Closed)
{
    public double Length => LevelPlan.Length(Points, Closed);
}

public sealed record LevelSummary(double Level, double RoofLength, int RoofParts,
    double FloorLength, int FloorParts);
