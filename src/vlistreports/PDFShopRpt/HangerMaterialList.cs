/*
 * Lists hanger material rows as a table across PDF pages, showing either the loose set or the
 * fabrication set depending on isLoose. The constructor reads the rows, draws a grey header band,
 * then calls printDetails for each row, and each call returns the Y for the next. When Y falls
 * below 30, a new page starts with the same heading and header band. writeDetailRow places the
 * text columns for both the header band and the data rows.
 */
using System;

using System.Data.SQLite;
using System.Data;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;

namespace PDFShopRpt
{
    [Serializable]
    public class HangerMaterialList : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Flips after each data row so that alternate rows are shaded. It starts false, so the
        /// first row is unshaded, and it is not reset when a new page starts.
        /// </summary>
        private bool colorRow;

        public HangerMaterialList(PDFCommon.PdfDocumentLayout pdfDocumentLayout, bool isLoose)
        {
            DataRowCollection odatarow;
            string heading;
            if (isLoose)
            {
                odatarow = PDFCommon.ReportData.readHangers(false).Rows;
                heading = "Hanger Loose Material";
            }
            else
            {
                odatarow = PDFCommon.ReportData.readHangers(true).Rows;
                heading = "Hanger Fabrication Material";
            }
            // With no rows, no page is made at all: init and page creation are skipped.
            if (odatarow.Count == 0) return;

            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            double currentY = pageHeight - pageHeader(page, heading);

            currentY = printLine(currentY);

            foreach (DataRow row in odatarow)
            {
                // Page break based on Y: 30 is the lowest Y at which another row may start.
                if (currentY < 30)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, heading);
                    currentY = printLine(currentY);
                }

                currentY = printDetails(currentY, row);
            }
            pageFooter(page);
        }

        private double printLine(double currentY)
        {
            double Y = currentY - 12;
            double X = LeftMargin * 2;
            double line_width = pageWidth - X;

            PdfRectangle line = new PdfRectangle(new PdfBounds(X - 5, currentY - 14, line_width + 2, 14), colorGrey);
            page.DrawingList.Add(line);

            // Passing a length of 0 makes writeDetailRow put "Qty" in the first column.
            writeDetailRow(X, Y, "Qty", 0, "Diameter", "Length", "Name", "");

            return Y-1;
        }

        private double printDetails(double currentY, DataRow row)
        {
            double Y = currentY;
            double X = LeftMargin * 2;
            double line_width = pageWidth - X;
            Y -= 12;
            if (colorRow)
            {
                PdfRectangle line = new PdfRectangle(new PdfBounds(X - 4, Y, line_width, 11), colorWhiteSmoke);
                page.DrawingList.Add(line);
            }
            double length = 0;
            int qty = 0;
            // A missing or non-numeric length or qty becomes 0 rather than stopping the report. A
            // zero length then shows the qty in the first column.
            try
            {
                length = Convert.ToDouble( row["length"]);
            }
            catch {
                length = 0;
            }
            try
            {
                qty = Convert.ToInt32(row["qty"]);
            }
            catch
            {
                qty = 0;
            }

            writeDetailRow(X, Y, qty.ToString(), length, row["diameter_str"].ToString(), row["length_str"].ToString(), row["common_name"].ToString(), "");
            colorRow = !colorRow;

            // The outline box runs from this row's Y - 1 up the full 12-point row height to the
            // previous row's Y.
            PdfRectangle line2 = new PdfRectangle(new PdfBounds(X - 4, Y - 1, line_width, currentY - Y), colorBlack, 0.5);
            page.DrawingList.Add(line2);

            return Y;
        }

        /// <summary>
        /// The first column is right-aligned at x+30. It shows v1 (qty) when length_val is zero or
        /// less, and otherwise v3 (the length text). v2 follows at +50, and v4 and v5 are drawn
        /// only when non-empty, each 50 points after the previous column.
        /// </summary>
        private void writeDetailRow(double x, double y, string v1, double length_val, string v2 = "", string v3 = "", string v4 = "", string v5 = "")
        {
            if (length_val <= 0)
            {
                y = y + 1;
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x + 30, y)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right });
                x = x + 50;
            }
            else
            {
                y = y + 1;
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, v3, new PdfPoint(x + 30, y)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right });
                x = x + 50;
            }

            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, v2, new PdfPoint(x, y)));
            x = x + 50;
            if (v4 != "")
            {
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y)));
                x = x + 50;
            }
            if (v5 != "")
            {
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y)));
            }
        }
    }
}
