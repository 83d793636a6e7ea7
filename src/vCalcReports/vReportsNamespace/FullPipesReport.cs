/*
 * Renders each pipe row as one row of a multi-page table when the full pipe table flag is 1 and
 * rows exist. Headers, base widths and per-row values are built as parallel lists whose positions
 * must stay aligned. When the Darcy method is on, two extra columns are appended to each list.
 * Widths are scaled to the content width once. Each row is then measured, moved to a new page with
 * a repeated header if it won't fit, and drawn.
 */
using System.Linq;
using System.Collections.Generic;
using Atalasoft.PdfDoc.Generating;

namespace vReportsNamespace
{
    sealed class FullPipesReport : CalcPdfLayoutPage
    {
        internal FullPipesReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            // Nothing is drawn and no page is begun when the flag is off or the pipes table is
            // null or empty.
            if (vCalcDataReports.table.projectInformation.CheckedFullPipeTable != 1 || vCalcDataReports.table.pipes.dt == null || vCalcDataReports.table.pipes.dt.Rows.Count == 0) return;

            PdfGeneratedPage page = BeginPage("Full Pipe Table", true, out double currentY);

            // There are twenty headers, matching the twenty base widths and the twenty values
            // built per row. Changing one list means changing all three at the same position.
            List<string> fullHeaders = new List<string>
            {
                ZenbeRel.res.Str("Start"),
                ZenbeRel.res.Str("End"),
                ZenbeRel.res.Str("Schedule"),
                ZenbeRel.res.Str("Pipe Len.") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]",
                ZenbeRel.res.Str("Diam.") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strInch + "]",
                ZenbeRel.res.Str("Diam.") + System.Environment.NewLine + ZenbeRel.res.Str("Id"),
                ZenbeRel.res.Str("CFactor"),
                ZenbeRel.res.Str("Rough."),
                ZenbeRel.res.Str("Start") + System.Environment.NewLine + ZenbeRel.res.Str("Elev.") + " [" + BelsaVia.ConvertMetricImperial.strFeet + "]",
                ZenbeRel.res.Str("End") + System.Environment.NewLine + ZenbeRel.res.Str("Elev.") + " [" + BelsaVia.ConvertMetricImperial.strFeet + "]",
                ZenbeRel.res.Str("Components"),
                ZenbeRel.res.Str("EQL") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]",
                ZenbeRel.res.Str("Length") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]",
                ZenbeRel.res.Str("Flow") + System.Environment.NewLine + ZenbeRel.res.Str("Dir."),
                ZenbeRel.res.Str("Real") + System.Environment.NewLine + ZenbeRel.res.Str("Flow") + " [" + BelsaVia.ConvertMetricImperial.strGpm + "]",
                ZenbeRel.res.Str("Pf") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("Pe") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("Start") + System.Environment.NewLine + ZenbeRel.res.Str("Pr.") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("End") + System.Environment.NewLine + ZenbeRel.res.Str("Pr.") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("Vel.") + System.Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFPS + "]"
            };

            // Base widths are relative, summing to 798 (893 with Darcy), so only their proportions
            // matter after scaling. Index 10, Components, is the widest because its text wraps.
            List<double> fullWidths = new List<double>
            {
                34, 34, 46, 46, 34, 32, 35, 42, 39, 39, 100, 34, 34, 20, 44, 35, 40, 40, 40, 30
            };

            // Darcy columns go on the end of both lists, so existing indexes, including the
            // wrapped index 10, stay put. The row loop appends its values in the same order.
            if (vCalcDataReports.table.projectInformation.isDarcy)
            {
                fullHeaders.Add(ZenbeRel.res.Str("Re."));
                fullHeaders.Add(ZenbeRel.res.Str("dw_f"));
                fullWidths.Add(60);
                fullWidths.Add(35);
            }

            string[] headers = fullHeaders.ToArray();
            double[] colWidths = ScaleWidthsToFillPage(fullWidths.ToArray());

            bool alternate = false;
            double headerFontSize = docLayout.GridHeaderFontSize;
            double dataFontSize = docLayout.GridDataFontSize;

            // The header is drawn here and again after every page break below, so each page begins
            // with it.
            currentY = DrawTableHeader(page, currentY, headers, colWidths, headerFontSize, true, docLayout.FontGridHeader, docLayout.GridHeaderColor, 2, false);

            foreach (System.Data.DataRow row in vCalcDataReports.table.pipes.dt.Rows)
            {
                // setRow points the shared pipes table at this row, and the properties read next
                // come from it.
                vCalcDataReports.table.pipes.setRow(row);

                var values = new List<string>()
                {
                    vCalcDataReports.table.pipes.StartNodeName,
                    vCalcDataReports.table.pipes.EndNodeName,
                    vCalcDataReports.table.pipes.ScheduleName,
                    vCalcDataReports.table.pipes.PipeLength.ToString("N3"),
                    vCalcDataReports.table.pipes.DiameterName,
                    vCalcDataReports.table.pipes.Diameter.ToString("N3"),
                    vCalcDataReports.table.pipes.Cfactor.ToString("0.####"),
                    vCalcDataReports.table.pipes.Roughness.ToString("0.####"),
                    vCalcDataReports.table.pipes.StartElevation.ToString("N2"),
                    vCalcDataReports.table.pipes.EndElevation.ToString("N2"),
                    vCalcDataReports.table.pipes.ComponentStr,
                    vCalcDataReports.table.pipes.EQL.ToString("N2"),
                    vCalcDataReports.table.pipes.Length.ToString("N2"),
                    vCalcDataReports.table.pipes.FlowDir.ToString(),
                    vCalcDataReports.table.pipes.RealFlow.ToString("N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.pf, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.pe, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.StartPressure, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.pipes.EndPRessure, "N2"),
                    vCalcDataReports.table.pipes.Velocity.ToString("N2")
                };

                if (vCalcDataReports.table.projectInformation.isDarcy)
                {
                    values.Add(vCalcDataReports.table.pipes.Reynolds.ToString("N2"));
                    values.Add(vCalcDataReports.table.pipes.dw_f.ToString("N2"));
                }

                string[] rowValues = values.ToArray();
                // Index 10 is the Components column, the only cell here that wraps onto extra
                // lines.
                int[] wrappedColumns = PipeReportColumnHelper.GetFullWrappedColumnIndexes();
                // The row is measured with wrapping before drawing, so the page-break check uses
                // its real height.
                double rowHeight = GetWrappedTableRowHeight(rowValues, colWidths, dataFontSize, wrappedColumns);
                if (NeedsPage(currentY, rowHeight))
                {
                    EndPage(page);
                    page = BeginPage("Full Pipe Table", true, out currentY);
                    currentY = DrawTableHeader(page, currentY, headers, colWidths, headerFontSize, true, docLayout.FontGridHeader, docLayout.GridHeaderColor, 2, false);
                }
                currentY = DrawWrappedTableRow(page, currentY, rowValues, colWidths, dataFontSize, alternate, wrappedColumns, true, docLayout.FontGridData, docLayout.GridDataColor, false);
                // Shading alternates across the whole table and is not reset on a new page.
                alternate = !alternate;
            }

            EndPage(page);
        }

        /// <summary>
        /// Scales widths proportionally to fill contentWidth, rounding each to 2 decimals. The
        /// rounding remainder is added to the last column so the total lands on contentWidth. For
        /// {1,1,1} and a content width of 100, each width becomes 33.33, the sum of 99.99 leaves
        /// 0.01, and the last column becomes 33.34. A total of zero or less returns the input array
        /// itself, unscaled.
        /// </summary>
        private double[] ScaleWidthsToFillPage(double[] widths)
        {
            double totalWidth = 0;
            for (int i = 0; i < widths.Length; i++) totalWidth += widths[i];
            if (totalWidth <= 0) return widths;

            double scale = contentWidth / totalWidth;
            double[] scaled = new double[widths.Length];
            double used = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                scaled[i] = System.Math.Round(widths[i] * scale, 2);
                used += scaled[i];
            }
            if (scaled.Length > 0) scaled[scaled.Length - 1] += System.Math.Round(contentWidth - used, 2);
            return scaled;
        }
    }
}
