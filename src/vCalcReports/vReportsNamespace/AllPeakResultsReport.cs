/*
 * Lists every peak-result row for the current design area in a five-column table. It reads the
 * rows itself and opens "Peak Results" pages, repeating the header after each page break. Nothing
 * is drawn when the read returns zero rows.
 */
using System.Data;

namespace vReportsNamespace
{
    internal sealed class AllPeakResultsReport : CalcPdfLayoutPage
    {
        internal AllPeakResultsReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            // read fills allPeakResults.dt for the design-area Id and returns its row count, so
            // zero ends the report before any page is opened.
            if (vCalcDataReports.table.allPeakResults.read(vCalcDataReports.table.designAreas.Id) == 0)
            {
                return;
            }

            string[] cols = new string[]
            {
                ZenbeRel.res.Str("Design Area"),
                ZenbeRel.res.Str("Source"),
                ZenbeRel.res.Str("Peak Iteration"),
                ZenbeRel.res.Str("Pressure") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("Flow") + " [" + BelsaVia.ConvertMetricImperial.strGpm + "]"
            };
            // Fixed widths totalling 560, with the design-area name given the widest column.
            double[] w = new double[] { 180, 110, 90, 90, 90 };

            bool zebra = false;
            double headerSize = ScaleHeader2Font(8, 6);

            double dataSize = ScaleNormalFont(7.5, 6);
            double y;
            var page = BeginPage("Peak Results", false, out y);
            y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);

            foreach (DataRow row in vCalcDataReports.table.allPeakResults.dt.Rows)
            {
                // Each row needs 20 units below y. Otherwise the page is closed and a fresh one
                // gets the header again before the row is drawn.
                if (NeedsPage(y, 20))
                {
                    EndPage(page);
                    page = BeginPage("Peak Results", false, out y);
                    y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);
                }

                // The casts unbox stored values, so peak_iteration_id must hold a long and
                // pressure and flow a double. A DBNull or any other type throws
                // InvalidCastException.
                y = DrawTableRow(page, y, new string[]
                {
                    row["name"].ToString(),
                    row["src_name"].ToString(),
                    ((long)row["peak_iteration_id"]).ToString(),
                    BelsaVia.ConvertMetricImperial.formatPressure(BelsaVia.ConvertMetricImperial.psiToBar((double)row["pressure"]), "N2"),
                    BelsaVia.ConvertMetricImperial.gpmToLpm((double)row["flow"], true).ToString("N2")
                }, w, dataSize, zebra, false, null, null);
                // zebra is not reset on a page break, so the striping carries on across pages.
                zebra = !zebra;
            }

            EndPage(page);
        }
    }
}
