/*
 * Picks or creates a height-transfer project and runs its dialog in a loop, saving the project
 * each time the dialog closes without cancel. The ToCatalog action writes the dialog's heights
 * through SaveHeights, reports any unknown points and reopens the dialog. Insert ends the loop and
 * places the result sheet. Any other action stops after saving.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;
using DraneVik.Plugin.Features.Survey.UI;
using CadApp = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Chuyền độ cao — hồ sơ lưu trong bản vẽ, ghi độ cao đã xử lý vào danh mục mốc
/// và chèn phiếu kết quả.</summary>
public static class HeightTransferService
{
    public const string Layer = "TD-CHUYEN_CAO";

    private static SurveyController C => SurveyController.Instance;

    public static void Run(Document doc)
    {
        var db = doc.Database;
        var p = ProjectPicker.Pick(doc, SurveyStore.ListHeight(db), x => x.Name, x => x.Saved,
            n => new HeightTransferProject { Name = n }, "Chuyền cao");
        if (p is null) return;
        HeightAction action;
        HeightTransferDialog? d;
        for (;;)
        {
            (action, d) = HeightTransferDialog.Show(p, C.All, ToleranceStore.Load().Shaft);
            if (d is null) return;
            p = d.Result;
            p.Saved = DateTime.Now;
            SurveyStore.SaveHeight(db, p, d.OldName);
            if (action == HeightAction.Insert) break;
            if (action != HeightAction.ToCatalog)
            {
                C.Status = "Đã lưu hồ sơ chuyền độ cao \"" + p.Name + "\".";
                return;
            }
            // Người dùng chọn điểm ghi vào danh mục → độ cao của chúng là giá trị đã xử lý.
            var (n, missing) = OrientService.SaveHeights(db, d.Heights);
            // The refresh follows the catalogue write so the updated heights show up.
            C.Refresh(doc);
            C.Status = $"Đã ghi độ cao {n} điểm vào danh mục mốc" +
                       (missing.Count > 0 ? "; chưa có trong danh mục (cần toạ độ trước): "
                                            + string.Join(", ", missing) : "") + ".";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        }
        // Cancelling the insertion point leaves the status at its last value, but the project is
        // already saved.
        if (SheetWriter.InsertAsk(doc, d.Title2, d.Sheet, d.Signers, Layer))
        {
            C.Status = "Đã chèn phiếu chuyền độ cao \"" + p.Name + "\".";
            doc.Editor.WriteMessage("\n[ZALDELIA] " + C.Status + "\n");
        }
    }
}
