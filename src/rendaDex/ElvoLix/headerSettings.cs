/*
 * Header text style settings whose JSON form holds only FontFamily, FontSize and ColorHex; Color
 * and the R, G, B channels are skipped by the serializer and derived from ColorHex on each access.
 */
namespace ElvoLix {
    using System.Windows.Media;
    using Newtonsoft.Json;

    public class HeaderSettings {
        public string FontFamily { get; set; } = "Helvetica";
        public int FontSize { get; set; } = 12;
        public string ColorHex { get; set; } = "#FF00408B";

        [JsonIgnore]
        public Color Color {
            get {
                try {
                    // A hex string that does not parse yields black instead of throwing.
                    return (Color)ColorConverter.ConvertFromString(ColorHex);
                }
                catch {
                    return Colors.Black;
                }
            }
            set {
                ColorHex = value.ToString();
            }
        }

        [JsonIgnore]
        public byte R {
            get {
                return Color.R;
            }
            set {
                // Each channel setter rebuilds the color keeping alpha and the other channels,
                // then stores it as #AARRGGBB hex; from the default #FF00408B, setting R to 255
                // gives #FFFF408B.
                var c = Color;
                Color = Color.FromArgb(c.A, value, c.G, c.B);
            }
        }

        [JsonIgnore]
        public byte G {
            get {
                return Color.G;
            }
            set {
                var c = Color;
                Color = Color.FromArgb(c.A, c.R, value, c.B);
            }
        }

        [JsonIgnore]
        public byte B {
            get {
                return Color.B;
            }
            set {
                var c = Color;
                Color = Color.FromArgb(c.A, c.R, c.G, value);
            }
        }
    }
}
