using System;
using System.Drawing;
using ZXing;

namespace AtalaSupportUtils
{
    /// <summary>
    /// Draws a value as a QR code into a rectangle of a GDI+ drawing; the code is encoded by
    /// ZXing.Net and its dark modules filled, square, centred in the rectangle.
    /// </summary>
    public class QRCodeBarcodeWriter : IDisposable
    {
        public void Render(string value, Graphics graphics, Rectangle bounds)
        {
            var modules = new MultiFormatWriter().encode(value, BarcodeFormat.QR_CODE, 0, 0);
            float size = Math.Min(bounds.Width, bounds.Height);
            float module = size / Math.Max(modules.Width, modules.Height);
            float left = bounds.X + (bounds.Width - size) / 2, top = bounds.Y + (bounds.Height - size) / 2;
            for (int y = 0; y < modules.Height; y++)
                for (int x = 0; x < modules.Width; x++)
                    if (modules[x, y])
                        graphics.FillRectangle(Brushes.Black, left + x * module, top + y * module, module, module);
        }

        public void Dispose()
        {
        }
    }
}
