using System;
using System.Collections.Generic;
using System.Drawing;
using Color = System.Drawing.Color;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using BelsaVia;
using RevitNameSpaceUT;
using utilsNameSpace;

namespace SymbolManager
{
    /// <summary>
    /// Adds annotation families to the symbol library: each .rfa is copied into the library folder
    /// with a preview image of its lines beside it, under the same name, for the picker to list.
    /// </summary>
    public class createPNG
    {
        public const int size = 64;

        public createPNG(string[] rfaNames)
        {
            Directory.CreateDirectory(config.annotationLibraryFolder);
            foreach (string rfa in rfaNames)
            {
                try
                {
                    string target = config.annotationLibraryFolder + Path.GetFileName(rfa);
                    if (!string.Equals(Path.GetFullPath(rfa), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
                        File.Copy(rfa, target, true);
                    draw(target, Path.ChangeExtension(target, ".png"));
                }
                catch (Exception ex)
                {
                    log.warn(log.eApp.SymbolManager, "createPNG: " + rfa + " | " + ex.GetType().Name + ": " + ex.Message);
                }
            }
        }

        /// <summary>Draws the family's lines, black on white, into a square PNG.</summary>
        private static void draw(string rfa, string png)
        {
            Document family = RevitUT.revitInfo.app.OpenDocumentFile(rfa);
            List<List<XYZ>> polylines;
            try
            {
                polylines = new FilteredElementCollector(family).OfClass(typeof(CurveElement)).Cast<CurveElement>()
                    .Select(c => c.GeometryCurve.Tessellate().ToList()).ToList();
            }
            finally
            {
                family.Close(false);
            }

            var cs = new CoordinateSystem(polylines.SelectMany(p => p), size);
            using (var bitmap = new Bitmap(size, size))
            using (Graphics g = Graphics.FromImage(bitmap))
            using (var pen = new Pen(Color.Black, 1))
            {
                g.Clear(Color.White);
                foreach (List<XYZ> line in polylines.Where(p => p.Count > 1))
                    g.DrawLines(pen, line.Select(cs.toPixel).ToArray());
                bitmap.Save(png, ImageFormat.Png);
            }
        }
    }
}
