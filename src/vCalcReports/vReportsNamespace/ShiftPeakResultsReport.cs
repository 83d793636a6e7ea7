/*
 * Prints per-pipe peak lengths for shift peak iterations as a five-column table on "Shift Peak
 * Results" pages, repeating the header after each break. It reads no data itself:
 * shiftPeakResults.dt must be filled beforehand, as SpecificPeakResultsReport does. An unread or
 * empty table draws nothing.
 */
using System.Data;

namespace vReportsNamespace
{
    internal sealed class ShiftPeakResultsReport : CalcPdfLayoutPage
    {
        internal ShiftPeakResultsReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            if (vCalcDataReports.table.shiftPeakResults.dt == null || vCalcDataReports.table.shiftPeakResults.dt.Rows.Count == 0)
            {
                return;
            }

            string[] cols = new string[]
            {
                ZenbeRel.res.Str("Peak Iteration"),
                ZenbeRel.res.Str("Pipe ID"),
                ZenbeRel.res.Str("Start Node"),
                ZenbeRel.res.Str("End Node"),
                ZenbeRel.res.Str("Peak Length") + " [" + BelsaVia.ConvertMetricImperial.strFeet + "]"
            };
            // Fixed widths totalling 540, with the two node-name columns the widest.
            double[] w = new double[] { 90, 80, 140, 140, 90 };

            bool zebra = false;
            double headerSize = ScaleHeader2Font(8, 6);

            double dataSize = ScaleNormalFont(7.5, 6);
            double y;
            var page = BeginPage("Shift Peak Results", false, out y);
            y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);

            foreach (DataRow row in vCalcDataReports.table.shiftPeakResults.dt.Rows)
            {
                // Each row needs 20 units below y, otherwise a new page with the header is opened
                // first.
                if (NeedsPage(y, 20))
                {
                    EndPage(page);
                    page = BeginPage("Shift Peak Results", false, out y);
                    y = DrawTableHeader(page, y, cols, w, headerSize, false, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1, true);
                }

                // peak_iteration_id and pipe_id must be stored as long and peak_length as double,
                // or the unboxing casts throw.
                y = DrawTableRow(page, y, new string[]
                {
                    ((long)row["peak_iteration_id"]).ToString(),
                    ((long)row["pipe_id"]).ToString(),
                    row["start_name"].ToString(),
                    row["end_name"].ToString(),
                    BelsaVia.ConvertMetricImperial.FtoM((double)row["peak_length"], false).ToString("N2")
                }, w, dataSize, zebra, false, null, null);
                zebra = !zebra;
            }

            EndPage(page);
        }
    }
}
