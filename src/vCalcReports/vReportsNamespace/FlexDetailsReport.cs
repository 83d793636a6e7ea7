/*
 * Shows the equivalent lengths of flexible-pipe components per flex length, using Component and
 * Short Name columns followed by at most eight length columns. When there are more lengths, each
 * further group of columns starts a new "Flex Pipe Details" page and lists every component again.
 * It runs only when CheckedEqlDetails is 1, flexGids has entries and flexLengths has rows. A page
 * break redraws the header.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace vReportsNamespace
{
    internal sealed class FlexDetailsReport : CalcPdfLayoutPage
    {
        /// <summary>
        /// The length columns per group: 19 lengths give groups of 8, 8 and 3.
        /// </summary>
        private const int MaxColumnsPerPage = 8;

        internal FlexDetailsReport(CalcPdfDocumentLayout documentLayout, List<string> flexGids) : base(documentLayout)
        {
            if (vCalcDataReports.table.projectInformation.CheckedEqlDetails != 1 || flexGids == null || flexGids.Count == 0)
            {
                return;
            }

            if (vCalcDataReports.table.flexLengths.read() == 0 || vCalcDataReports.table.flexLengths.dt == null || vCalcDataReports.table.flexLengths.dt.Rows.Count == 0)
            {
                return;
            }

            for (int start = 0; start < vCalcDataReports.table.flexLengths.dt.Rows.Count; start += MaxColumnsPerPage)
            {
                // count is at least 1 here because start stays below the row count, so the
                // division by count below never divides by zero.
                int count = Math.Min(MaxColumnsPerPage, vCalcDataReports.table.flexLengths.dt.Rows.Count - start);

                string[] cols = new string[count + 2];
                double[] w = new double[count + 2];

                cols[0] = ZenbeRel.res.Str("Component");
                cols[1] = ZenbeRel.res.Str("Short Name");
                w[0] = 180;
                w[1] = 90;
                // The width comes from the full page width minus both margins and the 270 units of
                // the name columns. What remains is split evenly among this group's length
                // columns.
                double availableWidth = docLayout.PageFullWidth - LeftMargin - RightMargin - w[0] - w[1];
                availableWidth /= count;

                for (int i = 0; i < count; i++)
                {
                    DataRow row = vCalcDataReports.table.flexLengths.dt.Rows[start + i];
                    cols[i + 2] = BelsaVia.ConvertMetricImperial.isMetric ? (string)row["metric_desc"] : (string)row["imperial_desc"];
                    w[i + 2] = availableWidth;
                }

                bool zebra = false;
                double headerSize = docLayout.GridHeaderFontSize;
                double dataSize = docLayout.GridDataFontSize;
                // Each row is assumed to need max(12, data font + 6) units: a font of 8 gives 14.
                double rowHeightEstimate = Math.Max(12, dataSize + 6);

                double y;
                var page = BeginPage("Flex Pipe Details", false, out y);
                y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);

                foreach (string flexGid in flexGids)
                {
                    if (NeedsPage(y, rowHeightEstimate))
                    {
                        EndPage(page);
                        page = BeginPage("Flex Pipe Details", false, out y);
                        y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);
                    }

                    vCalcDataReports.table.components.read(flexGid);
                    // readFlex reloads eqlCurve.dt for this component. Its rows are matched to
                    // length columns by position, so EQL row start+i fills the column of
                    // flexLengths row start+i.
                    vCalcDataReports.table.eqlCurve.readFlex(flexGid);

                    string[] data = new string[count + 2];
                    data[0] = vCalcDataReports.table.components.Name;
                    data[1] = vCalcDataReports.table.components.ShortName;

                    for (int i = 0; i < count; i++)
                    {
                        int rowIdx = start + i;
                        // When the component has fewer EQL rows than this position, the cell is
                        // left empty. The eql value must be stored as a double for the unboxing
                        // cast.
                        data[i + 2] = rowIdx < vCalcDataReports.table.eqlCurve.dt.Rows.Count
                            ? ((double)vCalcDataReports.table.eqlCurve.dt.Rows[rowIdx]["eql"]).ToString("N2")
                            : string.Empty;
                    }

                    y = DrawTableRow(page, y, data, w, dataSize, zebra, true, docLayout.FontGridData, docLayout.GridDataColor);
                    zebra = !zebra;
                }
                EndPage(page);
            }
        }
    }
}
