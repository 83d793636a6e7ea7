/*
 * Turns the rows returned by vikingBOM.read() into merged BOM lines. Quantities are scaled,
 * superseded part numbers are replaced, and descriptions come from the product catalog or a local
 * fallback. Pipe-length rows are collected separately and appended after the other lines. When
 * velriRix.NoRack is 0, catalog rows from two sources are dropped and bracket lines are added.
 * Every line goes through add, which merges duplicates and drops non-positive quantities.
 */
using System;
using System.Collections.Generic;
using System.Data;
using EvraRen;
using ZenbeRel;
using xReportsNamespace;
using static ElvoLix.table;
using ProductCatalog = EvraRen.ProductCatalog;

namespace xReportsNamespace
{
    /// <summary>
    /// Pure helpers and BOM line logic for ManifoldBom (no WPF).
    /// </summary>
    internal static class ManifoldBomRules
    {
        /// <summary>
        /// Maps a part number to the part number that replaces it; the lookup is a single step, so
        /// the replacement is not itself looked up again.
        /// </summary>
        private static readonly Dictionary<string, string> Superseded = new Dictionary<string, string>
        {
            { "25128", "28634" },
            { "23957", "28034" }
        };

        /// <summary>
        /// Fallback descriptions, used only when the catalog returns no description or returns the
        /// part number itself.
        /// </summary>
        private static readonly Dictionary<string, string> Descriptions = new Dictionary<string, string>
        {
            { "28DSBNIP", "2\" x 8\" Nipple" },
            { "212DSBNIP", "2\" x 12\" Nipple" },
            { "2234FSRT", "2\" x 2\" x 3/4\" Reducing Tee" }
        };

        internal class Line
        {
            public string PartNumber;
            public double Quantity;
            public string Description;

            /// <summary>
            /// Formats with the default ToString, so the output follows the current culture and
            /// shows no fixed decimal places.
            /// </summary>
            public string Qty => Quantity.ToString();
        }

        /// <summary>Replace superseded P/N; returns trimmed partNumber when unchanged.</summary>
        public static string replaceSuperseded(string partNumber)
        {
            // Null becomes an empty string, so callers always get a non-null result.
            string pn = (partNumber ?? "").Trim();
            if (Superseded.TryGetValue(pn, out string replacement))
                return replacement;
            return pn;
        }

        /// <summary>
        /// One row per BOM line after quantity scaling.
        /// </summary>
        public static List<Line> build()
        {
            List<Line> lines = new List<Line>();
            DataTable bom = vikingBOM.read();
            if (bom.Rows.Count == 0)
                return lines;

            // The doubling applies only when BOMReserve is 1 and FlaschenAnzahl is above 1; it
            // scales every row and every bracket quantity.
            long multiplier = (velriRix.BOMReserve == 1 && plant.FlaschenAnzahl > 1) ? 2 : 1;

            bool externalBom = velriRix.NoRack == 0;

            List<Line> pipeLines = new List<Line>();

            foreach (DataRow row in bom.Rows)
            {
                string partNumber = ((string)row["partnumber"]).Trim();
                double quantity = (double)row["quantity"] * multiplier;

                if (partNumber == "HPPipe" || partNumber == "ManifoldPipe")
                    continue;

                // Pipe rows skip the supersession and catalog steps. With "PIPE-10", feet is "10"
                // and the description reads "2\" Pipe, 10 ft".
                if (partNumber.StartsWith("PIPE-"))
                {
                    string feet = partNumber.Substring("PIPE-".Length);
                    add(pipeLines, partNumber, ZenbeRel.res.Str("Pipe"), quantity,
                        string.Format(ZenbeRel.res.Str("2\" Pipe, {0} ft"), feet));
                    continue;
                }

                // Replacement happens before the catalog lookup, so the description and source
                // belong to the new part number.
                partNumber = replaceSuperseded(partNumber);

                ProductCatalog.productCatalog.getStockListDescriptionFromPartNumber(partNumber,
                    out string prodDescription, out string source);

                if (externalBom && (source == "oxeoweb" || source == "oxeorack"))
                    continue;

                if (string.IsNullOrEmpty(prodDescription) || prodDescription == partNumber)
                {
                    prodDescription = Descriptions.TryGetValue(partNumber, out string fallback)
                        ? fallback
                        : partNumber;
                }

                add(lines, partNumber, partNumber, quantity, ZenbeRel.res.Str(prodDescription));
            }

            // Pipe lines are appended here so they always follow the catalog-based lines.
            lines.AddRange(pipeLines);

            if (externalBom)
            {
                bool md20 = plant.FlaschenArtikelnummer == 4001054 || plant.FlaschenArtikelnummer == 4001034;
                long safetyKit = velriRix.BOMSafetyKit;

                if (md20)
                {
                    add(lines, "26449W/B", "26449W/B", plant.FlaschenAnzahl * multiplier * 2,
                        ZenbeRel.res.Str("140L bracket"));
                    if (safetyKit > 0)
                    {
                        add(lines, "24196W/B", "24196W/B", safetyKit * multiplier * 2,
                            ZenbeRel.res.Str("80L & 30L bracket"));
                    }
                }
                else
                {
                    // Example: FlaschenAnzahl 3, safetyKit 1 and multiplier 2 give (3 + 1) * 2 * 2
                    // = 16 brackets.
                    add(lines, "24196W/B", "24196W/B", (plant.FlaschenAnzahl + safetyKit) * multiplier * 2,
                        ZenbeRel.res.Str("80L & 30L bracket"));
                }
            }

            return lines;
        }

        private static void add(List<Line> lines, string key, string displayPn, double qty, string description)
        {
            if (qty <= 0) return;
            // Lines match on both part number and description. Pipe rows share one part-number
            // label, so pipes of different lengths stay separate while repeated lengths are
            // summed.
            Line existing = lines.Find(l => l.PartNumber == displayPn && l.Description == description);
            if (existing != null)
            {
                existing.Quantity += qty;
                return;
            }

            lines.Add(new Line { PartNumber = displayPn, Quantity = qty, Description = description });
        }
    }
}
