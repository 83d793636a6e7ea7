/*
 * Prints sprinkler peak results as a four-column table on "Sprinkler Peak Results" pages,
 * repeating the header after each break. It reads no data itself: revitPeakResults.dt must already
 * be filled, as SpecificPeakResultsReport does first. An unread or empty table draws nothing.
 */
using System.Data;

namespace vReportsNamespace
{
    internal sealed class RevitPeakResultsReport : CalcPdfLayoutPage
    {
        internal RevitPeakResultsReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            if (vCalcDataReports.table.revitPeakResults.dt == null || vCalcDataReports.table.revitPeakResults.dt.Rows.Count == 0)
            {
                return;
            }

            string[] cols = new string[]
            {
                ZenbeRel.res.Str("Peak Iteration"),
                ZenbeRel.res.Str("Sprinkler"),
                ZenbeRel.res.Str("Pressure") + " [" + BelsaVia.ConvertMetricImperial.strPsi + "]",
                ZenbeRel.res.Str("Flow") + " [" + BelsaVia.ConvertMetricImperial.strGpm + "]"
            };
            // Fixed widths totalling 560, with the sprinkler name given the most room.
            double[] w = new double[] { 100, 260, 100, 100 };

            bool zebra = false;
            double headerSize = ScaleHeader2Font(8, 6);

            double dataSize = ScaleNormalFont(7.5, 6);
            double y;
            var page = BeginPage("Sprinkler Peak Results", false, out y);
            y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);

            foreach (DataRow row in vCalcDataReports.table.revitPeakResults.dt.Rows)
            {
                // Each row needs 20 units below y, otherwise a new page with the header is opened
                // first.
                if (NeedsPage(y, 20))
                {
                    EndPage(page);
                    page = BeginPage("Sprinkler Peak Results", false, out y);
                    y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);
                }

                // The flow cell comes from real_flow. peak_iteration_id must be a long and
                // pressure and real_flow doubles, or the unboxing casts throw.
                y = DrawTableRow(page, y, new string[]
                {
                    ((long)row["peak_iteration_id"]).ToString(),
                    row["name"].ToString(),
                    BelsaVia.ConvertMetricImperial.formatPressure(BelsaVia.ConvertMetricImperial.psiToBar((double)row["pressure"]), "N2"),
                    BelsaVia.ConvertMetricImperial.gpmToLpm((double)row["real_flow"], true).ToString("N2")
                }, w, dataSize, zebra, false, null, null);
                zebra = !zebra;
            }

            EndPage(page);
        }
    }
}
