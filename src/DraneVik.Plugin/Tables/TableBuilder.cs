/*
 * Builds native drawing tables from a spreadsheet range and refreshes them in place. Insert
 * creates the table in one locked transaction and sizes it from the layout that TableLayout.Build
 * computes. It then hands the table to Apply, which is also the refresh path, so every formatting
 * rule lives in one method. The workbook link and the cell formulas are kept as text Xrecords
 * under two fixed keys in the table's extension dictionary, and the Write/Read pairs here are
 * their only writers and readers. Update reads the link back, finds the workbook, rereads the
 * range and reapplies it; LinkedTables lists the tables Update can act on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.OpenPit;
using DraneVik.Plugin.Features.Tables.Logic;

namespace DraneVik.Plugin.Features.Tables;

// Sinh bảng AutoCAD (DbTable có ô — không phải Block) từ vùng Excel.
public static class TableBuilder
{
    /// <summary>
    /// Key in the table style dictionary; EnsureStyle creates this style once and returns the
    /// existing one on every later call.
    /// </summary>
    public const string StyleName = "ZALDELIA";
    // Xrecord trong extension dictionary của bảng.
    public const string LinkKey = "ZALDELIA_EXCELBANG";
    /// <summary>
    /// Key of the formula Xrecord; WriteFormulas erases it when given an empty set, so ReadFormulas
    /// returns null both when no formulas were ever stored and after they were cleared.
    /// </summary>
    public const string FormulaKey = "ZALDELIA_CONGTHUC";

    /// <summary>Chèn bảng; trả ObjectId của bảng.</summary>
    public static ObjectId Insert(Document doc, Point3d at, SourceTable src, TablePreset p, TableLink? link)
    {
        var db = doc.Database;
        // Every write below happens inside this lock and transaction; if any step throws, Commit
        // is never reached and disposal aborts the whole insert.
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var space = (BlockTableRecord)tr.GetObject(db.CurrentSpaceId, OpenMode.ForWrite);
            var table = new Autodesk.AutoCAD.DatabaseServices.Table();
            table.SetDatabaseDefaults(db);                        // phải trước set kích thước/style
            table.TableStyle = EnsureStyle(db, tr);
            table.Position = at;
            // The layout is computed once; its Rows and Cols size the table here, so the resize
            // check inside Apply finds nothing to change on this path.
            var lay = TableLayout.Build(src, p);
            table.SetSize(lay.Rows, lay.Cols);
            // An empty layer name keeps the layer that SetDatabaseDefaults assigned.
            if (p.Layer.Length > 0) table.LayerId = LayerService.EnsureStandard(db, tr, p.Layer, 7);
            // The table must be in the database before WriteLink and WriteFormulas run, since an
            // extension dictionary can only be created on a database-resident object.
            space.AppendEntity(table);
            tr.AddNewlyCreatedDBObject(table, true);
            Apply(db, tr, table, lay, p);
            // With a null link nothing is stored, so Update later reports this table as having no
            // workbook source.
            if (link is not null) WriteLink(tr, table, link);
            // The decimal and group characters go in with the formulas so the refresh path can
            // reuse the same number marks.
            if (src.Formulas.Count > 0)      // bảng có công thức phải cập nhật được lại
                WriteFormulas(tr, table, new TableFormulaSet
                {
                    DecimalMark = p.DecimalChar.ToString(),
                    GroupMark = p.GroupChar.ToString(),
                    Entries = [.. src.Formulas],
                });
            tr.Commit();
            return table.ObjectId;
        }
    }

    /// <summary>Định dạng ô có trong lưới. Dùng khi sinh bảng và khi Cập nhật:
    /// ghi đè lên đối tượng cũ, không cần xoá/sinh lại bảng.</summary>
    public static void Apply(Database db, Transaction tr, Autodesk.AutoCAD.DatabaseServices.Table t, TableLayoutResult lay, TablePreset p)
    {
        // Kích thước tính theo mm × đơn vị bản vẽ trên mm (Preset.UnitsPerMm).
        var s = p.UnitsPerMm;
        // Every size is millimetres times UnitsPerMm; for example TextMm 2.5 with UnitsPerMm 100
        // gives a text height of 250 drawing units.
        var textH = p.TextMm * s;
        var rowH = lay.RowMm * s;
        var margin = p.MarginMm * s;
        // Both styles are resolved up front because each cell picks one of them by its Bold flag.
        var textStyle = EnsureTextStyle(db, tr, p.Font, false);
        var textStyleBold = EnsureTextStyle(db, tr, p.Font, true);

        // Gỡ gộp trước khi đổi kích thước lưới.
        if (t.Rows.Count > 0 && t.Columns.Count > 0)
            t.UnmergeCells(CellRange.Create(t, 0, 0, t.Rows.Count - 1, t.Columns.Count - 1));
        // The unmerge above runs first so that no old merged range spans a row or column the
        // resize removes; SetSize is skipped when the shape already matches.
        if (t.Rows.Count != lay.Rows || t.Columns.Count != lay.Cols)
            t.SetSize(lay.Rows, lay.Cols);

        // Màu ACI: 0 = ByBlock, 256 = ByLayer. Đường kẻ dùng cùng màu với bảng.
        var lineColor = Aci(p.LineColor);
        var textColor = Aci(p.TextColor);
        // The table colour is also the fallback: if per-border colouring fails below, the lines
        // stay in this colour.
        t.Color = lineColor;
        for (int i = 0; i < lay.Rows; i++)
        {
            // A row whose style cannot be set is logged and still gets its height, so one failure
            // does not stop the loop.
            try
            {
                t.Rows[i].Style = "_DATA";
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Log.Info($"Bảng Excel: không đặt được kiểu ô _DATA dòng {i + 1}: {e.Message}");
            }
            t.Rows[i].Height = rowH;
        }
        // ColumnMm must hold at least lay.Cols widths, indexed the same way as the table columns.
        for (int k = 0; k < lay.Cols; k++)
            t.Columns[k].Width = lay.ColumnMm[k] * s;

        for (int i = 0; i < lay.Rows; i++)
            for (int k = 0; k < lay.Cols; k++)
            {
                // Layout cells are indexed [row, column], matching the table grid one to one.
                var c = lay.Cells[i, k];
                var cell = t.Cells[i, k];
                cell.TextStyleId = c.Bold ? textStyleBold : textStyle;
                cell.TextHeight = textH;
                // Text goes through CellText.Escape rather than being assigned raw.
                cell.TextString = CellText.Escape(c.Text);
                // Every cell is vertically centred; only the horizontal part varies, and any value
                // other than Center or Right (Left included) gives MiddleLeft.
                cell.Alignment = c.Align switch
                {
                    HAlign.Center => CellAlignment.MiddleCenter,
                    HAlign.Right => CellAlignment.MiddleRight,
                    _ => CellAlignment.MiddleLeft,
                };
                cell.ContentColor = textColor;
                // Cells without Fill are explicitly set to no background, so a refresh clears
                // fills left behind by an earlier Apply.
                if (c.Fill) { cell.BackgroundColor = Aci(p.HeaderFill); cell.IsBackgroundColorNone = false; }
                else cell.IsBackgroundColorNone = true;

                // Lề 4 phía + bật đủ 4 viền của ô.
                cell.Borders.Left.Margin = margin; cell.Borders.Right.Margin = margin;
                cell.Borders.Top.Margin = margin; cell.Borders.Bottom.Margin = margin;
                // All four borders are turned on per cell here and again for the whole range
                // further down, where the inner horizontal and vertical lines are included.
                foreach (var b in new[] { cell.Borders.Top, cell.Borders.Bottom,
                                          cell.Borders.Left, cell.Borders.Right })
                    b.IsVisible = true;
            }

        // Màu đường kẻ cho mọi ô.
        try
        {
            // The range spans the full layout grid; if colouring it fails, the log records it and
            // the lines keep the table colour set earlier.
            var allBorders = CellRange.Create(t, 0, 0, lay.Rows - 1, lay.Cols - 1);
            foreach (var b in new[] { allBorders.Borders.Top, allBorders.Borders.Bottom,
                                      allBorders.Borders.Left, allBorders.Borders.Right,
                                      allBorders.Borders.Horizontal, allBorders.Borders.Vertical })
                b.Color = lineColor;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception e)
        {
            Log.Info($"Bảng Excel: không đặt được màu đường kẻ ({e.Message}) — đường kẻ theo màu bảng.");
        }
        try
        {
            // The table-level margins reuse the same per-cell margin value.
            t.HorizontalCellMargin = margin;
            t.VerticalCellMargin = margin;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception e)
        {
            Log.Info($"Bảng Excel: không đặt được lề bảng ({e.Message}).");
        }

        // Bật đường kẻ trên mọi ô.
        try
        {
            // Each of these range steps has its own try, so a failure in one still lets the next
            // run.
            var allVis = CellRange.Create(t, 0, 0, lay.Rows - 1, lay.Cols - 1);
            foreach (var b in new[] { allVis.Borders.Top, allVis.Borders.Bottom,
                                      allVis.Borders.Left, allVis.Borders.Right,
                                      allVis.Borders.Horizontal, allVis.Borders.Vertical })
                b.IsVisible = true;
        }
        catch (Autodesk.AutoCAD.Runtime.Exception e)
        {
            Log.Info($"Bảng Excel: không bật được đường kẻ ({e.Message}).");
        }

        // Gộp sau cùng rồi dựng lại bố cục.
        foreach (var m in lay.Merges)
            t.MergeCells(CellRange.Create(t, m.Row, m.Col, m.LastRow, m.LastCol));
        // Merging comes after all per-cell formatting; the merge ranges from lay.Merges are
        // inclusive of LastRow and LastCol. GenerateLayout and RecomputeTableBlock then rebuild
        // the geometry, so changes appear without recreating the object and Update keeps the same
        // handle.
        t.GenerateLayout();

        // Dựng lại khối hình học của bảng theo ô.
        t.RecomputeTableBlock(true);
    }

    /// <summary>
    /// Index 0 maps to ByBlock, 256 to ByLayer, and any other value, such as 1, becomes a plain ACI
    /// colour with that index.
    /// </summary>
    private static Color Aci(int index) => index switch
    {
        0 => Color.FromColorIndex(ColorMethod.ByBlock, 0),
        256 => Color.FromColorIndex(ColorMethod.ByLayer, 256),
        _ => Color.FromColorIndex(ColorMethod.ByAci, (short)index),
    };

    /// <summary>Style mặc định ZALDELIA: kiểu chữ Arial cho tiêu đề, header và dữ liệu.</summary>
    public static ObjectId EnsureStyle(Database db, Transaction tr)
    {
        // An existing style is returned unchanged, so later preset edits never alter it; the
        // dictionary is upgraded to write only when a new style is created.
        var dict = (DBDictionary)tr.GetObject(db.TableStyleDictionaryId, OpenMode.ForRead);
        if (dict.Contains(StyleName)) return dict.GetAt(StyleName);
        var textStyle = EnsureTextStyle(db, tr, "Arial", false);
        var style = new TableStyle();
        dict.UpgradeOpen();
        // The style enters the dictionary before its description and text styles are set; all of
        // it lands in the caller's transaction.
        var id = dict.SetAt(StyleName, style);
        tr.AddNewlyCreatedDBObject(style, true);

        style.Description = "Bảng ZALDELIA CAD (Excel → bảng)";
        // A failure on one cell style name is logged and the remaining names are still set.
        foreach (var cellStyle in new[] { "_TITLE", "_HEADER", "_DATA" })
        {
            try
            {
                style.SetTextStyle(textStyle, cellStyle);
            }
            catch (Autodesk.AutoCAD.Runtime.Exception e)
            {
                Log.Info($"Kiểu bảng ZALDELIA: không đặt được kiểu chữ cho {cellStyle}: {e.Message}");
            }
        }
        return id;
    }

    /// <summary>Kiểu chữ ZALDELIA riêng theo font; Bold → kiểu Đậm.</summary>
    public static ObjectId EnsureTextStyle(Database db, Transaction tr, string font, bool bold)
    {
        // A blank or whitespace font falls back to Arial; other names are trimmed.
        var f = string.IsNullOrWhiteSpace(font) ? "Arial" : font.Trim();
        // Regular Arial reuses the text style from DrawHelper.EnsureTextStyle, so no separate
        // record is created for it, while bold Arial still gets its own record.
        if (!bold && f.Equals("Arial", StringComparison.OrdinalIgnoreCase)) return DrawHelper.EnsureTextStyle(db, tr);
        // The record name is a fixed prefix, then LayerStandard.ToToken of the font, then a suffix
        // when bold. Two fonts that give the same token share one record, and an existing record
        // is returned as is, even if its font differs.
        var name = "ZALDELIA_" + LayerStandard.ToToken(f) + (bold ? "_DAM" : "");
        var table = (TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead);
        if (table.Has(name)) return table[name];
        table.UpgradeOpen();
        var rec = new TextStyleTableRecord
        {
            Name = name,
            Font = new Autodesk.AutoCAD.GraphicsInterface.FontDescriptor(f, bold, false, 0, 0),
        };
        var id = table.Add(rec);
        tr.AddNewlyCreatedDBObject(rec, true);
        return id;
    }

    // ---- Nguồn Excel và công thức trên bảng: Xrecord trong extension dictionary của ACAD_TABLE. ----

    public static void WriteLink(Transaction tr, Autodesk.AutoCAD.DatabaseServices.Table t, TableLink link)
    {
        // Bảng có thể đang mở ForRead → UpgradeOpen tường minh trước khi ghi.
        if (!t.IsWriteEnabled) t.UpgradeOpen();
        // The dictionary is created on first write; ReadLink treats its absence as having no link.
        if (t.ExtensionDictionary.IsNull) t.CreateExtensionDictionary();
        var dict = (DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForWrite);
        // Each string from EncodeLink becomes one Text group in order; ReadLink passes them back
        // to DecodeLink in that same order.
        var rb = new ResultBuffer([.. TableJson.EncodeLink(link).Select(s => new TypedValue((int)DxfCode.Text, s))]);
        // An existing Xrecord is overwritten in place, so repeated updates never add extra entries
        // under the key.
        if (dict.Contains(LinkKey) &&
            tr.GetObject(dict.GetAt(LinkKey), OpenMode.ForWrite) is Xrecord existing)
        { existing.Data = rb; return; }
        var xr = new Xrecord { Data = rb };
        dict.SetAt(LinkKey, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    /// <summary>
    /// Returns null when there is no dictionary, no key, a non-Xrecord entry or empty data. Only
    /// Text groups are decoded, and a null value becomes an empty string. It works ForRead only, so
    /// LinkedTables can call it while scanning.
    /// </summary>
    public static TableLink? ReadLink(Transaction tr, Autodesk.AutoCAD.DatabaseServices.Table t)
    {
        if (t.ExtensionDictionary.IsNull) return null;
        var dict = (DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForRead);
        if (!dict.Contains(LinkKey)) return null;
        if (tr.GetObject(dict.GetAt(LinkKey), OpenMode.ForRead) is not Xrecord xr || xr.Data is null) return null;
        var chunks = xr.Data.AsArray().Where(v => v.TypeCode == (int)DxfCode.Text)
            .Select(v => v.Value as string ?? "");
        return TableJson.DecodeLink(chunks);
    }

    public static void WriteFormulas(Transaction tr, Autodesk.AutoCAD.DatabaseServices.Table t, TableFormulaSet set)
    {
        if (!t.IsWriteEnabled) t.UpgradeOpen();
        // An empty set on a table with no dictionary returns early, so clearing never creates an
        // empty dictionary.
        if (t.ExtensionDictionary.IsNull)
        {
            if (set.Entries.Count == 0) return;
            t.CreateExtensionDictionary();
        }
        var dict = (DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForWrite);
        // An empty set erases the stored Xrecord instead of writing an empty one.
        if (set.Entries.Count == 0)
        {
            if (dict.Contains(FormulaKey)) tr.GetObject(dict.GetAt(FormulaKey), OpenMode.ForWrite).Erase();
            return;
        }
        var rb = new ResultBuffer([.. set.Encode().Select(s => new TypedValue((int)DxfCode.Text, s))]);
        if (dict.Contains(FormulaKey) &&
            tr.GetObject(dict.GetAt(FormulaKey), OpenMode.ForWrite) is Xrecord existing)
        { existing.Data = rb; return; }
        var xr = new Xrecord { Data = rb };
        dict.SetAt(FormulaKey, xr);
        tr.AddNewlyCreatedDBObject(xr, true);
    }

    /// <summary>
    /// Mirrors ReadLink: the same null cases and the same filtering of Text groups, decoded through
    /// TableFormulaSet.Decode.
    /// </summary>
    public static TableFormulaSet? ReadFormulas(Transaction tr, Autodesk.AutoCAD.DatabaseServices.Table t)
    {
        if (t.ExtensionDictionary.IsNull) return null;
        var dict = (DBDictionary)tr.GetObject(t.ExtensionDictionary, OpenMode.ForRead);
        if (!dict.Contains(FormulaKey)) return null;
        if (tr.GetObject(dict.GetAt(FormulaKey), OpenMode.ForRead) is not Xrecord xr || xr.Data is null) return null;
        var chunks = xr.Data.AsArray().Where(v => v.TypeCode == (int)DxfCode.Text)
            .Select(v => v.Value as string ?? "");
        return TableFormulaSet.Decode(chunks);
    }

    /// <summary>Đường dẫn tệp Excel của nguồn; không còn thì thử tệp cùng tên ở thư mục bản vẽ.</summary>
    public static string? ResolvePath(TableLink link, Database db)
    {
        // The stored path wins; otherwise the same file name is tried in the drawing's folder. For
        // example, a missing C:\old\book.xlsx with the drawing at C:\job\plan.dwg tries
        // C:\job\book.xlsx.
        if (File.Exists(link.Path)) return link.Path;
        try
        {
            var dir = Path.GetDirectoryName(db.Filename) ?? "";
            var beside = Path.Combine(dir, Path.GetFileName(link.Path));
            // An empty folder skips the fallback, and an ArgumentException from a malformed path
            // is swallowed, both ending in null.
            if (dir.Length > 0 && File.Exists(beside)) return beside;
        }
        catch (ArgumentException) { }
        return null;
    }

    /// <summary>
    /// One entry per processed table; ids that are not tables produce no entry.
    /// </summary>
    public sealed record UpdateResult(ObjectId Id, bool Ok, string Message);

    /// <summary>Cập nhật một bảng tại chỗ (handle giữ nguyên):
    /// đọc lại Excel rồi Apply() lên đối tượng hiện có.</summary>
    public static List<UpdateResult> Update(Document doc, IEnumerable<ObjectId> ids)
    {
        var results = new List<UpdateResult>();
        var db = doc.Database;
        // The lock covers all ids, but each id has its own transaction, so a failure rolls back
        // only that table.
        using (doc.LockDocument())
            foreach (var id in ids)
            using (var tr = db.TransactionManager.StartTransaction())
            {
                try
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is not Autodesk.AutoCAD.DatabaseServices.Table t) continue;
                    var link = ReadLink(tr, t);
                    if (link is null) { results.Add(new(id, false, "bảng không có nguồn Excel (chèn từ clipboard hoặc bảng thường)")); continue; }
                    // A missing workbook becomes a UserException, which is reported with its
                    // message only and is not logged.
                    var path = ResolvePath(link, db)
                        ?? throw new UserException($"không thấy tệp {link.Path}");
                    // Read returns the sheet and used range it actually read; an empty link.Range
                    // means the used range, as the result message shows.
                    var (src, sheetUsed, rangeUsed) = TablesExcel.Read(path, link.Sheet, link.Range);
                    t.UpgradeOpen();
                    // The layout is rebuilt with the preset stored in the link, not with current
                    // settings.
                    Apply(db, tr, t, TableLayout.Build(src, link.Preset), link.Preset);
                    // The resolved path and the sheet are written back, so a workbook found beside
                    // the drawing is used directly next time; Updated is a sortable
                    // invariant-culture timestamp of local time.
                    link.Path = path;
                    link.Sheet = sheetUsed;
                    link.Updated = DateTime.Now.ToString("s", System.Globalization.CultureInfo.InvariantCulture);
                    WriteLink(tr, t, link);
                    // Công thức: bỏ mục nguồn Excel cũ và mục trùng ô với công thức mới, rồi ghi lại.
                    var fset = ReadFormulas(tr, t);
                    // Nothing is written when the table has no stored formulas and the workbook
                    // yields none.
                    if (fset is not null || src.Formulas.Count > 0)
                    {
                        fset ??= new TableFormulaSet();
                        // Every entry whose source is "excel" goes, and so does any other entry at
                        // a cell that has a new formula; for example, a manual entry at row 3
                        // column 1 is replaced when the workbook now has a formula at row 3 column
                        // 1.
                        fset.Entries.RemoveAll(e => e.Source == "excel" ||
                            src.Formulas.Any(n => n.Row == e.Row && n.Col == e.Col));
                        fset.Entries.AddRange(src.Formulas);
                        fset.DecimalMark = link.Preset.DecimalChar.ToString();
                        fset.GroupMark = link.Preset.GroupChar.ToString();
                        WriteFormulas(tr, t, fset);
                    }
                    tr.Commit();
                    results.Add(new(id, true, $"{Path.GetFileName(path)} › {sheetUsed} › {(link.Range.Length > 0 ? link.Range : rangeUsed + " (vùng đã dùng)")}: {src.Rows} dòng × {src.Cols} cột"));
                }
                catch (UserException e)
                {
                    results.Add(new(id, false, e.Message));
                }
                catch (Exception e) when (e is Autodesk.AutoCAD.Runtime.Exception or IOException or InvalidOperationException)
                {
                    Log.Error("ZALDELIA_CC_CAPNHATBANG", e);
                    results.Add(new(id, false, e.Message));
                }
            }
        return results;
    }

    /// <summary>Bảng (ACAD_TABLE) trong bản vẽ có nguồn Excel ZALDELIA_EXCELBANG.</summary>
    public static List<ObjectId> LinkedTables(Database db)
    {
        // Only layout records (model and paper spaces) are scanned, so tables inside block
        // definitions are never returned.
        var ids = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // Chỉ quét các layout, bỏ qua khối thường
            foreach (var bid in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                var rec = (BlockTableRecord)tr.GetObject(bid, OpenMode.ForRead);
                if (!rec.IsLayout) continue;
                foreach (ObjectId id in rec)
                    if (id.ObjectClass.DxfName == "ACAD_TABLE" &&
                        tr.GetObject(id, OpenMode.ForRead) is Autodesk.AutoCAD.DatabaseServices.Table t &&
                        ReadLink(tr, t) is not null)
                        ids.Add(id);
            }
            tr.Commit();
        }
        return ids;
    }
}
