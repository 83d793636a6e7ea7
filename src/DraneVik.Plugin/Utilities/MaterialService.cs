/*
 * Turns selected block references into attribute dictionaries, and writes a prepared list of
 * string rows either into the drawing as a table or into a workbook. Collect and AllInCurrentSpace
 * only read the database, each in its own transaction. InsertTable and WriteExcel take rows the
 * caller has already built and share the column layout from BlockCount.Header, so each row array
 * is read by position against those headers. Both outputs follow the same order: an optional
 * merged title, then the header row, then one row per entry; the spreadsheet also adds a source
 * line above the headers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Utilities.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Utilities;

/// <summary>
/// Service dùng chung cho bảng vật tư: đọc thuộc tính block, vẽ Table vào bản vẽ
/// và xuất Excel.
/// </summary>
internal static class MaterialService
{
    /// <summary>
    /// Layer that InsertTable passes to util.Add for the new table.
    /// </summary>
    public const string TableLayer = "KC-KHUNG_TEN";

    /// <summary>
    /// Tag that InsertTable passes to util.Add along with the layer.
    /// </summary>
    public const string Tag = "CC_VATTU";

    /// <summary>Đọc danh sách block và tag thuộc tính của chúng.</summary>
    public static List<BlockItem> Collect(Database db, IEnumerable<ObjectId> ids)
    {
        var items = new List<BlockItem>();

        using (var t = db.TransactionManager.StartTransaction())
        {
            foreach (var id in ids)
            {
                // Ids that are not block references, such as lines or text, are skipped without an
                // error.
                if (t.GetObject(id, OpenMode.ForRead, false, true) is not BlockReference br)
                    continue;

                // A dynamic block reference points at an anonymous variant, so its base definition
                // is used and the item carries the name the user sees.
                var defId = br.IsDynamicBlock ? br.DynamicBlockTableRecord : br.BlockTableRecord;
                if (t.GetObject(defId, OpenMode.ForRead) is not BlockTableRecord def || def.IsLayout)
                    continue;
                // External references, dependent definitions and anonymous definitions (names
                // starting with "*") never become items.
                if (def.IsFromExternalReference || def.IsDependent || def.Name.StartsWith("*", StringComparison.Ordinal))
                    continue;

                // Keys are matched case-insensitively, so on a repeated tag only the first
                // attribute's text is kept, under the upper-cased tag.
                var atts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (ObjectId aid in br.AttributeCollection)
                {
                    if (t.GetObject(aid, OpenMode.ForRead, false, true) is not AttributeReference att || att.IsErased)
                        continue;
                    if (!atts.ContainsKey(att.Tag))
                        atts[att.Tag.ToUpperInvariant()] = att.TextString;
                }

                items.Add(new BlockItem(def.Name, atts));
            }

            // Nothing was opened for write, so the commit only ends the transaction.
            t.Commit();
            return items;
        }
    }

    /// <summary>Mọi block reference (và dynamic block) trong không gian hiện hành.</summary>
    public static List<ObjectId> AllInCurrentSpace(Database db)
    {
        var result = new List<ObjectId>();

        using (var t = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)t.GetObject(db.CurrentSpaceId, OpenMode.ForRead);
            var brClass = RXObject.GetClass(typeof(BlockReference));

            foreach (ObjectId id in space)
            {
                // BlockReference cũng bao gồm dynamic block (vẫn là BlockReference trong API).
                if (id.ObjectClass.IsDerivedFrom(brClass))
                    result.Add(id);
            }

            t.Commit();
            return result;
        }
    }

    /// <summary>
    /// Vẽ Table vào bản vẽ ở lớp <c>KC-KHUNG_TEN</c>, gắn thẻ <c>CC_VATTU</c>
    /// rồi gọi <c>GenerateLayout</c>. Chữ dùng kiểu chữ chung để giữ cỡ đều.
    /// <paramref name="title"/> (vd. "BẢNG THỐNG KÊ VẬT TƯ") viết ngay trên dòng
    /// tiêu đề, cỡ lớn hơn, gộp kín các cột.
    /// </summary>
    public static ObjectId InsertTable(Database db, Point3d at, string? title, IReadOnlyList<string[]> rows, double h)
    {
        var headers = BlockCount.Header;
        int cols = headers.Length;

        using var t = db.TransactionManager.StartTransaction();
        var util = new UtilDraw(db, t);
        var style = DrawHelper.EnsureTextStyle(db, t);

        var table = new Table
        {
            Position = at,
            TableStyle = db.Tablestyle,
        };

        // Gán chuỗi + phông chữ đều ở mọi ô tiêu đề/dữ liệu.
        void Set(int r, int c, string text, double th, CellAlignment a)
        {
            table.Cells[r, c].TextStyleId = style;
            table.Cells[r, c].TextHeight = th;
            table.Cells[r, c].TextString = text;
            table.Cells[r, c].Alignment = a;
        }

        // Có tiêu đề thì viết vào hàng 0 (gộp kín), sau đó là hàng tên cột
        // rồi tới các hàng dữ liệu.
        bool hasTitle = !string.IsNullOrWhiteSpace(title);
        int tbar = hasTitle ? 1 : 0;
        // Example: 3 data rows with a title give 5 table rows: title in row 0, headers in row 1,
        // and data in rows 2 to 4.
        table.SetSize(rows.Count + tbar + 1, cols);

        // Chiều cao mọi hàng.
        for (int r = 0; r < table.Rows.Count; r++)
            table.Rows[r].Height = h * 2;

        // Chiều rộng cột theo chữ dài nhất trong cột (tên cột hoặc dữ liệu),
        // không nhỏ hơn mức tối thiểu của từng cột.
        var minW = new[] { 5.0, 30.0, 8.0, 10.0, 16.0 };
        for (int c = 0; c < cols; c++)
        {
            int basis = Math.Max(headers[c].Length,
                rows.Count == 0 ? 0 : rows.Max(x => c < x.Length ? x[c].Length : 0));
            // Example with h = 2.5 for column 1: the floor is 30 × 0.6 = 18. A longest text of 25
            // characters gives 2.5 × (0.75 × 25 + 2) = 51.875, and one of 10 characters falls back
            // to 18, giving 38.75.
            table.Columns[c].Width = h * (0.75 * Math.Max(minW[c] * 0.6, basis) + 2);
        }

        if (hasTitle)
        {
            table.MergeCells(CellRange.Create(table, 0, 0, 0, cols - 1));
            // The title is drawn 1.25 times the body height; the merge over all columns happens
            // first so the text fills the whole bar.
            Set(0, 0, title!.Trim(), h * 1.25, CellAlignment.MiddleCenter);
        }

        for (int c = 0; c < cols; c++)
            Set(tbar, c, headers[c], h, CellAlignment.MiddleCenter);

        var rowAlign = new[]
        {
            CellAlignment.MiddleCenter,
            CellAlignment.MiddleLeft,
            CellAlignment.MiddleCenter,
            CellAlignment.MiddleRight,
            CellAlignment.MiddleLeft,
        };

        for (int r = 0; r < rows.Count; r++)
            for (int c = 0; c < cols; c++)
            {
                // A row with fewer entries than the headers gets empty trailing cells, and empty
                // cells get no padding.
                string text = c < rows[r].Length ? rows[r][c] : "";

                // Cột căn trái: đệm trái để chữ không sát lề trái.
                if (text.Length > 0 && rowAlign[c] == CellAlignment.MiddleLeft)
                    text = "\u00A0" + text;
                // Cột căn phải: đệm phải để chữ không sát lề phải.
                if (text.Length > 0 && rowAlign[c] == CellAlignment.MiddleRight)
                    text += "\u00A0";

                // Data starts one row below the header row, which is row 0 or 1 depending on tbar.
                Set(tbar + 1 + r, c, text, h, rowAlign[c]);
            }

        util.Add(table, TableLayer, Tag);

        // The layout is generated only after the table is added and every cell is filled.
        table.GenerateLayout();
        t.Commit();

        return table.ObjectId;
    }

    public static void WriteExcel(string path, string? title, string? source, IReadOnlyList<string[]> rows)
    {
        using var wb = new XLWorkbook();
        var ws = wb.AddWorksheet("Vật tư");
        var headers = BlockCount.Header;
        // r tracks the next free sheet row. With a title the layout is title 1, source 2, headers
        // 3, and data from 4.
        int r = 1;

        // Dòng tiêu đề (cùng chữ hiển thị trên Table), gộp kín các cột.
        if (!string.IsNullOrWhiteSpace(title))
        {
            ws.Cell(r, 1).Value = title.Trim();
            var tr = ws.Range(r, 1, r, headers.Length);
            tr.Merge();
            tr.Style.Font.Bold = true;
            tr.Style.Font.FontSize = 13;
            tr.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            r++;
        }

        // Cách xác định vật tư.
        ws.Cell(r, 1).Value = source;
        ws.Cell(r, 1).Style.Font.Italic = true;
        r++;

        int headerRow = r;
        for (int c = 0; c < headers.Length; c++)
            ws.Cell(r, c + 1).Value = headers[c];

        var headerRange = ws.Range(r, 1, r, headers.Length);
        headerRange.Style.Font.Bold = true;
        headerRange.Style.Fill.BackgroundColor = XLColor.FromHtml("#DDE6F0");
        headerRange.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        r++;
        foreach (var row in rows)
        {
            // Cột 1 (TH) và cột 4 (Số lượng) là số → ghi dạng số cho Excel.
            for (int c = 0; c < headers.Length && c < row.Length; c++)
            {
                // Only whole numbers that int.TryParse accepts become numeric cells; a value such
                // as "2.5" stays text.
                if ((c == 0 || c == 3) && int.TryParse(row[c], out int n))
                    ws.Cell(r, c + 1).Value = n;
                else
                    ws.Cell(r, c + 1).Value = row[c];
            }

            r++;
        }

        // Kẻ khung quanh toàn bộ bảng (tiêu đề + dữ liệu).
        var region = ws.Range(headerRow, 1, Math.Max(headerRow, r - 1), headers.Length);
        region.Style.Border.InsideBorder = XLBorderStyleValues.Thin;
        region.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;

        // Widths are fitted from the header and data rows only, so the merged title and the long
        // source line in column 1 do not widen columns.
        ws.Columns(1, headers.Length).AdjustToContents(headerRow, Math.Max(headerRow, r - 1));

        // Cột 1 (TH) của các hàng dữ liệu căn giữa.
        ws.Range(headerRow + 1, 1, Math.Max(headerRow, r - 1), 1).Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;

        // Giới hạn chiều rộng cột tối đa 60.
        foreach (var col in ws.Columns(1, headers.Length))
            if (col.Width > 60)
                col.Width = 60;

        TableExcelService.Save(wb, path, true);
    }
}
