/*
 * Prints the equivalent length of each listed component for every pipe size on "EQL Details"
 * pages. The sizes are split into stacked tables holding about half of them each. Every table has
 * Component and Short Name columns followed by one column per size, with widths rescaled by
 * NormalizeWidths to fill contentWidth. Rows are measured before drawing, so a row that wouldn't
 * fit moves to a new page and the header is repeated there. It runs only when CheckedEqlDetails is
 * 1, gids has entries and the sizes table has rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Atalasoft.PdfDoc.Generating;

namespace vReportsNamespace
{
    internal sealed class EqlDetailsReport : CalcPdfLayoutPage
    {
        /// <summary>
        /// The two leading name columns; size columns start at this index in cols, w and data.
        /// </summary>
        private const int FixedColumnCount = 2;
        /// <summary>
        /// The number of tables the sizes are divided into. The tables are stacked one after
        /// another and only move to a new page when room runs out.
        /// </summary>
        private const int TablesPerPage = 2;

        internal EqlDetailsReport(CalcPdfDocumentLayout documentLayout, List<string> gids) : base(documentLayout)
        {
            if (vCalcDataReports.table.projectInformation.CheckedEqlDetails != 1 || gids == null || gids.Count == 0)
            {
                return;
            }

            if (vCalcDataReports.table.sizes.read() == 0 || vCalcDataReports.table.sizes.dt == null || vCalcDataReports.table.sizes.dt.Rows.Count == 0)
            {
                return;
            }

            double y;
            var page = BeginPage("EQL Details", false, out y);

            int totalSizes = vCalcDataReports.table.sizes.dt.Rows.Count;
            // Ceiling spreads the sizes evenly: 13 sizes give 7 per table, so the tables hold 7
            // and 6 columns. A single size gives one table with one column.
            int dataColumnsPerTable = Math.Max(1, (int)Math.Ceiling(totalSizes / (double)TablesPerPage));
            double smallGap = 10;
            double headerSize = ScaleLandscapeFontForPortrait(docLayout.GridHeaderFontSize, 4.5);
            double dataSize = ScaleLandscapeFontForPortrait(docLayout.GridDataFontSize, 4.5);
            for (int sizeStart = 0; sizeStart < totalSizes; sizeStart += dataColumnsPerTable)
            {
                int dataColumnsOnThisTable = Math.Min(dataColumnsPerTable, totalSizes - sizeStart);

                string[] cols = new string[dataColumnsOnThisTable + FixedColumnCount];
                double[] w = new double[dataColumnsOnThisTable + FixedColumnCount];

                cols[0] = ZenbeRel.res.Str("Component");
                cols[1] = ZenbeRel.res.Str("Short Name");
                w[0] = 150;
                w[1] = 85;
                // The size columns share equally whatever the two fixed columns (235 units) leave
                // of contentWidth.
                double dataColWidth = (contentWidth - w[0] - w[1]) / Math.Max(1, dataColumnsOnThisTable);

                for (int i = 0; i < dataColumnsOnThisTable; i++)
                {
                    DataRow sizeRow = vCalcDataReports.table.sizes.dt.Rows[sizeStart + i];
                    cols[i + FixedColumnCount] = BelsaVia.ConvertMetricImperial.isMetric
                        ? (string)sizeRow["metric_desc"]
                        : (string)sizeRow["imperial_desc"];
                    w[i + FixedColumnCount] = dataColWidth;
                }

                // After rescaling, the widths add up to contentWidth exactly, with the rounding
                // remainder absorbed by the last column.
                w = NormalizeWidths(w);

                // Table not enough room, start a new page.
                if (NeedsPage(y, 28))
                {
                    EndPage(page);
                    page = BeginPage("EQL Details", false, out y);
                }

                y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);

                bool zebra = false;
                foreach (string gidSize in gids)
                {
                    vCalcDataReports.table.components.read(gidSize);
                    // readForSubmittal maps size id to EQL for this component. Any size missing
                    // from the map prints "0" rather than an empty cell.
                    Dictionary<long, double> eqlBySize = vCalcDataReports.table.eqlCurve.readForSubmittal(gidSize);

                    string[] data = new string[dataColumnsOnThisTable + FixedColumnCount];
                    data[0] = vCalcDataReports.table.components.Name;
                    data[1] = vCalcDataReports.table.components.ShortName;

                    for (int i = 0; i < dataColumnsOnThisTable; i++)
                    {
                        // The size id comes from the same sizes row that supplied the column
                        // heading, so values line up with their columns. The id must be stored as
                        // a long for the unboxing cast.
                        long sizeId = (long)vCalcDataReports.table.sizes.dt.Rows[sizeStart + i]["id"];
                        data[i + FixedColumnCount] = eqlBySize.ContainsKey(sizeId)
                            ? eqlBySize[sizeId].ToString("N2")
                            : "0";
                    }

                    // The same index array goes to both the height measurement and the draw call,
                    // so the page-break check uses the height that is actually drawn.
                    int[] noWrapForThisRow = new int[] { 0 };
                    double rowH = GetWrappedTableRowHeight(data, w, dataSize, noWrapForThisRow);
                    if (NeedsPage(y, rowH))
                    {
                        EndPage(page);
                        page = BeginPage("EQL Details", false, out y);
                        y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);
                    }

                    y = DrawWrappedTableRow(page, y, data, w, dataSize, zebra, noWrapForThisRow, true, docLayout.FontGridData, docLayout.GridDataColor, true);
                    zebra = !zebra;
                }

                // Between tables, a gap of 10 is left when at least 20 units remain, otherwise a
                // new page starts. The next table's own 28-unit check can still move it to a new
                // page.
                bool moreSizes = (sizeStart + dataColumnsPerTable) < totalSizes;
                if (moreSizes)
                {
                    if (NeedsPage(y, 20))
                    {
                        EndPage(page);
                        page = BeginPage("EQL Details", false, out y);
                    }
                    else
                    {
                        y -= smallGap;
                    }
                }
            }

            EndPage(page);
        }

        /// <summary>
        /// Multiplies every width by contentWidth divided by their sum, rounds each result to 2
        /// decimals, then adds the rounding remainder to the last column. For three widths of 100
        /// and a contentWidth of 500, each becomes 166.67, the sum is 500.01, and the last column
        /// drops to 166.66. A zero or negative sum returns the input array itself, unscaled.
        /// </summary>
        private double[] NormalizeWidths(double[] widths)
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
