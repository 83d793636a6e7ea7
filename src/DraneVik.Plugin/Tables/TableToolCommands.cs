/*
 * Registers two AutoCAD commands. The recalc command either recalculates many tables, gathered
 * from the pick-first set, a filtered selection or every formula table in the layouts, in one
 * transaction while tallying results, or works on one picked table to list formulas or to set or
 * clear one cell's formula and then recalculate it. Both read and write through TableToolService
 * and TableBuilder. The template command loops around a dialog that shares a loaded library and
 * settings object, saving both after each close. Each pass either inserts a table from the chosen
 * template at a picked point or captures drawn lines and text into a new named template.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Tables.UI;
using Autodesk.AutoCAD.ApplicationServices;

namespace DraneVik.Plugin.Features.Tables;

/// <summary>
/// Both command bodies run inside CommandGuard.Run and receive the editor from it.
/// </summary>
public class TableToolCommands
{
    /// <summary>
    /// The guide reuses the two command names, and the two storage keys below are the names passed
    /// to SettingsStore.Load and Save.
    /// </summary>
    public const string RecalcCommand = "ZALDELIA_CC_TINHBANG";
    public const string TemplateCommand = "ZALDELIA_CC_BANGMAU";
    public const string TemplateLibraryName = "mau-bang-ve";
    public const string TemplateSettingsName = "cc-bangmau";

    /// <summary>
    /// Checks the DXF class name on the ObjectId, so entities are filtered without opening them. It
    /// is used on the pick-first set and in AllTables.
    /// </summary>
    private static bool IsTable(ObjectId id) => id.ObjectClass.DxfName == "ACAD_TABLE";

    /// <summary>Công thức trong ô bảng AutoCAD: tính lại hết, đặt công thức cho một ô, xem, xoá</summary>
    [CommandMethod(RecalcCommand, CommandFlags.UsePickSet)]
    public void Recalc() => CommandGuard.Run(RecalcCommand, ed =>
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        var db = doc.Database;
        // AllowNone lets Enter return status None, which keeps the default TinhLai mode.
        var opts = new PromptKeywordOptions("\nCông thức bảng [TinhLai/Dat/Xem/Xoa] <TinhLai>: ") { AllowNone = true };
        foreach (var k in new[] { "TinhLai", "Dat", "Xem", "Xoa" }) opts.Keywords.Add(k);
        // chọn sẵn (Select trước / chuột phải) bỏ qua hỏi từ khoá
        var pre = ed.SelectImplied();
        // With a pick-first set the mode can only be TinhLai; setting, listing or clearing a
        // formula always prompts for the keyword.
        var mode = "TinhLai";
        if (pre.Status != PromptStatus.OK)
        {
            var kw = ed.GetKeywords(opts);
            if (kw.Status == PromptStatus.Cancel) return;
            // Any status other than OK or Cancel falls through with the default mode.
            if (kw.Status == PromptStatus.OK) mode = kw.StringResult;
        }

        if (mode == "TinhLai")
        {
            List<ObjectId> ids;
            if (pre.Status == PromptStatus.OK)
                ids = pre.Value.GetObjectIds().Where(IsTable).ToList();
            else
            {
                var sel = ed.GetSelection(
                    new PromptSelectionOptions { MessageForAdding = "\nChọn bảng cần tính lại (Enter = mọi bảng có công thức): " },
                    new SelectionFilter(new[] { new TypedValue((int)DxfCode.Start, "ACAD_TABLE") }));
                if (sel.Status == PromptStatus.Cancel) return;
                // Enter or any other non-OK result switches to AllTables, which returns only
                // layout tables that already hold formulas.
                ids = sel.Status == PromptStatus.OK ? sel.Value.GetObjectIds().ToList() : AllTables(db);
            }
            // Reached when the pick-first set had no tables or the drawing has no formula tables.
            if (ids.Count == 0) { ed.WriteMessage("\n[ZALDELIA] Không có bảng nào.\n"); return; }
            int tables = 0, cells = 0, errs = 0, fresh = 0, notes = 0;
            // All tables share one transaction, so one U undoes the whole run. An exception before
            // Commit disposes the transaction uncommitted, and nothing is written.
            using (doc.LockDocument())
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    var table = tr.GetObject(id, OpenMode.ForRead) as Table;
                    if (table == null) continue;
                    var r = TableToolService.Recalc(tr, table);
                    // Tables with no computed cell, error or note are not counted. Example: one
                    // table with 4 formulas and two plain tables gives tables=1 and cells=4.
                    if (r.Computed + r.Errors.Count == 0 && r.Notes == 0) continue;
                    tables++;
                    cells += r.Computed;
                    fresh += r.NewFormulas;
                    notes += r.Notes;
                    errs += r.Errors.Count;
                    // At most 8 errors per table are printed, while errs still counts every one.
                    foreach (var e in r.Errors.Take(8))
                        ed.WriteMessage($"\n[ZALDELIA]   Bảng {id.Handle}: {e}");
                }
                tr.Commit();
            }
            // The transaction is already committed here; this branch only changes the message.
            if (tables == 0)
            {
                ed.WriteMessage("\n[ZALDELIA] Các bảng đã chọn chưa có công thức. Gõ công thức vào ô dạng '=SUM(C2:C8) "
                    + "(có dấu nháy đơn đầu để AutoCAD không tự đổi) hoặc dùng ZALDELIA_CC_TINHBANG → Dat.\n");
                return;
            }
            // Each optional clause appears only when its count is above zero.
            ed.WriteMessage($"\n[ZALDELIA] Đã tính lại {cells} ô công thức trên {tables} bảng"
                + (fresh > 0 ? $" (nhận {fresh} công thức mới gõ trong ô)" : "")
                + (errs > 0 ? $", {errs} ô lỗi (ghi mã lỗi trong ô)" : "")
                + (notes > 0 ? $"; {notes} công thức Excel chỉ giữ làm ghi chú (tham chiếu ngoài bảng / hàm chưa hỗ trợ)" : "")
                + ". Hoàn tác: U.\n");
            return;
        }

        // Dat / Xem / Xoa — thao tác một bảng, một ô
        var peo = new PromptEntityOptions("\nChọn bảng: ");
        peo.SetRejectMessage("\nPhải chọn bảng AutoCAD.");
        // The exact-match flag limits the pick to Table itself, which is why the cast below cannot
        // fail.
        peo.AddAllowedClass(typeof(Table), true);
        var pe = ed.GetEntity(peo);
        if (pe.Status != PromptStatus.OK) return;
        using (doc.LockDocument())
        using (var tr = db.TransactionManager.StartTransaction())
        {
            var table = (Table)tr.GetObject(pe.ObjectId, OpenMode.ForRead);
            if (mode == "Xem")
            {
                // Null and an empty entry list are both treated as having no formulas.
                var fs = TableBuilder.ReadFormulas(tr, table);
                if (fs == null || fs.Entries.Count == 0)
                    ed.WriteMessage("\n[ZALDELIA] Bảng chưa có công thức.");
                else
                {
                    ed.WriteMessage($"\n[ZALDELIA] {fs.Entries.Count} công thức (dòng 1 = dòng đầu bảng, cột A = cột đầu):");
                    // Entries are listed row-major. A non-computable entry shows a note marker,
                    // and the Excel original is appended only when it is non-empty and differs
                    // from the stored formula.
                    foreach (var e in fs.Entries.OrderBy(e => e.Row).ThenBy(e => e.Col))
                        ed.WriteMessage($"\n  {e.Address,-6} {(e.CanCompute ? e.Formula : "(ghi chú)")}"
                            + (e.Original.Length > 0 && e.Original != e.Formula ? "   ← Excel: " + e.Original : ""));
                }
                // Commits even though nothing was opened for write, rather than letting disposal
                // abort the transaction.
                tr.Commit();
                ed.WriteMessage("\n");
                return;
            }
            // The prompt states the table size and its last cell address, built from the column
            // and row counts, so the user knows the valid range.
            var pso = new PromptStringOptions(
                $"\nÔ (vd C9; bảng có {table.Rows.Count} dòng × {table.Columns.Count} cột, đến {CellAddress.ColumnLetters(table.Columns.Count)}{table.Rows.Count}): ");
            var addrRes = ed.GetString(pso);
            if (addrRes.Status != PromptStatus.OK) return;
            // For Xoa, the formula stays null and the decimals stay -1 when passed to SetFormula.
            string? formula = null;
            // For Dat, -1 remains when Enter is pressed at the decimals prompt, which the prompt
            // presents as automatic.
            int decimals = -1;
            if (mode == "Dat")
            {
                var fpso = new PromptStringOptions(
                    "\nCông thức (vd =SUM(C2:C8), =C3*D3, =AVERAGE(C2:C8), =C9/C10): ") { AllowSpaces = true };
                var fr = ed.GetString(fpso);
                if (fr.Status != PromptStatus.OK) return;
                formula = fr.StringResult;
                var dpso = new PromptIntegerOptions("\nSố chữ số lẻ <tự động theo các ô được tham chiếu>: ")
                { AllowNone = true, AllowNegative = false, LowerLimit = 0, UpperLimit = 8 };
                var dr = ed.GetInteger(dpso);
                if (dr.Status == PromptStatus.Cancel) return;
                if (dr.Status == PromptStatus.OK) decimals = dr.Value;
            }
            // SetFormula returns an error text or null. Throwing leaves the transaction
            // uncommitted, so the table is unchanged.
            var setErr = TableToolService.SetFormula(tr, table, addrRes.StringResult.Trim(), formula, decimals);
            if (setErr != null) throw new UserException(setErr);
            // The whole table is recalculated after every set or clear, so other formulas that use
            // the changed cell also get new values.
            var result = TableToolService.Recalc(tr, table);
            tr.Commit();
            ed.WriteMessage(mode == "Dat"
                ? $"\n[ZALDELIA] Đã đặt công thức ô {addrRes.StringResult.Trim().ToUpperInvariant()} và tính lại bảng ("
                  + result.Computed + " ô"
                  + (result.Errors.Count > 0 ? ", lỗi: " + string.Join("; ", result.Errors) : "") + ").\n"
                : "\n[ZALDELIA] Đã bỏ công thức ô " + addrRes.StringResult.Trim().ToUpperInvariant() + " (giá trị trong ô giữ nguyên).\n");
        }
    });

    /// <summary>
    /// Opens its own transaction, which ends before the caller starts its own. Only layout records
    /// (model and paper space) are walked, so tables inside block definitions are never returned. A
    /// table is kept if it has stored formulas or any cell text that looks like one.
    /// </summary>
    private static List<ObjectId> AllTables(Database db)
    {
        var result = new List<ObjectId>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (ObjectId lay in (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead))
            {
                if (tr.GetObject(lay, OpenMode.ForRead) is not BlockTableRecord layout || !layout.IsLayout) continue;
                foreach (ObjectId id in layout)
                {
                    if (!IsTable(id)) continue;
                    if (tr.GetObject(id, OpenMode.ForRead) is Table t
                        && (TableBuilder.ReadFormulas(tr, t) != null || HasTypedFormula(t)))
                        result.Add(id);
                }
            }
            tr.Commit();
        }
        return result;
    }

    // phụ khi không có nguồn Excel: bảng tự gõ công thức vào ô vẫn tính được
    private static bool HasTypedFormula(Table t)
    {
        // Scans cells row by row and stops at the first one that looks like a formula, so a table
        // without one costs rows × columns reads.
        for (int r = 0; r < t.Rows.Count; r++)
            for (int c = 0; c < t.Columns.Count; c++)
                if (DraneVik.Plugin.Features.Tables.Logic.TableFormula.LooksLikeFormula(TableToolService.CellPlain(t, r, c)))
                    return true;
        return false;
    }

    [CommandMethod(TemplateCommand, CommandFlags.Modal)]
    public void Template() => CommandGuard.Run(TemplateCommand, ed =>
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        // Both objects are loaded once and reused on every loop pass, so edits made in the dialog
        // carry over between passes.
        var lib = SettingsStore.Load<GridTemplateLibrary>(TemplateLibraryName);
        var set = SettingsStore.Load<GridTemplateSettings>(TemplateSettingsName);
        while (true)
        {
            var r = GridTemplateDialog.Show(lib, set);
            // Saved after every dialog close, including the closing pass, so dialog edits persist
            // even when the command ends.
            SettingsStore.Save(TemplateLibraryName, lib);
            SettingsStore.Save(TemplateSettingsName, set);
            if (r == null) return;
            // The message below reports dataRows as the header-row count and set.DataRows as the
            // data-row count.
            var (pick, tpl, dataRows) = r.Value;
            if (!pick)
            {
                if (tpl == null) return;
                var pto = new PromptPointOptions("\nĐiểm chèn bảng (góc trên trái): ");
                var pr = ed.GetPoint(pto);
                if (pr.Status != PromptStatus.OK) return;
                // GetPoint returns UCS coordinates; the table is inserted at the WCS point.
                var pt = pr.Value.TransformBy(ed.CurrentUserCoordinateSystem);
                using (doc.LockDocument())
                    TableToolService.Insert(doc.Database, pt, tpl, dataRows, set.DataRows, set.Factor,
                        set.NumberFirstColumn, set.Layer);
                ed.WriteMessage($"\n[ZALDELIA] Đã lập bảng theo mẫu \"{tpl.Name}\": {dataRows} dòng tiêu đề + {set.DataRows} dòng số liệu, "
                    + $"{tpl.Cols} cột (layer {set.Layer}). "
                    + "Ô tổng có thể đặt công thức bằng ZALDELIA_CC_TINHBANG.\n");
                return;
            }
            // vẽ bảng mẫu rồi quét khung + chữ
            var opts = new PromptSelectionOptions
            {
                MessageForAdding = "\nQuét chọn khung bảng vẽ sẵn (LINE / polyline) và chữ tiêu đề: "
            };
            // The filter admits only LINE, LWPOLYLINE, TEXT and MTEXT, so other entities in the
            // window are ignored.
            var sel = ed.GetSelection(opts, new SelectionFilter(new[]
            {
                new TypedValue((int)DxfCode.Start, "LINE,LWPOLYLINE,TEXT,MTEXT")
            }));
            // A cancelled or empty selection returns to the dialog instead of ending the command.
            if (sel.Status != PromptStatus.OK) continue;
            // On failure Capture returns null and gives the reason in why, and the loop reopens
            // the dialog.
            var captured = TableToolService.Capture(doc.Database, sel.Value.GetObjectIds(), out var why);
            if (captured == null)
            {
                ed.WriteMessage("\n[ZALDELIA] Không dò được bảng: " + why);
                continue;
            }
            var pso = new PromptStringOptions(
                $"\nTên mẫu bảng ({captured.Cols} cột × {captured.Rows} dòng, {captured.Merges.Count} ô gộp): ")
            { AllowSpaces = true };
            var nm = ed.GetString(pso);
            if (nm.Status != PromptStatus.OK) continue;
            // A cancelled prompt or a blank name discards the capture and returns to the dialog.
            if (nm.StringResult.Trim().Length == 0) continue;
            captured.Name = nm.StringResult.Trim();
            // The library is saved right away, so the new template is stored even if a later step
            // fails, and the dialog lists it on the next pass.
            lib.Upsert(captured);
            SettingsStore.Save(TemplateLibraryName, lib);
            // The capture note is appended only when it is not empty.
            ed.WriteMessage($"\n[ZALDELIA] Đã lưu mẫu bảng \"{captured.Name}\": {captured.Cols} cột, {captured.Rows} dòng tiêu đề, "
                + $"{captured.Merges.Count} ô gộp.{(captured.Note.Length > 0 ? " " + captured.Note : "")}");
        }
    });
}
