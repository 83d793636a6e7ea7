/*
 * Holds report font and colour settings and loads or saves them as indented JSON through the
 * shared static Current instance. HeaderSettings stores its colour as an ARGB hex string for JSON.
 * It exposes Color and the R, G and B channels as values computed from that string and left out of
 * JSON. Load always leaves Current set and falls back to defaults when the file is missing, empty,
 * unreadable or deserializes to null. Save writes whatever Current holds at the time of the call.
 */
using System;
using System.IO;
using System.Windows.Media;
using Newtonsoft.Json;
using BelsaVia;
using static BelsaVia.log;

namespace vInertDataReports
{
    public class HeaderSettings
    {
        public string FontFamily { get; set; } = "Helvetica";
        public int FontSize { get; set; } = 23;
        public string ColorHex { get; set; } = "#FF00408B"; // Default blue color

        [JsonIgnore]
        public Color Color
        {
            get
            {
                // A hex string that fails to parse reads as black. The setter stores the colour's
                // "#AARRGGBB" string form.
                try { return (Color)ColorConverter.ConvertFromString(ColorHex); }
                catch { return Colors.Black; }
            }
            set { ColorHex = value.ToString(); }
        }

        /// <summary>
        /// Each channel setter rebuilds the whole colour, keeping alpha and the other two channels,
        /// and writes it back through ColorHex. If the hex string does not parse, setting a channel
        /// turns it into black plus the new channel value.
        /// </summary>
        [JsonIgnore]
        public byte R { get { return Color.R; } set { var c = Color; Color = Color.FromArgb(c.A, value, c.G, c.B); } }
        [JsonIgnore]
        public byte G { get { return Color.G; } set { var c = Color; Color = Color.FromArgb(c.A, c.R, value, c.B); } }
        [JsonIgnore]
        public byte B { get { return Color.B; } set { var c = Color; Color = Color.FromArgb(c.A, c.R, c.G, value); } }
    }

    public class ReportLayoutOptions
    {
        public string TitleBoxText { get; set; } = "Hydraulic Calculation Summary Sheet";
        public HeaderSettings Header1 { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 18, ColorHex = "#FF00408B" };
        public HeaderSettings Header2 { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 16, ColorHex = "#FF000000" };
        public HeaderSettings Normal { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 14, ColorHex = "#FF000000" };
        public HeaderSettings Title { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 18, ColorHex = "#FF00408B" };
        public HeaderSettings GridColumnHeader { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 8, ColorHex = "#FF000000" };
        public HeaderSettings GridData { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 8, ColorHex = "#FF000000" };
        public string ReportType { get; set; } = "PDF"; // "PDF" or "Word"

        [JsonIgnore]
        public static ReportLayoutOptions Current { get; set; } = new ReportLayoutOptions();

        public static void Load(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    log.info(eApp.ROT, "ReportLayoutOptions file not found, using defaults: " + filePath);
                    Current = new ReportLayoutOptions();
                    return;
                }
                string json = File.ReadAllText(filePath);
                if (string.IsNullOrEmpty(json))
                {
                    log.warn(eApp.ROT, "ReportLayoutOptions file is empty, using defaults");
                    Current = new ReportLayoutOptions();
                    return;
                }
                // A file containing JSON null deserializes to null, which the check below replaces
                // with defaults.
                Current = JsonConvert.DeserializeObject<ReportLayoutOptions>(json);
                if (Current == null)
                {
                    log.warn(eApp.ROT, "Failed to deserialize ReportLayoutOptions, using defaults");
                    Current = new ReportLayoutOptions();
                }
                // Ensure ReportType defaults to PDF if it wasn't loaded from JSON
                if (string.IsNullOrWhiteSpace(Current.ReportType))
                    Current.ReportType = "PDF";
                log.info(eApp.ROT, "ReportLayoutOptions loaded successfully");
            }
            catch (Exception ex)
            {
                // Any read or parse error resets Current to defaults, so callers never see a null
                // Current.
                log.fatal(eApp.ROT, "Error loading ReportLayoutOptions: " + ex.Message, true);
                Current = new ReportLayoutOptions();
            }
        }

        public static void Save(string filePath)
        {
            try
            {
                string directory = Path.GetDirectoryName(filePath);
                // A bare file name gives an empty directory, which needs no creating.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);
                // Only the JSON-visible properties are written; Color and the channel properties
                // are left out.
                string json = JsonConvert.SerializeObject(Current, Formatting.Indented);
                File.WriteAllText(filePath, json);
                log.info(eApp.ROT, "ReportLayoutOptions saved successfully");
            }
            catch (Exception ex)
            {
                log.fatal(eApp.ROT, "Error saving ReportLayoutOptions: " + ex.Message, true);
            }
        }
    }
}
