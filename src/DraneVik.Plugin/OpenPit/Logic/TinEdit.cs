/*
 * Edits a triangle mesh held as coordinate arrays x and y plus an index list in which every three
 * entries form one triangle. RemoveHoles and RemoveTriangles filter that list, and ApplyFlips
 * calls Flip, which rewrites two triangles in place. The coordinate arrays are never changed, so a
 * vertex lookup built once stays valid across a whole run of edits. Recorded flips and exclusions
 * name vertices by position, and a grid of 0.01-unit cells turns each position back into a vertex
 * index. TriangleAt, Corners and Nearest read a TinModel and move between world coordinates and
 * the mesh frame by its offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// One triangle edge of the imported surface, for the Flip / Exclude tools.
/// Endpoints are in world coordinates. Interior is false when fewer or more
/// than two triangles share the edge, as on the surface boundary; Flippable
/// is true only when a flip of the edge would succeed.
/// </summary>
public sealed record TinEdge((double X, double Y) A, (double X, double Y) B,
    bool Interior, bool Flippable);

/// <summary>
/// The edits that the TIN panel applies to an imported surface: punch the
/// triangles of hole loops out of the mesh, flip an edge, or exclude one
/// triangle.
/// Everything here works on the mesh itself, never on the drawing.
/// </summary>
public static class TinEdit
{
    /// <summary>
    /// Returns the triangles whose centroid lies inside none of the hole loops.
    /// </summary>
    public static List<int> RemoveHoles(
        double[] x, double[] y, List<int> tris,
        IReadOnlyList<IReadOnlyList<(double X, double Y)>> holes)
    {
        // Builds a new list and leaves tris untouched, unlike RemoveTriangles, which rewrites tris
        // in place.
        List<int> kept = new List<int>(tris.Count);
        // Each hole is wrapped in a PolygonIndex once and then reused for every triangle.
        List<PolygonIndex> areas = holes.Select(h => new PolygonIndex(h)).ToList();
        for (int t = 0; t < tris.Count; t += 3)
        {
            // Only the centroid is tested, so a triangle that straddles a hole outline goes only
            // when its centroid is inside; corners (0,0), (3,0), (0,3) give a centroid of (1,1).
            double cx = (x[tris[t]] + x[tris[t + 1]] + x[tris[t + 2]]) / 3.0;
            double cy = (y[tris[t]] + y[tris[t + 1]] + y[tris[t + 2]]) / 3.0;
            // With no holes Any is false and every triangle is kept.
            if (!areas.Any(h => h.Contains(cx, cy)))
                kept.AddRange([tris[t], tris[t + 1], tris[t + 2]]);
        }
        return kept;
    }
    /// <summary>
    /// Carries out the recorded edge flips on a mesh, each given by its two
    /// endpoints, returning how many of them were applied. 
    /// counts the flips whose endpoints were not found as vertices or whose
    /// edge could not be flipped.
    /// </summary>
    public static int ApplyFlips(
        double[] x, double[] y, List<int> tris,
        IReadOnlyList<((double X, double Y) A, (double X, double Y) B)> flips,
        out int missed)
    {
        missed = 0;
        int applied = 0;
        Dictionary<(long, long), List<int>> index = new Dictionary<(long, long), List<int>>();
        // Distinct indexes each referenced vertex once; a vertex that no triangle uses is never
        // indexed and can never be matched.
        foreach (int v in tris.Distinct())
        {
            (long, long) key = ((long)Math.Round(x[v] / Cell), (long)Math.Round(y[v] / Cell));
            if (!index.TryGetValue(key, out List<int>? bucket))
                index[key] = bucket = [];
            bucket.Add(v);
        }
        // Flips run in list order against the mesh as earlier flips left it, so a later flip may
        // rely on an earlier one; the index stays valid because flips never move vertices.
        foreach (((double X, double Y) A, (double X, double Y) B) in flips)
        {
            int a = Find(A);
            int b = Find(B);
            // a == b rejects two positions that resolve to the same vertex, which would not name
            // an edge.
            if (a < 0 || b < 0 || a == b || !Flip(x, y, tris, a, b))
                missed++;
            else
                applied++;
        }
        return applied;
        // Local function that reads the index built above, so it must not run before that loop.
        int Find((double X, double Y) p)
        {
            long cx = (long)Math.Round(p.X / Cell);
            long cy = (long)Math.Round(p.Y / Cell);
            int best = -1;
            // Limit on squared distance: only a vertex closer than 0.02 is accepted, and a tie
            // keeps the first one found.
            double bestd = 0.0004;
            // Scans the 3 by 3 block of cells around the point's own cell.
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cy - 1; j <= cy + 1; j++)
                    if (index.TryGetValue((i, j), out List<int>? bucket))
                        foreach (int v in bucket)
                        {
                            double dd = (x[v] - p.X) * (x[v] - p.X) + (y[v] - p.Y) * (y[v] - p.Y);
                            if (dd < bestd) { bestd = dd; best = v; }
                        }
            return best;
        }
    }
    /// <summary>
    /// Grid spacing for the ApplyFlips lookup; VertexFinder has its own constant with the same
    /// value, so both resolve positions alike.
    /// </summary>
    const double Cell = 0.01;
    /// <summary>
    /// Carries out the recorded triangle exclusions on a mesh. Triangles are
    /// matched by their set of corner vertices.
    /// </summary>
    public static int RemoveTriangles(
        double[] x, double[] y, List<int> tris,
        IReadOnlyList<(double X, double Y)[]> excluded,
        out int missed)
    {
        missed = 0;
        // Nothing to match, so tris is returned untouched.
        if (excluded.Count == 0)
            return 0;
        // Corners are resolved to vertices through a cell index rather than
        // by walking every triangle of the mesh.
        VertexFinder find = new VertexFinder(x, y, tris);
        HashSet<(int, int, int)> wanted = new HashSet<(int, int, int)>();
        foreach ((double X, double Y)[] probe in excluded)
        {
            // A probe with fewer than three corners is counted as missed; corners past the third
            // are ignored.
            if (probe.Length < 3) { missed++; continue; }
            int a = find.Find(probe[0]), b = find.Find(probe[1]), c = find.Find(probe[2]);
            // Any corner that did not resolve, or two corners landing on one vertex, drops the
            // whole probe.
            if (a < 0 || b < 0 || c < 0 || a == b || b == c || a == c)
            {
                missed++;
                continue;
            }
            // The sorted key ignores corner order and winding, and a repeated exclusion collapses
            // into one key, so it is counted once.
            wanted.Add(Sorted(a, b, c));
        }
        List<int> kept = new List<int>(tris.Count);
        HashSet<(int, int, int)> hit = new HashSet<(int, int, int)>();
        for (int t = 0; t < tris.Count; t += 3)
        {
            (int, int, int) key = Sorted(tris[t], tris[t + 1], tris[t + 2]);
            // Every triangle with this vertex set is dropped, yet hit records the key only once.
            if (wanted.Contains(key))
                hit.Add(key);
            else
                kept.AddRange([tris[t], tris[t + 1], tris[t + 2]]);
        }
        // Keys that matched no triangle in the mesh are added to missed.
        missed += wanted.Count - hit.Count;
        // tris is rewritten in place, so the caller's list reflects the removal.
        tris.Clear();
        tris.AddRange(kept);
        return hit.Count;
    }
    static (int, int, int) Sorted(int a, int b, int c)
    {
        // Three compare-and-swap steps sort the triple; (3, 1, 2) becomes (1, 3, 2), then (1, 2,
        // 3), and the last swap is not needed.
        if (a > b) (a, b) = (b, a);
        if (b > c) (b, c) = (c, b);
        if (a > b) (a, b) = (b, a);
        return (a, b, c);
    }
    /// <summary>
    /// The triangle under a world point, or -1.
    /// </summary>
    public static int TriangleAt(TinModel tin, double wx, double wy)
    {
        // The point is in world coordinates and the mesh is shifted by the
        // model's offset, so the point is shifted the same way before testing.
        double qx = wx - tin.OffsetX, qy = wy - tin.OffsetY;
        // The first candidate that contains the point wins, so a point on an edge shared by two
        // triangles returns whichever comes first.
        foreach (int t in tin.TrianglesNear(wx, wy, wx, wy))
        {
            (int a, int b, int c) = tin.Triangle(t);
            if (Inside(qx, qy, (tin.X[a], tin.Y[a]), (tin.X[b], tin.Y[b]), (tin.X[c], tin.Y[c])))
                return t;
        }
        return -1;
    }
    /// <summary>
    /// The corners of triangle , in world coordinates.
    /// </summary>
    public static (double X, double Y)[] Corners(TinModel tin, int t)
    {
        (int a, int b, int c) = tin.Triangle(t);
        // Adds the offset back, which undoes the shift that TriangleAt applies to its point.
        return
        [
            (tin.X[a] + tin.OffsetX, tin.Y[a] + tin.OffsetY),
            (tin.X[b] + tin.OffsetX, tin.Y[b] + tin.OffsetY),
            (tin.X[c] + tin.OffsetX, tin.Y[c] + tin.OffsetY),
        ];
    }
    /// <summary>
    /// Whether a point is inside or on the edge of a triangle of either
    /// winding, with a small tolerance.
    /// </summary>
    public static bool Inside(double px, double py, (double, double) a, (double, double) b, (double, double) c)
    {
        // Each d is the cross product of one edge with the point; for corners (0,0), (1,0), (0,1)
        // and point (0.25, 0.25), d1, d2 and d3 are 0.25, 0.5 and 0.25.
        double d1 = (px - b.Item1) * (a.Item2 - b.Item2) - (a.Item1 - b.Item1) * (py - b.Item2);
        double d2 = (px - c.Item1) * (b.Item2 - c.Item2) - (b.Item1 - c.Item1) * (py - c.Item2);
        double d3 = (px - a.Item1) * (c.Item2 - a.Item2) - (c.Item1 - a.Item1) * (py - a.Item2);
        // Values within 1e-9 of zero count as neither sign, which is what lets points on an edge
        // pass.
        double t = 1e-9;
        bool neg = d1 < -t || d2 < -t || d3 < -t;
        bool pos = d1 > t || d2 > t || d3 > t;
        // Inside when no two signs disagree, which holds for either winding; the point (2, 2)
        // gives d1 = 2 and d2 = -3 and is rejected.
        return !(neg && pos);
    }
    /// <summary>
    /// Flips the edge between vertices  and : the two
    /// triangles sharing it are replaced by the two across the other diagonal
    /// of their quadrilateral.
    /// Returns false when the edge is not shared by exactly two triangles or
    /// the quadrilateral is not convex about the new diagonal. The mesh is
    /// left unchanged on false.
    /// </summary>
    public static bool Flip(double[] x, double[] y, List<int> tris, int a, int b)
    {
        // A full scan of the mesh, so each call costs time in proportion to the triangle count.
        List<int> hits = new List<int>(2);
        for (int t = 0; t < tris.Count; t += 3)
            if (Has(tris, t, a) && Has(tris, t, b))
                hits.Add(t);
        // This rejects an edge that is missing from the mesh, a boundary edge with one triangle,
        // and an edge that more than two triangles share.
        if (hits.Count != 2)
            return false;
        int t1 = hits[0], t2 = hits[1];
        // c and d are the corners opposite the edge in each of the two triangles.
        int c = Other(tris, t1, a, b);
        int d = Other(tris, t2, a, b);
        // The new diagonal c-d must separate a from b.
        if (Side(x, y, c, d, a) * Side(x, y, c, d, b) >= 0)
            return false;
        // For a=(0,0), b=(1,1), c=(1,0), d=(0,1), Side gives 1 for a and -1 for b, so the flip
        // proceeds. A zero product, where a or b lies on c-d, is refused.
        Set(tris, t1, a, c, d, x, y);
        Set(tris, t2, b, d, c, x, y);
        return true;
    }
    /// <summary>
    /// The mesh edge nearest a world point, within one index cell, or null.
    /// The endpoints are returned in world coordinates, together with whether
    /// the edge is shared by two triangles and whether it can be flipped.
    /// </summary>
    public static TinEdge? Nearest(TinModel tin, double wx, double wy)
    {
        // Edges are searched only within one index cell of the point.
        double cell = tin.IndexCell;
        int bestA = -1, bestB = -1;
        double best = double.MaxValue;
        // The candidate box is given in world coordinates.
        foreach (int t in tin.TrianglesNear(wx - cell, wy - cell, wx + cell, wy + cell))
        {
            (int a, int b, int c) = tin.Triangle(t);
            (int, int)[] edges = [(a, b), (b, c), (c, a)];
            // An edge shared by two candidates is measured twice, which gives the same distance
            // and does not change the result.
            foreach ((int, int) edge in edges)
            {
                int i = edge.Item1, j = edge.Item2;
                // The point is shifted into the mesh frame before it is measured against the mesh
                // vertices.
                double d = SegDist(wx - tin.OffsetX, wy - tin.OffsetY, tin.X[i], tin.Y[i], tin.X[j], tin.Y[j]);
                if (d < best) { best = d; bestA = i; bestB = j; }
            }
        }
        // Null when there are no candidates or the nearest edge is farther than one cell; a
        // distance equal to the cell is still accepted.
        if (bestA < 0 || best > cell)
            return null;
        // Copies every triangle of the model into a list, so the edge count and the test flip
        // below never touch the model.
        List<int> verts = new List<int>(tin.TriangleCount * 3);
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            (int a, int b, int c) = tin.Triangle(t);
            verts.AddRange([a, b, c]);
        }
        // Counts the triangles that hold both endpoints; exactly two makes the edge interior.
        int n = 0;
        for (int t = 0; t < verts.Count; t += 3)
            if (Has(verts, t, bestA) && Has(verts, t, bestB))
                n++;
        // The flip runs on copies, so it only tests whether the edge could be
        // flipped and leaves the model as it is.
        bool flip = n == 2
            && Flip((double[])tin.X.Clone(), (double[])tin.Y.Clone(), verts, bestA, bestB);
        // The endpoints are converted back to world coordinates.
        return new TinEdge(
            (tin.X[bestA] + tin.OffsetX, tin.Y[bestA] + tin.OffsetY),
            (tin.X[bestB] + tin.OffsetX, tin.Y[bestB] + tin.OffsetY),
            n == 2, flip);
    }
    /// <summary>Whether triangle  has vertex .</summary>
    static bool Has(List<int> tris, int t, int v) =>
        tris[t] == v || tris[t + 1] == v || tris[t + 2] == v;
    /// <summary>The one corner of triangle  not on the edge
    /// between  and .</summary>
    static int Other(List<int> tris, int t, int a, int b)
    {
        // The corner is not the first one, so it is the second unless the second is also on the
        // edge, and then the third. Triangle t must hold both a and b.
        if (tris[t] == a || tris[t] == b)
            return tris[t + 1] is var o && (o == a || o == b) ? tris[t + 2] : tris[t + 1];
        return tris[t];
    }
    /// <summary>The side of the line from  to  that
    ///  lies on: 1, -1 or 0.</summary>
    private static double Side(double[] x, double[] y, int p, int q, int r) =>
        Math.Sign((x[q] - x[p]) * (y[r] - y[p]) - (y[q] - y[p]) * (x[r] - x[p]));
    /// <summary>Rewrites triangle  as [,,] in
    /// counter-clockwise order, whatever order the vertices arrived in.</summary>
    private static void Set(List<int> tris, int t, int p, int q, int r, double[] x, double[] y)
    {
        // A negative Side means p, q, r turn clockwise, so q and r are swapped; collinear corners
        // keep their order.
        if (Side(x, y, p, q, r) < 0)
            (q, r) = (r, q);
        tris[t] = p;
        tris[t + 1] = q;
        tris[t + 2] = r;
    }
    static double SegDist(double px, double py, double ax, double ay, double bx, double by) =>
        Polygon2D.DistanceToSegment(px, py, ax, ay, bx, by);

    /// <summary>
    /// Finds the mesh vertex nearest a point through a grid of cells.
    /// </summary>
    private sealed class VertexFinder
    {
        private const double Cell = 0.01;
        /// <summary>
        /// Holds the caller's arrays rather than copies, so coordinates changed after construction
        /// would leave the index stale.
        /// </summary>
        private readonly double[] _x;
        private readonly double[] _y;
        /// <summary>
        /// Maps each rounded cell coordinate pair to the vertices inside that cell.
        /// </summary>
        private readonly Dictionary<(long, long), List<int>> _index = new Dictionary<(long, long), List<int>>();

        public VertexFinder(double[] x, double[] y, List<int> tris)
        {
            _x = x;
            _y = y;
            foreach (int v in tris.Distinct())
            {
                (long, long) key = ((long)Math.Round(x[v] / Cell), (long)Math.Round(y[v] / Cell));
                if (!_index.TryGetValue(key, out List<int>? bucket))
                    _index[key] = bucket = [];
                bucket.Add(v);
            }
        }

        public int Find((double X, double Y) p)
        {
            // For (12.344, 5.006) this searches cells 1233 to 1235 by 500 to 502, and a vertex at
            // (12.35, 5.00) gives dd = 0.000072 and is accepted.
            long cx = (long)Math.Round(p.X / Cell);
            long cy = (long)Math.Round(p.Y / Cell);
            int best = -1;
            // Squared limit: only vertices closer than 0.02 count, and the first of equal
            // distances is kept.
            double bestd = 0.0004;
            for (long i = cx - 1; i <= cx + 1; i++)
                for (long j = cy - 1; j <= cy + 1; j++)
                    if (_index.TryGetValue((i, j), out List<int>? bucket))
                        foreach (int v in bucket)
                        {
                            double dd = (_x[v] - p.X) * (_x[v] - p.X) + (_y[v] - p.Y) * (_y[v] - p.Y);
                            if (dd < bestd) { bestd = dd; best = v; }
                        }
            return best;
        }
    }
}
