/*
 * Provides 2D geometry building blocks for scene meshes. NodeSet merges points that lie within a
 * tolerance of each other into shared indices, and EdgeGrid buckets a ring's edges on a grid so
 * callers can cheaply find edges near a box. RingTriangulator turns a ring, its holes and optional
 * interior points into a constrained Delaunay mesh, which it rejects when the mesh does not cover
 * the net area. Its Densify, InnerGrid and Ccw helpers prepare the ring and interior points that
 * are fed into Triangulate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using NodeRef = System.ValueTuple<double,double,double>;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

// ── Geometrie-Bausteine ───────────────────────────────────────────────────────

/// <summary>Knoten mit Deduplizierung innerhalb Rundungstoleranz.</summary>
internal sealed class NodeSet
{
    /// <summary>
    /// Points in insertion order; an index returned by Get stays valid because entries are never
    /// removed.
    /// </summary>
    private readonly List<NodeRef> _pts = [];
    /// <summary>
    /// Buckets point indices by grid cells of side _eps, so any match within _eps lies in the query
    /// cell or one of its eight neighbours.
    /// </summary>
    private readonly Dictionary<(long, long), List<int>> _cells = [];
    private double _eps;
    public NodeSet(double eps) => _eps = eps;

    public NodeRef this[int i] => _pts[i];

    /// <summary>
    /// Returns the first stored point within _eps in both X and Y, ignoring Z. For example, with
    /// _eps = 0.01, a point at x = 0.005 (cell 0) is found by a query at x = 0.012 (cell 1) because
    /// cells 0 to 2 are scanned and the difference is 0.007. A new point is stored only in its own
    /// cell.
    /// </summary>
    public int Get(double x, double y, double z)
    {
        long cx = (long)Math.Floor(x / _eps), cy = (long)Math.Floor(y / _eps);
        for (long dx = -1; dx <= 1; dx++)
            for (long dy = -1; dy <= 1; dy++)
                if (_cells.TryGetValue((cx + dx, cy + dy), out var lst))
                    foreach (int i in lst)
                    {
                        var (px, py, pz) = _pts[i];
                        if (Math.Abs(px - x) <= _eps && Math.Abs(py - y) <= _eps)
                        {
                            // A merged point takes the first real Z it is offered but never
                            // overwrites an existing one.
                            if (double.IsNaN(pz) && !double.IsNaN(z)) _pts[i] = (px, py, z);
                            return i;
                        }
                    }
        _pts.Add((x, y, z));
        if (!_cells.TryGetValue((cx, cy), out var l)) _cells[(cx, cy)] = l = [];
        l.Add(_pts.Count - 1);
        return _pts.Count - 1;
    }
}

/// <summary>
/// Raster-Index über die Kanten eines Rings (Kante i verbindet Punkt i mit Punkt i+1),
/// für schnelle Abfragen aller Kanten, die eine Box berühren. Höchstens 512×512 Zellen.
/// </summary>
internal sealed class EdgeGrid
{
    private readonly double[] _ax, _ay, _bx, _by;
    private readonly double _x0, _y0, _cell;
    private readonly int _nx, _ny;
    private readonly List<int>[] _cells;
    /// <summary>
    /// Per-edge stamp of the last query that saw it, so an edge listed in several cells is tested
    /// once per query; shared instance state means queries on one instance must not overlap.
    /// </summary>
    private readonly int[] _mark;
    private int _stamp;

    public int Count => _ax.Length;

    public EdgeGrid(IReadOnlyList<(double X, double Y)> ring)
    {
        int n = ring.Count;
        _ax = new double[n]; _ay = new double[n]; _bx = new double[n]; _by = new double[n];
        _mark = new int[n];
        for (int i = 0; i < n; i++)
        {
            (_ax[i], _ay[i]) = ring[i];
            (_bx[i], _by[i]) = ring[(i + 1) % n];
        }
        if (n == 0)
        {
            _cell = 1; _nx = _ny = 1; _cells = new List<int>[1];
            return;
        }
        _x0 = ring.Min(p => p.X); _y0 = ring.Min(p => p.Y);
        // The 1e-9 floor stops a zero-width or zero-height ring from making the cell size zero.
        double w = Math.Max(ring.Max(p => p.X) - _x0, 1e-9), h = Math.Max(ring.Max(p => p.Y) - _y0, 1e-9);
        // Aims for about sqrt(n) cells along the longer side, for example n = 100, w = 50, h = 20
        // gives g = 10, cell = 5, _nx = 11 and _ny = 5.
        int g = Math.Max(1, Math.Min(512, (int)Math.Ceiling(Math.Sqrt(n))));
        _cell = Math.Max(w, h) / g; _nx = Math.Min(512, (int)Math.Ceiling(w / _cell) + 1); _ny = Math.Min(512, (int)Math.Ceiling(h / _cell) + 1);
        _cells = new List<int>[_nx * _ny];
        for (int i = 0; i < n; i++)
        {
            // Each edge is registered in every cell its bounding box touches, so a diagonal edge
            // may sit in cells it does not actually cross.
            int cx0 = Cx(Math.Min(_ax[i], _bx[i])), cx1 = Cx(Math.Max(_ax[i], _bx[i]));
            int cy0 = Cy(Math.Min(_ay[i], _by[i])), cy1 = Cy(Math.Max(_ay[i], _by[i]));
            for (int cx = cx0; cx <= cx1; cx++)
                for (int cy = cy0; cy <= cy1; cy++)
                    (_cells[cy * _nx + cx] ??= []).Add(i);
        }
    }

    /// <summary>
    /// Clamping maps coordinates outside the ring's bounds to the border cells, so query boxes that
    /// stick out still visit valid cells.
    /// </summary>
    private int Cx(double x) => Math.Max(0, Math.Min(_nx - 1, (int)Math.Floor((x - _x0) / _cell)));
    private int Cy(double y) => Math.Max(0, Math.Min(_ny - 1, (int)Math.Floor((y - _y0) / _cell)));

    public (double Ax, double Ay, double Bx, double By) Edge(int i) => (_ax[i], _ay[i], _bx[i], _by[i]);

    /// <summary>Indizes der Kanten, deren Feldzelle die Box [x0..x1]×[y0..y1] berührt.</summary>
    public void Query(double x0, double y0, double x1, double y1, List<int> result)
    {
        result.Clear();
        if (_ax.Length == 0) return;
        // When the stamp would overflow, all marks are reset and counting restarts at 1, so old
        // marks cannot equal a fresh stamp.
        if (++_stamp == int.MaxValue) { Array.Clear(_mark, 0, _mark.Length); _stamp = 1; }
        for (int cx = Cx(x0); cx <= Cx(x1); cx++)
            for (int cy = Cy(y0); cy <= Cy(y1); cy++)
            {
                var lst = _cells[cy * _nx + cx];
                if (lst is null) continue;
                foreach (int i in lst)
                {
                    if (_mark[i] == _stamp) continue;
                    _mark[i] = _stamp;
                    // The result holds only edges whose own bounding box overlaps the query box,
                    // which is coarser than a true segment-box intersection.
                    if (Math.Max(_ax[i], _bx[i]) >= x0 && Math.Min(_ax[i], _bx[i]) <= x1
                        && Math.Max(_ay[i], _by[i]) >= y0 && Math.Min(_ay[i], _by[i]) <= y1) result.Add(i);
                }
            }
    }
}

/// <summary>
/// Constrained-Delaunay-Triangulierung von Ringen samt Löchern, Innenpunkten und Zusatzkanten,
/// dazu Hilfen zum Verdichten des Randes, zum Erzeugen eines Innengitters und zum Ausrichten des Umlaufsinns.
/// </summary>
internal static class RingTriangulator
{
    internal sealed record Result(List<(double X, double Y)> Points, List<int> Triangles);

    /// <summary>Ring samt Loechern; null, wenn CDT scheitert oder die Dreiecke die Flaeche nicht abdecken.</summary>
    /// <param name="extraEdges">Zusaetzliche Constraint-Indexpaare (Indizes in der Reihenfolge Ring, Loecher, Innenpunkte).</param>
    internal static Result? Triangulate(IReadOnlyList<(double X, double Y)> ring, IReadOnlyList<IReadOnlyList<(double X, double Y)>>? holes = null,
        IReadOnlyList<(double X, double Y)>? inner = null, IReadOnlyList<(int A, int B)>? extraEdges = null)
    {
        // Rejects degenerate input up front: the outer ring and every hole need three points, and
        // the net area is the ring area minus each hole, so holes are taken to be inside and
        // disjoint.
        if (ring.Count < 3) return null;
        double area = Math.Abs(Polygon2D.SignedArea(ring));
        if (holes is not null) foreach (var h in holes)
        {
            if (h.Count < 3) return null;
            area -= Math.Abs(Polygon2D.SignedArea(h));
        }
        if (area <= 1e-9) return null;

        // Only the triangulator sees shifted coordinates, which keeps its numbers small for
        // far-off CAD drawings; pts and the result keep the original coordinates.
        double ox = ring[0].X, oy = ring[0].Y; // Offset: Koordinaten relativ zum ersten Ringpunkt
        var pts = new List<(double X, double Y)>(ring.Count + (inner?.Count ?? 0));
        var edges = new List<CDT.Edge>();
        void AddLoop(IReadOnlyList<(double X, double Y)> loop)
        {
            int baseI = pts.Count;
            pts.AddRange(loop);
            for (int i = 0; i < loop.Count; i++) edges.Add(new CDT.Edge(baseI + i, baseI + (i + 1) % loop.Count));
        }
        AddLoop(ring);
        if (holes is not null) foreach (var h in holes) AddLoop(h);
        if (inner is not null) pts.AddRange(inner);
        // Extra edges index the combined list (ring, then holes, then inner points); self-loops
        // and out-of-range pairs are dropped silently.
        if (extraEdges is not null) foreach (var (a, b) in extraEdges)
            if (a != b && a >= 0 && b >= 0 && a < pts.Count && b < pts.Count) edges.Add(new CDT.Edge(a, b));

        CDT.Triangulation cdt;
        try
        {
            // Crossing constraint edges raise an exception, and any exception makes the whole call
            // return null.
            cdt = new CDT.Triangulation(CDT.VertexInsertionOrder.Auto, CDT.IntersectingConstraintEdges.NotAllowed, 0);
            cdt.InsertVertices(pts.Select(p => new CDT.V2d(p.X - ox, p.Y - oy)).ToList());
            cdt.InsertEdges(edges);
            cdt.EraseOuterTrianglesAndHoles();
        }
        catch { return null; }
        if (cdt.Vertices.Length != pts.Count) return null; // selbst-schneidender Ring verschmilzt Ecken

        var tris = new List<int>(cdt.Triangles.Length * 3);
        double covered = 0;
        foreach (var t in cdt.Triangles.Span)
        {
            var p0 = pts[t.V0]; var p1 = pts[t.V1]; var p2 = pts[t.V2];
            // Half the cross product, computed from the original points; only positively oriented
            // triangles are kept.
            double s = ((p1.X - p0.X) * (p2.Y - p0.Y) - (p2.X - p0.X) * (p1.Y - p0.Y)) / 2.0;
            if (s <= 0) continue; // degeneriert
            covered += s;
            tris.Add(t.V0); tris.Add(t.V1); tris.Add(t.V2);
        }
        // The kept triangles must add up to the net area within max(1e-6, area·1e-4), for example
        // 0.01 for an area of 100; otherwise a hole or fold went wrong and null is returned.
        if (tris.Count == 0 || Math.Abs(covered - area) > Math.Max(1e-6, area * 1e-4)) return null;
        return new Result(pts, tris);
    }

    /// <summary>Teilt jede Ringkante in Stuecke ≤ step (hoechstens 100.000 Teile je Kante), Ringfolge unveraendert.</summary>
    internal static List<(double X, double Y)> Densify(IReadOnlyList<(double X, double Y)> ring, double step)
    {
        var o = new List<(double X, double Y)>(ring.Count);
        for (int i = 0, n = ring.Count; i < n; i++)
        {
            var a = ring[i]; var b = ring[(i + 1) % n];
            // Each edge adds its start point and then its interior points; the end point comes
            // from the next edge, so no point is repeated and the closing edge back to ring[0] is
            // also split.
            o.Add(a);
            if (step <= 0) continue;
            double len = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
            // The 1e-9 stops rounding from adding a part when len is an exact multiple of step;
            // for len = 10 and step = 3, parts = 4 and points are placed at 2.5, 5 and 7.5; a
            // zero-length edge adds nothing.
            int parts = Math.Min(100000, (int)Math.Ceiling(len / step - 1e-9));
            for (int k = 1; k < parts; k++) { double t = (double)k / parts; o.Add((a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t)); }
        }
        return o;
    }

    /// <summary>Innengitter step×step im Ring mit Mindestabstand margin zum Rand; bei mehr als max Punkten wird step vergroessert.</summary>
    internal static List<(double X, double Y)> InnerGrid(IReadOnlyList<(double X, double Y)> ring, double step, double margin, int max = 200000)
    {
        var o = new List<(double X, double Y)>();
        if (ring.Count < 3 || step <= 0) return o;
        double x0 = ring.Min(p => p.X), y0 = ring.Min(p => p.Y), x1 = ring.Max(p => p.X), y1 = ring.Max(p => p.Y);
        double n = (x1 - x0) / step * ((y1 - y0) / step);
        // Scales step so the grid holds about max points: a 1000×1000 box with step 1 gives n =
        // 1e6, and with max 200000 step becomes about 2.236.
        if (n > max) step *= Math.Sqrt(n / max);
        // Grid lines are placed at whole multiples of step rather than at the box corner, so
        // neighbouring rings with the same step share lattice positions.
        for (var x = Math.Ceiling(x0 / step) * step; x < x1; x += step)
            for (var y = Math.Ceiling(y0 / step) * step; y < y1; y += step)
                if (Polygon2D.Contains(ring, x, y))
                {
                    // Tests every ring edge for each inside point, so the cost grows with grid
                    // points times ring length; a margin of zero or less never rejects a point.
                    bool nearEdge = false;
                    for (int i = 0, m = ring.Count; i < m && !nearEdge; i++)
                    { var (ax, ay) = ring[i]; var (bx, by) = ring[(i + 1) % m]; nearEdge = Polygon2D.DistanceToSegment(x, y, ax, ay, bx, by) < margin; }
                    if (!nearEdge) o.Add((x, y));
                }
        return o;
    }

    /// <summary>Ring gegen den Uhrzeigersinn ausrichten (dreht die Liste an Ort und Stelle um).</summary>
    internal static List<(double X, double Y)> Ccw(List<(double X, double Y)> ring)
    {
        // Mutates and returns the same list, so the caller's ring is reversed too; afterwards its
        // signed area is never negative.
        if (Polygon2D.SignedArea(ring) < 0) ring.Reverse();
        return ring;
    }
}
