/*
 * Lays out the section sheet: it computes stations along a polyline axis where cross-section lines
 * go, clips those lines to a boundary ring when one is given, and adds end chords at the open
 * ends. It also measures where points and lines fall along the axis, orders lines that have no
 * axis, merges regenerated lines into an existing set and places frames below earlier ones.
 * Perpendiculars computes the cumulative arc lengths once. Its local functions AxisAt and ChordAt
 * share those lengths and the growing result list, so ChordAt can only run after the regular lines
 * are placed. Chainage and LineChainage use the same arc-length measure, so their stations compare
 * with those from Perpendiculars.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Layout of the section sheet: section frames are stacked vertically beneath
/// one another (with a gap, never overlapping), and the section lines the sheet
/// prints are placed, ordered and named along the design axis.
/// </summary>
public static class SectionLayout
{
    /// <summary>An end chord is only added if its station lies at least this far beyond the
    /// first or last regular station.</summary>
    public const double EdgeGap = 0.1;
    /// <summary>Shortest chord an end perpendicular may have: a shorter one is moved inward until
    /// its chord reaches this length.</summary>
    public const double EdgeMinChord = 0.5;

    /// <summary>The y to put a frame at so it sits just below every already-placed frame whose right
    /// edge lies right of <paramref name="x"/> (the lowest bottom edge, minus a gap); <paramref name="y"/>
    /// when there is none.</summary>
    public static double BelowOthers(double y, double x, IEnumerable<SectionFrame> frames, double gap)
    {
        // Starts at infinity so that the final check can tell whether any frame counted; if none
        // did, y is returned unchanged.
        double bottom = double.PositiveInfinity;
        foreach (var o in frames)
        {
            // A frame whose right edge X0+W is at or left of x cannot collide; e.g. a frame at
            // X0=0, W=50 is skipped for x=50 but counted for x=49.9.
            if (o.X0 + o.W <= x) continue; // already left of this card
            // The bottom edge is Y0-H, so Y0 is a frame's top and frames extend downward.
            bottom = Math.Min(bottom, o.Y0 - o.H);
        }
        // Takes the lower of the requested y and the lowest bottom minus gap, so a y that is
        // already low enough stays; e.g. y=0, bottoms -40 and -100, gap 5 gives -105.
        return double.IsPositiveInfinity(bottom) ? y : Math.Min(y, bottom - gap);
    }

    /// <summary>Stations along the design axis where the sectioning lines go: from <paramref name="from"/>
    /// to <paramref name="to"/>, every <paramref name="spacing"/>, plus every interior axis vertex inside the range when
    /// <paramref name="atVertices"/>. When <paramref name="includeEnd"/> the end of that range is on it too. Each line runs
    /// <paramref name="left"/> / <paramref name="right"/> off the axis, or across <paramref name="boundary"/> when one is
    /// given; then a chord beyond the first and last stations is added at each open end of the range. Ordered along the axis.</summary>
    public static List<(double station, (double x, double y) a, (double x, double y) b)> Perpendiculars(
        IReadOnlyList<(double x, double y)> axis, double spacing, double left, double right,
        bool includeEnd = true, double from = 0, double to = double.NaN, bool atVertices = false,
        IReadOnlyList<(double x, double y)>? boundary = null)
    {
        var result = new List<(double station, (double x, double y) a, (double x, double y) b)>();
        // Fewer than two axis points or a spacing of zero or less gives an empty list; a zero
        // spacing would otherwise never advance the loop below.
        if (axis.Count < 2 || spacing <= 0) return result;

        // cum[i] is the arc length from the first vertex to vertex i; cum[0] stays 0.
        var cum = new double[axis.Count];
        for (int i = 1; i < axis.Count; i++) cum[i] = cum[i - 1] + Math.Sqrt(Sq(axis[i].x - axis[i - 1].x) + Sq(axis[i].y - axis[i - 1].y));
        double total = cum[^1];
        // Clamps the start into [0, total]; a to that is NaN or not beyond the start means the
        // rest of the axis, e.g. total 100, from 20, to 10 gives a=20, b=100.
        double a = Math.Max(0, Math.Min(from, total));
        double b = double.IsNaN(to) || to <= a ? total : Math.Min(to, total);

        var stations = new List<double>();
        // The 1e-6 tolerance keeps a station that lands on b despite rounding, and Math.Min caps
        // it at b; with a=0, b=25, spacing 10 the stations are 0, 10, 20.
        for (double s = a; s <= b + 1e-6; s += spacing)
            stations.Add(Math.Min(s, b));
        // Adds b only when the last station falls more than a fifth of a spacing short of it: in
        // the example 25-20=5 > 2, so 25 is added; with b=21 it would not be.
        if (includeEnd && b - stations[^1] > spacing * 0.2)
            stations.Add(b);
        if (atVertices)
        {
            // a line at each interior axis vertex inside the range, unless a station already lies within a fifth
            // of a spacing of it
            foreach (double v in cum.Skip(1).Take(axis.Count - 2))
                if (v > a + 1e-6 && v < b - 1e-6 && stations.All(s => Math.Abs(s - v) > spacing * 0.2))
                    stations.Add(v);
            // Vertex stations were appended after the regular ones, so the list must be sorted
            // again.
            stations.Sort();
        }

        foreach (var s in stations)
        {
            // the perpendicular follows the axis normal; at a vertex (with atVertices) the directions of the two
            // segments are averaged
            var hit = AxisAt(s);
            // A station on a zero-length segment yields no point and is skipped, so the result can
            // hold fewer entries than stations.
            if (hit is null) continue;
            var (px, py, nx, ny) = hit.Value;
            if (boundary is null || boundary.Count < 3)
            {
                // The a end lies left units along the left-hand normal and the b end lies right
                // units the other way; e.g. an axis heading east, point (10,0), left 5, right 3
                // gives (10,5) and (10,-3).
                result.Add((s,
                    (px + nx * left, py + ny * left),
                    (px - nx * right, py - ny * right)));
                continue;
            }
            // with a boundary, the line runs across it from one edge to the other
            var chord = SectionBoundary.Chord(px, py, nx, ny, boundary);
            // When Chord returns null for this station, the station produces no line.
            if (chord is null) continue;
            result.Add((s, chord.Value.a, chord.Value.b));
        }

        // end chords beyond the first and last stations, where the range is open at that end
        if (boundary is not null && boundary.Count >= 3 && result.Count > 0)
        {
            // An opening chord is sought only when the range starts at or before the axis start,
            // and it is kept only if it lies more than EdgeGap before the first line; the closing
            // chord needs to to be NaN.
            if (from <= 0 && ChordAt(boundary, -1) is { } open)
                if (open.station < result[0].station - EdgeGap) result.Insert(0, open);
            if (double.IsNaN(to) && ChordAt(boundary, 1) is { } close)
                if (close.station > result[^1].station + EdgeGap) result.Add(close);
        }
        return result;

        (double x, double y, double nx, double ny)? AxisAt(double s)
        {
            // Scans cum for the segment that holds s; i stops at the last segment, so a station
            // below 0 or beyond total extrapolates along the first or last segment (u outside
            // 0..1), which ChordAt relies on.
            int i = 0;
            while (i < axis.Count - 2 && cum[i + 1] < s) i++;
            var (x0, y0) = axis[i];
            var (x1, y1) = axis[i + 1];
            double segLen = cum[i + 1] - cum[i];
            if (segLen < 1e-9) return null;
            double u = (s - cum[i]) / segLen;
            double x = x0 + u * (x1 - x0), y = y0 + u * (y1 - y0);
            // Unit direction of the segment.
            double nx = (x1 - x0) / segLen, ny = (y1 - y0) / segLen;
            // at a vertex, average the two segment directions (the bisector) instead of taking the incoming one
            if (atVertices && i + 2 < axis.Count && Math.Abs(s - cum[i + 1]) < 1e-6 && cum[i + 2] - cum[i + 1] > 1e-9)
            {
                // Reached when s lies within 1e-6 of vertex i+1 and the next segment has length;
                // adding the two unit directions gives the bisector, e.g. east (1,0) then north
                // (0,1) gives about (0.707,0.707).
                double l2 = cum[i + 2] - cum[i + 1];
                double mx = nx + (axis[i + 2].x - x1) / l2, my = ny + (axis[i + 2].y - y1) / l2;
                double ml = Math.Sqrt(mx * mx + my * my);
                // Opposite directions sum to nearly zero; the incoming direction is then kept.
                if (ml > 1e-9) { nx = mx / ml; ny = my / ml; }
            }
            // Rotating the direction a quarter turn counter-clockwise gives the left-hand normal.
            return (x, y, -ny, nx);
        }

        // the chord across the ring beyond the first (dir < 0) or last (dir > 0) station: marched in from past
        // the extent of ring and axis until a perpendicular meets the ring, then bisected onto that edge
        (double station, (double x, double y) a, (double x, double y) b)? ChordAt(IReadOnlyList<(double x, double y)> ring, int dir)
        {
            // The bounding box of ring and axis together; its diagonal plus one reaches beyond
            // every point of either, so the march starts outside the ring.
            double min = ring.Min(p => p.x), max = ring.Max(p => p.x), yMin = ring.Min(p => p.y), yMax = ring.Max(p => p.y);
            foreach (var (v, w) in axis) { min = Math.Min(min, v); max = Math.Max(max, v); yMin = Math.Min(yMin, w); yMax = Math.Max(yMax, w); }
            double half = Math.Sqrt(SectionLayout.Sq(max - min) + SectionLayout.Sq(yMax - yMin)) + 1;
            // The step is the diagonal over 20000, but at least 0.05; e.g. a diagonal of about
            // 1000 gives a step of about 0.05.
            double step = Math.Max(0.05, half / 20000);

            // Starts half a diagonal past the axis end on the chosen side; lastStation is the
            // outermost regular line already in result.
            double end = dir < 0 ? -half : total + half, lastStation = result[dir < 0 ? 0 : ^1].station;
            double hit = double.NaN;
            // Marches toward lastStation: upward from -half for dir<0 and downward from total+half
            // for dir>0.
            for (double a = end; dir < 0 ? a < lastStation : a > lastStation; a -= dir * step)
                if (OneSide(a) is not null) { hit = a; break; }
            if (double.IsNaN(hit)) return null; // no perpendicular up to the last station meets the ring

            // bisect between the first station that meets the ring and the step before it
            double a1 = hit, a2 = hit + dir * step;
            // a1 meets the ring; a2 is the previous march position, which did not. Up to 60
            // halvings narrow the gap to 1e-4.
            for (int i = 0; i < 60 && Math.Abs(a2 - a1) > 1e-4; i++)
            {
                double m = (a1 + a2) / 2;
                if (OneSide(m) is not null) a1 = m; else a2 = m;
            }
            // Moves inward only when the chord at the last regular station is long enough, so the
            // bisection below has an inner bound that meets the minimum.
            if (Length(OneSide(a1)) < EdgeMinChord && Length(OneSide(lastStation)) >= EdgeMinChord)
            {
                // too short a chord: move inward to where the chord first reaches the minimum length
                double o = a1, w = lastStation;
                for (int i = 0; i < 60 && Math.Abs(w - o) > 1e-4; i++)
                {
                    double m = (o + w) / 2;
                    // o keeps chords shorter than EdgeMinChord and w keeps chords at least that
                    // long, so w converges on where the chord first reaches the minimum.
                    if (Length(OneSide(m)) >= EdgeMinChord) w = m; else o = m;
                }
                a1 = w;
            }
            if (OneSide(a1) is not { } c) return null;
            var (ca, cb) = c;
            return (a1, ca, cb);

            ((double x, double y) a, (double x, double y) b)? OneSide(double s) =>
                AxisAt(s) is { } h ? SectionBoundary.Chord(h.x, h.y, h.nx, h.ny, ring) : null;

            // A missing chord counts as length 0, which is always below EdgeMinChord.
            static double Length(((double x, double y) a, (double x, double y) b)? chord) =>
                chord is { } v ? Math.Sqrt(Sq(v.b.x - v.a.x) + Sq(v.b.y - v.a.y)) : 0;
        }
    }

    /// <summary>Stations for lines without an axis: each line's midpoint measured across the first line's
    /// direction from the first line's midpoint, shifted so the smallest is zero; the list is re-sorted by them.</summary>
    public static void OrderLoose(List<SectionLine> lines)
    {
        if (lines.Count == 0) return;
        List<(double x, double y)> first = lines[0].Xy();
        // When the first line has fewer than two points or zero length, stations and order stay as
        // they are.
        if (first.Count < 2) return;
        double dx = first[^1].x - first[0].x, dy = first[^1].y - first[0].y;
        double len = Math.Sqrt(dx * dx + dy * dy);
        if (len < 1e-9) return;
        // Unit normal to the first line's end-to-end direction; stations are offsets along it.
        double nx = -dy / len, ny = dx / len;
        var (cx, cy) = Mid(first);
        foreach (var line in lines)
        {
            var (mx, my) = Mid(line.Xy());
            // Signed projection of the midpoint offset onto the normal; e.g. a first line from
            // (0,0) to (0,10) has normal (-1,0), so a midpoint at x=-20 gets 20 and one at x=30
            // gets -30.
            line.Station = (mx - cx) * nx + (my - cy) * ny;
        }
        double lowest = lines.Min(l => l.Station);
        // In the example the shift by -30 gives 50 and 0, and the first line gets 30.
        foreach (var line in lines) line.Station -= lowest;
        var sorted = lines.OrderBy(l => l.Station).ToList();
        // Rewrites the caller's list in place, so the caller sees the new order.
        lines.Clear();
        lines.AddRange(sorted);
    }

    /// <summary>The band covered by the lines: their start points in order, then their end points back;
    /// null with fewer than two lines of two points or more.</summary>
    public static List<(double x, double y)>? BandPolygon(IReadOnlyList<SectionLine> lines)
    {
        var usable = lines.Where(l => l.Points.Count >= 2).ToList();
        if (usable.Count < 2) return null;
        // Start points in the given list order, then end points in reverse, so the ring closes
        // around the lines as listed.
        List<(double x, double y)> ring = usable.Select(l => (l.Points[0][0], l.Points[0][1])).ToList();
        ring.AddRange(usable.AsEnumerable().Reverse().Select(l => (l.Points[^1][0], l.Points[^1][1])));
        return ring;
    }

    /// <summary>
    /// Midpoint of the first and last points, not of the whole polyline; an empty list gives the
    /// origin.
    /// </summary>
    private static (double x, double y) Mid(List<(double x, double y)> pts) =>
        pts.Count == 0 ? (0, 0) : ((pts[0].x + pts[pts.Count - 1].x) / 2, (pts[0].y + pts[pts.Count - 1].y) / 2);

    /// <summary>Distance along the axis to the nearest foot of <paramref name="p"/>; past the ends the first and
    /// last segments are extended, so the result may be negative or beyond the axis length.</summary>
    public static double Chainage(IReadOnlyList<(double x, double y)> axis, (double x, double y) p)
    {
        // With no segment, the chainage is 0.
        if (axis.Count < 2) return 0;
        double best = double.MaxValue, station = 0, run = 0;
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            var (x0, y0) = axis[i];
            var (x1, y1) = axis[i + 1];
            double dx = x1 - x0, dy = y1 - y0;
            double len2 = dx * dx + dy * dy, len = Math.Sqrt(len2);
            if (len < 1e-9) continue;
            // t is the projection parameter on this segment: 0 at its start, 1 at its end.
            double t = ((p.x - x0) * dx + (p.y - y0) * dy) / len2;
            // Only the first segment extends backward (t<0) and only the last forward (t>1);
            // interior feet are clamped. E.g. axis (0,0)-(10,0) and p=(-3,4) give t=-0.3, so
            // station -3.
            double u = i == 0 && t < 0 ? t : i + 2 == axis.Count && t > 1 ? t : Math.Max(0, Math.Min(1, t));
            double fx = x0 + u * dx, fy = y0 + u * dy;
            double d = Sq(p.x - fx) + Sq(p.y - fy);
            // A segment must be nearer by more than 1e-9 to win, so a tie keeps the earlier
            // segment.
            if (d < best - 1e-9)
            {
                best = d;
                station = run + u * len;
            }
            run += len;
        }
        return station;
    }

    /// <summary>Distance along the axis where <paramref name="line"/> first crosses it; when it never does,
    /// the chainage of the midpoint of its ends.</summary>
    public static double LineChainage(IReadOnlyList<(double x, double y)> axis, IReadOnlyList<(double x, double y)> line)
    {
        double run = 0;
        for (int i = 0; i + 1 < axis.Count; i++)
        {
            var (ax, ay) = axis[i];
            var (bx, by) = axis[i + 1];
            double len = Math.Sqrt(Sq(bx - ax) + Sq(by - ay));
            for (int j = 0; j + 1 < line.Count && len > 1e-9; j++)
            {
                var (cx, cy) = line[j];
                var (dx, dy) = line[j + 1];
                // Segment intersection: t is the parameter on the axis segment and u the parameter
                // on the line segment; a zero den means they are parallel.
                double den = (bx - ax) * (dy - cy) - (by - ay) * (dx - cx);
                if (Math.Abs(den) < 1e-12) continue;
                double t = ((cx - ax) * (dy - cy) - (cy - ay) * (dx - cx)) / den;
                double u = ((cx - ax) * (by - ay) - (cy - ay) * (bx - ax)) / den;
                // Both parameters must lie in [0,1] within a small tolerance; the first crossing
                // in axis order, then line order, is returned.
                if (t >= -1e-9 && t <= 1 + 1e-9 && u >= -1e-9 && u <= 1 + 1e-9)
                    return run + t * len;
            }
            run += len;
        }
        // An empty line that never crosses the axis gives 0.
        if (line.Count == 0) return 0;
        return Chainage(axis, ((line[0].x + line[line.Count - 1].x) / 2, (line[0].y + line[line.Count - 1].y) / 2));
    }

    /// <summary>Merges regenerated lines into the old set: old lines passing <paramref name="keep"/> stay, fresh lines
    /// get unique names and take over design and edits from a replaced line of the same name. Also returns the names of
    /// replaced lines that carried design or edits and have no fresh line of that name.</summary>
    public static (List<SectionLine> lines, List<string> lost) Rebuild(
        IReadOnlyList<SectionLine> old, IReadOnlyList<SectionLine> fresh, Func<SectionLine, bool> keep)
    {
        var kept = old.Where(keep).ToList();
        var names = new HashSet<string>(kept.Select(l => l.Name));
        // keep is called again for each old line here; only the first replaced line of each name
        // supplies carried data.
        var replaced = old.Where(l => !keep(l)).GroupBy(l => l.Name).ToDictionary(g => g.Key, g => g.First());
        var merged = new List<SectionLine>(kept);
        foreach (var line in fresh)
        {
            // Unique gets the names already taken by kept lines and earlier fresh lines; the
            // lookup below uses the name it returns.
            line.Name = SectionNaming.Unique(line.Name, names);
            names.Add(line.Name);
            // Replaced names never enter names, so a fresh line can keep a replaced line's name
            // and inherit from it.
            if (replaced.TryGetValue(line.Name, out var previous))
            {
                line.Design = previous.Design;
                line.Edited = previous.Edited;
                line.EditLabels = previous.EditLabels;
            }
            merged.Add(line);
        }
        // Fresh lines were renamed in place above, so this compares against their final names.
        var lost = replaced.Values
            .Where(o => (o.Design.Count > 0 || o.Edited.Count > 0) && fresh.All(n => n.Name != o.Name))
            .Select(o => o.Name)
            .ToList();
        // Kept and fresh lines are interleaved by station in the result.
        return (merged.OrderBy(l => l.Station).ToList(), lost);
    }

    /// <summary>One above the highest all-digit line name.</summary>
    public static string NextName(IEnumerable<SectionLine> lines)
    {
        int highest = 0;
        foreach (var line in lines)
        {
            // Non-numeric names are skipped; with no numeric name the result is "1".
            if (int.TryParse(line.Name, out int n))
                highest = Math.Max(highest, n);
        }
        return (highest + 1).ToString();
    }

    /// <summary>Frame bottom and top levels: the z range rounded out to the grid, plus one grid step each way.</summary>
    public static (double bottom, double top) FrameLevels(double minZ, double maxZ, double grid)
    {
        // A grid of zero or less falls back to 10.
        if (grid <= 0) grid = 10;
        // E.g. minZ 123, maxZ 187, grid 10: bottom 120-10=110, top 190+10=200.
        double bottom = Math.Floor(minZ / grid) * grid - grid;
        double top = Math.Ceiling(maxZ / grid) * grid + grid;
        return (bottom, top);
    }

    static double Sq(double v) => v * v;
}
