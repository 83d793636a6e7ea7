/*
 * Turns the seam-structure columns stored with a longwall survey into drawing entities, and lets
 * the user edit that list from the command line. Prepare matches each stored column to a
 * seam-structure set and work in the drawing by trimmed, case-insensitive name, and drops stale
 * columns with a note. Draw places each prepared column above the roof at its station, using the
 * profile's x/y mapping functions. Insert reads the profile tag from a picked entity and edits the
 * survey's column list. It then saves the face and redraws the profile only if that survey has
 * already been drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Geology;
using DraneVik.Plugin.Features.Geology.Logic;
using DraneVik.Plugin.Features.Geology.Reserve;
using DraneVik.Plugin.Features.Geology.Reserve.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Cột cấu tạo vỉa trên trắc dọc lò chợ: mỗi cột là một bộ cấu tạo vỉa (ZALDELIA_DC_CAUTAOVIA) nép vào một điểm đo.</summary>
public static class LongwallSeamDrawer
{
    /// <summary>
    /// Thickness labels are formatted with the invariant culture, so 1.5 always prints as "1.50"
    /// with a dot, whatever the user's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>Mỗi cột liên kết tới dữ liệu có sẵn ở bản vẽ: bộ cấu tạo vỉa theo tên vỉa, công trình theo tên công trình.</summary>
    public sealed record Prepared(LongwallSeamColumn Column, StructSet Set, StructWork Work, StructSummary Summary);

    /// <summary>Đối chiếu cột với bộ cấu tạo vỉa / công trình trong bản vẽ; cột nào bộ đã bị xóa thì bỏ và ghi chú lại.</summary>
    public static (List<Prepared> Items, RockTable Rocks, List<string> Notes) Prepare(Database db, LongwallSurvey s)
    {
        var notes = new List<string>();
        var items = new List<Prepared>();
        // With no columns the method returns at once, without loading the rock table or listing
        // the sets, and hands back an empty table.
        if (s.SeamColumns.Count == 0) return (items, new RockTable(), notes);
        var rocks = GeologyService.LoadRocks();
        var sets = SeamStructureDrawer.List(db);
        foreach (var c in s.SeamColumns)
        {
            var set = sets.FirstOrDefault(x => string.Equals(x.Seam.Trim(), c.Seam.Trim(), StringComparison.OrdinalIgnoreCase));
            var work = set?.Works.FirstOrDefault(x => string.Equals(x.Name.Trim(), c.Work.Trim(), StringComparison.OrdinalIgnoreCase));
            // All() is true on an empty layer list, so a work with no layers is skipped just like
            // one whose layers are all zero or negative in thickness.
            if (set is null || work is null || work.Layers.All(l => l.Thickness <= 0))
            { notes.Add("Cột cấu tạo vỉa tại " + c.Station + ": không còn bộ \"" + c.Seam + "\" / công trình \"" + c.Work + "\" trong bản vẽ — bỏ qua."); continue; }
            // The summary is computed once here with the loaded table's IsCoal test, so Draw can
            // reuse it for the parameter text.
            items.Add(new Prepared(c, set, work, SeamStructure.Summarize(work, rocks.IsCoal, false)));
        }
        return (items, rocks, notes);
    }

    /// <summary>Vẽ vào trắc dọc lò chợ: mỗi cột đặt giữa tại điểm đo, phía trên nóc lò; lớp mỏng hơn cỡ chữ
    /// thì không ghi chiều dày.</summary>
    public static int Draw(DrawHelper h, IReadOnlyList<Prepared> items, RockTable rocks,
        IReadOnlyList<LongwallStation> sts, Func<double, double> x, Func<double, double> y,
        double ve, double k, double tv, double mapScale)
    {
        int drawn = 0;
        // This set is shared across every column and layer in one call and is passed to HatchRing
        // for each cell.
        var hatched = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in items)
        {
            // A column whose station is not on the current profile is skipped silently here;
            // unlike Prepare, no note is produced.
            var st = sts.FirstOrDefault(q => string.Equals(q.Name.Trim(), p.Column.Station.Trim(), StringComparison.OrdinalIgnoreCase));
            if (st is null) continue;
            // Vertical scale is the profile exaggeration times the column factor, with the factor
            // floored at 0.05. For example, ve = 2 and Factor = 0.01 give f = 0.1 rather than
            // 0.02.
            double f = ve * Math.Max(0.05, p.Column.Factor);
            double gap = 5 * k;
            double cx = x(st.ChainH), left = cx - gap / 2;
            // The base sits 1k above the roof level, or above floor plus height when Roof is null;
            // a missing height counts as 0. The column itself starts 7k higher, and a connector
            // line spans that gap.
            double bot = y(st.Roof ?? st.Floor + st.Height.GetValueOrDefault()) + 1 * k, top = bot + 7 * k;
            var cells = LongwallSeam.Column(p.Work.Layers, top, f);
            // If no cells are returned, nothing is drawn for this column, not even the connector.
            if (cells.Count == 0) continue;
            // The last cell's Top is the far end of the column; the frame outline and the
            // parameter text both start from it.
            double end = cells[^1].Top;
            h.Add(new Line(new Point3d(cx, bot, 0), new Point3d(cx, top, 0)), "DC-CTV_NOI"); drawn++;
            foreach (var (idx, b0, b1, _) in cells)
            {
                var rk = rocks.Find(idx);
                if (rk is not null)
                {
                    var ring = new List<(double X, double Y)> { (left, b0), (left + gap, b0), (left + gap, b1), (left, b1) };
                    if (GeologySectionService.HatchRing(h, ring, "DC-CTV_NHAM_THACH", rk, mapScale, hatched)) drawn++;
                }
                // Boundaries at or below the starting level are not drawn, because the frame
                // polygon already provides that edge.
                if (b0 > top + 1e-9) { h.Add(new Line(new Point3d(left, b0, 0), new Point3d(left + gap, b0, 0)), "DC-CTV_KHUNG"); drawn++; }
            }
            h.Poly([(left, top), (left + gap, top), (left + gap, end), (left, end)],
                   "DC-CTV_KHUNG", true);
            drawn++;
            // Only cells at least 0.9 of the text height tall get a thickness label. With tv = 2,
            // a cell 1.7 units tall is labelled and one 1.7−ε is not.
            foreach (var (_, b0, b1, th) in cells.Where(l => l.Top - l.Bottom >= tv * 0.9))
            {
                // The label is right-aligned 0.8k to the left of the column and vertically centred
                // on the cell.
                h.AsNumber(h.Text(th.ToString("0.00", Inv), left - 0.8 * k, (b0 + b1) / 2, tv * 0.85,
                    "DC-CTV_CHU", TextHorizontalMode.TextRight, TextVerticalMode.TextVerticalMid));
                drawn++;
            }
            if (p.Column.Params)
            {
                var info = LongwallSeam.ParamLines(p.Set.Seam, p.Work, p.Summary, st.Height);
                // Parameter lines start at the column's far end and move down 1.5 text heights per
                // line, left-aligned 1.2k right of the column.
                double ty = end;
                foreach (string line in info)
                {
                    h.Text(line, left + gap + 1.2 * k, ty, tv, "DC-CTV_CHU",
                        TextHorizontalMode.TextLeft, TextVerticalMode.TextTop);
                    ty -= tv * 1.5; drawn++;
                }
            }
        }
        // The count covers every entity added: connectors, hatches that HatchRing reports as
        // drawn, separators, frames, labels and parameter lines.
        return drawn;
    }

    /// <summary>Chèn một cột cấu tạo vỉa vào điểm đo đã chọn của trắc dọc lò chợ đang có ở bản vẽ: chọn đối tượng
    /// trên trắc dọc → chọn điểm đo → chọn bộ cấu tạo vỉa → chọn công trình → phóng cột → lưu → vẽ lại.
    /// Nhập lại cùng điểm đo thì thay cột đó.</summary>
    public static void Insert(Autodesk.AutoCAD.ApplicationServices.Document doc)
    {
        var ed = doc.Editor;
        var db = doc.Database;
        var faces = LongwallService.List(db);
        if (faces.Count == 0) throw new UserException("Bản vẽ chưa có trắc dọc lò chợ — vẽ bằng ZALDELIA_TD_LOCHO trước.");
        var sets = SeamStructureDrawer.List(db)
            .Where(x => x.Works.Any(w => w.Layers.Any(l => l.Thickness > 0))).ToList();
        if (sets.Count == 0) throw new UserException("Bản vẽ chưa có bộ cấu tạo vỉa nào — nhập bằng ZALDELIA_DC_CAUTAOVIA (Địa chất → Cấu tạo vỉa) trước.");

        var sel = ed.GetEntity("\nBấm vào trắc dọc lò chợ cần chèn cấu tạo vỉa: ");
        if (sel.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        string? tag;
        // The tag is read in a short read-only transaction that is committed before any prompts
        // are shown.
        using (var tr = db.TransactionManager.StartTransaction())
        { tag = tr.GetObject(sel.ObjectId, OpenMode.ForRead) is Entity e ? DrawHelper.TagOf(e) : null; tr.Commit(); }
        if (tag?.StartsWith("LOCHO:", StringComparison.Ordinal) != true)
            throw new UserException("Đối tượng này không thuộc trắc dọc lò chợ nào do ZALDELIA CAD vẽ.");
        // The text after the six-character "LOCHO:" prefix holds the face id and, optionally, a
        // survey id after '|'. Without a survey id, or when it matches nothing, the face's last
        // survey is used.
        string[] ids = tag[6..].Split('|');
        var face = faces.FirstOrDefault(f => f.Id == ids[0]) ?? throw new UserException("Không tìm thấy số liệu lò chợ của hình này.");
        var survey = face.Surveys.FirstOrDefault(s => ids.Length > 1 && s.Id == ids[1]) ?? face.Surveys.Last();
        // The survey is recomputed so that the station names offered and checked below match what
        // the profile draws.
        var lr = Longwall.Compute(survey, face.DesignLength);
        if (!lr.Ok) throw new UserException("Số liệu lò chợ chưa tính được — mở ZALDELIA_TD_LOCHO sửa trước.");
        ed.WriteMessage("\n  Điểm đo: " + string.Join(", ", lr.Stations.Select(x => x.Name))
            + (survey.SeamColumns.Count > 0 ? "\n  Đang có cột tại: " + string.Join(", ", survey.SeamColumns.Select(c => c.Station + " (" + c.Seam + " / " + c.Work + ")")) : ""));

        var pr = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions(
            "\nTên điểm đo đặt cột (X = xóa cột) <" + lr.Stations[lr.Stations.Count / 2].Name + ">: ")
        { AllowSpaces = true });
        if (pr.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        // Blank input picks the middle station; with five stations that is index 5/2 = 2, the
        // third one.
        string station = pr.StringResult.Trim().Length > 0 ? pr.StringResult.Trim() : lr.Stations[lr.Stations.Count / 2].Name;
        if (station.Equals("X", StringComparison.OrdinalIgnoreCase))
        {
            var pr0 = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions(
                "\nXóa cột tại điểm đo (Enter = xóa hết): ") { AllowSpaces = true });
            if (pr0.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
            // A blank answer removes every column, and the count is taken before Clear. Otherwise
            // only columns whose station matches case-insensitively are removed, and RemoveAll
            // returns how many.
            int removed = pr0.StringResult.Trim().Length == 0 ? survey.SeamColumns.Count
                : survey.SeamColumns.RemoveAll(c => string.Equals(c.Station, pr0.StringResult.Trim(), StringComparison.OrdinalIgnoreCase));
            if (pr0.StringResult.Trim().Length == 0) survey.SeamColumns.Clear();
            LongwallService.Save(db, face);
            // The profile is redrawn only if this survey has already been placed in the drawing;
            // otherwise the change is only saved.
            if (survey.Insert is not null) LongwallDrawer.Draw(db, face, survey, lr);
            ed.WriteMessage($"\n[ZALDELIA] Đã xóa {removed} cột cấu tạo vỉa, vẽ lại trắc dọc lò chợ.\n");
            return;
        }
        if (!lr.Stations.Any(x => string.Equals(x.Name, station, StringComparison.OrdinalIgnoreCase)))
            throw new UserException("Không có điểm đo \"" + station + "\" trên trắc dọc lò chợ này.");

        // The suggested set is the one named like the face's seam, falling back to the first
        // available set.
        var cur = sets.FirstOrDefault(x => string.Equals(x.Seam.Trim(), face.Seam.Trim(), StringComparison.OrdinalIgnoreCase)) ?? sets[0];
        ed.WriteMessage("\n  Bộ cấu tạo vỉa: " + string.Join(" · ", sets.Select(x => x.Seam)));
        var pr1 = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nVỉa (bộ cấu tạo vỉa) <" + cur.Seam + ">: ") { AllowSpaces = true });
        if (pr1.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        var set = pr1.StringResult.Trim().Length == 0 ? cur
            : sets.FirstOrDefault(x => string.Equals(x.Seam.Trim(), pr1.StringResult.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw new UserException("Không có bộ cấu tạo vỉa \"" + pr1.StringResult.Trim() + "\".");

        var works = set.Works.Where(w => w.Layers.Any(l => l.Thickness > 0)).ToList();
        ed.WriteMessage("\n  Công trình: " + string.Join(" · ", works.Select(w => w.Name)));
        var pr2 = ed.GetString(new Autodesk.AutoCAD.EditorInput.PromptStringOptions("\nCông trình <" + works[0].Name + ">: ") { AllowSpaces = true });
        if (pr2.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;
        var work = pr2.StringResult.Trim().Length == 0 ? works[0]
            : works.FirstOrDefault(w => string.Equals(w.Name.Trim(), pr2.StringResult.Trim(), StringComparison.OrdinalIgnoreCase))
              ?? throw new UserException("Bộ \"" + set.Seam + "\" không có công trình \"" + pr2.StringResult.Trim() + "\".");

        var pr3 = ed.GetDouble(new Autodesk.AutoCAD.EditorInput.PromptDoubleOptions(
            "\nPhóng cột theo chiều đứng (1 = đúng tỷ lệ đứng của trắc dọc)")
        { DefaultValue = 1.0, UseDefaultValue = true, AllowNegative = false, AllowZero = false });
        if (pr3.Status != Autodesk.AutoCAD.EditorInput.PromptStatus.OK) return;

        // Removing any column at the same station first keeps at most one column per station, so
        // re-entering a station replaces its column.
        survey.SeamColumns.RemoveAll(c => string.Equals(c.Station, station, StringComparison.OrdinalIgnoreCase));
        survey.SeamColumns.Add(new LongwallSeamColumn { Station = station, Seam = set.Seam, Work = work.Name, Factor = pr3.Value });
        LongwallService.Save(db, face);
        if (survey.Insert is null)
        { ed.WriteMessage("\n[ZALDELIA] Đã lưu cột cấu tạo vỉa — lần đo này chưa vẽ, vẽ bằng ZALDELIA_TD_LOCHO.\n"); return; }
        // The face is saved before redrawing, so the new column list is stored even if the survey
        // has no placed profile yet.
        int d = LongwallDrawer.Draw(db, face, survey, lr);
        var summary = SeamStructure.Summarize(work, GeologyService.LoadRocks().IsCoal, false);
        ed.WriteMessage($"\n[ZALDELIA] Đã chèn cột cấu tạo vỉa {set.Seam} — {work.Name} tại điểm {station} ({summary.Formula}); vẽ lại trắc dọc lò chợ ({d} đối tượng).\n");
    }
}
