/*
 * Adds a command that writes the length of each segment of polylines, 3D polylines and lines as
 * labels or dimensions. It reads any implied selection, then loads, shows and saves the dialog
 * settings. If nothing was preselected it selects with a DXF filter, then lets
 * CurveToolService.LabelSegments do the drawing and reports its counts.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Utilities.Logic;
using DraneVik.Plugin.Features.Utilities.UI;

namespace DraneVik.Plugin.Features.Utilities
{
    public partial class ToolCommands
    {
        /// <summary>
        /// Key under which the segment-label settings are loaded and saved.
        /// </summary>
        public const string LabelSettingsName = "cc-kichthuoc";

        // ---- Ghi chiều dài từng đoạn polyline ---------------------------------

        [CommandMethod("ZALDELIA_CC_KICHTHUOC", CommandFlags.Modal | CommandFlags.UsePickSet)]
        public void SegmentDims()
        {
            CommandGuard.Run("ZALDELIA_CC_KICHTHUOC", (doc, ed) =>
            {
                PromptSelectionResult preselect = ed.SelectImplied();

                var saved = SettingsStore.Load<SegmentLabelSettings>(LabelSettingsName);
                SegmentLabelSettings settings = SegmentLabelDialog.Show(saved);
                if (settings == null) return;
                SettingsStore.Save(LabelSettingsName, settings);

                ObjectId[] ids;
                if (preselect.Status == PromptStatus.OK) ids = preselect.Value.GetObjectIds();
                else
                {
                    var sel = ed.GetSelection(
                        new PromptSelectionOptions { MessageForAdding = "\nChọn polyline / 3DPOLY / line cần ghi kích thước: " },
                        Filter("LWPOLYLINE,POLYLINE,LINE"));
                    if (sel.Status != PromptStatus.OK) return;
                    ids = sel.Value.GetObjectIds();
                }

                (int created, int pairs, int removed) r = CurveToolService.LabelSegments(doc.Database, ids, settings);
                // The result holds three counts: entities labelled, labels written and old labels
                // removed. The wording depends on whether the mode is Dimension.
                ed.WriteMessage($"\n[ZALDELIA] Đã ghi {r.pairs} {(settings.Mode == SegmentLabelMode.Dimension ? "kích thước / nhãn" : "nhãn")} " +
                                $"trên {r.created} đường (layer {settings.Layer}, chữ {settings.TextMm:0.##} mm ở 1:{settings.Scale:0}).");
                if (r.removed > 0) ed.WriteMessage($" Xóa {r.removed} nhãn cũ.");
                ed.WriteMessage(" Hoàn tác: U.\n");
            });
        }
    }
}
