/*
 * Two editor commands, each run through CommandGuard, which hands them the editor. The insert
 * command loads the stored settings into a dialog and saves the dialog's settings back. It asks
 * for confirmation on large tables, takes an insertion point and calls TableBuilder.Insert.
 * TableLayout is used only to report the table's width. The update command takes table IDs from
 * the pickset, from a selection, or, when Enter is pressed, from TableBuilder.LinkedTables. It
 * passes them to TableBuilder.Update and prints one line per table, then a total.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Tables.Logic;
using DraneVik.Plugin.Features.Tables.UI;

namespace DraneVik.Plugin.Features.Tables;

public class TablesCommands
{
    public const string SettingsName = "excel-bang";
    public const string InsertCommand = "ZALDELIA_CC_EXCELBANG";
    public const string UpdateCommand = "ZALDELIA_CC_CAPNHATBANG";
    /// <summary>
    /// The check is strictly greater than: a 500-row source inserts without asking, a 501-row
    /// source prompts.
    /// </summary>
    public const int LargeRows = 500;

    [CommandMethod(InsertCommand)]
    public void InsertTable()
    {
        CommandGuard.Run(InsertCommand, ed =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var dlg = new ExcelTableDialog(SettingsStore.Load<TablesSettings>(SettingsName).Normalize());
            Application.ShowModalWindow(dlg);
            // Settings are saved before the result is checked, so the dialog's choices persist
            // even when the dialog returns no result.
            SettingsStore.Save(SettingsName, dlg.Settings);
            if (dlg.Result is not (var source, var preset, var link)) return;

            if (source.Rows > LargeRows
                && !Dialogs.Ask($"Bảng có {source.Rows:N0} dòng (> {LargeRows}). AutoCAD dựng và cuộn bảng lớn khá chậm, bản vẽ nặng hơn.\n\nVẫn chèn cả bảng?")) return;

            var pt = ed.GetPoint("\nĐiểm chèn bảng (góc trên trái): ");
            if (pt.Status != PromptStatus.OK) return;

            // GetPoint returns a point in the current UCS; it is transformed to world coordinates
            // before the table is built.
            var point = pt.Value.TransformBy(ed.CurrentUserCoordinateSystem);
            var id = TableBuilder.Insert(doc, point, source, preset, link);

            var layout = TableLayout.Build(source, preset);
            var unit = preset.Unit == DrawingUnit.Millimeter ? "mm" : "m";
            // WidthMm times UnitsPerMm gives the width in drawing units, shown with at most two
            // decimals.
            var msg = $"Đã chèn bảng {source.Rows:N0} dòng × {source.Cols} cột, {source.Merges.Count} ô gộp, rộng ≈ {layout.WidthMm * preset.UnitsPerMm:0.##} {unit} "
                      + $"(mẫu \"{preset.Name}\", tỷ lệ 1:{preset.Scale:0.##}, layer {(preset.Layer.Length > 0 ? preset.Layer : "hiện hành")}).";
            if (link != null) msg += $"\n      Nguồn: {link.Path} › {link.Sheet}{(link.Range.Length > 0 ? " › " + link.Range : " (vùng đã dùng)")} — sửa Excel xong gõ {UpdateCommand} để cập nhật.";
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n");
            Log.Info($"{InsertCommand}: {msg} ({id.Handle})");
        });
    }

    [CommandMethod(UpdateCommand, CommandFlags.UsePickSet)]
    public void UpdateTables()
    {
        CommandGuard.Run(UpdateCommand, ed =>
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var implied = ed.SelectImplied();
            // Null means no pickset existed, so the user is prompted. A pickset without tables
            // gives an empty list, which skips the prompt.
            var ids = implied.Status == PromptStatus.OK
                ? implied.Value.GetObjectIds().Where(IsTable).ToList()
                : null!;
            if (ids is null)
            {
                var sel = ed.GetSelection(new PromptSelectionOptions { MessageForAdding = "\nChọn bảng cần cập nhật từ Excel (Enter = mọi bảng có nguồn Excel): " },
                    new SelectionFilter([new TypedValue((int)DxfCode.Start, "ACAD_TABLE")]));
                if (sel.Status == PromptStatus.Cancel) return;
                // Any status other than OK, such as pressing Enter with nothing picked, falls back
                // to every table that has an Excel source.
                ids = sel.Status == PromptStatus.OK
                    ? sel.Value.GetObjectIds().Where(IsTable).ToList()
                    : TableBuilder.LinkedTables(doc.Database);
            }
            if (ids.Count == 0)
            {
                ed.WriteMessage("\n[ZALDELIA] Không có bảng nào có nguồn Excel (bảng chèn bằng ZALDELIA_CC_EXCELBANG từ tệp, có tick \"Nhớ nguồn\").\n");
                return;
            }

            var report = TableBuilder.Update(doc, ids);
            foreach (var r in report) ed.WriteMessage($"\n[ZALDELIA]   {(r.Ok ? "Đã cập nhật" : "Bỏ qua")} bảng {r.Id.Handle}: {r.Message}");
            var ok = report.Count(r => r.Ok);
            // With 3 of 4 tables updated, the text reads "3/4" and points to the skipped lines
            // above.
            var msg = $"Cập nhật {ok}/{report.Count} bảng từ Excel" + (ok < report.Count ? " — xem các dòng \"Bỏ qua\" ở trên." : ".");
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n      Hoàn tác: gõ U (Ctrl+Z).\n");
            Log.Info("ZALDELIA_CC_CAPNHATBANG: " + msg);
            ed.Regen();
        });
    }

    /// <summary>
    /// Compares the same DXF name that the selection filter uses, so pickset IDs are held to the
    /// same rule.
    /// </summary>
    private static bool IsTable(ObjectId id) => id.ObjectClass.DxfName == "ACAD_TABLE";
}
