/*
 * Always draws a single page showing the executing assembly's version after a label, left-aligned
 * at the left margin in black.
 */
using System.Reflection;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace vReportsNamespace
{
    sealed class VersionReport : CalcPdfLayoutPage
    {
        internal VersionReport(CalcPdfDocumentLayout documentLayout) : base(documentLayout)
        {
            PdfGeneratedPage page = BeginPage("Version", false, out double currentY);

            // If Version is null, ?. yields null and the concatenation prints only the label.
            var version = new PdfTextLine(docLayout.FontNormal, ScaleNormalFont(11, 8), "vCalc Version: " + Assembly.GetExecutingAssembly().GetName().Version?.ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(LeftMargin, currentY))
            {
                Alignment = PdfTextAlignment.Left,
                FillColor = colorBlack
            };

            page.DrawingList.Add(version);

            EndPage(page);
        }
    }
}
