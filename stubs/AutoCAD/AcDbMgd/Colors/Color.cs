// Stand-in for AutoCAD's Autodesk.AutoCAD.Colors: Color (by layer, by block, index or true colour),
// ColorMethod, EntityColor and Transparency. Index colours 1-9 map to their usual RGB values.
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod : byte
    {
        ByLayer = 192,
        ByBlock = 193,
        ByColor = 194,
        ByAci = 195,
        ByPen = 196,
        Foreground = 197,
        LayerOff = 198,
        LayerFrozen = 199,
        None = 200
    }

    public sealed class Color : IEquatable<Color>
    {
        private static readonly byte[][] Aci =
        {
            new byte[] { 0, 0, 0 }, new byte[] { 255, 0, 0 }, new byte[] { 255, 255, 0 }, new byte[] { 0, 255, 0 },
            new byte[] { 0, 255, 255 }, new byte[] { 0, 0, 255 }, new byte[] { 255, 0, 255 }, new byte[] { 255, 255, 255 },
            new byte[] { 128, 128, 128 }, new byte[] { 192, 192, 192 }
        };

        private Color(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method;
            ColorIndex = index;
            Red = r; Green = g; Blue = b;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public string ColorName => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}" : ColorNameForDisplay;
        public string BookName => "";
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
        public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
        public bool IsByAci => ColorMethod == ColorMethod.ByAci;
        public bool IsByColor => ColorMethod == ColorMethod.ByColor;
        public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(Red, Green, Blue);
        public EntityColor EntityColor => new EntityColor(ColorMethod, ColorIndex, Red, Green, Blue);

        public string ColorNameForDisplay => ColorMethod switch
        {
            ColorMethod.ByLayer => "ByLayer",
            ColorMethod.ByBlock => "ByBlock",
            ColorMethod.ByColor => $"{Red},{Green},{Blue}",
            _ => ColorIndex.ToString()
        };

        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
        {
            if (colorMethod == ColorMethod.ByLayer || colorIndex == 256) return new Color(ColorMethod.ByLayer, 256, 255, 255, 255);
            if (colorMethod == ColorMethod.ByBlock || colorIndex == 0) return new Color(ColorMethod.ByBlock, 0, 255, 255, 255);
            var i = Math.Max((short)1, Math.Min((short)255, colorIndex));
            var rgb = i < Aci.Length ? Aci[i] : Shade(i);
            return new Color(ColorMethod.ByAci, i, rgb[0], rgb[1], rgb[2]);
        }

        /// <summary>An approximate RGB for index colours past 9: hue by the tens digit, shade by the units.</summary>
        private static byte[] Shade(int i)
        {
            if (i >= 250) { var g = (byte)(51 + (i - 250) * 40); return new[] { g, g, g }; }
            var hue = (i - 10) / 10 * 15.0;
            var v = 1.0 - (i % 10) / 2 * 0.2;
            double c = v, x = c * (1 - Math.Abs(hue / 60 % 2 - 1));
            double r = 0, gr = 0, b = 0;
            if (hue < 60) { r = c; gr = x; } else if (hue < 120) { r = x; gr = c; } else if (hue < 180) { gr = c; b = x; }
            else if (hue < 240) { gr = x; b = c; } else if (hue < 300) { r = x; b = c; } else { r = c; b = x; }
            return new[] { (byte)(r * 255), (byte)(gr * 255), (byte)(b * 255) };
        }

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, 0, red, green, blue);
        public static Color FromColor(System.Drawing.Color c) => FromRgb(c.R, c.G, c.B);
        public static Color FromEntityColor(EntityColor c) =>
            c.ColorMethod == ColorMethod.ByColor ? FromRgb(c.Red, c.Green, c.Blue) : FromColorIndex(c.ColorMethod, c.ColorIndex);

        public bool Equals(Color other) => other != null && ColorMethod == other.ColorMethod && ColorIndex == other.ColorIndex
            && Red == other.Red && Green == other.Green && Blue == other.Blue;
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => ((int)ColorMethod << 24) ^ (Red << 16) ^ (Green << 8) ^ Blue ^ ColorIndex;
        public override string ToString() => ColorNameForDisplay;
    }

    public struct EntityColor
    {
        internal EntityColor(ColorMethod method, short index, byte r, byte g, byte b)
        {
            ColorMethod = method; ColorIndex = index; Red = r; Green = g; Blue = b;
        }

        public EntityColor(byte red, byte green, byte blue) : this(ColorMethod.ByColor, 0, red, green, blue) { }

        /// <summary>RGB of an index colour, packed as 0xRRGGBB.</summary>
        public static int LookUpRgb(byte colorIndex)
        {
            var c = Color.FromColorIndex(ColorMethod.ByAci, colorIndex);
            return (c.Red << 16) | (c.Green << 8) | c.Blue;
        }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }

    public enum TransparencyMethod { ByLayer, ByBlock, ByAlpha, ErrorValue }

    public struct Transparency : IEquatable<Transparency>
    {
        public Transparency(byte alpha) { Alpha = alpha; Method = TransparencyMethod.ByAlpha; }
        public Transparency(TransparencyMethod method) { Alpha = 255; Method = method; }

        public byte Alpha { get; }
        public TransparencyMethod Method { get; }
        public bool IsByAlpha => Method == TransparencyMethod.ByAlpha;
        public bool IsByLayer => Method == TransparencyMethod.ByLayer;
        public bool IsByBlock => Method == TransparencyMethod.ByBlock;
        public bool IsClear => IsByAlpha && Alpha == 0;
        public bool IsSolid => IsByAlpha && Alpha == 255;

        public bool Equals(Transparency other) => Alpha == other.Alpha && Method == other.Method;
        public override bool Equals(object obj) => obj is Transparency t && Equals(t);
        public override int GetHashCode() => Alpha ^ ((int)Method << 8);
    }
}
