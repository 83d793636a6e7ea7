// Stand-in for AutoCAD's plot engine. It renders nothing (a renderer is not rebuilt): a plot to a
// file from a PDF device writes a PDF with one empty page per sheet, of the sheet's size and
// orientation, so that the files of a plot run exist and can be merged, split and counted. Paper
// plots are only written to the command line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;

namespace Autodesk.AutoCAD.PlottingServices
{
    public enum ProcessPlotState { NotPlotting, ForegroundPlotting, BackgroundPlotting }
    public enum MatchingPolicy { MatchDisabled, MatchEnabled, MatchEnabledCustom, MatchEnabledTmpCustom }

    public static class PlotFactory
    {
        public static ProcessPlotState ProcessPlotState { get; internal set; }

        public static PlotEngine CreatePublishEngine() => new PlotEngine();
        public static PlotEngine CreatePreviewEngine(int flags) => new PlotEngine();
    }

    public sealed class PlotInfo
    {
        public ObjectId Layout { get; set; }
        public PlotSettings OverrideSettings { get; set; }
        public PlotSettings ValidatedSettings { get; internal set; }
        public string DeviceOverride { get; set; }
    }

    public sealed class PlotInfoValidator
    {
        public MatchingPolicy MediaMatchingPolicy { get; set; }

        /// <summary>The settings to plot with: the override, else the layout's own.</summary>
        public void Validate(PlotInfo info)
        {
            var settings = info.OverrideSettings
                ?? (PlotSettings)info.Layout.Database?.Find(info.Layout.HandleValue)
                ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "PlotInfo has no layout");
            if (settings.PlotConfigurationName == "None")
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No plot device is set");
            info.ValidatedSettings = settings;
        }
    }

    public sealed class PlotPageInfo
    {
        public int EntityCount { get; internal set; }
    }

    public sealed class PlotEngine : IDisposable
    {
        private readonly List<(double W, double H)> _pages = new List<(double W, double H)>();
        private string _file;
        private string _device;

        public bool IsBackgroundPackaging => false;

        public void BeginPlot(PlotProgressDialog dialog, object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.ForegroundPlotting;

        public void BeginDocument(PlotInfo info, string documentName, object parameters, int copies, bool plotToFile, string fileName)
        {
            _file = plotToFile ? fileName : null;
            _device = info.ValidatedSettings?.PlotConfigurationName ?? "";
            _pages.Clear();
        }

        public void BeginPage(PlotPageInfo pageInfo, PlotInfo plotInfo, bool lastPage, object parameters)
        {
            var s = plotInfo.ValidatedSettings ?? throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "PlotInfo is not validated");
            bool turned = s.PlotRotation == PlotRotation.Degrees090 || s.PlotRotation == PlotRotation.Degrees270;
            _pages.Add(turned ? (s.PlotPaperSize.Y, s.PlotPaperSize.X) : (s.PlotPaperSize.X, s.PlotPaperSize.Y));
        }

        public void BeginGenerateGraphics(object parameters) { }
        public void EndGenerateGraphics(object parameters) { }
        public void EndPage(object parameters) { }

        public void EndDocument(object parameters)
        {
            if (_file != null && _device.IndexOf("PDF", StringComparison.OrdinalIgnoreCase) >= 0) WritePdf(_file, _pages);
            Console.WriteLine($"[plot] {_pages.Count} sheet(s) on {_device}" + (_file != null ? " -> " + _file : ""));
        }

        public void EndPlot(object parameters) => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;

        public void Dispose() => PlotFactory.ProcessPlotState = ProcessPlotState.NotPlotting;

        /// <summary>A plain PDF 1.4: catalog, page tree and one empty page per size (mm).</summary>
        private static void WritePdf(string path, List<(double W, double H)> pages)
        {
            var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", null };
            var kids = new StringBuilder();
            foreach (var (w, h) in pages)
            {
                int pageNo = objects.Count + 1;
                objects.Add(string.Format(CultureInfo.InvariantCulture,
                    "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {0:0.###} {1:0.###}] /Contents {2} 0 R /Resources << >> >>",
                    w * 72 / 25.4, h * 72 / 25.4, pageNo + 1));
                objects.Add("<< /Length 0 >>\nstream\n\nendstream");
                kids.Append(pageNo).Append(" 0 R ");
            }
            objects[1] = $"<< /Type /Pages /Kids [{kids}] /Count {pages.Count} >>";
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Count; i++)
            {
                offsets.Add(Encoding.ASCII.GetByteCount(pdf.ToString()));
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = Encoding.ASCII.GetByteCount(pdf.ToString());
            pdf.Append("xref\n0 ").Append(objects.Count + 1).Append("\n0000000000 65535 f \n");
            foreach (int o in offsets) pdf.Append(o.ToString("0000000000", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Count + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
        }
    }
}
