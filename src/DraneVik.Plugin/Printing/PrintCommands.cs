/*
 * Registers the drawing-sheet plotting commands with AutoCAD and hands each one to the shared
 * PrintController singleton, so the region, the sheet list, the selected frame, the status and the
 * last output folder stay the same whether an action comes from the panel or from a typed command.
 * Commands that work on the drawing go through Run, which supplies the active document and shows
 * any UserException in the controller status. Commands that only open a window or touch controller
 * state call CommandGuard directly. The batch command runs the whole sequence itself: plan dialog,
 * runner, summary, remembered output and result window.
 */
using System;
using System.Linq;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using DraneVik.Plugin.Features.Printing.UI;
using DraneVik.Plugin.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>
/// In bản vẽ: mở giao diện <c>ZALDELIA_PLOT</c>; các lệnh menu con cho tối thiểu:
/// chọn phạm vi, quét tờ in, zoom, in sang PDF, thiết lập.
/// </summary>
public class PrintCommands
{
    /// <summary>Controller dùng chung — cùng một trạng thái với giao diện và với các lệnh rời.</summary>
    private static PrintController C => PrintController.Instance;

    /// <summary>
    /// Passes the active document to the command body. A UserException is written to the controller
    /// status with a warning sign and then rethrown, so CommandGuard still receives it.
    /// </summary>
    private static void Run(string name, Action<Document> body) =>
        CommandGuard.Run(name, _ =>
        {
            try { body(AcadApp.DocumentManager.MdiActiveDocument); }
            catch (UserException ex) { C.Status = "⚠ " + ex.Message; throw; }
        });

    /// <summary>Mở bảng điều khiển in bản vẽ (lệnh chính).</summary>
    [CommandMethod("ZALDELIA_PLOT")]
    public void Panel() =>
        CommandGuard.Run("ZALDELIA_PLOT", _ => ZaldeliaPalette.Show("print"));

    /// <summary>Chọn vùng cần in.</summary>
    [CommandMethod("ZALDELIA_IN_CHONVUNG", CommandFlags.UsePickSet)]
    public void SelectRegion() => Run("ZALDELIA_IN_CHONVUNG", d => C.SelectRegion(d));

    /// <summary>Chọn theo khung vẽ bao ngoài.</summary>
    [CommandMethod("ZALDELIA_IN_KHUNGTONG")]
    public void SelectByContainer() =>
        Run("ZALDELIA_IN_KHUNGTONG", d => C.SelectByContainer(d));

    /// <summary>Quét tờ in theo phạm vi hiện tại và liệt kê.</summary>
    [CommandMethod("ZALDELIA_IN_QUET")]
    public void ScanAll() => Run("ZALDELIA_IN_QUET", d => C.ScanAll(d));

    /// <summary>Chọn các khung cần in.</summary>
    [CommandMethod("ZALDELIA_IN_CHONKHUNG")]
    public void PickFrames() => Run("ZALDELIA_IN_CHONKHUNG", d => C.PickFrames(d));

    /// <summary>In một vùng bất kỳ theo hai góc.</summary>
    [CommandMethod("ZALDELIA_IN_2GOC")]
    public void PickWindow() => Run("ZALDELIA_IN_2GOC", d => C.PickWindow(d));

    /// <summary>Cách tìm tờ: nhận ra theo kích thước của khung mẫu.</summary>
    [CommandMethod("ZALDELIA_IN_KHUNGMAU")]
    public void PickSample() => Run("ZALDELIA_IN_KHUNGMAU", d => C.PickRule(d, FrameRuleKind.SampleSize));

    /// <summary>Cách tìm tờ: theo tên block khung vẽ.</summary>
    [CommandMethod("ZALDELIA_IN_BLOCKMAU")]
    public void PickBlock() => Run("ZALDELIA_IN_BLOCKMAU", d => C.PickRule(d, FrameRuleKind.Block));

    /// <summary>Cách tìm tờ: theo lớp chứa khung vẽ.</summary>
    [CommandMethod("ZALDELIA_IN_LAYERMAU")]
    public void PickLayer() => Run("ZALDELIA_IN_LAYERMAU", d => C.PickRule(d, FrameRuleKind.Layer));

    /// <summary>Zoom tới khung đã chọn.</summary>
    [CommandMethod("ZALDELIA_IN_ZOOM")]
    public void Zoom() => Run("ZALDELIA_IN_ZOOM", d =>
    {
        // Zoom needs a row already selected in the sheet list. Without one, this UserException
        // ends the command, and Run puts its message in the status.
        if (C.SelectedFrame == null) throw new UserException("Chọn một dòng trong danh sách tờ trước rồi bấm Zoom (hoặc nháy đúp dòng đó).");
        C.ZoomTo(d, C.SelectedFrame);
    });

    /// <summary>In ra PDF.</summary>
    [CommandMethod("ZALDELIA_IN_PDF", CommandFlags.UsePickSet)]
    public void Plot() => Run("ZALDELIA_IN_PDF", d => C.Plot(d, null));

    /// <summary>In ra máy in giấy đã cài.</summary>
    [CommandMethod("ZALDELIA_IN_MAYIN", CommandFlags.UsePickSet)]
    public void PlotPrinter() => Run("ZALDELIA_IN_MAYIN", d =>
    {
        // A null result means no paper printer was found. It becomes a user-facing error, so Plot
        // is never called with null from this command.
        var printer = C.ResolvePaperPrinter()
                      ?? throw new UserException("Máy này chưa có máy in giấy nào.");
        // Passing a printer sends the job to paper. The PDF command passes null instead.
        C.Plot(d, printer);
    });

    /// <summary>Hộp thoại thiết lập in.</summary>
    [CommandMethod("ZALDELIA_IN_THIETLAP")]
    public void Settings() => CommandGuard.Run("ZALDELIA_IN_THIETLAP",
        _ => ProfileSettingsWindow.ShowDialog(0));

    /// <summary>Mở thẳng phần quy tắc trong thiết lập.</summary>
    [CommandMethod("ZALDELIA_IN_QUYTAC")]
    public void Rules() => CommandGuard.Run("ZALDELIA_IN_QUYTAC",
        _ => ProfileSettingsWindow.ShowDialog(4));

    /// <summary>Bỏ trắng danh sách tờ đang giữ.</summary>
    [CommandMethod("ZALDELIA_IN_XOA")]
    public void Clear() => CommandGuard.Run("ZALDELIA_IN_XOA", _ => C.ClearList());

    /// <summary>Mở thư mục chứa các PDF vừa in.</summary>
    [CommandMethod("ZALDELIA_IN_THUMUC")]
    public void OpenFolder() => CommandGuard.Run("ZALDELIA_IN_THUMUC", _ => C.OpenLastFolder());

    /// <summary>In hàng loạt nhiều bản vẽ, gộp một PDF.</summary>
    [CommandMethod("ZALDELIA_IN_NHIEUFILE", CommandFlags.Session)]
    public void BatchPrint()
    {
        // With the Session flag the command runs in the application context rather than one
        // document's context. It does not use Run, so a UserException here does not update the
        // status.
        CommandGuard.Run("ZALDELIA_IN_NHIEUFILE", _ =>
        {
            var plan = BatchPrintWindow.Ask();
            // A null plan means the dialog returned no plan. The command then ends without
            // printing or changing the status.
            if (plan == null) return;

            // Timed from just after the dialog closes, so the reported seconds cover printing and
            // merging only.
            var watch = System.Diagnostics.Stopwatch.StartNew();
            C.Status = $"Đang in {plan.Files.Count} bản vẽ...";
            // Say receives the runner's progress lines. UserBreak is polled so pressing Esc can
            // stop the batch, which shows up as result.Cancelled.
            var result = BatchPrintRunner.Run(plan, Say, () => HostApplicationServices.Current.UserBreak());

            // Files that were reduced or failed both count as problems in the summary.
            var problem = result.Items.Count(i => i.State is BatchItemState.Reduced or BatchItemState.Failed);
            // For example, 4 of 5 files printed, 12 sheets, 36.6 s and one failure gives "✔ In
            // xong 4/5 bản vẽ, 12 tờ trong 37 giây · 1 bản vẽ bỏ qua / lỗi". The ":0" format
            // rounds to whole seconds.
            var line = (result.Cancelled ? "Đã dừng giữa chừng — " : "✔ ")
                       + $"In xong {result.Printed}/{result.Items.Count} bản vẽ, {result.Sheets} tờ trong {watch.Elapsed.TotalSeconds:0} giây"
                       + (problem > 0 ? $"  ·  {problem} bản vẽ bỏ qua / lỗi" : "")
                       + (result.MergedFile != null ? $"  ·  PDF chung {result.MergedPages} trang: {System.IO.Path.GetFileName(result.MergedFile)}" : "");
            Say(line);
            Log.Info($"In nhiều bản vẽ: {line} -> {result.OutputFolder}");
            // Nhớ ngay, trước khi màn kết quả hiện ra.
            C.RememberOutput(result.OutputFolder,
                             result.MergedFile ?? result.Items.SelectMany(i => i.Files).FirstOrDefault());
            // Replaces the progress text set before the run with the final summary.
            C.Status = line;
            // Rows are numbered from 1 in the order the runner returned the items.
            var rows = result.Items.Select((i, n) => new ResultRow(
                n + 1, System.IO.Path.GetFileName(i.Path),
                BatchPrintRunner.StateText(i.State), i.Note, i.Path)).ToList();
            // The merged PDF opens only if one was produced and the setting allows it. It opens
            // before the result window appears.
            if (result.MergedFile != null && BatchPrintSettings.Current.OpenAfter)
                PrintWorkflow.OpenFile(result.MergedFile);
            BatchResultWindow.ShowResult("Kết quả in nhiều bản vẽ", line, rows,
                                         result.MergeNotes, result.OutputFolder, result.MergedFile);
        });
    }

    /// <summary>Ghép các PDF rời thành một tệp.</summary>
    [CommandMethod("ZALDELIA_IN_GHEPPDF")]
    public void MergePdf() => CommandGuard.Run("ZALDELIA_IN_GHEPPDF", _ => PdfMergeWindow.ShowDialog(null));

    /// <summary>
    /// Writes to the active document's command line, starting on a new line. With no active
    /// document, the null-conditional skips the message silently.
    /// </summary>
    private static void Say(string line) =>
        Application.DocumentManager.MdiActiveDocument?.Editor.WriteMessage("\n[ZALDELIA] " + line);
}
