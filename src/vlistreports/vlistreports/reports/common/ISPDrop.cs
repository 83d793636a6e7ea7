/*
 * Builds the ISP drop lines section of a PDF report with Atalasoft's PDF generator. Each drop line
 * gets a grey header band, followed by one text row per piece and an extra note row for pieces
 * that have notes. The constructor drives the layout: it reads the lines, then each line's pieces,
 * from ReportData and carries a running Y position down the page. printLine and printPiece draw at
 * positions taken from that Y, and printPiece hands back the lowered Y. The page field holds the
 * page being drawn on and is replaced whenever a line would not fit.
 */
using System;
using System.Data;
using System.Drawing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Text;
using PDFCommon;

namespace vListReports.reports.common
{
    [Serializable()]
    public class ISPDrop : PdfLayoutPage
    {
        /// <summary>
        /// Page being drawn on. It is assigned in the constructor and reassigned there at each page
        /// break, and stays unset when there are no drop lines.
        /// </summary>
        private readonly PdfGeneratedPage page;
        
        public ISPDrop(PdfDocumentLayout pdfDocumentLayout)
        {

            DataRowCollection drc = ReportData.readISPDropLines().Rows;

            // With no drop lines, the constructor returns before init and before creating a page,
            // so the section adds nothing to the document.
            if (drc.Count == 0) return;
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();


            // Y runs upward from the page bottom, so drawing starts just below the header at the
            // page height minus the value pageHeader returns.
            double currentY = this.pageHeight - this.pageHeader(this.page, "ISP Drop Lines");
            foreach (DataRow dr in drc)
            {
                DataRowCollection dpr = ReportData.readISPDropPieces(dr["gid"].ToString()).Rows;

                // Checks whether the line header plus 18 per piece (and 18 per note) fits above a
                // 50-point bottom limit, and starts a new page if not. A line with more pieces
                // than fit on one page still overflows.
                double needed = 18 + (dpr.Count * 18);
                foreach (DataRow dpn in dpr) { if (dpn["notes"].ToString() != "") needed += 18; }
                if (currentY - needed < 50)
                {
                    // The full page is closed with its footer before the next page is started, and
                    // the new page gets its own header.
                    this.pageFooter(this.page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = this.pageHeight - this.pageHeader(this.page, "ISP Drop Lines");

                }

                // printLine draws its text 23 points below currentY, but the loop advances only
                // 18. The first piece row, a further 18 down, therefore sits 36 below the old Y
                // and 13 under the line text.
                this.printLine(dr, currentY); currentY = currentY - 18;

                foreach (DataRow dpd in dpr)
                {
                    currentY = this.printPiece(dpd, currentY);
                }
                // One extra point separates consecutive drop lines.
                currentY = currentY - 1;


            }

            // This is the footer for the last page; earlier pages got theirs at each break.
            this.pageFooter(this.page);
        }

        /// <summary>
        /// Draws one drop line's header row: a grey band from the left margin, the bold line name
        /// with two leading spaces, and its quantity 125 points to the right. Both texts sit 23
        /// points below the given Y. The band starts 2 points under that baseline and is 14 points
        /// tall (23 - 9).
        /// </summary>
        private double printLine(DataRow hr, double currentY)
        {


            double lineHeight = 23;
            currentY -= lineHeight;
            PdfTextLine info;

            double currentX = LeftMargin;

            PdfRectangle pr = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth, lineHeight - 9), colorGrey);
            page.DrawingList.Add(pr);

            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(currentX, currentY)) { FillColor = PdfColorFactory.FromColor(Color.Black) });

            currentX = currentX + 125;
            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, "Qty:" + hr["qty"].ToString(), new PdfPoint(currentX, currentY)));




            currentX += 50;


            return lineHeight - 5;
        }

        /// <summary>
        /// Draws one piece row 18 points below the given Y and returns the new Y, which is another
        /// 18 lower when the piece has notes. Called with 500, the row is drawn at 482; with notes,
        /// the note box bottom sits at 456 and 464 is returned.
        /// </summary>
        private double printPiece(DataRow pr, double currentY)
        {
            double lineHeight = 18;
            currentY = currentY - lineHeight;


            PdfTextLine info;
            // The piece id is indented by twice the left margin. The next column is placed 30
            // points on from that indent.
            double currentX = LeftMargin + LeftMargin;

            // piece_id and qty are unboxed as long, so these columns must hold 64-bit integers.
            // Any other stored type throws InvalidCastException.
            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, ((long)pr["piece_id"]).ToString(), new PdfPoint(currentX, currentY)) { FillColor = colorBlack });
            currentX = currentX + 30;
            // The quantity is shown only when it is above 1. The 40-point column step below
            // happens either way, so later columns stay aligned.
            if ((long)pr["qty"] > 1)
            {
                page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, "Qty:" + pr["qty"].ToString(), new PdfPoint(currentX, currentY)));
            }
            currentX += 40;


            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, pr["pipe_name"].ToString(), new PdfPoint(currentX, currentY)));
            currentX += 100;

            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, pr["diameter_str"].ToString(), new PdfPoint(currentX, currentY)));
            currentX += 40;

            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, pr["length_str"].ToString(), new PdfPoint(currentX, currentY)));
            currentX += 40;

            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, pr["make_on"].ToString(), new PdfPoint(currentX, currentY)));
            currentX = currentX + 30;

            string fitting = "";
            string fittingSizes = "";
            
            // If the row lacks these columns, the indexer throws and the exception is caught, so
            // the fitting columns are drawn as empty text. If only fitting_sizes is missing,
            // fitting keeps its value.
            try
            {
                fitting = pr["fitting"].ToString();
                fittingSizes = pr["fitting_sizes"].ToString();
            }
            catch (Exception)
            { 
            
            }
            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, fitting, new PdfPoint(currentX, currentY)));
            currentX = currentX + 130;

            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, fittingSizes, new PdfPoint(currentX, currentY)));

            // Colour and end prep are anchored to the right edge of the page rather than to the
            // running X.
            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontBold, 12, pr["color_name"].ToString(), new PdfPoint(pageWidth - 50, currentY)));
            page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(pageWidth - 10, currentY)));

            string notes = pr["notes"].ToString();
            // Notes take an extra 18-point row, which the page-break estimate includes.
            if (notes != "")
            {
                currentY = currentY - 18;

                page.DrawingList.Add(
                new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, 25),
                    this.docLayout.FontNormal,
                    12
                    , notes) { FillColor = colorRed }
                );
                // The note row is marked with << at the right edge, in the same position as the
                // end-prep column.
                page.DrawingList.Add(info = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY)));
            }


            return currentY;
        }
    }
}
