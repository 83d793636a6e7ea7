/*
 * Holds the AutoCAD commands for exploration works: importing them, drawing them on the plan,
 * projecting them onto a section that was not drawn by this add-in, and reporting volumes. Each
 * command runs inside CommandGuard.Run and starts from the geology project returned by
 * GeologyCommands.OpenLinked. When the project path changes, the commands re-link the drawing to
 * it. The heavy work is passed to ExplorationService, ExplorationVolume and VolumeService. Every
 * write to the drawing is wrapped in doc.LockDocument(). The projection command saves the
 * section's plan-line alignment on its frame, so later commands can reuse it.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Exploration.Logic;
using DraneVik.Plugin.Features.Geology.Exploration.UI;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.OpenPit;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using System;
using System.IO;
using System.Linq;

namespace DraneVik.Plugin.Features.Geology.Exploration;

public class ExplorationCommands
{
    /// <summary>Nhập các công trình thăm dò — dialog đọc cả Excel mẫu ZALDELIA.</summary>
    [CommandMethod("ZALDELIA_DC_THAMDO")]
    public void Works() => CommandGuard.Run("ZALDELIA_DC_THAMDO", (doc, ed) =>
    {
        // logs starts with the messages from opening the project; the dialog shows them on its
        // first round.
        var (p, linked, logs) = GeologyCommands.OpenLinked(doc);
        var rocks = GeologyService.LoadRocks();
        // filter and airPath live outside the loop, so each reopening of the dialog gets back the
        // values from the previous round.
        var filter = "";
        string? airPath = null;
        // The dialog reopens after every axis pick, so axes can be taken for several trenches in
        // turn. Draw leaves the loop and draws; any other action ends the command without drawing.
        while (true)
        {
            var (act, path, axisName, air) = ExplorationDialog.Show(p, linked, GeologyService.SuggestPath(doc),
                rocks, logs, filter, airPath);
            // Messages are cleared once shown, so the next round shows only the result of the
            // latest pick.
            logs.Clear();
            airPath = air;
            // The project is re-linked only when the path is non-empty and differs ignoring case.
            // An empty path keeps the old link, but it still clears linked, so no summary is
            // printed.
            if (path.Length > 0 && !string.Equals(path, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
                GeologyService.Link(doc, path);
            linked = path;
            if (act == ExpAction.Draw) break;
            if (act != ExpAction.PickAxis)
            {
                if (linked.Length > 0)
                    ed.WriteMessage($"\n[ZALDELIA] Dự án địa chất: {linked} — {p.Exploration.Trenches.Count} hào, {p.Exploration.Pits.Count} giếng, {p.Exploration.Outcrops.Count} điểm lộ vỉa.\n");
                return;
            }
            filter = axisName;
            // The trench name is handed back as the filter on the next round, and the pick's
            // message goes into that round's logs.
            logs.Add(PickAxis(doc, ed, p, axisName));
        }
        Draw(doc, ed, p, rocks);
    });

    /// <summary>Vẽ lên bình đồ đã chọn các công trình thăm dò trong dự án đang liên kết (layer DC-…).</summary>
    [CommandMethod("ZALDELIA_DC_VETD")]
    public void DrawPlan() => CommandGuard.Run("ZALDELIA_DC_VETD", (doc, ed) =>
    {
        var (p, linked, _) = GeologyCommands.OpenLinked(doc);
        if (p.Exploration.Count == 0) throw new UserException("Dự án địa chất chưa có hào / giếng / điểm lộ vỉa — gõ ZALDELIA_DC_THAMDO để nhập (Excel mẫu ZALDELIA hoặc gõ / dán bảng).");
        // If the project opened is not the one stored in the drawing, the link is updated before
        // drawing.
        if (linked.Length > 0 && !string.Equals(linked, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
            GeologyService.Link(doc, linked);
        Draw(doc, ed, p, GeologyService.LoadRocks());
    });

    /// <summary>Vẽ công trình thăm dò lên bình đồ; cỡ chữ theo kiểu vẽ lỗ khoan (ZALDELIA_DC_VELK).</summary>
    private static void Draw(Document doc, Editor ed, GeoProject p, RockTable rocks)
    {
        // Text sizes come from the drill-hole drawing style stored in this drawing.
        var style = GeologyService.LoadStyle(doc.Database);
        int n = ExplorationService.DrawPlan(doc, p, style, rocks);
        ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {n} công trình thăm dò lên bình đồ (layer DC-HAO_THAM_DO, DC-GIENG_THAM_DO, DC-DIEM_LO_VIA, " +
            "DC-THE_NAM, DC-NHAN_THAM_DO). Cỡ chữ" + (style.Seam.Length > 0 ? ", vỉa " + style.Seam : "") +
            " theo kiểu vẽ lỗ khoan (ZALDELIA_DC_VELK).\n");
        // Only the first ten issues from Check are printed; the rest are dropped silently.
        foreach (var issue in p.Exploration.Check(rocks, p).Take(10)) ed.WriteMessage("\n  kiểm: " + issue);
        ed.WriteMessage("\n");
    }

    /// <summary>Chiếu công trình thăm dò và đứt gãy lên mặt cắt có sẵn đã nhận bằng ZALDELIA_DC_NHANMC (ZALDELIA_DC_CHIEUTD).</summary>
    [CommandMethod("ZALDELIA_DC_CHIEUTD")]
    public void ProjectToExisting() => CommandGuard.Run("ZALDELIA_DC_CHIEUTD", (doc, ed) =>
    {
        var (p, projPath, _) = GeologyCommands.OpenLinked(doc);
        if (p.Exploration.Count == 0 && p.Faults.Count == 0)
            throw new UserException("Dự án địa chất chưa có hào / giếng / điểm lộ vỉa (ZALDELIA_DC_THAMDO) hay đứt gãy (ZALDELIA_DC_DUTGAY) để chiếu.");
        var db = doc.Database;
        var pp = ed.GetPoint("\nBấm vào trong mặt cắt có sẵn (đã nhận bằng ZALDELIA_DC_NHANMC): ");
        if (pp.Status != PromptStatus.OK) return;
        // GetPoint returns UCS coordinates, and FrameAt searches by world X/Y, so the click is
        // transformed first.
        var clickWcs = pp.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        var f = GeologySectionService.FrameAt(db, clickWcs.X, clickWcs.Y)
            ?? throw new UserException("Điểm bấm không nằm trong mặt cắt địa chất nào.");
        // Only frames marked External are accepted here; frames the add-in drew itself are refused
        // with a hint.
        if (!f.External)
            throw new UserException($"Mặt cắt tuyến {f.Line} do ZALDELIA vẽ — hào / giếng / đứt gãy tự chiếu khi vẽ lại bằng ZALDELIA_DC_MATCAT (ô \"Chiếu hào, giếng…\", \"Vẽ đường đứt gãy…\").");
        // A stored plan line needs at least two vertices before it can be offered for reuse. Enter
        // (None) accepts the default "Dung"; cancel or any other status ends the command.
        if (f.PlanLine.Count >= 2)
        {
            var keep = new PromptKeywordOptions($"\nTuyến {f.Line} trên bình đồ đã khớp khi nhận mặt cắt ({GeoSection.Length(f.PlanXy()):0.0} m). Dùng tuyến này?") { AllowNone = true };
            keep.Keywords.Add("Dung", "Dung", "D\x00f9ng");
            keep.Keywords.Add("Chon", "Chon", "Chọn tuyến khác");
            keep.Keywords.Default = "Dung";
            var kr = ed.GetKeywords(keep);
            if (kr.Status != PromptStatus.OK && kr.Status != PromptStatus.None) return;
            if (kr.StringResult == "Chon" && !PickLine(doc, ed, f)) return;
        }
        else if (!PickLine(doc, ed, f)) return;
        {
            var pl = f.PlanXy();
            // The label height is the line length / 40, never below 2. For example, a 200 m line
            // gives 5 and a 60 m line gives 2.
            double tk = Math.Max(2.0, GeoSection.Length(pl) / 40.0);
            // The A/B labels are committed in their own transaction under the tag "DCTD_TAM|" so
            // they stay visible during the prompts below.
            using (doc.LockDocument())
            using (var h = new DrawHelper(db, "DCTD_TAM|"))
            {
                h.Text("A", pl[0].X, pl[0].Y, tk, "DC-NHAN_THAM_DO", TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, (short)1);
                h.Text("B", pl[pl.Count - 1].X, pl[pl.Count - 1].Y, tk, "DC-NHAN_THAM_DO", TextHorizontalMode.TextCenter, TextVerticalMode.TextVerticalMid, 0, (short)1);
                h.Commit();
            }
            try
            {
                var ends = new PromptKeywordOptions("\nĐầu TRÁI của mặt cắt ứng với đầu nào của tuyến trên bình đồ (chữ A / B đỏ tạm hiện ở hai đầu tuyến)?") { AllowNone = true };
                ends.Keywords.Add("A"); ends.Keywords.Add("B");
                // The default end comes from the previously saved PlanReversed.
                ends.Keywords.Default = f.PlanReversed ? "B" : "A";
                var er = ed.GetKeywords(ends);
                if (er.Status != PromptStatus.OK && er.Status != PromptStatus.None) return;
                // The section is reversed when B is typed, or when Enter is pressed and the saved
                // state was already reversed. Typing A always clears it.
                bool rev = (er.Status == PromptStatus.OK && er.StringResult == "B") || (er.Status == PromptStatus.None && f.PlanReversed);
                string who = rev ? "B" : "A";
                var poS = new PromptPointOptions($"\nBấm trên mặt cắt điểm ứng với đầu {who} của tuyến (Enter = S {f.PlanOffset:0.##} m từ mép trái khung): ") { AllowNone = true };
                var prS = ed.GetPoint(poS);
                // Only Cancel aborts; Enter, or any other non-OK status, keeps the saved offset.
                if (prS.Status == PromptStatus.Cancel) return;
                double offset;
                if (prS.Status != PromptStatus.OK) offset = f.PlanOffset;
                else
                {
                    var u = prS.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                    // The offset is the clicked world X minus the frame's left edge Ox. For
                    // example, Ox = 1000 and a click at X = 1035.5 give 35.5.
                    offset = u.X - f.Ox;
                }
                // The frame is changed and saved only after both answers are in, so a cancel
                // leaves the stored alignment untouched.
                f.PlanReversed = rev;
                f.PlanOffset = Math.Round(offset, 3);
                f.PlanConfirmed = true;
                using (doc.LockDocument()) GeologySectionService.SaveFrame(db, f);
            }
            finally
            {
                // Runs on every exit from the try, including early returns, so the temporary A/B
                // labels never remain.
                using (doc.LockDocument()) DrawHelper.Clear(db, "DCTD_TAM|");
            }
        }
        // The default distance comes from the section style, and zero or negative distances are
        // refused.
        var pd = new PromptDoubleOptions("\nLấy công trình cách tuyến ≤ (m)") { DefaultValue = GeologySectionService.LoadStyle(db).MaxOffset };
        pd.UseDefaultValue = true; pd.AllowNegative = false; pd.AllowZero = false;
        var rt = ed.GetDouble(pd);
        if (rt.Status != PromptStatus.OK) return;
        var style = GeologySectionService.LoadStyle(db);
        // The symbol scale factor is the frame scale / 500, at least 1. For example, 1000 gives 2,
        // and 200 gives 1.
        double scale = Math.Max(1.0, f.Scale / 500.0);
        // Returns the counts of pits, trenches, outcrop/attitude marks and faults drawn, all of
        // which are printed below.
        var (nh, ntr, npit, nfault) = ExplorationService.ProjectOnExisting(doc, f, p, GeologyService.LoadRocks(), rt.Value,
            style.ColumnWidth, true, true, scale);
        ed.WriteMessage($"\n[ZALDELIA] Mặt cắt {f.Line} (gốc S = {f.PlanOffset:0.##} m, đầu trái = đầu {(f.PlanReversed ? "B" : "A")} của tuyến): {nh} giếng, {ntr} hào, {npit} điểm lộ / thế nằm, " +
            $"{nfault} đứt gãy — layer DC-MC_THAM_DO, DC-MC_DUT_GAY. Gióng tuyến đã lưu (ZALDELIA_DC_RABINHDO dùng lại). " +
            $"Dự án: {Path.GetFileName(projPath)}.\n");
    });

    /// <summary>Chọn polyline / line trên bình đồ làm tuyến cho mặt cắt (ghi gióng để dùng lại ở ZALDELIA_DC_RABINHDO).</summary>
    private static bool PickLine(Document doc, Editor ed, GeoSectionFrame f)
    {
        var pe = new PromptEntityOptions("\nChọn đường tuyến " + f.Line + " trên bình đồ (line / polyline): ");
        pe.SetRejectMessage("\nChỉ chọn line / polyline.");
        // The true flag also accepts subclasses of Line and Polyline.
        pe.AddAllowedClass(typeof(Line), true);
        pe.AddAllowedClass(typeof(Polyline), true);
        var r = ed.GetEntity(pe);
        if (r.Status != PromptStatus.OK) return false;
        // The chosen curve's vertices are reduced to X/Y pairs; a result that is null or has fewer
        // than two vertices cannot serve as a line.
        var shape = ReserveCommands.Shape(doc.Database, r.ObjectId);
        if (shape == null || shape.Count < 2) throw new UserException("Đường đã chọn không dùng được làm tuyến.");
        f.PlanLine = shape.Select(q => new[] { q.X, q.Y }).ToList();
        // A newly picked line clears PlanConfirmed, so the alignment must be confirmed again
        // through the A/B prompts.
        f.PlanConfirmed = false;
        return true;
    }

    /// <summary>Khối lượng công trình thăm dò (ZALDELIA_DC_KLTHAMDO) — mét khoan, hào, giếng; chèn bảng (layer KL-BANG) và / hoặc xuất Excel.</summary>
    [CommandMethod("ZALDELIA_DC_KLTHAMDO")]
    public void ExplorationVolumes() => CommandGuard.Run("ZALDELIA_DC_KLTHAMDO", (doc, ed) =>
    {
        var (p, path, _) = GeologyCommands.OpenLinked(doc);
        // The command stops only when there are no holes and no trenches or pits at all; outcrops
        // do not count.
        if (p.Holes.Count == 0 && p.Exploration.Trenches.Count + p.Exploration.Pits.Count == 0)
            throw new UserException("Dự án địa chất chưa có lỗ khoan / hào / giếng (ZALDELIA_DC_LOKHOAN, ZALDELIA_DC_THAMDO).");
        var db = doc.Database;
        string info = $"Dự án {Path.GetFileName(path)}: {p.Holes.Count} lỗ khoan ({p.Holes.Count(h => h.Status == HoleStatus.Planned)} phương án), " +
            $"{p.Exploration.Trenches.Count} hào, {p.Exploration.Pits.Count} giếng.";
        // The dialog returns null when cancelled. Settings are saved into the drawing before
        // computing, so the next run opens with them.
        var r = ExpVolumeDialog.Show(ExplorationService.LoadVolumeSettings(db), info);
        if (r == null) return;
        using (doc.LockDocument()) ExplorationService.SaveVolumeSettings(db, r.Value.settings);
        var res = ExplorationVolume.Compute(p, r.Value.settings);
        // Statuses are listed in the order of HoleStatuses.All, and only those that have at least
        // one drill entry are shown.
        foreach (var s in HoleStatuses.All.Where(s => res.Drill.Any(d => d.Status == s)))
            ed.WriteMessage($"\n[ZALDELIA] Mét khoan {HoleStatuses.Name(s).ToLowerInvariant()}: {res.Drill.Count(d => d.Status == s)} lỗ, {res.DrillTotal(s):0.00} m.");
        ed.WriteMessage($"\n[ZALDELIA] Hào: {res.Trenches.Count} hào, {VolumeService.F(res.TrenchTotal)} m³ · Giếng: {res.Pits.Count} giếng, {VolumeService.F(res.PitTotal)} m³.");
        // The trimmed project name is appended only when it is not blank.
        string title = "KHỐI LƯỢNG CÔNG TRÌNH THĂM DÒ" + (p.Name.Trim().Length > 0 ? " — " + p.Name.Trim() : "");
        if (r.Value.insert)
        {
            var pr = ed.GetPoint(new PromptPointOptions("\nĐiểm đặt bảng khối lượng thăm dò (Enter = không chèn): ") { AllowNone = true });
            if (pr.Status == PromptStatus.OK)
            {
                // Any earlier table with the same tag is cleared first, so running again replaces
                // the table instead of stacking copies.
                using (doc.LockDocument()) DrawHelper.Clear(db, "DCKLTD|BANG");
                VolumeService.InsertTable(doc, pr.Value.TransformBy(ed.CurrentUserCoordinateSystem), title, ExplorationService.VolumeHeader,
                    ExplorationService.VolumeRows(res), r.Value.settings.TextHeight, "KL-BANG", string.Join("\\P  ", ExplorationVolume.Basis), "DCKLTD|BANG");
            }
        }
        if (r.Value.excel)
        {
            var dlg = new SaveFileDialog { Title = "Xuất Excel khối lượng thăm dò", Filter = "Excel (*.xlsx)|*.xlsx", FileName = "Khoi luong tham do.xlsx" };
            // The save dialog opens in the project's folder when a project path is known.
            if (path.Length > 0) dlg.InitialDirectory = Path.GetDirectoryName(path);
            if (dlg.ShowDialog() == true)
            {
                ExplorationService.WriteVolumeExcel(dlg.FileName, res, title);
                ed.WriteMessage("\n[ZALDELIA] Đã xuất " + dlg.FileName + ".");
            }
        }
        ed.WriteMessage("\n");
    });

    /// <summary>Chọn polyline / polyline 3D / đường thẳng làm trục hào (vẽ từ đầu hào).</summary>
    private static string PickAxis(Document doc, Editor ed, GeoProject p, string name)
    {
        // Trench names are matched ignoring case. Failures return a message instead of throwing,
        // so the import dialog loop keeps running.
        var t = p.Exploration.Trenches.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        if (t == null) return "Không thấy hào " + name + ".";
        var pe = new PromptEntityOptions($"\nChọn polyline / polyline 3D / đường thẳng làm trục hào {name} (vẽ từ đầu hào): ");
        pe.SetRejectMessage("\nChỉ chọn polyline, polyline 3D hoặc đường thẳng.");
        pe.AddAllowedClass(typeof(Polyline), true);
        pe.AddAllowedClass(typeof(Polyline3d), true);
        pe.AddAllowedClass(typeof(Polyline2d), true);
        pe.AddAllowedClass(typeof(Line), true);
        var r = ed.GetEntity(pe);
        if (r.Status != PromptStatus.OK) return $"Hào {name}: chưa lấy trục (đã huỷ chọn).";
        // Returns null when the curve cannot be turned into an axis for this trench; the axis is
        // then set on the in-memory trench.
        var axis = ExplorationService.AxisFromCurve(doc.Database, r.ObjectId, t);
        if (axis == null) return $"Hào {name}: đối tượng không dùng được làm trục.";
        t.Axis = axis;
        // An axis counts as flat when every Z is within 1e-9 of zero, and the message then asks
        // for end elevations.
        bool flat = axis.All(v => Math.Abs(v.Z) < 1e-9);
        return $"Hào {name}: lấy trục {axis.Count} đỉnh, dài {t.Length:0.0} m"
            + (flat ? " — polyline không có cao độ: nhập Z đầu / cuối trong bảng." : ".")
            + (t.Depth <= 0 ? " Nhập chiều sâu hào." : "");
    }

    /// <summary>
    /// Counts tagged objects whose tag starts with prefix, compared case-sensitively.
    /// </summary>
    private static int CountTag(Database db, string prefix) => DrawHelper.Collect(db, t => t.StartsWith(prefix, StringComparison.Ordinal)).Count;
    /// <summary>
    /// Scans model space in a read-only open/close transaction and counts entities whose layer name
    /// matches exactly, with case.
    /// </summary>
    private static int CountLayer(Database db, string layer)
    {
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        int n = 0;
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, OpenMode.ForRead) is Entity ent && ent.Layer == layer) n++;
        tr.Commit();
        return n;
    }

    /// <summary>Góc (độ, so với phương ngang) của nét trên layer DC-MC_THAM_DO bắt đầu tại vị trí mốc trên mặt cắt.</summary>
    private static double? TickAngle(Database db, GeoSectionFrame f, SectionMark m)
    {
        var (px, py) = f.ToXy(m.S, m.Z);
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead);
        double? ang = null;
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Line ln || ln.Layer != "DC-MC_THAM_DO") continue;
            if (ln.StartPoint.DistanceTo(new Autodesk.AutoCAD.Geometry.Point3d(px, py, 0)) >= 1e-6) continue;
            var d = ln.EndPoint - ln.StartPoint;
            ang = Math.Atan2(Math.Abs(d.Y), Math.Abs(d.X)) * 180.0 / Math.PI;
        }
        tr.Commit();
        return ang;
    }
}
