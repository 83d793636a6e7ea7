/*
 * For each "sizeId, gid" entry, finds the component's curve through eqlCurve and prints its points
 * as a flow/pressure table under a heading built from size and component names. Each entry gets
 * its own "Curve Details" pages, and continuation pages repeat both the heading and the table
 * header. It runs only when CheckedCurveDetails is 1 and the list has entries. Entries that don't
 * split into two parts, whose first part isn't a long, or whose curve has no rows are skipped.
 */
using System;
using System.Collections.Generic;

namespace vReportsNamespace
{
    internal sealed class CurveDetailsReport : CalcPdfLayoutPage
    {
        internal CurveDetailsReport(CalcPdfDocumentLayout documentLayout, List<string> gidSizes) : base(documentLayout)
        {
            if (vCalcDataReports.table.projectInformation.CheckedCurveDetails != 1 || gidSizes == null || gidSizes.Count == 0)
            {
                return;
            }

            vCalcDataReports.table.sizes.read();
            string[] parts = new string[] { configNameSpace.configHA.qtyIdxSeperator };
            foreach (string gidSize in gidSizes)
            {
                // The entry is split on configHA.qtyIdxSeperator with empty pieces dropped, so the
                // size id comes first and the gid second. Any parts after the second are ignored.
                string[] split = gidSize.Split(parts, StringSplitOptions.RemoveEmptyEntries);
                long sizeId;
                if (split.Length < 2 || !long.TryParse(split[0], out sizeId))
                {
                    continue;
                }

                string gid = split[1];

                vCalcDataReports.table.components.read(gid);
                string sizeDesc = string.Empty;
                // A size id of 0, or one setRow can't find in the table loaded by sizes.read()
                // above, leaves the size description empty. The heading then shows only the
                // component names.
                if (sizeId != 0 && vCalcDataReports.table.sizes.dt != null && vCalcDataReports.table.sizes.setRow(sizeId))
                {
                    sizeDesc = BelsaVia.ConvertMetricImperial.isMetric
                        ? vCalcDataReports.table.sizes.MetricSizeDesc
                        : vCalcDataReports.table.sizes.ImperialSizeDesc;
                }

                vCalcDataReports.table.eqlCurve.read(gid, sizeId);
                // The curve is looked up by the GID that eqlCurve.read left in eqlCurve, not by
                // the component gid itself.
                vCalcDataReports.table.curves.read(vCalcDataReports.table.eqlCurve.GID);
                if (vCalcDataReports.table.curves.dt == null || vCalcDataReports.table.curves.dt.Rows.Count == 0)
                {
                    continue;
                }

                string[] cols = new string[]
                {
                    ZenbeRel.res.Str("Flow") + " [" + BelsaVia.ConvertMetricImperial.strGpm + "]",
                    ZenbeRel.res.Str("Pressure") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]"
                };
                double[] w = new double[] { 180, 180 };

                bool zebra = false;
                double headerSize = docLayout.Header2FontSize;
                double dataSize = docLayout.NormalFontSize;
                // Rows are assumed to be at least 12 units tall. With a data font of 8 the
                // estimate is 14; at 6 or below it stays 12.
                double rowHeightEstimate = Math.Max(12, dataSize + 6);
                // Trim removes the spaces left at the ends when sizeDesc or ShortName is empty. A
                // blank Name still leaves a double space inside the title.
                string sectionTitle = (sizeDesc + " " + vCalcDataReports.table.components.Name + " " + vCalcDataReports.table.components.ShortName).Trim();

                double y;
                var page = BeginPage("Curve Details", false, out y);
                // The spacing above and below the heading follows the header font. At size 10 the
                // steps are 16 and 12; at 8 or below the minimums of 14 and 10 apply.
                y -= Math.Max(docLayout.Header2FontSize + 6, 14);
                DrawSectionHeading(page, y, sectionTitle);
                y -= Math.Max(docLayout.Header2FontSize + 2, 10);
                y = DrawTableHeader(page, y, cols, w, headerSize, false, null, null, 1, true);

                foreach (System.Data.DataRow row in vCalcDataReports.table.curves.dt.Rows)
                {
                    if (NeedsPage(y, rowHeightEstimate))
                    {
                        EndPage(page);
                        page = BeginPage("Curve Details", false, out y);
                        y -= Math.Max(docLayout.Header2FontSize + 6, 14);
                        DrawSectionHeading(page, y, sectionTitle);
                        y -= Math.Max(docLayout.Header2FontSize + 2, 10);
                        y = DrawTableHeader(page, y, cols, w, headerSize, false, null, null, 1, true);
                    }

                    y = DrawTableRow(
                        page,
                        y,
                        new string[]
                        {
                            ((double)row["x"]).ToString("N2"),
                            BelsaVia.ConvertMetricImperial.formatPressure((double)row["y"], "N2")
                        },
                        w,
                        dataSize,
                        zebra,
                        true,
                        docLayout.FontGridData,
                        docLayout.GridDataColor);
                    zebra = !zebra;
                }

                // Every entry closes its own page, so the next curve always starts on a new page.
                EndPage(page);
            }
        }
    }
}
