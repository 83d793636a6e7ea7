/*
 * Matches incoming survey points against entities already in the target to plan one action per
 * point. Existing entities are bucketed in a grid whose cell equals XyTol. Each point then scans
 * its own and the eight surrounding cells for the first entity within XyTol on both axes with the
 * same name. The height difference then chooses between update and skip, and unmatched points are
 * inserted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>An entity already in the target file, reduced to what duplicate detection needs.</summary>
public readonly record struct ExistingCos(double X, double Y, double Z, string Stt);

/// <summary>
/// Decides, for each point of an incoming survey, whether it is new, an update of a point the
/// target already holds, or an exact duplicate to skip. This is what allows importing two
/// surveys that overlap without duplicating data.
/// </summary>
public static class CosImportDedupe
{
    /// <summary>Matching tolerances, in metres. A re-import of the same file matches exactly; these only absorb float round-trip.</summary>
    public const double XyTol = 1e-3;
    /// <summary>
    /// Height differences up to 0.0005 count as equal; example: 100.000 against 100.001 gives
    /// UpdateZ, against 100.0003 gives Skip.
    /// </summary>
    public const double ZTol = 5e-4;

    /// <summary>
    /// Decides an action for each incoming point, aligned 1:1 with <paramref name="points"/>,
    /// by matching it against <paramref name="existing"/>.
    /// </summary>
    public static List<(CosImportAction Action, int MatchIndex)> Plan(
        IReadOnlyList<ExistingCos> existing, IReadOnlyList<SurveyPoint> points)
    {
        // Index the target by a grid so the match is O(n) rather than O(n*m) —
        // a survey file regularly runs to tens of thousands of points.
        double cell = XyTol;
        (long, long) Cell(double x, double y) => ((long)Math.Floor(x / cell), (long)Math.Floor(y / cell));
        // Existing entities sharing a cell share a bucket; the indices refer back into existing.
        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < existing.Count; i++)
        {
            (long cx, long cy) = Cell(existing[i].X, existing[i].Y);
            if (!grid.TryGetValue((cx, cy), out var l)) grid[(cx, cy)] = l = new List<int>();
            l.Add(i);
        }

        var plan = new List<(CosImportAction, int)>(points.Count);
        foreach (SurveyPoint p in points)
        {
            (long cx, long cy) = Cell(p.X, p.Y);
            // -1 means no match; the loop conditions stop at the first match, so when several
            // qualify the first one scanned wins.
            int hit = -1;
            // A point can sit within XyTol of one in the next cell over, so check the 3×3 block.
            for (long dx = -1; dx <= 1 && hit < 0; dx++)
            for (long dy = -1; dy <= 1 && hit < 0; dy++)
            {
                if (!grid.TryGetValue((cx + dx, cy + dy), out var bucket)) continue;
                foreach (int ei in bucket)
                {
                    ExistingCos e = existing[ei];
                    // This is a per-axis test, so the matching region is a square rather than a
                    // circle.
                    if (Math.Abs(e.X - p.X) > XyTol || Math.Abs(e.Y - p.Y) > XyTol) continue;
                    // The name comparison ignores case and surrounding spaces; a null incoming
                    // name counts as empty.
                    if (!string.Equals(e.Stt.Trim(), (p.Name ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                        continue;
                    hit = ei; break;
                }
            }

            // Insert carries -1; the other actions carry the matched index into existing.
            if (hit < 0) plan.Add((CosImportAction.Insert, -1));
            else plan.Add(Math.Abs(existing[hit].Z - p.Z) > ZTol
                ? (CosImportAction.UpdateZ, hit)        // same place, same STT, new height
                : (CosImportAction.Skip, hit));         // exact duplicate
        }
        return plan;
    }
}
