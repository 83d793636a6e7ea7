/*
 * Keeps longitudinal rail-top and drain profiles as JSON records in the drawing, lets the user
 * pick one to edit or start a new one, and saves or draws it through the dialog. Drawn entities
 * carry a tag of Tag plus the project name, which is how a clicked entity is mapped back to its
 * record and how old geometry is cleared after a rename. Peg data moves in and out as delimited
 * text or as a template workbook, and both paths end in the RailProfile parsers. WriteExcel turns
 * a computed RailResult into a worksheet whose step, design, lift and grade cells are live
 * formulas over the elevation columns.
 */
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>
/// Trắc dọc đỉnh ray và mặt cống. Mỗi bản vẽ có thể chứa nhiều trắc dọc.
/// Số liệu cọc nhập từ tệp văn bản hoặc Excel.
/// </summary>
public static class RailProfileService
{
    /// <summary>
    /// Dictionary name under which each project is stored as JSON, keyed by SurveyStore.Key of its
    /// name.
    /// </summary>
    public const string Dict = "ZALDELIA_TD_DINHRAY";
    /// <summary>
    /// Prefix of the tag on every drawn entity, so a tag like "DINHRAY:Đỉnh ray 1" leads back to
    /// the project named "Đỉnh ray 1".
    /// </summary>
    public const string Tag = "DINHRAY:";
    public const string TemplateName = "dinhray-mau";
    public const string TextFilter = "Số liệu cọc (*.txt;*.csv)|*.txt;*.csv|Tất cả (*.*)|*.*";
    public const string ExcelFilter = "Excel (*.xlsx)|*.xlsx";
    const string InputSheet = "Số liệu cọc";

    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Short alias for the controller singleton, used here only to post status text.
    /// </summary>
    static SurveyController C => SurveyController.Instance;

    /// <summary>
    /// Projects come back sorted by name with NaturalComparer, so the edit prompt and name checks
    /// see a stable order.
    /// </summary>
    public static List<RailProfileProject> List(Database db) =>
        DwgJsonStore.List<RailProfileProject>(db, Dict).OrderBy(p => p.Name, NaturalComparer.Instance).ToList();

    /// <summary>
    /// On a rename whose key changes, the old key is passed so the store can drop the old record;
    /// an unchanged key passes null and the record is overwritten in place.
    /// </summary>
    public static void Save(Database db, RailProfileProject p, string? oldName = null) =>
        DwgJsonStore.Save(db, Dict, SurveyStore.Key(p.Name), p,
            oldName is not null && SurveyStore.Key(oldName) != SurveyStore.Key(p.Name) ? SurveyStore.Key(oldName) : null);

    /// <summary>Nếu đã có trắc dọc trong bản vẽ thì hỏi sửa hay tạo mới.</summary>
    public static void Command(Document doc)
    {
        var list = List(doc.Database);
        if (list.Count > 0)
        {
            // AllowNone lets a bare Enter return PromptStatus.None, which is read below as a
            // request for a new project.
            var opt = new PromptEntityOptions($"\nBấm vào trắc dọc đỉnh ray cần sửa ({list.Count} trong bản vẽ) — Enter = tạo mới: ")
            { AllowNone = true };
            var ent = doc.Editor.GetEntity(opt);
            if (ent.Status == PromptStatus.OK)
            {
                string? tag;
                using (var tr = doc.Database.TransactionManager.StartTransaction())
                {
                    // A non-entity object yields a null tag, which then fails the lookup and
                    // raises the user error.
                    tag = tr.GetObject(ent.ObjectId, OpenMode.ForRead) is Entity e ? DrawHelper.TagOf(e) : null;
                    tr.Commit();
                }
                // Takes the text after the prefix, so "DINHRAY:Đỉnh ray 1" gives "Đỉnh ray 1"; any
                // other tag gives null.
                string? nm = tag?.StartsWith(Tag) == true ? tag[Tag.Length..] : null;
                // The match is exact and case-sensitive, unlike the case-insensitive name check in
                // NewProject.
                RailProfileProject? hit = list.FirstOrDefault(x => x.Name == nm);
                if (hit is null) throw new UserException("Đối tượng này không thuộc trắc dọc đỉnh ray nào do plugin vẽ.");
                Run(doc, hit);
                return;
            }
            // Only Enter falls through to a new project; Escape or any other status ends the
            // command without changes.
            if (ent.Status != PromptStatus.None) return;
        }
        Run(doc, NewProject(doc.Database));
    }

    /// <summary>Dự án mới: mẫu thiết lập gần nhất, tên đề xuất tránh trùng.</summary>
    public static RailProfileProject NewProject(Database db)
    {
        // Settings start from the last saved template, so a new profile inherits the thresholds
        // the user set most recently.
        var p = new RailProfileProject { Settings = SettingsStore.Load<RailSettings>(TemplateName) };
        var used = List(db).Select(x => x.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        p.Name = "Đỉnh ray 1"; int k = 2;
        while (used.Contains(p.Name)) p.Name = $"Đỉnh ray {k++}";
        return p;
    }

    static void Run(Document doc, RailProfileProject p)
    {
        var db = doc.Database;
        // The stored name is captured before the dialog runs, because the dialog may rename the
        // project and the old key is needed to replace its record.
        string? oldName = List(db).Any(x => x.Name == p.Name) ? p.Name : null;
        var (act, dlg) = RailProfileDialog.Show(p);
        if (dlg is null) return;
        p = dlg.Result;
        // Geometry drawn under the old name is removed so no orphaned tagged entities remain after
        // a rename.
        if (oldName is not null && oldName != p.Name) DrawHelper.Clear(db, Tag + oldName);
        p.Saved = DateTime.Now;
        Save(db, p, oldName);
        if (act == RailAction.Draw)
        {
            // Saved a second time because Draw may have just stored a new insertion point in
            // p.Insert.
            if (Draw(doc, p, dlg.NewInsert)) Save(db, p);
        }
        else C.Status = $"Đã lưu trắc dọc đỉnh ray \"{p.Name}\".";
    }

    /// <summary>Vẽ trắc dọc đỉnh ray. Trả false nếu người dùng huỷ chọn điểm chèn.</summary>
    public static bool Draw(Document doc, RailProfileProject p, bool ask)
    {
        var issues = new List<string>();
        RailResult res = p.Compute(issues);
        // Compute issues are blocking errors that stop drawing; res.Issues are warnings that are
        // drawn anyway and listed afterwards.
        if (issues.Count > 0) throw new UserException(string.Join("\n", issues));
        if (res.Stations.Count < 2) throw new UserException("Cần ít nhất 2 cọc có lý trình để vẽ trắc dọc.");
        // An insertion point is asked for when none is stored yet, or when the caller forces a new
        // one.
        if (p.Insert is null || ask)
        {
            var pr = doc.Editor.GetPoint("\nĐiểm chèn trắc dọc đỉnh ray (góc dưới trái của bảng): ");
            if (pr.Status != PromptStatus.OK) return false;
            // The picked point is in the current UCS and is moved to world coordinates before
            // storage; only X and Y are kept.
            var pt = pr.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            p.Insert = [pt.X, pt.Y];
        }
        int n = RailProfileDrawer.Draw(doc.Database, p, res);
        C.Status = $"Đã vẽ trắc dọc đỉnh ray \"{p.Name}\": {res.Stations.Count} cọc, dài " +
                   $"{res.Length:0.0} m ({n} đối tượng)" +
                   (res.BadRail + res.BadDrain > 0 ? $"; tô đỏ {res.BadRail} đoạn ray, {res.BadDrain} đoạn cống vi phạm" : "") + ".";
        doc.Editor.WriteMessage($"\n[ZALDELIA] {C.Status}\n");
        // Only the first twelve warnings go to the command line; the exported spreadsheet lists
        // all of them.
        foreach (string s in res.Issues.Take(12)) doc.Editor.WriteMessage($"\n  {s}");
        return true;
    }

    // ---- Số liệu dạng văn bản ------------------------------------------------

    /// <summary>Đọc số liệu từ tệp txt / csv.</summary>
    public static List<RailPeg> ReadText(string path, List<string> err)
    {
        if (!File.Exists(path)) throw new UserException($"Không thấy tệp {path}.");
        // The file is always decoded as UTF-8 before RailProfile.Parse splits it into pegs and
        // collects row errors in err.
        return RailProfile.Parse(File.ReadAllText(path, System.Text.Encoding.UTF8), err);
    }

    /// <summary>Ghi số liệu ra file dán được.</summary>
    public static void WriteText(string path, IEnumerable<RailPeg> pegs)
    {
        bool csv = Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase);
        // A .csv extension selects comma separators and anything else selects tabs; the UTF-8
        // encoder with a byte-order mark lets spreadsheet programs recognise the Vietnamese text.
        File.WriteAllText(path, RailProfile.Write(pegs, csv ? ',' : '\t'), new System.Text.UTF8Encoding(true));
    }

    // ---- Excel: file mẫu số liệu cọc -----------------------------------------

    /// <summary>Ghi file mẫu "Số liệu cọc".</summary>
    public static void WriteTemplate(string path, IReadOnlyList<RailPeg>? pegs = null)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet(InputSheet);
        ws.Cell(1, 1).Value = "SỐ LIỆU THỦY CHUẨN DỌC LÒ — ĐỈNH RAY, MẶT CỐNG (mẫu ZALDELIA CAD, lệnh ZALDELIA_TD_DINHRAY)";
        ws.Cell(1, 1).Style.Font.Bold = true; ws.Cell(1, 1).Style.Font.FontSize = 12;
        ws.Cell(2, 1).Value = "Mỗi dòng một cọc theo chiều lý trình tăng. Có Lý trình thì bỏ trống KC lẻ (hoặc ngược lại). Ô trống = không đo. Cao độ (m), dấu chấm hoặc dấu phẩy thập phân.";
        ws.Cell(2, 1).Style.Font.Italic = true;
        // Header row 3 mirrors RailProfile.Columns, and the data columns written below assume its
        // order: name, chain, step, rail, drain, floor, note.
        for (int j = 0; j < RailProfile.Columns.Length; j++) ws.Cell(3, j + 1).Value = RailProfile.Columns[j];
        ws.Range(3, 1, 3, RailProfile.Columns.Length).Style.Font.Bold = true;
        ws.Range(3, 1, 3, RailProfile.Columns.Length).Style.Fill.SetBackgroundColor(XLColor.LightGray);
        // A null or empty list writes the example pegs, so the template always shows at least one
        // filled row.
        var rows = pegs is { Count: > 0 } ? pegs : Example();
        int r = 4;
        foreach (RailPeg p in rows)
        {
            ws.Cell(r, 1).Value = p.Name;
            if (p.Chain is { } ch) ws.Cell(r, 2).Value = ch;
            if (p.Step is { } st) ws.Cell(r, 3).Value = st;
            if (p.Rail is { } rl) ws.Cell(r, 4).Value = rl;
            if (p.Drain is { } dr) ws.Cell(r, 5).Value = dr;
            if (p.Floor is { } fl) ws.Cell(r, 6).Value = fl;
            ws.Cell(r, 7).Value = p.Note;
            r++;
        }
        ws.Range(3, 1, Math.Max(r - 1, 3), RailProfile.Columns.Length).Style
          .Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorder(XLBorderStyleValues.Thin);
        // The three-decimal format reaches 200 rows past the data so rows the user appends later
        // are formatted too.
        ws.Range(4, 2, r + 200, 6).Style.NumberFormat.Format = "0.000";
        ws.Column(1).Width = 12;
        for (int j = 2; j <= 6; j++) ws.Column(j).Width = 16;
        ws.Column(7).Width = 30;
        ws.SheetView.FreezeRows(3);   // giữ cả dòng tiêu đề khi cuộn (1-2 là ghi chú)
        XlKit.Save(wb, path);
    }

    /// <summary>
    /// The first peg gives an absolute chainage and the later ones give only a 20 m step, showing
    /// that either column may define position.
    /// </summary>
    public static List<RailPeg> Example() =>
    [
        new() { Name = "C1", Chain = 0,   Rail = -150.000, Drain = -150.350, Floor = -150.500, Note = "đầu lò" },
        new() { Name = "C2", Step = 20,   Rail = -149.920, Drain = -150.270, Floor = -150.420 },
        new() { Name = "C3", Step = 20,   Rail = -149.840, Drain = -150.190, Floor = -150.340 },
    ];

    /// <summary>Đọc file mẫu: tìm tiêu đề "Tên cọc" trong khoảng 30 dòng đầu của sheet chính.</summary>
    public static List<RailPeg> ReadExcel(string path, List<string> err)
    {
        try
        {
            using var wb = new XLWorkbook(path);
            // Prefers the sheet named like the template's input sheet, ignoring case, and
            // otherwise reads the first worksheet.
            var ws = wb.Worksheets.FirstOrDefault(w => w.Name.Equals(InputSheet, StringComparison.OrdinalIgnoreCase)) ?? wb.Worksheet(1);
            var used = ws.RangeUsed();
            if (used is null) return [];
            int last = used.LastRow().RowNumber(), first = used.FirstRow().RowNumber(), firstCol = used.FirstColumn().ColumnNumber();
            // Scans at most 31 rows from the first used row for a cell starting with "Tên cọc"; if
            // none is found, reading starts at the first used row and column, so any title rows
            // reach FromCells as data.
            for (int r = first; r <= Math.Min(last, first + 30); r++)
            {
                int col = ws.Row(r).CellsUsed().FirstOrDefault(x => x.GetString().Trim().StartsWith("Tên cọc", StringComparison.OrdinalIgnoreCase))?.Address.ColumnNumber ?? 0;
                if (col > 0) { first = r + 1; firstCol = col; break; }
            }
            var grid = new List<string[]>();
            for (int r = first; r <= last; r++)
            {
                var cells = new string[RailProfile.Columns.Length];
                // Exactly Columns.Length cells are read per row, starting at the header's column,
                // so extra columns to the right are ignored.
                for (int j = 0; j < cells.Length; j++) cells[j] = CellText(ws.Cell(r, firstCol + j));
                grid.Add(cells);
            }
            return RailProfile.FromCells(grid, err);
        }
        catch (IOException ex) { throw new UserException("Không mở được tệp Excel (đang mở trong Excel?): " + ex.Message); }
    }

    static string CellText(IXLCell c)
    {
        if (c.IsEmpty()) return "";
        var v = c.Value;
        // Numbers use the round-trip format with the invariant culture, so -150.35 becomes
        // "-150.35" whatever the locale's decimal separator.
        return v.IsNumber ? v.GetNumber().ToString("R", Inv) : v.ToString(Inv).Trim();
    }

    // ---- Excel: bảng tính đầy đủ có công thức -------------------------------

    /// <summary>Ghi bảng tính trắc dọc đỉnh ray có công thức.</summary>
    public static void SaveExcel(RailProfileProject p)
    {
        var issues = new List<string>();
        // Computation runs before the file dialog, so blocking errors appear before the user picks
        // a path.
        RailResult res = p.Compute(issues);
        if (issues.Count > 0) throw new UserException(string.Join("\n", issues));
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Xuất bảng tính trắc dọc đỉnh ray",
            FileName = "Đỉnh ray " + p.Name.Replace("/", "-"),
            Filter = ExcelFilter
        };
        if (dlg.ShowDialog() != true) return;
        try { WriteExcel(dlg.FileName, p, res); }
        catch (IOException ex) { throw new UserException("Không ghi được file (đang mở trong Excel?): " + ex.Message); }
        C.Status = "Đã xuất " + Path.GetFileName(dlg.FileName);
    }

    public static readonly string[] ExcelHeader =
    {
        "Tên cọc", "Lý trình (m)", "KC lẻ (m)",
        "Cao độ đỉnh ray (m)", "Cao độ mặt cống (m)", "Cao độ nền (m)", "Cao độ ray thiết kế (m)",
        "Nâng (+) / hạ (−) ray (mm)", "Độ dốc ray (‰)", "Độ dốc cống (‰)", "Độ dốc nền (‰)",
        "Ghi chú", "Kiểm tra"
    };

    public static void WriteExcel(string path, RailProfileProject p, RailResult res)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Trắc dọc đỉnh ray");
        int ncols = ExcelHeader.Length;
        ws.Cell(1, 1).Value = "TRẮC DỌC ĐỈNH RAY – MẶT CỐNG " + p.Title.Trim().ToUpperInvariant() +
                              (p.Date.Trim().Length > 0 ? " (Ngày " + p.Date.Trim() + ")" : "");
        ws.Range(1, 1, 1, ncols).Merge().Style.Font.SetBold().Font.SetFontSize(13)
          .Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left);
        for (int j = 0; j < ncols; j++) ws.Cell(3, j + 1).Value = ExcelHeader[j];
        ws.Range(3, 1, 3, ncols).Style.Font.Bold = true;
        ws.Range(3, 1, 3, ncols).Style.Fill.SetBackgroundColor(XLColor.LightGray)
          .Alignment.SetWrapText(true).Alignment.SetHorizontal(XLAlignmentHorizontalValues.Left)
          .Alignment.SetVertical(XLAlignmentVerticalValues.Center);
        ws.Row(3).Height = 45;

        var issues = new List<string>();
        // Parsed with a separate issue list because only the count of design grades matters here;
        // one grade allows live formulas, several force computed values.
        var designGrades = LongProfile.ParseGrades(p.DesignGrades, issues);
        bool designUniform = designGrades.Count <= 1;
        double designSlope = designGrades.Count == 1 ? designGrades[0].G : 0;

        var sta = res.Stations;
        for (int i = 0; i < sta.Count; i++)
        {
            RailStation s = sta[i];
            // Data starts at row 4 under the title in row 1 and the header in row 3, so station i
            // sits on row 4+i; the grade formulas below rely on this.
            int r = 4 + i;
            ws.Cell(r, 1).Value = s.Name;
            ws.Cell(r, 2).Value = Math.Round(s.Chain, 3);
            if (i > 0) ws.Cell(r, 3).FormulaA1 = $"B{r}-B{r - 1}";
            if (s.Peg.Rail is { } rl) ws.Cell(r, 4).Value = rl;
            if (s.Peg.Drain is { } dr) ws.Cell(r, 5).Value = dr;
            if (s.Peg.Floor is { } fl) ws.Cell(r, 6).Value = fl;
            if (s.Design is { } dz)
            {
                // The first row and piecewise grades get computed values; a single grade gives a
                // live formula from row 4: with G4 = -150.000, B = 20 and 4‰, -150 + 20×4/1000 =
                // -149.920.
                if (i == 0 || !designUniform)
                    ws.Cell(r, 7).Value = Math.Round(dz, 4);                      // giá trị đã tính
                else
                    ws.Cell(r, 7).FormulaA1 = $"$G${4}+(B{r}-$B${4})*{designSlope.ToString("R", Inv)}/1000";
                // Lift in millimetres as design minus measured: design -149.920 against rail
                // -149.950 gives +30, meaning raise the rail.
                if (s.Peg.Rail is not null) ws.Cell(r, 8).FormulaA1 = $"ROUND((G{r}-D{r})*1000,0)";
            }
            ws.Cell(r, 12).Value = s.Peg.Note;
        }
        foreach (RailSegment sg in res.Segments)
        {
            // Columns 9, 10 and 11 hold rail, drain and floor grades, taken from elevation columns
            // D, E and F; any line other than rail or drain maps to the floor columns.
            int col = sg.Line switch { RailLine.Rail => 9, RailLine.Drain => 10, _ => 11 };
            char lt = sg.Line switch { RailLine.Rail => 'D', RailLine.Drain => 'E', _ => 'F' };
            int r0 = 4 + sg.From, r1 = 4 + sg.To;
            var cell = ws.Cell(r1, col);
            // Segment ends may skip stations missing data, so r0 is not always r1-1; rail -150.000
            // to -149.920 over 20 m gives 0.08/20×1000 = 4.0‰.
            cell.FormulaA1 = $"ROUND(({lt}{r1}-{lt}{r0})/(B{r1}-B{r0})*1000,1)";
            if (sg.Bad)
            {
                cell.Style.Fill.SetBackgroundColor(XLColor.FromArgb(255, 199, 206)).Font.SetFontColor(XLColor.FromArgb(156, 0, 6)).Font.SetBold();
                var note = ws.Cell(r1, 13); string prev = note.GetString();
                // Rail and drain violations ending on the same row share the check cell, joined
                // with "; ".
                note.Value = (prev.Length > 0 ? prev + "; " : "") + sg.Message;
                note.Style.Font.SetFontColor(XLColor.FromArgb(156, 0, 6));
            }
        }
        // With no stations this still yields row 4, so the border and format ranges never end
        // above the header.
        int lastRow = 4 + Math.Max(sta.Count, 1) - 1;
        ws.Range(3, 1, lastRow, ncols).Style.Border.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorder(XLBorderStyleValues.Thin);
        ws.Range(4, 2, lastRow, 7).Style.NumberFormat.Format = "0.000";
        ws.Range(4, 9, lastRow, 11).Style.NumberFormat.Format = "0.0";

        int q = lastRow + 2;
        // Appends one note line in column A at row q and advances q; notes start one blank row
        // below the table.
        void addNote(string t, bool bold = false) { ws.Cell(q, 1).Value = t; if (bold) ws.Cell(q, 1).Style.Font.Bold = true; q++; }
        addNote("CĂN CỨ TÍNH VÀ THIẾT LẬP KIỂM TRA", true);
        addNote("• Khoảng cách lẻ: l = Lý trình(i) − Lý trình(i−1) (m).");
        addNote("• Độ dốc đoạn: i = (H(i) − H(i−1)) / l × 1000 (‰); dương = lên theo chiều lý trình. Cọc thiếu số liệu: đoạn nối 2 cọc có số liệu gần nhất.");
        if (res.HasDesign) addNote("• Thiết kế đỉnh ray: H_TK = H_TK đầu + Σ i_TK × l / 1000; " +
                             "H_TK đầu = " + (p.DesignStart is { } ds ? ds.ToString("0.000", Inv) : null) +
                             $" m, i_TK = {(p.DesignGrades.Trim().Length > 0 ? p.DesignGrades.Trim() : "0")} ‰ (theo lý trình).");
        if (res.HasDesign) addNote("• Nâng (+) / hạ (−) ray = (H_TK − H_ray) × 1000 (mm): dương = phải nâng ray lên, âm = phải hạ ray xuống.");
        addNote("• " + RailProfile.Basis(p.Settings, res.Flow));
        addNote("• Ngưỡng độ dốc ray là thiết lập của người lập (mặc định đề xuất 3‰ – 5‰ cho lò vận tải đường ray) — đối chiếu hộ chiếu / thiết kế được duyệt của đường lò.");
        addNote($"• Kết quả: {sta.Count} cọc, dài {res.Length.ToString("0.000", Inv)} m; {res.BadRail} đoạn ray, {res.BadDrain} đoạn cống vi phạm (ô tô đỏ).");
        if (res.Issues.Count > 0)
        {
            q++; addNote("Cần xem lại:", true);
            foreach (string s in res.Issues) addNote("  " + s);
        }
        // Widths are fitted to the header and data rows only, so the long note lines under the
        // table do not widen column A; minimum widths are applied afterwards.
        ws.Columns(1, ncols).AdjustToContents(3, lastRow);
        for (int c = 2; c <= 11; c++) ws.Column(c).Width = Math.Max(ws.Column(c).Width, 12);
        ws.Column(13).Width = Math.Max(ws.Column(13).Width, 30);
        ws.SheetView.FreezeRows(3);
        XlKit.Save(wb, path);
    }
}
