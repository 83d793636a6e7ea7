/*
 * Provides the geology commands: loading or linking a borehole project and drawing boreholes on
 * the plan; editing the rock code table; drawing, refreshing and adopting geological sections;
 * filling rock regions and adding bend points; capturing hatch patterns; and tabulating seam
 * volumes and tonnage for a section set. Every command runs inside CommandGuard.Run, and a
 * UserException stops it with a message. The project file comes from OpenLinked, which tries the
 * path linked to the drawing and then the file suggested beside it. Rock codes are reloaded from
 * GeologyService in each command, so edits saved earlier are picked up. Writes to the drawing are
 * wrapped in doc.LockDocument(). Section commands find their section by clicking inside it
 * (FrameAt), refresh it, and then read its Areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.UI;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using Document = Autodesk.AutoCAD.ApplicationServices.Document;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using ObjectId = Autodesk.AutoCAD.DatabaseServices.ObjectId;
using Point3d = Autodesk.AutoCAD.Geometry.Point3d;
using EdPlatform = Autodesk.AutoCAD.EditorInput;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Geology;

/// <summary>
/// ZALDELIA_DC_* — Lỗ khoan và mặt cắt địa chất.
///
/// ZALDELIA_DC_LOKHOAN: mở tệp dự án đã gắn với bản vẽ (hoặc tệp gợi ý cạnh DWG theo tên bản vẽ),
/// nhập lỗ khoan, sửa bảng mã nham thạch, vẽ bình đồ lỗ khoan.
/// ZALDELIA_DC_VELK: vẽ lại bình đồ lỗ khoan từ tệp dự án đã gắn.
/// ZALDELIA_DC_BANGMA: bảng mã nham thạch. ZALDELIA_DC_MATCAT: vẽ mặt cắt địa chất theo hệ tuyến.
/// ZALDELIA_DC_CAPNHATMC / ZALDELIA_DC_NHANMC / ZALDELIA_DC_THANHLO / ZALDELIA_DC_LAYMAUTO / ZALDELIA_DC_TONHAMTHACH /
/// ZALDELIA_DC_DIEMUON / ZALDELIA_DC_KLVIA: cập nhật, nhận mặt cắt có sẵn, thành lò, mẫu tô, tô nham thạch,
/// điểm uốn, khối lượng vỉa.
/// </summary>
public class GeologyCommands
{
    /// <summary>Mở tệp dự án đã gắn với bản vẽ (hoặc tệp gợi ý cạnh bản vẽ); tệp gắn đã mất thì ghi
    /// nhắc, không thấy tệp nào thì trả dự án rỗng.</summary>
    internal static (GeoProject p, string path, List<string> notes) OpenLinked(Document doc)
    {
        // Warnings gathered here go back to the caller, and Boreholes shows them in the dialog the
        // first time it opens.
        var notes = new List<string>();
        var path = GeologyService.LinkedPath(doc);
        // A linked path whose file is gone is reported and then cleared, so the lookup falls
        // through to the suggested file beside the drawing.
        if (path.Length > 0 && !File.Exists(path))
        {
            notes.Add("Không thấy tệp dự án bản vẽ đã nhớ: " + path + " — bấm \"Mở dự án…\" hoặc tạo mới.");
            path = "";
        }
        // The suggested path is used only if that file actually exists, so a new drawing without a
        // project file ends with path "".
        if (path.Length == 0)
        {
            var suggested = GeologyService.SuggestPath(doc);
            if (suggested is { Length: > 0 } && File.Exists(suggested)) path = suggested;
        }
        // With no file, callers get an empty GeoProject and an empty path, and they check
        // Holes.Count or path.Length before going on.
        return (path.Length > 0 ? GeologyService.Open(path) : new GeoProject(), path, notes);
    }

    /// <summary>
    /// The dialog loop keeps the same project object p across iterations; only path and rocks are
    /// reassigned.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_LOKHOAN")]
    public void Boreholes() => CommandGuard.Run("ZALDELIA_DC_LOKHOAN", (doc, ed) =>
    {
        var (p, path, initNotes) = OpenLinked(doc);
        var rocks = GeologyService.LoadRocks();

        // The dialog reopens after Draw and after Rocks. Any other action leaves the loop and goes
        // on to the summary message.
        while (true)
        {
            var (act, newPath) = BoreholeDialog.Show(p, path, GeologyService.SuggestPath(doc), rocks, initNotes);
            // The notes are cleared after the first display, so the missing-file warning does not
            // reappear on every reopen.
            initNotes.Clear();
            // The link is rewritten only when the chosen path differs from the stored one,
            // ignoring case as Windows paths do. An empty newPath leaves the existing link
            // untouched.
            if (newPath.Length > 0 && !string.Equals(newPath, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
                GeologyService.Link(doc, newPath);
            // The path is reassigned even when newPath is empty, so a later Draw shows "(chưa
            // lưu)" as the file name.
            path = newPath; // vẽ thì vẽ tệp đang chọn (không đòi lưu lại)
            if (act == GeoAction.Draw)
            {
                Draw(doc, ed, p, path, rocks);
                continue;
            }
            if (act == GeoAction.Rocks)
            {
                // A null result means the table dialog was cancelled, so both the in-memory table
                // and the saved one stay as they were.
                var edited = RockTableDialog.Show(rocks);
                if (edited != null) { rocks = edited; GeologyService.SaveRocks(edited); }
                continue;
            }
            break;
        }
        // The summary is printed only when a project file is known; p.Holes.Count counts whatever
        // the dialog left in the shared project.
        if (path.Length > 0)
            ed.WriteMessage($"\n[ZALDELIA] Dự án địa chất: {path} — {p.Holes.Count} lỗ khoan.\n");
    });

    /// <summary>
    /// Redraws the plan straight from the project without opening the borehole dialog.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_VELK")]
    public void DrawPlan() => CommandGuard.Run("ZALDELIA_DC_VELK", (doc, ed) =>
    {
        var (p, path, _) = OpenLinked(doc);
        if (p.Holes.Count == 0)
            throw new UserException("Bản vẽ chưa có dự án địa chất có lỗ khoan — gõ ZALDELIA_DC_LOKHOAN để nhập lỗ khoan (tệp txt).");
        // When OpenLinked fell back to the suggested file, this step links that file to the
        // drawing so later commands find it directly.
        if (!string.Equals(path, GeologyService.LinkedPath(doc), StringComparison.OrdinalIgnoreCase))
            GeologyService.Link(doc, path);
        Draw(doc, ed, p, path, GeologyService.LoadRocks());
    });

    /// <summary>
    /// Edits the rock code table on its own; a cancelled dialog (null) saves nothing and prints
    /// nothing.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_BANGMA")]
    public void RockCodes() => CommandGuard.Run("ZALDELIA_DC_BANGMA", (_, ed) =>
    {
        var rocks = GeologyService.LoadRocks();
        var edited = RockTableDialog.Show(rocks);
        if (edited != null)
        {
            GeologyService.SaveRocks(edited);
            ed.WriteMessage($"\n[ZALDELIA] Đã lưu bảng mã nham thạch ({edited.Codes.Count} mã).\n");
        }
    });

    /// <summary>
    /// Needs both boreholes and at least one section set. The style chosen in the dialog is saved
    /// before drawing, so the next run starts from it.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_MATCAT")]
    public void GeologicalSection() => CommandGuard.Run("ZALDELIA_DC_MATCAT", (doc, ed) =>
    {
        var (p, path, _) = OpenLinked(doc);
        if (p.Holes.Count == 0)
            throw new UserException("Bản vẽ chưa có dự án địa chất có lỗ khoan — gõ ZALDELIA_DC_LOKHOAN để nhập lỗ khoan (tệp txt).");
        var sets = SectionService.List(doc.Database);
        if (sets.Count == 0)
            throw new UserException("Bản vẽ chưa có hệ tuyến — tạo bằng ZALDELIA_LT_TUYEN (theo trục) hoặc ZALDELIA_LT_TUYENLE (tuyến lẻ) rồi vẽ mặt cắt địa chất.");
        var surfaceNames = SurfaceStore.List(doc.Database).Select(x => x.Name).ToList();
        var opts = GeologySectionService.LoadStyle(doc.Database);
        var dlg = GeoSectionDialog.Show(sets, surfaceNames, opts, p.Holes.Count, Path.GetFileName(path));
        // A null dialog result means cancel, and nothing has been written at that point.
        if (dlg == null) return;
        var (set, lines, style) = dlg.Value;
        // Syncing the lines and saving the style both change the database, so they run under the
        // document lock.
        using (doc.LockDocument())
        {
            SectionService.SyncLines(doc.Database, set); // lý trình có thể vừa được nhập trong dialog
            GeologySectionService.SaveStyle(doc.Database, style);
        }
        // Giữ các tuyến đã chọn theo thứ tự của hệ tuyến.
        lines = set.Lines.Where(l => lines.Any(x => x.Name == l.Name)).ToList();
        // Mặt đất lấy từ mặt TIN chọn trong dialog (nếu có).
        TinModel? dbTin = null;
        // An empty Surface name, or a name no longer in SurfaceStore, leaves dbTin null, and Draw
        // receives no TIN.
        if (style.Surface.Length > 0)
        {
            var def = SurfaceStore.List(doc.Database).FirstOrDefault(x => x.Name == style.Surface);
            if (def != null) dbTin = SurfaceService.GetOrBuild(doc, def).Tin;
        }
        // The origin stays at Point3d.Origin only on the in-place redraw branch, where every
        // selected line already has a section.
        var o = Point3d.Origin;
        // Mọi tuyến đã có mặt cắt thì vẽ lại tại chỗ cũ; không thì hỏi điểm đặt.
        var redrawn = lines.All(l => GeologySectionService.RedrawsInPlace(doc.Database, set, l, style));
        // If even one selected line cannot be redrawn in place, a placement point is requested.
        // Enter is accepted only when BesideExisting found a spot; Esc, or Enter without one,
        // returns before anything is drawn.
        if (!redrawn)
        {
            var beside = GeologySectionService.BesideExisting(doc.Database, set);
            var popt = new EdPlatform.PromptPointOptions(beside.HasValue ? "\nĐiểm đặt mặt cắt mới (góc trên trái; Enter = cạnh mặt cắt đã có): "
                : "\nĐiểm đặt mặt cắt địa chất (góc trên trái): ") { AllowNone = beside.HasValue };
            var pr = ed.GetPoint(popt);
            // Picked points are in UCS and are converted to world coordinates, because FrameAt and
            // the drawing code work in WCS.
            if (pr.Status == EdPlatform.PromptStatus.OK) o = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            else if (pr.Status == EdPlatform.PromptStatus.None && beside.HasValue) o = beside.Value;
            else return;
        }
        else
            ed.WriteMessage($"\n[ZALDELIA] {lines.Count} tuyến đã có mặt cắt — vẽ lại tại chỗ cũ (giữ vùng tô, đường vỉa đã có).");
        // Rocks are loaded only now, after every prompt that could cancel the command.
        var rocks = GeologyService.LoadRocks();
        var (reports, notes) = GeologySectionService.Draw(doc, set, lines, p, rocks, style, o, dbTin);
        // Each report prints its line length and the boreholes projected onto it with their
        // offset. Examples of the per-region areas, crossing drifts and count of kept hand-edited
        // seam bands follow.
        foreach (var rp in reports)
        {
            ed.WriteMessage($"\n[ZALDELIA] Mặt cắt địa chất tuyến {rp.Line} ({rp.Length:0.0} m): {rp.Holes.Count} lỗ khoan"
                + (rp.Holes.Count > 0 ? " (" + string.Join(", ", rp.Holes.Select(h => $"{h.Hole.Name} cách {h.MinOffset:0.#} m")) + ")" : "") + ".");
            foreach (var kv in rp.Areas) ed.WriteMessage($"\n      {kv.Key}: diện tích {kv.Value:0.00} m².");
            foreach (var d in rp.Drifts) ed.WriteMessage($"\n      Lò cắt qua: {d}.");
            if (rp.Kept > 0) ed.WriteMessage($"\n      Giữ {rp.Kept} dải vỉa đã chỉnh tay (tick \"Dựng lại vỉa từ lỗ khoan\" để bỏ chỉnh sửa).");
        }
        foreach (var m in notes) ed.WriteMessage("\n[ZALDELIA] " + m);
        ed.WriteMessage("\n");
    });

    /// <summary>Chọn đúng mặt cắt địa chất bằng một cú bấm trên chính nó.</summary>
    private static GeoSectionFrame? PickFrame(Document doc, EdPlatform.Editor ed, string message)
    {
        // Returns null only when the prompt is cancelled. A click outside every section throws
        // instead, so callers need to test only for null.
        var pr = ed.GetPoint(message);
        if (pr.Status != EdPlatform.PromptStatus.OK) return null;
        var pt = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        // FrameAt looks up the section by world X/Y, so the UCS transform above is required.
        return GeologySectionService.FrameAt(doc.Database, pt.X, pt.Y)
            ?? throw new UserException("Điểm bấm không nằm trong mặt cắt địa chất nào (vẽ bằng ZALDELIA_DC_MATCAT hoặc nhận mặt cắt có sẵn bằng ZALDELIA_DC_NHANMC).");
    }

    /// <summary>In diện tích các vùng tô / dải vỉa của mặt cắt.</summary>
    private static void PrintAreas(EdPlatform.Editor ed, GeoSectionFrame f)
    {
        // Prints the areas as "key area" pairs separated by " · ", then any roof-below-floor
        // warnings for the same frame.
        ed.WriteMessage($"\n[ZALDELIA] Mặt cắt địa chất tuyến {f.Line}: " + (f.Areas.Count == 0 ? "chưa có vùng tô / dải vỉa."
            : string.Join(" · ", f.Areas.Select(kv => $"{kv.Key} {kv.Value:0.00} m²"))) + "\n");
        PrintCrossed(ed, f);
    }

    /// <summary>Cảnh báo vỉa có vách cắt xuống dưới trụ — diện tích vỉa đó chưa đúng.</summary>
    private static void PrintCrossed(EdPlatform.Editor ed, GeoSectionFrame f)
    {
        // Each entry in Crossed is a seam name and the station S where its roof passes below its
        // floor; one warning line is printed per entry.
        foreach (var (name, s) in f.Crossed)
            ed.WriteMessage($"\n[ZALDELIA] CHÚ Ý tuyến {f.Line}: vách vỉa {name} cắt xuống dưới trụ tại S ≈ {s:0.0} m" +
                " — diện tích vỉa này chưa đúng, kéo grip cho vách nằm trên trụ rồi cập nhật lại.\n");
    }

    [CommandMethod("ZALDELIA_DC_CAPNHATMC")]
    public void RefreshSection() => CommandGuard.Run("ZALDELIA_DC_CAPNHATMC", (doc, ed) =>
    {
        // Refreshes one clicked section with radiateFromSaved true and prints the notes and areas
        // that Refresh produced.
        var f = PickFrame(doc, ed, "\nBấm vào trong mặt cắt địa chất cần cập nhật: ");
        if (f == null) return;
        var notes = new List<string>();
        GeologySectionService.Refresh(doc, f, radiateFromSaved: true, notes);
        foreach (var m in notes) ed.WriteMessage("\n[ZALDELIA] CHÚ Ý " + m);
        PrintAreas(ed, f);
    });

    /// <summary>Nhận các mặt cắt địa chất có sẵn trong bản vẽ (chữ "mặt cắt địa chất tuyến …") để tô
    /// nham thạch (ZALDELIA_DC_TONHAMTHACH) và tính khối lượng (ZALDELIA_DC_KLVIA).</summary>
    [CommandMethod("ZALDELIA_DC_NHANMC")]
    public void ScanExisting() => CommandGuard.Run("ZALDELIA_DC_NHANMC", (doc, ed) =>
    {
        // Scan finds sections by their title text; finding none is an error rather than a silent
        // exit.
        var rows = ExistingSectionService.Scan(doc.Database);
        if (rows.Count == 0)
            throw new UserException("Không tìm thấy chữ \"mặt cắt địa chất tuyến …\" trong bản vẽ.");
        var layers = ExistingSectionService.LoadBoundaryLayers(doc.Database);
        var chosen = ExistingSectionDialog.Show(rows, layers);
        // A null result from the dialog means cancel, so neither the rows nor the boundary layers
        // are saved.
        if (chosen == null) return;
        // n is declared before the lock so the count returned by Save can be reported after the
        // lock is released.
        int n;
        using (doc.LockDocument())
        {
            // The whole row list is passed to Save, which returns the number stored; the summary
            // below lists only rows with Use set.
            n = ExistingSectionService.Save(doc.Database, rows);
            ExistingSectionService.SaveBoundaryLayers(doc.Database, chosen);
        }
        ed.WriteMessage($"\n[ZALDELIA] Đã nhận {n} mặt cắt có sẵn; layer làm biên: {string.Join(", ", chosen)}.");
        // Rows are grouped by set and sorted by station, and a row without a station is placed
        // last through double.MaxValue. For example, stations 50 and 120 plus one unknown print as
        // "A 50 · B 120 · C (chưa lý trình)".
        foreach (var g in rows.Where(r => r.Use).GroupBy(r => r.Set))
            ed.WriteMessage($"\n  Có sẵn — {g.Key}: " + string.Join(" · ", g.OrderBy(r => r.Station ?? double.MaxValue)
                .Select(r => r.Station is double s ? $"{r.Name} {s:0.#}" : $"{r.Name} (chưa lý trình)")));
        ed.WriteMessage("\n[ZALDELIA] Tô nham thạch: ZALDELIA_DC_TONHAMTHACH, bấm vào trong vùng trên mặt cắt; " +
            "khối lượng: ZALDELIA_DC_KLVIA.\n");
    });

    /// <summary>Thành lò địa chất: nhập số liệu, lưu trong bản vẽ, tuỳ chọn vẽ tờ thành lò.</summary>
    [CommandMethod("ZALDELIA_DC_THANHLO")]
    public void WallLogCmd() => CommandGuard.Run("ZALDELIA_DC_THANHLO", (doc, ed) =>
    {
        // The rock code list is formatted as "code name" pairs and passed to the dialog as a
        // reference string.
        var rocks = GeologyService.LoadRocks();
        var nham = string.Join(" · ", rocks.Codes.Select(c => $"{c.Code} {c.Name}"));
        var input = WallLogDialog.Show(WallLogService.List(doc.Database), nham);
        if (input == null) return;
        var (log, detail, insert) = input.Value;
        // The data is saved before the insert question, so it persists even when the user chooses
        // not to draw the sheet.
        using (doc.LockDocument()) WallLogService.Save(doc.Database, log, detail);
        if (!insert) { ed.WriteMessage($"\n[ZALDELIA] Đã lưu số liệu thành lò \"{log.Name}\".\n"); return; }
        // Enter is accepted only when the log already has a stored X. Both X and Y must be present
        // to reuse the old corner, and anything else returns without drawing.
        var popt = new EdPlatform.PromptPointOptions(log.X.HasValue ? "\nĐiểm góc trên trái tờ thành lò (Enter = chỗ cũ): "
            : "\nĐiểm góc trên trái tờ thành lò: ") { AllowNone = log.X.HasValue };
        var pr = ed.GetPoint(popt);
        Point3d o;
        if (pr.Status == EdPlatform.PromptStatus.OK) o = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
        else if (pr.Status == EdPlatform.PromptStatus.None && log.X is double x && log.Y is double y) o = new Point3d(x, y, 0);
        else return;
        // Draw returns the number of rock hatches it placed and any notes it raised.
        var (hatches, notes) = WallLogService.Draw(doc, log, rocks, o, detail);
        ed.WriteMessage($"\n[ZALDELIA] Đã vẽ tờ thành lò \"{log.Name}\" (tỷ lệ 1:{log.Scale:0}, đơn vị mm giấy): {hatches} mảng tô nham thạch.");
        foreach (var m in notes) ed.WriteMessage("\n[ZALDELIA] " + m);
        ed.WriteMessage("\n");
    });

    /// <summary>Lấy mẫu tô từ một hatch có sẵn và lưu thành tệp mẫu.</summary>
    [CommandMethod("ZALDELIA_DC_LAYMAUTO")]
    public void CapturePattern() => CommandGuard.Run("ZALDELIA_DC_LAYMAUTO", (doc, ed) =>
    {
        // Chỉ nhận HATCH: chọn mặt cắt/thước thì không lưu nhầm.
        var opt = new EdPlatform.PromptEntityOptions("\nChọn hatch có mẫu tô cần lấy: ");
        // exactMatch true restricts the pick to the Hatch class itself.
        opt.SetRejectMessage("\nChỉ chọn hatch.");
        opt.AddAllowedClass(typeof(AcDb.Hatch), true);
        var r = ed.GetEntity(opt);
        if (r.Status != EdPlatform.PromptStatus.OK) return;
        string patName; double scale;
        // The pattern name and scale are read in a short transaction so that no transaction stays
        // open during the name prompt that follows.
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var h = (AcDb.Hatch)tr.GetObject(r.ObjectId, AcDb.OpenMode.ForRead);
            patName = h.PatternName;
            scale = h.PatternScale;
            tr.Commit();
        }
        var nameOpt = new EdPlatform.PromptStringOptions("\nTên mẫu lưu (Enter = " + patName + "): ")
            { DefaultValue = patName, UseDefaultValue = true };
        var nr = ed.GetString(nameOpt);
        if (nr.Status != EdPlatform.PromptStatus.OK) return;
        // Every character that is not a word character or a hyphen becomes "_", so " Sa thạch 2.1
        // " gives "Sa_thạch_2_1". Input that is only spaces trims to empty and is rejected below.
        var patKey = Regex.Replace(nr.StringResult.Trim(), @"[^\w\-]", "_");
        if (patKey.Length == 0) throw new UserException("Tên mẫu không hợp lệ.");
        (string Path, int Lines) saved;
        // The hatch is reopened by its ObjectId because the first transaction ended before the
        // prompt.
        using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
        {
            var h = (AcDb.Hatch)tr.GetObject(r.ObjectId, AcDb.OpenMode.ForRead);
            saved = RockPatternInstaller.SaveFromHatch(h, patKey);
            tr.Commit();
        }
        // The saved key is shown in upper case, together with the source scale, so the user can
        // enter both into the rock table.
        ed.WriteMessage($"\n[ZALDELIA] Đã lưu mẫu tô {patKey.ToUpperInvariant()} ({saved.Lines} dòng) vào {saved.Path}. " +
            $"Hatch gốc tỷ lệ {scale:0.###}: trong Bảng mã (ZALDELIA_DC_BANGMA) đặt mẫu {patKey.ToUpperInvariant()}, " +
            $"tỷ lệ ≈ {scale:0.###} nếu hatch gốc nằm trên mặt cắt 1:1000 (tỷ lệ bảng mã ứng với mặt cắt 1:1000).\n");
    });

    [CommandMethod("ZALDELIA_DC_TONHAMTHACH")]
    public void FillRock() => CommandGuard.Run("ZALDELIA_DC_TONHAMTHACH", (doc, ed) =>
    {
        // Stops early when the drawing has no sections, because every click below is resolved
        // through FrameAt.
        if (GeologySectionService.Frames(doc.Database).Count == 0)
            throw new UserException("Bản vẽ chưa có mặt cắt địa chất — vẽ bằng ZALDELIA_DC_MATCAT (hoặc nhận mặt cắt phòng vẽ sẵn bằng ZALDELIA_DC_NHANMC), tự vẽ SPLINE vách / trụ vỉa rồi tô.");
        var rocks = GeologyService.LoadRocks();
        ed.WriteMessage("\n[ZALDELIA] Bảng mã: " + string.Join(" · ", rocks.Codes.Select(c => $"{c.Code} {c.Name}")));
        // The rock code and seam label from the last run are used as defaults. A remembered code
        // that has left the table falls back to the first coal code, or to itself if the table has
        // no coal code.
        var recent = GeoRecent.Load(); // nhớ mã + tên lần trước
        // mã nhớ đã bị bỏ khỏi bảng → dùng mã vỉa đầu tiên trong bảng
        var defaultCode = rocks.Find(recent.RockCode) != null ? recent.RockCode
            : rocks.Codes.FirstOrDefault(c => c.Coal)?.Code ?? recent.RockCode;
        // The integer prompt offers defaultCode, so pressing Enter picks it.
        var codePrompt = new EdPlatform.PromptIntegerOptions("\nMã nham thạch cần tô") { DefaultValue = defaultCode };
        codePrompt.UseDefaultValue = true;
        var pr = ed.GetInteger(codePrompt);
        if (pr.Status != EdPlatform.PromptStatus.OK) return;
        // A code that is not in the table throws, which also covers the case where the fallback
        // default itself is missing.
        var rc = rocks.Find(pr.Value) ?? throw new UserException($"Mã {pr.Value} không có trong bảng mã nham thạch (ZALDELIA_DC_BANGMA).");
        // Vỉa than: tên vỉa lần trước làm mặc định.
        var remembered = rc.Coal ? recent.RockLabel : "";
        // The prompt shows rc.Name as the default when nothing is remembered, but Enter actually
        // returns remembered. For a non-coal rock that is "", so the fill carries no label.
        var ask = ed.GetString(new EdPlatform.PromptStringOptions(
            $"\nTên vỉa / nhóm để tính khối lượng (Enter = {(remembered.Length > 0 ? remembered : rc.Name)}): ") { AllowSpaces = true });
        if (ask.Status != EdPlatform.PromptStatus.OK) return;
        var label = ask.StringResult.Trim();
        // For example, with coal code 5 remembered as "V14" and Enter pressed, label becomes "V14"
        // and "what" becomes "Name (V14)".
        if (label.Length == 0) label = remembered;
        recent.RockCode = rc.Code;
        // Only coal seam labels are remembered, so a label typed for rock does not become the
        // default for the next coal fill.
        if (rc.Coal && label.Length > 0) recent.RockLabel = label;
        recent.Save();
        // Sections are keyed by SectionTag, so a section filled several times is refreshed and
        // reported once after the loop.
        var touched = new Dictionary<string, GeoSectionFrame>();
        // Collects pattern keys that had to be substituted, sorted and ignoring case, so each
        // missing pattern is reported once.
        var substituted = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        var what = rc.Name + (label.Length > 0 ? $" ({label})" : "");
        // The user's OSMODE is saved, a bit is ORed in for the pick loop, and the finally block
        // restores the exact saved value even if a fill throws.
        var savedOsmode = AcadApp.GetSystemVariable("OSMODE");
        AcadApp.SetSystemVariable("OSMODE", (short)(Convert.ToInt32(savedOsmode) | 0x4000)); // QUAD
        try
        {
            // Each click fills one region. Enter or Esc ends the loop, and the D keyword switches
            // to picking an existing closed curve.
            while (true)
            {
                // Từ khoá [Đường kín]: chọn đường bao kín có sẵn và tô thẳng theo đường đó.
                var popt = new EdPlatform.PromptPointOptions($"\nBấm vào trong vùng cần tô {what} (Enter = xong)") { AllowNone = true };
                popt.Keywords.Add("DUongkin", "Duongkin", "Đường kín");
                popt.AppendKeywordsToMessage = true;
                var ppr = ed.GetPoint(popt);
                // "what" is passed by ref together with the shared touched and substituted
                // collections, so fills made from curves are refreshed and reported the same way
                // as fills made by clicking.
                if (ppr.Status == EdPlatform.PromptStatus.Keyword) { FillFromClosedCurve(doc, ed, rc, label, substituted, ref what, touched); continue; }
                if (ppr.Status != EdPlatform.PromptStatus.OK) break;
                var w = ppr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                var f = GeologySectionService.FrameAt(doc.Database, w.X, w.Y);
                if (f == null) { ed.WriteMessage("\n[ZALDELIA] Điểm bấm không nằm trong mặt cắt địa chất nào."); continue; }
                // On failure the reason is read from GeologySectionService.LastError, and the loop
                // continues so the user can click another region.
                if (!GeologySectionService.FillRegion(doc, f, w, rc, label, substituted, out var area))
                {
                    ed.WriteMessage($"\n[ZALDELIA] Không tô: {GeologySectionService.LastError}. Kiểm tra vách / trụ khép kín giữa đường mặt đất, đường vỉa ở trên, lò, khung mặt cắt. Vùng có sẵn đường bao kín (vd polyline vùng khai thác) thì gõ D chọn [Đường kín] — tô thẳng theo đường đó.");
                    continue;
                }
                ed.WriteMessage($"\n[ZALDELIA] Đã tô {what}: {area:0.00} m².");
                touched[f.SectionTag] = f;
            }
        }
        finally
        {
            AcadApp.SetSystemVariable("OSMODE", savedOsmode); // anh đặt bao nhiêu thì trả nguyên bấy nhiêu
        }
        // Refresh runs only after all fills, with radiateFromSaved false, so each section is
        // redrawn where it stands before its areas are printed.
        foreach (var f in touched.Values)
        {
            GeologySectionService.Refresh(doc, f, radiateFromSaved: false, null); // vẽ lại CHỖ CŨ, không đẩy sang trục mới
            PrintAreas(ed, f);
        }
        // One line is printed for each pattern key that had to be replaced by a standard pattern.
        foreach (var key in substituted)
            ed.WriteMessage($"\n[ZALDELIA] Máy chưa có mẫu tô {key} của phòng (tệp {key}.pat) — đã dùng mẫu AutoCAD thay.");
        ed.WriteMessage("\n");
    });

    // ---- Tô vỉa bằng ĐƯỜNG KÍN có sẵn (vd polyline vùng khai thác) ----
    /// <summary>Chọn (nhiều lần) polyline / spline / đường tròn kín có sẵn → tô theo đúng đường đó trên
    /// mặt cắt chứa nó; Enter / Esc thì quay lại bấm điểm.</summary>
    private void FillFromClosedCurve(Document doc, EdPlatform.Editor ed, RockCode rc, string label,
        SortedSet<string> substituted, ref string what, Dictionary<string, GeoSectionFrame> touched)
    {
        // The loop keeps asking for curves until the user presses Enter or Esc, then returns to
        // point picking in FillRock.
        while (true)
        {
            var opt = new EdPlatform.PromptEntityOptions($"\nChọn đường kín (polyline / spline / đường tròn) làm biên vùng tô {what} (Enter = quay lại bấm điểm): ")
                { AllowNone = true };
            opt.SetRejectMessage("\nChỉ chọn đường (polyline, spline, đường tròn…).");
            // exactMatch false accepts any class derived from Curve, such as polylines, splines
            // and circles.
            opt.AddAllowedClass(typeof(AcDb.Curve), false);
            var r = ed.GetEntity(opt);
            if (r.Status != EdPlatform.PromptStatus.OK) return; // Enter/Esc → về bấm điểm thường, ổn
            var w = r.PickedPoint.TransformBy(ed.CurrentUserCoordinateSystem);
            GeoSectionFrame? f = null;
            // Tìm mặt cắt theo tâm hộp bao của đường; không được thì theo chỗ chọn.
            using (var tr = doc.Database.TransactionManager.StartOpenCloseTransaction())
            {
                // The section is looked up at the centre of the curve's bounding box. For extents
                // from (100,200) to (140,260) that is (120,230). If the extents cannot be read,
                // the AcException is swallowed and the picked point is used instead.
                if (tr.GetObject(r.ObjectId, AcDb.OpenMode.ForRead) is AcDb.Curve pc)
                {
                    try
                    {
                        var e = pc.GeometricExtents;
                        f = GeologySectionService.FrameAt(doc.Database, (e.MinPoint.X + e.MaxPoint.X) / 2, (e.MinPoint.Y + e.MaxPoint.Y) / 2);
                    }
                    catch (AcException) { /* không lấy được hộp bao: rơi về chỗ chọn */ }
                }
                tr.Commit();
            }
            // The picked point is used whenever the box centre is not inside any section.
            f ??= GeologySectionService.FrameAt(doc.Database, w.X, w.Y);
            if (f == null) { ed.WriteMessage("\n[ZALDELIA] Đường đã chọn không nằm trong mặt cắt địa chất nào."); continue; }
            // A failed fill reports LastError and the loop continues; a successful one records the
            // section for the refresh in FillRock.
            if (!GeologySectionService.FillFromCurve(doc, f, r.ObjectId, rc, label, substituted, out var area))
                ed.WriteMessage($"\n[ZALDELIA] Không tô: {GeologySectionService.LastError}.");
            else
            {
                ed.WriteMessage($"\n[ZALDELIA] Đã tô {what} theo đường kín: {area:0.00} m² (mặt cắt tuyến {f.Line}).");
                touched[f.SectionTag] = f;
            }
        }
    }

    /// <summary>
    /// Works like FillRock: the same OSMODE save and restore, and a click loop that ends on Enter
    /// or Esc.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_DIEMUON")]
    public void AddBend() => CommandGuard.Run("ZALDELIA_DC_DIEMUON", (doc, ed) =>
    {
        var savedOsmode = AcadApp.GetSystemVariable("OSMODE");
        AcadApp.SetSystemVariable("OSMODE", (short)(Convert.ToInt32(savedOsmode) | 0x4000)); // QUAD
        try
        {
            while (true)
            {
                var pr = ed.GetPoint(new EdPlatform.PromptPointOptions("\nBấm lên đường vách / trụ vỉa tại chỗ cần thêm điểm uốn (Enter = xong): ")
                    { AllowNone = true });
                if (pr.Status != EdPlatform.PromptStatus.OK) break;
                var w = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                var f = GeologySectionService.FrameAt(doc.Database, w.X, w.Y);
                // The nearest seam curve is looked up only inside the clicked section; otherwise
                // id stays Null and InsertBend is skipped.
                var id = f == null ? ObjectId.Null : GeologySectionService.NearestSeamCurve(doc.Database, f, w);
                var already = false;
                // InsertBend returns the affected section, or null. When the point is already a
                // control point it sets "already" and nothing is added.
                var f2 = id.IsNull ? null : GeologySectionService.InsertBend(doc, id, w, out already);
                if (f2 == null)
                    ed.WriteMessage("\n[ZALDELIA] Chỗ bấm không ở trong mặt cắt địa chất có đường vỉa (vẽ bằng ZALDELIA_DC_MATCAT).");
                else if (already)
                    ed.WriteMessage("\n[ZALDELIA] Chỗ bấm đã là điểm khống chế của đường vỉa — kéo grip điểm đó để uốn.");
                else
                {
                    // Refreshing right after insertion updates the printed areas; the user is
                    // still told to rerun the refresh command once the grip has been moved.
                    GeologySectionService.Refresh(doc, f2, radiateFromSaved: false, null);
                    ed.WriteMessage("\n[ZALDELIA] Đã thêm điểm uốn — kéo grip điểm đó để uốn, xong gõ ZALDELIA_DC_CAPNHATMC để tô lại.");
                    PrintAreas(ed, f2);
                }
            }
        }
        finally
        {
            AcadApp.SetSystemVariable("OSMODE", savedOsmode); // anh đặt bao nhiêu thì trả nguyên bấy nhiêu
        }
    });

    /// <summary>
    /// The clicked section only identifies the set. Every section of that set with a known station
    /// is refreshed and then tabulated.
    /// </summary>
    [CommandMethod("ZALDELIA_DC_KLVIA")]
    public void SeamVolumes() => CommandGuard.Run("ZALDELIA_DC_KLVIA", (doc, ed) =>
    {
        var f0 = PickFrame(doc, ed, "\nBấm vào một mặt cắt địa chất của hệ tuyến cần tính khối lượng vỉa: ");
        if (f0 == null) return;
        // Sections of the same set are matched by exact string equality of Set.
        var frames = GeologySectionService.Frames(doc.Database).Where(f => f.Set == f0.Set).ToList();
        // Sections without a station are left out of the volumes and a note is printed for each
        // one.
        var dated = frames.Where(f => f.StationKnown).ToList();
        foreach (var f in frames.Where(f => !f.StationKnown))
            ed.WriteMessage($"\n[ZALDELIA] Tuyến {f.Line}: chưa có lý trình — không đưa vào khối lượng (gõ lý trình trong ZALDELIA_DC_NHANMC).");
        // Cập nhật từng mặt cắt trước khi lấy diện tích.
        var notes = new List<string>();
        // Each section is refreshed before its Areas are read, so the table reflects the current
        // seam curves and fills.
        foreach (var f in dated)
        {
            // Checks for a user break between sections so a long refresh run can be cancelled; the
            // OperationCanceledException ends the command.
            if (AcDb.HostApplicationServices.Current.UserBreak()) throw new OperationCanceledException();
            var fNotes = new List<string>();
            GeologySectionService.Refresh(doc, f, radiateFromSaved: true, fNotes);
            notes.AddRange(fNotes.Select(x => $"tuyến {f.Line}: {x}"));
            PrintCrossed(ed, f);
        }
        foreach (var m in notes) ed.WriteMessage("\n[ZALDELIA] CHÚ Ý " + m);
        // SeamVolume.Rows pairs sections by station for each seam and returns one row per
        // interval; an empty result throws below.
        var seams = SeamVolume.Rows(dated
            .Select(f => new SeamSectionArea(f.Line, f.Station, f.Areas)).ToList());
        if (seams.Count == 0)
            throw new UserException($"Hệ tuyến {f0.Set}: chưa có vùng tô nham thạch / vỉa trên mặt cắt địa chất — tô bằng ZALDELIA_DC_TONHAMTHACH.");
        // Tấn = V × k (bảng mã) × tỷ trọng THEO MÃ NHAM THẠCH (bảng mã); vùng chưa ghi mã theo mã vỉa.
        var rocks = GeologyService.LoadRocks();
        // The density of the first coal code that has one applies to regions with no recorded
        // code; if no coal code has a density, it is 0 and tonnage stays blank for them.
        var coalDensity = rocks.Codes.Where(c => c.Coal && c.Density > 0).Select(c => c.Density).FirstOrDefault(); // vỉa tô chưa ghi mã
        var codeOf = new Dictionary<string, int>();
        // Maps each region key to its rock code. When two sections record the same key, the later
        // section's code wins.
        foreach (var kv in dated.SelectMany(f => f.Codes)) codeOf[kv.Key] = kv.Value;
        // The multiplier of the first coal code, or 1 if the table has none, applies to regions
        // with no recorded code.
        var coalFactor = rocks.Codes.FirstOrDefault(c => c.Coal)?.Mult ?? 1;
        var I = CultureInfo.InvariantCulture;
        var headers = new[] { "Vỉa / nhóm", "Từ MC", "Đến MC", "Khoảng cách (m)", "S1 (m²)", "S2 (m²)", "Công thức", "V (m³)", "k", "V·k (m³)", "Tấn" };
        static string NStr(double v) => VolumeService.N(v);
        // A key with a code takes that code's Mult, or 1 if the code has since left the table; a
        // key without a code takes coalFactor.
        static double RockFactor(Dictionary<string, int> codeOf, RockTable rocks, double coalFactor, string key)
            => codeOf.TryGetValue(key, out var m) ? rocks.Find(m)?.Mult ?? 1 : coalFactor; // chưa ghi mã: theo hệ số của mã vỉa (mặc định 1)
        // Returns 0 when the key's code is gone from the table, and 0 makes TonStr leave the
        // tonnage cell empty.
        static double Rho(Dictionary<string, int> codeOf, RockTable rocks, double coalDensity, string key)
            => codeOf.TryGetValue(key, out var m) ? rocks.Find(m)?.Density ?? 0 : coalDensity;
        // Tonnage is V × k × density. For example, V 1000 m³, k 0.9 and density 1.5 t/m³ give 1350
        // t; a density of 0 gives "".
        static string TonStr(Dictionary<string, int> codeOf, RockTable rocks, double coalDensity, string key, double v)
        {
            var rho = Rho(codeOf, rocks, coalDensity, key);
            return rho > 0 ? NStr(v * k(key) * rho) : "";

            // The local k repeats the rule in RockFactor, computing the coal multiplier inline
            // instead of using coalFactor.
            double k(string key)
            {
                if (codeOf.TryGetValue(key, out var m)) return rocks.Find(m)?.Mult ?? 1;
                return rocks.Codes.FirstOrDefault(c => c.Coal)?.Mult ?? 1;
            }
        }
        // Builds the 11 cells in header order. "chóp cụt" or "TB cộng" shows which formula
        // SeamVolume chose for the interval.
        string[] Row(SeamVolumeRow r)
        {
            return [r.Seam, r.From, r.To, r.L.ToString("0.00", I), r.S1.ToString("0.00", I), r.S2.ToString("0.00", I),
                    r.Frustum ? "chóp cụt" : "TB cộng", NStr(r.Volume), RockFactor(codeOf, rocks, coalFactor, r.Seam).ToString("0.###", I), NStr(r.Volume * RockFactor(codeOf, rocks, coalFactor, r.Seam)), TonStr(codeOf, rocks, coalDensity, r.Seam, r.Volume)];
        }
        var rows = seams.Select(Row).ToList();
        // Appends one total row per seam after all interval rows. Its first cell starts with "Tổng
        // ", which is how the totals are picked out when printing below.
        foreach (var g in seams.GroupBy(r => r.Seam)) // dòng tổng từng vỉa
            rows.Add(["Tổng " + g.Key, "", "", "", "", "", "", NStr(g.Sum(r => r.Volume)),
                      RockFactor(codeOf, rocks, coalFactor, g.Key).ToString("0.###", I), NStr(g.Sum(r => r.Volume) * RockFactor(codeOf, rocks, coalFactor, g.Key)), TonStr(codeOf, rocks, coalDensity, g.Key, g.Sum(r => r.Volume))]);
        // Lists "key density" only for keys with a positive density, and the assumption text
        // switches on whether this list is empty.
        var seamKeys = seams.Select(r => r.Seam).Distinct().Where(k => Rho(codeOf, rocks, coalDensity, k) > 0)
            .Select(k => k + " " + Rho(codeOf, rocks, coalDensity, k).ToString("0.###", I)).ToList();
        var assumptions = new List<string>
        {
            $"Diện tích lấy từ các vùng tô nham thạch (ZALDELIA_DC_TONHAMTHACH, theo đường vách / trụ người làm địa chất vẽ) và dải vỉa trên các mặt cắt địa chất hệ tuyến {f0.Set}, đã bỏ phóng đứng (theo thước cao độ của mặt cắt); khoảng cách = hiệu lý trình tuyến"
                + (dated.Any(f => f.External) ? " — mặt cắt có sẵn: lý trình đo trên bình đồ giữa các tuyến cùng tên, vuông góc hướng hệ tuyến (hoặc người dùng gõ)." : "."),
            "Khối giữa 2 mặt cắt: S nhỏ / S lớn ≤ 2/3 → chóp cụt V = h/3 · (S1 + S2 + √(S1·S2)); > 2/3 → trung bình cộng V = h/2 · (S1 + S2) — cùng quy tắc TT 34/2018/TT-BCT Điều 12.1c (văn bản này quy định cho đất đá bóc); vỉa chỉ có ở một mặt cắt: V = S/3 · h (khối hình chóp).",
            "Căn cứ tính trữ lượng than của phòng: chưa có — chờ anh cung cấp văn bản và mẫu bảng (kế hoạch 22, câu hỏi 4).",
            seamKeys.Count > 0 ? "Tấn = V × k × tỷ trọng theo mã nham thạch trong bảng mã (t/m³): " + string.Join("; ", seamKeys) + "; mã chưa có tỷ trọng thì để trống."
                : "Bảng mã chưa có tỷ trọng — chưa tính tấn.",
            "k: hệ số nhân của mã nham thạch trong bảng mã (ZALDELIA_DC_BANGMA, mặc định 1) — khối lượng dùng V·k (theo thiết kế / báo cáo được duyệt của phòng)."
        };
        var title = "KHỐI LƯỢNG VỈA / NHAM THẠCH THEO MẶT CẮT ĐỊA CHẤT — " + f0.Set;
        // The table position is remembered per set, so each set reuses its own earlier spot.
        var tableKey = $"KLVIA|{f0.Set}";
        var place = GeologySectionService.LastPlace(doc.Database, tableKey);
        var opt = new EdPlatform.PromptPointOptions(place.HasValue ? "\nĐiểm đặt bảng khối lượng vỉa (Enter = chỗ cũ, thay bảng cũ)" : "\nĐiểm đặt bảng khối lượng vỉa (Enter = không chèn): ") { AllowNone = true };
        // The "Khongchen" keyword is offered only when an earlier spot exists; without one, Enter
        // already means no table.
        if (place.HasValue) { opt.Keywords.Add("Khongchen", "Khongchen", "Không chèn"); opt.AppendKeywordsToMessage = true; }
        var pr = ed.GetPoint(opt);
        // Esc prints nothing. The keyword, or Enter with no earlier spot, gives at = null and
        // prints the table to the command line instead.
        if (pr.Status == EdPlatform.PromptStatus.Cancel) return;
        Point3d? at = pr.Status == EdPlatform.PromptStatus.OK ? pr.Value.TransformBy(ed.CurrentUserCoordinateSystem)
            : pr.Status == EdPlatform.PromptStatus.None ? place // Enter: để chỗ cũ
            : null;                                              // Không chèn
        // Without a placement, every row and every assumption is written to the command line, and
        // nothing in the drawing changes.
        if (at == null)
        {
            foreach (var row in rows) ed.WriteMessage("\n  " + string.Join(" | ", row));
            foreach (var m in assumptions) ed.WriteMessage("\n  " + m);
            ed.WriteMessage("\n");
            return;
        }
        // Only Enter at the earlier spot clears the previous table by the tag built from the
        // title; a newly picked point leaves any old table in place.
        if (pr.Status == EdPlatform.PromptStatus.None) // Enter = chỗ cũ → bỏ bảng cũ
        {
            using (doc.LockDocument())
                DrawHelper.Clear(doc.Database, "KL_BANG|" + title);
        }
        // Inserts the table with text height 2.5 on layer KL-BANG and joins the assumptions with
        // MText paragraph breaks as a note under it.
        VolumeService.InsertTable(doc, at.Value, title, headers, rows, 2.5, "KL-BANG",
            string.Join("\\P  ", assumptions));
        // The insertion point is saved after the table is drawn, so the next run's Enter reuses
        // it.
        using (doc.LockDocument())
            GeologySectionService.SavePlace(doc.Database, tableKey, at.Value);
        // Only the per-seam total rows are echoed, picked out by their "Tổng " prefix.
        foreach (var row in rows.Where(r => r[0].StartsWith("Tổng ", StringComparison.Ordinal)))
            ed.WriteMessage("\n  " + string.Join(" | ", row));
        ed.WriteMessage($"\n[ZALDELIA] Đã chèn bảng khối lượng vỉa ({seams.Count} khoảng giữa mặt cắt; căn cứ ghi dưới bảng).\n");
    });

    /// <summary>Hỏi kiểu bình đồ (nhớ trong bản vẽ) rồi vẽ các lỗ khoan của dự án lên bình đồ.</summary>
    private static void Draw(Document doc, EdPlatform.Editor ed, GeoProject p, string path, RockTable rocks)
    {
        // The previous plan style is loaded from the drawing and offered as the default. The
        // dialog also receives the hole count, the file name and the seam names from
        // GeologyService.SeamNames.
        var prev = GeologyService.LoadStyle(doc.Database);
        var style = PlanStyleDialog.Show(prev, p.Holes.Count, path.Length > 0 ? Path.GetFileName(path) : "(chưa lưu)",
            GeologyService.SeamNames(p, rocks));
        // A null style means cancel: nothing is saved and nothing is drawn.
        if (style == null) return;
        using (doc.LockDocument())
            GeologyService.SaveStyle(doc.Database, style);
        // Draws every hole of the project and reports the count returned.
        var drawn = GeologyService.DrawPlan(doc, p, p.Holes, style, rocks);
        ed.WriteMessage($"\n[ZALDELIA] Đã vẽ {drawn} lỗ khoan lên bình đồ (layer DC-LO_KHOAN, DC-NHAN_LO_KHOAN).\n");
    }

    /// <summary>Tìm đối tượng trong ModelSpace có nhãn đúng bằng <paramref name="tag"/>.</summary>
    private static ObjectId FindTagged(AcDb.Database db, string tag)
    {
        // Scans every entity in ModelSpace and returns the first whose DrawHelper tag equals tag
        // exactly, or ObjectId.Null when there is none.
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (AcDb.BlockTableRecord)tr.GetObject(AcDb.SymbolUtilityServices.GetBlockModelSpaceId(db), AcDb.OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, AcDb.OpenMode.ForRead) is AcDb.Entity e && DrawHelper.TagOf(e) == tag)
                return id;
        return ObjectId.Null;
    }

    /// <summary>
    /// Counts the ModelSpace entities whose tag starts with prefix, compared ordinally; entities
    /// without a tag give null and are not counted.
    /// </summary>
    private static int CountTag(AcDb.Database db, string prefix)
    {
        var n = 0;
        using var tr = db.TransactionManager.StartOpenCloseTransaction();
        var ms = (AcDb.BlockTableRecord)tr.GetObject(AcDb.SymbolUtilityServices.GetBlockModelSpaceId(db), AcDb.OpenMode.ForRead);
        foreach (ObjectId id in ms)
            if (tr.GetObject(id, AcDb.OpenMode.ForRead) is AcDb.Entity e && DrawHelper.TagOf(e)?.StartsWith(prefix, StringComparison.Ordinal) == true)
                n++;
        tr.Commit();
        return n;
    }

    /// <summary>
    /// Counts the ModelSpace entities whose tag starts with "DCLK|".
    /// </summary>
    private static int Count(AcDb.Database db) => CountTag(db, "DCLK|");
}
