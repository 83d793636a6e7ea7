/*
 * Turns cleaned drawing data into a scene document. Build first removes long-edged triangles from
 * the terrain TIN, crops it to the export region and cleans the input. Every later stage then
 * reads that same cropped TIN and one rounded origin, so meshes, routes, labels and instances
 * share a local frame. BuildAreas groups building, water, road and ditch lines into rings, and
 * SplitRoadLines decides which open road lines act as edges and which as centerlines. One warnings
 * list and one stats dictionary run through all stages, and Preview runs only the cleaning and
 * area steps.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Dựng cảnh 3D (scene.json) từ dữ liệu bản vẽ: địa hình, vùng phủ, nhà, nước, tường, đường dây, băng tải,
/// tuyến, đồng mức, cây, nhãn, camera và mặt trời.
/// </summary>
public static class SceneBuilder
{
    /// <summary>Thứ tự ưu tiên ghi cảnh (vùng ưu tiên hơn sẽ ghi đè): nhà = 40, nước = 30, đường = 20, ranh = 25, vẽ phủ = 10.</summary>
    public const int PriorityBuilding = 40, PriorityWater = 30, PriorityRoad = 20, PriorityDitch = 25, PriorityOverlay = 10;

    /// <summary>Trần số đỉnh nét tham chiếu trong scene.json — quá thì bỏ bớt nét.</summary>
    public const int RefMaxVertices = 300_000;

    /// <summary>Hệ số nhân cạnh trung vị khi tự chọn ngưỡng cạnh dài; cũng là dung sai cao độ (m) khi xét nét nằm ngoài TIN.</summary>
    public const double AutoEdgeFactor = 20;

    /// <summary>Ngưỡng cạnh dài tự chọn tối thiểu (m).</summary>
    public const double MinAutoEdge = 150;

    /// <summary>Lề cắt TIN quanh vùng xuất (m).</summary>
    public const double CropMargin = 10;

    /// <summary>Giữ lại các tam giác TIN có hộp bao chạm hộp bao vùng ±<paramref name="margin"/>; không bỏ tam giác nào hoặc không còn tam giác nào thì trả về TIN gốc.</summary>
    public static DraneVik.Plugin.Features.OpenPit.Logic.TinModel CropTo(DraneVik.Plugin.Features.OpenPit.Logic.TinModel tin, System.Collections.Generic.IReadOnlyList<(double X, double Y)> region, double margin)
    {
        // The box is widened by the margin and shifted by the TIN offset, because the X and Y
        // arrays are compared as offset-relative values while region points are absolute. Example:
        // region X 1000..1200, margin 10, OffsetX 900 gives a local range of 90..310. An empty
        // region makes Min throw, which is why Build calls this only with at least three points.
        var minX = region.Min(p => p.X) - margin - tin.OffsetX;
        var maxX = region.Max(p => p.X) + margin - tin.OffsetX;
        var minY = region.Min(p => p.Y) - margin - tin.OffsetY;
        var maxY = region.Max(p => p.Y) + margin - tin.OffsetY;
        // Capacity is sized for the case where every triangle is kept.
        var idx = new System.Collections.Generic.List<int>(tin.TriangleCount * 3);
        for (var t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            var tMinX = System.Math.Min(tin.X[a], System.Math.Min(tin.X[b], tin.X[c]));
            var tMaxX = System.Math.Max(tin.X[a], System.Math.Max(tin.X[b], tin.X[c]));
            var tMinY = System.Math.Min(tin.Y[a], System.Math.Min(tin.Y[b], tin.Y[c]));
            var tMaxY = System.Math.Max(tin.Y[a], System.Math.Max(tin.Y[b], tin.Y[c]));
            // Only bounding boxes are compared. A triangle is dropped only when its box lies
            // wholly to one side of the widened region box, so triangles near the corners can
            // survive.
            if (tMaxX < minX || tMinX > maxX || tMaxY < minY || tMinY > maxY) continue;
            idx.Add(a); idx.Add(b); idx.Add(c);
        }
        // The new model gets the same offsets and vertex arrays with a shorter index array, so
        // vertices no longer referenced stay in the arrays. An empty result falls back to the
        // whole TIN, so a region that misses the terrain still leaves a surface.
        return idx.Count == tin.TriangleCount * 3 || idx.Count == 0
            ? tin
            : new DraneVik.Plugin.Features.OpenPit.Logic.TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y, tin.Z, idx.ToArray());
    }

    /// <summary>Bỏ tam giác có cạnh dài hơn ngưỡng (nối tới điểm lạc ở xa). <paramref name="maxEdge"/> &lt; 0 → tắt; 0 → tự chọn ngưỡng từ cạnh trung vị của TIN. <paramref name="dropped"/> = số tam giác bị bỏ; <paramref name="used"/> = ngưỡng hiệu lực (m).</summary>
    public static DraneVik.Plugin.Features.OpenPit.Logic.TinModel DropLongTriangles(DraneVik.Plugin.Features.OpenPit.Logic.TinModel tin, double maxEdge, out int dropped, out double used)
    {
        // This is the squared planar length, with Z ignored. Comparing it with the squared limit
        // avoids a square root per edge.
        double L2(int a, int b) => (tin.X[a] - tin.X[b]) * (tin.X[a] - tin.X[b]) + (tin.Y[a] - tin.Y[b]) * (tin.Y[a] - tin.Y[b]);
        dropped = 0;
        // The threshold is worked out even when filtering is off, so it is always reported.
        // Example: a median edge of 4 m gives 20·4 = 80, under the 150 m floor, so 150 is used; a
        // median of 12 m gives 240.
        used = maxEdge > 0 ? maxEdge : System.Math.Max(DraneVik.Plugin.Features.Scene3D.Logic.SceneBuilder.MinAutoEdge, DraneVik.Plugin.Features.Scene3D.Logic.SceneBuilder.AutoEdgeFactor * TinRegions.MedianEdge(tin));
        // A negative maxEdge or an empty TIN returns the input unchanged with dropped = 0.
        if (maxEdge < 0 || tin.TriangleCount == 0) return tin;
        var lim2 = used * used;
        var idx = new System.Collections.Generic.List<int>(tin.TriangleCount * 3);
        for (var t = 0; t < tin.TriangleCount; t++)
        {
            var (a, b, c) = tin.Triangle(t);
            // One edge over the limit is enough to drop the triangle.
            if (L2(a, b) > lim2 || L2(b, c) > lim2 || L2(c, a) > lim2) { dropped++; continue; }
            idx.Add(a); idx.Add(b); idx.Add(c);
        }
        // The same instance is returned when nothing was dropped; otherwise only the index array
        // changes.
        return dropped == 0 ? tin : new DraneVik.Plugin.Features.OpenPit.Logic.TinModel(tin.OffsetX, tin.OffsetY, tin.X, tin.Y, tin.Z, idx.ToArray());
    }

    /// <summary>Nét có Z mà độ lệch trung vị so với mặt địa hình vượt <paramref name="maxOffset"/> thì cho <b>bám theo địa hình</b> (bỏ Z). Nét nằm hẳn ngoài TIN với cao độ lạc xa thì bỏ. Trả về nét đã chỉnh; <paramref name="redraped"/>/<paramref name="droppedOutside"/> = số nét bị ảnh hưởng.</summary>
    public static System.Collections.Generic.List<RawLine> RedrapeOffsetLines(System.Collections.Generic.IEnumerable<RawLine> lines, DraneVik.Plugin.Features.OpenPit.Logic.TinModel tin, double maxOffset, out int redraped, out int droppedOutside)
    {
        var dr = 0; var dout = 0;
        var outList = new System.Collections.Generic.List<RawLine>();
        foreach (var l in lines)
        {
            // Lines without Z, and every line when maxOffset ≤ 0, pass through unchanged at the
            // bottom of the loop.
            if (l.HasZ && maxOffset > 0)
            {
                var fit = new System.Collections.Generic.List<double>();
                // Only vertices that fall on the TIN give a deviation; the rest are ignored.
                foreach (var p in l.Points) if (tin.TryGetZ(p.X, p.Y, out var ze)) fit.Add(System.Math.Abs(p.Z - ze));
                if (fit.Count == 0)
                {
                    // mọi đỉnh ngoài TIN: cao độ còn trong khoảng cao độ TIN (± AutoEdgeFactor) thì giữ nguyên, lệch xa thì coi là rác → bỏ.
                    if (l.Points.Any(p => p.Z < tin.MinZ - DraneVik.Plugin.Features.Scene3D.Logic.SceneBuilder.AutoEdgeFactor || p.Z > tin.MaxZ + DraneVik.Plugin.Features.Scene3D.Logic.SceneBuilder.AutoEdgeFactor))
                    {
                        // When every vertex is off the TIN, one vertex outside the Z band is
                        // enough to drop the line. If all vertices are inside the band, control
                        // falls through and the line is kept with its Z.
                        dout++; continue;
                    }
                }
                else
                {
                    fit.Sort();
                    // Index Count/2 is the upper median for even counts. Example: deviations 0.2,
                    // 0.5, 3, 7 give index 2 → 3, so with maxOffset 2 the line is redraped.
                    if (fit[fit.Count / 2] > maxOffset)
                    {
                        dr++;
                        // The `with` copy keeps XY and every other field but zeroes Z and clears
                        // HasZ; the input line object is left as it was.
                        outList.Add(l with { HasZ = false, Points = l.Points.Select(p => new DraneVik.Plugin.Features.OpenPit.Logic.P3(p.X, p.Y, 0)).ToList() });
                        continue;
                    }
                }
            }
            outList.Add(l);
        }
        redraped = dr; droppedOutside = dout;
        return outList;
    }

    /// <summary>
    /// Stages run in a fixed order that later steps depend on. padZ and roofHeights are filled
    /// before buildings and labels use them, and the scene extent is taken only after meshes and
    /// labels exist. Each stage's time goes into stats through sw.
    /// </summary>
    public static SceneDoc Build(SceneInput input, DraneVik.Plugin.Features.Scene3D.Logic.Scene3DOptions o, string generator, System.Collections.Generic.List<string> warnings, System.DateTimeOffset? now = null)
    {
        // A missing terrain throws before any work is done.
        var tin = input.Terrain ?? throw new System.InvalidOperationException("Chưa có bề mặt địa hình.");
        tin = DropLongTriangles(tin, o.MaxTriangleEdge, out var dropped, out var usedEdge);
        // This copy already has long triangles removed but is not cropped, so viewpoints outside
        // the export region can still find a height.
        var origTin = tin;                    // TIN trước khi cắt vùng — dùng cho điểm nhìn
        if (input.Region.Count >= 3) tin = CropTo(tin, input.Region, CropMargin);
        if (dropped > 0) warnings.Add($"Bỏ {dropped} tam giác địa hình có cạnh dài hơn {usedEdge:0} m (nối tới điểm lạc ở xa) — chỉnh ở thẻ Địa hình & xuất nếu cần giữ.");
        // The region check runs after the long-triangle warning is added, so the caller's warnings
        // list may already hold that warning when this throws.
        if (input.Region.Count < 3) throw new System.InvalidOperationException("Chưa có vùng xuất.");

        // `now` lets a caller fix the timestamp. The format uses the invariant culture and keeps
        // the UTC offset.
        var scene = new SceneDoc { Generator = generator, Source = input.SourceName, Surface = input.SurfaceName, Exported = (now ?? System.DateTimeOffset.Now).ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture) };
        var stats = scene.Stats; stats["dropped_long_triangles"] = dropped;
        // Each sw call stores the milliseconds since the previous call and restarts the clock, so
        // a key measures only its own stage.
        var swb = Stopwatch.StartNew(); void sw(string key) { stats[key] = (int)swb.ElapsedMilliseconds; swb.Restart(); }
        // The height lookup reads the cropped TIN and returns null where no triangle covers the
        // point.
        var clean = RegionClip.Clean(input, o, (x, y) => tin.TryGetZ(x, y, out var z) ? z : null, warnings, stats);
        sw("ms_lam_sach");
        var origin = SceneOrigin.For(input.Region, o.OriginRound);
        scene.OriginX = origin.X; scene.OriginY = origin.Y;
        // Region vertices are stored relative to the rounded origin, like all other scene
        // geometry.
        foreach (var (x, y) in input.Region) scene.Region.Add(origin.Local(x, y));

        // Areas are built from the cleaned lines, not the raw input.
        var gv = BuildAreas(clean, input.Region, o, warnings, stats);
        sw("ms_vung");
        var areas = new System.Collections.Generic.List<AreaZone>();
        var areaPolys = new System.Collections.Generic.List<System.Collections.Generic.IReadOnlyList<(double X, double Y)>>();   // vòng các vùng phủ địa hình — chuyển cho bước đặt cây
        var padZ = new System.Collections.Generic.List<(AreaRing Ring, double? Z)>();        // mặt nhà kê phẳng — dùng lại ở bước vẽ nhà
        foreach (var b in gv.Buildings)
        {
            // A building whose pad height comes back null still becomes a terrain zone, but it is
            // skipped when building meshes are made.
            var z = TerrainImprint.PadZ(tin, b.Ring);
            padZ.Add((b, z));
            areas.Add(new(b.Ring, "ZALDELIA_nen_nha", PriorityBuilding, z, b.Layer));
            areaPolys.Add(b.Ring);    // mặt nhà là công trình phủ địa hình
        }
        // Lakes and stream strips share the water material and priority. Every area ring also goes
        // into areaPolys for tree placement.
        foreach (var lake in gv.Lakes) { areas.Add(new(lake.Ring, "ZALDELIA_day_nuoc", PriorityWater, null, lake.Layer)); areaPolys.Add(lake.Ring); }
        foreach (var s in gv.Streams) { areas.Add(new(s.Ring, "ZALDELIA_day_nuoc", PriorityWater, null, s.Layer)); areaPolys.Add(s.Ring); }
        foreach (var r in gv.Roads) { areas.Add(new(r.Ring, "ZALDELIA_duong", PriorityRoad, null, r.Layer)); areaPolys.Add(r.Ring); }
        foreach (var d in gv.Ditches) { areas.Add(new(d.Ring, "ZALDELIA_ranh", PriorityDitch, null, d.Layer)); areaPolys.Add(d.Ring); }
        var stackedAreas = 0; var unknownLayers = 0;
        foreach (var l in clean.Lines.Where(l => l.Role == SceneRole.TerrainOverlay))
        {
            var mat = SceneLayers.OverlayMaterial(l.Layer);
            // Overlays whose layer maps to no material are counted for the warning below and
            // skipped.
            if (mat == null) { unknownLayers++; continue; }
            var pts = l.Points.Select(p => (p.X, p.Y)).ToList();
            // A repeated closing vertex is removed only when there are more than three points.
            // Example: A, B, C, A becomes the triangle A, B, C.
            if (pts.Count > 3 && System.Math.Abs(pts[0].X - pts[pts.Count - 1].X) < 1e-6 && System.Math.Abs(pts[0].Y - pts[pts.Count - 1].Y) < 1e-6) pts.RemoveAt(pts.Count - 1);
            // Open lines with a known material are skipped silently and are not counted as
            // unknown.
            if (!l.Closed || pts.Count < 3) continue;
            areas.Add(new(pts, mat, PriorityOverlay, null, l.Layer));
            stackedAreas++;
        }
        stats["overlay_areas"] = stackedAreas;
        if (unknownLayers > 0) warnings.Add($"Bỏ {unknownLayers} vùng ZALDELIA3D_VUNG_… có tên vật liệu lạ — đặt tên theo vật liệu ZALDELIA (vd ZALDELIA3D_VUNG_dat_thai, ZALDELIA3D_VUNG_than, ZALDELIA3D_VUNG_san).");
        stats["building_pads"] = gv.Buildings.Count;
        // All zone kinds go in as one list, each carrying its priority value and pad height.
        scene.Meshes.AddRange(TerrainImprint.Build(tin, input.Region, areas, o, origin, warnings, stats, input.SurfaceName));
        sw("ms_dia_hinh");
        // nhà BM + chữ ghi cao độ
        var texts = clean.Texts.Where(t => t.Role is SceneRole.BuildingLabel or SceneRole.Label).ToList();
        // The result is matched to padZ by index, which is why the loop below checks i against
        // heights.Count.
        var heights = BuildingHeights.Assign(padZ.Select(p => p.Ring.Ring).ToList(), texts);
        var specs = new System.Collections.Generic.List<BuildingSpec>();
        var roofHeights = new System.Collections.Generic.Dictionary<string, double>();
        for (var i = 0; i < padZ.Count; i++)
        {
            var (r, z) = padZ[i];
            // Without a pad height no building spec is made, but the terrain zone from above
            // remains.
            if (z is not { } baseZ) continue;
            string? bm = i < heights.Count ? heights[i] : null;
            // Every text inside the ring is passed here, whatever its role, while `texts` holds
            // only building and label texts.
            var texHere = clean.Texts.Where(t => DraneVik.Plugin.Core.Geometry.Polygon2D.Contains(r.Ring, t.X, t.Y)).Select(t => t.Text);
            var (h, fl, src) = BuildingHeights.Resolve(bm, texHere, r.Layer, o);
            specs.Add(new(r.Ring, baseZ, h, fl, bm ?? "", r.Layer, r.Handle, src));
            // Roof tops are keyed by label text, and when several buildings share a label the
            // highest one wins. Example: base 102 + 9 = 111 beats 100 + 6 = 106. Labels with that
            // text are later lifted above it.
            if (!string.IsNullOrEmpty(bm)) roofHeights[bm!] = System.Math.Max(roofHeights.TryGetValue(bm!, out var m) ? m : double.MinValue, baseZ + h);
        }
        scene.Meshes.AddRange(BuildingMesher.Build(specs, o, origin, warnings, stats));
        sw("ms_nha");
        // nước
        scene.Meshes.AddRange(WaterSurface.Build(gv.Lakes.Select(r => (r.Ring, r.Handle)), tin, origin, warnings, stats));
        if (gv.Streams.Count > 0) scene.Meshes.AddRange(StripMesher.Ribbon(gv.Streams.Select(r => r.Ring), tin, origin, 0.05, SceneRole.Water, "ZALDELIA_nuoc", "Suối", null));
        // tường, hàng rào
        var fenceLines = clean.Lines.Where(l => l.Role == SceneRole.Fence).ToList();
        // Fences and walls use the same material name but take their own height and thickness
        // options.
        if (fenceLines.Count > 0) scene.Meshes.AddRange(StripMesher.Walls(fenceLines, o.FenceHeight, o.FenceThickness, tin, origin, SceneRole.Fence, "ZALDELIA_tuong"));
        var wallLines = clean.Lines.Where(l => l.Role == SceneRole.Wall).ToList();
        if (wallLines.Count > 0) scene.Meshes.AddRange(StripMesher.Walls(wallLines, o.WallHeight, o.WallThickness, tin, origin, SceneRole.Wall, "ZALDELIA_tuong"));
        // đường dây điện, băng tải
        var powerLines = clean.Lines.Where(l => l.Role == SceneRole.PowerLine).ToList();
        if (powerLines.Count > 0) scene.Meshes.AddRange(StripMesher.PowerLines(powerLines, tin, origin, o.PowerLineHeight, o.PowerLineSag));
        var conveyors = clean.Lines.Where(l => l.Role == SceneRole.Conveyor).ToList();
        if (conveyors.Count > 0) scene.Meshes.AddRange(StripMesher.Conveyor(conveyors, tin, origin, o.ConveyorHeight, o.ConveyorWidth));
        stats["fences"] = fenceLines.Count;
        stats["walls"] = wallLines.Count;
        stats["power_lines"] = powerLines.Count;
        stats["conveyors"] = conveyors.Count;
        // tuyến (đường dây, hàng rào, tường, tim đường) kèm thông số
        scene.Routes.AddRange(SceneRoutes.Build(powerLines, SceneRole.PowerLine, tin, origin, input.Region, new() { ["height"] = System.Math.Round(o.PowerLineHeight, 3), ["sag"] = System.Math.Round(o.PowerLineSag, 3) }));
        scene.Routes.AddRange(SceneRoutes.Build(fenceLines, SceneRole.Fence, tin, origin, input.Region, new() { ["height"] = System.Math.Round(o.FenceHeight, 3), ["thickness"] = System.Math.Round(o.FenceThickness, 3) }));
        scene.Routes.AddRange(SceneRoutes.Build(wallLines, SceneRole.Wall, tin, origin, input.Region, new() { ["height"] = System.Math.Round(o.WallHeight, 3), ["thickness"] = System.Math.Round(o.WallThickness, 3) }));
        // Only the open road lines that SplitRoadLines classed as centerlines become road routes.
        scene.Routes.AddRange(SceneRoutes.Build(gv.RoadCenters, SceneRole.Road, tin, origin, input.Region, new() { ["width"] = System.Math.Round(o.RoadCenterWidth, 3) }));
        // nét tham chiếu (vai trò Reference): đưa vào scene.json dưới dạng tuyến, giới hạn tổng số đỉnh
        var refLines = clean.Lines.Where(l => l.Role == SceneRole.Reference).ToList();
        if (refLines.Count > 0)
        {
            var kept = new System.Collections.Generic.List<RawLine>();
            var totalV = 0; var overCap = 0;
            foreach (var l in refLines)
            {
                // The cap is applied greedily in input order. A line that would overflow is
                // skipped, but later shorter lines can still fit. Example: with 299,990 vertices
                // used, a 20-point line is skipped and a following 5-point line is kept.
                if (totalV + l.Points.Count > RefMaxVertices) { overCap++; continue; }   // tối đa RefMaxVertices đỉnh/cảnh — quá thì bỏ nét
                totalV += l.Points.Count;
                kept.Add(l);
            }
            scene.Routes.AddRange(SceneRoutes.Build(kept, SceneRole.Reference, tin, origin, input.Region, new()));
            // This count comes from the routes actually produced, which can differ from
            // kept.Count.
            stats["ref_lines"] = scene.Routes.Count(r => r.Role == SceneRole.Reference);
            if (overCap > 0) warnings.Add($"Nét tham chiếu: bỏ {overCap} nét vì vượt {RefMaxVertices:N0} đỉnh (scene.json quá nặng) — gán vai trò cho layer lớn (đồng mức, đường gãy…) hoặc thu hẹp vùng xuất.");
        }
        stats["routes"] = scene.Routes.Count;
        sw("ms_nuoc_tuong_day");
        // contours
        if (o.ExportContours)
        {
            // The contour sequence is passed unmaterialized and is enumerated once inside the
            // method.
            var redrap = RedrapeOffsetLines(clean.Lines.Where(l => l.Role == SceneRole.Contour), tin, o.ContourMaxOffset, out var rdr, out var rout);
            stats["contour_lines"] = redrap.Count; stats["contours_redraped"] = rdr; stats["contours_dropped_outside"] = rout;
            if (rdr > 0) warnings.Add($"{rdr} đồng mức có cao độ lệch mặt địa hình quá {o.ContourMaxOffset:0.##} m (bản sao bị dời Z) — cho bám theo địa hình.");
            scene.Meshes.AddRange(SceneLines.Contours(redrap, tin, origin, stats));
        }
        // The timer key is written even when contours are off, so the stat then holds near-zero
        // time.
        sw("ms_dong_muc");
        // cây + khối thiết bị
        var placedBlocks = clean.Instances.Where(i => i.Role is
            SceneRole.TreeInstance or SceneRole.PylonInstance or SceneRole.PoleInstance).ToList();
        var treeRings = clean.Lines.Where(l => l.Role == SceneRole.Tree && l.Closed);
        foreach (var inst in TreePlacement.Place(placedBlocks, treeRings, areaPolys, tin, o, origin, warnings, stats, input.Region))
            scene.Instances.Add(inst with { Rotation = NormalizeDeg(inst.Rotation * 180.0 / System.Math.PI) });
        if (o.ExportLabels)
        {
            foreach (var t in clean.Texts.Where(t => (t.Role is SceneRole.BuildingLabel or SceneRole.Label) || (o.ExportElevationTexts && t.Role == SceneRole.TerrainPoint)))
            {
                var (lx, ly) = origin.Local(t.X, t.Y);
                // Labels with no terrain height are dropped, and the counter key is created on the
                // first drop.
                if (!tin.TryGetZ(t.X, t.Y, out var z0)) { stats["labels_dropped_no_z"] = stats.TryGetValue("labels_dropped_no_z", out var c) ? c + 1 : 1; continue; }
                // A label whose text matches a roof key sits 1 m above that roof. Otherwise it
                // sits above the ground: a building label at ground 100 goes to 104.5, any other
                // label to 101.
                var z = roofHeights.TryGetValue(t.Text, out var rz) ? rz + 1 : (z0 + (t.Role == SceneRole.BuildingLabel ? 4.5 : 1.0));
                // Text height is floored at 0.5 so tiny drawing text still gets a readable size.
                scene.Labels.Add(new SceneLabel(t.Text, lx, ly, z, System.Math.Max(0.5, t.Height), t.Layer, t.Role, SceneUids.ForLabel(t.Handle, t.Text)));
            }
        }
        sw("ms_cay");

        // camera + mặt trời
        var (minx, miny, minz, maxx, maxy, maxz) = scene.Extent();
        if (o.AutoCameras) scene.Cameras.AddRange(CameraRig.Auto(minx, miny, maxx, maxy, minz, maxz));
        var badVP = 0;
        foreach (var v in o.ViewPoints)
        {
            // Viewpoints use the uncropped TIN, and a null result means the point had no terrain
            // height.
            var cam = CameraRig.FromViewPoint(v, origTin, origin);
            if (cam != null) scene.Cameras.Add(cam); else badVP++;
        }
        if (badVP > 0) warnings.Add($"{badVP} điểm nhìn nằm ngoài bề mặt địa hình — bỏ qua.");
        try
        {
            // The sun is placed at the plain mean of the region vertices, not the area centroid.
            // Only argument and arithmetic errors are turned into a warning; any other exception
            // propagates.
            var when = SunPosition.When(o.SunTime, now ?? System.DateTimeOffset.Now);
            var cx = input.Region.Average(p => p.X); var cy = input.Region.Average(p => p.Y);
            var (lat, lon) = SunPosition.LatLon(cx, cy, o.CentralMeridian, o.ZoneWidth);
            var (az, el) = SunPosition.Compute(when, lat, lon);
            scene.Sun = new SceneSun(System.Math.Round(az, 2), System.Math.Round(el, 2), when.ToString("yyyy-MM-dd'T'HH:mm:sszzz", System.Globalization.CultureInfo.InvariantCulture));
            // A sun at or below the horizon only adds a warning; Sun is still set.
            if (el <= 0) warnings.Add($"Giờ {when:dd/MM/yyyy HH:mm} mặt trời dưới chân trời (độ cao {el:0.#}°) — ảnh sẽ tối; đổi giờ ở thẻ Camera & mặt trời.");
        }
        catch (System.Exception e) when (e is System.ArgumentException or System.ArithmeticException) { warnings.Add("Không tính được vị trí mặt trời: " + e.Message); }
        stats["labels"] = scene.Labels.Count;
        if (o.ExportRawPoints)
            foreach (var p in clean.Points) { var (bx, by) = origin.Local(p.X, p.Y); scene.Points.Add(new DraneVik.Plugin.Features.OpenPit.Logic.P3(bx, by, p.Z)); }
        // Uids are finalized only after every mesh, route, label, instance and point has been
        // added.
        SceneUids.Finalize(scene, warnings);
        // Duplicate warnings from different stages are collapsed before being stored in the scene.
        scene.Warnings.AddRange(warnings.Distinct());
        return scene;
    }

    /// <summary>Các vùng đã dựng vòng theo loại, kèm các tim đường không ghép được thành mép.</summary>
    public sealed record Areas(List<AreaRing> Buildings, List<AreaRing> Lakes, List<AreaRing> Streams, List<AreaRing> Roads, List<AreaRing> Ditches, List<RawLine>? RoadCenters = null)
    {
        /// <summary>
        /// A null RoadCenters argument becomes an empty list, so readers never need a null check.
        /// </summary>
        public List<RawLine> RoadCenters { get; init; } = RoadCenters ?? new List<RawLine>();

        /// <summary>
        /// The kinds are joined lazily in a fixed order: buildings, lakes, streams, roads, ditches.
        /// </summary>
        public IEnumerable<AreaRing> All => Buildings.Concat(Lakes).Concat(Streams).Concat(Roads).Concat(Ditches);
    }

    public static Areas BuildAreas(SceneInput clean, IReadOnlyList<(double X, double Y)> region, DraneVik.Plugin.Features.Scene3D.Logic.Scene3DOptions o, List<string> warnings, Dictionary<string, int> stats)
    {
        List<RawLine> Of(SceneRole r) => clean.Lines.Where(l => l.Role == r).ToList();
        var buildings = LoopBuilder.Close(Of(SceneRole.Building), o, warnings, stats);
        var water = Of(SceneRole.Water);
        // Closed water lines become lake rings. Open water lines become strips of StreamWidth
        // around them as centerlines.
        var lakes = LoopBuilder.Close(water.Where(l => l.Closed).ToList(), o, warnings, stats);
        var streams = RoadSurface.FromCenterlines(water.Where(l => !l.Closed), o.StreamWidth, SceneRole.Water, "tim", null);
        var roadsAll = Of(SceneRole.Road);
        var roads = LoopBuilder.Close(roadsAll.Where(l => l.Closed).ToList(), o, warnings, stats);
        var edges = Of(SceneRole.RoadEdge);
        // Explicit road edges are passed in as neighbours, so an open road line running beside a
        // drawn edge can itself be classed as an edge.
        var (autoEdges, centers) = SplitRoadLines(roadsAll.Where(l => !l.Closed).ToList(), edges, o);
        stats["road_lines_as_edges"] = autoEdges.Count;
        stats["road_centerlines"] = centers.Count;
        // Drawn edges and auto-detected edges are combined before surfaces are built from them.
        roads.AddRange(RoadSurface.FromEdges(edges.Concat(autoEdges), region, o, warnings, stats));
        roads.AddRange(RoadSurface.FromCenterlines(centers, o.RoadCenterWidth, SceneRole.Road, "tim", null));
        var ditches = LoopBuilder.Close(Of(SceneRole.Ditch).Where(l => l.Closed).ToList(), o, warnings, stats);
        // Open ditch lines are widened by DitchWidth and added after the closed ditch rings.
        ditches.AddRange(RoadSurface.FromCenterlines(Of(SceneRole.Ditch).Where(l => !l.Closed), o.DitchWidth, SceneRole.Ditch, "tim", null));
        stats["lakes"] = lakes.Count;
        stats["stream_strips"] = streams.Count;
        stats["road_areas"] = roads.Count;
        stats["ditch_areas"] = ditches.Count;
        // The centerlines are kept on the result because Build turns them into road routes.
        return new Areas(buildings, lakes, streams, roads, ditches, centers);
    }

    /// <summary>Chia nét đường mở: nét mà ít nhất nửa số điểm mẫu có nét khác nằm cách trong khoảng 0,8·<c>RoadMinWidth</c> … <c>RoadMaxWidth</c> thì coi là mép đường; còn lại là tim đường.</summary>
    public static (List<RawLine> toEdges, List<RawLine> toCenters) SplitRoadLines(IReadOnlyList<RawLine> roadOpen, IReadOnlyList<RawLine> edges, DraneVik.Plugin.Features.Scene3D.Logic.Scene3DOptions o)
    {
        // Open road lines come first in `all`, so their indices match roadOpen. Flanked relies on
        // this to skip the line being tested.
        var all = roadOpen.Concat(edges).ToList();
        // Cells are at least RoadMaxWidth wide, so the 3×3 block around a sample covers every
        // segment within `hi`. Example: RoadMaxWidth 12 gives 12 m cells.
        double cell = System.Math.Max(1.0, o.RoadMaxWidth);
        var grid = new Dictionary<(long, long), List<(int Ln, P3 A, P3 B)>>();
        for (int i = 0; i < all.Count; i++)
        {
            var pts = all[i].Points;
            for (int k = 0; k + 1 < pts.Count; k++)
            {
                var a = pts[k]; var b = pts[k + 1];
                // Each segment is registered in every cell its bounding box touches.
                long x0 = (long)System.Math.Floor(System.Math.Min(a.X, b.X) / cell), x1 = (long)System.Math.Floor(System.Math.Max(a.X, b.X) / cell);
                long y0 = (long)System.Math.Floor(System.Math.Min(a.Y, b.Y) / cell), y1 = (long)System.Math.Floor(System.Math.Max(a.Y, b.Y) / cell);
                // Segments whose box spans more than 400 cells are not indexed, so they never
                // count as neighbours. Example: with 12 m cells, a 300 m diagonal spans 26×26 =
                // 676 cells.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) > 400) continue;
                for (long gx = x0; gx <= x1; gx++) for (long gy = y0; gy <= y1; gy++)
                {
                    if (!grid.TryGetValue((gx, gy), out var bucket)) grid[(gx, gy)] = bucket = new();
                    bucket.Add((i, a, b));
                }
            }
        }
        double lo = 0.8 * o.RoadMinWidth, hi = o.RoadMaxWidth;
        bool Flanked(double px, double py, int selfLine)
        {
            double best = double.MaxValue; long gx0 = (long)System.Math.Floor(px / cell), gy0 = (long)System.Math.Floor(py / cell);
            for (long gx = gx0 - 1; gx <= gx0 + 1; gx++) for (long gy = gy0 - 1; gy <= gy0 + 1; gy++)
                    if (grid.TryGetValue((gx, gy), out var bucket))
                        foreach (var (ln, a, b) in bucket)
                            if (ln != selfLine) best = System.Math.Min(best, DraneVik.Plugin.Core.Geometry.Polygon2D.DistanceToSegment(px, py, a.X, a.Y, b.X, b.Y));
            // The nearest segment of any other line must lie between lo and hi; with no segment
            // nearby, best stays at MaxValue and the test fails. Example: RoadMinWidth 5 and
            // RoadMaxWidth 12 accept 4 to 12 m, so a neighbour at 3 m does not count.
            return best >= lo && best <= hi;
        }
        var outEdges = new List<RawLine>();
        var outCenters = new List<RawLine>();
        for (int i = 0; i < roadOpen.Count; i++)
        {
            var pts = roadOpen[i].Points;
            int samples = 0, flanked = 0;
            double total = 0; for (int k = 0; k + 1 < pts.Count; k++) total += System.Math.Sqrt((pts[k + 1].X - pts[k].X) * (pts[k + 1].X - pts[k].X) + (pts[k + 1].Y - pts[k].Y) * (pts[k + 1].Y - pts[k].Y));
            // The step is a fiftieth of the line length but at least 5 m. Example: 400 m → 8 m,
            // 100 m → 5 m.
            double step = System.Math.Max(total / 50.0, 5.0);
            // Sampling starts half a step in, so samples are centred along the line rather than
            // placed at its ends.
            double dist = step / 2;
            // No more than 60 samples are taken from any one line.
            for (int k = 0; k + 1 < pts.Count && samples < 60; k++)
            {
                double dx = pts[k + 1].X - pts[k].X, dy = pts[k + 1].Y - pts[k].Y;
                double seg = System.Math.Sqrt(dx * dx + dy * dy);
                while (dist <= seg && samples < 60)
                {
                    // dist stays positive, so the while loop is never entered for a zero-length
                    // segment and there is no division by zero.
                    double px = pts[k].X + dx * dist / seg, py = pts[k].Y + dy * dist / seg;
                    samples++;
                    if (Flanked(px, py, i)) flanked++;
                    dist += step;
                }
                // The leftover distance carries into the next segment, so spacing stays even
                // across vertices.
                dist -= seg;
            }
            // At least half the samples must be flanked. A line shorter than half a step (for
            // example 2 m when the step is 5 m) gets no samples and so becomes a centerline.
            bool good = samples > 0 && flanked * 2 >= samples;
            (good ? outEdges : outCenters).Add(roadOpen[i]);
        }
        return (outEdges, outCenters);
    }

    /// <summary>Xem trước phân loại vùng: làm sạch dữ liệu theo vùng rồi dựng vòng các loại, không dựng lưới.</summary>
    public static Areas Preview(SceneInput input, DraneVik.Plugin.Features.Scene3D.Logic.Scene3DOptions o, List<string> warnings, Dictionary<string, int> stats)
    {
        var tin = input.Terrain;
        // Without a terrain the height lookup returns null for every point.
        var clean = RegionClip.Clean(input, o, (x, y) => tin != null && tin.TryGetZ(x, y, out var z) ? z : null, warnings, stats);
        return BuildAreas(clean, input.Region, o, warnings, stats);
    }

    /// <summary>
    /// The % operator keeps the sign, so a negative remainder is moved up by 360. Example: −90 →
    /// 270, 450 → 90.
    /// </summary>
    private static double NormalizeDeg(double d) { d %= 360; return d < 0 ? d + 360 : d; }
}
