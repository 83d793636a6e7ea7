/*
 * Registers the AutoCAD commands for layer standardisation, the numeric-label font and catalogue
 * upkeep, each run inside CommandGuard.Run with the active document and editor. The layer commands
 * share one flow: LayerCatalog.LoadSpecs supplies the catalogue, LayerService analyses or changes
 * the drawing against it, and results go to the command line. Standardise adds a dialog step
 * between analysis and change, and it saves the mapping and edits the drawing only when that
 * dialog returns mappings. Edits made in Notepad or by import take effect at the next LoadSpecs
 * call, because the catalogue is cached by file write time.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
using DraneVik.Plugin.Features.Layers.UI;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>ZALDELIA_LAYER_CHUAN / ZALDELIA_LAYER_KIEMTRA / ZALDELIA_LAYER_DANHMUC / ZALDELIA_LAYER_XUATDM / ZALDELIA_LAYER_NHAPDM.</summary>
public class LayerCommands
{
    [CommandMethod("ZALDELIA_LAYER_CHUAN")]
    public void Standardize() => CommandGuard.Run("ZALDELIA_LAYER_CHUAN", (doc, ed) =>
    {
        // Specs are loaded first because Analyze classifies each layer against them, and the same
        // list goes on to the dialog and to Apply.
        var specs = LayerCatalog.LoadSpecs();
        var layers = LayerService.Analyze(doc.Database, specs);
        var mapping0 = LayerCatalog.LoadMapping();

        var res = LayerStandardDialog.Show(layers, specs, mapping0);
        // Cancelling, or confirming with no mapping, leaves both the drawing and the stored
        // mapping untouched.
        if (res == null || res.Mapping.Count == 0) return;

        // The mapping is stored before Apply runs, so it is kept even if Apply throws.
        if (res.SaveMapping) LayerCatalog.SaveMapping(res.Mapping);

        var r = LayerService.Apply(doc, res.Mapping, specs, res.ApplyStyle);
        // For example, 3 renamed and 2 merged layers give "5 layer" in the header.
        var msg = $"Đã chuẩn hóa {r.Renamed + r.Merged} layer: "
                + $"đổi tên {r.Renamed}, gom {r.Merged} (chuyển {r.Moved:N0} đối tượng, xóa {r.Deleted} layer cũ rỗng).";
        if (r.Kept.Count > 0)
            msg += $"\nGiữ lại {r.Kept.Count} layer cũ vì còn được tham chiếu (vd trong viewport / bộ lọc): {string.Join(", ", r.Kept.Take(5))}.";
        ed.WriteMessage($"\n[ZALDELIA] {msg}\n      Hoàn tác: gõ U (hoặc Ctrl+Z) một lần.\n");
        ed.Regen();
        Core.Dialogs.Info(msg + "\n\nHoàn tác: gõ U (hoặc Ctrl+Z) một lần.");
    });

    /// <summary>Font + hệ số rộng cho số liệu (Cos / Toạ độ Cos / Số liệu mặt cắt).</summary>
    [CommandMethod("ZALDELIA_FONTSO")]
    public void NumberFontCmd() => CommandGuard.Run("ZALDELIA_FONTSO", (doc, ed) =>
    {
        var cur = OpenPit.NumberFont.Load();
        ed.WriteMessage($"\n[ZALDELIA] Font số liệu hiện tại: {cur.Font}, hệ số rộng {cur.Width:0.##}.");
        // AllowNone lets Enter keep the current font. That returns status None, so the switch is
        // skipped and the width prompt still follows.
        var ko = new PromptKeywordOptions("\nFont số liệu [Isocp/Romans/Simplex/Times/Khac] <giữ nguyên>: ") { AllowNone = true };
        foreach (var k in new[] { "Isocp", "Romans", "Simplex", "Times", "Khac" }) ko.Keywords.Add(k);
        var r = ed.GetKeywords(ko);
        if (r.Status == PromptStatus.Cancel) return;

        if (r.Status == PromptStatus.OK)
        {
            switch (r.StringResult)
            {
                case "Isocp": cur.Font = "isocp.shx"; break;
                case "Romans": cur.Font = "romans.shx"; break;
                case "Simplex": cur.Font = "simplex.shx"; break;
                case "Times": cur.Font = "Times New Roman"; break;
                // Khac asks for a free font name. Cancelling or entering a blank name ends the
                // command with nothing saved, including the width.
                default:
                {
                    var ps = new PromptStringOptions("\nTên font (.shx hoặc tên font TrueType): ") { AllowSpaces = true };
                    var pr = ed.GetString(ps);
                    if (pr.Status != PromptStatus.OK || pr.StringResult.Trim().Length == 0) return;
                    cur.Font = pr.StringResult.Trim();
                    break;
                }
            }
        }

        // Zero and negative values are rejected, and the current width is offered as the default.
        var pd = new PromptDoubleOptions($"\nHệ số rộng <{cur.Width:0.##}>: ")
        { AllowNone = true, AllowNegative = false, AllowZero = false, DefaultValue = cur.Width, UseDefaultValue = true };
        var rd = ed.GetDouble(pd);
        if (rd.Status == PromptStatus.Cancel) return;
        // An entered value is clamped to 0.3–2.0, so 2.5 is stored as 2.0 and 0.1 as 0.3.
        if (rd.Status == PromptStatus.OK) cur.Width = Polyfills.Polyfill.Clamp(rd.Value, 0.3, 2.0);

        // The settings are saved even when nothing changed.
        OpenPit.NumberFont.Save(cur);
        ed.WriteMessage($"\n[ZALDELIA] Đã lưu font số liệu: {cur.Font}, hệ số rộng {cur.Width:0.##}. Áp dụng cho số vẽ từ giờ (vẽ lại điểm cos / mặt cắt để đổi chữ cũ).\n");
    });

    /// <summary>Tạo đủ layer chuẩn còn thiếu (theo danh mục hiện tại) + layer theo kỳ nếu nhập.</summary>
    [CommandMethod("ZALDELIA_LAYER_TAO")]
    public void Create() => CommandGuard.Run("ZALDELIA_LAYER_TAO", (doc, ed) =>
    {
        var specs = LayerCatalog.LoadSpecs();
        // Because AllowSpaces is false, Space ends the input like Enter, so a period is always a
        // single token.
        var pso = new PromptStringOptions("\nKỳ cho layer kế hoạch / thiết kế (vd 2027, 2026Q4 — Enter = không tạo layer theo kỳ): ") { AllowSpaces = false };
        var pr = ed.GetString(pso);
        if (pr.Status != PromptStatus.OK) return;
        // Upper-casing lets "2026q4" validate and be used as "2026Q4". An empty entry passes null
        // below, so no period layers are created.
        var period = pr.StringResult.Trim().ToUpperInvariant();
        if (period.Length > 0 && !LayerStandard.IsPeriod(period))
            throw new UserException($"Kỳ \"{period}\" không hợp lệ (vd 2027, 2026Q4, 2027T03, NT, TK).");

        var created = LayerService.CreateStandard(doc, specs, period.Length > 0 ? period : null, false);
        ed.WriteMessage($"\n[ZALDELIA] Đã tạo {created} layer chuẩn còn thiếu (danh mục {specs.Count} layer{(period.Length > 0 ? ", kỳ " + period : "")}).\n");
    });

    /// <summary>Liệt kê layer chưa đúng chuẩn ZALDELIA (không sửa gì).</summary>
    [CommandMethod("ZALDELIA_LAYER_KIEMTRA")]
    public void Check() => CommandGuard.Run("ZALDELIA_LAYER_KIEMTRA", (doc, ed) =>
    {
        var specs = LayerCatalog.LoadSpecs();
        var layers = LayerService.Analyze(doc.Database, specs);
        // Only layers that Analyze marks as non-standard are listed, and the drawing is not
        // modified.
        var nonStandard = layers.Where(l => !l.IsStandard).ToList();
        ed.WriteMessage(nonStandard.Count == 0
            ? $"\n[ZALDELIA] {layers.Count} layer — tất cả đúng chuẩn ZALDELIA.\n"
            : $"\n[ZALDELIA] {layers.Count} layer, {nonStandard.Count} layer chưa đúng chuẩn ZALDELIA:\n");
        // Output is capped at 60 layers: 75 non-standard layers give 60 rows and then "... và 15
        // layer nữa".
        foreach (var l in nonStandard.Take(60))
        {
            var s = LayerSuggester.Suggest(l.Name, l.Content, LayerCatalog.LoadMapping());
            // An empty suggested target prints as "?". Names are padded to 32 columns and object
            // counts to 7 so the rows line up.
            ed.WriteMessage($"   {l.Name,-32} {l.Content.Total,7:N0} đt   → {(s.Target.Length > 0 ? s.Target : "?")}\n");
        }
        if (nonStandard.Count > 60) ed.WriteMessage($"   ... và {nonStandard.Count - 60} layer nữa.\n");
        if (nonStandard.Count > 0) ed.WriteMessage("   Gom về chuẩn: ZALDELIA_LAYER_CHUAN\n");
    });

    /// <summary>Mở danh mục layer chuẩn trong trình soạn thảo (sửa xong chạy lệnh gì cũng dùng danh mục mới).</summary>
    [CommandMethod("ZALDELIA_LAYER_DANHMUC")]
    public void OpenCatalog() => CommandGuard.Run("ZALDELIA_LAYER_DANHMUC", (_, ed) =>
    {
        LayerCatalog.LoadSpecs(); // bảo đảm file tồn tại
        ed.WriteMessage($"\n[ZALDELIA] Danh mục layer chuẩn: {LayerCatalog.CatalogPath}\n      Sửa xong lưu file, lần chạy lệnh sau sẽ dùng danh mục mới.\n");
        // Notepad edits the file directly. Saving there changes the write time, so the next
        // LoadSpecs rereads the file instead of using its cache.
        Process.Start(new ProcessStartInfo("notepad.exe", $"\"{LayerCatalog.CatalogPath}\"") { UseShellExecute = true });
    });

    [CommandMethod("ZALDELIA_LAYER_XUATDM")]
    public void ExportCatalog() => CommandGuard.Run("ZALDELIA_LAYER_XUATDM", (_, ed) =>
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        { Title = "Xuất danh mục layer chuẩn", Filter = "Danh mục (*.json)|*.json", FileName = "danh-muc-layer-ZALDELIA.json" };
        // ShowDialog returns a nullable bool, so any result other than true ends the command
        // without writing a file.
        if (dlg.ShowDialog() != true) return;
        LayerCatalog.ExportSpecs(dlg.FileName);
        ed.WriteMessage($"\n[ZALDELIA] Đã xuất danh mục layer chuẩn: {dlg.FileName}\n");
    });

    [CommandMethod("ZALDELIA_LAYER_NHAPDM")]
    public void ImportCatalog() => CommandGuard.Run("ZALDELIA_LAYER_NHAPDM", (_, ed) =>
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        { Title = "Nhập danh mục layer chuẩn của phòng", Filter = "Danh mục (*.json)|*.json" };
        if (dlg.ShowDialog() != true) return;
        // ImportSpecs replaces the whole catalogue, or throws a UserException when the file has no
        // well-formed layer, in which case the old catalogue stays.
        var n = LayerCatalog.ImportSpecs(dlg.FileName);
        ed.WriteMessage($"\n[ZALDELIA] Đã nhập danh mục {n} layer chuẩn (thay danh mục cũ).\n");
    });
}
