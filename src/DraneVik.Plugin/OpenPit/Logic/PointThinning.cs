/*
 * Picks which spot heights to draw so that kept spots are spaced apart and their labels do not
 * overlap, and finds the vertices of a line that count as breaks. Keep ranks every point, sorts by
 * rank and then by Turn, and accepts points greedily against a hash grid of kept spots and a
 * LabelGrid of kept labels. KeepGrid instead keeps break points first and then at most one point
 * per square cell. Both return a mask parallel to the input and count the points or cells lost to
 * label clashes in byLabel. BreakTurns measures vertex angles in degrees, the same unit the
 * thinning uses to order break points.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Bounding box of a spot label in drawing coordinates.
/// </summary>
public readonly record struct LabelBox(double MinX, double MinY, double MaxX, double MaxY)
{
    /// <summary>
    /// The negated comparisons also make NaN sides and zero-size boxes empty. The default Label is
    /// therefore empty, and such points never take part in label checks.
    /// </summary>
    public bool IsEmpty => !(MaxX > MinX) || !(MaxY > MinY);

    /// <summary>
    /// Smaller side of the box (the text height of a one-line label). For the larger side use <see cref="Size"/>.
    /// </summary>
    public double TextHeight => IsEmpty ? 0 : Math.Min(MaxX - MinX, MaxY - MinY);

    /// <summary>Larger side of the box.</summary>
    public double Size => IsEmpty ? 0 : Math.Max(MaxX - MinX, MaxY - MinY);

    /// <summary>
    /// An empty operand is ignored, so the union of an empty box with (0,0,2,1) is (0,0,2,1) and
    /// not a box stretched to the origin.
    /// </summary>
    public LabelBox Union(LabelBox o) => IsEmpty ? o : o.IsEmpty ? this
        : new LabelBox(Math.Min(MinX, o.MinX), Math.Min(MinY, o.MinY), Math.Max(MaxX, o.MaxX), Math.Max(MaxY, o.MaxY));

    // Two boxes overlap when they are closer than LabelGap of the smaller text height.
    public bool Overlaps(LabelBox o)
    {
        // Empty boxes never overlap anything, so unlabelled spots pass every label test.
        if (IsEmpty || o.IsEmpty) return false;
        // For example, text heights 2 and 3 give a gap of 0.2. A box ending at MaxX 10 then
        // overlaps one starting at MinX 10.15, because 10.15 < 10.2, as long as the Y ranges also
        // come this close.
        double gap = PointThinning.LabelGap * Math.Min(TextHeight, o.TextHeight);
        // The comparisons are strict, so boxes exactly one gap apart do not overlap.
        return MinX < o.MaxX + gap && o.MinX < MaxX + gap
            && MinY < o.MaxY + gap && o.MinY < MaxY + gap;
    }
}

/// <summary>
/// A spot height to be thinned. <br/>
/// <see cref="OnLine"/>. Lies on a line. <br/>
/// <see cref="Break"/>. Break point of a line; <see cref="Turn"/> is its angle in degrees (180 = straight on). <br/>
/// <see cref="Label"/>. Label bounding box.
/// </summary>
public readonly record struct ThinPoint(double X, double Y, double Z, bool OnLine, bool Break = false, double Turn = 0, LabelBox Label = default);

/// <summary>
/// Thinning of spot heights. <br/>
/// Points are taken by priority: <see cref="ThinPoint.Break"/> (by <see cref="ThinPoint.Turn"/>, descending),
/// then <see cref="ThinPoint.OnLine"/>, then local extrema, then the rest. A point is dropped if a point
/// already kept lies closer than the distance (break points skip this check) or if its label overlaps
/// a label already kept.
/// </summary>
public static class PointThinning
{
    /// <summary>The minimum gap between spot labels as a fraction of the text height.</summary>
    public const double LabelGap = 0.1;

    /// <summary>Turn (degrees) given to the end points of an open line.</summary>
    public const double EndTurn = 180;

    /// <param name="pts">Points to thin.</param>
    /// <param name="distance">Minimum distance (metres); ≤ 0 — thinning is off.</param>
    public static bool[] Keep(IReadOnlyList<ThinPoint> pts, double distance)
        => Keep(pts, distance, out _);

    public static bool[] Keep(IReadOnlyList<ThinPoint> pts, double distance, out int byLabel)
    {
        byLabel = 0;
        int     n     = pts.Count;
        // A distance of zero or less keeps every point with byLabel 0. It also keeps the grid cell
        // size below from being zero.
        if (distance <= 0) return Enumerable.Repeat(true, n).ToArray();
        var     keep  = new bool[n];
        // Squared distances are compared throughout, so no square roots are needed.
        double d2 = distance * distance;

        // spatial grid: point indices by cells ~ distance
        (long, long) C(double x, double y) => ((long)Math.Floor(x / distance), (long)Math.Floor(y / distance));
        // Cells are as wide as the distance, so any point closer than the distance lies in the 3×3
        // block around its cell. For example, with distance 5 the point (12, -3) falls in cell (2,
        // -1).
        var grid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < n; i++)
        {
            var c = C(pts[i].X, pts[i].Y);
            if (!grid.TryGetValue(c, out var l)) grid[c] = l = new();
            l.Add(i);
        }
        // Yields the other points strictly closer than the distance. Nearby is used only to rank
        // points, not to decide which ones are kept.
        IEnumerable<int> Nearby(int i)
        {
            var (cx, cy) = C(pts[i].X, pts[i].Y);
            for (long x = cx - 1; x <= cx + 1; x++)
                for (long y = cy - 1; y <= cy + 1; y++)
                    if (grid.TryGetValue((x, y), out var l))
                        foreach (int j in l)
                            if (j != i && Dist2(pts[i], pts[j]) < d2) yield return j;
        }

        // Priority: break points, then points on lines, then local extrema (all points within the
        // distance are lower, or all are higher), then the rest.
        var rank = new int[n]; // 3 = break, 2 = on line, 1 = local extremum, 0 = none of them
        for (int i = 0; i < n; i++)
        {
            if (pts[i].Break) { rank[i] = 3; continue; }
            if (pts[i].OnLine) { rank[i] = 2; continue; }
            // Only points that are neither break points nor on lines reach this test.
            var list = Nearby(i).ToList();
            // At least one neighbour is required, and one neighbour with an equal Z spoils both
            // comparisons, so isolated points and flat spots stay at rank 0.
            if (list.Count > 0 && (list.All(j => pts[j].Z < pts[i].Z) || list.All(j => pts[j].Z > pts[i].Z))) rank[i] = 1;
        }
        // Uses the same cells as grid but holds only the points accepted so far.
        var spotGrid = new Dictionary<(long, long), List<int>>(); // kept spot → cell
        var nowLabel = new LabelGrid(pts, distance);    // labels of the spots already kept
        // Within the break rank, a larger Turn comes first, so open-line ends (EndTurn) lead. The
        // final ThenBy on the index makes the order deterministic.
        var order = Enumerable.Range(0, n)
                               .OrderByDescending(i => rank[i])
                               .ThenByDescending(i => pts[i].Break ? pts[i].Turn : 0)
                               .ThenBy(i => i);

        foreach (int i in order)
        {
            var cc = C(pts[i].X, pts[i].Y);
            bool nearKept = false;
            // The !Break condition stops the outer loop before it runs, so break points skip the
            // distance check and are limited only by their labels.
            for (long x = cc.Item1 - 1; x <= cc.Item1 + 1 && !nearKept && !pts[i].Break; x++)
                for (long y = cc.Item2 - 1; y <= cc.Item2 + 1 && !nearKept; y++)
                    if (spotGrid.TryGetValue((x, y), out var l) && l.Any(j => Dist2(pts[i], pts[j]) < d2)) nearKept = true;
            if (nearKept) continue;
            // The label test comes after the distance test, so byLabel counts only points that
            // were spaced far enough.
            if (nowLabel.Clash(i))
            {
                // dropped because of its label
                byLabel = byLabel + 1;
                continue;
            }
            // Recording the point in both grids makes every later, lower-priority point face it.
            keep[i] = true;
            if (!spotGrid.TryGetValue(cc, out var cl))
                spotGrid[cc] = cl = new();
            cl.Add(i);
            nowLabel.Add(i);
        }
        return keep;
    }

    /// <summary> Thinning by a square grid: break points are kept first (by <c>Turn</c>, descending) unless
    /// their labels overlap; then in each cell without a break point one point is kept whose label does not
    /// overlap the labels already kept. Points on lines come first (nearest to the cell centre); of the others,
    /// the one that differs most from the mean height of the cell (with 3 or more points in it),
    /// otherwise the one nearest to the cell centre.</summary>
    public static bool[] KeepGrid(IReadOnlyList<ThinPoint> pts, double cell)
        => KeepGrid(pts, cell, out _);

    public static bool[] KeepGrid(IReadOnlyList<ThinPoint> pts, double cell, out int byLabel)
    {
        byLabel = 0;
        int     n    = pts.Count;
        // A cell size of zero or less keeps everything, in the same way as Keep.
        if (cell <= 0) return Enumerable.Repeat(true, n).ToArray();
        var     keep = new bool[n];
        // The label grid is shared by the break pass and the cell pass, so cell picks must also
        // avoid the labels of kept break points.
        var lg   = new LabelGrid(pts, cell);

        // Break points are kept first, dropped only when their label overlaps one already kept.
        foreach (int i in Enumerable.Range(0, n).Where(i => pts[i].Break).OrderByDescending(i => pts[i].Turn).ThenBy(i => i))
            if (lg.Clash(i)) byLabel++; else { keep[i] = true; lg.Add(i); }

        // Then one point per cell.
        foreach (var g in Enumerable.Range(0, n).GroupBy(i => ((long)Math.Floor(pts[i].X / cell), (long)Math.Floor(pts[i].Y / cell))))
        {
            // a cell holding a break point gets no further point
            var list = g.ToList();
            // A cell that holds a break point is skipped even when that break point was itself
            // dropped for its label.
            if (list.Any(i => pts[i].Break)) continue;
            // For example, with cell 10 the key (2, -1) has its centre at (25, -5).
            double cx = (g.Key.Item1 + 0.5) * cell, cy = (g.Key.Item2 + 0.5) * cell;
            var onSpot = list.Where(i => pts[i].OnLine)
                              .OrderBy(i => D2(pts[i], cx, cy))
                              .ThenBy(i => i);
            var free  = list.Where(i => !pts[i].OnLine);
            // The count and the mean include on-line points. For example, Z values 10, 12 and 20
            // give a mean of 14 and deviations 4, 2 and 6, so the point at 20 is tried first.
            if (list.Count >= 3)
            {
                // the point farthest from the mean height of the cell comes first
                double mean = list.Average(i => pts[i].Z);
                free = free.OrderByDescending(i => Math.Abs(pts[i].Z - mean))
                           .ThenBy(i => i);
            }
            else
                free = free.OrderBy(i => D2(pts[i], cx, cy)).ThenBy(i => i);

            // On-line points are always tried before the others, and the first candidate whose
            // label fits wins. A failed cell adds one to byLabel, not one per point.
            int pick = -1;
            foreach (int i in onSpot.Concat(free))
                if (!lg.Clash(i)) { pick = i; break; }
            if (pick < 0) { byLabel++; continue; }        // no candidate with a free label - the whole cell is dropped
            keep[pick] = true;
            lg.Add(pick);
        }
        return keep;
    }

    // ── Line breaks ──────────────────────────────────

    /// <summary> Indices of the break points of a line: vertices where the direction turns by at least
    /// <paramref name="minAngleDeg"/> degrees, and the ends of an open line (<c>closed</c> — closed line). </summary>
    public static List<int> Breaks(IReadOnlyList<(double X, double Y)> line, bool closed, double minAngleDeg)
        => BreakTurns(line, closed, minAngleDeg).Select(b => b.Index).ToList();

    /// <summary>The break indices with turn (degrees, 180 - straight on, 0 - a reversal).</summary>
    public static List<(int Index, double Turn)> BreakTurns(IReadOnlyList<(double X, double Y)> line, bool closed, double minAngleDeg)
    {
        var res = new List<(int Index, double Turn)>();
        int n = line.Count;
        // An empty line has no breaks. A one-vertex open line yields only index 0.
        if (n == 0) return res;
        if (!closed)
        {
            // the ends of an open line are always breaks
            res.Add((0, EndTurn));
            if (n > 1) res.Add((n - 1, EndTurn));
        }
        // Converts the threshold to radians and takes its cosine. For example, 30° gives about
        // 0.866.
        double cos = Math.Cos(minAngleDeg * Math.PI / EndTurn);
        // Closed lines test every vertex with wrap-around. Open lines skip their ends, which were
        // already added.
        for (int i = closed ? 0 : 1; i < (closed ? n : n - 1); i++)
        {
            // Prev and Next skip vertices that coincide with this one and return -1 when none
            // exists.
            int prev = Prev(i), next = Next(i);
            if (prev < 0 || next < 0) continue;
            double ax = line[i].X - line[prev].X, ay = line[i].Y - line[prev].Y;
            double bx = line[next].X - line[i].X, by = line[next].Y - line[i].Y;
            double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
            // Guards the division below against segments that are near zero length.
            if (la < 1e-9 || lb < 1e-9) continue;
            // c is the cosine of the angle between the incoming and outgoing directions: 1 for a
            // straight vertex, 0 for a right-angle corner.
            double c = (ax * bx + ay * by) / (la * lb);
            // The small tolerance makes an angle exactly at the threshold count as a break. With a
            // 30° threshold, a right-angle corner (c = 0) is recorded with 90.
            if (c > cos + 1e-12) continue;                    // less than the threshold - not a break
            // Rounding can push c just outside [-1, 1], which would make Acos return NaN, so c is
            // clamped first.
            res.Add((i, Math.Acos(Math.Max(-1.0, Math.Min(1.0, c))) * EndTurn / Math.PI));
        }
        // The ends were added before the interior vertices, so sorting restores index order.
        res.Sort((p, q) => p.Index.CompareTo(q.Index));
        return res;

        // nearest vertex before/after that does not coincide with the given one
        int Prev(int k)
        {
            // Walks back at most n-1 steps. On a closed line it wraps past index 0; on an open
            // line it gives up there.
            for (int s = 1; s < n; s++)
            {
                int j = k - s;
                if (j < 0)
                {
                    if (!closed) return -1;
                    j += n;
                }
                // Vertices count as coincident when both coordinates differ by no more than 1e-9.
                if (Math.Abs(line[j].X - line[k].X) > 1e-9 || Math.Abs(line[j].Y - line[k].Y) > 1e-9) return j;
            }
            return -1;
        }

        int Next(int k)
        {
            // Mirrors Prev going forward, wrapping past the last index only on a closed line.
            for (int s = 1; s < n; s++)
            {
                int j = k + s;
                if (j >= n)
                {
                    if (!closed) return -1;
                    j -= n;
                }
                if (Math.Abs(line[j].X - line[k].X) > 1e-9 || Math.Abs(line[j].Y - line[k].Y) > 1e-9) return j;
            }
            return -1;
        }
    }

    // ── Internal utilities ─────────────────────────────────────────────────────────────────

    static double D2(ThinPoint p, double x, double y) => (p.X - x) * (p.X - x) + (p.Y - y) * (p.Y - y);
    static double Dist2(ThinPoint a, ThinPoint b) => (a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y);

    /// <summary>
    /// Grid of the labels of the spots already kept, for checking label overlaps.
    /// </summary>
    sealed class LabelGrid
    {
        readonly IReadOnlyList<ThinPoint> _pts;
        readonly Dictionary<(long, long), List<int>> _map = new();
        readonly double _cell;
        /// <summary>
        /// When no point has a label, Clash returns early without looking at the map.
        /// </summary>
        readonly bool _any;      // any point has a label

        /// <param name="pts">All points (the indices for <see cref="Add"/>/<see cref="Clash"/> refer to this list).</param>
        /// <param name="minCell">Minimum cell size (the thinning distance).</param>
        public LabelGrid(IReadOnlyList<ThinPoint> pts, double minCell)
        {
            _pts   = pts;
            // the cell is at least the thinning distance and at least the 95th percentile
            // of the label size (+10%)
            var sizes = pts.Where(p => !p.Label.IsEmpty).Select(p => p.Label.Size * 1.1).OrderBy(s => s).ToList();
            _any     = sizes.Count > 0;
            // The size at index (int)(count·0.95) is taken. For example, 20 labels give index 19,
            // which is the largest, and 100 labels give index 95.
            double q = _any ? sizes[Math.Min(sizes.Count - 1, (int)(sizes.Count * 0.95))] : 0;
            // Large labels get large cells, so a box spans few cells. The 1e-6 floor keeps the
            // divisor positive.
            _cell    = Math.Max(Math.Max(minCell, q), 1e-6);
        }

        IEnumerable<(long x, long y)> Cells(LabelBox b)
        {
            // cells covered by the box widened by the gap used in <see cref="LabelBox.Overlaps"/>
            double gap = PointThinning.LabelGap * b.TextHeight;
            // Widening by this box's own gap is enough because Overlaps uses the smaller of the
            // two gaps. Any stored box it overlaps must therefore share a cell with it.
            long x0 = (long)Math.Floor((b.MinX - gap) / _cell), x1 = (long)Math.Floor((b.MaxX + gap) / _cell);
            long y0 = (long)Math.Floor((b.MinY - gap) / _cell), y1 = (long)Math.Floor((b.MaxY + gap) / _cell);
            for (long x = x0; x <= x1; x++) for (long y = y0; y <= y1; y++) yield return (x, y);
        }

        /// <summary>Does this spot’s label overlap a label already kept.</summary>
        public bool Clash(int i)
        {
            var l = _pts[i].Label;
            // With no labels at all, or an empty label here, nothing can clash.
            if (!_any || l.IsEmpty) return false;
            foreach (var c in Cells(l))
                if (_map.TryGetValue(c, out var list))
                    foreach (int j in list)
                        if (l.Overlaps(_pts[j].Label)) return true;
            return false;
        }

        /// <summary>Record the label of the spot as kept.</summary>
        public void Add(int i)
        {
            var l = _pts[i].Label;
            // Empty labels are not stored; Overlaps would ignore them anyway.
            if (l.IsEmpty) return;
            foreach (var c in Cells(l))
            {
                if (!_map.TryGetValue(c, out var list)) _map[c] = list = new();
                // A box spanning several cells is listed in each one, so Clash may test the same
                // index more than once.
                list.Add(i);
            }
        }
    }
}
