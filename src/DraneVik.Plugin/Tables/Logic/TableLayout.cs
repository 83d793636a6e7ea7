/*
 * Turns a source table and a preset into a ready-to-draw layout. Build first fills every cell's
 * text, alignment, bold and fill, copies the merge list and sets one shared row height. Only then
 * does it size the columns, because AutoWidths reads those laid-out cells, so bold text measures
 * wider. Column widths come from the spreadsheet only when the preset asks for it and there is
 * exactly one width per column; otherwise they are measured from the text.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// Hiển thị 1 ô (text) + căn lề sau khi resolve.
public sealed record LaidCell(string Text, HAlign Align, bool Bold, bool Fill)
{
    /// <summary>
    /// Shared empty cell used for positions hidden under a merge; its empty text makes AutoWidths
    /// skip it.
    /// </summary>
    public static readonly LaidCell Blank = new("", HAlign.Left, false, false);
}

/// Kết quả bố cục bảng: ô, chiều cao dòng, chiều rộng cột.
public sealed class TableLayoutResult
{
    /// <summary>
    /// Build fills this array from the computed widths; its length always equals Cols.
    /// </summary>
    public double[] ColumnMm { get; }
    /// <summary>
    /// One height applies to every row.
    /// </summary>
    public double RowMm { get; set; }
    public List<MergeRange> Merges { get; } = new();
    public LaidCell[,] Cells { get; }
    public int Rows { get; }
    public int Cols { get; }
    /// <summary>
    /// Recomputed on every access, so it reflects any later edits to ColumnMm.
    /// </summary>
    public double WidthMm => ColumnMm.Sum();

    public TableLayoutResult(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
        // Entries stay null until Build writes every position.
        Cells = new LaidCell[rows, cols];
        ColumnMm = new double[cols];
    }
}

/// Bố cục bảng: đọc ô → thuộc tính hiển thị + chiều rộng cột.
public static class TableLayout
{
    /// <summary>Hệ số đệm cho rộng văn bản ước lượng.</summary>
    public const double WidthSafety = 1.12;

    /// Dựng bố cục từ bảng nguồn theo preset.
    public static TableLayoutResult Build(SourceTable src, TablePreset p)
    {
        var t = new TableLayoutResult(src.Rows, src.Cols);
        // AutoWidths finds horizontal spans through this copied merge list.
        t.Merges.AddRange(src.Merges);
        // ── thuộc tính ô ──
        for (int r = 0; r < src.Rows; r++)
            for (int c = 0; c < src.Cols; c++)
            {
                // Covered cells get no text, so they neither draw text nor widen a column.
                if (src.IsCovered(r, c)) { t.Cells[r, c] = LaidCell.Blank; continue; }
                var cell = src[r, c];
                bool head = r < p.HeaderRows;
                string text = DisplayText(cell, p.DecimalChar, p.GroupChar);
                // Alignment precedence is an explicit spreadsheet alignment (when KeepExcelStyle
                // is set), then centred for header rows, then a default by cell kind; for example,
                // a General-aligned number in row 0 with HeaderRows 1 is centred, not
                // right-aligned.
                HAlign align = p.KeepExcelStyle && cell.Align != HAlign.General ? cell.Align
                            : head ? HAlign.Center : DefaultAlign(cell.Kind);
                // A cell is bold if it is in the header and HeaderBold is set, or if it was bold
                // in the spreadsheet and KeepExcelStyle is set.
                bool bold = (head && p.HeaderBold) || (p.KeepExcelStyle && cell.Bold);
                // Fill is set only for header rows, and only when HeaderFill is above zero.
                t.Cells[r, c] = new LaidCell(text, align, bold, head && p.HeaderFill > 0);
            }

        // ── chiều cao dòng ──
        t.RowMm = Math.Max(p.MinRowMm, p.TextMm + 2 * p.MarginMm);

        // ── chiều rộng cột ──
        double[] w;
        // If the preset asks for spreadsheet widths but their count doesn't match Cols, the code
        // falls back to auto sizing.
        if (p.Widths == WidthMode.Excel && src.ExcelWidths is { } ew && ew.Length == src.Cols)
            w = ew.Select(x => ExcelWidthMm(x, p.TextMm)).ToArray();
        else
            w = AutoWidths(t, p.TextMm, p.MarginMm, p.MaxColumnMm);
        // Copies into the result's preallocated array instead of replacing it.
        Array.Copy(w, t.ColumnMm, src.Cols);
        return t;
    }

    /// <summary>Chuỗi hiển thị của một ô (theo kind).</summary>
    public static string DisplayText(SourceCell cell, char dec, char group) => cell.Kind switch
    {
        CellKind.Empty => "",
        CellKind.Number => XlNumberFormat.Format(cell.Number, cell.Format, dec, group),
        CellKind.Date => cell.Text.Length > 0 && string.IsNullOrEmpty(cell.Format)
            ? cell.Text
            : XlNumberFormat.Format(cell.Number,
                string.IsNullOrWhiteSpace(cell.Format) || !XlNumberFormat.IsDate(cell.Format)
                    ? XlNumberFormat.DefaultDateFormat(cell.Number) : cell.Format, dec, group),
        _ => cell.Text,
    };

    /// <summary>Căn lề mặc định theo loại ô.</summary>
    public static HAlign DefaultAlign(CellKind kind) => kind switch
    {
        CellKind.Number or CellKind.Date => HAlign.Right,
        CellKind.Boolean or CellKind.Error => HAlign.Center,
        _ => HAlign.Left,
    };

    /// <summary>
    /// Rộng cột Excel (ký tự) → mm bản vẽ: <c>truncate(cột × 7 + 5)</c> điểm ảnh ở
    /// 96 dpi đổi ngược về mm, rồi scale theo tỉ lệ chữ thật/2.5.
    /// </summary>
    public static double ExcelWidthMm(double excelWidth, double textMm)
    {
        // Widths that are zero, negative or NaN fall back to 8.43.
        double width = excelWidth > 0 && !double.IsNaN(excelWidth) ? excelWidth : 8.43;
        double pixels = Math.Truncate(width * 7 + 5);
        // For example, width 10 gives truncate(75) = 75 px, which is 75 × 25.4 / 96 ≈ 19.84 mm at
        // 2.5 mm text and ≈ 39.69 mm at 5 mm text.
        return pixels * 25.4 / 96 * textMm / 2.5;
    }

    /// <summary>
    /// Tự tính rộng cột theo nội dung: tối thiểu 2 × cao chữ + 2 lề; ô đơn đo theo
    /// ước lượng rộng chữ (nhân <see cref="WidthSafety"/>), không vượt <c>maxMm</c>;
    /// ô merge ngang chia đều phần thiếu cho các cột (tối đa <c>maxMm</c> × số cột).
    /// </summary>
    public static double[] AutoWidths(TableLayoutResult t, double textMm, double marginMm,
                                      double maxMm)
    {
        // Floor for every column; with 2.5 mm text and a 1 mm margin it is 7 mm.
        double minMm = 2 * textMm + 2 * marginMm;
        // The cap never drops below the floor, so a MaxColumnMm of 5 with a 7 mm floor still
        // yields 7 mm.
        double capMm = Math.Max(minMm, maxMm);
        var width = Enumerable.Repeat(minMm, t.Cols).ToArray();
        // merge index
        var mergeAt = new Dictionary<(int, int), MergeRange>();
        // Keyed by the top-left cell; if two merges share an anchor, the later one wins.
        foreach (var m in t.Merges) mergeAt[(m.Row, m.Col)] = m;

        // ô đơn
        for (int r = 0; r < t.Rows; r++)
            for (int c = 0; c < t.Cols; c++)
            {
                var lc = t.Cells[r, c];
                // Skips empty cells, including the blank cells under merges.
                if (lc.Text.Length == 0) continue;
                // Anchors spanning several columns wait for the merge pass; vertical-only merges
                // (ColSpan 1) are measured here like single cells.
                if (mergeAt.TryGetValue((r, c), out var m) && m.ColSpan > 1) continue;
                // For example, "12,5" at 2.5 mm is (0.78 + 0.78 + 0.31 + 0.78) × 2.5 = 6.625, then
                // × 1.12 ≈ 7.42, then + 2 = 9.42 mm.
                double need = TextMeasure.Width(lc.Text, textMm, lc.Bold) * WidthSafety
                              + 2 * marginMm;
                // Widths only grow, and each cell's contribution is capped at capMm.
                width[c] = Math.Max(width[c], Math.Min(capMm, need));
            }
        // merge ngang
        foreach (var m in t.Merges.Where(m => m.ColSpan > 1).OrderBy(m => m.ColSpan))
        {
            // Narrow spans are handled first, so wider merges see the columns they have already
            // widened.
            var lc = t.Cells[m.Row, m.Col];
            if (lc.Text.Length == 0) continue;
            // Merged text is not multiplied by WidthSafety, and its cap grows with the span.
            double need = Math.Min(capMm * m.ColSpan,
                                   TextMeasure.Width(lc.Text, textMm, lc.Bold) + 2 * marginMm);
            double cur = 0;
            for (int c = m.Col; c <= m.LastCol; c++) cur += width[c];
            // A merge that already fits leaves its columns unchanged.
            if (need <= cur) continue;
            // The shortfall is split evenly; for example, a need of 30 mm over two columns
            // totalling 20 mm adds 5 mm to each.
            double add = (need - cur) / m.ColSpan;
            for (int c = m.Col; c <= m.LastCol; c++) width[c] += add;
        }
        return width;
    }
}
