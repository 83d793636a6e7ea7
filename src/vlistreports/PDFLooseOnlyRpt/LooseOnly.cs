/*
 * Draws the loose-material section of a PDF report, one row per record from the loose data table,
 * with column titles, alternating shading, a thin box around each row and an optional red note
 * line under it. The constructor does all the work by stepping a Y cursor down the page. Each
 * helper draws at the Y it is given and returns the next Y, and the page field is the current page
 * that every helper draws on. When the cursor falls below 30 before a row, the footer is drawn, a
 * new page replaces the page field, and the header and column titles are drawn again.
 */
using System;
using BelsaVia;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Generating;
using System.Data;
using vListReports.reports.common;


namespace PDFLooseOnlyRpt
{
    [Serializable]
    public class LooseOnly : PDFCommon.PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Flips after every row and is not reset on a new page, so shading keeps alternating
        /// across page breaks; it starts false, so the first row is unshaded.
        /// </summary>
        private bool colorRow;

        public LooseOnly(PDFCommon.PdfDocumentLayout pdfDocumentLayout)
        {
            string sectionName;
            DataRowCollection dr = PDFCommon.ReportData.readLoose().Rows;
            sectionName = "Loose Material";
            // With no rows the constructor returns before init, so no page, header or footer is
            // produced.
            if (dr.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);

            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, sectionName);
            
            currentY = printDescriptions(currentY);

            foreach (DataRow row in dr)
            {
                // The limit is checked before each row rather than after, so the row that crosses
                // it is still drawn; a row with a note uses 26 points (12 + 12 + 2) and a plain
                // row uses 12.
                if (currentY < 30) {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, sectionName);
                    currentY = printDescriptions(currentY);
                }
                currentY = printDetails(currentY, row);
            }
            pageFooter(page);
            return;
        }
        private double printDescriptions(double currentY)
        {
            // The titles sit 12 below the cursor on a grey band 14 high, and the returned Y is 13
            // below the input: 700 puts the titles at 688 and the first row starts from 687.
            double x_pos = currentY - 12;
            double left = LeftMargin * 2;
            double right = pageWidth - left;
            PdfRectangle rect = new PdfRectangle(new PdfBounds(left - 5, currentY - 14, right + 2, 14), colorGrey);
            page.DrawingList.Add(rect);
            writeDetailLine(left, x_pos, "Qty", "Part Number", "Description");
            return x_pos - 1;
        }
        private double printDetails(double currentY, DataRow row)
        {
            double x_pos = currentY;
            double left = LeftMargin * 2;
            double right = pageWidth - left;

            x_pos -= 12;
            //color code for row
            
            if (colorRow)
            {
                PdfRectangle rect = new PdfRectangle(new PdfBounds(left - 4, x_pos, right, 12), colorWhiteSmoke);
                page.DrawingList.Add(rect);
            }
            // The notes column is optional, and a null or blank note draws only the detail line.
            if (row.Table.Columns.Contains("notes")) {
                if (row["notes"] != System.DBNull.Value && row["notes"].ToString().Trim().Length >0)  {
                    // The qty cell is unboxed as long, so the column must hold Int64 values or the
                    // cast throws.
                    writeDetailLine(left, x_pos, ((long)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
                    x_pos = x_pos - 12;
                    x_pos = printNote(x_pos, left + 20, row["notes"].ToString());
                } 
                else {
                    writeDetailLine(left, x_pos, ((long)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
                }
            }
            else {
                writeDetailLine(left, x_pos, ((long)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
            }

            colorRow = !colorRow;
            //do a rectangle around this item
            PdfRectangle rect1 = new PdfRectangle(new PdfBounds(left - 4, x_pos - 1, right, currentY - x_pos), colorBlack, .5);
            // The outline runs from 1 below the last drawn line up to the row's starting Y: a
            // plain row starting at 500 gets x_pos 488 and a box from 487 to 499.
            page.DrawingList.Add(rect1);

            return x_pos;
        }
        private void writeDetailLine(double x, double y, string v1, string v2="", string v3="")
        {
            // Lifts the text 1 point; quantity is right-aligned to end at x+30, the part number
            // goes in a 100-wide box at x+40 and the description in a 400-wide box at x+140, with
            // both boxes starting at y-4.
            y++;
            //qty
            page.DrawingList.Add(
                new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint((x + 30), y)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right }
                );
            //part number
            x = x + 40;
            var bounds = new PdfBounds(x, y-4, 100, 20);
            page.DrawingList.Add(new PdfTextBox(bounds, docLayout.FontNormal, 11, v2.Trim()));
            //description
            x = x + 100;
            var bounds1 = new PdfBounds(x, y-4, 400, 20);
            page.DrawingList.Add(new PdfTextBox(bounds1, docLayout.FontNormal, 11, v3.Trim()));
            x = x + 150;
        }
        private double printNote(double currentY, double currentX, string note)
        {
            double x_pos = currentY;
            double x_off = currentX;
            // A blank note draws nothing and leaves Y unchanged; otherwise the note is drawn in
            // red at the given indent, a "<<" marker goes 17 points in from the right page edge on
            // the same line, and 2 more points are used below.
            if (note.Trim().Length > 0)
            {
                PdfTextLine text = new PdfTextLine(docLayout.FontNormal, 12, note, new PdfPoint(x_off, x_pos))
                { FillColor = colorRed, Alignment = PdfTextAlignment.Left };
                page.DrawingList.Add(text);
                text = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint((pageWidth - 17), currentY));
                page.DrawingList.Add(text);
                return x_pos - 2;
            }
            return x_pos;
        }
    }
}
