/*
 * Builds one material list for a type code. "L", "TF", "WF", "O" and "ISP" each pick a query and a
 * title. Any other code, or an empty result, gives no pages. Rows show quantity, part number and
 * description with alternating shading and a border, plus a red note line when the row has a note.
 * Before each row, a cursor below 30 closes the page and starts another with the page header and
 * column header. colorRow carries across pages.
 */
using System;
using Atalasoft.PdfDoc;
using System.Data;
using System.Linq;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;

namespace PDFStockList
{
    [Serializable]
    public class MaterialList : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Flips after every row, so shading alternates through the list and across page breaks.
        /// </summary>
        private bool colorRow = false;

        public MaterialList(PdfDocumentLayout pdfDocumentLayout, string type)
        {
            string fittingType;
            DataRowCollection fittingPieces;
            switch (type)
            {
                case "L":
                    fittingPieces = ReportData.readLoose().Rows;
                    fittingType = "Loose Material";
                    break;
                case "TF":
                    fittingPieces = ReportData.readThreadFittings().Rows;
                    fittingType = "Thread make-on Fittings";
                    break;
                case "WF":
                    fittingPieces = ReportData.readWeldFittings(make_on: true).Rows;
                    fittingType = "Weld make-on Fittings";
                    break;
                case "O":
                    fittingPieces = ReportData.readWeldOutlets(loose: false).Rows;
                    fittingType = "Weld Outlets";
                    break;
                case "ISP":
                    fittingPieces = ReportData.readISPFittings(loose: false).Rows;
                    fittingType = "ISP Drop Fittings";
                    break;
                default:
                    // An unknown code returns before init, so no page is made.
                    return;
            }
            if (fittingPieces.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, fittingType);
            currentY = printLine(currentY);
            foreach (DataRow row in fittingPieces)
            {
                // A row takes 12 points, or 26 with a note. A row started at exactly 30 can
                // therefore end at 4 when it has a note.
                if (currentY < 30)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, fittingType);
                    currentY = printLine(currentY);
                }
                currentY = printOutlets(currentY, row);
            }
            pageFooter(page);
        }

        /// <summary>
        /// Draws the 14-point grey heading band with "Qty", "Part Number" and "Description", and
        /// returns the Y 13 below its input.
        /// </summary>
        private double printLine(double currentY)
        {
            double y = currentY - 12;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            PdfRectangle r = new PdfRectangle(new PdfBounds(x - 5, currentY - 14, x2 + 2, 14), colorGrey);
            page.DrawingList.Add(r);
            writeOutlets(x, y, "Qty", "Part Number", "Description");
            return y - 1;
        }

        /// <summary>
        /// Draws one row 12 below currentY. When there is a note it adds 14 more: from 400, the row
        /// is at 388, the note at 376, and the return is 374.
        /// </summary>
        private double printOutlets(double currentY, DataRow row)
        {
            double y = currentY;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            y = y - 12;
            if (colorRow)
            {
                PdfRectangle r1 = new PdfRectangle(new PdfBounds((x - 4), y, x2, 12), colorWhiteSmoke);
                page.DrawingList.Add(r1);
            }
            // Tables with no notes column are allowed. DBNull and whitespace-only notes count as
            // no note.
            if (row.Table.Columns.Contains("notes") && row["notes"] != DBNull.Value && row["notes"].ToString().Trim().Length > 0)
            {
                // The cast to long throws if qty is DBNull or held as a different numeric type.
                writeOutlets(x, y, ((long)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
                y -= 12;
                y = printNote(y, x + 20, row["notes"].ToString());
            }
            else
            {
                writeOutlets(x, y, ((long)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
            }
            colorRow = !colorRow;
            // The height is currentY minus y, so the border also covers the note line when there
            // is one.
            PdfRectangle r2 = new PdfRectangle(new PdfBounds((x - 4), y - 1, x2, currentY - y), colorBlack, 0.5);
            page.DrawingList.Add(r2);
            return y;
        }

        /// <summary>
        /// Centres the quantity at x+30. The part number goes in a 100-wide text box at x+40 and
        /// the description in a 400-wide box at x+140. Both boxes start 4 below the baseline and
        /// hold trimmed text.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2 = "", string v3 = "")
        {
            y += 1;
            PdfTextLine dt1 = new PdfTextLine(docLayout.FontNormal, 11.0, v1, new PdfPoint(x + 30, y));
            dt1.FillColor = colorBlack;
            dt1.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(dt1);
            x += 40;
            PdfBounds b1 = new PdfBounds(x, y - 4, 100, 20);
            PdfTextBox dt2 = new PdfTextBox(b1, docLayout.FontNormal, 11.0, v2.Trim());
            page.DrawingList.Add(dt2);
            x += 100;
            PdfBounds b2 = new PdfBounds(x, y - 4, 400, 20);
            PdfTextBox dt3 = new PdfTextBox(b2, docLayout.FontNormal, 11.0, v3.Trim());
            page.DrawingList.Add(dt3);
            x += 150;
        }

        /// <summary>
        /// Draws the note in red at currentX and "&lt;&lt;" 17 points in from pageWidth, then
        /// returns 2 lower. A blank note draws nothing and returns currentY unchanged.
        /// </summary>
        private double printNote(double currentY, double currentX, string note)
        {
            double y = currentY;
            double x = currentX;
            if (note.Trim().Length > 0)
            {
                PdfTextLine dt1 = new PdfTextLine(docLayout.FontNormal, 12.0, note, new PdfPoint(x, y));
                dt1.FillColor = colorRed;
                dt1.Alignment = PdfTextAlignment.Left;
                page.DrawingList.Add(dt1);
                PdfTextLine dt2 = new PdfTextLine(docLayout.FontNormal, 12.0, "<<", new PdfPoint((pageWidth - 17), currentY));
                page.DrawingList.Add(dt2);
                return y - 2;
            }
            else
            {
                return y;
            }
        }
    }
}
