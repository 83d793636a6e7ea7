/*
 * Holds the report layout settings (a title box text, six text styles and a report type) in one
 * shared instance, Current, which Load fills from a JSON file and Save writes back. Load never
 * leaves Current null: a missing, empty or unparsable file, or any exception, puts a fresh default
 * instance there, and a blank ReportType becomes PDF. Save writes only what Current holds at the
 * moment of the call, so edits belong on Current before it is called.
 */
using System;
using Newtonsoft.Json;
using BelsaVia;

namespace vCalcDataReports
{
    public class ReportLayoutOptions
    {
        [JsonIgnore]
        public static ReportLayoutOptions Current { get; set; } = new ReportLayoutOptions();

        public static void Load(string filePath)
        {
            try
            {
                if (!System.IO.File.Exists(filePath))
                {
                    log.info(log.eApp.REPORTS, "ReportLayoutOptions file not found, using defaults: " + filePath);
                    Current = new ReportLayoutOptions();
                    return;
                }
                string json = System.IO.File.ReadAllText(filePath);

                if (string.IsNullOrEmpty(json))
                {
                    log.warn(log.eApp.REPORTS, "ReportLayoutOptions file is empty, using defaults");
                    Current = new ReportLayoutOptions();
                    return;
                }


                // Members absent from the JSON keep their initializer values, because Json.NET
                // constructs the object first and sets only the members present in the file.
                Current = JsonConvert.DeserializeObject<ReportLayoutOptions>(json);

                if (Current == null)
                {
                    log.warn(log.eApp.REPORTS, "Failed to deserialize ReportLayoutOptions, using defaults");
                    Current = new ReportLayoutOptions();
                }

                // Runs after the null fallback, so a file that stores ReportType as empty or
                // whitespace still ends up as PDF.
                if (string.IsNullOrWhiteSpace(Current.ReportType))
                {
                    Current.ReportType = "PDF";
                }

                log.info(log.eApp.REPORTS, "ReportLayoutOptions loaded successfully");
            }
            catch (Exception e)
            {
                // The error is only logged; the caller gets defaults and no exception.
                log.fatal(log.eApp.REPORTS, "Error loading ReportLayoutOptions: " + e.Message);
                Current = new ReportLayoutOptions();
            }
        }

        public static void Save(string filePath)
        {
            try
            {
                var directory = System.IO.Path.GetDirectoryName(filePath);
                // A bare file name gives an empty directory, so nothing is created and the file is
                // written relative to the current directory.
                if (!string.IsNullOrEmpty(directory) && !System.IO.Directory.Exists(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                string json = JsonConvert.SerializeObject(Current, Formatting.Indented);
                System.IO.File.WriteAllText(filePath, json);

                log.info(log.eApp.REPORTS, "ReportLayoutOptions saved successfully");
            }
            catch (Exception e)
            {
                // Save failures are logged and swallowed, so the caller cannot tell that nothing
                // was written.
                log.fatal(log.eApp.REPORTS, "Error saving ReportLayoutOptions: " + e.Message);
            }
        }

        public string TitleBoxText { get; set; } = "Hydraulic Calculation Summary Sheet";

        /// <summary>
        /// Each style has its own HeaderSettings instance, so changing one style's color or size
        /// does not touch another.
        /// </summary>
        public HeaderSettings Title { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 18, ColorHex = "#FF00408B" };
        public HeaderSettings Header1 { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 14, ColorHex = "#FF00408B" };
        public HeaderSettings Header2 { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 12, ColorHex = "#FF000000" };
        public HeaderSettings Normal { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 10, ColorHex = "#FF000000" };
        public HeaderSettings GridColumnHeader { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 8, ColorHex = "#FF000000" };
        public HeaderSettings GridData { get; set; } = new HeaderSettings { FontFamily = "Helvetica", FontSize = 8, ColorHex = "#FF000000" };
        public string ReportType { get; set; } = "PDF";
    }
}
