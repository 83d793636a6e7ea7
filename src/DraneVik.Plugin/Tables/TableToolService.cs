/*
 * Handles existing drawing tables: recalculating the formulas stored with a table, editing one
 * cell's formula, and building a new table from a captured line-and-text grid. Recalc and
 * SetFormula use the caller's transaction and an already-opened Table. Both read the stored
 * formula set, or build a default one from the table's link preset, and store it back through
 * TableBuilder.WriteFormulas. Capture reads the picked entities in its own transaction and hands
 * segments, text centres and a size-based tolerance to GridDetect. Insert checks a captured
 * GridTemplate with GridDetect.Validate, then draws it as a new table in the current space: header
 * rows come from the template, and data rows are blank or numbered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Utilities;
using DraneVik.Plugin.Features.Utilities.Logic;

namespace DraneVik.Plugin.Features.Tables
{
    /// <summary>Operations on an existing drawing table (the Bảng tool).</summary>
    internal static class TableToolService
    {
        /// <summary>Cell text with MText codes stripped (for display / re-evaluation).</summary>
        public static string CellPlain(Table t, int r, int c)
        {
            // A null TextString becomes "", and a cell that throws an AutoCAD runtime exception
            // also reads as "", so one unreadable cell does not abort a recalculation.
            try { return TableText.StripMText(t.Cells[r, c].TextString ?? ""); }
            catch (Autodesk.AutoCAD.Runtime.Exception) { return ""; }
        }

        /// <summary>
        /// Recalculate the table: cells whose text looks like a formula are added
        /// to the formula set, the set's formulas are evaluated and written back,
        /// the set is stored again, and the table layout is regenerated.
        /// </summary>
        public static RecalcResult Recalc(Transaction tr, Table t)
        {
            // With no stored set, DefaultSet takes the decimal and group marks from the table's
            // link preset, or from a fresh TablePreset when there is no link.
            var set = TableBuilder.ReadFormulas(tr, t) ?? DefaultSet(tr, t);
            int rows = t.Rows.Count, cols = t.Columns.Count;
            // Formula lookups read this snapshot of plain text, taken before anything is written,
            // rather than the live cells.
            var text = new string[rows, cols];
            int sealed_ = 0;

            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    text[r, c] = CellPlain(t, r, c);
                    // Every cell whose text looks like a formula is put in the set in normalized
                    // form. sealed_ counts each such cell found in this pass and is reported as
                    // NewFormulas.
                    if (TableFormula.LooksLikeFormula(text[r, c]))
                    {
                        set.Set(new TableFormulaEntry { Row = r, Col = c,
                            Formula = TableFormula.Normalize(text[r, c])!, Source = "tay" });
                        sealed_++;
                    }
                }
            }
            // Entries that fall outside the current size are dropped before evaluation, so they
            // are neither written nor stored again. For example, after a table shrinks to 4 rows,
            // an entry at Row 4 goes.
            set.Entries.RemoveAll(e => e.Row >= rows || e.Col >= cols);

            var errors = new List<string>();
            int computed = 0, notes = 0;
            // With an empty set, the table is never opened for write, nothing is stored, the
            // layout is not regenerated, and every count stays zero.
            if (set.Entries.Count > 0)
            {
                if (!t.IsWriteEnabled) t.UpgradeOpen();
                foreach (var r in TableFormula.EvaluateAll(set, CellValue, NoteIndex))
                {
                    // A #NOTE result leaves the cell text untouched and is only counted.
                    if (r.Error == "#NOTE")
                    {
                        notes++; // keep the #NOTE the sheet shows
                        continue;
                    }
                    // Escape makes the result show as literal text. On an error, the cell still
                    // receives r.Text, and a message with the cell address and formula is
                    // collected.
                    t.Cells[r.Entry.Row, r.Entry.Col].TextString = CellText.Escape(r.Text);
                    if (r.Error != null) errors.Add($"{r.Entry.Address} {r.Entry.Formula}: {r.Error}");
                    else computed++;
                }
                TableBuilder.WriteFormulas(tr, t, set);
                t.GenerateLayout();
            }

            // Values are resolved from the snapshot. Out-of-range references throw #REF!, blank
            // text is Empty, text that parses with the set's Dec settings is a number, and
            // anything else is Text.
            TableFormula.CellValue CellValue(int r, int c)
            {
                if (r < 0 || c < 0 || r >= rows || c >= cols)
                    throw new TableFormula.FormulaException("#REF!", $"ô ngoài bảng ({rows} dòng × {cols} cột)");
                string s = text[r, c];
                if (s.Trim().Length == 0) return TableFormula.CellValue.Empty;
                return TableFormula.ParseNumber(s, set.Dec, out double v, out _)
                    ? TableFormula.CellValue.Of(v) : TableFormula.CellValue.Text;
            }
            // Returns the integer ParseNumber yields for the cell, or -1 when the cell is outside
            // the table or its text is not a number.
            int NoteIndex(int r, int c) =>
                (r < 0 || c < 0 || r >= rows || c >= cols ||
                 !TableFormula.ParseNumber(text[r, c], set.Dec, out _, out int n)) ? -1 : n;

            return new RecalcResult(t.ObjectId, computed, sealed_, errors, notes);
        }

        private static TableFormulaSet DefaultSet(Transaction tr, Table t)
        {
            var preset = TableBuilder.ReadLink(tr, t)?.Preset ?? new TablePreset();
            return new TableFormulaSet { DecimalMark = preset.DecimalChar.ToString(),
                                         GroupMark = preset.GroupChar.ToString() };
        }

        /// <summary>
        /// Put a formula (or the bare value) in one cell. Empty formula removes the
        /// cell from the set. Returns null on success, otherwise a value error.
        /// </summary>
        public static string? SetFormula(Transaction tr, Table t, string address, string? formula, int decimals)
        {
            // Only a single cell is accepted, so ranges such as A1:B2 are rejected. The parsed
            // indices are 1-based, so zero is refused and subtracting 1 gives the zero-based cell.
            if (!CellAddress.TryParseRange(address, out int r0, out int c0, out int r1, out int c1)
                || r0 != r1 || c0 != c1 || r0 == 0 || c0 == 0)
                return $"Địa chỉ ô \"{address}\" không đúng — ghi kiểu C9 (cột chữ, dòng số; dòng 1 = dòng đầu bảng).";
            int r = r0 - 1, c = c0 - 1;
            // The upper bound is checked separately, and the message names the last valid cell.
            if (r >= t.Rows.Count || c >= t.Columns.Count)
                return $"Bảng chỉ có {t.Rows.Count} dòng × {t.Columns.Count} cột (đến ô {CellAddress.ColumnLetters(t.Columns.Count)}{t.Rows.Count}).";

            var set = TableBuilder.ReadFormulas(tr, t) ?? DefaultSet(tr, t);
            // Normalize returns null for an empty formula, which removes any entry at that cell.
            string? norm = TableFormula.Normalize(formula);
            if (norm == null)
            {
                set.Remove(r, c);
            }
            else
            {
                // Validate the function names at set time so a typo errors here,
                // not on the next open.
                try { TableFormula.Evaluate(norm, (_, _) => TableFormula.CellValue.Of(1)); }
                catch (TableFormula.FormulaException e) when (e.Code is "#NAME?" or "#VALUE!")
                { return $"Công thức \"{norm}\" sai: {e.Message}."; }
                catch (TableFormula.FormulaException) { /* #DIV/0! etc. at sample values — fine */ }
                set.Set(new TableFormulaEntry { Row = r, Col = c, Formula = norm,
                                                Source = "tay", Decimals = decimals });
            }
            // The set is stored even after a removal. The cell's text is not changed here; the
            // result shows on the next Recalc.
            TableBuilder.WriteFormulas(tr, t, set);
            return null;
        }

        /// <summary>
        /// Pick up an existing grid drawn as lines + text and turn it into a
        /// scalable template — the "giữ nguyên bảng đang sử dụng" tool. The layout
        /// detection lives in <see cref="GridDetect"/>.
        /// </summary>
        public static GridTemplate? Capture(Database db, IEnumerable<ObjectId> ids, out string reason)
        {
            // Each segment is stored as (x0, y0, x1, y1).
            var segs = new List<(double, double, double, double)>();
            var texts = new List<GridText>();
            double minX = double.MaxValue, maxX = double.MinValue, minY = double.MaxValue, maxY = double.MinValue;

            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // The third argument leaves erased objects unopened, and the fourth still
                    // opens entities on locked layers. Ids that are not entities are skipped.
                    if (tr.GetObject(id, OpenMode.ForRead, false, true) is not Entity e) continue;
                    switch (e)
                    {
                        case Line ln:
                            segs.Add((ln.StartPoint.X, ln.StartPoint.Y,
                                      ln.EndPoint.X, ln.EndPoint.Y));
                            break;
                        case Polyline pl:
                        {
                            // Its sides are the grid lines.
                            int n = pl.NumberOfVertices;
                            // A closed polyline gets n edges, the last wrapping from vertex n-1
                            // back to 0 through the modulo. For example, a closed rectangle with 4
                            // vertices gives 4 sides, while an open one gives 3. Each edge is
                            // taken as the straight line between its vertices.
                            int edges = pl.Closed ? n : n - 1;
                            for (int i = 0; i < edges; i++)
                            {
                                var p0 = pl.GetPoint2dAt(i);
                                var p1 = pl.GetPoint2dAt((i + 1) % n);
                                segs.Add((p0.X, p0.Y, p1.X, p1.Y));
                            }
                            break;
                        }
                        case DBText dt:
                            // Text without a centre is ignored.
                            if (UtilityCenter(dt) is (double x, double y))
                                texts.Add(new GridText(x, y, dt.TextString, dt.Height));
                            break;
                        case MText mt:
                            if (UtilityCenter(mt) is (double mx, double my))
                                texts.Add(new GridText(mx, my, mt.Text.Replace("\r\n", "\n"), mt.TextHeight));
                            break;
                    }
                }
                // The transaction only reads, so committing changes nothing in the drawing.
                tr.Commit();
            }

            foreach (var (ax, ay, bx, by) in segs)
            {
                minX = Math.Min(minX, Math.Min(ax, bx)); maxX = Math.Max(maxX, Math.Max(ax, bx));
                minY = Math.Min(minY, Math.Min(ay, by)); maxY = Math.Max(maxY, Math.Max(ay, by));
            }
            // The extent comes from segments only. The tolerance is 1e-4 of the larger side, with
            // a floor of 1e-6: a 500 × 200 grid gives 0.05, and no segments gives 1e-4.
            double scale = segs.Count == 0 ? 1 : Math.Max(maxX - minX, maxY - minY);
            return GridDetect.Detect(segs, texts, Math.Max(scale * 1e-4, 1e-6), out reason);
        }

        /// <summary>Center of an entity (null if it has none).</summary>
        private static (double x, double y)? UtilityCenter(Entity e) => UtilDraw.Center(e);

        /// <summary>Draw the template as an AutoCAD table; returns its ObjectId.</summary>
        public static ObjectId Insert(Database db, Point3d at, GridTemplate tp, int headerRows,
                                      int dataRows, double factor, bool numberFirstColumn, string layer)
        {
            // The template is checked before any database change, and a problem is raised as a
            // UserException carrying its message.
            string? bad = GridDetect.Validate(tp, headerRows, dataRows, factor);
            if (bad != null) throw new UserException(bad);
            int totalRows = headerRows + dataRows;
            int cols = tp.Cols;

            using var tr = db.TransactionManager.StartTransaction();
            var ms = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);

            var table = new Table();
            table.SetDatabaseDefaults(db);
            table.TableStyle = TableBuilder.EnsureStyle(db, tr);
            table.Position = at;
            table.SetSize(totalRows, cols);
            // A blank layer name keeps the layer set by SetDatabaseDefaults. Otherwise the named
            // layer is ensured with colour 7.
            if (layer.Trim().Length > 0)
                table.LayerId = LayerService.EnsureStandard(db, tr, layer.Trim(), 7, LineWeight.ByLineWeightDefault);
            ObjectId id = ms.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);

            // Values use the drawing's text style, captions Arial; every row gets
            // the _DATA cell style.
            var valueStyle = DrawHelper.EnsureTextStyle(db, tr);
            var captionStyle = TableBuilder.EnsureTextStyle(db, tr, "Arial", true);
            double textH = tp.TextHeight * factor;
            double margin = textH * 0.3;

            for (int r = 0; r < totalRows; r++)
            {
                try { table.Rows[r].Style = "_DATA"; }
                catch (Autodesk.AutoCAD.Runtime.Exception e) { Log.Info($"Mẫu bảng: không đặt được kiểu ô _DATA dòng {r + 1}: {e.Message}"); }

                // Header rows take their captured heights. Data rows take DataRowHeight, or the
                // last captured row height when that is not positive. Every row is at least the
                // text plus both margins: TextHeight 2.5 with factor 2 gives textH 5, margin 1.5,
                // and a minimum of 8.
                double h = r < headerRows ? tp.RowHeights[r]
                         : tp.DataRowHeight > 0 ? tp.DataRowHeight : tp.RowHeights[tp.RowHeights.Count - 1];
                table.Rows[r].Height = Math.Max(h * factor, textH + 2 * margin);
            }
            for (int c = 0; c < cols; c++)
                table.Columns[c].Width = tp.ColumnWidths[c] * factor;

            for (int r = 0; r < totalRows; r++)
            for (int c = 0; c < cols; c++)
            {
                var cell = table.Cells[r, c];
                cell.TextHeight = textH;
                cell.TextStyleId = r < headerRows ? captionStyle : valueStyle;
                // Header cells copy the template text. Data cells are empty, except that the first
                // column is numbered 1, 2, … when numberFirstColumn is set.
                string text = r < headerRows ? tp.Texts[r][c]
                    : (numberFirstColumn && c == 0 ? (r - headerRows + 1).ToString(CultureInfo.InvariantCulture) : "");
                cell.TextString = CellText.Escape(text);   // literal even if text looks like a formula
                cell.Alignment = r < headerRows || (numberFirstColumn && c == 0)
                    ? CellAlignment.MiddleCenter : CellAlignment.MiddleLeft;
                // Per-cell borders on all four sides, so no edge is left to the style.
                var b = cell.Borders;
                b.Left.IsVisible = b.Right.IsVisible = b.Top.IsVisible = b.Bottom.IsVisible = true;
                b.Top.Margin = b.Bottom.Margin = b.Left.Margin = b.Right.Margin = margin;
            }

            // Only merges ending inside the header rows are applied, because data rows are
            // generated rather than captured.
            foreach (var m in tp.Merges)
                if (m.Row1 < headerRows) // only merges within the header rows
                    table.MergeCells(CellRange.Create(table, m.Row0, m.Col0, m.Row1, m.Col1));

            // A failure to set the table-wide margins is logged rather than thrown, and the
            // per-cell margins set above stay in place.
            try { table.HorizontalCellMargin = margin; table.VerticalCellMargin = margin; }
            catch (Autodesk.AutoCAD.Runtime.Exception e) { Log.Info($"Mẫu bảng: không đặt được lề bảng ({e.Message})."); }
            table.GenerateLayout();
            table.RecomputeTableBlock(true);
            tr.Commit();
            return id;
        }

        /// <summary>
        /// Computed counts cells written without error, NewFormulas counts formula-looking cells
        /// found in the scan, and Notes counts #NOTE results left untouched.
        /// </summary>
        public sealed record RecalcResult(
            ObjectId Id, int Computed, int NewFormulas, List<string> Errors, int Notes);
    }
}
