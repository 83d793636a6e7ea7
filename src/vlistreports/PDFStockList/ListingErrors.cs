/*
 * Lists error messages as a table of line name and message text, wrapping each message into lines
 * of about 100 characters. Before drawing a message, the constructor counts its wrapped lines with
 * wrappedLines. A message that would end below 30 then moves whole to a new page. printOutlets
 * calls wrappedLines again to draw the lines, so both calls must give the same split. Shading
 * alternates per message, not per wrapped line.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;

namespace PDFStockList
{
    [Serializable]
    public class ListingErrors : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Flips once per message, after all of its lines are drawn.
        /// </summary>
        private bool colorRow = false;

        public ListingErrors(PdfDocumentLayout pdfDocumentLayout)
        {
            DataRowCollection emessages = ReportData.readErrorMessages().Rows;
            string hName = res.Str("Listing Errors");
            // With no messages the constructor returns before init, and no page is made.
            if (emessages.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, hName);
            currentY = printLine(currentY);
            foreach (DataRow row in emessages)
            {
                // The check adds 12 for each line after the first. At a cursor of 50, a three-line
                // message gives 50-24=26, which is below 30, so a new page starts. A one-line
                // message compares the cursor alone.
                if (currentY - 12 * (wrappedLines(row).Count() - 1) < 30)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    // After a break only the page header is drawn here. printLine is not called
                    // again.
                    currentY = pageHeight - pageHeader(page, hName);
                }
                currentY = printOutlets(currentY, row);
            }
            pageFooter(page);
        }

        /// <summary>
        /// Draws the grey heading band with "Piece Name" and "Error", and returns the Y 13 below
        /// its input.
        /// </summary>
        private double printLine(double currentY)
        {
            double y = currentY - 12;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            PdfRectangle r = new PdfRectangle(new PdfBounds(x - 5, currentY - 14, x2 + 2, 14), colorGrey);
            page.DrawingList.Add(r);
            writeOutlets(x, y, res.Str("Piece Name"), res.Str("Error"), "");
            return y - 1;
        }

        /// <summary>
        /// Each wrapped line takes 12 points, and only the first line carries the name. The border
        /// is redrawn at each step with height currentY minus y, so the last one encloses the whole
        /// block. At 500 with two lines, it runs from 475 with height 24.
        /// </summary>
        private double printOutlets(double currentY, DataRow row)
        {
            double y = currentY;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            string name = row["line_name"].ToString();
            foreach (string line in wrappedLines(row))
            {
                y = y - 12;
                if (colorRow)
                {
                    PdfRectangle r1 = new PdfRectangle(new PdfBounds((x - 4), y - 1, x2, 12), colorWhiteSmoke);
                    page.DrawingList.Add(r1);
                }
                writeOutlets(x, y, name, line);
                PdfRectangle r2 = new PdfRectangle(new PdfBounds((x - 4), y - 1, x2, currentY - y), colorBlack, 0.5);
                page.DrawingList.Add(r2);
                // The name is blank on the continuation lines.
                name = "";
            }
            colorRow = !colorRow;
            return y;
        }

        /// <summary>
        /// The message as printed, one string a line; the page break counts them too.
        /// </summary>
        private IEnumerable<string> wrappedLines(DataRow row)
        {
            // The text is localized first. Everything from "Choices" on is dropped, except when
            // "Choices" is at index 0.
            string message = res.Str((string)row["message"]);
            int i = message.IndexOf("Choices");
            if (i > 0)
            {
                message = message.Substring(0, i);
            }
            while (message.Length > 0)
            {
                string line = message;
                // spaceOffset = 500 marks a short line, so the length check below ends the loop
                // after one pass.
                int spaceOffset = 500;
                // A line over 100 characters is cut before the first space at or after index 100.
                // If that space is at index 104, the line holds characters 0 to 103 and the rest
                // continues from index 104.
                if (line.Length > 100)
                {
                    spaceOffset = line.Substring(100).IndexOf(" ");
                    line = line.Substring(0, spaceOffset + 100);
                }
                yield return line;
                if (message.Length < spaceOffset)
                {
                    break;
                }
                // Skip past the space that was cut at.
                message = message.Substring(spaceOffset + 100);
            }
        }

        /// <summary>
        /// Draws v1 at x. v2 goes at x+70 plus twice the left margin. v3 to v5 are drawn only when
        /// non-empty, and x moves on only for columns that were drawn.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2 = "", string v3 = "", string v4 = "", string v5 = "")
        {
            y += 1;
            PdfTextLine dt1 = new PdfTextLine(docLayout.FontNormal, 11.0, v1, new PdfPoint(x, y));
            dt1.FillColor = colorBlack;
            dt1.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(dt1);
            x += 70;
            if (v2 != "")
            {
                PdfTextLine dt2 = new PdfTextLine(docLayout.FontNormal, 11.0, v2, new PdfPoint(x + LeftMargin + LeftMargin, y));
                page.DrawingList.Add(dt2);
                x += 50;
            }
            if (v3 != "")
            {
                PdfTextLine dt3 = new PdfTextLine(docLayout.FontNormal, 11.0, v3, new PdfPoint(x, y));
                page.DrawingList.Add(dt3);
                x += 95;
            }
            if (v4 != "")
            {
                PdfTextLine dt4 = new PdfTextLine(docLayout.FontNormal, 11.0, v4, new PdfPoint(x, y));
                page.DrawingList.Add(dt4);
                x += 50;
            }
            if (v5 != "")
            {
                PdfTextLine dt5 = new PdfTextLine(docLayout.FontNormal, 11.0, v5, new PdfPoint(x, y));
                page.DrawingList.Add(dt5);
            }
        }
    }
}
