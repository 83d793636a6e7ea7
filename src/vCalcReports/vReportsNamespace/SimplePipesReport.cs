/*
 * Builds the simplified pipe table with one row per simplePipes row. Each row has 18 columns
 * covering nodes, schedule, diameter, lengths, components, elevations, flow, pressures and
 * velocity, plus Reynolds and dw_f when the project uses Darcy. Column widths are relative values
 * stretched to fill contentWidth. Each row's height is measured with wrapping before drawing, and
 * a row that wouldn't fit starts a new page with the header repeated. It runs only when
 * CheckedSimplePipeTable is 1 and simplePipes.dt has rows; it does not read that table itself.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Atalasoft.PdfDoc.Generating;

namespace vReportsNamespace
{
    internal sealed class SimplePipesReport : CalcPdfLayoutPage
    {
        internal SimplePipesReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            if (vCalcDataReports.table.projectInformation.CheckedSimplePipeTable != 1 || vCalcDataReports.table.simplePipes.dt == null || vCalcDataReports.table.simplePipes.dt.Rows.Count == 0)
            {
                return;
            }

            double y;
            var page = BeginPage("Simplified Pipe Table", true, out y);

            List<string> colsList = new List<string>();
            colsList.Add(ZenbeRel.res.Str("Start"));
            colsList.Add(ZenbeRel.res.Str("End"));
            // These labels contain Environment.NewLine, which puts the unit or second word on its
            // own header line.
            colsList.Add(ZenbeRel.res.Str("Pipe") + Environment.NewLine + ZenbeRel.res.Str("Schedule"));
            colsList.Add(ZenbeRel.res.Str("Diam") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strInch + "]");
            colsList.Add(ZenbeRel.res.Str("Pipe Len.") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]");
            colsList.Add(ZenbeRel.res.Str("EQL") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]");
            colsList.Add(ZenbeRel.res.Str("Length") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFeet + "]");
            colsList.Add(ZenbeRel.res.Str("Components"));
            colsList.Add(ZenbeRel.res.Str("Start") + Environment.NewLine + ZenbeRel.res.Str("Elev.") + " [" + BelsaVia.ConvertMetricImperial.strFeet + "]");
            colsList.Add(ZenbeRel.res.Str("End") + Environment.NewLine + ZenbeRel.res.Str("Elev.") + " [" + BelsaVia.ConvertMetricImperial.strFeet + "]");
            colsList.Add(ZenbeRel.res.Str("Flow") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strGpm + "]");
            colsList.Add(ZenbeRel.res.Str("Pf") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]");
            colsList.Add(ZenbeRel.res.Str("Pe") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]");
            colsList.Add(ZenbeRel.res.Str("Start Pr.") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]");
            colsList.Add(ZenbeRel.res.Str("End") + Environment.NewLine + ZenbeRel.res.Str("Pr.") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]");
            colsList.Add(ZenbeRel.res.Str("Velocity") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strFPS + "]");
            colsList.Add(ZenbeRel.res.Str("Pump") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]");
            colsList.Add(ZenbeRel.res.Str("Curve") + Environment.NewLine + "[" + BelsaVia.ConvertMetricImperial.strPsi + "]");

            // One relative width per base column in colsList order. They sum to 714, so the
            // Components column at 110 takes about 15% of the row.
            List<double> widthsList = new List<double>()
            {
                35, 35, 42, 42, 30, 30, 40, 110, 35, 35, 35, 30, 30, 40, 40, 35, 35, 35
            };

            // The Darcy flag adds two headers and two widths here and two cells per row below.
            // Header, width and cell counts therefore stay equal at 20.
            if (vCalcDataReports.table.projectInformation.isDarcy)
            {
                colsList.Add(ZenbeRel.res.Str("Re."));
                colsList.Add(ZenbeRel.res.Str("dw_f"));
                widthsList.Add(60);
                widthsList.Add(35);
            }

            string[] cols = colsList.ToArray();
            // The relative widths are turned into absolute widths that fill contentWidth.
            double[] w = ScaleWidthsToFillPage(widthsList.ToArray());

            bool zebra = false;
            double headerSize = docLayout.GridHeaderFontSize;
            double dataSize = docLayout.GridDataFontSize;
            y = DrawTableHeader(page, y, cols, w, headerSize, true, docLayout.FontGridHeader, docLayout.GridHeaderColor, 2, false);
            foreach (DataRow row in vCalcDataReports.table.simplePipes.dt.Rows)
            {
                // The simplePipes properties read next refer to the row selected here, so setRow
                // has to come before building the cells.
                vCalcDataReports.table.simplePipes.setRow(row);
                // The cell order must match colsList, or values land under the wrong headings.
                // PipeLength is shown with three decimals and the rest with two.
                List<string> rowDataList = new List<string>()
                {
                    vCalcDataReports.table.simplePipes.StartNodeName,
                    vCalcDataReports.table.simplePipes.EndNodeName,
                    vCalcDataReports.table.simplePipes.ScheduleName,
                    vCalcDataReports.table.simplePipes.DiameterName,
                    vCalcDataReports.table.simplePipes.PipeLength.ToString("N3"),
                    vCalcDataReports.table.simplePipes.EQL.ToString("N2"),
                    vCalcDataReports.table.simplePipes.Length.ToString("N2"),
                    vCalcDataReports.table.simplePipes.Components,
                    vCalcDataReports.table.simplePipes.StartElevation.ToString("N2"),
                    vCalcDataReports.table.simplePipes.EndElevation.ToString("N2"),
                    vCalcDataReports.table.simplePipes.Flow.ToString("N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.pf, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.pe, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.StartPressure, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.EndPRessure, "N2"),
                    vCalcDataReports.table.simplePipes.Velocity.ToString("N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.PumpEffect, "N2"),
                    BelsaVia.ConvertMetricImperial.formatPressure(vCalcDataReports.table.simplePipes.CurveEffect, "N2")
                };

                if (vCalcDataReports.table.projectInformation.isDarcy)
                {
                    rowDataList.Add(vCalcDataReports.table.simplePipes.Reynolds.ToString("N2"));
                    rowDataList.Add(vCalcDataReports.table.simplePipes.dw_f.ToString("N2"));
                }

                string[] rowData = rowDataList.ToArray();
                // The column indexes from PipeReportColumnHelper are passed to both the
                // measurement and the drawing, so the break check and the drawn row use the same
                // height.
                int[] wrapForThisRow = PipeReportColumnHelper.GetSimpleWrappedColumnIndexes();
                double rowH = GetWrappedTableRowHeight(rowData, w, dataSize, wrapForThisRow);
                // The check uses the measured height rather than a fixed estimate, since wrapped
                // cells can take several lines.
                if (NeedsPage(y, rowH))
                {
                    EndPage(page);
                    page = BeginPage("Simplified Pipe Table", true, out y);
                    y = DrawTableHeader(page, y, cols, w, headerSize, true, docLayout.FontGridHeader, docLayout.GridHeaderColor, 2, false);
                }

                y = DrawWrappedTableRow(page, y, rowData, w, dataSize, zebra, wrapForThisRow, true, docLayout.FontGridData, docLayout.GridDataColor, false);
                zebra = !zebra;
            }

            EndPage(page);
        }

        /// <summary>
        /// Stretches the relative widths so they sum to contentWidth: each width is multiplied by
        /// contentWidth over their sum and rounded to 2 decimals, and the remainder goes to the
        /// last column. With the 714 base total and a contentWidth of 1071, the scale is 1.5 and
        /// Components becomes 165. A zero or negative sum returns the array unscaled.
        /// </summary>
        private double[] ScaleWidthsToFillPage(double[] widths)
        {
            double sum = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                sum += widths[i];
            }

            if (sum <= 0)
            {
                return widths;
            }

            double scale = contentWidth / sum;
            double[] result = new double[widths.Length];
            double scaledSum = 0;
            for (int i = 0; i < widths.Length; i++)
            {
                result[i] = Math.Round(widths[i] * scale, 2);
                scaledSum += result[i];
            }

            if (result.Length > 0)
            {
                result[result.Length - 1] += Math.Round(contentWidth - scaledSum, 2);
            }

            return result;
        }
    }
}
