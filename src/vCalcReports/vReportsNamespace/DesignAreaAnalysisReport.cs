/*
 * Builds the Design Area Analysis PDF table from the node analysis data, with one row for each
 * node listed in the simple pipes' significant nodes, starting new pages as rows fill them. Column
 * widths are scaled to the page content width, and fonts are scaled for portrait. Values go
 * through ConvertMetricImperial, and the PRV, pressure and flow cells get extra text or stay blank
 * depending on the row's data.
 */
using System;
using System.Linq;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using System.Data;
using System.Windows;
using BelsaVia;
using ZenbeRel;

namespace vReportsNamespace
{
    sealed class DesignAreaAnalysisReport : CalcPdfLayoutPage
    {
        internal DesignAreaAnalysisReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            var dtNodeAnalysis = vCalcDataReports.table.nodeNames.nodeAnalysis();
            // With no analysis rows no page is begun, so this report adds nothing to the document.
            if (dtNodeAnalysis == null || dtNodeAnalysis.Rows.Count == 0)
                return;

            var pg = BeginPage("Design Area Analysis", false, out double yCursor);
            var headers = new string[]
            {
                res.Str("Node"),
                res.Str("Elevation") + " [" + ConvertMetricImperial.strFeet + "]",
                res.Str("K-Factor"),
                res.Str("Hose Allowance") + " [" + ConvertMetricImperial.strGpm + "]",
                res.Str("PRV") + " [" + ConvertMetricImperial.strPsi + "]",
                res.Str("Pressure") + " [" + ConvertMetricImperial.strPsi + "]",
                res.Str("Real Flow") + " [" + ConvertMetricImperial.strGpm + "]"
            };
            // These relative widths sum to 760; only their proportions matter after
            // ScaleWidthsToFillPage.
            var widths = new double[] { 170, 85, 85, 180, 80, 80, 80 };
            widths = ScaleWidthsToFillPage(widths);

            bool alt = false;
            // Use scaled fonts for portrait
            var headerFont = ScaleLandscapeFontForPortrait(docLayout.GridHeaderFontSize, 5.0);
            var rowFont = ScaleLandscapeFontForPortrait(docLayout.GridDataFontSize, 4.5);
            // Rows are at least 12 units tall: a 5-point row font gives 12, and an 8-point font
            // gives 14.
            var rowHeight = Math.Max(12, rowFont + 6);

            yCursor = DrawTableHeader(pg, yCursor, headers, widths, headerFont, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1.0, true);

            foreach (DataRow r in dtNodeAnalysis.Rows)
            {
                // Nodes outside significantNodes are skipped entirely, so they take no space and
                // do not flip the row shading.
                if (vCalcDataReports.table.simplePipes.significantNodes.ContainsKey((long)r["node"]))
                {
                    // When the next row would not fit, the page is closed and a new one begins
                    // with the header drawn again.
                    if (NeedsPage(yCursor, rowHeight))
                    {
                        EndPage(pg);
                        pg = BeginPage("Design Area Analysis", false, out yCursor);
                        yCursor = DrawTableHeader(pg, yCursor, headers, widths, headerFont, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1.0, true);
                    }

                    var hazen = ConvertMetricImperial.gpmToLpm((double)r["flow"], true).ToString("N2");
                    // Only the supply node gets the hose allowance note appended to its flow.
                    if (vCalcDataReports.table.supply.NodeId == (long)r["node"])
                    {
                        hazen += " (" + vCalcDataReports.table.supply.HoseAllowance.ToString() + " Hose @ Source)";
                    }

                    var maxPressure = (double)r["maxpressure"];
                    var prv = ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar(maxPressure), "N2");
                    // " (Active)" is added only when a positive maximum exists and the row has a
                    // pressure above it: a maximum of 60 with a pressure of 65 is marked, and a
                    // null pressure never is.
                    if (maxPressure > 0 && !(r["pressure"] is DBNull) && (double)r["pressure"] > maxPressure)
                    {
                        prv += " (Active)";
                    }

                    // DBNull prints as an empty string, so a missing value leaves the cell blank
                    // instead of reaching the double cast.
                    var pres = r["pressure"].ToString() == string.Empty ? string.Empty : ConvertMetricImperial.formatPressure(ConvertMetricImperial.psiToBar((double)r["pressure"]), "N2");

                    var realFlow = r["real_flow"].ToString() == string.Empty ? string.Empty : ConvertMetricImperial.gpmToLpm((double)r["real_flow"], true).ToString("N2");

                    yCursor = DrawTableRow(pg, yCursor, new string[]
                    {
                            r["node_name"].ToString(),
                            ConvertMetricImperial.FtoM((double)r["elevation"], false).ToString("N2"),
                            ConvertMetricImperial.kFactor_ImperialToMetric((double)r["kfactor"], true).ToString("N2"),
                            hazen,
                            prv,
                            pres,
                            realFlow
                    }, widths, rowFont, alt, true, docLayout.FontGridData, docLayout.GridDataColor);
                    alt = !alt;
                }
            }
            EndPage(pg);
        }

        /// <summary>
        /// Scale column widths proportionally to fill the available page width
        /// </summary>
        private double[] ScaleWidthsToFillPage(double[] widths)
        {
            // Example with a contentWidth of 540: the scale is 540/760, 170 becomes 120.79 and
            // each 80 becomes 56.84, and the rounded total is 539.98, so the last column takes the
            // 0.02 and becomes 56.86. A zero total returns the input unchanged.
            double totalWidth = 0;
            foreach (var w in widths) totalWidth += w;
            if (totalWidth <= 0) return widths;
            double scale = contentWidth / totalWidth;
            var scaled = new double[widths.Length];
            double usedWidth = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                scaled[i] = Math.Round(widths[i] * scale, 2);
                usedWidth += scaled[i];
            }
            // Adjust last column to absorb rounding remainder so total matches contentWidth.
            if (scaled.Length > 0)
                scaled[scaled.Length - 1] += Math.Round(contentWidth - usedWidth, 2);
            return scaled;
        }
    }
}
