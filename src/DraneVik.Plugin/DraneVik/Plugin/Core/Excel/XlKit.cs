/*
 * Applies shared ClosedXML styling to exported workbooks and narrows columns that are too wide
 * just before saving. HeaderRow writes one label per column starting at column 1 and formats that
 * span. Grid puts thin borders on a rectangular block. Save always runs FitWideColumns before
 * writing, so columns only ever shrink to suit the final content; none is widened. Build each
 * sheet fully before calling Save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Core.Excel
{
    /// <summary>Kiểu dáng dùng chung cho các sổ Excel xuất ra (ClosedXML).</summary>
    public static class XlKit
    {
        public const string HeaderFill = "#DDE6F0";

        /// <summary>Một dòng tiêu đề: đậm, nền xanh nhạt, căn giữa, wrap.</summary>
        public static void HeaderRow(this IXLWorksheet ws, int row, string[] h)
        {
            for (int c = 0; c < h.Length; c++) ws.Cell(row, c + 1).Value = h[c];
            var rg = ws.Range(row, 1, row, h.Length);
            rg.Style.Font.Bold = true;
            rg.Style.Fill.BackgroundColor = XLColor.FromHtml(HeaderFill);
            rg.Style.Alignment.Horizontal = XLAlignmentHorizontalValues.Center;
            rg.Style.Alignment.WrapText = true;
        }
        /// <summary>
        /// Both row bounds are inclusive and the block always starts at column 1, matching the
        /// layout HeaderRow writes.
        /// </summary>
        public static void Grid(this IXLWorksheet ws, int r0, int r1, int cols)
        {
            var rg = ws.Range(r0, 1, r1, cols);
            rg.Style.Border.InsideBorder = rg.Style.Border.OutsideBorder = XLBorderStyleValues.Thin;
        }
        /// <summary>
        /// Converts a 1-based column number to Excel letters, for example 28 gives "AB".
        /// </summary>
        public static string Col(int c) => XLHelper.GetColumnLetterFromNumber(c);

        /// <summary>Lưu sổ: co lại các cột quá rộng rồi ghi file.</summary>
        public static void Save(this XLWorkbook wb, string path)
        {
            FitWideColumns(wb);
            wb.SaveAs(path);
        }

        /// <summary>
        /// Cột rộng hơn 20 được co lại theo chuỗi dài nhất trong cột (giới hạn 8..60),
        /// chỉ khi độ rộng mới hẹp hơn hẳn độ rộng hiện tại.
        /// </summary>
        public static void FitWideColumns(XLWorkbook wb)
        {
            // The target width is longest * scale + pad, clamped to the range 8..60.
            const double minW = 8, maxW = 60, scale = 1.15, pad = 2;
            foreach (var ws in wb.Worksheets)
            {
                // Dòng chỉ có một ô có dữ liệu (thường là một chuỗi ghi chú cả dòng) không
                // tính vào độ rộng cột; nếu ô đó wrap thì giữ nguyên độ rộng cột.
                var sparseRows = new HashSet<int>();
                // A row counts as sparse when it has at most one non-empty cell, so empty rows and
                // single-note rows are both collected here.
                foreach (var r in ws.RowsUsed())
                    if (r.CellsUsed(c => !c.IsEmpty()).Count() <= 1) sparseRows.Add(r.RowNumber());
                foreach (var col in ws.ColumnsUsed())
                {
                    // Columns at width 20 or less are never touched.
                    if (col.Width <= 20) continue;
                    int longest = 0; bool mayWrap = false;
                    foreach (var c in col.CellsUsed(x => !x.IsEmpty()))
                    {
                        // A wrapped single-cell note marks the whole column as off-limits, because
                        // shrinking it would make the note taller.
                        if (sparseRows.Contains(c.Address.RowNumber) && !c.IsMerged() && c.Style.Alignment.WrapText) mayWrap = true;
                        if (sparseRows.Contains(c.Address.RowNumber) || c.IsMerged()) continue;
                        // Ô công thức: kết quả chưa được tính lại nên không đọc độ dài được —
                        // lấy ước lượng 12 ký tự.
                        int v = c.HasFormula ? 12
                                             : c.GetFormattedString().Split('\n').Max(l => l.Length);
                        if (v > longest) longest = v;
                    }
                    // longest stays 0 when every cell was sparse or merged, so there is nothing to
                    // measure.
                    if (longest == 0 || mayWrap) continue;
                    // With longest 30, ideal is 30*1.15+2 = 36.5, applied only if the current
                    // width exceeds 38.5; with longest 100, 117 clamps to 60.
                    double ideal = Math.Max(minW, Math.Min(maxW, longest * scale + pad));
                    if (col.Width > ideal + 2) col.Width = ideal;
                }
            }
        }
    }
}
