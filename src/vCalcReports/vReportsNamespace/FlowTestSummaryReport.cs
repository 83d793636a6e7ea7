/*
 * Draws the flow test summary when its project flag is 1: a "Chart" heading with the stored plot
 * image, then an optional Notes group holding the chart notes and a pump warning. Before each
 * block, NeedsPage is checked against the block's full height. If the height does not fit, the
 * page is ended and a fresh one begun, so a block is never split. DrawFlowTestChart returns the Y
 * below what it drew, and the constructor carries that Y forward.
 */
using System;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;

namespace vReportsNamespace
{
    sealed class FlowTestSummaryReport : CalcPdfLayoutPage
    {
        internal FlowTestSummaryReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            if (vCalcDataReports.table.projectInformation.CheckedFlowTestSummary != 1) return;

            bool alternate = false;
            PdfGeneratedPage page = BeginPage("Flow Test Summary Sheet N 1.85", false, out double currentY);

            string pumpWarning = string.Empty;
            // The warning appears only when pump inclusion is not valid and at least one distinct
            // pump flow exists. Exclude_pump of 0 picks the text saying the graph solves through
            // the pumps.
            if (!vCalcDataReports.table.results.validPumpInclusion && vCalcDataReports.table.results.distinctPumpFlowCount > 0)
            {
                pumpWarning = vCalcDataReports.table.projectInformation.Exclude_pump == 0
                    ? "One or more pumps with differing flow amounts from the source are present within the calculation. Included graph represents solving through those pumps, but hose safety margin may not reflect the true hose safety margin on the combined curve."
                    : "One or more pumps with differing flow amounts from the source present within the calculation and pumps were excluded from the calculation. Pumps are not reflected in the above graph / safety margins.";
            }

            // 380 covers the chart block at its largest: 14 plus 10 of heading spacing, a 320-high
            // image and 12 below it.
            if (NeedsPage(currentY, 380))
            {
                EndPage(page);
                page = BeginPage("Flow Test Summary Sheet N 1.85", false, out currentY);
            }

            currentY -= 14;
            DrawSectionHeading(page, currentY, "Chart");
            currentY -= 10;
            currentY = DrawFlowTestChart(page, currentY);

            bool hasNotes = !string.IsNullOrWhiteSpace(vCalcDataReports.table.projectInformation.ChartNotes);
            bool hasWarning = !string.IsNullOrWhiteSpace(pumpWarning);
            if (hasNotes || hasWarning)
            {
                // The starting 20 equals the 6 and 14 spent around the Notes heading below.
                double groupedNotesHeight = 20;
                if (hasNotes)
                {
                    groupedNotesHeight += GetWrappedKeyValueRowHeight(vCalcDataReports.table.projectInformation.strChartNotes, vCalcDataReports.table.projectInformation.ChartNotes);
                }
                if (hasWarning)
                {
                    groupedNotesHeight += GetWrappedKeyValueRowHeight("Plot Warning", pumpWarning);
                }

                if (NeedsPage(currentY, groupedNotesHeight))
                {
                    EndPage(page);
                    page = BeginPage("Flow Test Summary Sheet N 1.85", false, out currentY);
                }

                currentY -= 6;
                DrawSectionHeading(page, currentY, ZenbeRel.res.Str("Notes"));
                currentY -= 14;
                // alternate is flipped before each use, so the first row is drawn with alternate
                // set to true.
                if (hasNotes) currentY = DrawWrappedKeyValueRow(page, currentY, vCalcDataReports.table.projectInformation.strChartNotes, vCalcDataReports.table.projectInformation.ChartNotes, alternate = !alternate);
                if (hasWarning) currentY = DrawWrappedKeyValueRow(page, currentY, "Plot Warning", pumpWarning, alternate = !alternate);
            }

            EndPage(page);
        }

        private double DrawFlowTestChart(PdfGeneratedPage page, double currentY)
        {
            string plotImage = vCalcDataReports.table.designAreasInfo.GetPlotImageBase64(vCalcDataReports.table.designAreas.Id);
            // With no stored image, one line of text is drawn instead, sized between 7 and 10. Y
            // then drops by that size plus 8.
            if (string.IsNullOrWhiteSpace(plotImage))
            {
                double chartFont = Math.Max(7, Math.Min(docLayout.NormalFontSize, 10));
                var emptyNoteText = new PdfTextLine(docLayout.FontNormal, chartFont, "No chart data is available.", new PdfPoint(LeftMargin, currentY))
                {
                    Alignment = PdfTextAlignment.Left,
                    FillColor = docLayout.NormalColor
                };
                page.DrawingList.Add(emptyNoteText);
                return currentY - (chartFont + 8);
            }

            // A prefix such as "data:image/png;base64," is cut off at the first comma. A string
            // with no comma, or one ending in a comma, is decoded as it is.
            int commaIndex = plotImage.IndexOf(',');
            if (commaIndex >= 0 && commaIndex < plotImage.Length - 1) plotImage = plotImage.Substring(commaIndex + 1);

            // Convert.FromBase64String throws FormatException if the remaining text is not valid
            // Base64.
            byte[] imageBuffer = Convert.FromBase64String(plotImage);
            string imageName = docLayout.AddImageResource("FlowTestChart_" + vCalcDataReports.table.designAreas.Id.ToString(), imageBuffer);

            // The chart keeps a 0.66 height-to-width ratio, capped at 320 high and centered. With
            // contentWidth 540, the height of 356.4 is capped to 320, the width becomes about
            // 484.8 and X shifts right by about 27.6.
            double chartWidth = contentWidth;
            double chartHeight = chartWidth * 0.66;
            if (chartHeight > 320)
            {
                chartHeight = 320;
                chartWidth = chartHeight / 0.66;
            }

            double chartX = LeftMargin + (contentWidth - chartWidth) / 2;
            double chartY = currentY - chartHeight;
            page.DrawingList.Add(new PdfImageShape(imageName, new PdfBounds(chartX, chartY, chartWidth, chartHeight)));

            return chartY - 12;
        }
    }
}
