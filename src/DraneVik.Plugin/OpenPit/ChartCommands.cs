/*
 * Draws a volume chart into the active drawing as one command: the dialog is filled from stored
 * settings and from the results available in the drawing, the confirmed settings are stored, and
 * the chart data is computed and laid out to the frame. Only after that is the user asked for the
 * lower-left corner, and the chart is drawn there. Cancelling the dialog or the point prompt
 * leaves the drawing unchanged.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// ZALDELIA_LT_BIEUDO — Biểu đồ khối lượng (Q13, phạm vi người dùng): đào/đắp theo mức, diện tích + V lũy kế
/// theo mặt cắt, dự kiến/thực hiện theo kỳ — vẽ THẲNG vào bản vẽ (đường + hatch đặc + chữ), không qua
/// Excel; số trên biểu đồ = số của bảng khối lượng. Lệnh mỏng: hộp thoại → <see cref="ChartLayout"/> →
/// dựng đối tượng (<see cref="ChartService"/>) → điểm đặt.
/// </summary>
public class ChartCommands
{
    [CommandMethod("ZALDELIA_LT_BIEUDO")]
    public void Chart() => CommandGuard.Run("ZALDELIA_LT_BIEUDO", ed => Run(AcadApp.DocumentManager.MdiActiveDocument, ed));

    internal static void Run(Document doc, Editor ed)
    {
        var load = ChartService.Load();
        var sources = ChartService.Sources(doc.Database);
        var s = UI.ChartDialog.Show(load, sources);
        // A null result means the dialog was cancelled, so nothing is stored, computed or drawn.
        if (s is null)
            return;
        // The settings are stored before the build and layout run, so they are remembered even
        // when the frame turns out too small.
        ChartService.Save(s);
        ChartBuild build = ChartService.Build(doc, s);
        var layout = ChartLayout.Build(build.Data, s.Width, s.Height, s.TextHeight, s.ValueLabels, s.Grid);
        // This check runs before the point prompt, so the user is never asked to place a chart
        // that cannot be laid out.
        if (layout.Error is not null)
            throw new UserException(layout.Error);
        PromptPointResult pp = ed.GetPoint(
            $"\nChọn điểm đặt biểu đồ (góc dưới trái, khung {s.Width:0.##} × {s.Height:0.##} m): ");
        if (pp.Status != PromptStatus.OK)
            return; // huỷ — không động vào bản vẽ
        // GetPoint returns the point in the current UCS, and the UCS matrix converts it to world
        // coordinates for drawing. The tag lets a chart drawn again from the same source replace
        // the earlier one.
        int created = ChartService.Draw(doc, layout,
            pp.Value.TransformBy(ed.CurrentUserCoordinateSystem), build.Tag, s.TextHeight);
        // The kind name is lowercased because it sits mid-sentence, and the same text goes to the
        // command line and the log.
        var summary = $"Đã vẽ biểu đồ {ChartService.KindName(s.Kind).ToLowerInvariant()}: {build.Summary} — " +
                      $"{created} đối tượng, layer KL-BIEU_DO.";
        ed.WriteMessage($"\n[ZALDELIA] {summary}\n");
        Log.Info($"ZALDELIA_LT_BIEUDO {summary}");
    }
}
