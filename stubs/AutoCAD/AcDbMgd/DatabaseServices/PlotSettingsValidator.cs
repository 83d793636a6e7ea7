// Stand-in for AutoCAD's PlotSettingsValidator: the plot devices of this "machine" (a fixed list:
// two PDF writers, a DWF writer, the Windows printer), their sheets in millimetres, the plot style
// tables, and the checked changes of a PlotSettings. No printer driver stands behind it.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public sealed class PlotSettingsValidator
    {
        public static PlotSettingsValidator Current { get; } = new PlotSettingsValidator();

        /// <summary>One sheet of a device: canonical name, size and margins (left, bottom, right, top), mm.</summary>
        internal sealed class Media
        {
            public string Name; public double Width, Height, Left, Bottom, Right, Top;
        }

        private static readonly (string Name, double Long, double Short)[] Iso =
        {
            ("A4", 297, 210), ("A3", 420, 297), ("A2", 594, 420), ("A1", 841, 594), ("A0", 1189, 841),
        };

        internal static readonly Dictionary<string, List<Media>> Devices = new Dictionary<string, List<Media>>(StringComparer.OrdinalIgnoreCase)
        {
            ["None"] = new List<Media>(),
            ["DWG To PDF.pc3"] = PdfMedia(),
            ["AutoCAD PDF (General Documentation).pc3"] = PdfMedia(),
            ["DWF6 ePlot.pc3"] = PdfMedia(),
            ["Default Windows System Printer.pc3"] = Iso.Take(2).SelectMany(p => new[]
            {
                new Media { Name = p.Name, Width = p.Short, Height = p.Long, Left = 4.23, Bottom = 4.23, Right = 4.23, Top = 4.23 },
                new Media { Name = p.Name + " (ngang)", Width = p.Long, Height = p.Short, Left = 4.23, Bottom = 4.23, Right = 4.23, Top = 4.23 },
            }).ToList(),
        };

        internal static readonly List<string> StyleSheets = new List<string> { "acad.ctb", "Grayscale.ctb", "monochrome.ctb", "Screening 50%.ctb", "acad.stb" };

        private static List<Media> PdfMedia()
        {
            var list = new List<Media>();
            foreach (var p in Iso)
                foreach (var (w, h) in new[] { (p.Long, p.Short), (p.Short, p.Long) })
                {
                    list.Add(new Media { Name = string.Format(CultureInfo.InvariantCulture, "ISO_full_bleed_{0}_({1:0.00}_x_{2:0.00}_MM)", p.Name, w, h), Width = w, Height = h });
                    list.Add(new Media { Name = string.Format(CultureInfo.InvariantCulture, "ISO_{0}_({1:0.00}_x_{2:0.00}_MM)", p.Name, w, h), Width = w, Height = h, Left = 5.79, Bottom = 17.79, Right = 5.79, Top = 17.79 });
                }
            return list;
        }

        private static List<Media> MediaOf(PlotSettings ps) =>
            Devices.TryGetValue(ps.PlotConfigurationName, out var list) ? list : new List<Media>();

        public StringCollection GetPlotDeviceList()
        {
            var c = new StringCollection();
            c.AddRange(Devices.Keys.ToArray());
            return c;
        }

        public StringCollection GetPlotStyleSheetList()
        {
            var c = new StringCollection();
            c.AddRange(StyleSheets.ToArray());
            return c;
        }

        public StringCollection GetCanonicalMediaNameList(PlotSettings ps)
        {
            var c = new StringCollection();
            c.AddRange(MediaOf(ps).Select(m => m.Name).ToArray());
            return c;
        }

        public void RefreshLists(PlotSettings ps) { }

        /// <summary>Device and sheet; a null sheet keeps the current one if the device has it, else its first.</summary>
        public void SetPlotConfigurationName(PlotSettings ps, string plotDeviceName, string mediaName)
        {
            if (!Devices.ContainsKey(plotDeviceName ?? "")) throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown plot device " + plotDeviceName);
            ps.PlotConfigurationName = Devices.Keys.First(k => k.Equals(plotDeviceName, StringComparison.OrdinalIgnoreCase));
            var media = MediaOf(ps);
            string name = mediaName ?? (media.Any(m => m.Name == ps.CanonicalMediaName) ? ps.CanonicalMediaName : media.FirstOrDefault()?.Name);
            if (name != null) SetCanonicalMediaName(ps, name);
            else ps.CanonicalMediaName = "";
        }

        public void SetCanonicalMediaName(PlotSettings ps, string mediaName)
        {
            var m = MediaOf(ps).FirstOrDefault(x => x.Name == mediaName)
                ?? throw new Runtime.Exception(ErrorStatus.InvalidInput, "Device " + ps.PlotConfigurationName + " has no media " + mediaName);
            ps.CanonicalMediaName = m.Name;
            ps.PlotPaperSize = new Point2d(m.Width, m.Height);
            ps.PlotPaperMargins = new Extents2d(m.Left, m.Bottom, m.Right, m.Top);
        }

        public void SetPlotPaperUnits(PlotSettings ps, PlotPaperUnit units) => ps.PlotPaperUnits = units;
        public void SetPlotRotation(PlotSettings ps, PlotRotation rotation) => ps.PlotRotation = rotation;
        public void SetPlotType(PlotSettings ps, PlotType plotType) => ps.PlotType = plotType;
        public void SetPlotWindowArea(PlotSettings ps, Extents2d window) => ps.PlotWindowArea = window;
        public void SetUseStandardScale(PlotSettings ps, bool useStandard) => ps.UseStandardScale = useStandard;
        public void SetStdScaleType(PlotSettings ps, StdScaleType scaleType) => ps.StdScaleType = scaleType;
        public void SetCustomPrintScale(PlotSettings ps, CustomScale scale) => ps.CustomPrintScale = scale;
        public void SetPlotCentered(PlotSettings ps, bool centered) => ps.PlotCentered = centered;
        public void SetPlotOrigin(PlotSettings ps, Point2d origin) => ps.PlotOrigin = origin;

        public void SetCurrentStyleSheet(PlotSettings ps, string styleSheetName)
        {
            if (!StyleSheets.Contains(styleSheetName, StringComparer.OrdinalIgnoreCase))
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "Unknown plot style table " + styleSheetName);
            ps.CurrentStyleSheet = styleSheetName;
        }
    }
}
