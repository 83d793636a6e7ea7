using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Autodesk.Revit.DB;

namespace SymbolManager
{
    /// <summary>
    /// Maps an annotation's plan (X right, Y up, in feet) onto a square image of the given size in
    /// pixels (Y down), keeping the drawing's proportions and centring it inside the margin.
    /// </summary>
    public class CoordinateSystem
    {
        private readonly double minX, minY, scale;
        private readonly float offsetX, offsetY;

        public CoordinateSystem(IEnumerable<XYZ> points, int pixels, int margin = 2)
        {
            List<XYZ> all = points.ToList();
            if (all.Count == 0) all.Add(XYZ.Zero);
            minX = all.Min(p => p.X);
            minY = all.Min(p => p.Y);
            double width = all.Max(p => p.X) - minX, height = all.Max(p => p.Y) - minY;
            double extent = Math.Max(width, height);
            int inside = pixels - 2 * margin;
            scale = extent > 0 ? inside / extent : 0;
            offsetX = (float)(margin + (inside - width * scale) / 2);
            offsetY = (float)(margin + (inside - height * scale) / 2);
            Pixels = pixels;
        }

        public int Pixels { get; }

        public PointF toPixel(XYZ p) =>
            new PointF(offsetX + (float)((p.X - minX) * scale), Pixels - offsetY - (float)((p.Y - minY) * scale));
    }
}
