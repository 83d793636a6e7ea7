// Stand-in for the outside triangulation library "CDT" (not served): a constrained Delaunay
// triangulation. Own code, written from the calls in the AutoCAD add-in. Vertices go in one by one
// inside a large enclosing triangle (point location by walking, then Lawson edge flips to restore the
// empty-circle rule); constraint edges are recovered by flipping the edges they cross and then
// re-flipping the new edges to Delaunay; crossing constraints either throw or meet at a new vertex.
using System;
using System.Collections.Generic;
using System.Linq;

namespace CDT;

public sealed class Triangulation
{
    private const int Super = 3;                 // internal vertices 0..2 are the enclosing triangle
    private readonly VertexInsertionOrder _order;
    private readonly IntersectingConstraintEdges _crossing;
    private readonly double _minDist;
    private readonly List<V2d> _pts = new();
    private readonly List<int> _tv = new();      // 3 vertices a triangle, counter-clockwise
    private readonly List<int> _tn = new();      // 3 neighbours a triangle: _tn[3t+k] lies across the edge opposite _tv[3t+k]
    private readonly List<int> _vt = new();      // one triangle of each vertex
    private readonly HashSet<long> _fixed = new();
    private V2d[]? _outVerts;
    private Triangle[]? _outTris;
    private int _last;

    public Triangulation(VertexInsertionOrder order, IntersectingConstraintEdges intersectingEdges, double minDistToConstraintEdge)
    {
        _order = order;
        _crossing = intersectingEdges;
        _minDist = minDistToConstraintEdge;
    }

    /// <summary>The vertices in insertion order, then those added where constraints crossed.</summary>
    public ReadOnlyMemory<V2d> Vertices => _outVerts ?? _pts.Skip(Super).ToArray();

    /// <summary>The triangles; indices point into Vertices.</summary>
    public ReadOnlyMemory<Triangle> Triangles => _outTris ?? Live().Where(t => Corner(t) >= Super).Select(t =>
        new Triangle(_tv[3 * t] - Super, _tv[3 * t + 1] - Super, _tv[3 * t + 2] - Super)).ToArray();

    public void InsertVertices(IEnumerable<V2d> vertices)
    {
        if (_outTris != null) throw new InvalidOperationException("The triangulation is finished.");
        var list = vertices.ToList();
        if (list.Count == 0) return;
        if (_pts.Count == 0) MakeSuper(list);
        int first = _pts.Count;
        foreach (var v in list)
        {
            if (double.IsNaN(v.X) || double.IsNaN(v.Y) || double.IsInfinity(v.X) || double.IsInfinity(v.Y))
                throw new ArgumentException("Vertex coordinates must be finite numbers.");
            _pts.Add(v);
            _vt.Add(-1);
        }
        var order = Enumerable.Range(first, list.Count);
        if (_order == VertexInsertionOrder.Auto)
        {
            double x0 = list.Min(v => v.X), y0 = list.Min(v => v.Y);
            double size = Math.Max(list.Max(v => v.X) - x0, list.Max(v => v.Y) - y0);
            order = order.OrderBy(i => Morton(_pts[i], x0, y0, size)).ToList();
        }
        foreach (int i in order) Insert(i);
    }

    public void InsertEdges(IEnumerable<Edge> edges)
    {
        if (_outTris != null) throw new InvalidOperationException("The triangulation is finished.");
        foreach (var e in edges)
        {
            if (e.V1 < 0 || e.V2 >= _pts.Count - Super) throw new ArgumentOutOfRangeException(nameof(edges), "Edge vertex index out of range.");
            InsertConstraint(e.V1 + Super, e.V2 + Super);
        }
    }

    /// <summary>Drops the triangles that touch the enclosing triangle: what stays covers the convex hull.</summary>
    public void EraseSuperTriangle() => Finish(Live().Where(t => Corner(t) >= Super));

    /// <summary>Drops what lies outside the constraint edges and inside holes: a triangle stays when
    /// an odd number of constraint edges parts it from the outside.</summary>
    public void EraseOuterTrianglesAndHoles()
    {
        int n = _tv.Count / 3;
        var depth = Enumerable.Repeat(-1, n).ToArray();
        var layer = new List<int>();
        for (int t = 0; t < n; t++) if (Corner(t) < Super) { depth[t] = 0; layer.Add(t); }
        for (int d = 0; layer.Count > 0; d++)
        {
            var next = new List<int>();
            var stack = new Stack<int>(layer);
            while (stack.Count > 0)
            {
                int t = stack.Pop();
                for (int k = 0; k < 3; k++)
                {
                    int u = _tn[3 * t + k];
                    if (u < 0 || depth[u] >= 0) continue;
                    bool wall = IsFixed(_tv[3 * t + (k + 1) % 3], _tv[3 * t + (k + 2) % 3]);
                    if (wall) next.Add(u);
                    else { depth[u] = d; stack.Push(u); }
                }
            }
            layer = next.Where(u => depth[u] < 0).Distinct().ToList();
            foreach (int u in layer) depth[u] = d + 1;
        }
        Finish(Live().Where(t => depth[t] % 2 == 1));
    }

    // ---- building blocks --------------------------------------------------------------------

    private IEnumerable<int> Live() => Enumerable.Range(0, _tv.Count / 3);

    private int Corner(int t) => Math.Min(_tv[3 * t], Math.Min(_tv[3 * t + 1], _tv[3 * t + 2]));

    private void Finish(IEnumerable<int> keep)
    {
        _outTris = keep.Select(t => new Triangle(_tv[3 * t] - Super, _tv[3 * t + 1] - Super, _tv[3 * t + 2] - Super)).ToArray();
        _outVerts = _pts.Skip(Super).ToArray();
    }

    private static long Key(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
    private bool IsFixed(int a, int b) => _fixed.Contains(Key(a, b));

    private static double Orient(V2d a, V2d b, V2d c) => (b.X - a.X) * (c.Y - a.Y) - (b.Y - a.Y) * (c.X - a.X);
    private double Orient(int a, int b, int c) => Orient(_pts[a], _pts[b], _pts[c]);

    // > 0 when d lies inside the circle through the counter-clockwise a, b, c.
    private double InCircle(int a, int b, int c, int d)
    {
        V2d p = _pts[d];
        double ax = _pts[a].X - p.X, ay = _pts[a].Y - p.Y;
        double bx = _pts[b].X - p.X, by = _pts[b].Y - p.Y;
        double cx = _pts[c].X - p.X, cy = _pts[c].Y - p.Y;
        return (ax * ax + ay * ay) * (bx * cy - cx * by)
             - (bx * bx + by * by) * (ax * cy - cx * ay)
             + (cx * cx + cy * cy) * (ax * by - bx * ay);
    }

    // Position on a Z-order curve, so that consecutive vertices lie close and the walk stays short.
    private static long Morton(V2d p, double x0, double y0, double s)
    {
        if (s <= 0) return 0;
        long ix = (long)((p.X - x0) / s * 65535), iy = (long)((p.Y - y0) / s * 65535), code = 0;
        for (int i = 0; i < 16; i++) code |= ((ix >> i) & 1) << (2 * i) | ((iy >> i) & 1) << (2 * i + 1);
        return code;
    }

    private void MakeSuper(List<V2d> list)
    {
        double x0 = list.Min(v => v.X), x1 = list.Max(v => v.X), y0 = list.Min(v => v.Y), y1 = list.Max(v => v.Y);
        double cx = (x0 + x1) / 2, cy = (y0 + y1) / 2;
        double r = Math.Max(Math.Max(x1 - x0, y1 - y0), 1.0) * 1e4;
        _pts.Add(new V2d(cx - 2 * r, cy - r));
        _pts.Add(new V2d(cx + 2 * r, cy - r));
        _pts.Add(new V2d(cx, cy + 2 * r));
        for (int i = 0; i < Super; i++) _vt.Add(0);
        _tv.AddRange(new[] { 0, 1, 2 });
        _tn.AddRange(new[] { -1, -1, -1 });
    }

    private int AddTri() { _tv.AddRange(new[] { 0, 0, 0 }); _tn.AddRange(new[] { -1, -1, -1 }); return _tv.Count / 3 - 1; }

    private void Set(int t, int a, int b, int c, int na, int nb, int nc)
    {
        _tv[3 * t] = a; _tv[3 * t + 1] = b; _tv[3 * t + 2] = c;
        _tn[3 * t] = na; _tn[3 * t + 1] = nb; _tn[3 * t + 2] = nc;
        _vt[a] = t; _vt[b] = t; _vt[c] = t;
    }

    private void Relink(int n, int from, int to)
    {
        if (n < 0) return;
        for (int k = 0; k < 3; k++) if (_tn[3 * n + k] == from) { _tn[3 * n + k] = to; return; }
    }

    private int IndexIn(int t, int v) => _tv[3 * t] == v ? 0 : _tv[3 * t + 1] == v ? 1 : _tv[3 * t + 2] == v ? 2 : -1;

    // Triangle holding p; edge >= 0 when p lies on the edge opposite that corner.
    private int Locate(V2d p, out int edge)
    {
        int t = _last < _tv.Count / 3 ? _last : 0, steps = 0, limit = 4 * _tv.Count / 3 + 16;
        var rnd = 0;
        while (steps++ < limit)
        {
            int moved = -1, zero = -1, zeros = 0;
            for (int j = 0; j < 3; j++)
            {
                int k = (j + rnd) % 3;
                double o = Orient(_pts[_tv[3 * t + (k + 1) % 3]], _pts[_tv[3 * t + (k + 2) % 3]], p);
                if (o < 0) { moved = k; break; }
                if (o == 0) { zero = k; zeros++; }
            }
            if (moved < 0) { edge = zeros == 1 ? zero : -1; return t; }
            int u = _tn[3 * t + moved];
            if (u < 0) throw new ArgumentException("Vertex lies outside the triangulation's extent.");
            t = u;
            rnd = (rnd + 1) % 3;
        }
        for (t = 0; t < _tv.Count / 3; t++)
        {
            int zeros = 0, zero = -1; bool inside = true;
            for (int k = 0; k < 3 && inside; k++)
            {
                double o = Orient(_pts[_tv[3 * t + (k + 1) % 3]], _pts[_tv[3 * t + (k + 2) % 3]], p);
                if (o < 0) inside = false; else if (o == 0) { zero = k; zeros++; }
            }
            if (inside) { edge = zeros == 1 ? zero : -1; return t; }
        }
        throw new ArgumentException("Vertex lies outside the triangulation's extent.");
    }

    private void Insert(int v)
    {
        var p = _pts[v];
        int t = Locate(p, out int edge);
        for (int k = 0; k < 3; k++)
        {
            var q = _pts[_tv[3 * t + k]];
            if (q.X == p.X && q.Y == p.Y) throw new ArgumentException($"Duplicate vertex at ({p.X}, {p.Y}).");
        }
        if (edge >= 0) SplitEdge(t, edge, v); else SplitTriangle(t, v);
        _last = _vt[v];
    }

    private void SplitTriangle(int t, int p)
    {
        int a = _tv[3 * t], b = _tv[3 * t + 1], c = _tv[3 * t + 2];
        int na = _tn[3 * t], nb = _tn[3 * t + 1], nc = _tn[3 * t + 2];
        int t1 = AddTri(), t2 = AddTri();
        Set(t, a, b, p, t1, t2, nc);
        Set(t1, b, c, p, t2, t, na);
        Set(t2, c, a, p, t, t1, nb);
        Relink(na, t, t1);
        Relink(nb, t, t2);
        Legalize(p, new[] { t, t1, t2 });
    }

    // Splits the edge opposite corner k of t at the new vertex p (which lies on it).
    private void SplitEdge(int t, int k, int p)
    {
        int a = _tv[3 * t + k], b = _tv[3 * t + (k + 1) % 3], c = _tv[3 * t + (k + 2) % 3];
        int nAB = _tn[3 * t + (k + 2) % 3], nCA = _tn[3 * t + (k + 1) % 3];
        int u = _tn[3 * t + k];
        bool wall = _fixed.Remove(Key(b, c));
        if (wall) { _fixed.Add(Key(b, p)); _fixed.Add(Key(p, c)); }
        int t1 = AddTri();
        if (u < 0)
        {
            Set(t, a, b, p, -1, t1, nAB);
            Set(t1, a, p, c, -1, nCA, t);
            Relink(nCA, t, t1);
            Legalize(p, new[] { t, t1 });
            return;
        }
        int j = (IndexIn(u, c) + 2) % 3;
        int d = _tv[3 * u + j];
        int nDC = _tn[3 * u + (j + 2) % 3], nBD = _tn[3 * u + (j + 1) % 3];
        int u1 = AddTri();
        Set(t, a, b, p, u1, t1, nAB);
        Set(t1, a, p, c, u, nCA, t);
        Set(u, d, c, p, t1, u1, nDC);
        Set(u1, d, p, b, t, nBD, u);
        Relink(nCA, t, t1);
        Relink(nBD, u, u1);
        Legalize(p, new[] { t, t1, u, u1 });
    }

    // Flips the edge opposite corner k of t; afterwards t = (a, b, d) and the neighbour u = (a, d, c).
    private int Flip(int t, int k)
    {
        int a = _tv[3 * t + k], b = _tv[3 * t + (k + 1) % 3], c = _tv[3 * t + (k + 2) % 3];
        int nAB = _tn[3 * t + (k + 2) % 3], nCA = _tn[3 * t + (k + 1) % 3];
        int u = _tn[3 * t + k];
        int jc = IndexIn(u, c), j = (jc + 2) % 3;
        int d = _tv[3 * u + j];
        int nDC = _tn[3 * u + (j + 2) % 3], nBD = _tn[3 * u + (j + 1) % 3];
        Set(t, a, b, d, nBD, u, nAB);
        Set(u, a, d, c, nDC, nCA, t);
        Relink(nCA, t, u);
        Relink(nBD, u, t);
        return u;
    }

    // Restores the empty-circle rule around the new vertex p, never flipping a constraint edge.
    private void Legalize(int p, IEnumerable<int> start)
    {
        var stack = new Stack<int>(start);
        while (stack.Count > 0)
        {
            int t = stack.Pop();
            int k = IndexIn(t, p);
            if (k < 0) continue;
            int u = _tn[3 * t + k];
            if (u < 0) continue;
            int b = _tv[3 * t + (k + 1) % 3], c = _tv[3 * t + (k + 2) % 3];
            if (IsFixed(b, c)) continue;
            int d = _tv[3 * u + (IndexIn(u, c) + 2) % 3];
            if (InCircle(p, b, c, d) > 0)
            {
                Flip(t, k);
                stack.Push(t);
                stack.Push(u);
            }
        }
    }

    // Triangle t and corner k such that the edge (a, b) is opposite that corner, by turning round a.
    private bool FindEdge(int a, int b, out int t, out int k)
    {
        foreach (int s in Fan(a))
        {
            int i = IndexIn(s, a);
            if (_tv[3 * s + (i + 1) % 3] == b) { t = s; k = (i + 2) % 3; return true; }
            if (_tv[3 * s + (i + 2) % 3] == b) { t = s; k = (i + 1) % 3; return true; }
        }
        t = k = -1;
        return false;
    }

    // The triangles round vertex a, counter-clockwise from the one stored for it.
    private List<int> Fan(int a)
    {
        var fan = new List<int>();
        int start = _vt[a], t = start;
        do
        {
            fan.Add(t);
            int i = IndexIn(t, a);
            t = _tn[3 * t + (i + 1) % 3];
        } while (t >= 0 && t != start && fan.Count <= _tv.Count / 3);
        if (t < 0)
        {
            for (t = start; ;)
            {
                int i = IndexIn(t, a);
                t = _tn[3 * t + (i + 2) % 3];
                if (t < 0) break;
                fan.Add(t);
            }
        }
        return fan;
    }

    private bool Between(int a, int b, int v)
    {
        V2d p = _pts[a], q = _pts[b], r = _pts[v];
        double dx = q.X - p.X, dy = q.Y - p.Y, len2 = dx * dx + dy * dy;
        double s = ((r.X - p.X) * dx + (r.Y - p.Y) * dy) / len2;
        if (s <= 0 || s >= 1) return false;
        double o = Orient(p, q, r);
        return o == 0 || (_minDist > 0 && o * o / len2 <= _minDist * _minDist);
    }

    private void InsertConstraint(int a0, int b0)
    {
        var todo = new Stack<(int, int)>();
        todo.Push((a0, b0));
        int guard = 0;
        while (todo.Count > 0)
        {
            if (++guard > 100000 + 10 * _pts.Count) throw new InvalidOperationException("Constraint edge could not be recovered.");
            var (a, b) = todo.Pop();
            if (a == b) continue;
            if (FindEdge(a, b, out _, out _)) { _fixed.Add(Key(a, b)); continue; }
            var crossed = new List<(int, int)>();
            int split = -1;
            // First triangle round a that the segment a-b leaves through its far edge.
            int t = -1, l = -1, r = -1;
            foreach (int s in Fan(a))
            {
                int i = IndexIn(s, a);
                int sl = _tv[3 * s + (i + 1) % 3], sr = _tv[3 * s + (i + 2) % 3];
                if (Between(a, b, sl)) { split = sl; break; }
                if (Between(a, b, sr)) { split = sr; break; }
                if (Orient(a, sl, b) > 0 && Orient(a, b, sr) > 0) { t = s; l = sl; r = sr; break; }
            }
            if (split < 0 && t < 0) throw new InvalidOperationException("Constraint edge could not be traced.");
            while (split < 0)
            {
                if (IsFixed(l, r))
                {
                    if (_crossing == IntersectingConstraintEdges.NotAllowed)
                        throw new InvalidOperationException("Constraint edges intersect.");
                    double oa = Orient(l, r, a), ob = Orient(l, r, b), f = oa / (oa - ob);
                    var pa = _pts[a]; var pb = _pts[b];
                    _pts.Add(new V2d(pa.X + f * (pb.X - pa.X), pa.Y + f * (pb.Y - pa.Y)));
                    _vt.Add(-1);
                    int v = _pts.Count - 1;
                    SplitEdge(t, EdgeCorner(t, l, r), v);
                    split = v;
                    crossed.Clear();
                    break;
                }
                crossed.Add((l, r));
                int u = _tn[3 * t + EdgeCorner(t, l, r)];
                int w = _tv[3 * u + (IndexIn(u, l) + 1) % 3];
                if (w == b) break;
                if (Between(a, b, w)) { split = w; break; }
                if (Orient(a, b, w) > 0) r = w; else l = w;
                t = u;
            }
            if (split >= 0 && crossed.Count == 0)
            {
                todo.Push((split, b));
                todo.Push((a, split));
                continue;
            }
            if (split >= 0) { todo.Push((split, b)); b = split; }
            Recover(a, b, crossed);
        }
    }

    private int EdgeCorner(int t, int x, int y)
    {
        for (int k = 0; k < 3; k++)
        {
            int p = _tv[3 * t + (k + 1) % 3], q = _tv[3 * t + (k + 2) % 3];
            if ((p == x && q == y) || (p == y && q == x)) return k;
        }
        throw new InvalidOperationException("Edge not in triangle.");
    }

    private bool Crosses(int a, int b, int p, int q) =>
        Orient(a, b, p) * Orient(a, b, q) < 0 && Orient(p, q, a) * Orient(p, q, b) < 0;

    // Flips away every edge that crosses a-b, then flips the new edges back to Delaunay.
    private void Recover(int a, int b, List<(int, int)> crossed)
    {
        var queue = new Queue<(int, int)>(crossed);
        var made = new List<(int, int)>();
        int guard = 0, limit = 50 * (crossed.Count + 1) * (crossed.Count + 1) + 1000;
        while (queue.Count > 0)
        {
            if (++guard > limit) throw new InvalidOperationException("Constraint edge could not be recovered.");
            var (x, y) = queue.Dequeue();
            if (!FindEdge(x, y, out int t, out int k)) continue;
            int u = _tn[3 * t + k];
            int p = _tv[3 * t + k], q = _tv[3 * u + (IndexIn(u, _tv[3 * t + (k + 2) % 3]) + 2) % 3];
            int bb = _tv[3 * t + (k + 1) % 3], cc = _tv[3 * t + (k + 2) % 3];
            if (Orient(p, bb, q) > 0 && Orient(p, q, cc) > 0)
            {
                Flip(t, k);
                if (Crosses(a, b, p, q)) queue.Enqueue((p, q)); else made.Add((p, q));
            }
            else queue.Enqueue((x, y));
        }
        _fixed.Add(Key(a, b));
        bool changed = true;
        for (int pass = 0; changed && pass < 100; pass++)
        {
            changed = false;
            for (int i = 0; i < made.Count; i++)
            {
                var (x, y) = made[i];
                if (IsFixed(x, y) || !FindEdge(x, y, out int t, out int k)) continue;
                int u = _tn[3 * t + k];
                int p = _tv[3 * t + k], bb = _tv[3 * t + (k + 1) % 3], cc = _tv[3 * t + (k + 2) % 3];
                int q = _tv[3 * u + (IndexIn(u, cc) + 2) % 3];
                if (InCircle(p, bb, cc, q) > 0 && Orient(p, bb, q) > 0 && Orient(p, q, cc) > 0)
                {
                    Flip(t, k);
                    made[i] = (p, q);
                    changed = true;
                }
            }
        }
    }
}
