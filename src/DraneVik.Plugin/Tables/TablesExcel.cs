/*
 * Reads one worksheet block from an .xlsx workbook into a SourceTable, keeping cell values, bold,
 * horizontal alignment, number formats, merges and column widths. Both Sheets and Read go through
 * Open, which turns file and format failures into UserException. Read first settles the block
 * bounds, then reads each cell through FormulaOf and ReadCell, and records every formula shifted
 * to the block origin. Formula cells with no cached result then go to ComputeMissing, which
 * evaluates them against the block alone. Merges are clipped and widths copied last, once all cell
 * values are final.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Tables.Logic;
using ClosedXML.Excel;

namespace DraneVik.Plugin.Features.Tables
{
    /// <summary>
    /// Read an .xlsx into the standalone table model. ClosedXML, never needs Office.
    ///
    /// A formula cell gives both its formula and its cached result; the cached result is read
    /// first, and only when the cell has no cache is the value computed (TableFormula). A formula
    /// cell with no cache and nothing to compute with yields an error cell, never the formula text.
    ///
    /// Merged ranges ride along as merge regions, clipped to the block that was read.
    /// </summary>
    public static class TablesExcel
    {
        /// <summary>Largest block we'll take on a row/column axis; refusing beats hanging.</summary>
        public const int MaxRows = 5_000;
        public const int MaxCols = 200;

        /// <summary>Names and used ranges, for the dialog's sheet picker.</summary>
        public static List<(string Name, string UsedRange)> Sheets(string path)
        {
            using var wb = Open(path);
            // A sheet with no used cells gets an empty string for its range instead of null.
            return wb.Worksheets.Select(ws => (ws.Name, ws.RangeUsed()?.RangeAddress.ToString() ?? "")).ToList();
        }

        /// <summary>
        /// Read one sheet. <paramref name="range"/> = an A1 range string;
        /// null/blank = the used range. Returns the table and the sheet + the address actually read.
        /// </summary>
        public static (SourceTable Table, string SheetName, string Range) Read(string path, string sheet, string range)
        {
            // The workbook is disposed on return, so everything in the result is copied out of it
            // first.
            using var wb = Open(path);
            // Names are compared trimmed and case-insensitively, and the first match wins; a blank
            // name leaves ws null so the default below applies.
            var ws = string.IsNullOrWhiteSpace(sheet) ? null
                : wb.Worksheets.FirstOrDefault(w => string.Equals(w.Name.Trim(), sheet.Trim(),
                    StringComparison.OrdinalIgnoreCase));
            if (ws == null && !string.IsNullOrWhiteSpace(sheet))
            {
                throw new UserException($"Tệp Excel không có sheet \"{sheet}\".");
            }
            // A blank sheet name picks the first worksheet, and a workbook with no worksheets is
            // rejected.
            ws ??= wb.Worksheets.FirstOrDefault()
                   ?? throw new UserException("Tệp Excel không có sheet nào.");

            // Merges are captured as 1-based (first row, first column, last row, last column)
            // tuples before the bounds are settled, because the used-range path grows the block
            // from them.
            var merges = ws.MergedRanges
                .Select(m => (m.RangeAddress.FirstAddress.RowNumber, m.RangeAddress.FirstAddress.ColumnNumber,
                              m.RangeAddress.LastAddress.RowNumber, m.RangeAddress.LastAddress.ColumnNumber))
                .ToList();
            // This is null for a sheet with no used cells; only the paths that rely on the used
            // range fail on that.
            IXLRange? used = ws.RangeUsed();

            // 1-based rows/cols inclusive; a 0 start from the parser means "take it from the used range".
            int r0, c0, r1, c1;
            if (string.IsNullOrWhiteSpace(range))
            {
                if (used == null) throw new UserException($"Sheet \"{ws.Name}\" trống.");
                r0 = used.RangeAddress.FirstAddress.RowNumber;
                c0 = used.RangeAddress.FirstAddress.ColumnNumber;
                r1 = used.RangeAddress.LastAddress.RowNumber;
                c1 = used.RangeAddress.LastAddress.ColumnNumber;
                // A merge that overlaps the block but sticks out of it grows the block until
                // every overlapping merge lies wholly inside.
                bool grew = true;
                // Repeats until a full pass changes nothing, because growing the block for one
                // merge can make it overlap another merge that the earlier pass skipped. Example:
                // used range A2:D10 and merge A1:B2 (rows 1–2, columns 1–2) overlap and stick out
                // above, so r0 becomes 1 and another pass runs.
                while (grew)
                {
                    grew = false;
                    foreach (var (mr0, mc0, mr1, mc1) in merges)
                    {
                        // Merges wholly outside the block are skipped and do not grow it.
                        if (mr0 > r1 || mr1 < r0 || mc0 > c1 || mc1 < c0)
                        {
                            continue;
                        }
                        // True when an overlapping merge reaches past any edge of the block.
                        if (mr0 < r0 || mc0 < c0 || mr1 > r1 || mc1 > c1)
                        {
                            r0 = Math.Min(r0, mr0); c0 = Math.Min(c0, mc0);
                            r1 = Math.Max(r1, mr1); c1 = Math.Max(c1, mc1);
                            grew = true;
                        }
                    }
                }
            }
            else
            {
                if (!CellAddress.TryParseRange(range, out r0, out c0, out r1, out c1))
                {
                    throw new UserException(
                        $"Vùng \"{range}\" không đúng dạng — ghi kiểu A1:F30 (hoặc để trống = vùng đã dùng).");
                }
                // Only the start values are tested, and the used range then supplies both ends of
                // the open axis, replacing whatever the parser returned for r1 or c1.
                if (r0 == 0 || c0 == 0)                             // partially-open (A5:)
                {
                    if (used == null) throw new UserException($"Sheet \"{ws.Name}\" trống.");
                    // Anchor the open axis to the used range.
                    if (r0 == 0) { r0 = used.RangeAddress.FirstAddress.RowNumber; r1 = used.RangeAddress.LastAddress.RowNumber; }
                    if (c0 == 0) { c0 = used.RangeAddress.FirstAddress.ColumnNumber; c1 = used.RangeAddress.LastAddress.ColumnNumber; }
                }
            }
            // Bounds are inclusive, so A1:F30 gives 30 rows and 6 columns.
            int rows = r1 - r0 + 1, cols = c1 - c0 + 1;
            // The check runs before any cell is read, so an oversized block is refused without
            // scanning it; 5,000 rows by 200 columns is the largest accepted.
            if (rows > MaxRows || cols > MaxCols)
            {
                throw new UserException(
                    $"Vùng {CellAddress.Format(r0, c0, r1, c1)} quá lớn ({rows:N0} dòng × {cols} cột; " +
                    $"tối đa {MaxRows:N0} × {MaxCols}) — ghi vùng cụ thể, vd A1:F30.");
            }

            var table = new SourceTable(rows, cols);
            // Collects formula cells that had no cached result, together with their placeholder
            // cell, so that ComputeMissing can reuse its format, bold and alignment.
            var pending = new List<(int Row, int Col, SourceCell Cell)>();
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    // r and c are 0-based block offsets, added to the 1-based block origin to get
                    // the sheet address.
                    var cx = ws.Cell(r0 + r, c0 + c);
                    string? formula = FormulaOf(cx);
                    // The formula is looked up first because it decides whether ReadCell takes the
                    // cached result or the plain value.
                    table[r, c] = ReadCell(cx, hasFormula: formula != null, out bool noCache);
                    if (formula != null)
                    {
                        // Uncached cells join pending. Every formula cell, cached or not, also
                        // gets an entry: its Format is the cell format only for numeric results or
                        // uncached cells, and its Formula is empty when Shift returns null.
                        if (noCache) pending.Add((r, c, table[r, c]));
                        // The formula text is recorded shifted to the block's origin.
                        table.Formulas.Add(new TableFormulaEntry
                        {
                            Row = r, Col = c, Original = formula,
                            Formula = TableFormula.Shift(formula, r0, c0, rows, cols) ?? "",
                            Source = "excel",
                            Format = table[r, c].Kind == CellKind.Number || noCache ? table[r, c].Format ?? "" : ""
                        });
                    }
                }
            }

            // Compute the formula cells the workbook left without a cached result.
            if (pending.Count > 0)
            {
                // This runs only after the whole block is read, because an uncached formula may
                // refer to cells later in the block.
                ComputeMissing(table, pending);
            }

            // Merged ranges, clipped to the extraction.
            foreach (var m in merges)
            {
                // Clip takes the block origin and size; when it returns no value, the merge is
                // dropped.
                var m2 = MergeRange.Clip(m.Item1, m.Item2, m.Item3, m.Item4,
                                         r0, c0, rows, cols);
                if (m2.HasValue) table.AddMerge(m2.Value);
            }

            // Excel's own column widths for the columns actually read.
            table.ExcelWidths = Enumerable.Range(c0, cols)
                                          .Select(c => ws.Column(c).Width)
                                          .ToArray();
            // The returned address is the block actually read, which differs from the request when
            // an open axis was filled in or the used range grew for merges.
            return (table, ws.Name, CellAddress.Format(r0, c0, r1, c1));
        }

        /// <summary>
        /// The cell's formula in "=A1+B2" shape, or null when it has none or the getter fails.
        /// </summary>
        private static string? FormulaOf(IXLCell cell)
        {
            // Any of the caught exception types from the formula getters makes the cell count as
            // having no formula.
            try
            {
                if (!cell.HasFormula) return null;
                string t = cell.FormulaA1 ?? "";
                if (t.Length == 0) return null;
                // Text without a leading equals sign gets one, so "SUM(A1:A3)" is returned as
                // "=SUM(A1:A3)".
                return t.StartsWith("=", StringComparison.Ordinal) ? t : "=" + t;
            }
            catch (Exception ex) when (ex is InvalidOperationException or ArgumentException
                                       or NotSupportedException)
            {
                return null;
            }
        }

        /// <summary>
        /// Evaluate the formula targets the workbook left without a cache and make each of them
        /// the engine's answer or an error cell, with a log line for each that could not be computed.
        /// </summary>
        private static void ComputeMissing(SourceTable t,
            List<(int Row, int Col, SourceCell Cell)> pending)
        {
            // These are the positions of the uncached cells; only their entries, and of those only
            // the ones marked CanCompute, go to the evaluator.
            var keys = new HashSet<(int, int)>(pending.Select(p => (p.Row, p.Col)));
            var set = new TableFormulaSet
            {
                Entries = t.Formulas.Where(e => keys.Contains((e.Row, e.Col)) && e.CanCompute).ToList()
            };
            // Source values come straight off the extracted block; a reference outside it is #REF!.
            TableFormula.CellValue Read(int r, int c)
            {
                // Read takes 0-based block positions, so row -1 or row t.Rows falls outside the
                // block and raises #REF!.
                if (r < 0 || c < 0 || r >= t.Rows || c >= t.Cols)
                {
                    throw new TableFormula.FormulaException("#REF!", "ô ngoài vùng đọc");
                }
                var cell = t[r, c];
                // Numbers and dates feed in as numbers, and booleans as 1 or 0. Blanks, including
                // uncached placeholders not yet computed, feed in as empty, and text and error
                // cells as text.
                return cell.Kind switch
                {
                    CellKind.Number or CellKind.Date => TableFormula.CellValue.Of(cell.Number),
                    CellKind.Empty => TableFormula.CellValue.Empty,
                    CellKind.Bool => TableFormula.CellValue.Of(cell.Text == "TRUE" ? 1 : 0),
                    _ => TableFormula.CellValue.Text
                };
            }
            var results = new Dictionary<(int, int), FormulaResult>();
            // A later result for the same position overwrites an earlier one.
            foreach (var r in TableFormula.EvaluateAll(set, Read))
            {
                results[(r.Entry.Row, r.Entry.Col)] = r;
            }
            foreach (var (row, col, cell) in pending)
            {
                // Only a result that carries a value replaces the placeholder with a number,
                // keeping the placeholder's format, bold and alignment.
                if (results.TryGetValue((row, col), out var r) && r.Value.HasValue)
                {
                    t[row, col] = new SourceCell { Kind = CellKind.Number,
                        Number = r.Value.Value, Format = cell.Format,
                        Bold = cell.Bold, Align = cell.Align };
                }
                else
                {
                    // Not computable: an error cell, never the formula text, with a log line.
                    // #CYCLE renders as #VALUE!.
                    t[row, col] = new SourceCell { Kind = CellKind.Error,
                        Text = r?.Error is not null and not "#CYCLE" ? r.Error! : "#VALUE!",
                        Bold = cell.Bold, Align = cell.Align };
                    // A missing result or a result without error text also becomes #VALUE!. The
                    // logged position is block-relative, with 0-based indices turned 1-based: row
                    // 0, column 0 is written from ColumnLetters(1) and row 1, whatever the block
                    // origin.
                    Log.Info($"ZALDELIA_CC_EXCELBANG: ô công thức {CellAddress.ColumnLetters(col + 1)}{row + 1} " +
                             "(trong vùng) không có giá trị lưu sẵn và ZALDELIA không tính được.");
                }
            }
        }

        /// <summary>
        /// A cell's value: the cached result for a formula cell, the value otherwise.
        /// <paramref name="hasFormula"/> decides which is consulted; a formula cell with no cache
        /// comes back empty with <paramref name="noCache"/> set.
        /// </summary>
        private static SourceCell ReadCell(IXLCell cell, bool hasFormula, out bool noCache)
        {
            noCache = false;
            XLCellValue v;
            // A read failure yields a #VALUE! text cell and leaves noCache false, so a formula
            // cell that fails here is never queued for computing.
            try { v = hasFormula ? cell.CachedValue : cell.Value; }
            catch (Exception ex)
            {
                Log.Info($"ZALDELIA_CC_EXCELBANG: ô {cell.Address} không đọc được ({ex.Message})");
                return SourceCell.OfText("#VALUE!");
            }
            // A blank non-formula cell returns before the style is read, so its bold, alignment
            // and format are not kept.
            if (v.IsBlank && !hasFormula) return SourceCell.Empty;

            var style = cell.Style;
            bool bold = style.Font.Bold;
            var xlAlign = style.Alignment.Horizontal;
            // CenterContinuous folds into Center; every other value not listed, General included,
            // maps to HAlign.General.
            var align = xlAlign switch
            {
                XLAlignmentHorizontalValues.Right => HAlign.Right,
                XLAlignmentHorizontalValues.Center => HAlign.Center,
                XLAlignmentHorizontalValues.CenterContinuous => HAlign.Center,
                XLAlignmentHorizontalValues.Left => HAlign.Left,
                _ => HAlign.General
            };
            // The literal format string, else the built-in format for its id.
            string fmt = style.NumberFormat.Format ?? "";
            // An empty format string means the format is given only by its id, which
            // XlNumberFormat.Builtin turns into text.
            if (fmt.Length == 0) fmt = XlNumberFormat.Builtin(style.NumberFormat.NumberFormatId);

            // Only formula cells get here blank, because blank plain cells returned earlier.
            if (v.IsBlank)  // formula cell with no cache
            {
                noCache = true;     // the caller decides: compute it, or log the refusal
                return new SourceCell { Kind = CellKind.Empty, Format = fmt, Bold = bold, Align = align };
            }
            if (v.IsNumber) return new SourceCell { Kind = CellKind.Number, Number = v.GetNumber(),
                                                    Format = fmt, Bold = bold, Align = align };
            // Dates are stored as OLE Automation serial numbers, so they compute like numbers.
            if (v.IsDateTime) return new SourceCell { Kind = CellKind.Date,
                                                      Number = v.GetDateTime().ToOADate(), Format = fmt,
                                                      Bold = bold, Align = align };
            // Durations become fractional days, so 12 hours is stored as 0.5.
            if (v.IsTimeSpan) return new SourceCell { Kind = CellKind.Date,
                                                      Number = v.GetTimeSpan().TotalDays, Format = fmt,
                                                      Bold = bold, Align = align };
            // Booleans keep no number format, and ComputeMissing reads the "TRUE" text back as 1.
            if (v.IsBoolean) return new SourceCell { Kind = CellKind.Bool,
                                                      Text = v.GetBoolean() ? "TRUE" : "FALSE",
                                                      Bold = bold, Align = align };
            // Error values keep their text form in the invariant culture.
            if (v.IsError) return new SourceCell { Kind = CellKind.Error,
                                                   Text = v.ToString(CultureInfo.InvariantCulture),
                                                   Bold = bold, Align = align };

            // Line breaks are normalised, so "a\r\nb" and "a\rb" both become "a\nb".
            string s = v.GetText().Replace("\r\n", "\n").Replace('\r', '\n');
            // Empty text counts as an empty cell and drops the style.
            return s.Length == 0 ? SourceCell.Empty
                : new SourceCell { Kind = CellKind.Text, Text = s, Bold = bold, Align = align };
        }

        /// <summary>A missing, damaged or locked file is a UserException, not a stack.</summary>
        private static XLWorkbook Open(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                throw new UserException("Chưa chọn tệp Excel.");
            }
            if (!File.Exists(path))
            {
                throw new UserException("Không thấy tệp Excel: " + path);
            }
            // The test looks only at the extension, ignoring case, so a file named .xls is refused
            // before it is opened.
            if (Path.GetExtension(path).ToLowerInvariant() == ".xls")
            {
                throw new UserException("Tệp .xls (Excel 97-2003) chưa đọc được — mở bằng Excel và lưu lại dạng .xlsx.");
            }
            try
            {
                // The file is opened with share-read and its contents copied into a MemoryStream,
                // so the file itself is closed before the workbook is used.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                var ms = new MemoryStream();
                fs.CopyTo(ms);
                ms.Position = 0;
                // Any parse failure from ClosedXML is mapped to a readable message by the catch
                // blocks below.
                return new XLWorkbook(ms);
            }
            catch (IOException ex)
            {
                // This covers a file locked by another process as well as other read failures.
                throw new UserException("Không mở được tệp Excel (đang bị khóa?): " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                throw new UserException("Không có quyền đọc tệp Excel: " + ex.Message);
            }
            catch (InvalidDataException ex)
            {
                throw new UserException("Tệp không phải Excel .xlsx hợp lệ: " + ex.Message);
            }
            catch (Exception ex) when (ex is ArgumentException or NotSupportedException
                                          or FormatException or InvalidOperationException)
            {
                // Other failures to parse the workbook contents end here, with the library's
                // message attached.
                throw new UserException("Không đọc được tệp Excel: " + ex.Message);
            }
        }
    }
}
