/*
 * Keeps forecast periods as named records in a drawing dictionary, runs the interactive edit loop,
 * and turns a period's evaluated comparison into either a CAD table with a signature block or an
 * Excel workbook. Run picks a period, shows the dialog repeatedly, and saves under the previously
 * stored name so that a rename replaces the old record. It then either inserts the table or
 * reports how many items fall outside their allowed range. Both output paths pass
 * ForecastMath.Evaluate the full saved list, not only the edited period. Header and Rows share one
 * column order, and WriteExcel adds three columns and rebuilds the limits, differences and verdict
 * as live formulas.
 */
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.OpenPit.Logic;
using DraneVik.Plugin.Features.OpenPit.UI;
using DraneVik.Plugin.Features.Survey;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// KL-DK — Lòng Thiên: khối lượng THỰC HIỆN so với khối lượng DỰ KIẾN (từ phương án sản xuất). Kỳ dự kiến.
/// </summary>
public static class ForecastService
{
    /// <summary>
    /// Dictionary name under which every period is stored in the drawing; changing it hides periods
    /// already saved in existing drawings.
    /// </summary>
    public const string Dict = "ZALDELIA_LOTHIEN_DUKIEN";
    /// <summary>
    /// Used only by Fmt, so numbers always print with a dot decimal separator whatever the system
    /// culture is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    // ---- dữ liệu --------------------------------------------------------
    /// <summary>Các kỳ dự kiến — sắp theo ngày cuối kỳ, rồi theo tên.</summary>
    public static List<ForecastPeriod> List(Database db) =>
        DwgJsonStore.List<ForecastPeriod>(db, Dict).OrderBy(p => p.Date).ThenBy(p => p.Name).ToList();

    public static void Save(Database db, ForecastPeriod p, string? oldName = null)
    {
        // The timestamp is set before writing because the picker in Run shows p.Saved for each
        // period.
        p.Saved = DateTime.Now;
        // A non-null oldName lets the store replace the record kept under the previous key when
        // the period was renamed.
        DwgJsonStore.Save(db, Dict, p.Name, p, oldName);
    }

    public static void Delete(Database db, string name) => DwgJsonStore.Delete(db, Dict, name);

    /// <summary>Tạo kỳ mới với bộ hạng mục mặc định.</summary>
    public static ForecastPeriod Create(string name) => new()
    {
        Name = name,
        Items = ForecastMath.Standard.Select(s => new ForecastItem { Name = s.Name, Unit = s.Unit }).ToList(),
    };

    // ---- luồng chính ----------------------------------------------------
    public static void Run(Document doc)
    {
        var db = doc.Database;
        var kys = List(db);
        // Create is passed as the factory, so the picker can start a new period with the default
        // items; a null result means the user cancelled.
        var current = ProjectPicker.Pick(doc, kys, p => p.Name, p => p.Saved, Create, "Kỳ dự kiến");
        if (current == null) return;
        // orig holds the name the record is actually stored under, which can differ from
        // current.Name once the dialog renames the period.
        string orig = current.Name;

        // The loop only repeats when the insertion-point prompt is cancelled; every other path
        // returns or breaks.
        while (true)
        {
            // Both lists are re-read on every pass, so the dialog sees what was just saved.
            var periods = VolumePeriods.List(db);
            var (action, period) = ForecastDialog.Show(current, List(db), periods);
            // A null period means the dialog was closed without saving.
            if (period == null) return;
            current = period;
            if (action == ForecastAction.Delete)
            { Delete(db, orig); doc.Editor.WriteMessage($"\n[ZALDELIA] Đã xóa kỳ dự kiến \"{orig}\".\n"); return; }
            // Saving happens before any insert, so the table reflects stored data; for example,
            // renaming "Kỳ 1" to "Kỳ 1a" saves with oldName "Kỳ 1".
            Save(db, current, orig == current.Name ? null : orig);
            // Moves orig to the new key so a later pass renames or deletes the right record.
            orig = current.Name;

            if (action == ForecastAction.Insert)
            {
                var pt = doc.Editor.GetPoint("\nĐiểm chèn bảng (góc trên trái): ");
                // With no point picked, the dialog reopens; the period is already saved.
                if (pt.Status != PromptStatus.OK) continue;
                // Table text height comes from the last saved volume settings.
                var d = VolumeService.LoadLast(db);
                // GetPoint returns UCS coordinates, so the point is converted to world coordinates
                // before drawing.
                InsertTable(doc, current, List(db), pt.Value.TransformBy(doc.Editor.CurrentUserCoordinateSystem), d.TableTextHeight);
                doc.Editor.WriteMessage($"\n[ZALDELIA] Đã chèn bảng dự kiến khối lượng kỳ \"{current.Name}\" (cao chữ {d.TableTextHeight:0.##} m — đổi ở ô Cao chữ bảng của hộp Khối lượng).\n");
                return;
            }

            var res = ForecastMath.Evaluate(current, List(db));
            // Only Miss and Surplus are counted as out of range; any other verdict is not counted.
            var warn = res.Count(r => r.Verdict is ForecastVerdict.Miss or ForecastVerdict.Surplus);
            doc.Editor.WriteMessage($"\n[ZALDELIA] Đã lưu kỳ dự kiến \"{current.Name}\": {res.Count} hạng mục" + (warn > 0 ? $", {warn} hạng mục NGOÀI khoảng cho phép." : ".") + "\n");
            break;
        }
    }

    // ---- dựng bảng & xuất ----------------------------------------------
    public static string Title(ForecastPeriod p) => $"SO SÁNH KHỐI LƯỢNG THỰC HIỆN VỚI DỰ KIẾN — {p.Name.ToUpperInvariant()}";

    /// <summary>
    /// Order must match Rows and Excel columns 1–14 in WriteExcel; a new column needs all three
    /// updated.
    /// </summary>
    public static string[] Header => new[]
    {
        "Hạng mục", "Đơn vị", "Dự kiến (DK)", "Sai lệch cho phép", "Cận dưới", "Cận trên",
        "Thực hiện (TH)", "Lệch TH − DK", "Lệch %", "Hoàn thành %", "Lũy kế năm", "KH năm", "% KH năm", "Kết luận",
    };

    /// <summary>
    /// A missing value becomes an empty cell. Lo and Hi stay blank without a tolerance. Differences
    /// always carry a sign, so 1500 prints as +1500 with Num's thousands separator, and zero prints
    /// as "0".
    /// </summary>
    public static List<string[]> Rows(IEnumerable<ForecastResult> results) => results.Select(r => new[]
    {
        r.Item.Name, r.Item.Unit, VolumeService.N(r.Item.Planned),
        ForecastMath.ToleranceText(r.Item),
        r.Item.HasTolerance ? VolumeService.N(r.Lo) : "", r.Item.HasTolerance ? VolumeService.N(r.Hi) : "",
        r.Item.Actual is { } a ? VolumeService.N(a) : "",
        r.Diff is { } df ? df.ToString("+#,##0;-#,##0;0", VolumeService.Num) : "",
        r.DiffPercent is { } dp ? dp.ToString("+0.00;-0.00;0.00", VolumeService.Num) : "",
        r.Completion is { } cp ? cp.ToString("0.0", VolumeService.Num) : "",
        r.Cumulative is { } cu ? VolumeService.N(cu) : "",
        r.Item.YearPlan > 0 ? VolumeService.N(r.Item.YearPlan) : "",
        r.YearCompletion is { } yc ? yc.ToString("0.0", VolumeService.Num) : "",
        r.VerdictText,
    }).ToList();

    /// <summary>Chèn bảng + chữ ký xuống CAD, vẽ theo lớp KL-BANG (xóa bảng cũ cùng phạm vi trước khi vẽ).</summary>
    public static void InsertTable(Document doc, ForecastPeriod p, IReadOnlyList<ForecastPeriod> all, Point3d at, double h)
    {
        var results = ForecastMath.Evaluate(p, all);
        // "\P" is the MText paragraph break, so each Basis line starts its own paragraph, indented
        // by two spaces.
        string note = $"Kỳ {p.Name}, ngày cuối kỳ {p.Date:dd/MM/yyyy}. Nguồn số: " + string.Join("; ", p.Items.Select(i => $"{i.Name} ({i.Unit}): DK {Src(i.PlannedSource)}, TH {Src(i.ActualSource)}"))
                      + ".\\P  " + string.Join("\\P  ", ForecastMath.Basis(p));
        // Removes the table and signature block previously drawn for this period name, so
        // reinserting replaces them instead of duplicating them.
        using (doc.LockDocument())
            DrawHelper.Clear(doc.Database, t => t == $"KL_DUKIEN|{p.Name}" || t == $"KL_DUKIEN_KY|{p.Name}");
        // used is the drawn table height; the signatures start three text heights below it, e.g. h
        // = 2.5 and used = 40 put them at at.Y − 47.5.
        double used = VolumeService.InsertTable(doc, at, Title(p), Header, Rows(results), h, "KL-BANG", note, $"KL_DUKIEN|{p.Name}");
        VolumeCheckService.InsertSigners(doc, VolumeCheckService.LoadSigners(), new Point3d(at.X, at.Y - used - h * 3, 0), h, $"KL_DUKIEN_KY|{p.Name}");
    }

    /// <summary>
    /// A blank or whitespace-only source is labelled as typed by hand; otherwise the trimmed text
    /// is kept.
    /// </summary>
    static string Src(string s) => s.Trim().Length == 0 ? "gõ tay" : s.Trim();

    /// <summary>Xuất Excel: bảng so sánh + công thức (cột Lệch/Lệch %/Hoàn thành/Kết luận tính bằng công thức, mở ra là thấy tỷ lệ).</summary>
    public static void WriteExcel(string path, ForecastPeriod p, IReadOnlyList<ForecastPeriod> all)
    {
        var results = ForecastMath.Evaluate(p, all);
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Dự kiến");
        ws.Cell(1, 1).Value = "CÔNG TY ............ · PHÒNG ............";
        ws.Cell(2, 1).Value = Title(p); ws.Cell(2, 1).Style.Font.Bold = true; ws.Cell(2, 1).Style.Font.FontSize = 14;
        ws.Cell(3, 1).Value = $"Ngày cuối kỳ {p.Date:dd/MM/yyyy} · Lập ngày {DateTime.Now:dd/MM/yyyy}";

        // The header sits on row 5 after three title rows and a blank row; first is kept for the
        // border range.
        int row = 5, first = row;
        // Fourteen shared columns plus source and note columns make 17, written as columns 15–17
        // below.
        string[] head = Header.Concat(new[] { "Nguồn số DK", "Nguồn số TH", "Ghi chú" }).ToArray();
        foreach (var (v, i) in head.Select((v, i) => (v, i))) ws.Cell(row, i + 1).Value = v;
        var hr = ws.Range(row, 1, row, head.Length); hr.Style.Font.Bold = true; hr.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0"); hr.Style.Alignment.WrapText = true;
        foreach (var r in results)
        {
            row++;
            var it = r.Item;
            // Planned is written as a number because the formulas in E, F and H–J refer to column
            // C.
            ws.Cell(row, 1).Value = it.Name; ws.Cell(row, 2).Value = it.Unit; ws.Cell(row, 3).Value = it.Planned;
            ws.Cell(row, 4).Value = ForecastMath.ToleranceText(it);
            if (it.HasTolerance)
            {
                switch (it.Mode)
                {
                    case ForecastTolerance.Percent:
                        // Percent limits, e.g. C = 10000, Low = 5, High = 10 give E = 9500 and F =
                        // 11000; Invariant keeps a dot decimal separator in the formula text.
                        ws.Cell(row, 5).FormulaA1 = FormattableString.Invariant($"C{row}*(1-{it.Low}/100)");
                        ws.Cell(row, 6).FormulaA1 = FormattableString.Invariant($"C{row}*(1+{it.High}/100)");
                        break;
                    case ForecastTolerance.Absolute:
                        ws.Cell(row, 5).FormulaA1 = FormattableString.Invariant($"C{row}-{it.Low}");
                        ws.Cell(row, 6).FormulaA1 = FormattableString.Invariant($"C{row}+{it.High}");
                        break;
                    default:
                        // Any other tolerance mode writes the limits Evaluate computed as fixed
                        // values.
                        ws.Cell(row, 5).Value = r.Lo; ws.Cell(row, 6).Value = r.Hi;
                        break;
                }
            }
            if (it.Actual is { } act)
            {
                ws.Cell(row, 7).Value = act;
                ws.Cell(row, 8).FormulaA1 = $"G{row}-C{row}";
                // The IF returns empty text when the plan is zero, avoiding a division by zero.
                ws.Cell(row, 9).FormulaA1 = $"IF(C{row}=0,\"\",H{row}/C{row}*100)";
                ws.Cell(row, 10).FormulaA1 = $"IF(C{row}=0,\"\",G{row}/C{row}*100)";
                // The verdict follows edits to G, E or F; without a tolerance it is a constant
                // text formula.
                ws.Cell(row, 14).FormulaA1 = it.HasTolerance ? $"IF(G{row}<E{row},\"Thiếu\",IF(G{row}>F{row},\"Vượt\",\"Trong khoảng\"))" : "\"Chưa nhập ngưỡng\"";
            }
            else ws.Cell(row, 14).Value = r.VerdictText;
            if (r.Cumulative is { } cu) ws.Cell(row, 11).Value = cu;
            // The percent formula is written only when YearPlan is positive and a cumulative value
            // exists, so L is never zero in K/L.
            if (it.YearPlan > 0) { ws.Cell(row, 12).Value = it.YearPlan; if (r.Cumulative is not null) ws.Cell(row, 13).FormulaA1 = $"K{row}/L{row}*100"; }
            ws.Cell(row, 15).Value = Src(it.PlannedSource); ws.Cell(row, 16).Value = Src(it.ActualSource); ws.Cell(row, 17).Value = it.Note;
            // Red highlighting comes from Evaluate's verdict, so changing figures in the
            // spreadsheet does not recolour the cell.
            if (r.Verdict is ForecastVerdict.Miss or ForecastVerdict.Surplus) ws.Cell(row, 14).Style.Font.SetFontColor(XLColor.Red).Font.SetBold();
        }
        var all2 = ws.Range(first, 1, row, head.Length); all2.Style.Border.InsideBorder = all2.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        // Number formats by column: C, E–H and K–L are integers with separators, I–J have two
        // decimals, M has one.
        ws.Range(first + 1, 3, row, 3).Style.NumberFormat.Format = "#,##0";
        ws.Range(first + 1, 5, row, 8).Style.NumberFormat.Format = "#,##0";
        ws.Range(first + 1, 9, row, 10).Style.NumberFormat.Format = "0.00";
        ws.Range(first + 1, 11, row, 12).Style.NumberFormat.Format = "#,##0";
        ws.Range(first + 1, 13, row, 13).Style.NumberFormat.Format = "0.0";

        // Leaves one blank row, then a bold heading followed by the Basis lines.
        row += 2; ws.Cell(row++, 1).Value = "CĂN CỨ, CÔNG THỨC"; ws.Cell(row - 1, 1).Style.Font.Bold = true;
        foreach (var b in ForecastMath.Basis(p)) ws.Cell(row++, 1).Value = b;
        if (p.Note.Trim().Length > 0) ws.Cell(row++, 1).Value = "Ghi chú: " + p.Note.Trim();
        VolumeCheckService.WriteSigners(ws, row + 1, VolumeCheckService.LoadSigners());
        // Autofit runs first; column 1 is then fixed at 26, the note column is capped at 40 and
        // the verdict column kept at least 17 wide.
        ws.Columns(2, head.Length).AdjustToContents(); ws.Column(1).Width = 26; ws.Column(17).Width = Math.Min(ws.Column(17).Width, 40);
        ws.Column(14).Width = Math.Max(ws.Column(14).Width, 17);
        XlKit.Save(wb, path);
    }

    /// <summary>Khối lượng của một kỳ khối lượng, quy về các hạng mục dự kiến.</summary>
    public static Dictionary<string, double> FromPeriod(VolumePeriod v) =>
        ForecastMath.FromPeriod(v.Cut, v.Coal, v.Tonnes, v.Fill);

    /// <summary>
    /// Prints at most two decimals, e.g. 1.234 gives "1.23" and 3 gives "3".
    /// </summary>
    internal static string Fmt(double v) => v.ToString("0.##", Inv);
}
