/*
 * Runs the layer-group command. It reads the groups stored in the active drawing through
 * LayerGroupService and lets the user edit them in LayerGroupDialog. The whole returned list is
 * written back only when the dialog returns one.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.UI;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>Lệnh ZALDELIA_LAYER_NHOM — quản lý nhóm layer (bản vẽ lưu vào file) + combo bật/tắt theo nhóm.</summary>
public class LayerGroupCommands
{
    [CommandMethod("ZALDELIA_LAYER_NHOM", CommandFlags.Modal)]
    public void Groups() => CommandGuard.Run("ZALDELIA_LAYER_NHOM", ed =>
    {
        // The document is taken from the document manager because this CommandGuard.Run overload
        // passes only the editor.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        var groups = LayerGroupService.Load(doc.Database);
        var result = LayerGroupDialog.Show(doc, groups);
        // A null result means the group list is not saved. As the message states, on/off changes
        // already made from the dialog stay in the drawing.
        if (result == null)
        {
            ed.WriteMessage("\n[ZALDELIA] Đóng hộp thoại nhóm layer (không lưu thay đổi danh sách nhóm; thao tác bật / tắt đã làm vẫn giữ — U để hoàn tác).\n");
            return;
        }
        LayerGroupService.SaveAll(doc, result);
        ed.WriteMessage($"\n[ZALDELIA] Đã lưu {result.Count} nhóm layer vào bản vẽ.\n");
    });
}
