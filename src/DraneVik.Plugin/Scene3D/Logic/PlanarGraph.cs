/*
 * Builds a half-edge planar graph from tessellated wall paths and reads floor regions, open wall
 * ends and ray hits from it. The constructor shifts every point to a local origin and cleans each
 * path. It then lets SnapEnds merge nearby open ends, cuts the paths into raw segments, pulls lone
 * ends onto nearby walls, splits crossings, and merges equal nodes and duplicate edges. Faces
 * prunes dead-end stubs and calls Trace, which walks half-edges into rings with signed areas;
 * BuildFaces turns the positive rings into PlanarFace results. HoleCuts reads the face ids Trace
 * leaves, so Faces must run before it, and DanglingEnds counts only live edges, so it sees the
 * pruned graph when called after Faces.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Half-edge planar graph over the sketched walls, so the floors are CUT by the walls:
    /// each bounded face of the graph is one floor region.
    /// </summary>
    internal sealed class PlanarGraph
    {
        // Node-identity snap. Points within this distance are the same vertex.
        internal const double NodeEps = 1e-05;

        /// <summary>
        /// All public outputs add this corner back; keeping stored values near zero gives doubles a
        /// finer absolute resolution, which the fixed NodeEps tolerance and the grid cells rely on.
        /// </summary>
        private readonly double _ox, _oy;                      // graph-local origin (all coordinates stored relative to it)

        /// <summary>
        /// Node ids of each final edge's two ends; half-edge 2i runs from _ea[i] to _eb[i] and 2i+1
        /// runs back, so h &gt;&gt; 1 is the edge and h ^ 1 the twin.
        /// </summary>
        private readonly int[] _ea, _eb;                       // half-edge pair 2i / 2i+1 = the two directions of edge i
        /// <summary>
        /// When several walls share one edge, this holds the wall of the lowest kind and the others
        /// go to _alsoSrc.
        /// </summary>
        private readonly int[] _esrc;                          // edge to a source wall id, -1 = none
        /// <summary>
        /// Kind copied from GraphPath.Kind: DanglingEnds reports only kind 0, and BuildFaces counts
        /// every kind above 2 as 2.
        /// </summary>
        private readonly byte[] _ekind;
        /// <summary>
        /// Cleared by Prune and by the same-face drop in Faces; dead edges stay in the arrays, and
        /// every walk checks this flag.
        /// </summary>
        private readonly bool[] _alive;

        /// <summary>
        /// Lists dead edges too; FirstAlive filters them out.
        /// </summary>
        private readonly List<int>[] _adj;                     // edges touching each node

        /// <summary>
        /// Raw segments in local coordinates, indexed like the segment grid: step 3 moves their
        /// ends, step 4 splits them, and CastRay tests against them instead of the final edges.
        /// </summary>
        private readonly double[] _sax, _say, _sbx, _sby;
        /// <summary>
        /// Kind per raw segment, used to keep lone ends from being pulled onto kind-2 segments.
        /// </summary>
        private readonly byte[] _skind;

        /// <summary>
        /// Index over the raw segments, filled by the constructor and queried by box or by segment.
        /// </summary>
        private readonly SegGrid _segGrid;
        /// <summary>
        /// Kept so HoleCuts can build its own index over the final edges at the same cell size.
        /// </summary>
        private readonly double _cell;
        public int NodeCount => _nodes.Count;
        public int EdgeCount => _ea.Length;
        /// <summary>
        /// Scans every edge on each call.
        /// </summary>
        public int AliveEdgeCount => _alive.Count(a => a);

        /// <summary>
        /// Node positions in local coordinates; a node's id is its position in this list.
        /// </summary>
        private readonly List<(double X, double Y)> _nodes = new();
        private readonly Dictionary<int, List<int>> _alsoSrc = new();  // edge > other wall ids that also use it
        /// <summary>
        /// Filled by Trace and empty until Faces runs; half-edges of dead edges hold -1.
        /// </summary>
        private int[] _faceOf = Array.Empty<int>();                // half-edge > face id
        private readonly List<List<int>> _faceHalf = new();            // face id > its boundary half-edges
        /// <summary>
        /// Trace keeps each face on the left of its half-edges, so bounded faces come out positive
        /// and the outer boundary comes out negative.
        /// </summary>
        private readonly List<double> _faceArea = new();               // signed, positive for anticlockwise rings

        /// <summary> Builds from tessellated paths. <paramref name="snap"/> is the wall snap:
        /// open path endpoints that meet within it become one node, and lone endpoints are pulled
        /// onto a nearby wall. A snap of 0 keeps the input exact.</summary>
        public PlanarGraph(IReadOnlyList<GraphPath> paths, double snap)
        {
            // Negative, zero, NaN and infinite snaps all become 0 (NaN fails the > 0 test), which
            // turns off both SnapEnds and the lone-end pull.
            snap = snap > 0 && !double.IsInfinity(snap) ? snap : 0;

            // Graph-local origin at the lower-left of all finite points.
            var ox = double.MaxValue;
            var oy = double.MaxValue;
            foreach (var gp in paths)
                foreach (var p in gp.Pts)
                    if (Finite(p.X, p.Y))
                    {
                        if (p.X < ox) ox = p.X;
                        if (p.Y < oy) oy = p.Y;
                    }
            // When no finite point exists, the MaxValue sentinel would remain, so the origin
            // becomes (0, 0) instead.
            if (ox == double.MaxValue) ox = oy = 0;
            _ox = ox;
            _oy = oy;

            // ---- 1: de-duplicate consecutive coincident points; drop paths too short to form a segment. ----
            var pts = new List<List<(double X, double Y)>>();
            var meta = new List<GraphPath>();
            foreach (var gp in paths)
            {
                var clean = new List<(double X, double Y)>(gp.Pts.Count);
                foreach (var p0 in gp.Pts)
                {
                    if (!Finite(p0.X, p0.Y)) continue;
                    var p = (p0.X - ox, p0.Y - oy);
                    // Consecutive points within NodeEps on both axes collapse to the first one;
                    // for example (0,0), (0.000004,0), (1,0) keeps two points.
                    if (clean.Count == 0 || !Same(clean[clean.Count - 1], p))
                        clean.Add(p);
                }
                // For a closed ring whose last point repeats its first, every trailing copy is
                // removed, because the segment loop closes the ring through index (i + 1) % n.
                if (gp.Closed)
                    while (clean.Count >= 2 && Same(clean[0], clean[clean.Count - 1]))
                        clean.RemoveAt(clean.Count - 1);          // the closing duplicate: the ring re-forms it
                // An open path needs two distinct points and a closed path three; shorter ones are
                // dropped, so path indices from here on refer to pts and meta, not to the input
                // list.
                if (clean.Count < (gp.Closed ? 3 : 2))
                    continue;
                pts.Add(clean);
                meta.Add(gp);
            }

            // Endpoint snap; flags the open ends that joined no cluster.
            var lonelyA = new bool[pts.Count];
            var lonelyB = new bool[pts.Count];
            // With no snap, no end is flagged lonely, so step 3 does nothing either.
            if (snap > 0)
                SnapEnds(pts, meta, snap, lonelyA, lonelyB);

            // ---- 2: turn each path into segments. ----
            var nx = new List<double>();
            var ny = new List<double>();
            var tx = new List<double>();
            var ty = new List<double>();
            var src = new List<int>();
            var knd = new List<byte>();
            var idxP = new List<int>();
            var idxInit = new List<int>();
            var first = new int[pts.Count];      // per path > index of its first segment
            var last = new int[pts.Count];       // per path > index of its last segment

            // Total length and the largest local X and Y only size the grid cell; starting at 0
            // works because local coordinates are not negative.
            var totalLen = 0.0;
            var bigX = 0.0;
            var bigY = 0.0;
            for (var pi = 0; pi < pts.Count; pi++)
            {
                first[pi] = -1;
                last[pi] = -1;
                var pnts = pts[pi];
                var n = pnts.Count;
                // A closed path yields n segments, the last wrapping back to point 0; an open path
                // yields n - 1.
                var lim = meta[pi].Closed ? n : n - 1;
                for (var i = 0; i < lim; i++)
                {
                    var a = pnts[i];
                    var b = pnts[(i + 1) % n];
                    if (Same(a, b)) continue;            // a zero length blip
                    // first and last stay -1 when every piece of a path was a blip, and step 3
                    // then skips that path's ends.
                    if (first[pi] < 0) first[pi] = nx.Count;
                    last[pi] = nx.Count;
                    nx.Add(a.X);
                    ny.Add(a.Y);
                    tx.Add(b.X);
                    ty.Add(b.Y);
                    // The source, kind, path index and point index are kept per segment, so step 3
                    // can tell a segment's own neighbours from other walls.
                    src.Add(meta[pi].Src);
                    knd.Add(meta[pi].Kind);
                    idxP.Add(pi);
                    idxInit.Add(i);
                    totalLen += PlanarGraph.Dist(a.X, a.Y, b.X, b.Y);
                    if (a.X > bigX) bigX = a.X;
                    if (b.X > bigX) bigX = b.X;
                    if (a.Y > bigY) bigY = a.Y;
                    if (b.Y > bigY) bigY = b.Y;
                }
            }

            var edgeCount = nx.Count;
            _sax = nx.ToArray();
            _say = ny.ToArray();
            _sbx = tx.ToArray();
            _sby = ty.ToArray();
            _skind = knd.ToArray();

            // Grid cell for the segment index: at least 4*snap.
            var ideal = edgeCount > 0 ? totalLen / edgeCount : 1.0;
            ideal = Math.Max(ideal, 4 * snap);
            ideal = Math.Max(ideal, Math.Max(bigX, bigY) / 2048.0);   // at most ~2048 cells across
            ideal = Math.Max(ideal, 0.01);
            _cell = ideal;

            var searchR = snap + 1e-06;
            _segGrid = new SegGrid(ideal, edgeCount);
            for (var i = 0; i < edgeCount; i++)
                _segGrid.Add(i, _sax[i], _say[i], _sbx[i], _sby[i], searchR);

            var candidates = new List<int>();

            // ---- 3: pull lone endpoints onto the nearest other wall within the snap. ----
            if (snap > 0)
            {
                for (var pi = 0; pi < pts.Count; pi++)
                {
                    for (var end = 0; end < 2; end++)
                    {
                        // Only ends flagged by SnapEnds are pulled; an end that joined a cluster
                        // already sits on another path's end.
                        if (!(end == 0 ? lonelyA[pi] : lonelyB[pi])) continue;
                        // A path starts at the a end of its first segment and ends at the b end of
                        // its last segment.
                        var ei = end == 0 ? first[pi] : last[pi];
                        if (ei < 0) continue;
                        var sx = end == 0 ? _sax[ei] : _sbx[ei];
                        var sy = end == 0 ? _say[ei] : _sby[ei];
                        _segGrid.Query(sx - snap, sy - snap, sx + snap, sy + snap, candidates);
                        // Starting bestD at snap limits hits to a distance of snap or less, and
                        // the <= test lets a later candidate at an equal distance win.
                        var bestD = snap;
                        var qx0 = 0.0;
                        var qy0 = 0.0;
                        var hit = false;
                        foreach (var j in candidates)
                        {
                            // A segment is never pulled onto itself or onto a kind-2 segment.
                            if (j == ei || _skind[j] == 2) continue;
                            if (idxP[j] == pi && Math.Abs(idxInit[j] - idxInit[ei]) <= 1) continue;   // neighbouring pieces share their vertex exactly
                            // Foot clamps to the segment, so a point past an end projects onto
                            // that end; for example, end (5,1) against segment (0,0)-(10,0) gives
                            // (5,0) at distance 1.
                            var (qx, qy) = PlanarGraph.Foot(sx, sy, _sax[j], _say[j], _sbx[j], _sby[j]);
                            var d = PlanarGraph.Dist(sx, sy, qx, qy);
                            if (d <= bestD) { bestD = d; qx0 = qx; qy0 = qy; hit = true; }
                        }
                        // An end that already lies within 0.000005 of a wall is left where it is.
                        if (!hit || bestD <= 0.000005) continue;
                        // Only the raw segment's end moves, not the path lists, so the new point
                        // reaches the graph through steps 4 and 5, where it can split the target
                        // wall.
                        if (end == 0) { _sax[ei] = qx0; _say[ei] = qy0; }
                        else { _sbx[ei] = qx0; _sby[ei] = qy0; }
                    }
                }
            }

            // ---- 4: split segments where they cross or touch each other. ----
            var punch = new List<(double, double, double)>[edgeCount];
            for (var i = 0; i < edgeCount; i++)
            {
                _segGrid.QuerySegment(_sax[i], _say[i], _sbx[i], _sby[i], 1e-06, candidates);
                // The box is widened by 1e-06 so that segments which only touch are not rejected
                // by the box test below.
                var minX = Math.Min(_sax[i], _sbx[i]) - 1e-06;
                var maxX = Math.Max(_sax[i], _sbx[i]) + 1e-06;
                var minY = Math.Min(_say[i], _sby[i]) - 1e-06;
                var maxY = Math.Max(_say[i], _sby[i]) + 1e-06;
                foreach (var j in candidates)
                {
                    if (j <= i) continue;                // each pair once
                    var u0 = _sax[j];
                    var v0 = _say[j];
                    var u1 = _sbx[j];
                    var v1 = _sby[j];
                    // reject by bounding box before the clip.
                    if (Math.Max(u0, u1) < minX || Math.Min(u0, u1) > maxX ||
                        Math.Max(v0, v1) < minY || Math.Min(v0, v1) > maxY) continue;
                    // Each hit is a pair of parameters, t along segment i and u along segment j,
                    // and the loop handles any number of hits.
                    foreach (var (t, u) in RegionClip.Intersect(_sax[i], _say[i], _sbx[i], _sby[i], u0, v0, u1, v1))
                    {
                        // an endpoint of either segment wins over the interpolated point.
                        (double X, double Y) ipt = u <= 0 ? (u0, v0)
                            : u >= 1 ? (u1, v1)
                            : t <= 0 ? (_sax[i], _say[i])
                            : t >= 1 ? (_sbx[i], _sby[i])
                            : (_sax[i] + t * (_sbx[i] - _sax[i]), _say[i] + t * (_sby[i] - _say[i]));
                        // Only strictly interior parameters split a segment, since a hit at 0 or 1
                        // is already an end; where segment j ends on segment i, only i gets a
                        // split, placed at j's exact end point.
                        if (t > 0 && t < 1) (punch[i] ??= new()).Add((t, ipt.X, ipt.Y));
                        if (u > 0 && u < 1) (punch[j] ??= new()).Add((u, ipt.X, ipt.Y));
                    }
                }
            }

            // ---- 5: share nodes and build de-duplicated edges. ----
            var nodesSet = new NodeSet(PlanarGraph.NodeEps);
            // Maps an unordered pair of node ids to an edge index, so a wall drawn twice, or two
            // walls lying between the same nodes, yields one edge.
            var segDup = new Dictionary<long, int>();
            var ea0 = new List<int>();
            var eb0 = new List<int>();
            var src0 = new List<int>();
            var kind0 = new List<byte>();
            for (var i = 0; i < edgeCount; i++)
            {
                // The segment's ends and split points, ordered along it.
                List<(double, double, double)> ends = new() { (0.0, _sax[i], _say[i]) };
                if (punch[i] != null) ends.AddRange(punch[i]);
                ends.Add((1.0, _sbx[i], _sby[i]));
                // Sorting by parameter puts split points in order along the segment; the ends
                // carry 0 and 1, so they sort first and last.
                if (ends.Count > 2) ends.Sort((p, q) => p.Item1.CompareTo(q.Item1));

                var idPrev = -1;
                for (var k = 0; k < ends.Count; k++)
                {
                    var px = ends[k].Item2;
                    var py = ends[k].Item3;
                    // NodeSet returns an id for the point; an id not yet in _nodes is new, and
                    // appending the point keeps ids equal to list positions.
                    var idCur = nodesSet.Get(px, py, 0);
                    if (idCur >= _nodes.Count) _nodes.Add((px, py));
                    // When two consecutive points resolve to the same node, no edge is made, so
                    // zero-length pieces vanish.
                    if (idPrev >= 0 && idCur != idPrev)
                    {
                        var lo = Math.Min(idPrev, idCur);
                        var hi = Math.Max(idPrev, idCur);
                        // Same packing as Key, lo in the high 32 bits and hi in the low bits, so
                        // nodes 3 and 7 give 3·2^32 + 7 in either order.
                        var key = ((long)lo << 32) | (uint)hi;
                        if (segDup.TryGetValue(key, out var keep))
                        {
                            // Extra sources are recorded only for real walls (src >= 0) that
                            // differ from the edge's current source, without duplicates.
                            if (src[i] >= 0 && src[i] != src0[keep])
                            {
                                if (!_alsoSrc.TryGetValue(keep, out var additional))
                                    _alsoSrc[keep] = additional = new List<int>();
                                var extra = knd[i] < kind0[keep] && src0[keep] >= 0 ? src0[keep] : src[i];
                                if (!additional.Contains(extra)) additional.Add(extra);
                            }
                            // a shared edge keeps the lowest kind and that wall as its source.
                            if (knd[i] < kind0[keep]) { kind0[keep] = knd[i]; src0[keep] = src[i]; }
                        }
                        else
                        {
                            segDup[key] = ea0.Count;
                            ea0.Add(idPrev);
                            eb0.Add(idCur);
                            src0.Add(src[i]);
                            kind0.Add(knd[i]);
                        }
                    }
                    idPrev = idCur;
                }
            }

            // edge i = half 2i (a to b), half 2i+1 (b to a); Trace sorts them by angle.
            _ea = ea0.ToArray();
            _eb = eb0.ToArray();
            _esrc = src0.ToArray();
            _ekind = kind0.ToArray();
            _alive = new bool[_ea.Length];
            // Every final edge starts alive; Prune and Faces clear the flags later.
            for (var i = 0; i < _alive.Length; i++) _alive[i] = true;
            _adj = new List<int>[_nodes.Count];
            for (var v = 0; v < _adj.Length; v++) _adj[v] = new List<int>();
            // Step 5 only adds edges between different nodes, so each edge is listed exactly once
            // at each of its two nodes.
            for (var e = 0; e < _ea.Length; e++)
            {
                _adj[_ea[e]].Add(e);
                _adj[_eb[e]].Add(e);
            }
        }

        // ---------------- wall end snap ----------------

        /// <summary>
        /// Finds the ends of open paths within <paramref name="snap"/> of each other and moves each
        /// such cluster onto ONE point at its centroid. Ends that joined no cluster are flagged in
        /// <paramref name="lonelyA"/> (start) / <paramref name="lonelyB"/> (end).
        /// </summary>
        private static void SnapEnds(List<List<(double X, double Y)>> pts, List<GraphPath> meta, double snap,
            bool[] lonelyA, bool[] lonelyB)
        {
            // Each open path with SnapEnds set adds its start and then its end as candidates;
            // closed paths never take part.
            var cand = new List<(int Path, bool End)>();
            for (var k = 0; k < pts.Count; k++)
            {
                if (meta[k].Closed || !meta[k].SnapEnds) continue;
                cand.Add((k, false));
                cand.Add((k, true));
            }
            var n = cand.Count;
            if (n == 0) return;

            var ox1 = new double[n];
            var oy1 = new double[n];
            var parent = new int[n];
            // Union-find with path halving; the unions below always hang the larger root under the
            // smaller one, so a cluster's root is its lowest candidate index.
            int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }

            // A cell is at least snap wide, so two ends within snap lie in the same cell or
            // neighbouring cells, and the 3×3 scan below covers them; for a snap under 0.01 the
            // cell is 0.01, still wider than snap.
            var eps = Math.Max(snap, 0.01);                   // hash cell size
            var buckets = new Dictionary<long, List<int>>();
            for (var i = 0; i < n; i++)
            {
                var pl = pts[cand[i].Path];
                (ox1[i], oy1[i]) = cand[i].End ? pl[pl.Count - 1] : pl[0];
                parent[i] = i;
                // Floor instead of truncation keeps cells below zero correctly aligned; Key packs
                // the two cell indices into one dictionary key.
                var k = Key((int)Math.Floor(ox1[i] / eps), (int)Math.Floor(oy1[i] / eps));
                if (!buckets.TryGetValue(k, out var lst)) buckets[k] = lst = new();
                lst.Add(i);
            }

            var r2 = snap * snap;
            for (var i = 0; i < n; i++)
            {
                var ai = (int)Math.Floor(ox1[i] / eps);
                var aj = (int)Math.Floor(oy1[i] / eps);
                for (var di = -1; di <= 1; di++)
                    for (var dj = -1; dj <= 1; dj++)
                    {
                        if (!buckets.TryGetValue(Key(ai + di, aj + dj), out var lst)) continue;
                        foreach (var gp in lst)
                        {
                            // Each pair is tested once, from its lower index.
                            if (gp <= i) continue;
                            var dx = ox1[gp] - ox1[i];
                            var dy = oy1[gp] - oy1[i];
                            // The distance is compared squared: with snap 0.5, ends 0.3 apart in x
                            // and 0.4 apart in y give 0.25, which is not above 0.25, so they join.
                            if (dx * dx + dy * dy > r2) continue;
                            var x = Find(i);
                            var y2 = Find(gp);
                            if (x == y2) continue;
                            // Clusters chain: if A-B and B-C are within snap, all three merge even
                            // when A and C are farther apart.
                            parent[Math.Max(x, y2)] = Math.Min(x, y2);
                        }
                    }
            }

            // Sums and counts are gathered at each cluster's root index.
            var sumX = new double[n];
            var sumY = new double[n];
            var members = new int[n];
            for (var i = 0; i < n; i++)
            {
                var rt = Find(i);
                sumX[rt] += ox1[i];
                sumY[rt] += oy1[i];
                members[rt]++;
            }
            for (var i = 0; i < n; i++)
            {
                var rt = Find(i);
                var (pi, end) = cand[i];
                // An end in a cluster of one keeps its position and is flagged lonely for the
                // constructor's pull onto walls.
                if (members[rt] < 2)
                {
                    if (end) lonelyB[pi] = true;
                    else lonelyA[pi] = true;
                    continue;
                }
                // Every member moves to the cluster mean; for example, ends at (0,0) and (0.2,0)
                // both become (0.1,0).
                var cxy = (sumX[rt] / members[rt], sumY[rt] / members[rt]);
                var pl = pts[pi];
                if (end) pl[pl.Count - 1] = cxy;
                else pl[0] = cxy;
            }
        }

        // ------------------------------------------------------------ dangling ends

        /// <summary>
        /// Open wall ends (degree-1 nodes on kind-0 edges), each with the direction it points,
        /// measured from a node up to <paramref name="walk"/> back along the wall.
        /// </summary>
        public List<DanglingEnd> DanglingEnds(double walk)
        {
            // Degrees count live edges only, so after Faces has pruned the stubs, their ends are
            // no longer degree 1.
            var degree = Degrees();
            var result = new List<DanglingEnd>();
            for (var v = 0; v < _nodes.Count; v++)
            {
                if (degree[v] != 1) continue;
                var edge = FirstAlive(v, -1);
                // Only ends whose single live edge has kind 0 count.
                if (edge < 0 || _ekind[edge] != 0) continue;
                var prev = edge;
                var far = Other(edge, v);
                var len = EdgeLength(edge);
                var guard = 0;
                // The walk goes back through degree-2 nodes until it covers at least walk, reaches
                // a junction or another end, or returns to v, and guard caps it; with walk 1 and
                // pieces of 0.4, it stops after three pieces, 1.2 back.
                while (len < walk && degree[far] == 2 && far != v && guard++ < 100000)
                {
                    // Skipping the edge just walked means that at a degree-2 node this returns the
                    // other edge.
                    var next = FirstAlive(far, prev);
                    if (next < 0) break;
                    len += EdgeLength(next);
                    prev = next;
                    far = Other(next, far);
                }
                // The direction runs from the far node to v, the way the wall points out of its
                // open end; a zero-length result is skipped.
                var dx = _nodes[v].X - _nodes[far].X;
                var dy = _nodes[v].Y - _nodes[far].Y;
                var dl = Math.Sqrt(dx * dx + dy * dy);
                if (dl <= 1e-09) continue;
                // The reported source is that of the end's own edge, not of edges further along
                // the walk.
                result.Add(new DanglingEnd(v, _nodes[v].X + _ox, _nodes[v].Y + _oy, dx / dl, dy / dl, _esrc[edge]));
            }
            return result;
        }

        /// <summary>
        /// Casts a ray from (x, y) along (dx, dy) up to <paramref name="maxLen"/> and returns the
        /// first wall segment hit, in drawing coordinates.
        /// </summary>
        public bool CastRay(double x, double y, double dx, double dy, double maxLen, out double hx, out double hy)
        {
            // The ray is clipped to length maxLen and tested against the raw segments, which
            // pruning never changes, so walls that Faces removed still stop it.
            hx = hy = 0;
            var sx = x - _ox;
            var sy = y - _oy;
            var ex = sx + dx * maxLen;
            var ey = sy + dy * maxLen;
            var cand = new List<int>();
            _segGrid.QuerySegment(sx, sy, ex, ey, 1e-06, cand);
            var best = double.MaxValue;
            foreach (var i in cand)
                foreach (var (t, _) in RegionClip.Intersect(sx, sy, ex, ey, _sax[i], _say[i], _sbx[i], _sby[i]))
                {
                    // t is a fraction of the clipped ray, so with a unit (dx, dy), t * maxLen is
                    // the distance, and hits within 1e-06 of the start, such as the wall a ray is
                    // cast from, are skipped.
                    if (t * maxLen <= 1e-06) continue;   // ignore hits at the ray origin
                    if (t < best) best = t;
                }
            if (best == double.MaxValue) return false;
            // The smallest t among all hits gives the point, shifted back to drawing coordinates.
            hx = sx + best * (ex - sx) + _ox;
            hy = sy + best * (ey - sy) + _oy;
            return true;
        }

        // ------------------------------------------------------------ faces

        /// <summary>
        /// Prunes pendant stubs, traces faces, drops edges with the same face on both sides and
        /// repeats (up to 8 passes). Returns the bounded faces; <paramref name="dangles"/> is the
        /// number of pendant nodes found by the first prune.
        /// </summary>
        public List<PlanarFace> Faces(out int dangles)
        {
            // dangles comes from this first Prune only: the number of degree-1 nodes before any
            // pruning.
            dangles = Prune();
            for (var pass = 0; pass < 8; pass++)
            {
                // Each pass traces the live edges again from scratch.
                Trace();
                var dropped = false;
                for (var e = 0; e < _ea.Length; e++)
                    if (_alive[e] && _faceOf[2 * e] == _faceOf[2 * e + 1]) { _alive[e] = false; dropped = true; }
                if (!dropped) break;
                // Dropping such edges can leave new pendant chains, which this prune removes
                // before the next trace; after eight passes the last trace stands as it is.
                Prune();
            }
            // Built from the face rings of the last Trace.
            return BuildFaces();
        }

        /// <summary>
        /// For each connected body that lies inside a bounded face, horizontal cut lines from its
        /// leftmost and rightmost vertex to the nearest edge on that side.
        /// </summary>
        public List<GraphPath> HoleCuts()
        {
            var cuts = new List<GraphPath>();
            var nn = _nodes.Count;
            // Union-find over the live edges groups nodes into connected bodies; nodes with no
            // live edge stay alone and are skipped by the degree test below.
            var parent = new int[nn];
            for (var i = 0; i < nn; i++) parent[i] = i;
            int Find(int a) { while (parent[a] != a) { parent[a] = parent[parent[a]]; a = parent[a]; } return a; }
            int active = 0;
            for (var e = 0; e < _ea.Length; e++)
            {
                if (!_alive[e]) continue;
                active++;
                var x = Find(_ea[e]);
                var y = Find(_eb[e]);
                if (x != y) parent[Math.Max(x, y)] = Math.Min(x, y);
            }
            if (active == 0) return cuts;

            var bestLeft = new Dictionary<int, int>();   // per body, the leftmost / lowest vertex
            var bestRight = new Dictionary<int, int>();  // per body, the rightmost / highest vertex
            var degreeB = Degrees();
            for (var v = 0; v < nn; v++)
            {
                if (degreeB[v] == 0) continue;
                var root = Find(v);
                // Before compares X first and then Y, so the left vertex has the lowest X, ties
                // going to the lower Y, and the right vertex is the reverse.
                if (!bestLeft.TryGetValue(root, out var l) || Before(v, l)) bestLeft[root] = v;
                if (!bestRight.TryGetValue(root, out var w) || Before(w, v)) bestRight[root] = v;
            }
            if (bestLeft.Count <= 1) return cuts;        // a single body has no holes

            // A fresh index over the live final edges, because the constructor's index holds the
            // raw segments rather than the split and pruned graph.
            var grid = new SegGrid(_cell, _ea.Length);
            for (var e = 0; e < _ea.Length; e++)
                if (_alive[e])
                    grid.Add(e, _nodes[_ea[e]].X, _nodes[_ea[e]].Y, _nodes[_eb[e]].X, _nodes[_eb[e]].Y, 1e-06);

            foreach (var kv in bestLeft)
            {
                var left = _nodes[kv.Value];
                // Nothing lies left of the outermost body's leftmost vertex, so that body gets no
                // cut.
                if (!HorizontalRay(grid, left.X, left.Y, -1, out var ei, out var hx)) continue;
                var a = _nodes[_ea[ei]];
                var b = _nodes[_eb[ei]];
                // The cross product is positive when the vertex lies left of a→b, where the face
                // of half-edge 2ei lies, so the chosen half-edge's face is the one that contains
                // the vertex.
                var half = (b.X - a.X) * (left.Y - a.Y) - (b.Y - a.Y) * (left.X - a.X) > 0 ? 2 * ei : 2 * ei + 1;
                var fSurface = _faceOf[half];
                // Only bodies found inside a bounded face, one with positive area, are cut.
                if (fSurface < 0 || _faceArea[fSurface] <= 0) continue;
                // The cut is a horizontal two-point line from the vertex to the hit, in drawing
                // coordinates.
                cuts.Add(new GraphPath(new[] { (left.X + _ox, left.Y + _oy), (hx + _ox, left.Y + _oy) }, false, -1, 2, false));

                var right = _nodes[bestRight[kv.Key]];
                // A right cut is made only for a body that received a left cut, using a ray to the
                // right from its rightmost vertex.
                if (HorizontalRay(grid, right.X, right.Y, +1, out _, out hx))
                    cuts.Add(new GraphPath(new[] { (right.X + _ox, right.Y + _oy), (hx + _ox, right.Y + _oy) }, false, -1, 2, false));
            }
            return cuts;
        }

        private static bool Before(int a, int b, List<(double X, double Y)> n)
            => n[a].X < n[b].X || (n[a].X == n[b].X && n[a].Y < n[b].Y);

        private bool Before(int a, int b) => Before(a, b, _nodes);

        /// <summary>
        /// Walks grid columns from x in direction dir along the row that holds y, and returns the
        /// nearest edge crossing the line at y more than 1e-06 away.
        /// </summary>
        private bool HorizontalRay(SegGrid grid, double x, double y, int dir, out int edge, out double hx)
        {
            edge = -1;
            hx = 0;
            var best = double.MaxValue;
            var row = grid.Col(y);
            for (var col = grid.Col(x); col >= grid.MinI && col <= grid.MaxI; col += dir)
            {
                var cell = grid.Cell(col, row);
                if (cell != null)
                    foreach (var e in cell)
                    {
                        var (ax, ay) = _nodes[_ea[e]];
                        var (bx, by) = _nodes[_eb[e]];
                        // Edges wholly above or below y, and horizontal edges, are skipped; an
                        // edge with one end exactly at y passes.
                        if ((ay - y) * (by - y) > 0 || Math.Abs(by - ay) < 1e-12) continue;
                        // k places the crossing along the edge: edge (0,0)-(4,4) at y = 1 gives k
                        // = 0.25 and px = 1.
                        var k = (y - ay) / (by - ay);
                        var px = ax + k * (bx - ax);
                        var off = (px - x) * dir;
                        // off is the distance along the ray's direction, so hits behind the start
                        // or at it are rejected.
                        if (off <= 1e-06 || off >= best) continue;
                        best = off;
                        edge = e;
                        hx = px;
                    }
                if (edge >= 0)
                {
                    // stop once the hit lies within this column; otherwise a nearer one may be in the next.
                    var boundary = dir < 0 ? col * grid.CellSize : (col + 1) * grid.CellSize;
                    // Example with cell size 2, dir +1 and column 3: a hit at 7.5 is within 8 and
                    // ends the walk, while a hit at 9 could still lose to an edge in column 4.
                    if (dir < 0 ? hx >= boundary : hx <= boundary) break;
                }
            }
            return edge >= 0;
        }

        // ------------------------------------------------------------ pruning

        private int[] Degrees()
        {
            // Dead edges add nothing, so a node whose edges are all dead has degree 0.
            var degree = new int[_nodes.Count];
            for (var e = 0; e < _ea.Length; e++)
            {
                if (!_alive[e]) continue;
                degree[_ea[e]]++;
                degree[_eb[e]]++;
            }
            return degree;
        }

        // Removes pendant edges repeatedly, so whole trees of dead ends go; returns the number of
        // pendant nodes at the start.
        private int Prune()
        {
            var degree = Degrees();
            var queue = new Queue<int>();
            for (var v = 0; v < degree.Length; v++)
                if (degree[v] == 1) queue.Enqueue(v);
            var pruned = queue.Count;
            while (queue.Count > 0)
            {
                var v = queue.Dequeue();
                // Two degree-1 nodes joined by one edge are both queued, and removing the edge
                // from the first leaves the second at 0, so stale entries are skipped.
                if (degree[v] != 1) continue;
                var edge = FirstAlive(v, -1);
                if (edge < 0) continue;
                _alive[edge] = false;
                var other = Other(edge, v);
                degree[v]--;
                degree[other]--;
                // A neighbour left with one edge is queued too, so whole trees of dead ends go,
                // while nodes on cycles keep degree 2 or more.
                if (degree[other] == 1) queue.Enqueue(other);
            }
            return pruned;
        }

        // ------------------------------------------------------------ trace

        private void Trace()
        {
            // Arrays are sized for all edges, dead ones included, so half-edge ids stay 2e and
            // 2e+1.
            var half = 2 * _ea.Length;
            var angle = new double[half];
            var posAt = new int[half];
            var byNode = new List<int>[_nodes.Count];
            for (var e = 0; e < _ea.Length; e++)
            {
                if (!_alive[e]) continue;
                var (ax, ay) = _nodes[_ea[e]];
                var (bx, by) = _nodes[_eb[e]];
                // Atan2 gives each direction as an angle in (-π, π], so sorting orders the
                // outgoing half-edges anticlockwise around their node.
                angle[2 * e] = Math.Atan2(by - ay, bx - ax);
                angle[2 * e + 1] = Math.Atan2(ay - by, ax - bx);
                (byNode[_ea[e]] ??= new()).Add(2 * e);
                (byNode[_eb[e]] ??= new()).Add(2 * e + 1);
            }
            foreach (var lst in byNode)
            {
                if (lst == null) continue;
                if (lst.Count > 1) lst.Sort((p, q) => angle[p].CompareTo(angle[q]));   // outgoing half-edges by angle
                // posAt lets the walk find a half-edge's slot at its origin node without
                // searching.
                for (var i = 0; i < lst.Count; i++) posAt[lst[i]] = i;
            }

            _faceOf = new int[half];
            for (var h = 0; h < half; h++) _faceOf[h] = -1;
            _faceHalf.Clear();
            _faceArea.Clear();
            for (var h = 0; h < half; h++)
            {
                // Each unvisited live half-edge starts a new face, so every live half-edge ends up
                // on exactly one ring.
                if (!_alive[h >> 1] || _faceOf[h] >= 0) continue;
                var f = _faceHalf.Count;
                var ring = new List<int>();
                var area = 0.0;
                var cur = h;
                var guard = 0;
                do
                {
                    _faceOf[cur] = f;
                    ring.Add(cur);
                    var (ox, oy) = _nodes[Org(cur)];
                    var (qx, qy) = _nodes[Dest(cur)];
                    // Shoelace term: the square (0,0), (1,0), (1,1), (0,1) traced anticlockwise
                    // sums to 2, which gives an area of 1.
                    area += ox * qy - qx * oy;                  // twice the signed area
                    var end = Dest(cur);
                    // Taking the half-edge just clockwise of the twin keeps the face on the left,
                    // so bounded faces run anticlockwise and come out positive, while the outer
                    // boundary runs clockwise and comes out negative.
                    var ring2 = byNode[end];
                    var pos = posAt[cur ^ 1];                   // position of the returning twin at the end node
                    // next half-edge: the one just before the twin in angle order.
                    cur = ring2[(pos - 1 + ring2.Count) % ring2.Count];
                } while (cur != h && ++guard <= half);
                _faceHalf.Add(ring);
                _faceArea.Add(area / 2);
            }
        }

        // ------------------------------------------------------------ faces out

        private List<PlanarFace> BuildFaces()
        {
            var faces = new List<PlanarFace>();
            for (var f = 0; f < _faceHalf.Count; f++)
            {
                // Area, perimeter and wall lengths below come from the full ring, before Simplify
                // drops any points.
                if (_faceArea[f] <= 1e-09) continue;      // the unbounded face and degenerate rings
                var ring = _faceHalf[f];
                var face = new PlanarFace { Area = _faceArea[f] };
                var per = 0.0;
                var bestLen = -1.0;
                var longest = ring[0];
                foreach (var he in ring)
                {
                    var e = he >> 1;
                    var len = EdgeLength(e);
                    per += len;
                    // Kinds above 2 are added into slot 2.
                    face.KindLength[Math.Min(_ekind[e], (byte)2)] += len;
                    if (_esrc[e] >= 0)
                    {
                        // Each wall's length share sums over its edges on the ring; walls reached
                        // only through _alsoSrc join Srcs without any length.
                        face.SrcLength[_esrc[e]] = (face.SrcLength.TryGetValue(_esrc[e], out var v5) ? v5 : 0) + len;
                        face.Srcs.Add(_esrc[e]);
                    }
                    if (_alsoSrc.TryGetValue(e, out var also))
                        foreach (var s in also) face.Srcs.Add(s);
                    // The strict > keeps the first of several equally long edges.
                    if (len > bestLen)
                    {
                        bestLen = len;
                        longest = he;
                    }
                }
                face.Perimeter = per;

                // Inside point: just left of the midpoint of the longest boundary edge.
                var (ox, oy) = _nodes[Org(longest)];
                var (qx, qy) = _nodes[Dest(longest)];
                // The inset is at most 0.01 and at most a quarter of face.Width.
                var inset = Math.Min(0.01, 0.25 * face.Width);
                var ux = (qx - ox) / bestLen;
                var uy = (qy - oy) / bestLen;
                // Example: longest edge (0,0)→(2,0) with an inset of 0.01 gives the inside point
                // (1, 0.01) before the shift back.
                face.InsideX = (ox + qx) / 2 - uy * inset + _ox;    // anticlockwise ring: the inside is left of the direction
                face.InsideY = (oy + qy) / 2 + ux * inset + _oy;

                var pts = new List<(double X, double Y)>(ring.Count);
                foreach (var he in ring) pts.Add(_nodes[Org(he)]);
                // Simplify works in local coordinates, and the result is shifted back one point at
                // a time.
                Simplify(pts);
                foreach (var (x, y) in pts) face.Ring.Add((x + _ox, y + _oy));
                // Rings left with fewer than three points are not returned.
                if (face.Ring.Count >= 3)
                    faces.Add(face);
            }
            return faces;
        }

        /// <summary>
        /// Drops collinear vertices that continue in the same direction, keeping at least three.
        /// </summary>
        internal static void Simplify(List<(double X, double Y)> ring)
        {
            var changed = true;
            // Sweeps repeat until one removes nothing, because a removal forms new triples that
            // may be collinear in turn.
            while (changed && ring.Count > 3)
            {
                changed = false;
                for (var i = 0; i < ring.Count && ring.Count > 3; i++)
                {
                    var prev = ring[(i - 1 + ring.Count) % ring.Count];
                    var cur = ring[i];
                    var next = ring[(i + 1) % ring.Count];
                    var ax = cur.X - prev.X;
                    var ay = cur.Y - prev.Y;
                    var bx = next.X - cur.X;
                    var by = next.Y - cur.Y;
                    var len = Dist(prev.X, prev.Y, next.X, next.Y);
                    // When prev and next coincide, cur is the tip of a spike that returns to the
                    // same point, and it is kept.
                    if (len <= 1e-12) continue;
                    // The cross product divided by the prev–next length is cur's distance from
                    // that chord; (0,0), (1,0.00000001), (2,0) gives 1e-8 and loses its middle
                    // point.
                    if (Math.Abs(ax * by - ay * bx) / len >= 1e-07) continue;
                    if (ax * bx + ay * by <= 0) continue;    // a fold back is kept
                    ring.RemoveAt(i);
                    // Stepping back means the same index is checked again, since it now holds the
                    // following point.
                    i--;
                    changed = true;
                }
            }
        }


        // ------------------------------------------------------------ helpers

        private int FirstAlive(int v, int except)
        {
            // Returns the first live edge in insertion order other than except, or -1 when there
            // is none.
            foreach (var e in _adj[v])
                if (_alive[e] && e != except)
                    return e;
            return -1;
        }

        /// <summary>
        /// Packs i into the high 32 bits and j's bits into the low ones; the uint cast keeps a
        /// negative j from spreading sign bits over i, so Key(-1, -1) and Key(0, -1) differ.
        /// </summary>
        internal static long Key(int i, int j) => ((long)i << 32) | (uint)j;

        private static bool Finite(double x, double y) => !double.IsNaN(x) && !double.IsNaN(y) && !double.IsInfinity(x) && !double.IsInfinity(y);

        /// <summary>
        /// The test is per axis, so points up to NodeEps apart in both x and y match, about
        /// 1.41·NodeEps along the diagonal.
        /// </summary>
        private static bool Same((double X, double Y) a, (double X, double Y) b)
            => Math.Abs(a.X - b.X) <= NodeEps && Math.Abs(a.Y - b.Y) <= NodeEps;

        private int Other(int e, int v) => _ea[e] == v ? _eb[e] : _ea[e];

        /// <summary>
        /// Even half-edges run from _ea to _eb and odd ones from _eb to _ea, so Org and Dest swap
        /// between a half-edge and its twin.
        /// </summary>
        private int Org(int h) => ((h & 1) != 0 ? _eb : _ea)[h >> 1];

        private int Dest(int h) => ((h & 1) != 0 ? _ea : _eb)[h >> 1];

        private double EdgeLength(int e) => Dist(_nodes[_ea[e]].X, _nodes[_ea[e]].Y, _nodes[_eb[e]].X, _nodes[_eb[e]].Y);

        internal static double Dist(double ax, double ay, double bx, double by)
            => Math.Sqrt((bx - ax) * (bx - ax) + (by - ay) * (by - ay));

        /// <summary> Closest point on segment a..b to p. </summary>
        private static (double X, double Y) Foot(double px, double py, double ax, double ay, double bx, double by)
        {
            var dx = bx - ax;
            var dy = by - ay;
            var len = dx * dx + dy * dy;
            // t is the projection parameter clamped to [0, 1]; a zero-length segment returns its
            // point a.
            var t = len > 0 ? ((px - ax) * dx + (py - ay) * dy) / len : 0;
            if (t < 0) t = 0; else if (t > 1) t = 1;
            return (ax + t * dx, ay + t * dy);
        }
    }
}
