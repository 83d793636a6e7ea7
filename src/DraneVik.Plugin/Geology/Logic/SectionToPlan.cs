/*
 * Finds where a sampled curve crosses a level, finds where two polylines cross (ordered along the
 * first), and groups picks from several sections into plan lines by key and index. All methods are
 * static and share no state.
 */
namespace DraneVik.Plugin.Features.Geology.Logic;

public sealed record PlanPick(string Section, double Station, string Key, int Index, double S, double X, double Y, double Z);

public sealed record PlanJoin(string Key, int Index, List<PlanPick> Points);

public static class SectionToPlan
{
    /// <summary>S position where a vertical offset level is crossed along a polyline.</summary>
    public static List<double> LevelCrossings(IReadOnlyList<(double S, double W)> curve, double level)
    {
        var hits = new List<double>();
        for (var index = 1; index < curve.Count; index += 1)
        {
            var (left, a) = curve[index - 1];
            var (right, b) = curve[index];
            var a1 = a - level;
            var b1 = b - level;
            // A start vertex on the level was already reported as the previous segment's end
            // (fraction 1 there), so only the first segment may report it here.
            if (a1 == 0 && index > 1)
            {
                continue;
            }

            if (a1 == 0 && b1 == 0)
            {
                hits.Add(left);
                continue;
            }

            // Both ends on one side give no crossing; the equality test also guards the division
            // below.
            if (a1 * b1 > 0 || a1 == b1)
            {
                continue;
            }

            // Linear interpolation: with a=2 and b=-2 at level 0 on S 10..20, fraction is 0.5 and
            // the hit is at 15.
            var fraction = a1 / (a1 - b1);
            if (fraction is >= 0 and <= 1)
            {
                hits.Add(left + (fraction * (right - left)));
            }
        }

        return hits;
    }

    public static List<(double X, double Y)> Intersections(IReadOnlyList<(double X, double Y)> a, IReadOnlyList<(double X, double Y)> b)
    {
        var hits = new List<(double X, double Y, double T)>();
        // Running segment index of a, so baseT + t orders every hit along a.
        var baseT = 0.0;
        for (var i = 1; i < a.Count; i += 1)
        {
            var (ax, ay) = a[i - 1];
            var (bx, by) = a[i];
            for (var j = 1; j < b.Count; j += 1)
            {
                var (cx, cy) = b[j - 1];
                var (dx, dy) = b[j];
                var dax = bx - ax;
                var day = by - ay;
                var dbx = dx - cx;
                var dby = dy - cy;
                var det = (dax * dby) - (day * dbx);
                // Parallel or collinear segments are skipped, so overlapping stretches give no
                // points.
                if (Math.Abs(det) < 1e-12)
                {
                    continue;
                }

                var t = (((cx - ax) * dby) - ((cy - ay) * dbx)) / det;
                var u = (((cx - ax) * day) - ((cy - ay) * dax)) / det;
                // t runs along a's segment and u along b's; the tolerance keeps hits at segment
                // ends.
                if (t is < -1e-9 or > 1 + 1e-9 || u is < -1e-9 or > 1 + 1e-9)
                {
                    continue;
                }

                hits.Add((ax + (t * dax), ay + (t * day), baseT + t));
            }

            baseT += 1;
        }

        var unique = new List<(double X, double Y)>();
        foreach (var h in hits.OrderBy(x => x.T))
        {
            // A hit on a shared vertex is found by both neighbouring segments; only consecutive
            // near-duplicates are dropped.
            if (unique.Count == 0 || Math.Abs(unique[^1].X - h.X) > 1e-6 || Math.Abs(unique[^1].Y - h.Y) > 1e-6)
            {
                unique.Add((h.X, h.Y));
            }
        }

        return unique;
    }

    /// <summary>
    /// Groups by key (ignoring case) and index, keeping the first pick's spelling and ordering
    /// points by station, then section; groups from fewer than two distinct sections are dropped.
    /// </summary>
    public static List<PlanJoin> Join(IEnumerable<PlanPick> picks) => picks
        .GroupBy(p => (Key: p.Key.ToUpperInvariant(), p.Index))
        .Select(g => new PlanJoin(
            g.First().Key,
            g.Key.Index,
            g.OrderBy(p => p.Station).ThenBy(p => p.Section, StringComparer.Ordinal).ToList()))
        .Where(j => j.Points.Select(p => p.Section).Distinct().Count() >= 2)
        .OrderBy(j => j.Key, StringComparer.OrdinalIgnoreCase)
        .ThenBy(j => j.Index)
        .ToList();
}
