/*
 * Reads shift and Revit peak results for the current design area and draws only one of them: the
 * shift table when it has rows, otherwise the Revit table. Their constructors draw the pages, so
 * the created instances are discarded.
 */
namespace vReportsNamespace
{
    internal sealed class SpecificPeakResultsReport : CalcPdfLayoutPage
    {
        internal SpecificPeakResultsReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            int shiftRows = vCalcDataReports.table.shiftPeakResults.read(vCalcDataReports.table.designAreas.Id);
            int revitRows = vCalcDataReports.table.revitPeakResults.read(vCalcDataReports.table.designAreas.Id);

            if (shiftRows > 0)
            {
                new ShiftPeakResultsReport(documentLayout);
            }
            else if (revitRows > 0)
            {
                new RevitPeakResultsReport(documentLayout);
            }
        }
    }
}
