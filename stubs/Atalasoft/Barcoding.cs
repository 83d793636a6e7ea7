// Stand-in for Atalasoft.Barcoding.Writing: the bar code writer that draws a code into a GDI+
// rectangle. ZXing.Net encodes the value; the modules are filled as black rectangles scaled to the
// rectangle given.
using System;
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace Atalasoft.Barcoding.Writing
{
    public enum BarcodeStyle
    {
        Code128,
    }

    public enum LayoutMode
    {
        Normal,
    }

    public class BarcodeWriter : IDisposable
    {
        public BarcodeStyle Style { get; set; } = BarcodeStyle.Code128;
        public float ModuleRatio { get; set; } = 1f;
        public int ModuleWidth { get; set; } = 1;
        public LayoutMode LayoutMode { get; set; }
        public bool DisplayCaption { get; set; } = true;

        public void Render(string value, Graphics graphics, Rectangle bounds)
        {
            var bars = new MultiFormatWriter().encode(value, BarcodeFormat.CODE_128, 0, 0);
            int captionHeight = DisplayCaption ? Math.Min(bounds.Height / 4, 14) : 0;
            float module = Math.Max((float)bounds.Width / bars.Width, ModuleWidth);
            FillModules(graphics, bars, new RectangleF(bounds.X, bounds.Y, module * bars.Width, bounds.Height - captionHeight));
            if (captionHeight > 0)
            {
                using var font = new Font(FontFamily.GenericSansSerif, captionHeight * 0.7f, GraphicsUnit.Pixel);
                graphics.DrawString(value, font, Brushes.Black, new RectangleF(bounds.X, bounds.Bottom - captionHeight, bounds.Width, captionHeight),
                    new StringFormat { Alignment = StringAlignment.Center });
            }
        }

        /// <summary>Fills the dark modules of an encoded code, row by row, over the area.</summary>
        static void FillModules(Graphics graphics, BitMatrix modules, RectangleF area)
        {
            float w = area.Width / modules.Width, h = area.Height / modules.Height;
            for (int y = 0; y < modules.Height; y++)
                for (int x = 0; x < modules.Width; x++)
                    if (modules[x, y])
                        graphics.FillRectangle(Brushes.Black, area.X + x * w, area.Y + y * h, w, h);
        }

        public void Dispose() { }
    }
}
