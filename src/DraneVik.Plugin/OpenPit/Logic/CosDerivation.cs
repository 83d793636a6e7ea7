/*
 * Answers, for a plan position, which 3D line or face lies there and what its elevation is at that
 * spot. Shapes are added with a recency rank into two lists, and each add discards its grid. The
 * next Find rebuilds both grids from all shapes, sizing cells from the running extent kept by
 * Grow. Find checks segments first and returns as soon as any is within tolerance, falling back to
 * triangles only when none is. Among several matches the highest rank supplies the height, and the
 * result is flagged when the other heights spread beyond ConflictTolerance.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Identity and elevation of an ORIGINAL-drawing entity a CoorZ block lies on.</summary>
public readonly record struct CosLookup(CosSourceKind Kind, double Z, bool Conflict)
{
    /// <summary>No original entity: the block is a new addition — leave its Z untouched.</summary>
    public static readonly CosLookup None = new(CosSourceKind.None, 0, false);
    /// <summary>
    /// True whenever Find matched a line or a triangle.
    /// </summary>
    public bool Found => Kind != CosSourceKind.None;
}

/// <summary>
/// Planar index of 3D lines and faces, used to INHERIT a CoorZ block's Z from the entity it
/// lies on. The original survey allows a little rounding between a point and the entity it
/// was generated from, so containment has a tolerance.
/// </summary>
public sealed class CosSourceIndex
{
    /// <summary>
    /// Sources whose elevations at the point differ by more than this are genuine ambiguity
    /// and are flagged as a conflict; the NEWER source still wins.
    /// </summary>
    public const double ConflictTolerance = 1e-3;

    private readonly List<Seg> _segs = new();
    private readonly List<Tri> _tris = new();
    /// <summary>
    /// Cell-to-index buckets; null marks a grid as stale, and EnsureGrid then rebuilds both.
    /// </summary>
    private Dictionary<(long, long), List<int>>? _segGrid, _triGrid;
    private double _cell = 1;
    /// <summary>
    /// These start at the opposite extremes so the first Grow call sets real bounds.
    /// </summary>
    private double _minX = double.MaxValue, _minY = double.MaxValue, _maxX = double.MinValue, _maxY = double.MinValue;

    public int SegmentCount => _segs.Count;
    public int TriangleCount => _tris.Count;

    /// <summary>Adds a 3D line. <paramref name="order"/> ranks modification recency (higher = newer).</summary>
    public void AddSegment(P3 a, P3 b, long order)
    {
        // A segment shorter than 1e-6 in plan, such as a vertical line, gives no position along it
        // to interpolate from, so it is dropped.
        if (Dist2(a.X, a.Y, b.X, b.Y) < 1e-12) return;      // vertical / degenerate in plan
        // Invalidating only the segment grid is enough, since EnsureGrid rebuilds both grids when
        // either is null.
        _segs.Add(new Seg(a, b, order)); Grow(a); Grow(b); _segGrid = null;
    }

    /// <summary>Adds a triangle (3DFACE half). Degenerate or zero-area triangles are skipped.</summary>
    public void AddTriangle(P3 a, P3 b, P3 c, long order)
    {
        // Cross is twice the signed plan area, so the absolute value catches both windings.
        if (Math.Abs(Cross(a, b, c)) < 1e-9) return;
        _tris.Add(new Tri(a, b, c, order)); Grow(a); Grow(b); Grow(c); _triGrid = null;
    }

    /// <summary>Adds a 3DFACE as its two constituent triangles.</summary>
    public void AddFace(P3 a, P3 b, P3 c, P3 d, long order)
    {
        // The second triangle ACD is added only when D is distinct from both C and A in plan;
        // otherwise it would have zero area.
        AddTriangle(a, b, c, order);
        // DXF stores a quad as A,B,C,D where C and D may coincide for a triangle.
        if (Dist2(c.X, c.Y, d.X, d.Y) > 1e-12 && Dist2(a.X, a.Y, d.X, d.Y) > 1e-12)
            AddTriangle(a, c, d, order);
    }

    /// <summary>
    /// Finds the entity under (x, y) and interpolates its elevation there. Lines are preferred
    /// over faces: a point that lies ON a line takes the line's height rather than that of a
    /// surface it merely lies within.
    /// </summary>
    public CosLookup Find(double x, double y, double lineTolerance = ConflictTolerance)
    {
        EnsureGrid();
        // A zero or negative tolerance is raised to 1e-9 so exact hits still match; the segment
        // query box below is widened by the same amount.
        double tol = Math.Max(lineTolerance, 1e-9);
        // Because the test is >=, among equal ranks the last match visited wins. newest is still
        // long.MinValue when the triangle pass starts, since that pass runs only when no segment
        // matched.
        long newest = long.MinValue;
        double bestZ = 0;
        var seenZ = new List<double>();

        foreach (int si in Near(_segGrid!, x - tol, y - tol, x + tol, y + tol))
        {
            Seg s = _segs[si];
            if (!OnSegment(s.A, s.B, x, y, tol, out double z)) continue;
            seenZ.Add(z);
            if (s.Order >= newest) { newest = s.Order; bestZ = z; }
        }
        // Conflict example: matches at 100.000 (newer) and 100.002 differ by 0.002, above 1e-3, so
        // the newer height is returned with Conflict set.
        if (seenZ.Count > 0)
            return new CosLookup(CosSourceKind.Line, bestZ,
                seenZ.Any(z => Math.Abs(z - bestZ) > ConflictTolerance));

        // Only the cell holding the point is searched, since each triangle is registered in every
        // cell its padded bounds touch.
        foreach (int ti in Near(_triGrid!, x, y, x, y))
        {
            Tri t = _tris[ti];
            if (!InTriangle(t.A, t.B, t.C, x, y, out double z)) continue;
            seenZ.Add(z);
            if (t.Order >= newest) { newest = t.Order; bestZ = z; }
        }
        if (seenZ.Count > 0)
            return new CosLookup(CosSourceKind.Triangle, bestZ,
                seenZ.Any(z => Math.Abs(z - bestZ) > ConflictTolerance));

        return CosLookup.None;
    }

    /// <summary>True and interpolates when (x, y) lies within <paramref name="tol"/> of segment AB.</summary>
    public static bool OnSegment(P3 a, P3 b, double x, double y, double tol, out double z)
    {
        // Projects the point onto AB and clamps t to [0,1] so points past an end measure to that
        // end, then interpolates Z at the projection. Example: A=(0,0,10), B=(10,0,20), point
        // (4,0.0005) gives t=0.4, distance 0.0005 within 0.001, so z=14.
        double dx = b.X - a.X, dy = b.Y - a.Y;
        double len2 = dx * dx + dy * dy;
        z = 0;
        if (len2 < 1e-12) return false;
        double t = ((x - a.X) * dx + (y - a.Y) * dy) / len2;
        t = Math.Max(0, Math.Min(1, t));
        double px = a.X + t * dx, py = a.Y + t * dy;
        if (Dist2(x, y, px, py) > tol * tol) return false;
        z = a.Z + t * (b.Z - a.Z);
        return true;
    }

    /// <summary>Barycentric containment + interpolation. A point on a shared edge matches both triangles.</summary>
    public static bool InTriangle(P3 a, P3 b, P3 c, double x, double y, out double z)
    {
        z = 0;
        // Solves for the weights of B and C by Cramer's rule over the plan edge vectors; A gets
        // the remainder.
        double v0x = b.X - a.X, v0y = b.Y - a.Y, v1x = c.X - a.X, v1y = c.Y - a.Y;
        double v2x = x - a.X, v2y = y - a.Y;
        double den = v0x * v1y - v0y * v1x;
        if (Math.Abs(den) < 1e-12) return false;      // degenerate
        double v = (v2x * v1y - v2y * v1x) / den;     // weight on B
        double w = (v0x * v2y - v0y * v2x) / den;     // weight on C
        double u = 1 - v - w;                         // weight on A
        const double eps = 1e-9;
        // The 1e-9 slack lets points on an edge or vertex count as inside. At the centroid all
        // three weights are 1/3, so z is the mean of the corner heights.
        if (u < -eps || v < -eps || w < -eps) return false;
        z = u * a.Z + v * b.Z + w * c.Z;
        return true;
    }

    // ------------------------------------------------------ grid + degeneracy guards

    private IEnumerable<int> Near(Dictionary<(long, long), List<int>> grid, double x0, double y0, double x1, double y1)
    {
        (long X0, long Y0) = Cell(x0, y0);
        (long X1, long Y1) = Cell(x1, y1);
        // The single bucket is returned as is, so callers must only read it.
        if (X0 == X1 && Y0 == Y1)
        {
            // Common case: the query falls in a single cell, so returning the bucket
            // directly avoids allocating a HashSet per vertex.
            return grid.TryGetValue((X0, Y0), out var only) ? only : new List<int>();
        }
        // A shape registered in several cells would otherwise be yielded once per cell.
        var seen = new HashSet<int>();
        for (long cx = X0; cx <= X1; cx++)
        for (long cy = Y0; cy <= Y1; cy++)
            if (grid.TryGetValue((cx, cy), out var bucket)) seen.UnionWith(bucket);
        return seen;
    }

    private void EnsureGrid()
    {
        if (_segGrid != null && _triGrid != null) return;
        // An empty index uses cell size 1.
        int n = _segs.Count + _tris.Count;
        // The area floor of 1 keeps sizing finite for a line-like or point-like extent. Example: a
        // 1000 by 1000 extent with 10000 shapes gives sqrt(100)*2 = 20 from the density term,
        // against floors of 0.5 and sqrt(1e6/4e6) = 0.5, so cells are 20 units.
        double area = Math.Max((_maxX - _minX) * (_maxY - _minY), 1);
        // Aim for a few shapes per cell on average; the last bound keeps the grid to
        // about four million cells however large the extent.
        _cell = n == 0 ? 1 : Math.Max(Math.Max(Math.Sqrt(area / n) * 2, 0.5), Math.Sqrt(area / 4_000_000));

        // Each shape goes into every cell its plan bounding box overlaps.
        _segGrid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < _segs.Count; i++)
        {
            Seg s = _segs[i];
            AddToGrid(_segGrid, i, Math.Min(s.A.X, s.B.X), Math.Min(s.A.Y, s.B.Y),
                               Math.Max(s.A.X, s.B.X), Math.Max(s.A.Y, s.B.Y));
        }
        _triGrid = new Dictionary<(long, long), List<int>>();
        for (int i = 0; i < _tris.Count; i++)
        {
            Tri t = _tris[i];
            AddToGrid(_triGrid, i, Math.Min(t.A.X, Math.Min(t.B.X, t.C.X)), Math.Min(t.A.Y, Math.Min(t.B.Y, t.C.Y)),
                                    Math.Max(t.A.X, Math.Max(t.B.X, t.C.X)), Math.Max(t.A.Y, Math.Max(t.B.Y, t.C.Y)));
        }
    }

    /// <summary>
    /// Registers index i in every cell of the padded box, so memory grows with the number of cells
    /// a large shape spans.
    /// </summary>
    private void AddToGrid(Dictionary<(long, long), List<int>> grid, int i, double x0, double y0, double x1, double y1)
    {
        // Expand by the query tolerance so a point just OUTSIDE a shape's bbox still finds it.
        (long X0, long Y0) = Cell(x0 - ConflictTolerance, y0 - ConflictTolerance);
        (long X1, long Y1) = Cell(x1 + ConflictTolerance, y1 + ConflictTolerance);
        for (long cx = X0; cx <= X1; cx++)
        for (long cy = Y0; cy <= Y1; cy++)
        {
            if (!grid.TryGetValue((cx, cy), out var l)) grid[(cx, cy)] = l = new List<int>();
            l.Add(i);
        }
    }

    /// <summary>
    /// Floor rather than a cast keeps negative coordinates in the right cell: -0.5 with cell 1 maps
    /// to -1, where truncation would give 0 and merge it with +0.5.
    /// </summary>
    private (long X, long Y) Cell(double x, double y)
        => ((long)Math.Floor(x / _cell), (long)Math.Floor(y / _cell));

    private void Grow(P3 p)
    {
        // Only these bounds feed the cell-size choice in EnsureGrid.
        _minX = Math.Min(_minX, p.X); _minY = Math.Min(_minY, p.Y);
        _maxX = Math.Max(_maxX, p.X); _maxY = Math.Max(_maxY, p.Y);
    }

    private static double Dist2(double x0, double y0, double x1, double y1)
    { double dx = x1 - x0, dy = y1 - y0; return dx * dx + dy * dy; }

    private static double Cross(P3 a, P3 b, P3 c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);

    /// <summary>
    /// Order carries the recency rank compared in Find.
    /// </summary>
    private readonly record struct Seg(P3 A, P3 B, long Order);
    private readonly record struct Tri(P3 A, P3 B, P3 C, long Order);
}
