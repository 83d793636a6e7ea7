/*
 * Builds the ISP drop lines report, where each loose drop line from ReportData is followed by its
 * pieces. The constructor owns paging. It keeps a Y cursor measured up from the page bottom and
 * moves it down as rows are drawn. Before each line it checks whether the line and its pieces fit,
 * and if not it closes the page and starts another. printLine and printPiece draw onto the page
 * field, so the constructor must assign it before calling them. With no drop lines the constructor
 * returns before init, and no page is made.
 */
using System;
using System.Data;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;

namespace PDFStockList
{
    [Serializable]
    public class FabricatedISPDrop : PdfLayoutPage
    {
        /// <summary>
        /// The page that drawing goes to. The constructor swaps it at each page break, and both
        /// print methods add shapes to whatever page it holds at that moment.
        /// </summary>
        private readonly PdfGeneratedPage page;
        public FabricatedISPDrop(PdfDocumentLayout pdfDocumentLayout)
        {

            DataRowCollection hangerLines = ReportData.readISPDropLines2(loose: true).Rows;
            // An empty result gives no page at all, not even a header.
            if (hangerLines.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            // pageHeader returns the height it used, so the cursor starts just below the header.
            double currentY = pageHeight - pageHeader(page, "ISP Drop Lines");
            foreach (DataRow row in hangerLines)
            {
                // The pieces are fetched by the line's gid before the fit check, because their
                // count decides whether the block fits.
                DataRowCollection hangerPieces = ReportData.readISPDropPieces(row["gid"].ToString()).Rows;
                // The fit check allows 19 points for the header and 18 per piece, and keeps 50
                // points free. For example, at Y 130 with 3 pieces, 130-19-54 = 57, which is not
                // below 50, so the line stays on the page.
                if (((currentY - 19) - (hangerPieces.Count * 18)) < 50)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, "ISP Drop Lines");
                }
                // The banner text sits 23 below the cursor, but the cursor drops only 18. The
                // first piece then lands 36 below: from 700, the banner is at 677 and the first
                // piece at 664.
                printLine(row, currentY);
                currentY -= 2 * 9;
                foreach (DataRow row2 in hangerPieces)
                {
                    // Each call returns the new cursor. It is one row lower, or two rows lower
                    // when the piece has a note.
                    currentY = printPiece(row2, currentY);
                }
                // This leaves one point of space between drop-line blocks.
                currentY -= 1;
            }
            // Closes the last page, which is still open when the loop ends.
            pageFooter(page);
        }

        /// <summary>
        /// Draws a grey band with the bold line name and, 125 points to the right, its quantity.
        /// The baseline is 23 below currentY, and the band runs from 2 below the baseline for 14
        /// points.
        /// </summary>
        private double printLine(DataRow hr, double currentY)
        {
            double lineHeight = 23;
            currentY -= lineHeight;
            double x = LeftMargin;
            PdfRectangle r = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth, lineHeight - 9), colorGrey);
            page.DrawingList.Add(r);
            PdfTextLine dt;
            // The two leading spaces inset the name inside the grey band.
            dt = new PdfTextLine(docLayout.FontBold, 12.0, "  " + hr["line_name"].ToString(), new PdfPoint(x, currentY));
            dt.FillColor = PdfColorFactory.FromColor(System.Drawing.Color.Black);
            page.DrawingList.Add(dt);
            x += 125;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            return lineHeight - 5;
        }

        /// <summary>
        /// Draws one piece as a row of columns at fixed offsets from twice the left margin: id,
        /// quantity, pipe, diameter, length, make-on, fitting and fitting sizes. It returns the Y
        /// of the last row it drew.
        /// </summary>
        private double printPiece(DataRow pr, double currentY)
        {
            double lineHeight = 2 * 9;
            currentY -= lineHeight;
            double x = LeftMargin + LeftMargin;
            PdfTextLine dt;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, ((long)pr["piece_id"]).ToString(), new PdfPoint(x, currentY));
            dt.FillColor = colorBlack;
            page.DrawingList.Add(dt);
            // x moves on 30 points from the piece id position.
            x = x + 30;
            // The quantity shows only when it is above 1. Its 40-point slot is skipped either way,
            // so the later columns stay aligned.
            if ((long)pr["qty"] > 1)
            {
                dt = new PdfTextLine(docLayout.FontNormal, 12.0, res.Str("Qty:") + pr["qty"].ToString(), new PdfPoint(x, currentY));
                page.DrawingList.Add(dt);
            }
            x = x + 40;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, pr["pipe_name"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            x = x + 100;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, pr["diameter_str"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            x = x + 40;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, pr["length_str"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            x = x + 40;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, pr["make_on"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            x = x + 30;
            string fitting = "";
            string fitting_sizes = "";
            // A table without the fitting columns leaves both values blank instead of throwing.
            // The other columns have no such guard.
            try
            {
                fitting = pr["fitting"].ToString();
                fitting_sizes = pr["fitting_sizes"].ToString();
            }
            catch { }
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, fitting, new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            x = x + 130;
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, fitting_sizes, new PdfPoint(x, currentY));
            page.DrawingList.Add(dt);
            // Colour and end prep are placed from pageWidth, not from the running x, so they keep
            // their place at the right whatever the earlier columns hold.
            dt = new PdfTextLine(docLayout.FontBold, 12.0, pr["color_name"].ToString(), new PdfPoint(pageWidth - 50, currentY));
            page.DrawingList.Add(dt);
            dt = new PdfTextLine(docLayout.FontNormal, 12.0, pr["end_prep"].ToString(), new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(dt);
            string note = pr["notes"].ToString();
            // A note drops the cursor another 18 and draws a red text box 20 points in. It also
            // puts "<<" in the end-prep column, and the returned Y points at that note row.
            if (note != "")
            {
                currentY -= lineHeight;
                PdfBounds b = new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, 25);
                PdfTextBox dt2 = new PdfTextBox(b, docLayout.FontNormal, 12.0, note) { FillColor = colorRed };
                page.DrawingList.Add(dt2);
                dt = new PdfTextLine(docLayout.FontNormal, 12.0, "<<", new PdfPoint(pageWidth - 10, currentY));
                page.DrawingList.Add(dt);
            }
            return currentY;
        }
    }
}
