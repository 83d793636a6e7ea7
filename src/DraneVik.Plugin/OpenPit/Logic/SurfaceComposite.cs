/*
 * Blends a terrain TIN and a design TIN into one surface: at each place either the design wins or
 * the terrain is kept, as decided by DesignChosen for the mode. Build first collects surviving
 * vertices in a shared PointSnap. It then adds points where the height difference (design minus
 * terrain) changes sign along edges, and clips both surfaces' breaklines to the regions each
 * keeps. Finally it adds the zero contour of that difference, triangulates, and drops triangles
 * outside the allowed area. Region tests everywhere rely on TryGetZ failing outside a TIN, so each
 * surface's footprint acts as a boundary. ExactVolume reuses TinTinVolume and zeroes the side the
 * mode discards.
 */
using System;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Ghép bề mặt địa hình (nền) và bề mặt thiết kế thành một bề mặt theo chế độ
/// Đào / Đắp / Cả hai; kèm thể tích theo chế độ.
/// </summary>
public static class SurfaceComposite
{
    /// <summary>
    /// Tolerance for height comparisons, sign tests and bisection stop distances; differences
    /// within ±Eps count as neither above nor below, so in Fill mode a design only 0.0000005 above
    /// terrain is not chosen.
    /// </summary>
    public const double Eps = 1e-6;
    /// <summary>Dung sai gộp đỉnh.</summary>
    public const double SnapTolerance = 0.001;

    /// <summary>Văn bản giải thích chế độ cho hộp thoại/log.</summary>
    public static string ModeText(ComposeMode m) => m switch
    {
        ComposeMode.Cut => "Đào — lấy mặt thấp hơn (moong)",
        ComposeMode.Fill => "Đắp — lấy mặt cao hơn (bãi thải)",
        _ => "Cả hai — thiết kế trong vùng thiết kế",
    };

    /// <summary>Mặt thiết kế thắng tại một điểm nền cho mode (không tính ngoài vùng thiết kế).</summary>
    public static bool DesignChosen(ComposeMode mode, double zTerrain, double zDesign) => mode switch
    {
        ComposeMode.Cut => zDesign < zTerrain - Eps,
        ComposeMode.Fill => zDesign > zTerrain + Eps,
        _ => true,
    };

    /// <summary>Z tại (x,y): mặt thiết kế trong vùng thiết kế theo mode, nếu không thì mặt nền.</summary>
    public static double? ComposedZ(TinModel terrain, TinModel design, ComposeMode mode, double x, double y)
    {
        // Outside the terrain there is no composed height at all, even where the design exists.
        if (!terrain.TryGetZ(x, y, out double zt)) return null;
        // Inside the terrain but outside the design, the terrain height stands.
        if (!design.TryGetZ(x, y, out double zd)) return zt;
        // Example in Cut mode: terrain 100 with design 95 gives 95, while design 105 gives 100. In
        // Both mode the design height is always returned where it exists.
        return DesignChosen(mode, zt, zd) ? zd : zt;
    }

    /// <summary>
    /// Thể tích theo mode: Đào bỏ phần đắp, Đắp bỏ phần đào, Cả hai giữ nguyên.
    /// </summary>
    public static TinTinResult ExactVolume(TinModel terrain, TinModel design, ComposeMode mode,
        System.Collections.Generic.IReadOnlyList<(double X, double Y)>? boundary = null)
    {
        // Cut and fill are computed over the full comparison within the optional boundary; the
        // mode only zeroes the discarded side in a record copy, leaving the other side unchanged.
        var r = TinTinVolume.Compute(terrain, design, boundary);
        return mode switch
        {
            ComposeMode.Cut => r with { Fill = 0 },
            ComposeMode.Fill => r with { Cut = 0 },
            _ => r,
        };
    }

    /// <summary>
    /// Dựng bề mặt ghép. gPoints mang z = Z_tk - Z_nen tại các đỉnh nằm trong cả hai mặt
    /// và tại chân đường giao (z = 0).
    /// </summary>
    public static CompositeResult Build(TinModel terrain, TinModel design,
        System.Collections.Generic.IReadOnlyList<Breakline> terrainLines,
        System.Collections.Generic.IReadOnlyList<Breakline> designLines,
        ComposeMode mode, double maxEdge = 0, bool union = false)
    {
        // Warnings accumulate through the whole build and end up both in the result and in the
        // returned TIN result.
        var warnings = new System.Collections.Generic.List<string>();
        // Every vertex of the final surface passes through this snapper, so points closer than
        // SnapTolerance in X and Y merge into the first one added; the order of Add calls
        // therefore decides which height survives.
        var snap = new PointSnap(SnapTolerance);
        // Holds (x, y, design minus terrain) samples wherever both surfaces exist; Daylight
        // triangulates them, and an empty list means the surfaces do not overlap.
        var gPoints = new System.Collections.Generic.List<P3>();

        // 1) Đỉnh: nền giữ ở nơi thiết kế không thắng; đỉnh thiết kế chỉ khi nằm trong nền
        // và thắng theo mode (Union: cả đỉnh ngoài nền).
        var usedT = UsedVertices(terrain);
        // Vertices not referenced by any triangle are skipped, so orphaned points never enter the
        // composite.
        var usedD = UsedVertices(design);
        // gT[i] is design minus terrain at terrain vertex i, or null where the design has no
        // height; the edge scan below reads it.
        var gT = new double?[terrain.VertexCount];
        for (int i = 0; i < terrain.VertexCount; i++)
        {
            if (!usedT[i]) continue;
            var pt = terrain.World(i);
            // A terrain vertex is kept unless the design wins there; vertices outside the design
            // are always kept.
            bool boundary = true;
            if (design.TryGetZ(pt.X, pt.Y, out double zd))
            {
                // Example: a terrain vertex at 120 under a design at 112 gives gT = -8; in Cut
                // mode the design wins, so this terrain vertex is not added.
                gT[i] = zd - pt.Z;
                gPoints.Add(new P3(pt.X, pt.Y, zd - pt.Z));
                boundary = !DesignChosen(mode, pt.Z, zd);
            }
            if (boundary) snap.Add(pt);
        }
        // gD mirrors gT for design vertices, with the same design-minus-terrain sign.
        double?[] gD = new double?[design.VertexCount];
        int outD = 0;
        for (int j = 0; j < design.VertexCount; j++)
        {
            if (!usedD[j]) continue;
            var pt = design.World(j);
            // A design vertex beyond the terrain has no comparison height; it is added only in
            // union mode, otherwise it is counted as dropped.
            if (!terrain.TryGetZ(pt.X, pt.Y, out double zt))
            {
                if (union) snap.Add(pt);       // hẫng: lưới Union = ghép nguyên
                else outD++;
                continue;
            }
            gD[j] = pt.Z - zt;
            gPoints.Add(new P3(pt.X, pt.Y, pt.Z - zt));
            // In Both mode this adds every design vertex lying over terrain.
            if (DesignChosen(mode, zt, pt.Z)) snap.Add(pt);
        }
        if (outD > 0)
            warnings.Add($"{outD} đỉnh thiết kế nằm ngoài bề mặt nền — bỏ (bề mặt ghép chỉ trong phạm vi địa hình).");

        // 2) Chân đường giao hai mặt trên các cạnh có hiệu cao độ đổi dấu.
        int roots = 0;
        // In Both mode a crossing is only recorded as a zero sample, because the design replaces
        // terrain regardless of sign; in the other modes it also becomes a surface vertex so the
        // switch between surfaces is sharp.
        void addRoot(P3 t)
        {
            if (mode != ComposeMode.Both) snap.Add(t);
            gPoints.Add(new P3(t.X, t.Y, 0)); roots++;
        }
        foreach (var (a, b) in Edges(terrain))
        {
            // Only edges with both ends over the other surface and a strict sign change beyond Eps
            // are searched; merely touching zero is not a crossing.
            if (gT[a] is not { } ga || gT[b] is not { } gb) continue;
            if (!Opposite(ga, gb)) continue;
            var r = Root(terrain.World(a), terrain.World(b), ga, design, lineIsTerrain: true);
            if (r is not null) addRoot(r.Value);
        }
        // Design edges are scanned as well, since the intersection can cross a design edge between
        // terrain vertices where no terrain edge changes sign.
        foreach (var (a, b) in Edges(design))
        {
            if (gD[a] is not { } ga || gD[b] is not { } gb) continue;
            if (!Opposite(ga, gb)) continue;
            var r = Root(design.World(a), design.World(b), ga, terrain, lineIsTerrain: false);
            if (r is not null) addRoot(r.Value);
        }

        // 3) Đường gãy: đường thiết kế (kèm cạnh gấp) cắt theo vùng thiết kế thắng, đường nền
        // cắt theo vùng nền giữ lại, cộng đường đồng mức 0 (ngoài chế độ Cả hai).
        double step = System.Math.Max(0.25, System.Math.Min(terrain.IndexCell, design.IndexCell) / 4.0);
        // Crease edges of the design mesh are treated as breaklines so sharp bench and slope edges
        // survive retriangulation.
        var designLinesMerged = designLines.Concat(Creases(design)).ToList();
        var designLinesClip = designLinesMerged
            .SelectMany(l => ClipPolyline(l.Points, l.Closed, designKeep, step)).ToList();
        // Lines with fewer than two points are discarded; lines entirely beyond the design's
        // bounding box are kept whole without sampled clipping.
        var terrainLinesClip = terrainLines.Where(l => l.Points.Count >= 2)
            .SelectMany(l => outsideDesign(l)
                ? new System.Collections.Generic.List<Breakline> { l }
                : ClipPolyline(l.Points, l.Closed, terrainKeep, step))
            .ToList();
        // Daylight lines are computed in Both mode too, where they are returned but not inserted
        // as breaklines; union mode skips them.
        var designLinesD = union ? new System.Collections.Generic.List<Breakline>() :
            Daylight(terrain, design, gPoints, designLinesMerged, bothDefined, step);
        if (mode != ComposeMode.Both && !union)
        {
            // DesignChosen(mode, 0, g) asks whether a design at g beats a terrain at 0. In Cut
            // mode an open-edge vertex with g = -2 counts, while g = +2 and g = -0.3 (within 0.5)
            // do not.
            int nOpen = BoundaryVertices(design).Count(j => gD[j] is { } g && System.Math.Abs(g) > 0.5 && DesignChosen(mode, 0, g));
            if (nOpen > 0) warnings.Add($"Mép thiết kế chưa gặp địa hình ở {nOpen} đỉnh — bề mặt ghép có bậc ở đó; kéo sườn / mặt tầng tới địa hình.");
        }

        var surface = new SurfaceData();
        foreach (var p in snap.Points) surface.Points.Add(p);
        foreach (var l in designLinesClip.Concat(terrainLinesClip).Concat(mode == ComposeMode.Both ? new System.Collections.Generic.List<Breakline>() : designLinesD))
        {
            // Breakline vertices are snapped onto existing surface points so the triangulator sees
            // shared vertices, not near duplicates; consecutive repeats are then removed.
            var pts = Dedup(l.Points.Select(snap.Snap));
            // A closed line stays closed only if at least three distinct points remain.
            if (pts.Count >= 2) surface.Breaklines.Add(new Breakline(pts, l.Closed && pts.Count >= 3));
        }
        // Fewer than three vertices cannot form a triangle, so the build stops before
        // triangulation.
        if (surface.VertexCount < 3) throw new System.InvalidOperationException("Bề mặt ghép không đủ điểm (thiết kế và địa hình không chồng nhau?).");

        // A maxEdge of zero or less means no edge length limit, expressed as 1e12.
        var built = TinBuilder.Build(surface, new TinBuildOptions(maxEdge > 0 ? maxEdge : 1e12, SnapTolerance, EdgeMode.KeepPoints));
        // Triangles whose centroid lies outside the terrain (or outside the design as well in
        // union mode) are removed and added to the builder's clipped count.
        var tin = KeepTriangles(built.Tin, inRange, out int clippedTri);
        warnings.AddRange(built.Warnings);
        if (gPoints.Count == 0 && !union)
            warnings.Add("Thiết kế không chồng lên bề mặt nền — bề mặt ghép giống hệt bề mặt nền.");
        // The warnings list replaces the builder's own list in the returned TIN result; the
        // builder warnings were already appended to it above.
        return new CompositeResult(built with { Tin = tin, ClippedTriangles = built.ClippedTriangles + clippedTri, Warnings = warnings },
            surface, designLinesD, outD, roots, warnings);

        // The design part survives where the design exists and wins; where terrain is absent it
        // survives only in union mode.
        bool designKeep(double x, double y) =>
            design.TryGetZ(x, y, out double zd) && (terrain.TryGetZ(x, y, out double zt) ? DesignChosen(mode, zt, zd) : union);
        // Inside the terrain this is the exact complement of designKeep: terrain stays where the
        // design is absent or loses.
        bool terrainKeep(double x, double y) =>
            terrain.TryGetZ(x, y, out double zt) && (!design.TryGetZ(x, y, out double zd) || !DesignChosen(mode, zt, zd));
        bool bothDefined(double x, double y) => terrain.TryGetZ(x, y, out _) && design.TryGetZ(x, y, out _);
        // Allowed area of the final TIN: the terrain footprint, plus the design footprint in union
        // mode (&& binds tighter than ||).
        bool inRange(double x, double y) => terrain.TryGetZ(x, y, out _) || union && design.TryGetZ(x, y, out _);
        // Bounding-box test only: true guarantees no overlap, but false does not prove the line
        // crosses the design.
        bool outsideDesign(Breakline l) =>
            l.Points.Max(p => p.X) < design.MinX || l.Points.Min(p => p.X) > design.MaxX
            || l.Points.Max(p => p.Y) < design.MinY || l.Points.Min(p => p.Y) > design.MaxY;
    }

    /// <summary>
    /// Đường đồng mức 0 của hiệu cao độ (thiết kế - nền) trong vùng hai mặt cùng có,
    /// gán cao độ nền (hoặc thiết kế nếu ngoài nền).
    /// </summary>
    static System.Collections.Generic.List<Breakline> Daylight(TinModel terrain, TinModel design,
        System.Collections.Generic.List<P3> gPoints, System.Collections.Generic.List<Breakline> designLines,
        System.Func<double, double, bool> bothDefined, double step)
    {
        var outLines = new System.Collections.Generic.List<Breakline>();
        // Chỉ có nghĩa khi hai mặt cắt nhau.
        if (gPoints.Count < 3 || gPoints.All(p => p.Z > Eps) || gPoints.All(p => p.Z < -Eps)) return outLines;
        var dl = new SurfaceData();
        dl.Points.AddRange(gPoints);
        // Design lines clipped to where both surfaces exist become breaklines of the difference
        // field, so the zero contour follows the design's sharp edges instead of cutting across
        // them.
        foreach (var clipped in designLines.SelectMany(l => ClipPolyline(l.Points, l.Closed, bothDefined, step)))
        {
            var q = new System.Collections.Generic.List<P3>();
            foreach (var p in clipped.Points)
                if (terrain.TryGetZ(p.X, p.Y, out double zt))
                    q.Add(new P3(p.X, p.Y, p.Z - zt));
            // Points where the terrain lookup fails are dropped, so a closed line stays closed
            // only if no point was lost.
            if (q.Count >= 2) dl.Breaklines.Add(new Breakline(q, clipped.Closed && q.Count == clipped.Points.Count));
        }
        TinModel gTin;
        // If triangulating or clipping the difference field throws InvalidOperationException, e.g.
        // when KeepTriangles finds no triangle inside both surfaces, no daylight lines are
        // returned and the build continues.
        try
        {
            gTin = KeepTriangles(TinBuilder.Build(dl, new TinBuildOptions(1e12, SnapTolerance, EdgeMode.KeepPoints)).Tin, bothDefined, out _);
        }
        catch (System.InvalidOperationException) { return outLines; }
        // Only contours at level zero are kept from ContourBuilder's output.
        foreach (var c in ContourBuilder.Build(gTin, 1e7, 0).Where(cl => System.Math.Abs(cl.Level) < 1e-9))
        {
            // Contour points lie in the difference field, so real heights are restored from the
            // terrain, then the design, else 0.
            var pts = c.Points.Select(p => new P3(p.Item1, p.Item2,
                terrain.TryGetZ(p.Item1, p.Item2, out double zt) ? zt
                : design.TryGetZ(p.Item1, p.Item2, out double zd) ? zd : 0)).ToList();
            if (pts.Count >= 2) outLines.Add(new Breakline(pts, c.Closed));
        }
        return outLines;
    }

    /// <summary>
    /// Cắt polyline theo vùng keep: lấy mẫu mỗi step, điểm biên tìm bằng chia đôi.
    /// Polyline kín nằm trọn trong vùng giữ nguyên là vòng kín.
    /// </summary>
    public static System.Collections.Generic.List<Breakline> ClipPolyline(System.Collections.Generic.IReadOnlyList<P3> pts,
        bool closed, System.Func<double, double, bool> keep, double step)
    {
        // Works on a copy; a closed polyline gets its first point appended unless already
        // repeated, so the closing segment is sampled too.
        var pl = pts.ToList();
        if (closed && pl.Count > 2 && !Near(pl[0], pl[pl.Count - 1])) pl.Add(pl[0]);
        // Empty or single-point input, or a non-positive step, yields no pieces.
        if (pl.Count < 2 || step <= 0) return new System.Collections.Generic.List<Breakline>();

        var pieces = new System.Collections.Generic.List<System.Collections.Generic.List<P3>>();
        bool startIn = keep(pl[0].X, pl[0].Y);
        // cur is the piece being built while the walk is inside the keep region; null means
        // currently outside.
        System.Collections.Generic.List<P3>? cur = startIn ? new System.Collections.Generic.List<P3> { pl[0] } : null;
        bool allIn = startIn, prevIn = startIn;
        P3 prev = pl[0];
        for (int k = 1; k < pl.Count; k++)
        {
            P3 a = pl[k - 1], b = pl[k];
            // Each segment is split into n equal samples no longer than step, e.g. length 2.6 with
            // step 1 gives n = 3; a region narrower than the spacing can be missed.
            int n = System.Math.Max(1, (int)System.Math.Ceiling(Dist(a, b) / step));
            for (int s = 1; s <= n; s++)
            {
                // The final sample is b itself, so original vertices are not perturbed by
                // rounding.
                P3 q = s == n ? b : Lerp(a, b, (double)s / n);
                bool inside = keep(q.X, q.Y);
                if (inside != prevIn)
                {
                    // The boundary point lies between the previous sample and this one, refined to
                    // within Eps.
                    P3 cross = Bisect(prev, q, prevIn, keep);
                    if (prevIn)
                    {
                        cur!.Add(cross);
                        pieces.Add(cur);
                        cur = null;
                    }
                    else cur = new System.Collections.Generic.List<P3> { cross };
                }
                if (!inside) allIn = false;
                // Intermediate samples are not stored; pieces hold only original vertices and
                // boundary points, so kept geometry follows the input line exactly.
                if (inside && s == n) cur!.Add(b);
                prev = q;
                prevIn = inside;
            }
        }
        if (cur != null) pieces.Add(cur);

        // A closed polyline whose samples were all inside returns as one closed ring, without the
        // appended closing point.
        if (closed && allIn)
        {
            var ring = Dedup(pl.Take(pl.Count - 1));
            if (ring.Count < 3) return new System.Collections.Generic.List<Breakline>();
            return new System.Collections.Generic.List<Breakline> { new Breakline(ring, true) };
        }
        // A closed line starting and ending inside has one run split at the start point, so the
        // last and first pieces are joined; Skip(1) drops the duplicated start vertex.
        if (closed && pieces.Count >= 2 && startIn && prevIn)
        {
            pieces[pieces.Count - 1].AddRange(pieces[0].Skip(1));
            pieces.RemoveAt(0);
        }
        // Pieces no longer than SnapTolerance are dropped as slivers; all remaining pieces are
        // returned open.
        return pieces.Select(p => Dedup(p))
            .Where(p => p.Count >= 2 && Length(p) > SnapTolerance)
            .Select(p => new Breakline(p, false))
            .ToList();
    }

    /// <summary>
    /// Cạnh gấp của mặt lưới: cạnh chung của hai tam giác có pháp tuyến lệch nhau quá minAngleDeg.
    /// </summary>
    internal static System.Collections.Generic.IEnumerable<Breakline> Creases(TinModel tin, double minAngleDeg = 0.5)
    {
        // Normals differ by more than minAngleDeg when their dot product is below
        // cos(minAngleDeg); 0.5 degree gives about 0.99996.
        double cosMin = System.Math.Cos(minAngleDeg * System.Math.PI / 180);
        var normals = new (double X, double Y, double Z)[tin.TriangleCount];
        var owner = new System.Collections.Generic.Dictionary<long, int>();
        // Edge key packs the sorted vertex pair as min * vertexCount + max, unique because max <
        // vertexCount.
        long n = tin.VertexCount;
        for (int t = 0; t < tin.TriangleCount; t++)
        {
            var tri = tin.Triangle(t);
            int i = tri.A, j = tri.B, k = tri.C;
            double ux = tin.X[j] - tin.X[i], uy = tin.Y[j] - tin.Y[i], uz = tin.Z[j] - tin.Z[i];
            double vx = tin.X[k] - tin.X[i], vy = tin.Y[k] - tin.Y[i], vz = tin.Z[k] - tin.Z[i];
            double nx = uy * vz - uz * vy;
            double ny = uz * vx - ux * vz;
            double nz = ux * vy - uy * vx;
            // Normals are flipped to point up, so triangle winding does not matter.
            if (nz < 0) { nx = -nx; ny = -ny; nz = -nz; }
            double len = System.Math.Sqrt(nx * nx + ny * ny + nz * nz);
            // Degenerate triangles get a vertical normal instead of dividing by zero.
            normals[t] = len < 1e-12 ? (0, 0, 1) : (nx / len, ny / len, nz / len);
            foreach (var (a, b) in new[] { (i, j), (j, k), (k, i) })
            {
                long key = System.Math.Min(a, b) * n + System.Math.Max(a, b);
                // The first triangle on an edge records itself; a later one compares against it,
                // and normals[other] is already filled because owner only holds earlier indices.
                if (!owner.TryGetValue(key, out int other))
                {
                    owner[key] = t;
                    continue;
                }
                var na = normals[other];
                var nb = normals[t];
                if (na.X * nb.X + na.Y * nb.Y + na.Z * nb.Z < cosMin)
                    yield return new Breakline(new[] { tin.World(a), tin.World(b) }, false);
            }
        }
    }

    /// <summary>Đỉnh thuộc cạnh hở của mặt lưới (cạnh chỉ được 1 tam giác): mép hẫng.</summary>
    static System.Collections.Generic.HashSet<int> BoundaryVertices(TinModel tin)
    {
        var count = new System.Collections.Generic.Dictionary<long, int>();
        long n = tin.VertexCount;
        for (int i = 0; i < tin.TriangleCount; i++)
        {
            var t = tin.Triangle(i);
            foreach (var (a, b) in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                long key = System.Math.Min(a, b) * n + System.Math.Max(a, b);
                count[key] = count.TryGetValue(key, out int c) ? c + 1 : 1;
            }
        }
        var result = new System.Collections.Generic.HashSet<int>();
        // Edges counted once belong to a single triangle, so both ends lie on an open edge; the
        // packed key is split back by division and remainder.
        foreach (var kv in count.Where(kv => kv.Value == 1))
        {
            result.Add((int)(kv.Key / n));
            result.Add((int)(kv.Key % n));
        }
        return result;
    }

    /// <summary>
    /// Giữ các tam giác có trọng tâm thoả keep. removed = số tam giác bị bỏ.
    /// </summary>
    public static TinModel KeepTriangles(TinModel tin, System.Func<double, double, bool> keep, out int removed)
    {
        var list = new System.Collections.Generic.List<int>(tin.TriangleCount * 3);
        removed = 0;
        for (int i = 0; i < tin.TriangleCount; i++)
        {
            var t = tin.Triangle(i);
            // The centroid is shifted by the offsets so keep receives world coordinates, matching
            // the points returned by World.
            double cx = (tin.X[t.A] + tin.X[t.B] + tin.X[t.C]) / 3 + tin.OffsetX;
            double cy = (tin.Y[t.A] + tin.Y[t.B] + tin.Y[t.C]) / 3 + tin.OffsetY;
            if (keep(cx, cy)) list.AddRange(new[] { t.A, t.B, t.C });
            else removed++;
        }
        // Keeping no triangle is an error rather than an empty TIN.
        if (list.Count == 0) throw new System.InvalidOperationException("Không còn tam giác nào trong phạm vi bề mặt nền.");
        // When nothing is removed the input is returned; otherwise a model is rebuilt from the
        // same vertex arrays and offsets with the reduced triangle list, unused vertices included.
        if (removed == 0) return tin;
        return new TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y, tin.Z, list.ToArray());
    }

    static bool[] UsedVertices(TinModel tin)
    {
        var used = new bool[tin.VertexCount];
        for (int i = 0; i < tin.TriangleCount; i++)
        {
            var t = tin.Triangle(i);
            used[t.A] = used[t.B] = used[t.C] = true;
        }
        return used;
    }

    /// <summary>
    /// Yields each undirected edge once, in its first-seen orientation, using the same packed key
    /// as Creases.
    /// </summary>
    static System.Collections.Generic.IEnumerable<(int, int)> Edges(TinModel tin)
    {
        var seen = new System.Collections.Generic.HashSet<long>();
        long n = tin.VertexCount;
        for (int i = 0; i < tin.TriangleCount; i++)
        {
            var t = tin.Triangle(i);
            foreach (var (a, b) in new[] { (t.A, t.B), (t.B, t.C), (t.C, t.A) })
            {
                long key = Math.Min(a, b) * n + Math.Max(a, b);
                if (seen.Add(key)) yield return (a, b);
            }
        }
    }

    /// <summary>
    /// Both values must clear Eps with opposite signs; a value within ±Eps has neither sign.
    /// </summary>
    static bool Opposite(double a, double b) => (a > Eps && b < -Eps) || (a < -Eps && b > Eps);

    /// <summary>
    /// Điểm giao hai mặt trên cạnh (bisection tới ~Eps m). Cạnh nền giữ Z theo cạnh;
    /// cạnh thiết kế lấy Z của mặt nền tại điểm đó.
    /// </summary>
    static P3? Root(P3 a, P3 b, double ga, TinModel other, bool lineIsTerrain)
    {
        // Bisection over the edge parameter: lo stays on the side with ga's sign and hi on the
        // other; it stops after 60 halvings or once the bracket is shorter than Eps in plan.
        double lo = 0, hi = 1;
        int sign = Math.Sign(ga);
        for (int k = 0; k < 60; k++)
        {
            double m = (lo + hi) / 2;
            var p = Lerp(a, b, m);
            // If a midpoint leaves the other surface, this edge yields no crossing.
            if (!other.TryGetZ(p.X, p.Y, out double zo)) return null;
            // g is design minus terrain whichever surface owns the edge, so its sign is comparable
            // with ga.
            double g = lineIsTerrain ? zo - p.Z : p.Z - zo;
            if (Math.Sign(g) == sign) lo = m; else hi = m;
            if ((hi - lo) * Dist(a, b) < Eps) break;
        }
        var q = Lerp(a, b, (lo + hi) / 2);
        if (lineIsTerrain) return q;
        if (!other.TryGetZ(q.X, q.Y, out double z)) return null;
        return new P3(q.X, q.Y, z);
    }

    /// <summary>Bisection tìm điểm biên của vùng keep giữa hai điểm; trả điểm phía ka.</summary>
    static P3 Bisect(P3 a, P3 b, bool ka, System.Func<double, double, bool> keep)
    {
        // pa stays on the ka side and pb on the other; the return value is always the end inside
        // the keep region, pa when ka is true and pb otherwise.
        var pa = a; var pb = b;
        for (int k = 0; k < 60 && Dist(pa, pb) > Eps; k++)
        {
            var m = Lerp(pa, pb, 0.5);
            if (keep(m.X, m.Y) == ka) pa = m; else pb = m;
        }
        return ka ? pa : pb;
    }

    static P3 Lerp(P3 a, P3 b, double t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
    /// <summary>
    /// Plan distance only; Z is ignored, so tolerances and step lengths are horizontal.
    /// </summary>
    static double Dist(P3 a, P3 b) => Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    static bool Near(P3 a, P3 b) => Math.Abs(a.X - b.X) < 1e-9 && Math.Abs(a.Y - b.Y) < 1e-9;
    static double Length(System.Collections.Generic.List<P3> p)
        { double l = 0; for (int i = 1; i < p.Count; i++) l += Dist(p[i - 1], p[i]); return l; }
    static System.Collections.Generic.List<P3> Dedup(System.Collections.Generic.IEnumerable<P3> pts)
    {
        var outp = new System.Collections.Generic.List<P3>();
        // Only consecutive points within Eps in plan are merged; repeats further apart in the
        // sequence stay.
        foreach (var p in pts) if (outp.Count == 0 || Dist(outp[^1], p) > Eps) outp.Add(p);
        return outp;
    }

    /// <summary>Grid theo ngăn điểm cho gộp đỉnh (chỉ dùng nội bộ, thứ tự ổn định).</summary>
    sealed class PointSnap
    {
        readonly double _tol;
        readonly System.Collections.Generic.Dictionary<(long, long), System.Collections.Generic.List<int>> _cells = [];
        public System.Collections.Generic.List<P3> Points { get; } = [];
        public PointSnap(double tol) { _tol = tol; }
        (long, long) Cell(double x, double y) => ((long)Math.Floor(x / _tol), (long)Math.Floor(y / _tol));
        int Find(double x, double y)
        {
            var (cx0, cy0) = Cell(x, y);
            for (long i = cx0 - 1; i <= cx0 + 1; i++)
                for (long j = cy0 - 1; j <= cy0 + 1; j++)
                    if (_cells.TryGetValue((i, j), out var list))
                        foreach (int n in list)
                            if (Math.Abs(Points[n].X - x) <= _tol && Math.Abs(Points[n].Y - y) <= _tol) return n;
            return -1;
        }
        public void Add(P3 p)
        {
            // A point within tolerance of an existing one is ignored; the first point kept fixes
            // the shared position and height.
            if (Find(p.X, p.Y) >= 0) return;
            var c = Cell(p.X, p.Y);
            if (!_cells.TryGetValue(c, out var li)) _cells[c] = li = [];
            li.Add(Points.Count); Points.Add(p);
        }
        /// <summary>Điểm đã ghép cho toạ độ; trả chính nó nếu không có đỉnh nào gần.</summary>
        public P3 Snap(P3 p) { int n = Find(p.X, p.Y); return n >= 0 ? Points[n] : p; }
    }
}
