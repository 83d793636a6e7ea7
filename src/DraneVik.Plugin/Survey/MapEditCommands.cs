/*
 * Map editing: picking the polyline a map command works on (a lightweight, 2D or 3D polyline), and
 * the contour tools of the "Sửa bản đồ số" panel: elevations given to digitised contours along a
 * fence line (first height + step) or from the numbers written on them, and two contour pieces
 * joined at their nearest ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public class MapEditCommands
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    // First height and step of the last fence assignment in this session.
    private static double _firstZ, _step = 1;

    /// <summary>Chọn một polyline (2D, 3D hoặc polyline thường); ObjectId.Null khi hủy.</summary>
    internal static ObjectId PickPoly(Editor ed, string message)
    {
        var opt = new PromptEntityOptions(message);
        opt.SetRejectMessage("\nChỉ chọn polyline.");
        opt.AddAllowedClass(typeof(Polyline), true);
        opt.AddAllowedClass(typeof(Polyline2d), true);
        opt.AddAllowedClass(typeof(Polyline3d), true);
        PromptEntityResult res = ed.GetEntity(opt);
        return res.Status == PromptStatus.OK ? res.ObjectId : ObjectId.Null;
    }

    // ==================== Gán cao độ đồng mức ====================

    [CommandMethod("ZALDELIA_TD_GANDM", CommandFlags.UsePickSet)]
    public void AssignByFence() => CommandGuard.Run("ZALDELIA_TD_GANDM", (doc, ed) =>
    {
        // Lines picked before the command (e.g. left over by ZALDELIA_TD_GANDMCHU) are the only candidates.
        var pre = ed.SelectImplied();
        var only = pre.Status == PromptStatus.OK ? pre.Value.GetObjectIds() : null;
        var a = ed.GetPoint("\nĐiểm đầu đường cắt (trên đường có cao độ đầu tiên): ");
        if (a.Status != PromptStatus.OK) return;
        var b = ed.GetPoint(new PromptPointOptions("\nĐiểm cuối đường cắt: ") { UseBasePoint = true, BasePoint = a.Value });
        if (b.Status != PromptStatus.OK) return;
        var z0 = ed.GetDouble(new PromptDoubleOptions("\nCao độ đường đầu tiên") { DefaultValue = _firstZ, UseDefaultValue = true });
        if (z0.Status != PromptStatus.OK) return;
        var st = ed.GetDouble(new PromptDoubleOptions("\nBước cao độ (âm = đi xuống)") { DefaultValue = _step, UseDefaultValue = true, AllowZero = false });
        if (st.Status != PromptStatus.OK) return;
        (_firstZ, _step) = (z0.Value, st.Value);
        var p0 = a.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var p1 = b.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        int n = AssignByFence(doc, (p0.X, p0.Y), (p1.X, p1.Y), z0.Value, st.Value, only);
        if (n == 0) throw new UserException("Đường cắt không cắt qua đồng mức (polyline nằm ngang) nào.");
        ed.WriteMessage($"\n[ZALDELIA] Đã gán cao độ {n} đường: {z0.Value.ToString("0.###", Inv)} → {(z0.Value + (n - 1) * st.Value).ToString("0.###", Inv)} "
            + $"(bước {st.Value.ToString("0.###", Inv)}). U để hoàn tác.\n");
    });

    /// <summary>The plan polylines crossed by the fence p0–p1, nearest p0 first, get z0, z0 + step, …; returns how many.</summary>
    public static int AssignByFence(Document doc, (double X, double Y) p0, (double X, double Y) p1, double z0, double step, IReadOnlyList<ObjectId>? only = null)
    {
        var db = doc.Database;
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var ids = new List<ObjectId>();
        var lines = new List<IReadOnlyList<(double x, double y)>>();
        foreach (ObjectId id in only ?? ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).Cast<ObjectId>())
            if (tr.GetObject(id, OpenMode.ForRead) is Entity e && DrawHelper.ElevationWcs(e) != null && DrawHelper.Xy(e, tr) is { Count: >= 2 } xy)
            {
                ids.Add(id);
                lines.Add(xy.Select(p => (p.X, p.Y)).ToList());
            }
        var order = MapTools.FenceOrder((p0.X, p0.Y), (p1.X, p1.Y), lines);
        for (int i = 0; i < order.Count; i++)
            DrawHelper.SetElevationWcs((Entity)tr.GetObject(ids[order[i].index], OpenMode.ForWrite), z0 + i * step);
        tr.Commit();
        return order.Count;
    }

    [CommandMethod("ZALDELIA_TD_GANDMCHU")]
    public void AssignByLabels() => CommandGuard.Run("ZALDELIA_TD_GANDMCHU", (doc, ed) =>
    {
        var po = new PromptEntityOptions("\nBấm 1 chữ số cao độ mẫu ghi trên đồng mức: ");
        po.SetRejectMessage("\nChỉ chọn chữ.");
        po.AddAllowedClass(typeof(DBText), true);
        po.AddAllowedClass(typeof(MText), true);
        var pr = ed.GetEntity(po);
        if (pr.Status != PromptStatus.OK) return;
        string layer;
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            layer = ((Entity)tr.GetObject(pr.ObjectId, OpenMode.ForRead)).Layer;
            tr.Commit();
        }
        var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nKhoanh vùng đồng mức (cùng chữ số ghi trên đường): " });
        if (sel.Status != PromptStatus.OK) return;
        var r = AssignByLabels(doc, sel.Value.GetObjectIds(), layer);
        if (r.Left.Count > 0) ed.SetImpliedSelection(r.Left.ToArray());
        ed.WriteMessage($"\n[ZALDELIA] Gán cao độ {r.Assigned} / {r.Lines} đường theo chữ số layer {layer}"
            + (r.Left.Count > 0 ? $"; {r.Left.Count - r.Conflicts} đường không có chữ, {r.Conflicts} đường chữ mâu thuẫn — đã chọn sẵn, gán tiếp bằng ZALDELIA_TD_GANDM" : "")
            + (r.Between > 0 ? $"; bỏ {r.Between} chữ nằm giữa 2 đường" : "") + (r.Orphans > 0 ? $"; {r.Orphans} chữ không nằm trên đường nào" : "") + ".\n");
    });

    /// <summary>What the labels gave: lines seen and assigned, lines left (no label or conflicting labels), labels between two lines or on none.</summary>
    public sealed record LabelAssignment(int Lines, int Assigned, int Conflicts, int Between, int Orphans, List<ObjectId> Left);

    /// <summary>Each plan polyline among ids gets the elevation of the number texts (on the text layer) that lie on it.</summary>
    public static LabelAssignment AssignByLabels(Document doc, IReadOnlyList<ObjectId> ids, string textLayer)
    {
        var db = doc.Database;
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        var lineIds = new List<ObjectId>();
        var lines = new List<IReadOnlyList<(double X, double Y)>>();
        var labels = new List<ContourLabel>();
        foreach (var id in ids)
        {
            var e = (Entity)tr.GetObject(id, OpenMode.ForRead);
            if (string.Equals(e.Layer, textLayer, StringComparison.OrdinalIgnoreCase) && e.Bounds is Extents3d b
                && ElevationText.TryParse(e is DBText t ? t.TextString : e is MText m ? m.Text : null, out var z))
            {
                // A number written on the line, or in a gap cut for it: its centre lies within about its own size.
                double w = b.MaxPoint.X - b.MinPoint.X, h = b.MaxPoint.Y - b.MinPoint.Y;
                labels.Add(new ContourLabel((b.MinPoint.X + b.MaxPoint.X) / 2, (b.MinPoint.Y + b.MaxPoint.Y) / 2, Math.Max(w, h), z));
            }
            else if (DrawHelper.ElevationWcs(e) != null && DrawHelper.Xy(e, tr) is { Count: >= 2 } xy)
            {
                lineIds.Add(id);
                lines.Add(xy);
            }
        }
        var (matches, between, orphans) = ContourLabels.Match(lines, labels);
        int assigned = 0, conflicts = 0;
        var left = new List<ObjectId>();
        for (int i = 0; i < matches.Count; i++)
        {
            if (matches[i].Value is double z) { DrawHelper.SetElevationWcs((Entity)tr.GetObject(lineIds[i], OpenMode.ForWrite), z); assigned++; continue; }
            if (matches[i].HasConflict) conflicts++;
            left.Add(lineIds[i]);
        }
        tr.Commit();
        return new LabelAssignment(lines.Count, assigned, conflicts, between, orphans, left);
    }

    // ==================== Nối đồng mức ====================

    [CommandMethod("ZALDELIA_TD_NOIDM")]
    public void JoinContours() => CommandGuard.Run("ZALDELIA_TD_NOIDM", (doc, ed) =>
    {
        var a = PickPoly(ed, "\nChọn đoạn đồng mức thứ nhất: ");
        if (a.IsNull) return;
        var b = PickPoly(ed, "\nChọn đoạn đồng mức thứ hai: ");
        if (b.IsNull) return;
        if (a == b) throw new UserException("Chọn 2 đoạn khác nhau.");
        var (gap, closed) = JoinContours(doc, a, b);
        ed.WriteMessage($"\n[ZALDELIA] Đã nối 2 đoạn qua khe {gap.ToString("0.###", Inv)} m" + (closed ? ", thành đường kín" : "") + ". U để hoàn tác.\n");
    });

    /// <summary>Joins the second piece onto the first at their nearest ends (the second is erased); both ends meeting closes it.</summary>
    public static (double Gap, bool Closed) JoinContours(Document doc, ObjectId first, ObjectId second)
    {
        var db = doc.Database;
        using var _ = doc.LockDocument();
        using var tr = db.TransactionManager.StartTransaction();
        if (tr.GetObject(first, OpenMode.ForWrite) is not Polyline pa || tr.GetObject(second, OpenMode.ForWrite) is not Polyline pb)
            throw new UserException("Chỉ nối được 2 polyline (đồng mức 2D).");
        if (pa.Closed || pb.Closed) throw new UserException("Đoạn đã kín — không nối thêm được.");
        var (pts, gap) = MapTools.Join(DrawHelper.Xy(pa, tr)!.Select(p => (p.X, p.Y)).ToList(), DrawHelper.Xy(pb, tr)!.Select(p => (p.X, p.Y)).ToList());
        bool closed = pts.Count > 3 && Math.Abs(pts[0].x - pts[^1].x) < 1e-6 && Math.Abs(pts[0].y - pts[^1].y) < 1e-6;
        if (closed) pts.RemoveAt(pts.Count - 1);
        DrawHelper.SetPlanVertices(pa, pts.Select(p => new PlanVertex(p.x, p.y)).ToList());
        pa.Closed = closed;
        pb.Erase();
        tr.Commit();
        return (gap, closed);
    }
}
