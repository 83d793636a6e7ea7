/*
 * Reads AutoCAD Table entities into TableData grids of plain cell text plus merge ranges, treats a
 * top merge spanning every column as the title, and attaches any decimal mark stored on the table.
 * The multi-table reader opens all selected objects in one transaction and orders the results top
 * to bottom, then left to right. Write builds one ClosedXML worksheet per table: each uncovered
 * cell becomes either a parsed number or text, then merges are centred, thin borders are applied
 * and column widths are fitted and capped. Save turns lock and permission failures into
 * UserException messages, and Open hands the finished file to the shell.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Core.Excel;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Utilities.Logic;
using ClosedXML.Excel;
using Polyfills;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>
/// Bảng Excel ⇄ bảng AutoCAD. Đọc có GIỮ gộp ô (hòa giải với merge của AutoCAD).
/// Xuất dùng ClosedXML (ghi ra .xlsx).
/// </summary>
internal static class TableExcelService
{
    /// <summary>Đọc một bảng AutoCAD → TableData (ô + gộp + dấu thập phân đã lưu nếu là bảng ZALDELIA).</summary>
    public static TableData Read(Table t)
    {
        int rows = t.Rows.Count, cols = t.Columns.Count;
        var td = new TableData(rows, cols);
        for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                Cell cell = t.Cells[r, c];
                string raw;
                try { raw = cell.TextString ?? ""; }
                catch (Autodesk.AutoCAD.Runtime.Exception) { raw = ""; }   // ô rỗng/chưa khởi tạo không nổ cả bảng
                td.Cells[r, c] = TableText.StripMText(raw);

                // Chỉ ô gộp (MERGED) mới lấy vùng gộp — kiểm tra trước khi gọi GetMergeRange().
                if (cell.IsMerged == true)
                {
                    CellRange rg = cell.GetMergeRange();
                    if (rg != null) td.AddMerge(new CellMerge(rg.TopRow, rg.LeftColumn, rg.BottomRow, rg.RightColumn));
                }
            }
        // Một ô gộp phủ cả hàng đầu đã là TIÊU ĐỀ bảng → tách ra khỏi hàng dữ liệu.
        if (rows > 0 && td.Merges.Any(m => m.Row0 == 0 && m.Col0 == 0 && m.Col1 == cols - 1))
            td.Title = td.Cells[0, 0];
        // Title copies the text of cell (0,0) but row 0 stays in Cells, so Write still outputs it
        // as row 1. With 5 columns, a merge over columns 0..4 qualifies and one over 0..3 does
        // not.
        return td;
    }

    /// <summary>Đọc nhiều bảng (theo ô chọn), sắp theo vị trí trong bản vẽ: trên→dưới, trái→phải.</summary>
    public static List<TableData> Read(Database db, IEnumerable<ObjectId> ids)
    {
        // Positions are kept next to each TableData so sorting can happen after all tables are
        // loaded.
        var loaded = new List<(double X, double Y, TableData Td)>();
        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // Ids that are not Tables are skipped silently. The last GetObject argument also opens
            // tables on locked layers.
            foreach (ObjectId id in ids)
                if (tr.GetObject(id, OpenMode.ForRead, false, true) is Table t)
                {
                    TableData td = Read(t);
                    // The stored mark is read inside the same transaction because the lookup needs
                    // it.
                    td.DecimalMark = KnownDecimalMark(tr, t);
                    loaded.Add((t.Position.X, t.Position.Y, td));
                }
            // Y sorts descending because drawing Y grows upward. Rounding to 3 decimals makes
            // 100.0004 and 100.0001 equal, so those two tables fall back to X order.
            tr.Commit();
            // Làm tròn Y — bảng lệch nhau rất ít trên/dưới ở cùng hàng vẫn xếp theo X.
            return loaded.OrderByDescending(x => Math.Round(x.Y, 3)).ThenBy(x => x.X).Select(x => x.Td).ToList();
        }
    }

    /// <summary>
    /// Dấu thập phân đã lưu trên CHÍNH bảng (FormulaSet/TableLink); không có thì trả '\0'
    /// để suy theo chữ các ô.
    /// </summary>
    private static char KnownDecimalMark(Transaction tr, Table t)
    {
        // The formula set is checked before the link preset. Only AutoCAD, JSON and format errors
        // are caught and logged; any other exception propagates to the caller.
        try
        {
            TableFormulaSet fs = Features.Tables.TableBuilder.ReadFormulas(tr, t);
            if (fs != null) return fs.Dec;
            TableLink link = Features.Tables.TableBuilder.ReadLink(tr, t);
            if (link != null) return link.Preset.DecimalChar;
        }
        catch (System.Exception ex) when (ex is Autodesk.AutoCAD.Runtime.Exception or System.Text.Json.JsonException or FormatException)
        { Log.Info($"Bảng {t.Handle}: không đọc được dấu thập phân đã lưu ({ex.Message}) — suy theo chữ các ô."); }
        return default;   // '\0' ⇒ TryParseCell suy theo chữ từng ô
    }

    // ===================== Xuất =====================

    /// <summary>Ghi nhiều bảng, mỗi bảng một sheet; ô gộp → vùng MERGE (giữ cả gộp cột lẫn gộp hàng).</summary>
    public static void Write(string path, IReadOnlyList<TableData> tables, bool convertNumbers)
    {
        // The used set gathers sheet names across tables without regard to case and is passed to
        // SheetName for every sheet.
        using var wb = new XLWorkbook();
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int n = 0; n < tables.Count; n++)
        {
            TableData td = tables[n];
            IXLWorksheet ws = wb.AddWorksheet(TableText.SheetName(td.Title, n + 1, used));
            // The mark is inferred once per table so every cell parses with the same separator.
            // When conversion is off, the '\0' value is never used.
            char mark = convertNumbers ? TableText.InferDecimalMark(td) : default;
            for (int r = 0; r < td.Rows; r++)
                for (int c = 0; c < td.Cols; c++)
                {
                    if (td.IsCovered(r, c)) continue;   // ô bị gộp che: dùng merge
                    string text = td.Cells[r, c];
                    IXLCell cell = ws.Cell(r + 1, c + 1);
                    // A cell showing two decimals gets "#,##0.00", one showing eight gets six
                    // zeros, and a whole number gets "#,##0".
                    if (convertNumbers && TableText.TryParseCell(text, mark, out double num, out int dec))
                    {
                        // Dấu thập phân theo cả bảng, không theo từng ô đang đọc.
                        cell.Value = num;
                        // Giữ số chữ số lẻ như trên bảng — tối đa 6.
                        cell.Style.NumberFormat.Format = dec > 0 ? "#,##0." + new string('0', Math.Min(dec, 6)) : "#,##0";
                    }
                    else
                    {
                        cell.Value = text;
                        // Text with line breaks is wrapped so every line shows inside the cell.
                        if (text.Contains('\n')) cell.Style.Alignment.WrapText = true;
                    }
                }

            foreach (CellMerge m in td.Merges)
            {
                // Merge bounds are zero-based and inclusive, while ClosedXML is 1-based: a merge
                // from (0,0) to (0,3) becomes A1:D1.
                IXLRange rg = ws.Range(m.Row0 + 1, m.Col0 + 1, m.Row1 + 1, m.Col1 + 1);
                rg.Merge();
                // Ô gộp: CĂN GIỮA ngang + CĂN GIỮA dọc.
                rg.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
                rg.Style.Alignment.Vertical = XLAlignmentVerticalValues.Center;
            }

            // Khung mảnh trong + ngoài, tiêu đề đậm, tự fit cột có giới hạn độ rộng.
            if (td.Rows > 0 && td.Cols > 0)
            {
                // Borders cover the whole grid, merged ranges included, after the merges exist.
                IXLRange all = ws.Range(1, 1, td.Rows, td.Cols);
                all.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
                all.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
                // Row 1 is bolded only when a title was detected.
                if (td.Title.Length > 0) ws.Row(1).Style.Font.Bold = true;   // tiêu đề bảng đậm
                ws.Columns(1, td.Cols).AdjustToContents();
                // AutoFit runs first and the cap of 60 is applied afterwards, so long text cannot
                // widen a column past 60.
                foreach (IXLColumn cl in ws.Columns(1, td.Cols))
                    if (cl.Width > 60) cl.Width = 60;
            }
        }
        // With no tables, one blank sheet is added so the workbook still has a worksheet to save.
        if (tables.Count == 0) wb.AddWorksheet("Bảng 1");
        Save(wb, path, fitColumns: true);
    }

    // Ghi file: IOException = ĐANG MỞ (Excel giữ tệp) → UserException dễ hiểu;
    // UnauthorizedAccess = thư mục khóa → cũng báo dễ hiểu.
    /// <param name="fitColumns">Bật: ghi qua XlKit; tắt: ghi thẳng bằng ClosedXML.</param>
    public static void Save(XLWorkbook wb, string path, bool fitColumns = true)
    {
        // Errors from either save path are translated the same way.
        try { if (fitColumns) XlKit.Save(wb, path); else wb.SaveAs(path); }
        catch (IOException ex)
        { throw new UserException($"Không ghi được \"{path}\" — tệp đang mở trong Excel hoặc bị khóa. Đóng tệp rồi chạy lại. ({ex.Message})"); }
        catch (UnauthorizedAccessException)
        { throw new UserException($"Không có quyền ghi \"{path}\" — chọn thư mục khác."); }
    }

    public static void Open(string path)
    {
        // Shell execution opens the file in its associated application. Failures are only logged,
        // so the export itself is never reported as failed.
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.Exception ex) { Log.Info("Không mở được " + path + ": " + ex.Message); }
    }
}
