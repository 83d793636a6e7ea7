/*
 * Draws slope hatching between two plan polylines. Stations walks the crest polyline at a fixed
 * spacing, Closest projects each station onto the nearest point of the toe polyline, and Ticks
 * turns each pair into a line, alternating full and shortened lengths. The alternation counter
 * advances even for dropped ticks, so a skipped line does not shift the long/short pattern.
 */
using System;
using System.Collections.Generic;
using Polyfills;   // for Clamp on net48

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Slope tick lines ("taluy") between a crest and a toe polyline.
/// Every <paramref name="spacing"/> m along the crest polyline, a line goes from the crest point
/// to the nearest point on the toe polyline; every other line is scaled to the
/// <paramref name="shortRatio"/> fraction of its full length.</summary>
public static class Taluy
{
    /// <summary>Segments as ((x1,y1),(x2,y2)) pairs, ready for AddLine.
    /// <paramref name="maxLength"/> drops tick lines whose full length exceeds it.</summary>
    public static List<((double, double), (double, double))> Ticks(
        IReadOnlyList<(double X, double Y)> crest, IReadOnlyList<(double X, double Y)> toe,
        double spacing, double shortRatio = 0.5, double maxLength = double.MaxValue)
    {
        var result = new List<((double, double), (double, double))>();
        // Fewer than two vertices on either polyline, or a spacing that is not positive, gives an
        // empty list.
        if (crest.Count < 2 || toe.Count < 2 || spacing <= 0) return result;
        int idx = 0;
        foreach (var s in Stations(crest, spacing))
        {
            var f = Closest(toe, s);
            double fullLen = Math.Sqrt((f.X - s.X) * (f.X - s.X) + (f.Y - s.Y) * (f.Y - s.Y));
            // Zero-length ticks, where the crest touches the toe, and ticks longer than maxLength
            // are skipped.
            if (fullLen < 1e-6 || fullLen > maxLength) { idx++; continue; }
            // Example: with shortRatio 0.5, an 8 m tick is drawn 4 m from the crest toward the
            // toe.
            double ratio = (idx % 2 == 0) ? 1.0 : shortRatio;      // 1st, 3rd… whole; rest shortened
            result.Add((s, (s.X + (f.X - s.X) * ratio, s.Y + (f.Y - s.Y) * ratio)));
            idx++;
        }
        return result;
    }

    /// <summary>Points every <paramref name="step"/> metres along the polyline, starting half a
    /// step in from the first vertex.</summary>
    public static IEnumerable<(double X, double Y)> Stations(IReadOnlyList<(double X, double Y)> line, double step)
    {
        // Example: a single 10 m segment with step 4 yields stations at 2, 6 and 10.
        double next = step / 2;
        double walked = 0;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i];
            var (bx, by) = line[i + 1];
            double len = Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));
            // next carries across vertices, so spacing is measured along the whole polyline;
            // zero-length segments are skipped.
            while (len > 1e-9 && next <= walked + len)
            {
                double t = (next - walked) / len;
                yield return (ax + t * (bx - ax), ay + t * (by - ay));
                next += step;
            }
            walked += len;
        }
    }

    public static (double X, double Y) Closest(IReadOnlyList<(double X, double Y)> line, (double X, double Y) p)
    {
        // The first segment always replaces this start value, because bestD begins at MaxValue;
        // with a single vertex that vertex is returned.
        var best = line[0];
        double bestD = double.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var (ax, ay) = line[i];
            var (bx, by) = line[i + 1];
            double dx = bx - ax, dy = by - ay;
            double t2 = dx * dx + dy * dy;
            // Projection parameter onto the segment; a degenerate segment uses its start point.
            double t = t2 < 1e-12 ? 0 : ((p.X - ax) * dx + (p.Y - ay) * dy) / t2;
            // Clamping holds the result on the segment rather than its infinite extension.
            t = Polyfill.Clamp(t, 0, 1);
            double cx = ax + t * dx, cy = ay + t * dy;
            double d = (cx - p.X) * (cx - p.X) + (cy - p.Y) * (cy - p.Y);
            if (d < bestD) { bestD = d; best = (cx, cy); }
        }
        return best;
    }
}
