/*
 * Builds the error-listing pages of the shop report; when the error query returns no rows the
 * constructor stops early and adds no page. Otherwise it draws a titled page with a grey
 * column-heading bar, then one bordered block per error row. A new page with a footer starts
 * whenever the next block would reach into the bottom 30 points. printOutlets draws each block
 * from the lines of wrappedLines, and the page-break test calls wrappedLines too, to measure the
 * block beforehand.
 */
namespace PDFShopRpt {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using Atalasoft.PdfDoc.Generating;
    using Atalasoft.PdfDoc.Generating.Rendering;
    using Atalasoft.PdfDoc.Generating.Shapes;
    using Atalasoft.PdfDoc.Geometry;
    using PDFCommon;
    using vC = vListReports.reports.common;
    using ZenbeRel;
    [Serializable]
    public class ListingErrors : PdfLayoutPage {
        private readonly PdfGeneratedPage page;
        public ListingErrors(PdfDocumentLayout pdfDocumentLayout) {
            DataRowCollection rows = ReportData.readErrorMessages().Rows;
            string header = res.Str("Listing Errors");

            if (rows.Count == 0) {
                return;
            }
            // init runs before pageHeight and docLayout are used, and the page field must be set
            // before printLine or any other helper draws onto it.
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, header);
            currentY = printLine(currentY);
            foreach (DataRow row in rows) {
                // The first wrapped line sits 12 points below currentY, so the last line lands 12
                // × (count - 1) lower still; e.g. three lines at currentY 50 give 50 - 24 = 26,
                // which is under 30, so the row moves to a new page.
                if (currentY - 12 * (wrappedLines(row).Count() - 1) < 30)  // end of page (allows 30 pts for footer)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    // Continued pages get the page title only, because printLine is called once,
                    // for the first page.
                    currentY = pageHeight - pageHeader(page, header);
                }
                currentY = printOutlets(currentY, row);
            }
            pageFooter(page);
        }
        private double printLine(double currentY) {
            double y = currentY - 12;
            double pageLeft = LeftMargin * 2;
            double pageRight = pageWidth - pageLeft;

            PdfRectangle rect = new PdfRectangle(new PdfBounds(pageLeft - 5, currentY - 14, pageRight + 2, 14), colorGrey);
            page.DrawingList.Add(rect);
            writeOutlets(pageLeft, y, res.Str("Piece Name"), res.Str("Error"), "", "", "");
            return y - 1;
        }
        private bool colorRow = false;
        private double printOutlets(double currentY, DataRow row) {
            double y = currentY;
            double pageLeft = LeftMargin * 2;
            double pageRight = pageWidth - pageLeft;
            string part = row["line_name"].ToString();
            // Each wrapped line takes 12 points, and the piece name appears on the first line only
            // because part is blanked after it. The outline is redrawn on every pass, so the last
            // one, from y - 1 up to currentY, frames the whole block.
            foreach (string line in wrappedLines(row)) {
                y -= 12;

                if (colorRow)
                    page.DrawingList.Add(new PdfRectangle(new PdfBounds(pageLeft - 4, y - 1, pageRight, 12), colorWhiteSmoke));

                writeOutlets(pageLeft, y, part, line, "", "", "");

                page.DrawingList.Add(new PdfRectangle(new PdfBounds(pageLeft - 4, y - 1, pageRight, currentY - y), colorBlack, 0.5));

                part = "";
            }
            // The shading flag flips once per error, not per line, so all lines of one error share
            // a background, and the flag carries over onto the next page.
            colorRow = !colorRow;
            return y;
        }
        /// <summary>
        /// The error's message as printed, one string a line; the page break counts them too.
        /// </summary>
        private IEnumerable<string> wrappedLines(DataRow row) {
            string note = res.Str(row["message"].ToString());
            int idx = note.IndexOf("Choices");
            if (idx > 0)
                note = note.Substring(0, idx);
            // Text longer than 75 characters is cut at the first space at or after character 75;
            // e.g. with a space at index 80, spaceOffset is 5, the line is characters 0 to 79, and
            // the rest starts at that space.
            while (note.Length > 0) {
                string line = note;
                int spaceOffset = 500;
                if (line.Length > 75) {
                    spaceOffset = line.Substring(75).IndexOf(" ");
                    line = line.Substring(0, spaceOffset + 75);
                }
                yield return line;

                // Messages of 75 characters or fewer keep spaceOffset at 500, so this ends the loop
                // after one line.
                if (note.Length < spaceOffset)
                    break;

                note = note.Substring(spaceOffset + 75);
            }
        }
        /// <summary>
        /// The first value is centred on x, and each later non-empty value goes further right; the
        /// second starts at x + 50 plus twice LeftMargin.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2 = "", string v3 = "", string v4 = "", string v5 = "") {
            y++; // to position at text baseline
            PdfDrawingList dwgList = page.DrawingList;
            PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x, y));
            txt1.FillColor = colorBlack;
            txt1.Alignment = PdfTextAlignment.Center;
            dwgList.Add(txt1);
            x += 50;
            if (v2 != "") {
                dwgList.Add(new PdfTextLine(docLayout.FontNormal, 11, v2, new PdfPoint(x + LeftMargin + LeftMargin, y)));
                x += 50;
            }
            if (v3 != "") {
                dwgList.Add(new PdfTextLine(docLayout.FontNormal, 11, v3, new PdfPoint(x, y)));
                x += 95;
            }
            if (v4 != "") {
                dwgList.Add(new PdfTextLine(docLayout.FontNormal, 11, v4, new PdfPoint(x, y)));
                x += 50;
            }
            if (v5 != "") {
                dwgList.Add(new PdfTextLine(docLayout.FontNormal, 11, v5, new PdfPoint(x, y)));
            }
        }
    }
}
