/*
 * Builds road surface rings in two ways. From edge lines, each cleaned polyline becomes a graph
 * path, and the region ring is added as one more closed path. Faces are then extracted with
 * EndCaps adding segments at loose ends, and a face is kept only if its area, width, edge-line
 * share, elongation, position in the region and simplicity all pass. From centerlines, each line
 * is shifted to its first point and split where it reverses or crosses itself. Each piece is
 * offset by half the width on both sides into a ring, and a self-crossing ring is split again at
 * its sharpest vertex. Both report their counts through the stats dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using P2 = System.ValueTuple<double, double>;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// Dung mat duong tu cac net mep duong tren ban ve (<see cref="FromEdges"/>),
    /// hoac tu net tim duong voi be rong cho truoc (<see cref="FromCenterlines"/>).
    /// </summary>
    public static class RoadSurface
    {
        /// <summary>
        /// Keys into the stats dictionary: faces accepted by FromEdges, and strips made by
        /// FromCenterlines for the Road role.
        /// </summary>
        public const string StatFaces = "road_faces";
        public const string StatStrips = "road_strips";
        /// <summary>
        /// A face passes when the edge-line part of its boundary (KindLength[0]) is at least this
        /// share of its perimeter; e.g. 60 m of edge on a 100 m perimeter passes, 50 m does not.
        /// </summary>
        public const double MinEdgeShare = 0.6; // 60% chu vi
        /// <summary>
        /// FromEdges drops faces whose Elongation is below this.
        /// </summary>
        public const double MinElongation = 3.0;

        /// <summary>
        /// Distance passed to g.DanglingEnds when the loose ends are collected.
        /// </summary>
        private const double EndWalk = 5.0;
        /// <summary>
        /// Each end's direction must have |cos| at most this against the joining segment, so the
        /// join is within 30 degrees of perpendicular to both ends.
        /// </summary>
        private const double CapMaxCos = 0.5; // cos60° giữa hướng nét phai và nét bổ
        /// <summary>
        /// The dot of the two end directions must be at least this (about 37 degrees apart or
        /// less), so both ends point the same way.
        /// </summary>
        private const double CapMinParallel = 0.8; // hai mut khe ho phai gan song song

        /// <summary>
        /// Dung mat duong tu cac net mep duong: tach giao diem, khep vong thanh cac mat phang,
        /// roi loc theo be rong, ti le mep va do thon dai; gioi han trong vung khi co.
        /// </summary>
        public static List<AreaRing> FromEdges(IEnumerable<RawLine> edges, IReadOnlyList<P2> region, Scene3DOptions o,
                                               List<string> warnings, Dictionary<string, int> stats)
        {
            var results = new List<AreaRing>();
            // A null collection gives an empty list, and null lines or lines without points are
            // dropped.
            List<RawLine> lines = edges?.Where(l => l?.Points != null).ToList() ?? new List<RawLine>();
            o ??= new Scene3DOptions();
            // A NaN or negative snap tolerance becomes 0.
            double snap = double.IsNaN(o.LoopSnap) || o.LoopSnap < 0 ? 0 : o.LoopSnap;

            // minW is clamped to at least 0 and maxW to at least minW, so the range is never
            // inverted; a maxW of 0 ends the run just below.
            double minW = Math.Max(0, o.RoadMinWidth), maxW = Math.Max(minW, o.RoadMaxWidth);

            // Moi net mep duong la mot duong trong do thi phang; net ho co hai dau cut.
            var paths = new List<GraphPath>();
            // Each path keeps index i so that an accepted face can look its source line up again
            // in lines for its handle and layer.
            for (int i = 0; i < lines.Count; i++)
            {
                List<P2> c = LoopBuilder.CleanXY(lines[i].Points);
                if (c.Count < 2) continue;
                // A line counts as closed if it is flagged so, or if it has at least three points
                // and its ends lie within 0.0001 of each other.
                bool closed = lines[i].Closed || (c.Count >= 3 && PlanarGraph.Dist(c[0].Item1, c[0].Item2, c[c.Count - 1].Item1, c[c.Count - 1].Item2) <= 0.0001);
                paths.Add(new GraphPath(c, closed, i, 0, !closed));
            }
            // With no usable line or a zero maximum width, an empty result is returned without any
            // warning.
            if (paths.Count == 0 || maxW <= 0) return results;

            // A region needs at least three points and must be valid; otherwise faces are not
            // limited to a region at all.
            ClipRegion gate = region != null && region.Count >= 3 ? new ClipRegion(region) : null;
            if (gate != null && !gate.IsValid) gate = null;
            // Bien vung cung duoc dua vao do thi de khep cac mat cham mep vung.
            if (gate != null) paths.Add(new GraphPath(gate.Ring, true, -1, 1, false));

            // EndCaps is handed in as a callback that receives the graph, so closing segments can
            // be built from the graph's loose ends.
            var faces = PlanarFaces.Extract(paths, snap, out int nodes,
                g => EndCaps(g, minW, maxW));

            int accepted = 0;
            foreach (PlanarFace f in faces)
            {
                // Faces under 1 square unit or with no perimeter are skipped first, which also
                // keeps the edge-share division below off zero.
                if (f.Area < 1.0 || f.Perimeter <= 0) continue;
                double w = f.Width;
                // The face width must fall in [minW, maxW]; e.g. with a range of 4 to 12, a face
                // 3.5 wide is dropped.
                if (w < minW || w > maxW) continue;
                // Index 0 matches the kind value given to edge-line paths and ray caps, as opposed
                // to 1 for the region border and 2 for joins between ends.
                if (f.KindLength[0] / f.Perimeter < MinEdgeShare) continue;
                if (f.Elongation < MinElongation) continue;
                // A point inside the face must lie in the region, so faces outside it that were
                // closed by the region border are dropped.
                if (gate != null && !gate.Contains(f.InsideX, f.InsideY)) continue;
                // Self-intersecting rings are rejected.
                if (!RegionClip.IsSimple(f.Ring)) continue;
                int src = f.FirstSrc;
                // A face with no source line (src below 0) gets an empty handle.
                results.Add(new AreaRing(SceneRole.Road, PlanarFaces.MainLayer(f, lines), f.Ring,
                                         "mep", src >= 0 ? lines[src].Handle : ""));
                accepted++;
            }
            PlanarFaces.Bump(stats, StatFaces, accepted);
            // The warning appears only when edge lines existed but no face passed, and it quotes
            // the width range that was required.
            if (accepted == 0 && lines.Count > 0)
                warnings?.Add($"Có {lines.Count} nét mép đường nhưng không dựng được mặt đường nào (cần 2 mép song song cách {PlanarFaces.Vn(minW)}–{PlanarFaces.Vn(maxW)} m).");
            return results;
        }

        /// <summary>Cac net bo sung khep dau cut cua mep duong: tia ngang toi net khac, hoac noi hai dau cut doi dien.</summary>
        private static List<GraphPath> EndCaps(PlanarGraph g, double minW, double maxW)
        {
            var caps = new List<GraphPath>();
            // With no loose ends there is nothing to cap.
            List<DanglingEnd> ends = g.DanglingEnds(EndWalk);
            if (ends.Count == 0) return caps;

            // Cells are at least maxW wide, so any partner within maxW lies in the 3x3 block of
            // cells around an end; the floor of 1 keeps cells from being tiny.
            double cell = Math.Max(maxW, 1.0); // luoi khong gian cho dau cut
            var byCell = new Dictionary<long, List<int>>();
            for (int i = 0; i < ends.Count; i++)
            {
                long k = PlanarGraph.Key((int)Math.Floor(ends[i].X / cell), (int)Math.Floor(ends[i].Y / cell));
                if (!byCell.TryGetValue(k, out List<int> list)) byCell[k] = list = new List<int>();
                list.Add(i);
            }

            // a: tia tu dau cut cham net khac trong khoang be rong toi thieu.
            var capped = new bool[ends.Count];
            // Step a runs first, and only when minW > 0: an end whose ray along (DX, DY) hits
            // other geometry within minW gets a segment to the hit point and is marked, so step b
            // skips it.
            if (minW > 0) for (int i = 0; i < ends.Count; i++)
            {
                DanglingEnd e = ends[i];
                if (g.CastRay(e.X, e.Y, e.DX, e.DY, minW, out double tx, out double ty))
                {
                    caps.Add(new GraphPath(new List<P2> { (e.X, e.Y), (tx, ty) }, false, e.Src, 0, false));
                    capped[i] = true;
                }
            }

            // b: noi hai dau cut gan song song, doan noi gan vuong goc voi ca hai va ngan hon be rong toi da.
            var pf = new List<(double Dist, int I, int J)>();
            // Candidates come only from the 3x3 neighboring cells, and the j <= i check records
            // each pair once.
            for (int i = 0; i < ends.Count; i++)
            {
                DanglingEnd a = ends[i];
                int cx = (int)Math.Floor(a.X / cell), cy = (int)Math.Floor(a.Y / cell);
                for (int ci = -1; ci <= 1; ci++)
                    for (int cj = -1; cj <= 1; cj++)
                        if (byCell.TryGetValue(PlanarGraph.Key(cx + ci, cy + cj), out List<int> list))
                            foreach (int j in list)
                            {
                                if (j <= i || capped[i] || capped[j]) continue; // ghep 1-1
                                DanglingEnd b = ends[j];
                                double ddx = b.X - a.X, ddy = b.Y - a.Y, dst = Math.Sqrt(ddx * ddx + ddy * ddy);
                                // Coincident ends and pairs farther apart than maxW are rejected.
                                if (dst <= 1e-6 || dst > maxW) continue;
                                double ux = ddx / dst, uy = ddy / dst;
                                // Example: ends 10 apart along x, both pointing (0, 1), have cos 0
                                // to the join and a direction dot of 1, so the pair qualifies.
                                if (Math.Abs(ux * a.DX + uy * a.DY) > CapMaxCos) continue;
                                if (Math.Abs(ux * b.DX + uy * b.DY) > CapMaxCos) continue;
                                if (a.DX * b.DX + a.DY * b.DY < CapMinParallel) continue;
                                pf.Add((dst, i, j));
                            }
            }
            // Sorting by distance and then claiming greedily joins the nearest pairs first, and
            // each end is joined at most once.
            pf.Sort((p, q) => p.Dist.CompareTo(q.Dist));
            foreach (var (Dist, I, J) in pf)
            {
                if (capped[I] || capped[J]) continue;
                capped[I] = capped[J] = true;
                caps.Add(new GraphPath(new List<P2> { (ends[I].X, ends[I].Y), (ends[J].X, ends[J].Y) },
                                       false, -1, 2, false));
            }
            return caps;
        }

        /// <summary>Dung mat duong tu cac net tim duong voi be rong cho truoc.</summary>
        public static List<AreaRing> FromCenterlines(IEnumerable<RawLine> centerlines, double width, SceneRole role,
                                                     string source = "tim", Dictionary<string, int> stats = null)
        {
            var results = new List<AreaRing>();
            // Null input, or a width that is zero, negative, NaN or infinite, returns an empty
            // list.
            if (centerlines == null || !(width > 0) || double.IsInfinity(width)) return results;
            double half = width / 2;

            foreach (RawLine rl in centerlines)
            {
                if (rl?.Points == null) continue;
                List<P2> clean = LoopBuilder.CleanXY(rl.Points);
                if (clean.Count < 2) continue;
                // Doi goc toa do ve diem dau de tinh toan chinh xac voi toa do lon.
                double ox = clean[0].Item1, oy = clean[0].Item2;
                var shifted = clean.Select(p => (p.Item1 - ox, p.Item2 - oy)).ToList();
                // A closed line is made to end exactly on its first point: a last point that
                // nearly coincides is snapped onto it, otherwise the first point is appended.
                bool closed = rl.Closed || (shifted.Count >= 3 && PlanarGraph.Dist(shifted[0].Item1, shifted[0].Item2,
                                            shifted[shifted.Count - 1].Item1, shifted[shifted.Count - 1].Item2) <= 0.0001);
                if (closed)
                {
                    if (PlanarGraph.Dist(shifted[0].Item1, shifted[0].Item2, shifted[shifted.Count - 1].Item1, shifted[shifted.Count - 1].Item2) <= 0.0001)
                        shifted[shifted.Count - 1] = shifted[0];
                    else
                        shifted.Add(shifted[0]);
                }

                var blocks = new List<List<P2>>();
                // SplitPath cuts the line into pieces, and each piece adds one or more strip rings
                // to blocks.
                foreach (List<P2> part in SplitPath(shifted, width))
                    Strip(part, half, blocks, 0);
                foreach (List<P2> ring in blocks)
                    results.Add(new AreaRing(role, rl.Layer, ring.Select(p => (p.Item1 + ox, p.Item2 + oy)).ToList(), source, rl.Handle));
            }
            // The count is reported under road_strips for roads; for other roles it goes under the
            // role key with _strips appended.
            PlanarFaces.Bump(stats, role == SceneRole.Road ? StatStrips : SceneRoles.Key(role) + "_strips", results.Count);
            return results;
        }

        /// <summary>
        /// Tach net tim thanh cac doan tai cho quay nguoc huong hoac tu cat chinh no.
        /// </summary>
        private static List<List<P2>> SplitPath(List<P2> p, double width)
        {
            var parts = new List<List<P2>>();
            int n = p.Count;
            double total = 0;
            for (int i = 1; i < n; i++) total += PlanarGraph.Dist(p[i - 1].Item1, p[i - 1].Item2, p[i].Item1, p[i].Item2);
            // The grid cell is the larger of the width and the mean segment length, at least 0.01;
            // e.g. 10 segments over 200 m with width 8 give 20.
            var g = new SegGrid(Math.Max(Math.Max(width, total / Math.Max(1, n - 1)), 0.01), n);
            // segPart records which part each segment belongs to, so that only crossings within
            // the current part cause a split.
            int[] segPart = new int[Math.Max(n, 1)];
            var hits = new List<int>();

            int start = 0, part = 0;
            for (int i = 0; i + 1 < n; i++)
            {
                double ax = p[i].Item1, ay = p[i].Item2, bx = p[i + 1].Item1, by = p[i + 1].Item2;

                bool turn = false;
                // The reversal test needs a previous segment inside the current part.
                if (i > start)
                {
                    double ux = p[i].Item1 - p[i - 1].Item1, uy = p[i].Item2 - p[i - 1].Item2;
                    double vx = bx - ax, vy = by - ay;
                    double len = Math.Sqrt(ux * ux + uy * uy) * Math.Sqrt(vx * vx + vy * vy);
                    // A cosine below -0.985 means the new segment turns back by more than about
                    // 170 degrees.
                    if (len > 0 && (ux * vx + uy * vy) / len < -0.985) turn = true; // đổi hướng gần ngược lại
                }

                // Doan moi cat doan cu trong cung phan.
                if (!turn)
                {
                    g.QuerySegment(ax, ay, bx, by, 1e-6, hits);
                    foreach (int j in hits)
                        if (segPart[j] == part && j < i - 1 &&
                            RegionClip.Intersect(ax, ay, bx, by, p[j].Item1, p[j].Item2, p[j + 1].Item1, p[j + 1].Item2).Any())
                        { turn = true; break; }
                }

                if (turn)
                {
                    // A part ends at point i inclusive and the next part starts at i, so
                    // neighboring parts share that vertex.
                    parts.Add(p.GetRange(start, i - start + 1));
                    start = i;
                    part++;
                }
                // Segment i enters the grid only after its own test, so it is never tested against
                // itself.
                g.Add(i, ax, ay, bx, by, 1e-6);
                segPart[i] = part;
            }
            parts.Add(p.GetRange(start, n - start));
            return parts;
        }

        /// <summary>
        /// Adds p's strip ring when it is simple, or always for a two-point path. Otherwise p is
        /// split at WorstVertex and both halves, which share that vertex, are handled recursively.
        /// Paths that cannot be split, or that go deeper than 64 levels, add nothing.
        /// </summary>
        private static void Strip(List<P2> p, double h, List<List<P2>> output, int depth)
        {
            if (p.Count < 2) return;
            List<P2> ring = BuildStrip(p, h);
            // Vong tu cat thi chia doi tai dinh gay nhat roi dung lai tung nua.
            if (ring != null && ring.Count >= 3 && (p.Count == 2 || RegionClip.IsSimple(ring)))
            {
                output.Add(ring);
                return;
            }
            if (p.Count <= 2 || depth > 64) return;
            int worst = WorstVertex(p, h);
            Strip(p.GetRange(0, worst + 1), h, output, depth + 1);
            Strip(p.GetRange(worst, p.Count - worst), h, output, depth + 1);
        }

        /// <summary>
        /// Dinh co ti le do lech goc so voi canh ke ngan nhat lon nhat.
        /// </summary>
        private static int WorstVertex(List<P2> p, double h)
        {
            // The search starts at the middle vertex with a threshold of 1, so it stays in the
            // middle unless some vertex's miter offset exceeds its shorter adjacent edge.
            int worst = p.Count / 2;
            double worstMargin = 1.0;
            for (int v = 1; v + 1 < p.Count; v++)
            {
                double ax = p[v].Item1 - p[v - 1].Item1, ay = p[v].Item2 - p[v - 1].Item2;
                double bx = p[v + 1].Item1 - p[v].Item1, by = p[v + 1].Item2 - p[v].Item2;
                double la = Math.Sqrt(ax * ax + ay * ay), lb = Math.Sqrt(bx * bx + by * by);
                if (la <= 0 || lb <= 0) continue;
                double cross = (ax * by - ay * bx) / (la * lb);
                double dot = (ax * bx + ay * by) / (la * lb);
                // The offset is h·|sin θ|/(1 + cos θ) = h·tan(θ/2) for a turn angle θ; e.g. h = 5
                // at a 90 degree turn gives 5, and with a shorter edge of 4 the margin is 1.25. A
                // full reversal gives MaxValue.
                double offset = 1.0 + dot <= 1e-9 ? double.MaxValue : h * Math.Abs(cross) / (1.0 + dot);
                double margin = offset / Math.Min(la, lb);
                if (margin > worstMargin) { worstMargin = margin; worst = v; }
            }
            // The result is clamped to an interior vertex so that both halves keep at least two
            // points.
            return Math.Max(1, Math.Min(p.Count - 2, worst));
        }

        /// <summary>
        /// Offsets p by h on both sides and joins the two sides into one counterclockwise ring. It
        /// returns null on a zero-length segment, on a straight reversal, or when fewer than three
        /// points remain after cleanup.
        /// </summary>
        private static List<P2> BuildStrip(List<P2> p, double h)
        {
            int n = p.Count;
            var normal = new P2[n - 1];

            for (int i = 0; i + 1 < n; i++)
            {
                double dx = p[i + 1].Item1 - p[i].Item1, dy = p[i + 1].Item2 - p[i].Item2;
                double len = Math.Sqrt(dx * dx + dy * dy);
                if (len <= 0) return null;
                // The left normal of each segment, which is (dx, dy) rotated 90 degrees
                // counterclockwise.
                normal[i] = (-dy / len, dx / len);
            }

            var pos = new List<P2>(n + 4);
            var neg = new List<P2>(n + 4);
            pos.Add((p[0].Item1 + h * normal[0].Item1, p[0].Item2 + h * normal[0].Item2));
            neg.Add((p[0].Item1 - h * normal[0].Item1, p[0].Item2 - h * normal[0].Item2));

            for (int i = 1; i + 1 < n; i++)
            {
                (double x1, double y1) = normal[i - 1]; (double x2, double y2) = normal[i];
                double cross = x1 * y2 - y1 * x2, dot = x1 * x2 + y1 * y2;
                double cx = p[i].Item1, cy = p[i].Item2;

                // Parallel neighbors: the same direction adds plain offsets, while an exact
                // reversal cannot be offset.
                if (Math.Abs(cross) <= 1e-12)
                {
                    if (dot < 0) return null; // đổi hướng ngược
                    pos.Add((cx + h * x1, cy + h * y1));
                    neg.Add((cx - h * x1, cy - h * y1));
                    continue;
                }

                // (n1 + n2)/(1 + dot) is the miter vector, of length 1/cos(θ/2); e.g. at a 90
                // degree turn its length is √2, so the inner corner sits h√2 from the vertex.
                double mx = (x1 + x2) / (1.0 + dot), my = (y1 + y2) / (1.0 + dot);
                if (cross > 0) // re trai: mep trong dung diem giao, mep ngoai giu hai diem
                {
                    pos.Add((cx + h * mx, cy + h * my));
                    neg.Add((cx - h * x1, cy - h * y1));
                    neg.Add((cx - h * x2, cy - h * y2));
                }
                else
                {
                    // A right turn mirrors the left case: the negative side is the inner one and
                    // takes the miter point, while the positive side keeps both offsets.
                    neg.Add((cx - h * mx, cy - h * my));
                    pos.Add((cx + h * x1, cy + h * y1));
                    pos.Add((cx + h * x2, cy + h * y2));
                }
            }

            (double x2l, double y2l) = normal[n - 2];
            pos.Add((p[n - 1].Item1 + h * x2l, p[n - 1].Item2 + h * y2l));
            neg.Add((p[n - 1].Item1 - h * x2l, p[n - 1].Item2 - h * y2l));

            // The ring runs forward along the negative side, then back along the positive side in
            // reverse, which closes the outline.
            var ring = new List<OpenPit.Logic.P3>(pos.Count + neg.Count);
            foreach (P2 v in neg) ring.Add(new OpenPit.Logic.P3(v.Item1, v.Item2, 0));
            for (int i = pos.Count - 1; i >= 0; i--) ring.Add(new OpenPit.Logic.P3(pos[i].Item1, pos[i].Item2, 0));

            // The ring is cleaned and simplified, and fewer than three points left means no strip.
            var outRing = RegionClip.CleanRing(ring).Select(q => (q.X, q.Y)).ToList();
            PlanarGraph.Simplify(outRing);
            if (outRing.Count < 3) return null;
            if (Core.Geometry.Polygon2D.SignedArea(outRing) < 0) outRing.Reverse(); // vong nguoc chieu kim dong ho
            return outRing;
        }
    }
}
