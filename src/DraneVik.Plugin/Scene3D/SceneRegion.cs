/*
 * Picks the default reconstruction region for the 3D scene as a list of XY vertices. It tries
 * sources in a fixed order and returns at the first usable one: the chosen surface's boundary, the
 * extent of that surface's built triangle mesh, a trimmed box around IH/DH elevation blocks in
 * model space, and, only when the drawing has no surface at all, a trimmed box around points on
 * suggested survey layers. Every path sets the out text, either naming the source used or, when
 * null is returned, explaining why each source failed, including any surface-build error.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.DatabaseServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Scene3D.Logic;

namespace DraneVik.Plugin.Features.Scene3D;

/// <summary>Vùng tái dựng bề mặt của cảnh: ranh giới hoặc khung bao lưới của bề mặt đang chọn
/// (chưa chọn thì bề mặt đầu tiên trong bản vẽ); không được thì khung bao các điểm cos IH/DH,
/// rồi khi bản vẽ chưa có bề mặt thì khung bao các điểm đo lớp gợi ý, đã bỏ 2 % lạc mỗi phía.</summary>
internal static class SceneRegion {

    public static IReadOnlyList<(double X, double Y)>? Default(
        Database db, string? surfaceName, out string text) {
        var surfaces = SurfaceStore.List(db);
        // A null or unknown name matches nothing, so the first stored surface is used; with no
        // surfaces at all, surface stays null and only the point-based fallbacks run.
        var surface = surfaces.FirstOrDefault(d => d.Name == surfaceName)
                      ?? surfaces.FirstOrDefault();
        string? note = null;
        if (surface != null) {
            if (surface.BoundaryHandle.Length > 0
                && DrawHelper.XyByHandle(db, surface.BoundaryHandle) is { } ring) {
                // The area is in square metres, so dividing by 10000 gives hectares: 25000 m²
                // prints as 2.5 ha.
                var clean = SceneRegionBox.CleanRing(ring, out var area);
                if (clean != null) {
                    text = $"ranh giới bề mặt \"{surface.Name}\" ({clean.Count} đỉnh, {area / 10000.0:0.##} ha)";
                    return clean;
                }
            }
            // không có ranh giới dùng được thì lấy khung bao lưới dựng của bề mặt; lỗi dựng
            // được giữ lại để báo ở dưới
            var doc = Application.DocumentManager.GetDocument(db);
            if (doc != null) {
                BuiltSurface? built = null;
                // Only UserException is caught; its message is kept for the final failure text,
                // and any other exception propagates out.
                try { built = SurfaceService.GetOrBuild(doc, surface); }
                catch (UserException ue) { note = ue.Message; }
                // Requires at least one triangle and an extent of at least 1 m², so a flat or
                // line-like mesh such as 0.5 × 1 m falls through to the point boxes.
                if (built?.Tin is { TriangleCount: > 0 } tin
                    && (tin.MaxX - tin.MinX) * (tin.MaxY - tin.MinY) >= 1) {
                    text = $"khung bao bề mặt \"{surface.Name}\" "
                        + $"{tin.MaxX - tin.MinX:0} × {tin.MaxY - tin.MinY:0} m";
                    return SceneRegionBox.Box(tin.MinX, tin.MinY, tin.MaxX, tin.MaxY);
                }
            }
        }
        // Reached when there is no surface, or when the surface has neither a usable boundary nor
        // a usable mesh.
        var cos = new List<(double X, double Y)>();
        using (var tr = db.TransactionManager.StartTransaction()) {
            foreach (var id in (BlockTableRecord)tr.GetObject(
                         SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)) {
                // Checking the DXF name first means entities other than block inserts are never
                // opened.
                if (id.ObjectClass.DxfName != "INSERT") continue;
                if (tr.GetObject(id, OpenMode.ForRead) is not BlockReference br) continue;
                // Only references that BlockCos.TryPair accepts contribute their insertion point.
                if (BlockCos.TryPair(br, tr, out _))
                    cos.Add((br.Position.X, br.Position.Y));
            }
            tr.Commit();
        }
        if (SceneRegionBox.Trimmed(cos) is { } box) {
            // The width is read from corners 0→1 and the height from corners 1→2, so this relies
            // on Trimmed returning its corners in that order.
            text = $"khung bao {cos.Count} điểm cos IH/DH "
                 + $"{box[1].X - box[0].X:0} × {box[2].Y - box[1].Y:0} m "
                 + "(bỏ 2 % lạc mỗi phía)";
            return box;
        }
        // bản vẽ chưa có bề mặt cũng chưa có cos: dùng các lớp điểm đo được gợi ý làm vùng mặc định
        if (surface == null) {
            var probe = PointCollector.Suggest(
                PointCollector.Summarize(db), null, null).Item1;
            if (probe.Count > 0) {
                var pts = PointCollector.Collect(
                    db, new SurfaceDefinition { Name = "vùng mặc định", PointLayers = probe }, out _).Points;
                var xy = pts.Select(p => (p.X, p.Y)).ToList();
                if (SceneRegionBox.Trimmed(xy) is { } auto) {
                    text = $"khung bao {xy.Count} điểm đo layer {string.Join(", ", probe)} "
                         + $"{auto[1].X - auto[0].X:0} × {auto[2].Y - auto[1].Y:0} m "
                         + "(bỏ 2 % lạc mỗi phía; bản vẽ chưa có bề mặt — tạo nhanh khi xuất)";
                    return auto;
                }
            }
        }
        text = surface == null
            ? "Bản vẽ chưa có bề mặt và không đủ điểm cos IH/DH để lấy vùng mặc định "
              + "— chọn polyline kín hoặc khung cửa sổ."
            : $"Bề mặt \"{surface.Name}\" không có ranh giới, chưa dựng được"
              + (note != null ? $" ({note})" : "")
              + " và không đủ điểm cos IH/DH — chọn polyline kín hoặc khung cửa sổ.";
        // Null means no region was found; text always holds the reason.
        return null;
    }
}
