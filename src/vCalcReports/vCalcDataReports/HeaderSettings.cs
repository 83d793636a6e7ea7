/*
 * One report text style: a font family, a size, and a color kept as the hex string ColorHex.
 * ColorHex is the only color member that gets serialized. Color and its R, G and B channels are
 * computed views that parse ColorHex on every read and rewrite it on every write.
 */
using System.Windows.Media;
using Newtonsoft.Json;

namespace vCalcDataReports
{
    public class HeaderSettings
    {
        public string FontFamily { get; set; } = "Helvetica";
        public int FontSize { get; set; } = 12;
        public string ColorHex { get; set; } = "#FF00408B";

        [JsonIgnore]
        public Color Color
        {
            get
            {
                // Any ColorHex that ColorConverter cannot parse yields opaque black instead of an
                // exception.
                try { return (Color)ColorConverter.ConvertFromString(ColorHex); }
                catch { return Colors.Black; }
            }
            // Color.ToString writes the #AARRGGBB form, so alpha survives a round trip through
            // this setter.
            set { ColorHex = value.ToString(); }
        }
        [JsonIgnore]
        public byte R
        {
            get => Color.R;
            // Each channel setter rebuilds the color with FromArgb, keeping its alpha.
            set
            {
                var c = Color;
                Color = Color.FromArgb(c.A, value, c.G, c.B);
            }
        }
        [JsonIgnore]
        public byte G
        {
            get => Color.G;
            set
            {
                var c = Color;
                Color = Color.FromArgb(c.A, c.R, value, c.B);
            }
        }
        [JsonIgnore]
        public byte B
        {
            get => Color.B;
            set
            {
                var c = Color;
                Color = Color.FromArgb(c.A, c.R, c.G, value);
            }
        }



    }
}
