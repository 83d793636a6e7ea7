/*
 * Creates, edits, draws and exports tunnel longitudinal profiles, and does most of its work on one
 * LongProfileProject object. New and NewFromTable build a project: New from survey files through
 * ReadFile and AddFile, NewFromTable from a pile table. Edit and Excel load a stored project
 * through Pick. Run then loops on the dialog, saving the project to the drawing on every pass. The
 * drawing picks fill in the project and reopen the dialog, while Draw and SaveExcel end the loop.
 * Entities drawn for a profile carry a tag made of Tag or PlanTag plus the profile name, which is
 * how Pick finds a profile and how Run clears one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Trắc dọc đường lò, TCVN 10673:2015 — ZALDELIA_TD_TRACDOC. Đọc một hay nhiều tệp điểm đo / sổ máy,
/// phân loại nền/nóc, chọn trục và biên lò trên bản vẽ, vẽ trắc dọc và xuất Excel.
/// </summary>
public static class LongProfileService
{
    /// <summary>
    /// Pick strips one of these prefixes from an entity's tag to get a profile name, and Run clears
    /// both prefixes when a profile is renamed.
    /// </summary>
    public const string TemplateName = "tracdoc-mau";
    public const string Tag = "TRACDOC:";
    public const string PlanTag = "TRACDOCBD:";
    // Nhận cả tệp toạ độ (TXT/CSV/DAT) lẫn sổ máy (IDX/GSI/SDR).
    public const string FileFilter = "Điểm đo (*.txt;*.csv;*.dat;*.idx;*.gsi;*.sdr)|*.txt;*.csv;*.dat;*.idx;*.gsi;*.sdr|Tất cả (*.*)|*.*";

    /// <summary>
    /// Extensions in this list go to FieldBookReader and all others to PointFileParser; the last
    /// three can only be chosen through the "all files" filter.
    /// </summary>
    private static readonly string[] BookExt = { ".idx", ".gsi", ".sdr", ".raw", ".gts", ".rw5" };

    /// <summary>
    /// Used here only to set the status text.
    /// </summary>
    private static SurveyController C => SurveyController.Instance;

    // ================= lệnh =================

    // Tạo trắc dọc mới từ một hay nhiều tệp điểm đo; tên trùng với trắc dọc đã có thì thêm số.
    public static void New(Document doc)
    {
        // Several files can be chosen, and their points are accumulated into one project.
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Chọn tệp điểm đo trắc dọc (TXT toạ độ hoặc sổ máy IDX…)",
            Filter = FileFilter, Multiselect = true,
        };
        if (dlg.ShowDialog() != true) return;
        var p = new LongProfileProject();
        // The template is applied first, so the name and title assigned below replace whatever it
        // sets.
        p.Apply(SettingsStore.Load<ProfileTemplate>(TemplateName));
        // The profile is named after the first selected file.
        var baseName = System.IO.Path.GetFileNameWithoutExtension(dlg.FileNames[0]);
        var taken = SurveyStore.ListProfiles(doc.Database).Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        p.Name = baseName;
        // Names are compared without regard to case: if "Lo1" and "lo1 (2)" exist, the new profile
        // becomes "Lo1 (3)".
        for (int n = 2; taken.Contains(p.Name); n++) p.Name = $"{baseName} ({n})";
        p.Title = baseName;
        // Each AddFile call reclassifies every point gathered so far, not only the new file's
        // points.
        foreach (var f in dlg.FileNames) AddFile(p, f, doc.Editor);
        if (p.Points.Count == 0) throw new UserException("Tệp không có điểm nào có toạ độ.");
        Run(doc, p);
    }

    // Trắc dọc từ bảng cọc: bấm điểm đầu lò trên bản vẽ (hoặc Enter để nhập toạ độ trong bảng),
    // trục lò đi qua các điểm nền của bảng.
    public static void NewFromTable(Document doc)
    {
        var ed = doc.Editor;
        // AllowNone makes Enter return None, which continues with no start point; only Cancel
        // aborts.
        var pr = ed.GetPoint(new PromptPointOptions(
            "\nBấm điểm đầu lò trên bản vẽ (Enter = nhập toạ độ trong bảng): ") { AllowNone = true });
        if (pr.Status == PromptStatus.Cancel) return;
        Point3d? canvasStart = pr.Status == PromptStatus.OK
            ? pr.Value.TransformBy(ed.CurrentUserCoordinateSystem) : null;
        // A Z is passed only when its magnitude exceeds 1e-9, so a point picked at elevation 0
        // gives the dialog no elevation.
        var imported = ProfileTableDialog.Show(canvasStart?.X, canvasStart?.Y,
            Math.Abs(canvasStart?.Z ?? 0d) > 1e-9 ? canvasStart!.Value.Z : null);
        // Returns when the dialog gives no result; otherwise the title, start and rows are
        // unpacked.
        if (imported is not var (tableTitle, start, rowsIn)) return;
        var p = new LongProfileProject();
        p.Apply(SettingsStore.Load<ProfileTemplate>(TemplateName));
        // An empty table title falls back to a fixed default name.
        var baseName = tableTitle.Length > 0 ? tableTitle : "Trắc dọc từ bảng cọc";
        var taken = SurveyStore.ListProfiles(doc.Database).Select(x => x.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        p.Name = baseName;
        for (int n = 2; taken.Contains(p.Name); n++) p.Name = $"{baseName} ({n})";
        p.Title = baseName;
        p.Points = rowsIn;
        // Renumber is off, so the names typed in the table are kept.
        p.Renumber = false;
        p.Axis = AxisMode.Polyline;
        // The axis is a polyline through the floor rows in table order; with no floor rows it has
        // no points.
        p.AxisPoints = rowsIn.Where(x => x.Role == PointRole.Floor)
            .Select(x => new[] { x.E, x.N }).ToList();
        Run(doc, p);
    }

    // Sửa trắc dọc đã có trên dialog rồi vẽ lại.
    public static void Edit(Document doc)
    {
        var p = Pick(doc, "sửa");
        if (p != null) Run(doc, p);
    }

    public static void Excel(Document doc)
    {
        var p = Pick(doc, "xuất Excel");
        if (p == null) return;
        // No warning list is passed, so the warning check that Draw makes does not stop the
        // export.
        SaveExcel(p, p.Compute(null));
    }

    // Phần chọn dùng cả cho Sửa và Excel: bấm vào đối tượng của trắc dọc nào thì lấy trắc dọc đó
    // (đối tượng mang thẻ gốc "TRACDOC:"), không thì hỏi tên rồi Enter lấy trắc dọc mới nhất.
    private static LongProfileProject? Pick(Document doc, string what)
    {
        // With a single profile in the drawing it is returned without any prompt.
        var all = SurveyStore.ListProfiles(doc.Database);
        if (all.Count == 0)
            throw new UserException("Bản vẽ chưa có trắc dọc nào — tạo bằng ZALDELIA_TD_TRACDOC.");
        if (all.Count == 1) return all[0];
        var pe = new PromptEntityOptions("\nBấm vào trắc dọc cần " + what + " (Enter = gõ tên): ")
        { AllowNone = true };
        // AllowNone lets Enter return None, which leads on to the name prompt below.
        var er = doc.Editor.GetEntity(pe);
        if (er.Status == PromptStatus.OK)
        {
            string? tag;
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var e = tr.GetObject(er.ObjectId, OpenMode.ForRead) as Entity;
                tag = e != null ? DrawHelper.TagOf(e) : null;
                tr.Commit();
                // An untagged entity or an unknown prefix gives a null name; it matches no
                // profile, and the code then throws. This lookup is case-sensitive, unlike the
                // typed-name lookup below.
                var name = tag?.StartsWith(Tag) == true ? tag[Tag.Length..]
                    : tag?.StartsWith(PlanTag) == true ? tag[PlanTag.Length..] : null;
                return all.FirstOrDefault(x => x.Name == name)
                       ?? throw new UserException("Đối tượng này không thuộc trắc dọc nào do plugin vẽ.");
            }
        }
        // Any status other than None, such as Esc, abandons the pick.
        if (er.Status != PromptStatus.None) return null;
        doc.Editor.WriteMessage("\nTrắc dọc trong bản vẽ: " + string.Join(" · ", all.Select(x => x.Name)));
        // The default offered is the profile with the latest Saved time.
        var def = all.OrderByDescending(x => x.Saved).First();
        var sr = doc.Editor.GetString(new PromptStringOptions($"\nTên trắc dọc <{def.Name}>: ") { AllowSpaces = true });
        if (sr.Status != PromptStatus.OK) return null;
        var nameArg = sr.StringResult.Trim();
        // Pressing Enter on an empty answer picks the default profile.
        if (nameArg.Length == 0) return def;
        return all.FirstOrDefault(x => string.Equals(x.Name, nameArg, StringComparison.OrdinalIgnoreCase))
               ?? throw new UserException($"Không có trắc dọc \"{nameArg}\".");
    }

    // ================= luồng dialog =================

    // Mở dialog. Chọn trục / biên lò trên bản vẽ xong thì quay lại dialog; Vẽ hoặc Lưu thì kết thúc.
    private static void Run(Document doc, LongProfileProject p)
    {
        var db = doc.Database;
        // Đổi tên giữa chừng cần xoá trắc dọc tên cũ — không thì bản vẽ có hai cái và Sửa lẫn mất.
        string? oldName = SurveyStore.ListProfiles(db).Any(x => x.Name == p.Name) ? p.Name : null;
        int tab = 0;
        while (true)
        {
            // The dialog reopens on the tab the user left, so a drawing pick returns them to where
            // they were.
            var (act, dlg) = LongProfileDialog.Show(p, tab);
            // Closing the dialog ends the loop without saving this pass; state saved by earlier
            // passes stays.
            if (dlg == null) return;
            p = dlg.Result;
            tab = dlg.CurrentTab;
            // On a rename, the entities drawn under both tag prefixes for the old name are
            // removed.
            if (oldName != null && oldName != p.Name)
            {
                DrawHelper.Clear(db, Tag + oldName);
                DrawHelper.Clear(db, PlanTag + oldName);
            }
            p.Saved = DateTime.Now;
            // The project is saved before every action, so the results of drawing picks persist
            // even if the dialog is later closed.
            SurveyStore.SaveProfile(db, p, oldName);
            // Later passes compare against the name that was just saved.
            oldName = p.Name;
            switch (act)
            {
                // Any action not listed below only saves and exits.
                default:
                    C.Status = $"Đã lưu trắc dọc \"{p.Name}\".";
                    return;
                case ProfileAction.Draw:
                    // The second save runs only when drawing succeeded, because Draw may have
                    // stored a new insertion point.
                    if (Draw(doc, p, dlg.NewInsert))
                        SurveyStore.SaveProfile(db, p);
                    return;
                // The pick cases change p and then break, so the loop reopens the dialog with the
                // updated project.
                case ProfileAction.PickAxis:
                    PickAxis(doc, p);
                    break;
                case ProfileAction.PickStraight:
                    PickStraight(doc, p);
                    break;
                case ProfileAction.PickWalls:
                    PickWalls(doc, p);
                    break;
            }
        }
    }

    // ================= đọc file =================

    // Cộng dồn điểm của tệp vào trắc dọc rồi phân loại lại nền / nóc cho toàn bộ điểm.
    public static int AddFile(LongProfileProject p, string path, Editor? ed = null)
    {
        // Returns the number of points in this file only, not the project total.
        var (pts, setups, info) = ReadFile(path);
        var src = System.IO.Path.GetFileName(path);
        // Each point records only the file name, without its folder.
        foreach (var x in pts) x.Source = src;
        // Points are appended without checking names, so a point that appears in two files is kept
        // twice.
        p.Points.AddRange(pts);
        foreach (var s in setups)
            if (!p.Setups.Contains(s, StringComparer.OrdinalIgnoreCase)) p.Setups.Add(s);
        // Paths are deduplicated by exact, case-sensitive string match.
        if (!p.Files.Contains(path)) p.Files.Add(path);
        // Classification runs over all points, using the combined set of setup names compared
        // without regard to case.
        LongProfile.Classify(p.Points, p.Rules, p.Setups.ToHashSet(StringComparer.OrdinalIgnoreCase));
        ed?.WriteMessage($"\n[ZALDELIA] {src}: {pts.Count} điểm" + (info.Length > 0 ? $" — {info}" : "") + "\n");
        return pts.Count;
    }

    public static (List<ProfilePoint> Points, List<string> Setups, string Info) ReadFile(string path)
    {
        if (!System.IO.File.Exists(path)) throw new UserException($"Không thấy tệp {path}.");
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        if (BookExt.Contains(ext))
        {
            var book = FieldBookReader.Read(path);
            // Trạm máy, điểm định hướng và điểm chỉ đo góc (không có khoảng cách) được ghi lại
            // để bỏ qua khi phân loại.
            var setups = book.Stations.Select(s => s.Name)
                .Concat(book.Stations.SelectMany(s => s.Shots)
                    .Where(sh => !((sh.SD > 0.001) || (sh.HD > 0.001))).Select(sh => sh.Target))
                .Concat(book.Stations.Select(s => s.Backsight))
                .Where(n => n.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // Only points with all three coordinates present are kept; Item2 becomes E, Item1
            // becomes N and Item3 becomes H.
            var pts = book.Points.Where(kv => kv.Value.Item1 is { } && kv.Value.Item2 is { } && kv.Value.Item3 is { })
                .Select(kv => new ProfilePoint
                {
                    Name = kv.Key,
                    E = kv.Value.Item2!.Value, N = kv.Value.Item1!.Value, H = kv.Value.Item3!.Value,
                })
                .ToList();
            return (pts, setups, $"{book.Format}, {setups.Count} trạm máy / điểm định hướng bỏ qua");
        }
        var r = PointFileParser.ParseFile(path);
        // The parser's X, Y and Z map to E, N and H.
        var list = r.Points.Select(x => new ProfilePoint { Name = x.Name, E = x.X, N = x.Y, H = x.Z }).ToList();
        // Tên điểm chỉ là số thứ tự 1..n mà điểm nào cũng có mã thì lấy mã làm tên cọc.
        if (r.Points.Count > 0 && r.Points.All(x => x.Code.Length > 0)
            && r.Points.Select((x, i) => (x, i)).All(t => t.x.Name == (t.i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)))
        {
            // Example: points named "1", "2", "3" with codes A, B, C become A, B, C. If the names
            // ran 1, 3 or any point lacked a code, the names would stay unchanged.
            for (int i = 0; i < list.Count; i++) list[i].Name = r.Points[i].Code;
        }
        // A plain coordinate file yields no setup names, and the info text quotes only the first
        // error.
        return (list, new(), r.Errors.Count > 0 ? $"{r.Errors.Count} dòng lỗi, vd {r.Errors[0]}" : "");
    }

    // ================= chọn trên bản vẽ =================

    private static void PickAxis(Document doc, LongProfileProject p)
    {
        var pe = new PromptEntityOptions("\nChọn polyline trục lò (bấm gần đầu trạm 01): ");
        pe.SetRejectMessage("\nPhải là polyline / line.");
        // With exactMatch set to false, classes derived from these types are accepted as well.
        pe.AddAllowedClass(typeof(Polyline), false);
        pe.AddAllowedClass(typeof(Polyline2d), false);
        pe.AddAllowedClass(typeof(Polyline3d), false);
        pe.AddAllowedClass(typeof(Line), false);
        var er = doc.Editor.GetEntity(pe);
        if (er.Status != PromptStatus.OK) return;
        using var tr = doc.Database.TransactionManager.StartTransaction();
        var pl = tr.GetObject(er.ObjectId, OpenMode.ForRead) as Entity;
        var xy = DrawHelper.Xy(pl!, tr);
        tr.Commit();
        // A line with fewer than two vertices leaves the project unchanged.
        if (xy == null || xy.Count < 2) return;
        // Đầu polyline gần điểm bấm nhất là phía trạm 01.
        var pick = er.PickedPoint.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
        // Example: if the first vertex is 50 m from the pick and the last is 2 m, the list is
        // reversed, so the axis always starts at the end nearest the click.
        if (Dist(xy[^1], pick) < Dist(xy[0], pick)) xy.Reverse();
        p.AxisPoints = xy.Select(v => new[] { v.X, v.Y }).ToList();
        p.Axis = AxisMode.Polyline;
    }

    private static void PickStraight(Document doc, LongProfileProject p)
    {
        var pr1 = doc.Editor.GetPoint("\nGióng thẳng: điểm đầu (phía trạm 01): ");
        if (pr1.Status != PromptStatus.OK) return;
        var pr2 = doc.Editor.GetPoint(new PromptPointOptions("\nĐiểm cuối: ")
        { UseBasePoint = true, BasePoint = pr1.Value });
        if (pr2.Status != PromptStatus.OK) return;
        // Điểm bấm theo UCS hiện hành — đổi về WCS trước khi lưu.
        var m = doc.Editor.CurrentUserCoordinateSystem;
        var a = pr1.Value.TransformBy(m);
        var b = pr2.Value.TransformBy(m);
        p.AxisPoints = new List<double[]> { new[] { a.X, a.Y }, new[] { b.X, b.Y } };
        p.Axis = AxisMode.Straight;
    }

    private static void PickWalls(Document doc, LongProfileProject p)
    {
        // The filter matches DXF type names, so lightweight polylines, 2D/3D polylines and lines
        // can be selected.
        var filter = new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "LWPOLYLINE,POLYLINE,LINE") });
        var ps = doc.Editor.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn 2 biên lò (polyline / line, chọn được nhiều đoạn): " }, filter);
        if (ps.Status != PromptStatus.OK) return;
        var walls = new List<double[]>();
        using (var tr = doc.Database.TransactionManager.StartTransaction())
        {
            // Entities with fewer than two vertices are skipped without a message.
            foreach (var id in ps.Value.GetObjectIds())
                if (tr.GetObject(id, OpenMode.ForRead) is Entity e && DrawHelper.Xy(e, tr) is { Count: >= 2 } xy)
                {
                    // A closed lightweight polyline gets its first vertex appended, so the closing
                    // edge is included: 4 vertices give 4 segments instead of 3.
                    if (e is Polyline pl && pl.Closed) xy.Add(xy[0]);
                    for (int i = 0; i + 1 < xy.Count; i++)
                        walls.Add(new[] { xy[i].X, xy[i].Y, xy[i + 1].X, xy[i + 1].Y });
                }
            tr.Commit();
        }
        // A new selection replaces the earlier walls rather than adding to them.
        p.Walls = walls;
        // Once walls exist, the width row is switched on so the width they give is shown.
        if (!p.Style.RowWidth && walls.Count > 0) p.Style.RowWidth = true;
        doc.Editor.WriteMessage($"\n[ZALDELIA] Biên lò: {walls.Count} đoạn.\n");
    }

    /// <summary>
    /// Plan distance only: the Z of the picked point is ignored.
    /// </summary>
    private static double Dist((double X, double Y) a, Point3d b) =>
        Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

    // ================= vẽ + Excel =================

    // ask: luôn hỏi lại điểm chèn. Trả false = gõ Esc, giữ nguyên.
    public static bool Draw(Document doc, LongProfileProject p, bool ask)
    {
        var warn = new List<string>();
        var res = p.Compute(warn);
        // Any warning aborts drawing, and all warnings are shown together.
        if (warn.Count > 0) throw new UserException(string.Join("\n", warn));
        if (res.Stations.Count < 2)
            throw new UserException("Chưa đủ 2 trạm để vẽ trắc dọc — kiểm tra vai trò điểm (nền / nóc) và trục.");
        // The insertion point is asked for when none is stored or when a new one is requested; it
        // is stored in WCS X and Y.
        if (p.Insert == null || ask)
        {
            var pr = doc.Editor.GetPoint("\nĐiểm chèn trắc dọc (góc dưới trái của bảng): ");
            if (pr.Status != PromptStatus.OK) return false;
            var w = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            p.Insert = new[] { w.X, w.Y };
        }
        // The drawer returns the number of objects it created, which goes into the status text.
        int n = LongProfileDrawer.Draw(doc.Database, p, res);
        C.Status = $"Đã vẽ trắc dọc \"{p.Name}\": {res.Stations.Count} trạm, dài {res.Length:0.0} m ({n} đối tượng)"
                   + (res.Issues.Count > 0 ? $", {res.Issues.Count} điều cần xem lại" : "") + ".";
        doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        // Only the first ten issues are echoed on the command line; WriteExcel lists them all.
        foreach (var i in res.Issues.Take(10))
            doc.Editor.WriteMessage($"\n  Trạm {i.Station}: {i.Message}" + (i.Clause.Length > 0 ? $" (TCVN 10673:2015 điều {i.Clause})" : ""));
        return true;
    }

    // Cột của bảng Excel trắc dọc.
    public static readonly string[] ExcelHeader = {
        "Trạm", "Điểm nền", "Cos nền (m)", "Điểm nóc", "Cos nóc (m)", "Cao lò (m)",
        "Khoảng cách lẻ (m)", "Cộng dồn (m)", "Độ dốc (‰)", "Rộng lò (m)",
        "Cos thiết kế (m)", "Chênh TK (m)", "Ghi chú",
    };

    public static void SaveExcel(LongProfileProject p, ProfileResult res)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bảng trắc dọc", FileName = "Trắc dọc " + p.Name.Replace("/", "-"),
            Filter = "Excel (*.xlsx)|*.xlsx",
        };
        if (dlg.ShowDialog() != true) return;
        try { WriteExcel(dlg.FileName, p, res); }
        catch (System.IO.IOException ex) { throw new UserException("Không ghi được file (đang mở trong Excel?): " + ex.Message); }
        C.Status = "Đã xuất " + System.IO.Path.GetFileName(dlg.FileName);
    }

    public static void WriteExcel(string path, LongProfileProject p, ProfileResult res)
    {
        using var wb = new ClosedXML.Excel.XLWorkbook();
        var ws = wb.AddWorksheet("Trắc dọc");
        // Row 1 holds the title, merged across the header width; row 2 stays blank; headers go in
        // row 3 and stations start at row 4.
        ws.Cell(1, 1).Value = "TRẮC DỌC " + p.Title + " (Ngày " + p.Date + ")";
        ws.Range(1, 1, 1, ExcelHeader.Length).Merge().Style.Font.SetBold().Font.SetFontSize(13)
            .Alignment.SetHorizontal(ClosedXML.Excel.XLAlignmentHorizontalValues.Center);
        for (int i = 0; i < ExcelHeader.Length; i++) ws.Cell(3, i + 1).Value = ExcelHeader[i];
        ws.Range(3, 1, 3, ExcelHeader.Length).Style.Font.SetBold()
            .Fill.SetBackgroundColor(ClosedXML.Excel.XLColor.LightGray).Alignment.SetWrapText(true);
        int r = 4;
        foreach (var s in res.Stations)
        {
            ws.Cell(r, 1).Value = s.Name;
            ws.Cell(r, 2).Value = s.FloorName;
            // Missing optional values leave their cells empty. Elevations are rounded to 3
            // decimals, heights and widths to 2, and grade to 1.
            if (s.Floor is { } f1) ws.Cell(r, 3).Value = Math.Round(f1, 3);
            ws.Cell(r, 4).Value = s.RoofName;
            if (s.Roof is { } f2) ws.Cell(r, 5).Value = Math.Round(f2, 3);
            if (s.Height is { } hv) ws.Cell(r, 6).Value = Math.Round(hv, 2);
            // The first station has no preceding step, so its step cell stays empty.
            if (r > 4) ws.Cell(r, 7).Value = Math.Round(s.Step, 3);
            ws.Cell(r, 8).Value = Math.Round(s.Chain, 3);
            if (s.Grade is { } g) ws.Cell(r, 9).Value = Math.Round(g, 1);
            if (s.Width is { } w) ws.Cell(r, 10).Value = Math.Round(w, 2);
            if (s.Design is { } d)
            {
                ws.Cell(r, 11).Value = Math.Round(d, 3);
                // The difference is written only when both floor and design exist; for example,
                // floor 102.350 and design 102.300 give 0.05.
                if (s.Floor is { } ff) ws.Cell(r, 12).Value = Math.Round(ff - d, 3);
            }
            ws.Cell(r, 13).Value = s.Note;
            r++;
        }
        // The border spans from the header to the last station row; with no stations only the
        // header row is framed.
        ws.Range(3, 1, r - 1, ExcelHeader.Length).Style.Border.SetOutsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin)
            .Border.SetInsideBorder(ClosedXML.Excel.XLBorderStyleValues.Thin);
        if (res.Issues.Count > 0)
        {
            // One blank row separates the issue list from the table.
            r++;
            ws.Cell(r++, 1).Value = "Cần xem lại:";
            foreach (var i in res.Issues) ws.Cell(r++, 1).Value = $"Trạm {i.Station}: {i.Message}" + (i.Clause.Length > 0 ? $" (TCVN 10673:2015 điều {i.Clause})" : "");
        }
        // Column widths are fitted after all cells are written, so the issue lines widen column 1
        // as well.
        ws.Columns().AdjustToContents();
        XlKit.Save(wb, path);
    }
}
