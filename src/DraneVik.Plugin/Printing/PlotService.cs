/*
 * AutoCAD's plot engine as the printing feature uses it: the device and plot-style lists, the
 * sheets a device offers (read once per device and kept), the choice of the device to print on,
 * and the plotting of prepared sheet jobs to a device or a file. One PlotDocument call is one
 * plot document: every job a page, cancellation checked between pages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.PlottingServices;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Printing.Logic;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace DraneVik.Plugin.Features.Printing;

/// <summary>Kết quả một lần in.</summary>
public enum PlotOutcome
{
    Done,
    /// <summary>Hủy trước khi in xong: không giữ gì.</summary>
    Cancelled,
    /// <summary>Bấm Hủy khi tờ cuối đang in: các tờ có thể đã đủ.</summary>
    CancelledAfterLastSheet,
}

public static class PdfDevice
{
    public static string NotPdfMessage(string device) =>
        $"Máy in \"{device}\" không tạo ra file PDF — chọn máy in PDF (ví dụ DWG To PDF.pc3) trong hồ sơ in.";
}

/// <summary>Máy in, khổ giấy và lệnh in của AutoCAD.</summary>
public static class PlotService
{
    private static readonly Dictionary<string, IReadOnlyList<MediaInfo>> MediaCache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Words in the names of devices that write files rather than paper.</summary>
    private static readonly string[] FileDeviceWords = { "PDF", "DWF", "PublishToWeb", "PNG", "JPG", "JPEG", "TIF", "BMP" };

    /// <summary>Các máy in (.pc3 và máy in Windows) và các bảng nét (.ctb/.stb) trên máy này.</summary>
    public static (List<string> Devices, List<string> StyleSheets) GetDeviceLists()
    {
        PlotSettingsValidator psv = PlotSettingsValidator.Current;
        using var ps = new PlotSettings(true);
        psv.RefreshLists(ps);
        return (psv.GetPlotDeviceList().Cast<string>().ToList(), psv.GetPlotStyleSheetList().Cast<string>().ToList());
    }

    public static bool IsUsableDevice(string device) =>
        !string.IsNullOrWhiteSpace(device) && !device.Equals("None", StringComparison.OrdinalIgnoreCase);

    public static bool IsPdfDevice(string? device) =>
        !string.IsNullOrEmpty(device) && device!.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0;

    public static bool IsFileDevice(string device) =>
        FileDeviceWords.Any(w => device.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0);

    /// <summary>
    /// Máy in của hồ sơ nếu máy này có; hồ sơ để trống thì máy in giấy đã chọn (hoặc mặc định).
    /// </summary>
    public static string ResolveDevice(string? saved, IReadOnlyList<string> devices)
    {
        if (!string.IsNullOrEmpty(saved))
            return devices.FirstOrDefault(d => d.Equals(saved, StringComparison.OrdinalIgnoreCase))
                ?? throw new UserException($"Máy này không có máy in \"{saved}\" của hồ sơ — chọn máy in khác trong hồ sơ in.");
        return PaperPrinterChoice.Resolve(PrintSession.Settings.PrinterDevice, devices.Where(d => !IsFileDevice(d)).ToList())
            ?? throw new UserException("Máy này chưa có máy in giấy nào.");
    }

    /// <summary>Các khổ giấy của máy in, mm; đọc một lần rồi giữ lại.</summary>
    public static IReadOnlyList<MediaInfo> GetMedia(string device)
    {
        if (MediaCache.TryGetValue(device, out var known)) return known;
        PlotSettingsValidator psv = PlotSettingsValidator.Current;
        var list = new List<MediaInfo>();
        using (var ps = new PlotSettings(true))
        {
            try
            {
                psv.SetPlotConfigurationName(ps, device, null);
                psv.RefreshLists(ps);
                psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
                foreach (string name in psv.GetCanonicalMediaNameList(ps))
                {
                    psv.SetCanonicalMediaName(ps, name);
                    Point2d size = ps.PlotPaperSize;
                    Extents2d m = ps.PlotPaperMargins;
                    list.Add(new MediaInfo(name, size.X, size.Y, m.MinPoint.X, m.MinPoint.Y, m.MaxPoint.X, m.MaxPoint.Y));
                }
            }
            catch (Autodesk.AutoCAD.Runtime.Exception ex)
            {
                throw new UserException($"Không đọc được khổ giấy của máy in \"{device}\" ({ex.Message}).");
            }
        }
        MediaCache[device] = list;
        return list;
    }

    /// <summary>Quên danh sách khổ đã đọc (sau khi thêm khổ mới cho máy in).</summary>
    public static void ForgetMedia(string device) => MediaCache.Remove(device);

    /// <summary>
    /// In các tờ thành một tài liệu: ra <paramref name="outFile"/> khi có, không thì gửi tới máy in.
    /// Lưu ý (bảng nét thiếu…) ghi vào <paramref name="notices"/>.
    /// </summary>
    public static PlotOutcome PlotDocument(Document doc, IReadOnlyList<SheetJob> jobs, PlotOptions options,
        string? outFile, List<string> notices, PlotProgress progress)
    {
        if (jobs.Count == 0) return PlotOutcome.Done;
        if (PlotFactory.ProcessPlotState != ProcessPlotState.NotPlotting)
            throw new UserException("AutoCAD đang in việc khác — chờ in xong rồi in lại.");
        Database db = doc.Database;
        PlotSettingsValidator psv = PlotSettingsValidator.Current;
        object background = AcadApp.GetSystemVariable("BACKGROUNDPLOT");
        object shx = AcadApp.GetSystemVariable("PDFSHX");
        AcadApp.SetSystemVariable("BACKGROUNDPLOT", (short)0);
        AcadApp.SetSystemVariable("PDFSHX", (short)(options.PdfShxComments ? 1 : 0));
        try
        {
            using Transaction tr = db.TransactionManager.StartTransaction();
            using PlotEngine engine = PlotFactory.CreatePublishEngine();
            PlotProgressDialog dlg = progress.Dialog;
            engine.BeginPlot(dlg, null);
            bool cancelled = false;
            for (int i = 0; i < jobs.Count; i++)
            {
                if (progress.Cancelled) { cancelled = true; break; }
                SheetJob job = jobs[i];
                PlotInfo info = Prepare(db, tr, psv, job, options, notices);
                if (i == 0) engine.BeginDocument(info, doc.Name, null, Math.Max(1, options.Copies), outFile != null, outFile);
                dlg.OnBeginSheet();
                dlg.SheetProgressPos = 0;
                engine.BeginPage(new PlotPageInfo(), info, i == jobs.Count - 1, null);
                engine.BeginGenerateGraphics(null);
                engine.EndGenerateGraphics(null);
                engine.EndPage(null);
                dlg.SheetProgressPos = 100;
                dlg.OnEndSheet();
                progress.Done++;
                dlg.PlotProgressPos = progress.Done * 100 / progress.Total;
            }
            engine.EndDocument(null);
            engine.EndPlot(null);
            tr.Commit();
            if (cancelled) return PlotOutcome.Cancelled;
            return progress.Cancelled ? PlotOutcome.CancelledAfterLastSheet : PlotOutcome.Done;
        }
        finally
        {
            AcadApp.SetSystemVariable("BACKGROUNDPLOT", background);
            AcadApp.SetSystemVariable("PDFSHX", shx);
        }
    }

    /// <summary>
    /// The plot settings of one sheet: the frame's window on the chosen sheet, turned to the
    /// sheet's orientation, at the planned scale or fitted. A whole layout printed with its own
    /// page setup only gets the device and sheet.
    /// </summary>
    private static PlotInfo Prepare(Database db, Transaction tr, PlotSettingsValidator psv, SheetJob job,
        PlotOptions options, List<string> notices)
    {
        PlotFrame frame = job.Frame;
        ObjectId layoutId = frame.SpaceName == "Model"
            ? ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead)).LayoutId
            : LayoutManager.Current.GetLayoutId(frame.SpaceName);
        if (layoutId.IsNull) throw new UserException($"Không thấy bố cục \"{frame.SpaceName}\" của tờ #{frame.Number}.");
        var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForRead);
        var ps = new PlotSettings(layout.ModelType);
        ps.CopyFrom(layout);
        psv.SetPlotConfigurationName(ps, options.Device, job.Media.CanonicalName);
        if (!(frame.IsWholeLayout && options.UseLayoutPageSetup))
        {
            psv.SetPlotPaperUnits(ps, PlotPaperUnit.Millimeters);
            Rect2 b = frame.Bounds;
            psv.SetPlotWindowArea(ps, new Extents2d(b.MinX, b.MinY, b.MaxX, b.MaxY));
            psv.SetPlotType(ps, PlotType.Window);
            psv.SetPlotRotation(ps, frame.IsLandscape == job.Media.IsLandscape ? PlotRotation.Degrees000 : PlotRotation.Degrees090);
            if (job.MmPerUnit is double mmPerUnit)
            {
                psv.SetUseStandardScale(ps, false);
                psv.SetCustomPrintScale(ps, new CustomScale(mmPerUnit, 1));
            }
            else
            {
                psv.SetUseStandardScale(ps, true);
                psv.SetStdScaleType(ps, StdScaleType.ScaleToFit);
            }
            psv.SetPlotCentered(ps, options.Center);
        }
        if (!string.IsNullOrEmpty(options.StyleSheet))
        {
            if (psv.GetPlotStyleSheetList().Cast<string>().Any(s => s.Equals(options.StyleSheet, StringComparison.OrdinalIgnoreCase)))
                psv.SetCurrentStyleSheet(ps, options.StyleSheet);
            else
            {
                string note = $"Máy này không có bảng nét \"{options.StyleSheet}\" — in bằng bảng nét của bố cục.";
                if (!notices.Contains(note)) notices.Add(note);
            }
        }
        ps.PrintLineweights = options.Lineweights;
        ps.ScaleLineweights = options.ScaleLineweights;
        ps.PlotTransparency = options.Transparency;
        var info = new PlotInfo { Layout = layoutId, OverrideSettings = ps };
        new PlotInfoValidator { MediaMatchingPolicy = MatchingPolicy.MatchEnabled }.Validate(info);
        return info;
    }
}
