// OpenPit haul logic with no presentation. A haul-road network is built from plain point lists.
// Points are attached to that network, and grade-weighted shortest paths run toward a target node.
// Survey points are accumulated into grid blocks, tracking volume per material (0 = waste, 1..N
// material). Coordinates are handled as-is, with no unit factor and no datum shift.

using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic
{
    /// <summary>
    /// A haul road as a planar graph: nodes are polyline vertices (merged when within tolerance) and
    /// an edge is a consecutive-vertex segment. Distances are planar; the grade on an edge comes from
    /// the Z values of its nodes.
    /// </summary>
    public sealed class RoadNetwork
    {
        /// <summary>Node coordinates. Z is whatever the caller put on the vertices; it is carried through.</summary>
        public List<P3> Nodes { get; } = new();

        /// <summary>Adjacency: node → neighbours. Undirected, no duplicate edges.</summary>
        public List<List<int>> Adj { get; } = new();

        /// <summary>Edge count (each undirected edge counted once).</summary>
        public int EdgeCount => Adj.Sum(a => a.Count) / 2;

        /// <summary>
        /// Build from polylines: each as an ordered list of vertices. Within a line consecutive vertices are
        /// joined in order (an edge = one segment). Vertices are merged to one node when within
        /// <paramref name="tolerance"/>, so lines drawn with coincident ends join into one network.
        /// </summary>
        public static RoadNetwork Build(IReadOnlyList<IReadOnlyList<P3>> lines, double tolerance = 2.0)
        {
            var owned = lines.Select(l => l.ToList()).ToList();

            // ── Split at junctions ──
            // An end of any line that lies within tolerance of the open interior of a segment is
            // inserted into that segment, so a line ending on another one shares a node with it.
            // Positions at a segment's own ends are skipped, since those are already nodes.
            var verts = owned.SelectMany(l => l.Count >= 2 ? new[] { l[0], l[^1] } : Array.Empty<P3>()).ToList();
            // Only original line ends were gathered into verts, before any insertion, so inserted
            // split points never cause further splits. A line's own ends are tested against its
            // own segments too, but at the segment ends they are skipped by the t range. Lines
            // with fewer than two vertices add no ends.
            foreach (var line in owned)
            {
                // line.Count is re-read on each pass because insertions lengthen the list. Each
                // pass handles one original segment, since the inserted points are stepped over
                // before the next j++.
                for (int j = 0; j + 1 < line.Count; j++)
                {
                    var a = line[j];
                    var b = line[j + 1];
                    var splits = new List<(double T, P3 Q)>();
                    foreach (var v in verts)
                    {
                        // A segment of near-zero length has no usable direction, so it is never
                        // split.
                        double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                        if (len2 < 1e-12) continue;
                        // t is the projection of v onto the segment's line, as a fraction from a
                        // to b. Example: a=(0,0), b=(10,0), v=(4,1) gives t=0.4 and the foot
                        // (4,0), one unit from v, so with tolerance 2 the segment is split at
                        // v's position (4,1).
                        double t = ((v.X - a.X) * dx + (v.Y - a.Y) * dy) / len2;
                        // Feet at or next to a or b are ignored, because those positions are
                        // already vertices of the line.
                        if (t <= 1e-6 || t >= 1.0 - 1e-6) continue;
                        double ex = a.X + t * dx, ey = a.Y + t * dy;
                        // Squared distances are compared, so no square root is needed.
                        if ((ex - v.X) * (ex - v.X) + (ey - v.Y) * (ey - v.Y) > tolerance * tolerance)
                            continue;
                        // The inserted point takes the end vertex's planar position, so NodeOf
                        // later merges it with that vertex; its Z is interpolated linearly
                        // between a and b.
                        splits.Add((t, new P3(v.X, v.Y, a.Z + t * (b.Z - a.Z))));
                    }
                    if (splits.Count == 0) continue;
                    // Sorting by t keeps the inserted points in their order along a→b, so the
                    // segment is cut into consecutive pieces.
                    splits.Sort((p, q) => p.T.CompareTo(q.T));
                    // Inserting after a keeps the new points between a and b.
                    line.InsertRange(j + 1, splits.Select(s => s.Q));
                    // Example: two splits are inserted at j+1 and j+2; j becomes j+2, then j++
                    // lands on b, which starts the next original segment.
                    j += splits.Count; // step past the inserted points
                }
            }

            // Nodes and Adj are kept index-parallel: node n's neighbours are Adj[n].
            var net = new RoadNetwork();
            // This is a spatial hash of node indices, keyed by cells of side tolerance, so a
            // lookup only scans nearby nodes.
            var hash = new Dictionary<(long, long), List<int>>();
            // NodeOf returns the first existing node within tolerance (not necessarily the
            // nearest), or else creates one. A merged node keeps the coordinates, including Z, of
            // the first point that created it.
            int NodeOf(P3 p)
            {
                // A node within tolerance of p can lie at most one cell away, so the 3×3 block of
                // cells around p's cell covers every candidate.
                long cx = (long)Math.Floor(p.X / tolerance), cy = (long)Math.Floor(p.Y / tolerance);
                for (long dx = cx - 1; dx <= cx + 1; dx++)
                    for (long dy = cy - 1; dy <= cy + 1; dy++)
                        if (hash.TryGetValue((dx, dy), out var bucket))
                            foreach (var n in bucket)
                            {
                                // p is compared with the stored node position, not with earlier
                                // points that merged into it.
                                var q = net.Nodes[n];
                                if ((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y) <= tolerance * tolerance)
                                    return n;
                            }
                // An empty adjacency list is added with every node to keep Adj aligned with Nodes.
                net.Nodes.Add(p); net.Adj.Add(new List<int>());
                int idx = net.Nodes.Count - 1;
                // New nodes are registered only in their own cell; the 3×3 search on lookup makes
                // up for that.
                if (!hash.TryGetValue((cx, cy), out var b)) hash[(cx, cy)] = b = new List<int>();
                b.Add(idx);
                return idx;
            }

            // Edges are made only after all splitting is done, so a split point joins both lines
            // at one shared node.
            foreach (var line in owned)
            {
                // prev is reset for each line, so the last vertex of one line is never joined to
                // the first of the next.
                int prev = -1;
                foreach (var p in line)
                {
                    int n = NodeOf(p);
                    // prev != n drops self-loops, which occur when consecutive vertices merge.
                    // Contains prevents duplicate edges, which keeps the halving in EdgeCount
                    // correct.
                    if (prev >= 0 && prev != n && !net.Adj[prev].Contains(n)) { net.Adj[prev].Add(n); net.Adj[n].Add(prev); }
                    prev = n;
                }
            }
            return net;
        }

        /// <summary>
        /// Nearest node that has at least one edge, with its planar distance; (-1, NaN) when there is none.
        /// </summary>
        public (int Node, double Dist) Nearest(double x, double y)
        {
            // Squared distances are compared, and the square root is taken once, at the end.
            int best = -1; double bd = double.MaxValue;
            for (int i = 0; i < Nodes.Count; i++)
            {
                // Isolated nodes are skipped, so the result always lies on a usable edge.
                if (Adj[i].Count == 0) continue;
                double d = (Nodes[i].X - x) * (Nodes[i].X - x) + (Nodes[i].Y - y) * (Nodes[i].Y - y);
                if (d < bd) { bd = d; best = i; }
            }
            // When no node has an edge, best stays -1 and the distance is NaN.
            return (best, best < 0 ? double.NaN : Math.Sqrt(bd));
        }

        /// <summary>
        /// Copy of the graph joined to a point at its closest position on any edge. That position is
        /// spliced in as a new node when it falls mid-edge, or reuses an edge end within 1e-3 of it.
        /// <paramref name="node"/> is -1 and <paramref name="access"/> NaN if the road has no edges.
        /// </summary>
        public RoadNetwork Attach(double x, double y, out int node, out double access)
        {
            // The closest edge is recorded by its end nodes (bestE, bestA) and by the fraction
            // bestT from bestE toward bestA.
            int bestE = -1, bestA = -1; double bestT = 0, bd = double.MaxValue;
            for (int i = 0; i < Nodes.Count; i++)
                foreach (int j in Adj[i])
                {
                    // Each undirected edge appears in both ends' lists; it is only taken from the
                    // lower index.
                    if (j < i) continue;
                    var (p, q) = (Nodes[i], Nodes[j]);
                    double dx = q.X - p.X, dy = q.Y - p.Y, len2 = dx * dx + dy * dy;
                    // Clamping to [0,1] gives the closest position on the segment, not on its
                    // infinite line. A degenerate edge uses t=0, which is its first node.
                    double t = len2 < 1e-12 ? 0 : Polyfills.Polyfill.Clamp(((x - p.X) * dx + (y - p.Y) * dy) / len2, 0, 1);
                    double cx = p.X + t * dx, cy = p.Y + t * dy;
                    double d = (x - cx) * (x - cx) + (y - cy) * (y - cy);
                    // The strict < keeps the first edge found when distances tie.
                    if (d < bd) { bd = d; bestE = i; bestA = j; bestT = t; }
                }

            // The copy gets new adjacency lists, so splicing in a node changes only the copy's
            // graph, never this one.
            var g = new RoadNetwork();
            g.Nodes.AddRange(Nodes);
            foreach (var a in Adj) g.Adj.Add(a.ToList());
            // No edge was examined, so there is nothing to join to.
            if (bestE < 0)
            {
                node = -1; access = double.NaN;
                return g;
            }
            // access is the planar distance from the point to its closest position on the chosen
            // edge.
            access = Math.Sqrt(bd);
            var u = Nodes[bestE]; var vv = Nodes[bestA];
            double len = Math.Sqrt((vv.X - u.X) * (vv.X - u.X) + (vv.Y - u.Y) * (vv.Y - u.Y));
            // The end-reuse test is measured as a distance along the edge. Example: len 10 and
            // bestT 0.00005 give 0.0005 ≤ 1e-3, so bestE is reused and no node is added.
            if (bestT * len <= 1e-3) { node = bestE; return g; }
            if ((1 - bestT) * len <= 1e-3) { node = bestA; return g; }
            // The new node takes the next index, so it is appended after all existing nodes.
            node = g.Nodes.Count;
            // The spliced node's Z is interpolated along the edge, like the split points in Build.
            g.Nodes.Add(new P3(u.X + bestT * (vv.X - u.X), u.Y + bestT * (vv.Y - u.Y), u.Z + bestT * (vv.Z - u.Z)));
            // The edge u–v is replaced by u–new and new–v; the new node's own adjacency list is
            // appended last to stay index-aligned.
            g.Adj[bestE].Remove(bestA); g.Adj[bestA].Remove(bestE);
            g.Adj[bestE].Add(node); g.Adj[bestA].Add(node);
            g.Adj.Add(new List<int> { bestE, bestA });
            return g;
        }

        /// <summary>
        /// Cheapest way from a point onto the network toward a target already solved by
        /// <see cref="ToTarget"/>. For every edge whose closest position is no farther than the best
        /// access so far, each end node with a finite <paramref name="eq"/> is costed as access plus
        /// the grade-weighted run to that node plus its <paramref name="eq"/>.
        /// <para>
        /// <paramref name="slopeLength"/> measures the run along the slope instead of horizontally.
        /// A nearer access wins outright; otherwise the lower cost wins.
        /// </para>
        /// Returns that cost, the matching plain length (access + run + <paramref name="act"/>), the
        /// access distance and the node; (+∞, +∞, NaN, -1) when nothing is reachable.
        /// </summary>
        public (double Eq, double Act, double Dist, int From) Reach(
            double x, double y, double[] eq, double[] act,
            IReadOnlyList<GradeFactor> factors, bool slopeLength)
        {
            // epsilon decides when two access distances count as equal.
            const double epsilon = 1e-6;
            // A NaN Dist marks that no candidate has been accepted yet.
            var best = (Eq: double.PositiveInfinity, Act: double.PositiveInfinity, Dist: double.NaN, From: -1);
            for (int i = 0; i < Nodes.Count; i++)
            {
                foreach (int j in Adj[i])
                {
                    if (j < i) continue;
                    var u = Nodes[i];
                    var v = Nodes[j];
                    double dx = v.X - u.X, dy = v.Y - u.Y, len2 = dx * dx + dy * dy;
                    double t = len2 < 1e-12 ? 0 : Polyfills.Polyfill.Clamp(((x - u.X) * dx + (y - u.Y) * dy) / len2, 0, 1);
                    // pz is the interpolated height of the closest position, from which the grade
                    // toward each end is measured.
                    double px = u.X + t * dx, py = u.Y + t * dy, pz = u.Z + t * (v.Z - u.Z);
                    double access = Math.Sqrt((x - px) * (x - px) + (y - py) * (y - py));
                    // Edges whose closest position is clearly farther than the best access found
                    // so far are skipped without costing their ends; before any candidate, nothing
                    // is skipped.
                    if (access > (double.IsNaN(best.Dist) ? double.MaxValue : best.Dist + epsilon))
                        continue;
                    // ft is the fraction of the edge from the closest position to that end: t
                    // toward i and 1 − t toward j. Example: edge length 10 and t=0.3 give runs of
                    // 3 to i and 7 to j.
                    foreach (var (n, ft) in new[] { (i, t), (j, 1 - t) })
                    {
                        // Nodes that cannot reach the target are skipped.
                        if (double.IsInfinity(eq[n])) continue;
                        // eq and act must be indexed like this network's nodes, as the arrays from
                        // ToTarget on the same graph are.
                        var nd = Nodes[n];
                        double rawW = Math.Sqrt(len2) * ft; // horizontal run
                        // dz is positive when the end node is higher than the closest position,
                        // that is, uphill in the direction of travel toward the node.
                        double dz = nd.Z - pz;
                        // Example: rawW 3 and dz 4 give a slope length w of 5; otherwise w stays
                        // 3.
                        double w = slopeLength ? Math.Sqrt(rawW * rawW + dz * dz) : rawW;
                        // When the run is negligible the closest position is the node itself, so
                        // the run costs 0 and no division by zero occurs. Otherwise w is scaled by
                        // the factor GradeFactor.For returns for the grade dz/rawW.
                        double grade = rawW < 1e-9 ? 0 : w * GradeFactor.For(factors, dz / rawW);
                        double contribution = access + grade + eq[n];
                        // A candidate wins if it is the first, if its access is nearer by more
                        // than epsilon (whatever its cost), or if its cost is lower. A candidate
                        // within epsilon of the best access still needs the lower cost to win.
                        if (double.IsNaN(best.Dist)
                            || access < best.Dist - epsilon
                            || contribution < best.Eq)
                            best = (contribution, access + w + act[n], access, n);
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Dijkstra toward one target node: for every node, the cheapest grade-weighted cost of
        /// travelling from it to the target, and the length of that path.
        /// <para>
        /// A target that is not a node yields infinity everywhere. Index both arrays by node.
        /// </para>
        /// </summary>
        public (double[] Eq, double[] Act) ToTarget(int target, IReadOnlyList<GradeFactor> factors, bool slopeLength)
        {
            // Both arrays start at +∞; nodes the search never reaches keep that value.
            int nN = Nodes.Count;
            var Eq = Enumerable.Repeat(double.PositiveInfinity, nN).ToArray();
            var Len = Enumerable.Repeat(double.PositiveInfinity, nN).ToArray();
            // An out-of-range target returns the all-infinite arrays before any search is done.
            if (target < 0 || target >= nN) return (Eq, Len);
            Eq[target] = Len[target] = 0;
            // The queue is ordered by cost, so the cheapest known node is taken first. A node can
            // be queued more than once, once each time its cost improves.
            var pq = new PriorityQueue<int, double>();
            pq.Enqueue(target, 0);
            while (pq.TryDequeue(out int u, out double d))
            {
                // An entry whose cost is above the node's current best was superseded by a later,
                // cheaper one.
                if (d > Eq[u]) continue; // stale entry
                foreach (int v in Adj[u])
                {
                    var nv = Nodes[v];
                    var nu = Nodes[u];
                    // rawW is the horizontal edge length, measured the same way as the runs in
                    // Reach.
                    double rawW = Math.Sqrt((nu.X - nv.X) * (nu.X - nv.X) + (nu.Y - nv.Y) * (nu.Y - nv.Y));
                    // The floor keeps dz/rawW finite when two nodes share a planar position.
                    if (rawW < 1e-9) rawW = 1e-9;
                    // The search runs outward from the target, so travel goes from v toward u. dz
                    // > 0 therefore means uphill in the direction of haul, which matches how Reach
                    // measures dz.
                    double dz = nu.Z - nv.Z;
                    double w = slopeLength ? Math.Sqrt(rawW * rawW + dz * dz) : rawW;
                    double cost = w * GradeFactor.For(factors, dz / rawW);
                    // The 1e-9 margin stops rounding-level improvements from re-queuing a node.
                    // Len follows the cheapest path, not the shortest one. Example: a 100 m steep
                    // edge may lose to a 120 m flatter route with lower cost, and Len then reports
                    // 120.
                    if (Eq[u] + cost < Eq[v] - 1e-9) { Eq[v] = Eq[u] + cost; Len[v] = Len[u] + w; pq.Enqueue(v, Eq[v]); }
                }
            }
            return (Eq, Len);
        }
    }

    /// <summary>One block of the point grid. It is created by <see cref="BlockAccumulator.Add"/> from
    /// the grid origin and cell size, so its index is stable across runs. X, Y, Z are the
    /// volume-weighted centroid of the points that fell in it.</summary>
    public sealed class HaulBlock
    {
        /// <summary>The block's grid index along X: <c>floor((x - originX) / size)</c>.</summary>
        public int Ix { get; init; }
        /// <summary>
        /// Grid index along Y: floor((y − originY) / size).
        /// </summary>
        public int Iy { get; init; }

        /// <summary>Volume (m³) of the points that fell in this block.</summary>
        public double Volume { get; set; }

        /// <summary>Running sum of X, volume-weighted: <c>Sx = Σ v·X</c>.</summary>
        public double Sx { get; set; }
        /// <summary>
        /// Volume-weighted sum of Y: Σ v·Y.
        /// </summary>
        public double Sy { get; set; }
        /// <summary>
        /// Volume-weighted sum of Z: Σ v·Z.
        /// </summary>
        public double Sz { get; set; }

        /// <summary>Centroid X — the volume-weighted mean of the points that fell in this block; 0 when
        /// the block holds no volume.</summary>
        public double X => Volume > 0 ? Sx / Volume : 0;
        /// <summary>
        /// Volume-weighted mean Y; 0 when the block holds no volume.
        /// </summary>
        public double Y => Volume > 0 ? Sy / Volume : 0;
        /// <summary>
        /// Volume-weighted mean Z; 0 when the block holds no volume.
        /// </summary>
        public double Z => Volume > 0 ? Sz / Volume : 0;

        /// <summary>
        /// Distance (m) from the block to the road network.
        /// </summary>
        public double Access { get; set; }

        /// <summary>
        /// Volume per material (index 0 = waste).
        /// </summary>
        public double[] ByMaterial { get; init; } = Array.Empty<double>();

        /// <summary>
        /// Haul length without grade weighting.
        /// </summary>
        public double Actual { get; set; }

        /// <summary>
        /// Grade-weighted haul length.
        /// </summary>
        public double Equivalent { get; set; }

        /// <summary>Index of the dump the block ships to; -1 when none.</summary>
        public int Dump { get; set; } = -1;
    }

    /// <summary>
    /// Accumulates task points into a volume grid of <see cref="HaulBlock"/>s, one per occupied cell.
    /// A point lands in cell <c>((x - originX) / size, (y - originY) / size)</c> floored, using only the
    /// horizontal coordinates.
    /// <para>
    /// Each call to <see cref="Add"/> adds one point with the given material. <see cref="HaulBlock"/>
    /// tracks its weighted centroid sums and a per-material volume (<see cref="HaulBlock.ByMaterial"/>)
    /// alongside the total. The caller chooses the material index space (0 = waste, 1..N = material).
    /// Blocks come only from points actually added.
    /// </para>
    /// </summary>
    public sealed class BlockAccumulator
    {
        /// <summary>
        /// Creates an empty accumulator with the given grid origin, cell size, and material count.
        /// </summary>
        /// <param name="originX">Grid origin X.</param>
        /// <param name="originY">Grid origin Y.</param>
        /// <param name="size">Cell size (world units).</param>
        /// <param name="materials">Number of materials tracked per block (index 0 = waste, 1..N-1 = material).</param>
        public BlockAccumulator(double originX, double originY, double size, int materials)
        {
            // The origin is fixed for the accumulator's life, so every point shares one grid
            // alignment.
            _originX = originX;
            _originY = originY;
            _size = size;
            _materials = materials;
            // The map starts empty; a key appears only when Add places a point in that cell.
            Blocks = new Dictionary<(int, int), HaulBlock>();
        }

        /// <summary>All blocks in the grid, keyed by (<see cref="HaulBlock.Ix"/>, <see cref="HaulBlock.Iy"/>).</summary>
        public Dictionary<(int, int), HaulBlock> Blocks { get; }

        /// <summary>
        /// Adds a point to the grid under the given material index.
        /// </summary>
        /// <param name="x">X coordinate (easting).</param>
        /// <param name="y">Y coordinate (northing).</param>
        /// <param name="v">Volume in cubic metres.</param>
        /// <param name="z">Z coordinate (vertical) — feeds the volume-weighted centroid.</param>
        /// <param name="mat">Material index (0 = waste, 1..N-1 = material).</param>
        public void Add(double x, double y, double v, double z, int mat)
        {
            // Math.Floor, not truncation, sends points below the origin to negative indices.
            // Example: origin 0 and size 10 put x=−3 in cell −1, where a cast alone would give
            // cell 0 and merge it with [0,10).
            int ix = (int)Math.Floor((x - _originX) / _size), iy = (int)Math.Floor((y - _originY) / _size);
            // A block is created by the first point that falls in its cell, with one slot per
            // material.
            if (!Blocks.TryGetValue((ix, iy), out var b))
                Blocks[(ix, iy)] = b = new HaulBlock { Ix = ix, Iy = iy, ByMaterial = new double[_materials] };
            // Only sums are stored; the centroid is derived on read. Example: 2 m³ at x=0 and 6 m³
            // at x=4 give Sx=24, Volume=8 and X=3.
            b.Volume += v; b.Sx += x * v; b.Sy += y * v; b.Sz += z * v;
            // mat must lie in 0.._materials−1, or the array access throws IndexOutOfRangeException
            // after the totals above have already been updated.
            b.ByMaterial[mat] += v;
        }

        /// <summary>X origin of the binning grid — the point at which cell (0, 0) starts.</summary>
        private readonly double _originX;

        /// <summary>Y origin — see <see cref="_originX"/>.</summary>
        private readonly double _originY;

        /// <summary>Grid cell size.</summary>
        private readonly double _size;

        /// <summary>Materials per block: index 0 = waste, 1..N-1 = material.</summary>
        private readonly int _materials;
    }

    /// <summary>
    /// A named location to haul to.
    /// </summary>
    public sealed class DumpPoint
    {
        /// <summary>Dump name as registered.</summary>
        public string Name { get; set; } = "";

        /// <summary>Location X (drawing units).</summary>
        public double X { get; set; }

        /// <summary>Location Y (drawing units).</summary>
        public double Y { get; set; }
    }

    /// <summary>
    /// One row of a grouped haul summary: per dump, the volume sent there, its average plain and
    /// grade-weighted haul lengths, and the number of blocks.
    /// </summary>
    public sealed record HaulSummary(string Dump, double Volume, double AvgActual, double AvgEquivalent, int Blocks);

    /// <summary>
    /// One row of a per-leg haul table: one material from one block sent to one dump. <paramref name="Access"/>
    /// is the block's distance from the network, <paramref name="Actual"/> the plain haul length and
    /// <paramref name="Equivalent"/> the grade-weighted one.
    /// </summary>
    public sealed record HaulLeg(
        HaulBlock Block, int Material, int Dump, double Volume, double Access, double Actual, double Equivalent);
}
