/*
 * Two commands each run through CommandGuard.Run under their own command name and open
 * FieldTemplateDialog with a set of template keys, a title and a further string. When the dialog
 * returns true, the command reads the active template name for each key from FieldTemplateStore.
 * It then builds a summary and writes it both to the command line and to the log.
 */
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.UI;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Lệnh chọn mẫu bảng: bảng khối lượng và bảng trắc dọc / trắc ngang đường mỏ.
/// </summary>
public class TableTemplateCommands
{
    [CommandMethod("ZALDELIA_LT_MAUBANG")]
    public void VolumeTemplates()
        => CommandGuard.Run("ZALDELIA_LT_MAUBANG", ed =>
        {
            // These three keys are the same ones read back with ActiveName below, so a key added
            // here must also be added to the message.
            var res = FieldTemplateDialog.Show(["klmc", "klmuc", "bangmc"],
                "Mẫu bảng khối lượng", "lt.khoiluong");
            // A false result ends the command without printing or logging anything.
            if (!res) return;
            string msg = "Mẫu đang dùng — theo mặt cắt: \""
                + FieldTemplateStore.ActiveName("klmc") + "\", theo mức: \""
                + FieldTemplateStore.ActiveName("klmuc") + "\", bảng dưới mặt cắt: \""
                + FieldTemplateStore.ActiveName("bangmc")
                + "\". Bảng chèn từ nay theo mẫu này; bảng đã có: \"Cập nhật bảng\" (ZALDELIA_LT_CAPNHATBANG), "
                + "vẽ lại mặt cắt (ZALDELIA_LT_MATCAT / ZALDELIA_LT_CAPNHATMC), chèn lại bảng theo mức (ZALDELIA_LT_KLMUCMC) / mặt cắt vẽ sẵn (ZALDELIA_LT_KLMCVE).";
            // The same text goes to the editor with a [ZALDELIA] prefix and to the log prefixed
            // with the command name.
            ed.WriteMessage("\n[ZALDELIA] " + msg + "\n"); Log.Info("ZALDELIA_LT_MAUBANG " + msg);
        });

    [CommandMethod("ZALDELIA_DM_MAUBANG")]
    public void RoadTemplates()
        => CommandGuard.Run("ZALDELIA_DM_MAUBANG", ed =>
        {
            // Only the two road keys are used here, and both are echoed by ActiveName below.
            var res = FieldTemplateDialog.Show(["dmdoc", "dmngang"],
                "Mẫu bảng trắc dọc / trắc ngang đường mỏ", "dm.tracdoc");
            if (!res) return;
            string msg2 = "Mẫu đang dùng — bảng trắc dọc: \""
                + FieldTemplateStore.ActiveName("dmdoc") + "\", chữ dưới trắc ngang: \""
                + FieldTemplateStore.ActiveName("dmngang")
                + "\". Vẽ lại trắc dọc / trắc ngang (ZALDELIA_DM_TRACDOC, ZALDELIA_DM_TRACNGANG) hoặc \"Cập nhật tuyến\" (ZALDELIA_DM_CAPNHAT) để áp mẫu.";
            ed.WriteMessage("\n[ZALDELIA] " + msg2 + "\n"); Log.Info("ZALDELIA_DM_MAUBANG " + msg2);
        });
}
