/*
 * Runs two interactive commands: one imports a cloud as drawing points and stores a matching
 * surface definition, the other lays out scan cross-sections in a grid. Each command loops on its
 * dialog. A pick action (boundary or axis) returns to the editor, stores the picked vertices in
 * the static state and reopens the dialog with them, and any other outcome ends the loop. Cloud
 * and Scan are static, so the boundary, axis and settings stay in place between runs in the same
 * session. Output is drawn through DrawHelper under a group that is cleared first, so a rerun
 * replaces earlier output instead of stacking on it.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey;

public static class CloudService
{
    /// <summary>
    /// This state lasts for the whole session and is passed into the dialogs, so values that are
    /// picked or entered stay in place across repeated commands.
    /// </summary>
    private static readonly CloudState Cloud = new();
    private static readonly ScanSectionState Scan = new();

    public const string SectionLayer = "TD-MC_SCAN";
    public const string SectionLayer2 = "TD-MC_SCAN_2";
    public const string DesignLayer = "TD-MC_THIET_KE";

    private static SurveyController C => SurveyController.Instance;

    // tên layer điểm: TD-SCAN_<tên> (thay ký tự lạ bằng _)
    public static string PointLayer(string name) =>
        "TD-SCAN_" + new string(name.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray()).ToUpperInvariant();

    /// <summary>
    /// Returns the 2D vertices of the picked polyline in vertex order, or null when the prompt is
    /// cancelled. For a Polyline3d every vertex object is read and its Z is dropped.
    /// </summary>
    private static List<(double X, double Y)> PickPolyline(Document doc, string msg)
    {
        var pe = new PromptEntityOptions("\n" + msg + ": ");
        pe.SetRejectMessage("\nChỉ chọn polyline.");
        pe.AddAllowedClass(typeof(Polyline), false);
        pe.AddAllowedClass(typeof(Polyline3d), false);
        var r = doc.Editor.GetEntity(pe);
        if (r.Status != PromptStatus.OK) return null;
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var ent = (Entity)tr.GetObject(r.ObjectId, OpenMode.ForRead);
        var list = new List<(double, double)>();
        if (ent is Polyline pl)
            for (int i = 0; i < pl.NumberOfVertices; i++) { var p = pl.GetPoint2dAt(i); list.Add((p.X, p.Y)); }
        else if (ent is Polyline3d p3)
            foreach (ObjectId id in p3)
            {
                var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead);
                list.Add((v.Position.X, v.Position.Y));
            }
        tr.Commit();
        return list;
    }

    /// <summary>
    /// Unlike PickPolyline, this keeps elevation. A 3D polyline gives H from each vertex Z, while a
    /// 2D polyline leaves H unassigned even though GetPoint3dAt is used.
    /// </summary>
    private static List<AxisVertex> PickAxis(Document doc)
    {
        var pe = new PromptEntityOptions("\nChọn polyline trục lò (3D: lấy cao độ nền): ");
        pe.SetRejectMessage("\nChỉ chọn polyline.");
        pe.AddAllowedClass(typeof(Polyline), false);
        pe.AddAllowedClass(typeof(Polyline3d), false);
        var r = doc.Editor.GetEntity(pe);
        if (r.Status != PromptStatus.OK) return null;
        using var tr = doc.Database.TransactionManager.StartOpenCloseTransaction();
        var list = new List<AxisVertex>();
        var ent = tr.GetObject(r.ObjectId, OpenMode.ForRead);
        if (ent is Polyline pl)
            for (int i = 0; i < pl.NumberOfVertices; i++)
            {
                var p = pl.GetPoint3dAt(i);
                list.Add(new AxisVertex { E = p.X, N = p.Y });
            }
        else if (ent is Polyline3d p3)
            foreach (ObjectId id in p3)
            {
                var v = (PolylineVertex3d)tr.GetObject(id, OpenMode.ForRead);
                // Control vertices are skipped so that only the remaining vertices form the axis.
                if (v.VertexType == Vertex3dType.ControlVertex) continue;
                list.Add(new AxisVertex { E = v.Position.X, N = v.Position.Y, H = v.Position.Z });
            }
        tr.Commit();
        return list;
    }

    public static void Import(Document doc)
    {
        var db = doc.Database;
        // hội thoại; cho chọn ranh giới ngay trong hội thoại
        while (true)
        {
            // A null dialog means the dialog was dismissed without an action.
            var (act, dlg) = CloudDialog.Show(Cloud);
            if (dlg == null) return;
            if (act == CloudAction.PickBoundary)
            {
                var b = PickPolyline(doc, "Chọn polyline kín ranh giới cắt đám mây");
                // A pick with fewer than three vertices cannot enclose an area, so it is ignored
                // and the previous boundary is kept. The loop then reopens the dialog.
                if (b != null && b.Count >= 3) Cloud.Boundary = b;
                continue;
            }
            // Only ToDrawing with a computed result goes on, and every other action ends the
            // command.
            if (act != CloudAction.ToDrawing || dlg.Result == null) return;
            var res = dlg.Result;
            string layer = PointLayer(Cloud.Name);
            // The group key only trims and upper-cases the name, while the layer name also maps
            // characters other than letters, digits, '-' and '_' to underscores. For example, the
            // name "mo a" gives layer TD-SCAN_MO_A and group TD:SCAN:MO A.
            string group = "TD:SCAN:" + Cloud.Name.Trim().ToUpperInvariant();
            using (doc.LockDocument())
            {
                // Clearing the group first makes a reimport under the same name replace its points
                // instead of duplicating them.
                DrawHelper.Clear(db, group);
                using (var h = new DrawHelper(db, group))
                {
                    h.Layer(layer, 8, LineWeight.ByLineWeightDefault);
                    foreach (var p in res.Points) h.Add(new DBPoint(new Point3d(p.X, p.Y, p.Z)), layer);
                    // The points are committed before the surface is saved, so the definition
                    // refers to a layer that already holds them.
                    h.Commit();
                    // tạo/cập nhật bề mặt gắn kèm (nếu đã tồn tại OpenSurface cùng tên)
                    var d0 = SurfaceStore.List(db).FirstOrDefault(d => d.Name == Cloud.Name);
                    // An existing definition with exactly the same name is reused, so its other
                    // settings are kept and only the point layers, note and time are overwritten.
                    // A new definition starts with a 1.0 m contour interval.
                    var def = d0 ?? new SurfaceDefinition { Name = Cloud.Name, ContourInterval = 1.0 };
                    def.PointLayers = new List<string> { layer };
                    def.Note = $"Từ đám mây điểm {Path.GetFileName(Cloud.File)}, ô {Cloud.Cell:0.##} m";
                    def.Updated = DateTime.Now;
                    SurfaceStore.Save(db, def);
                    OpenPit.SurfaceService.Forget(doc, def.Name);   // phải đo lại với dữ liệu mới
                }
            }
            C.Status = $"Đã đưa {res.Points.Count:N0} điểm vào layer {layer} và tạo bề mặt Lộ thiên \"{Cloud.Name}\" (dựng ở ZALDELIA Bản đồ → Bản đồ → Bề mặt & đồng mức).";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
            Log.Info(C.Status);
            return;
        }
    }

    public static void Sections(Document doc)
    {
        var db = doc.Database;
        while (true)
        {
            var (act, dlg) = ScanSectionDialog.Show(Scan, SurveyStore.ListDrifts(db));
            if (dlg == null) return;
            if (act == ScanAction.PickAxis)
            {
                var ax = PickAxis(doc);
                // A picked axis needs at least two vertices, and accepting it clears the selected
                // drift name.
                if (ax != null && ax.Count >= 2) { Scan.Axis = ax; Scan.Drift = ""; }
                continue;
            }
            // DrawSections calls Max on the first list, which throws on an empty sequence, so
            // drawing only goes ahead when there is at least one section.
            if (act != ScanAction.Draw || dlg.Sections.Count == 0) return;
            var pr = doc.Editor.GetPoint("\nĐiểm đặt dãy mặt cắt (góc trên trái): ");
            if (pr.Status != PromptStatus.OK) return;
            int n;
            using (doc.LockDocument())
            {
                // The picked point is in the current UCS, and it is transformed to world
                // coordinates where the sections are placed.
                n = DrawSections(db, dlg.Sections, dlg.Sections2, Scan, pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem));
            }
            C.Status = $"Đã vẽ {n} mặt cắt lò từ scan (layer {SectionLayer}).";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
            return;
        }
    }

    /// <summary>
    /// Lays out the s1 sections four per row, left to right and then downward from the insertion
    /// point, with one equal-sized cell per section. A section from s2 is overlaid only when its
    /// chainage matches one in s1. Returns the number of s1 sections drawn.
    /// </summary>
    public static int DrawSections(Database db, IReadOnlyList<ScanSection> s1, IReadOnlyList<ScanSection> s2,
        ScanSectionState st, Point3d at)
    {
        DrawHelper.Clear(db, "TD:MCSCAN");
        using var h = new DrawHelper(db, "TD:MCSCAN");
        h.Layer(SectionLayer, 1, LineWeight.ByLineWeightDefault);
        h.Layer(SectionLayer2, 5, LineWeight.ByLineWeightDefault);
        h.Layer(DesignLayer, 3, LineWeight.ByLineWeightDefault);
        // The cell size comes from the largest section or the design profile, scaled by 1.6. For
        // example, a widest section of 5 m against a design width of 4.5 m gives w = 8. The +2 on
        // the height leaves room for labels below the baseline.
        double w = Math.Max(s1.Max(x => x.Width), st.Design.Width) * 1.6;
        double hh = Math.Max(s1.Max(x => x.Height), st.Design.TotalHeight) * 1.6 + 2;
        // Text height scales with the cell but never drops below 0.15, so w = 8 gives 0.2.
        double txt = Math.Max(0.15, w / 40);
        for (int i = 0; i < s1.Count; i++)
        {
            var x = s1[i];
            // Index 5 falls in column 1 of row 1, giving cx = at.X + 1.5w and by = at.Y - 2hh, so
            // the rows run downward.
            double cx = at.X + i % 4 * w + w / 2, by = at.Y - (i / 4 + 1) * hh;
            (double, double) MS(double d, double z) => (cx + d, by + 1 + (z - x.Floor));
            // MS places offset d about the cell centre and puts the section floor 1 unit above the
            // cell bottom.
            h.Poly(x.Outline.Select(p => MS(p.Item1, p.Item2)), SectionLayer, true);
            var y = s2.FirstOrDefault(t => Math.Abs(t.S - x.S) < 1e-6);    // ghép cùng lý trình
            // The added x.Floor - y.Floor cancels inside MS, so the second outline is placed by
            // its own floor and both floors sit on the baseline.
            if (y != null) h.Poly(y.Outline.Select(p => MS(p.Item1, p.Item2 + (x.Floor - y.Floor))), SectionLayer2, true);
            // The design outline heights are relative to the floor, so adding x.Floor puts the
            // design zero on the baseline.
            if (st.UseDesign)
                h.Poly(st.Design.Outline().Select(p => MS(p.Item1, p.Item2 + x.Floor)), DesignLayer, true);
            // The baseline at floor level spans 90% of the cell width.
            h.Add(new Line(new(cx - w * 0.45, by + 1, 0), new(cx + w * 0.45, by + 1, 0)), DesignLayer);
            h.Text($"Lý trình {x.S:0.0} m", cx, by + 0.3, txt, SectionLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0);
            // Overbreak and underbreak appear only when Over has a value.
            h.Text($"S = {x.Area:0.00} m²" + (x.Over is double o ? $" · lẹm {o:0.00} · thiếu {x.Under:0.00}" : ""),
                cx, by + 0.3 - txt * 1.5, txt * 0.8, SectionLayer, TextHorizontalMode.TextCenter, TextVerticalMode.TextBase, 0);
        }
        h.Commit();
        return s1.Count;
    }
}
