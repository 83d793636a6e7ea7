using Newtonsoft.Json;
using BelsaVia;
using System;
using System.IO;

namespace ElvoLix
{
    /// <summary>
    /// Holds font sizes, families and colours for text sections in the
    /// Calculation Summary PDF.
    /// </summary>
    public class ReportLayoutOptions
    {
        // ── Section: Title Block ──────────────────────────────────────────
        /// <summary>The main heading text drawn at the top of the PDF (e.g. "Hydraulic Calculation Summary Sheet").</summary>
        public string TitleBoxText { get; set; } = "Hydraulic Calculation Summary Sheet";

        /// <summary>Font settings for the main title banner.</summary>
        public HeaderSettings Title { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 18,
            ColorHex = "#FF00408B"
        };

        // ── Section: Project Details (2×2 header table) ─────────────────
        /// <summary>Style for labels and items in the top 2×2 header details table.</summary>
        public HeaderSettings Header1 { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 14,
            ColorHex = "#FF00408B"
        };

        // ── Section: Zone & Water Tank Summary ───────────────────────────
        /// <summary>Style for the "Zone Summary" and "Water Tank Summary" section headings.</summary>
        public HeaderSettings Header2 { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 12,
            ColorHex = "#FF000000"
        };

        // ── Section: Body / Normal text ───────────────────────────────────
        /// <summary>Default paragraph text style used across the PDF body.</summary>
        public HeaderSettings Normal { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 10,
            ColorHex = "#FF000000"
        };

        // ── Section: Grid Column Header ───────────────────────────────────
        /// <summary>Font style for column headers in the Room Schedule grid table.</summary>
        public HeaderSettings GridColumnHeader { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 8,
            ColorHex = "#FF000000"
        };

        // ── Section: Grid Data ────────────────────────────────────────────
        /// <summary>Font style for data cells in the Room Schedule grid table.</summary>
        public HeaderSettings GridData { get; set; } = new HeaderSettings
        {
            FontFamily = "Helvetica",
            FontSize = 8,
            ColorHex = "#FF000000"
        };

        /// <summary>
        /// Report output type; Load resets a missing or blank value to "PDF", so a file written
        /// without this field still gets a usable type.
        /// </summary>
        public string ReportType { get; set; } = "PDF";

        // ── Persistence ───────────────────────────────────────────────────

        /// <summary>
        /// Loads settings from disk into <see cref="Current"/>.
        /// Falls back to defaults if the file does not exist
        /// or cannot be parsed.
        /// </summary>
        public static void Load(string filePath)
        {
            // Every failure path leaves Current set to a fresh default instance, so callers can
            // read Current after Load without a null check.
            try
            {
                if (!File.Exists(filePath))
                {
                    log.info(log.eApp.CalcSummarySheet,
                        "ReportLayoutOptions file not found, using defaults: " + filePath);
                    // A missing file is an expected first-run case, so it is logged as info rather
                    // than a warning.
                    Current = new ReportLayoutOptions();
                    return;
                }

                string json = File.ReadAllText(filePath);
                // An empty file would make the deserializer return null; catching it here gives a
                // clearer log line than the generic null check below.
                if (string.IsNullOrEmpty(json))
                {
                    log.warn(log.eApp.CalcSummarySheet, "ReportLayoutOptions file is empty, using defaults");
                    Current = new ReportLayoutOptions();
                    return;
                }

                // Properties absent from the JSON keep their initializer defaults, so an older
                // file with fewer sections still loads with sensible styles.
                Current = Newtonsoft.Json.JsonConvert.DeserializeObject<ReportLayoutOptions>(json);
                if (Current == null)
                {
                    log.warn(log.eApp.CalcSummarySheet, "Failed to deserialize ReportLayoutOptions, using defaults");
                    Current = new ReportLayoutOptions();
                }

                // Explicit null or whitespace in the JSON overrides the initializer, so this
                // restores the default output type.
                if (string.IsNullOrWhiteSpace(Current.ReportType))
                {
                    Current.ReportType = "PDF";
                }

                log.info(log.eApp.CalcSummarySheet, "ReportLayoutOptions loaded successfully");
            }
            catch (Exception ex)
            {
                // Any read or parse exception is logged and swallowed; the caller never sees it
                // and gets defaults instead.
                log.fatal(log.eApp.CalcSummarySheet, "Error loading ReportLayoutOptions: " + ex.Message, true);
                Current = new ReportLayoutOptions();
            }
        }

        /// <summary>
        /// Persists <see cref="Current"/> to the specified path as pretty-printed JSON.
        /// </summary>
        public static void Save(string filePath)
        {
            try
            {
                // A bare file name gives an empty directory here, meaning the current directory,
                // so no directory is created for it.
                string directory = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Current itself is marked JsonIgnore, so only the instance settings are written,
                // not the static singleton.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(Current, Formatting.Indented);
                File.WriteAllText(filePath, json);
                log.info(log.eApp.CalcSummarySheet, "ReportLayoutOptions saved successfully");
            }
            catch (Exception ex)
            {
                // Save failures are logged only; the caller gets no signal that the file was not
                // written.
                log.fatal(log.eApp.CalcSummarySheet, "Error saving ReportLayoutOptions: " + ex.Message, true);
            }
        }

        /// <summary>Singleton instance.</summary>
        [JsonIgnore]
        public static ReportLayoutOptions Current { get; set; } = new ReportLayoutOptions();
    }
}
