/*
 * Ribbon and window icons drawn in code: a rounded tile whose colour follows the icon's name, with
 * the name's first letter on it; Swatch is a plain tile of one colour (a layer's colour). Images
 * are frozen and kept, one per name and size.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DraneVik.Plugin.UI;

public static class IconFactory
{
    private static readonly Dictionary<string, ImageSource> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static ImageSource Get(string name, int size = 32)
    {
        var key = name + "@" + size;
        if (Cache.TryGetValue(key, out var cached)) return cached;
        var hue = (uint)StringComparer.OrdinalIgnoreCase.GetHashCode(name ?? "") % 360;
        var letter = string.IsNullOrEmpty(name) ? "?" : char.ToUpperInvariant(name[0]).ToString();
        var image = Draw(size, FromHue(hue), letter);
        Cache[key] = image;
        return image;
    }

    public static ImageSource Swatch(byte r, byte g, byte b, int size = 16) => Draw(size, Color.FromRgb(r, g, b), null);

    private static ImageSource Draw(int size, Color fill, string? letter)
    {
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            var brush = new SolidColorBrush(fill);
            brush.Freeze();
            dc.DrawRoundedRectangle(brush, null, new Rect(1, 1, size - 2, size - 2), size / 6.0, size / 6.0);
            if (letter != null)
            {
                var text = new FormattedText(letter, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), size * 0.6, Brushes.White, 1.0);
                dc.DrawText(text, new Point((size - text.Width) / 2, (size - text.Height) / 2));
            }
        }
        var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        return bmp;
    }

    private static Color FromHue(double hue)
    {
        double c = 0.55, x = c * (1 - Math.Abs(hue / 60 % 2 - 1)), m = 0.25;
        var (r, g, b) = hue < 60 ? (c, x, 0.0) : hue < 120 ? (x, c, 0.0) : hue < 180 ? (0.0, c, x) : hue < 240 ? (0.0, x, c) : hue < 300 ? (x, 0.0, c) : (c, 0.0, x);
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }
}
