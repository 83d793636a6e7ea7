/*
 * Imprints material zones onto a terrain TIN for 3D export. The export region ring and each zone
 * ring are walked against the unique edges of the surface triangles near the region. Ring vertices
 * snap to surface vertices or become new nodes, and crossings with surface edges become new nodes
 * that also split those edges. The rings and the split surface edges go to TinBuilder as
 * breaklines, giving a new TIN that follows both the original facets and the zone outlines. Each
 * new triangle then takes a material from the winning zone at its centroid or from slope,
 * flattened vertices take their pad height, and one SceneMesh per material is emitted relative to
 * the scene origin.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic
{
    /// <summary>
    /// In vector vùng vật liệu vào địa hình xuất 3D: ranh giới vùng xuất và ranh giới từng vùng được
    /// chèn vào chính lưới bề mặt (đỉnh ranh khớp đỉnh/cạnh bề mặt, giao điểm với cạnh bề mặt thành
    /// đỉnh mới), rồi dựng lại TIN với các ranh đó làm breakline. Mỗi tam giác nhận vật liệu của vùng
    /// chứa tâm nó; vùng có <see cref="AreaZone.FlattenZ"/> thì các đỉnh của nó được san về cao độ đó.
    /// </summary>
    public static class TerrainImprint
    {
        /// <summary>Bán kính khớp đỉnh vùng vào đỉnh/cạnh bề mặt khi cắt (m).</summary>
        public const double SnapTolerance = 0.002;
        /// <summary>Mở rộng vùng thăm dò bề mặt quanh vùng xuất, tránh sót tam giác sát biên.</summary>
        private const double Margin = 1.0;

        /// <summary>
        /// Maps a material key to its display label for mesh names; any other key, including custom
        /// zone materials, is returned unchanged.
        /// </summary>
        public static string MaterialName(string material) => material switch
        {
            "ZALDELIA_dat_co" => "Đất cỏ",
            "ZALDELIA_da_taluy" => "Đá / taluy",
            "ZALDELIA_duong" => "Đường",
            "ZALDELIA_nuoc" => "Nước",
            "ZALDELIA_day_nuoc" => "Đáy nước",
            "ZALDELIA_nen_nha" => "Nền nhà",
            "ZALDELIA_san" => "Sân",
            "ZALDELIA_ranh" => "Rãnh",
            "ZALDELIA_dat_thai" => "Bãi thải",
            "ZALDELIA_than" => "Than",
            _ => material,
        };

        /// <summary>Cao độ thấp nhất của bề mặt bên trong vòng.</summary>
        public static double? PadZ(TinModel tin, IReadOnlyList<(double X, double Y)> ring) => tin.MinZInside(ring);

        /// <summary>
        /// Returns an empty list, after adding a warning, when the region is invalid, the surface
        /// has no triangles, the region misses the surface, or TinBuilder throws
        /// InvalidOperationException. warnings and stats are appended to, not cleared. Region and
        /// zone rings are in world coordinates, while tin.X/tin.Y are relative to
        /// tin.OffsetX/OffsetY.
        /// </summary>
        public static List<SceneMesh> Build(TinModel tin, IReadOnlyList<(double X, double Y)> region,
            IReadOnlyList<AreaZone> zones, Scene3DOptions options, SceneOrigin origin,
            List<string> warnings, Dictionary<string, int> stats, string surfaceName = "")
        {
            var meshes = new List<SceneMesh>();
            // NaN and repeated points are dropped first, so the vertex-count and area checks see
            // the real ring.
            var boundary = CleanRing(region);
            if (boundary.Count < 3 || Polygon2D.Area(boundary) < 1e-6)
            {
                warnings.Add("Vùng xuất không hợp lệ (ít hơn 3 đỉnh hoặc diện tích bằng 0) — không dựng địa hình.");
                return meshes;
            }
            if (tin.TriangleCount == 0)
            {
                warnings.Add("Bề mặt địa hình không có tam giác — không dựng địa hình.");
                return meshes;
            }

            var sw = Stopwatch.StartNew();
            // Each call stores the milliseconds since the previous call, or since the start, under
            // the key and restarts the watch, so each key times one phase.
            void Mark(string k) { stats[k] = (int)sw.ElapsedMilliseconds; sw.Restart(); }

            // Chỉ lấy tam giác giao hộp bao của vùng xuất, đệm thêm <see cref="Margin"/>.
            double x0 = boundary.Min(p => p.X) - Margin, y0 = boundary.Min(p => p.Y) - Margin;
            double x1 = boundary.Max(p => p.X) + Margin, y1 = boundary.Max(p => p.Y) + Margin;
            // Sorting the triangle ids makes edge numbering, and everything keyed on it,
            // independent of the order TrianglesNear returns.
            var triCands = tin.TrianglesNear(x0, y0, x1, y1).OrderBy(t => t).ToArray();
            if (triCands.Length == 0)
            {
                warnings.Add($"Vùng xuất nằm ngoài bề mặt \"{surfaceName}\" — không có địa hình để xuất.");
                return meshes;
            }

            // Ids below nv are surface vertices; ids from nv upward are nodes created here, stored
            // in px/py/pz at id - nv.
            int nv = tin.VertexCount;
            // Mỗi cạnh duy nhất của các tam giác đã chọn.
            var edgeIndex = new Dictionary<long, int>(triCands.Length * 2);
            // AddEdge orders each pair, so edgeA[e] < edgeB[e] for every edge and a side shared by
            // two triangles is stored once.
            var edgeA = new List<int>(triCands.Length * 2);
            var edgeB = new List<int>(triCands.Length * 2);
            foreach (int t in triCands)
            {
                var (ta, tb, tc) = tin.Triangle(t);
                AddEdge(ta, tb);
                AddEdge(tb, tc);
                AddEdge(tc, ta);
            }

            // ===== Chèn các vùng vào lưới bề mặt, đỉnh mới đánh số nối tiếp sau đỉnh bề mặt =====
            const double snap = SnapTolerance;
            // Created node coordinates, in the surface's local frame (offset subtracted), the same
            // frame as tin.X/tin.Y.
            var px = new List<double>();
            var py = new List<double>();
            var pz = new List<double>();
            double ox = tin.OffsetX, oy = tin.OffsetY;
            // Các điểm chia trên từng cạnh bề mặt (tham số dọc cạnh, đỉnh).
            var edgeSplits = new Dictionary<int, List<(double T, int Node)>>();

            // Zone index k in cleanZones is reused by ZoneGrid later, so both lists must keep the
            // same order.
            var cleanZones = new List<(AreaZone Zone, List<(double X, double Y)> Ring)>();
            int dropped = 0;
            foreach (var z in zones)
            {
                var ring = CleanRing(z.Ring);
                if (ring.Count < 3 || Polygon2D.Area(ring) < 1e-6) { dropped++; continue; }
                cleanZones.Add((z, ring));
            }
            if (dropped > 0) warnings.Add($"{dropped} vùng vật liệu ít hơn 3 đỉnh / diện tích bằng 0 — bỏ qua khi in vào địa hình.");
            // The export boundary is ring 0 and the zones follow; chains keeps this order, which
            // is why only chains past index 0 count as degenerate zones.
            var zoneRings = new List<List<(double X, double Y)>> { boundary };
            zoneRings.AddRange(cleanZones.Select(v => v.Ring));

            // Ô lưới tra cứu: trung vị độ dài cạnh tam giác (tối thiểu 0.5 m).
            int edgeCount = edgeA.Count;
            var lens = new double[edgeCount];
            for (int e = 0; e < edgeCount; e++) lens[e] = Math.Sqrt((tin.X[edgeA[e]] - tin.X[edgeB[e]]) * (tin.X[edgeA[e]] - tin.X[edgeB[e]]) + (tin.Y[edgeA[e]] - tin.Y[edgeB[e]]) * (tin.Y[edgeA[e]] - tin.Y[edgeB[e]]));
            // Example: sorted edge lengths 1, 2, 3, 4 give ElementAt(2) = 3, so cells are 3 wide;
            // a median of 0.2 gives 0.5. Because a cell is never below 0.5 and snap is 0.002, any
            // snap neighbour of a point lies in its own cell or one of the eight around it.
            double cell = edgeCount > 0 ? Math.Max(0.5, lens.OrderBy(v => v).ElementAt(edgeCount / 2)) : Math.Max(tin.IndexCell, 0.5);

            // Lưới cạnh: mỗi cạnh nằm trên các ô mà hộp bao của nó (đệm snap) phủ.
            var eg = new Dictionary<(long, long), List<int>>();
            // Padding by snap lets a query that only comes within snap of an edge still find it.
            for (int e = 0; e < edgeCount; e++)
            {
                double ex0 = Math.Min(tin.X[edgeA[e]], tin.X[edgeB[e]]) - snap, ex1 = Math.Max(tin.X[edgeA[e]], tin.X[edgeB[e]]) + snap;
                double ey0 = Math.Min(tin.Y[edgeA[e]], tin.Y[edgeB[e]]) - snap, ey1 = Math.Max(tin.Y[edgeA[e]], tin.Y[edgeB[e]]) + snap;
                var (e0, g0) = SKey(ex0, ey0);
                var (e1, g1) = SKey(ex1, ey1);
                for (long cx = e0; cx <= e1; cx++)
                    for (long cy = g0; cy <= g1; cy++)
                    {
                        if (!eg.TryGetValue((cx, cy), out var lst)) eg[(cx, cy)] = lst = new List<int>();
                        lst.Add(e);
                    }
            }
            // Lưới đỉnh bề mặt.
            var vg = new Dictionary<(long, long), List<int>>();
            // vgSeen registers each surface vertex once even though it ends several edges; only
            // vertices of the selected triangles can be snap targets.
            var vgSeen = new HashSet<int>();
            for (int e = 0; e < edgeCount; e++)
                foreach (int n in new[] { edgeA[e], edgeB[e] })
                    if (vgSeen.Add(n))
                    {
                        if (!vg.TryGetValue(SKey(tin.X[n], tin.Y[n]), out var lst)) vg[SKey(tin.X[n], tin.Y[n])] = lst = new List<int>();
                        lst.Add(n);
                    }
            // edgeStamp[e] == stamp marks an edge already collected for the current segment;
            // bumping stamp for each segment avoids clearing the array.
            var edgeStamp = new int[edgeCount];
            int stamp = 0;
            var candidates = new List<int>();
            var chains = new List<List<int>>();

            foreach (var seq in zoneRings)
            {
                int m = seq.Count;
                // Đỉnh vòng khớp vào đỉnh bề mặt gần nhất trong bán kính snap; không có thì thành đỉnh mới
                // lấy cao độ từ bề mặt (NaN nếu nằm ngoài bề mặt).
                var snapped = new int[m];
                // bestD starts at snap, so only surface vertices within snap match; equal
                // distances pick the lower vertex id, keeping the result deterministic.
                for (int k = 0; k < m; k++)
                {
                    double qx = seq[k].X, qy = seq[k].Y;
                    int node = -1;
                    double bestD = snap;
                    var (qi, qj) = SKey(qx - ox, qy - oy);
                    for (long di = qi - 1; di <= qi + 1; di++)
                        for (long dj = qj - 1; dj <= qj + 1; dj++)
                            if (vg.TryGetValue((di, dj), out var capacity))
                                foreach (int t in capacity)
                                {
                                    double d = Dist(tin.X[t] + ox, tin.Y[t] + oy, qx, qy);
                                    if (d < bestD || (d == bestD && (node < 0 || t < node))) { bestD = d; node = t; }
                                }
                    // TryGetZ gets world coordinates while AddNode gets local ones; a NaN height
                    // may later be replaced by interpolation along a surface edge or by FillRingZ.
                    snapped[k] = node >= 0 ? node : AddNode(qx - ox, qy - oy, tin.TryGetZ(qx, qy, out var gz) ? gz : double.NaN);
                }

                // Đi theo từng đoạn của vòng, chèn giao điểm với cạnh bề mặt và đỉnh bề mặt nằm trên đoạn.
                var chain = new List<int>(m * 2);
                var inter = new List<(double T, int Node)>();
                for (int k = 0; k < m; k++)
                {
                    // a and b are snapped ids, surface or created; the last segment closes back to
                    // snapped[0].
                    int a = snapped[k], b = snapped[(k + 1) % m];
                    double sx = Px(a), sy = Py(a), tx = Px(b), ty = Py(b);
                    double sdx = tx - sx, sdy = ty - sy, slen = Math.Sqrt(sdx * sdx + sdy * sdy);
                    chain.Add(a);
                    // A segment whose ends snapped to the same node contributes only its start and
                    // is skipped.
                    if (slen < 1e-9) continue;
                    candidates.Clear();
                    stamp++;

                    // Ứng viên = mọi cạnh có hộp bao giao hộp bao đoạn này.
                    double ax = Math.Min(sx, tx) - snap, bx = Math.Max(sx, tx) + snap;
                    double ay = Math.Min(sy, ty) - snap, by = Math.Max(sy, ty) + snap;
                    // The segment is scanned in n0 pieces about one cell long, so a long diagonal
                    // segment visits only cells near it rather than its whole bounding box; e.g.
                    // slen 10 with cell 2 gives 5 pieces.
                    int n0 = Math.Max(1, (int)Math.Ceiling(slen / cell));
                    for (int s = 0; s < n0; s++)
                    {
                        double t0 = (double)s / n0, t1 = (double)(s + 1) / n0;
                        double p0x = sx + sdx * t0, p0y = sy + sdy * t0, p1x = sx + sdx * t1, p1y = sy + sdy * t1;
                        var (e0, g0) = SKey(Math.Min(p0x, p1x) - snap, Math.Min(p0y, p1y) - snap);
                        var (e1, g1) = SKey(Math.Max(p0x, p1x) + snap, Math.Max(p0y, p1y) + snap);
                        for (long cx = e0; cx <= e1; cx++)
                            for (long cy = g0; cy <= g1; cy++)
                                if (eg.TryGetValue((cx, cy), out var capacity))
                                    foreach (int e in capacity)
                                    {
                                        if (edgeStamp[e] == stamp) continue;
                                        edgeStamp[e] = stamp;
                                        double ax2 = Math.Min(tin.X[edgeA[e]], tin.X[edgeB[e]]), ax3 = Math.Max(tin.X[edgeA[e]], tin.X[edgeB[e]]);
                                        double ay2 = Math.Min(tin.Y[edgeA[e]], tin.Y[edgeB[e]]), ay3 = Math.Max(tin.Y[edgeA[e]], tin.Y[edgeB[e]]);
                                        // Exact rejection against the whole segment's padded box,
                                        // since grid cells are coarser than that box.
                                        if (ax3 < ax || ax2 > bx || ay3 < ay || ay2 > by) continue;
                                        candidates.Add(e);
                                    }
                    }
                    // Thứ tự xét cạnh cố định để kết quả không phụ thuộc thứ tự quét.
                    candidates.Sort();
                    inter.Clear();
                    foreach (int e in candidates)
                    {
                        int ea = edgeA[e], eb = edgeB[e];
                        double ex = tin.X[ea], ey = tin.Y[ea], ex2 = tin.X[eb] - ex, ey2 = tin.Y[eb] - ey, elen = Math.Sqrt(ex2 * ex2 + ey2 * ey2);
                        if (elen < 1e-9) continue;
                        // Đỉnh mới của vòng nằm trên cạnh bề mặt: chia cạnh tại đó và lấy cao độ theo cạnh.
                        if (a != ea && a != eb && a >= nv)
                        {
                            // u is the segment start projected on the edge, as a fraction of the
                            // edge. It must be more than snap from both edge ends and within snap
                            // of the edge line. Only a is tested, since b is the start of the next
                            // segment and the closing b is snapped[0].
                            double u = ((sx - ex) * ex2 + (sy - ey) * ey2) / (elen * elen);
                            if (u * elen > snap && (1 - u) * elen > snap && Math.Abs(Cross(ex2, ey2, sx - ex, sy - ey)) / elen <= snap)
                            {
                                AddSplit(e, u, a);
                                // The edge-interpolated height overrides the TryGetZ height, so
                                // the node lies exactly on the split edge.
                                pz[a - nv] = tin.Z[ea] + u * (tin.Z[eb] - tin.Z[ea]);
                            }
                        }
                        // Đỉnh bề mặt nằm trên đoạn: chèn vào vòng.
                        foreach (int n in new[] { ea, eb })
                            if (n != a && n != b)
                            {
                                // The same interior test, mirrored: u is the surface vertex's
                                // fraction along the segment. A vertex shared by two candidate
                                // edges can be added twice with equal u; the repeat check when
                                // appending drops the copy.
                                double u = ((tin.X[n] - sx) * sdx + (tin.Y[n] - sy) * sdy) / (slen * slen);
                                if (u * slen > snap && (1 - u) * slen > snap && Math.Abs(Cross(sdx, sdy, tin.X[n] - sx, tin.Y[n] - sy)) / slen <= snap)
                                    inter.Add((u, n));
                            }
                        // den is zero for parallel lines; the threshold scales with both lengths,
                        // so it tests the angle rather than the size.
                        double den = Cross(sdx, sdy, ex2, ey2);
                        if (Math.Abs(den) < 1e-12 * slen * elen) continue;
                        // s2 is the crossing's fraction along the segment, t2 its fraction along
                        // the edge.
                        double s2 = Cross(ex - sx, ey - sy, ex2, ey2) / den;
                        double t2 = Cross(ex - sx, ey - sy, sdx, sdy) / den;
                        // Crossings within snap of any endpoint are left to the snapping and
                        // on-line tests above, so no near-duplicate node is created.
                        if (s2 * slen <= snap || (1 - s2) * slen <= snap || t2 * elen <= snap || (1 - t2) * elen <= snap) continue;
                        // Height is interpolated along the surface edge, so the new node lies on
                        // the existing facet.
                        int node = AddNode(sx + s2 * sdx, sy + s2 * sdy, tin.Z[ea] + t2 * (tin.Z[eb] - tin.Z[ea]));
                        inter.Add((s2, node));
                        AddSplit(e, t2, node);
                    }

                    // Sorting by fraction along the segment puts the inserted nodes in walking
                    // order between a and b.
                    inter.Sort((p, q) => p.T.CompareTo(q.T));
                    foreach (var p in inter)
                        if (chain[chain.Count - 1] != p.Node) chain.Add(p.Node);
                }
                while (chain.Count > 1 && chain[chain.Count - 1] == chain[0]) chain.RemoveAt(chain.Count - 1);
                // A ring with no known height keeps its NaN values and is rejected below.
                FillRingZ(chain, nv, Px, Py, Pz, pz);
                chains.Add(chain);
            }
            Mark("ms_ti_vong");

            // ===== Dựng TIN địa hình xuất: ranh giới vùng xuất, ranh từng vùng và các cạnh bề mặt
            //        (đã chia) làm breakline =====
            var surface = new SurfaceData { Boundary = boundary };
            int degenerate = 0;
            for (int i = 0; i < chains.Count; i++)
            {
                var seq = chains[i];
                // Rings with fewer than 3 nodes or any NaN height are left out; the boundary still
                // constrains the TIN through surface.Boundary and is not counted.
                if (seq.Count < 3 || seq.Any(IsNull)) { if (i > 0) degenerate++; }
                else surface.Breaklines.Add(new Breakline(seq.Select(LocalP).ToList(), true));
            }
            // Every selected surface edge, with its split nodes, is also a breakline, so the new
            // TIN keeps the original facets while the zone outlines cut them at the inserted
            // nodes.
            foreach (var seq in EdgeChains(nv, edgeA, edgeB, edgeSplits))
                surface.Breaklines.Add(new Breakline(seq.Select(LocalP).ToList(), false));
            if (degenerate > 0) warnings.Add($"{degenerate} vùng vật liệu nằm hẳn ngoài bề mặt hoặc quá nhỏ — không in vào địa hình.");
            Mark("ms_ti_chuoi");

            TinModel cut;
            try
            {
                // Builder warnings are passed on with a prefix; only InvalidOperationException is
                // caught.
                var built = TinBuilder.Build(surface, new TinBuildOptions(1e12, 1e-5, EdgeMode.KeepPoints));
                cut = built.Tin;
                foreach (var w in built.Warnings) warnings.Add($"Dựng địa hình xuất 3D: {w}");
            }
            catch (InvalidOperationException ex)
            {
                warnings.Add($"Không dựng được địa hình trong vùng xuất: {ex.Message}");
                return meshes;
            }
            Mark("");

            // ===== Vật liệu: vật liệu của tam giác = vùng thắng chứa tâm nó; cao độ bề mặt san =====
            var grid = new ZoneGrid(cleanZones.Select(v => v.Ring).ToList(), x0, y0, x1, y1);
            int nc = cut.TriangleCount, nvc = cut.VertexCount;
            var known = SceneMaterials.All.Select(m => m.Name).ToList();
            // Known scene materials come first in their listed order, then unknown zone materials
            // once each in ordinal order, so material indices are stable from run to run.
            var matList = known
                .Concat(cleanZones.Select(v => v.Zone.Material).Where(m => !known.Contains(m)).Distinct().OrderBy(m => m, StringComparer.Ordinal))
                .ToList();
            var matIdx = new Dictionary<string, int>();
            for (int i = 0; i < matList.Count; i++) matIdx[matList[i]] = i;
            // Throws KeyNotFoundException unless SceneMaterials.All contains both keys.
            int iGrass = matIdx["ZALDELIA_dat_co"], iRock = matIdx["ZALDELIA_da_taluy"];
            var triMat = new int[nc];
            var flatZ = new double[nvc];
            // int.MinValue marks a vertex as not flattened; otherwise flatZ holds its chosen
            // height.
            var flatPri = new int[nvc];
            for (int i = 0; i < nvc; i++) flatPri[i] = int.MinValue;
            double offX = cut.OffsetX, offY = cut.OffsetY;
            bool doRock = options.RockMinArea > 0;
            // Tam giác ngoài mọi vùng, chờ phân loại đá theo mảng khi có diện tích tối thiểu.
            var rockFallback = new bool[nc];
            for (int t = 0; t < nc; t++)
            {
                var (ta, tb, tc) = cut.Triangle(t);
                double cx = (cut.X[ta] + cut.X[tb] + cut.X[tc]) / 3.0 + offX;
                double cy = (cut.Y[ta] + cut.Y[tb] + cut.Y[tc]) / 3.0 + offY;
                // Triangles whose world centroid is off the source surface get -1 and go into no
                // mesh.
                if (!tin.TryGetZ(cx, cy, out _)) { triMat[t] = -1; continue; }
                int win = -1, san = -1;
                // win is the best containing zone of any kind; san is the best containing zone
                // that has a FlattenZ. They are chosen separately, so a higher-priority zone can
                // set the material while a lower one still flattens.
                foreach (int k in grid.At(cx, cy))
                    if (grid.Contains(k, cx, cy))
                    {
                        var z = cleanZones[k].Zone;
                        if (win < 0 || Better(z, grid.Area(k), cleanZones[win].Zone, grid.Area(win))) win = k;
                        if (z.FlattenZ is not null && (san < 0 || Better(z, grid.Area(k), cleanZones[san].Zone, grid.Area(san)))) san = k;
                    }
                if (win >= 0) triMat[t] = matIdx[cleanZones[win].Zone.Material];
                else if (doRock) { triMat[t] = iGrass; rockFallback[t] = true; }
                else triMat[t] = TinRegions.TriangleSlope(cut, t, degrees: true) is { } slp && slp > options.RockSlopeDeg ? iRock : iGrass;
                // Flattening is stored per vertex, so vertices on a pad outline also move and the
                // neighbouring outside triangles slope onto the pad. The higher priority wins at a
                // vertex and equal priority keeps the lower height: priority-1 heights 5 and 3
                // leave 3, and a priority-2 height of 8 overrides both.
                if (san >= 0)
                {
                    var z = cleanZones[san].Zone;
                    double h = z.FlattenZ.Value;
                    foreach (int n in new[] { ta, tb, tc })
                        if (z.Priority > flatPri[n] || (z.Priority == flatPri[n] && h < flatZ[n])) { flatPri[n] = z.Priority; flatZ[n] = h; }
                }
            }

            // Tam giác ngoài vùng: phân loại đá / cỏ theo mảng liền.
            if (doRock)
            {
                // fanFd lists three vertex ids per triangle; fcand marks triangles that will be
                // emitted, and any tells whether there is anything to classify.
                var fanFd = new int[3 * nc];
                var fcand = new bool[nc];
                bool any = false;
                for (int t = 0; t < nc; t++)
                {
                    var (ta, tb, tc) = cut.Triangle(t);
                    int b = 3 * t;
                    fanFd[b] = ta;
                    fanFd[b + 1] = tb;
                    fanFd[b + 2] = tc;
                    fcand[t] = triMat[t] >= 0;
                    any |= rockFallback[t];
                }
                if (any)
                {
                    var smooth = RockSmoothing.Classify(cut.X, cut.Y, cut.Z, fanFd, rockFallback,
                        options.RockSlopeDeg, options.RockMinArea, out int nP, fcand);
                    // Only fallback triangles take the classifier result; zone triangles keep
                    // their zone material.
                    for (int t = 0; t < nc; t++) if (rockFallback[t]) triMat[t] = smooth[t] ? iRock : iGrass;
                    AddStat(stats, "rock_patches", nP);
                }
                Mark("ms_ti_da");
            }
            // Triangles grouped by material index in ascending triangle order; a null entry means
            // no triangle uses that material.
            var matTris = new List<int>[matList.Count];
            for (int t = 0; t < nc; t++)
                if (triMat[t] >= 0) (matTris[triMat[t]] ??= new List<int>()).Add(t);
            // Tọa độ đỉnh mesh tính theo gốc cảnh.
            double lx = offX - origin.X, ly = offY - origin.Y;
            // ===== Mỗi vật liệu một mesh, đỉnh đánh số riêng cho từng mesh =====
            int triCount = 0, rockCount = 0, vertexCount = 0;
            // map turns cut vertex ids into the current mesh's ids; it is reset for each material,
            // so a vertex on a material border is duplicated in each mesh.
            int[] map = new int[nvc];
            for (int m2 = 0; m2 < matList.Count; m2++)
            {
                var tris = matTris[m2];
                if (tris is null) continue;
                var mesh = new SceneMesh { Name = "Địa hình – " + MaterialName(matList[m2]), Role = SceneRole.TerrainPoint, Material = matList[m2] };
                mesh.Extras["surface"] = surfaceName;
                mesh.Extras["material"] = matList[m2];
                for (int v = 0; v < nvc; v++) map[v] = -1;
                // Adds a vertex on first use with its flattened height if it has one, and with
                // planar UVs equal to its scene x and y as floats.
                int Snap(int v)
                {
                    if (map[v] >= 0) return map[v];
                    double x = cut.X[v] + lx, y = cut.Y[v] + ly;
                    map[v] = mesh.AddVertex(x, y, flatPri[v] != int.MinValue ? flatZ[v] : cut.Z[v]);
                    mesh.Uvs.Add((float)x);
                    mesh.Uvs.Add((float)y);
                    return map[v];
                }
                foreach (int t in tris)
                {
                    var (ta, tb, tc) = cut.Triangle(t);
                    // Bỏ tam giác suy biến, đưa các tam giác còn lại về chiều ngược kim đồng hồ.
                    double d = (cut.X[tb] - cut.X[ta]) * (cut.Y[tc] - cut.Y[ta]) - (cut.X[tc] - cut.X[ta]) * (cut.Y[tb] - cut.Y[ta]);
                    // d is twice the signed plan area; near-zero triangles are dropped and
                    // negative ones get two corners swapped.
                    if (Math.Abs(d) < 1e-12) continue;
                    if (d < 0) (tb, tc) = (tc, tb);
                    mesh.Indices.Add(Snap(ta));
                    mesh.Indices.Add(Snap(tb));
                    mesh.Indices.Add(Snap(tc));
                    triCount++;
                    // Counts rock-material triangles whether the zone, the slope or the patch
                    // classifier set them.
                    if (m2 == iRock) rockCount++;
                }
                // A material whose triangles were all degenerate yields no mesh.
                if (mesh.Indices.Count == 0) continue;
                vertexCount += mesh.VertexCount;
                meshes.Add(mesh);
            }
            if (triCount == 0) warnings.Add($"Vùng xuất không giao bề mặt \"{surfaceName}\" — không có tam giác địa hình.");
            AddStat(stats, "terrain_vertices", vertexCount);
            AddStat(stats, "terrain_triangles", triCount);
            AddStat(stats, "rock_triangles", rockCount);
            return meshes;

            // --- cục bộ ---

            int AddEdge(int a, int b)
            {
                if (a > b) (a, b) = (b, a);
                // Unique because b < nv: with nv = 100, edge (7, 3) becomes key 3 * 100 + 7 = 307.
                long key = (long)a * nv + b;
                if (!edgeIndex.TryGetValue(key, out int e)) { edgeIndex[key] = e = edgeA.Count; edgeA.Add(a); edgeB.Add(b); }
                return e;
            }

            // Position lookup for either id range; results are in the local frame.
            double Px(int id) => id >= nv ? px[id - nv] : tin.X[id];
            double Py(int id) => id >= nv ? py[id - nv] : tin.Y[id];
            double Pz(int id) => id >= nv ? pz[id - nv] : tin.Z[id];

            int AddNode(double x, double y, double z)
            {
                px.Add(x); py.Add(y); pz.Add(z);
                // Created ids run from nv upward in creation order.
                return nv + px.Count - 1;
            }

            // s is the fraction along the edge from edgeA to edgeB; EdgeChains sorts by it.
            void AddSplit(int e, double s, int p)
            {
                if (!edgeSplits.TryGetValue(e, out var lst)) edgeSplits[e] = lst = new List<(double T, int Node)>();
                lst.Add((s, p));
            }

            (long I, long J) SKey(double x, double y) => ((long)Math.Floor(x / cell), (long)Math.Floor(y / cell));
            // Adds the surface offset back, so breakline points share the world frame of the
            // boundary.
            P3 LocalP(int id) => new P3(Px(id) + ox, Py(id) + oy, Pz(id));

            // Đỉnh chưa có cao độ thì không đưa được vào TinBuilder.
            bool IsNull(int id) => double.IsNaN(Pz(id));
        }

        // Vùng thắng khi ưu tiên cao hơn, hoặc cùng ưu tiên thì diện tích nhỏ hơn.
        private static bool Better(AreaZone a, double areaA, AreaZone b, double areaB)
            => a.Priority > b.Priority || (a.Priority == b.Priority && areaA < areaB);

        /// <summary>
        /// Adds n to the current count for key, starting from 0, so repeated calls accumulate.
        /// </summary>
        internal static void AddStat(Dictionary<string, int> stats, string key, int n)
            => stats[key] = (stats.TryGetValue(key, out int v) ? v : 0) + n;

        /// <summary>
        /// z component of the 2D cross product; its sign tells which side of a the vector b lies
        /// on.
        /// </summary>
        private static double Cross(double ax, double ay, double bx, double by) => ax * by - ay * bx;
        private static double Dist(double ax, double ay, double bx, double by) => Math.Sqrt((ax - bx) * (ax - bx) + (ay - by) * (ay - by));

        /// <summary>Bỏ đỉnh NaN, đỉnh trùng liên tiếp và đỉnh cuối trùng đỉnh đầu.</summary>
        internal static List<(double X, double Y)> CleanRing(IReadOnlyList<(double X, double Y)> ring)
        {
            // Example: (0,0), (0,0), (1,0), (1,1), (0,0) becomes (0,0), (1,0), (1,1). Empty or
            // all-NaN input returns an empty list.
            var r = new List<(double X, double Y)>(ring.Count);
            foreach (var p in ring)
            {
                if (double.IsNaN(p.X) || double.IsNaN(p.Y)) continue;
                if (r.Count == 0 || Dist(r[r.Count - 1].X, r[r.Count - 1].Y, p.X, p.Y) > 1e-6) r.Add(p);
            }
            while (r.Count > 1 && Dist(r[r.Count - 1].X, r[r.Count - 1].Y, r[0].X, r[0].Y) <= 1e-6) r.RemoveAt(r.Count - 1);
            return r;
        }

        /// <summary>Nội suy tuyến tính theo chiều dài dọc vòng cao độ các đỉnh NaN nằm giữa hai đỉnh đã có cao độ.</summary>
        private static void FillRingZ(List<int> seq, int nv, Func<int, double> x, Func<int, double> y, Func<int, double> z, List<double> pz)
        {
            // a is the first chain position with a known height; if there is none, nothing
            // changes.
            int m = seq.Count, a = -1;
            for (int i = 0; i < m && a < 0; i++) if (!double.IsNaN(z(seq[i]))) a = i;
            if (a < 0) return;
            int prev = a;
            var run = new List<int>();
            var cum = new List<double>();
            // s runs up to m so the walk wraps back to a and closes the last gap. Example: prev
            // height 10, two NaN nodes 1 and 2 along, end height 16 at 3 gives 12 and 14. With one
            // known node, every other node takes its height.
            for (int s = 1; s <= m; s++)
            {
                int end = (a + s) % m;
                if (double.IsNaN(z(seq[end]))) continue;
                run.Clear();
                for (int i = (prev + 1) % m; i != end; i = (i + 1) % m) run.Add(i);
                if (run.Count > 0)
                {
                    double z0 = z(seq[prev]), z1 = z(seq[end]);
                    double total = 0; cum.Clear();
                    int last = prev;
                    foreach (int i in run.Append(end))
                    {
                        double dx = x(seq[i]) - x(seq[last]), dy = y(seq[i]) - y(seq[last]);
                        total += Math.Sqrt(dx * dx + dy * dy);
                        cum.Add(total);
                        last = i;
                    }
                    for (int j = 0; j < run.Count; j++)
                        pz[seq[run[j]] - nv] = total > 0 ? z0 + (z1 - z0) * cum[j] / total : z0;
                }
                prev = end;
            }
        }

        /// <summary>Nối các cạnh bề mặt thành chuỗi; điểm chia trên cạnh được chèn theo chiều đi của chuỗi.</summary>
        private static List<List<int>> EdgeChains(int nv, List<int> edgeA, List<int> edgeB, Dictionary<int, List<(double T, int Node)>> splits)
        {
            // Compressed incidence list: inc[start[v]] up to inc[start[v+1]] holds the edges that
            // touch vertex v.
            int E = edgeA.Count;
            var start = new int[nv + 1];
            // Counts are stored one slot ahead, so the prefix sum turns them into start offsets.
            for (int e = 0; e < E; e++) { start[edgeA[e] + 1]++; start[edgeB[e] + 1]++; }
            for (int v = 0; v < nv; v++) start[v + 1] += start[v];
            var inc = new int[2 * E];
            var fill = new int[nv];
            for (int e = 0; e < E; e++)
            {
                inc[start[edgeA[e]] + fill[edgeA[e]]++] = e;
                inc[start[edgeB[e]] + fill[edgeB[e]]++] = e;
            }
            var ptr = new int[nv];
            var used = new bool[E];
            // ptr[v] only moves forward past used edges, so the searches over a whole walk take
            // linear time in total.
            int NextEdge(int v)
            {
                while (start[v] + ptr[v] < start[v + 1] && used[inc[start[v] + ptr[v]]]) ptr[v]++;
                return start[v] + ptr[v] < start[v + 1] ? inc[start[v] + ptr[v]] : -1;
            }
            // Appends edge e walked from vertex from: its split nodes in ascending T when walking
            // edgeA to edgeB and descending otherwise, then the far end, skipping repeats of the
            // last node.
            void Append(List<int> chain, int e, int from)
            {
                bool fwd = edgeA[e] == from;
                if (splits.TryGetValue(e, out var lst))
                {
                    lst.Sort((p, q) => p.T.CompareTo(q.T));
                    if (fwd)
                        foreach (var p in lst) { if (chain[chain.Count - 1] != p.Node) chain.Add(p.Node); }
                    else
                        for (int i = lst.Count - 1; i >= 0; i--) if (chain[chain.Count - 1] != lst[i].Node) chain.Add(lst[i].Node);
                }
                int to = fwd ? edgeB[e] : edgeA[e];
                if (chain[chain.Count - 1] != to) chain.Add(to);
            }
            var result = new List<List<int>>();
            // Each unused edge starts a chain at its edgeA and is extended greedily forward only,
            // so every edge lands in exactly one chain and chains may meet at shared vertices.
            for (int s = 0; s < E; s++)
            {
                if (used[s]) continue;
                used[s] = true;
                var chain = new List<int> { edgeA[s] };
                Append(chain, s, edgeA[s]);
                int cur = edgeB[s];
                int e = NextEdge(cur);
                while (e >= 0)
                {
                    used[e] = true;
                    Append(chain, e, cur);
                    cur = edgeA[e] == cur ? edgeB[e] : edgeA[e];
                    e = NextEdge(cur);
                }
                if (chain.Count >= 2) result.Add(chain);
            }
            return result;
        }

        /// <summary>Lưới tra nhanh vùng chứa một điểm: hộp bao rồi kiểm tra đa giác.</summary>
        private sealed class ZoneGrid
        {
            /// <summary>
            /// Zone indices whose bounding box touches each cell, row-major at j * _nx + i; null
            /// means no zone.
            /// </summary>
            private readonly List<int>[] _cells;
            private readonly List<(double MinX, double MinY, double MaxX, double MaxY)> _box = new List<(double, double, double, double)>();
            private readonly List<PolygonIndex> _poly = new List<PolygonIndex>();
            private readonly List<double> _area = new List<double>();

            private readonly double _x0, _y0, _cell;
            private readonly int _nx, _ny;

            private static readonly List<int> Empty = new List<int>();

            public ZoneGrid(List<List<(double X, double Y)>> rings, double x0, double y0, double x1, double y1)
            {
                _x0 = x0; _y0 = y0;
                // The grid has at most about 64 cells along the longer side; e.g. a 320 by 100 box
                // gives cells of 5, laid out 64 by 20.
                _cell = Math.Max(Math.Max(x1 - x0, y1 - y0) / 64.0, 1e-3);
                _nx = Math.Max(1, (int)Math.Ceiling((x1 - x0) / _cell));
                _ny = Math.Max(1, (int)Math.Ceiling((y1 - y0) / _cell));
                _cells = new List<int>[_nx * _ny];
                for (int k = 0; k < rings.Count; k++)
                {
                    var r = rings[k];
                    var bb = (MinX: r.Min(p => p.X), MinY: r.Min(p => p.Y), MaxX: r.Max(p => p.X), MaxY: r.Max(p => p.Y));
                    _box.Add(bb);
                    _poly.Add(new PolygonIndex(r));
                    _area.Add(Polygon2D.Area(r));
                    // Clamping puts zone boxes that reach outside the grid into its border cells.
                    int i0 = Clamp((int)Math.Floor((bb.MinX - x0) / _cell), _nx);
                    int i1 = Clamp((int)Math.Floor((bb.MaxX - x0) / _cell), _nx);
                    int j0 = Clamp((int)Math.Floor((bb.MinY - y0) / _cell), _ny);
                    int j1 = Clamp((int)Math.Floor((bb.MaxY - y0) / _cell), _ny);
                    for (int i = i0; i <= i1; i++)
                        for (int j = j0; j <= j1; j++)
                            (_cells[j * _nx + i] ?? (_cells[j * _nx + i] = new List<int>())).Add(k);
                }
            }

            private static int Clamp(int v, int n) => v < 0 ? 0 : (v >= n ? n - 1 : v);
            public List<int> At(double x, double y)
            {
                int i = (int)Math.Floor((x - _x0) / _cell), j = (int)Math.Floor((y - _y0) / _cell);
                // Points outside the grid get the shared Empty list, which callers must not
                // modify.
                return i < 0 || j < 0 || i >= _nx || j >= _ny ? Empty : (_cells[j * _nx + i] ?? Empty);
            }
            public bool Contains(int k, double x, double y)
            {
                var b = _box[k];
                // The cheap box test runs before the polygon test.
                return x >= b.MinX && x <= b.MaxX && y >= b.MinY && y <= b.MaxY && _poly[k].Contains(x, y);
            }
            public double Area(int k) => _area[k];
        }
    }
}
