/*
 * Cuts a polyline axis in plan against 3D crossing lines, giving each crossing a chainage along
 * the axis, an interpolated elevation and the index of the line it came from. Cut walks the axis
 * one segment at a time and tests every segment of every line through Intersect. It then sorts the
 * crossings by chainage and drops repeats of the same crossing. Length sums the same segment
 * lengths that Cut accumulates. NiceStep, NextNice and GridStep choose plot grid spacings from the
 * 1-2-5 series: GridStep starts from NiceStep and climbs with NextNice until the spacing is wide
 * enough on paper.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// A point of intersection between the horizontal axis and a crossing line —
/// the value produced by CUT S=TRACE (ts2.mac CUTS), for a two-dimensional line.
/// S is the horizontal chainage, carried into the vertical (GETS); Z is interpolated
/// along the crossed segment of the line.
/// </summary>
/// <param name="S">Chainage on the axis.</param>
/// <param name="Z">Elevation of the crossing line.</param>
/// <param name="Line">Number of the crossing line.</param>
public readonly record struct LineSectionPoint(double S, double Z, int Line);

/// <summary>
/// The rules of a horizontal line section — CUT S=TRACE (ts2.mac CUTS; manual p. 4.331).
///
/// On CUTS criteria. The patterm flags of the BRANCHES: intersections are searched
/// for only between adjacent axis vertices ("*.S.S.S") — the flag checks P7, which
/// belongs to the axis, not to the lines. Intersections on a single axis segment
/// are not merged with one another ("ONLY=S HARD=ON") — two intersections detected
/// in floating point arithmetic as one at the vertex are distinct points.
///
/// On the ORDER of intersections. The instruction orders the profile along the axis
/// by station: FSORT P7 TOTAL. The crossing surface is single-valued in horizontal
/// coordinate — otherwise the station would not distinguish a point on it.
/// </summary>
public static class LineSection
{
    /// <summary>The intersections of the axis with the given lines, ordered by chainage.</summary>
    /// <param name="axis">The axis vertices.</param>
    /// <param name="lines">The crossing lines, each as a chain of 3D coordinates.</param>
    public static List<LineSectionPoint> Cut(IReadOnlyList<(double E, double N)> axis,
        IReadOnlyList<IReadOnlyList<(double X, double Y, double Z)>> lines)
    {
        var points = new List<LineSectionPoint>();
        // Chainage of the current axis segment's start; the S of a crossing is this value plus t
        // times the segment length.
        double total = 0;
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            var (ax, ay) = axis[i];
            var (bx, by) = axis[i + 1];
            double len = System.Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // A zero-length segment has no direction and adds no chainage, so it is skipped before
            // any intersection test.
            if (len < 1e-9) continue;
            for (int l = 0; l < lines.Count; l++)
            {
                var line = lines[l];
                for (int j = 0; j + 1 < line.Count; j++)
                {
                    if (Intersect(ax, ay, bx, by, line[j].X, line[j].Y, line[j + 1].X, line[j + 1].Y,
                            out double t, out double u))
                    {
                        // t is the fraction along the axis segment and u the fraction along the
                        // line segment, so Z is linear between the two line vertices; e.g. u =
                        // 0.25 between Z 100 and 104 gives 101. The last value is the line's index
                        // in lines.
                        points.Add(new LineSectionPoint(total + t * len,
                            line[j].Z + u * (line[j + 1].Z - line[j].Z), l));
                    }
                }
            }
            total += len;
        }
        points.Sort(static (p, q) => p.S.CompareTo(q.S));
        // Line at the same station — one point, not two: on a shared vertex the axis
        // finds the same crossing on both neighbouring segments.
        // Only on the same station: one line crossing itself within Z
        // is not to be merged, it has two branches at different chainages.
        var result = new List<LineSectionPoint>();
        // A point is dropped only when the last kept point matches it within 1e-6 in both S and Z
        // and has the same line index; an empty input gives an empty list.
        foreach (var p in points)
        {
            if (result.Count > 0
                && p.S - result[result.Count - 1].S <= 1e-6
                && p.Line == result[result.Count - 1].Line
                && System.Math.Abs(p.Z - result[result.Count - 1].Z) <= 1e-6)
                continue;
            result.Add(p);
        }
        return result;
    }

    /// <summary>Length of the axis — TOTAL (P7 SET TOTAL).</summary>
    public static double Length(IReadOnlyList<(double E, double N)> axis)
    {
        double length = 0;
        // An axis with fewer than two vertices has length 0.
        for (int i = 0; i + 1 < axis.Count; i++)
            length += System.Math.Sqrt(System.Math.Pow(axis[i + 1].E - axis[i].E, 2)
                                     + System.Math.Pow(axis[i + 1].N - axis[i].N, 2));
        return length;
    }

    /// <summary>
    /// A round step of the 1-2-5 series for the range: range/6 rounded up,
    /// e.g. 85/6 = 14.2 -> 20.
    /// </summary>
    /// <param name="range">The range of the scale.</param>
    public static double NiceStep(double range)
    {
        // A non-positive range falls back to a step of 1.
        if (range <= 0) return 1;
        double raw = range / 6;
        // magnitude is the power of ten at or below raw; for a range of 85, raw is 14.17,
        // magnitude 10 and frac 1.417, which rounds up to 2, so the step is 20.
        double magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(raw)));
        double frac = raw / magnitude;
        double step = frac <= 1 ? 1 : frac <= 2 ? 2 : frac <= 5 ? 5 : 10;
        return step * magnitude;
    }

    /// <summary>
    /// The next step of the 1-2-5 series after the given one — QT_LNS ChainageIncrement.
    /// 1->2, 2->5, 5->10, 10->20, 20->50, 50->100 and onwards through the whole 2,5,10 family:
    /// 1000 -> 2000, and only then 5000.
    /// Following the DECADE — log10(step), not step itself.
    /// </summary>
    public static double NextNice(double step)
    {
        // The 1e-9 keeps an exact decade such as 1000, whose log10 may come out just below 3, in
        // its own decade; rounding frac absorbs division noise. E.g. 20 gives magnitude 10 and
        // frac 2, so next is 5 and the result 50.
        double magnitude = System.Math.Pow(10, System.Math.Floor(System.Math.Log10(step) + 1e-9));
        double frac = System.Math.Round(step / magnitude, 6);
        double next = frac < 2 ? 2 : frac < 5 ? 5 : 10;
        return next * magnitude;
    }

    /// <summary>
    /// The grid step (metres) adjusted conservatively to the whole range — CUT4D
    /// GridSpacingX: a larger one rather than an unreadable one.
    ///
    /// Threshold "1.8 * text height" in plot mm — textH is in plot mm, step
    /// * vex is in plot mm — it comes out in a single unit system.
    /// </summary>
    public static double GridStep(double range, double vex, double textH)
    {
        double dx = NiceStep(range);
        // Example: a range of 85 gives 20; with vex 0.1 and textH 2.5 the limit is 4.5, so 20 (2.0
        // on paper) moves up to 50 (5.0), which passes.
        while (dx * vex < 1.8 * textH)
            dx = NextNice(dx);
        return dx;
    }

    /// <summary>
    /// Solves A + t(B-A) = C + u(D-C) with 2D cross products; den is zero when the segments are
    /// parallel or collinear, and then no crossing is reported. Both fractions may stray outside
    /// [0,1] by 1e-9, so a crossing exactly at an end vertex is kept and can be found from both
    /// segments that share it.
    /// </summary>
    private static bool Intersect(double ax, double ay, double bx, double by,
        double cx, double cy, double dx, double dy, out double t, out double u)
    {
        t = u = 0;
        double r1 = bx - ax, r2 = by - ay, s1 = dx - cx, s2 = dy - cy;
        double den = r1 * s2 - r2 * s1;
        if (System.Math.Abs(den) < 1e-12) return false;
        t = ((cx - ax) * s2 - (cy - ay) * s1) / den;
        u = ((cx - ax) * r2 - (cy - ay) * r1) / den;
        return t >= -1e-9 && t <= 1 + 1e-9 && u >= -1e-9 && u <= 1 + 1e-9;
    }
}
