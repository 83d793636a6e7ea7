// Stand-in for OxyPlot.Wpf's PNG export: the plot model is drawn by OxyPlot.SkiaSharp's exporter at
// the size asked for.
using System.IO;

namespace OxyPlot.Wpf
{
    public class PngExporter : IExporter
    {
        public int Width { get; set; } = 600;
        public int Height { get; set; } = 400;

        public void Export(IPlotModel model, Stream stream) =>
            new OxyPlot.SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);
    }

    public static class ExporterExtensions
    {
        public static void ExportToFile(this IExporter exporter, IPlotModel model, string path)
        {
            using var stream = File.Create(path);
            exporter.Export(model, stream);
        }
    }
}
