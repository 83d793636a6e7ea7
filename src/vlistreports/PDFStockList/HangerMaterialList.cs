/*
 * Builds the hanger material pages, titled as loose or fabrication material by the flag. The pages
 * have a grey column header and then one bordered row for each hanger record. The constructor
 * moves a Y cursor down the page. Once the cursor is below 30 it closes the page and starts
 * another with both headers. printDetails reads quantity and length leniently and passes them to
 * writeDetailRow, which picks what the first column shows. colorRow is kept across pages, so
 * shading alternates through the whole list.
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
    public class HangerMaterialList : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Flips only after a row is really drawn. Rows skipped for a blank name do not change the
        /// shading order.
        /// </summary>
        private bool colorRow = false;

        public HangerMaterialList(PdfDocumentLayout pdfDocumentLayout, bool isLoose)
        {
            DataRowCollection hangerPieces;
            string isLooseStr;
            // The flag picks both the title and the loose argument passed to readHangers.
            if (isLoose)
            {
                hangerPieces = ReportData.readHangers(loose: false).Rows;
                isLooseStr = "Hanger Loose Material";
            }
            else
            {
                hangerPieces = ReportData.readHangers(loose: true).Rows;
                isLooseStr = "Hanger Fabrication Material";
            }
            if (hangerPieces.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, isLooseStr);
            currentY = printLine(currentY);
            foreach (DataRow row in hangerPieces)
            {
                // A row takes 12 points, so a row drawn at a cursor of exactly 30 ends at 18.
                if (currentY < 30)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, isLooseStr);
                    currentY = printLine(currentY);
                }
                currentY = printDetails(currentY, row);
            }
            pageFooter(page);
        }

        /// <summary>
        /// Draws a 14-point grey band under currentY with the column headings. It returns the Y 13
        /// below its input.
        /// </summary>
        private double printLine(double currentY)
        {
            double y = currentY - 12;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            PdfRectangle r = new PdfRectangle(new PdfBounds(x - 5, currentY - 14, x2 + 2, 14), colorGrey);
            page.DrawingList.Add(r);
            // A length of 0 sends writeDetailRow down the v1 branch. The headings drawn are
            // therefore "Qty", "Diameter" and "Name", and "Length" is not drawn.
            writeDetailRow(x, y, "Qty", 0, "Diameter", "Length", "Name");
            return y - 1;
        }

        private double printDetails(double currentY, DataRow row)
        {
            double y = currentY;
            double x = LeftMargin * 2;
            double x2 = (pageWidth - x);
            // Rows with no common name draw nothing and leave the cursor where it was.
            if (row["common_name"].ToString() == "")
            {
                return currentY;
            }
            // Each detail row is 12 points high, and the shading and border both use the row's new
            // Y as their bottom.
            y -= 12;
            if (colorRow)
            {
                PdfRectangle r1 = new PdfRectangle(new PdfBounds((x - 4), y, x2, 11), colorWhiteSmoke);
                page.DrawingList.Add(r1);
            }
            double length_val = 0;
            int piece_cnt = 0;
            // A DBNull or non-numeric length becomes 0. Quantity gets the same treatment below.
            try
            {
                length_val = Convert.ToDouble(row["length"]);
            }
            catch
            {
                length_val = 0;
            }
            try
            {
                piece_cnt = Convert.ToInt32(row["qty"]);
            }
            catch
            {
                piece_cnt = 0;
            }
            // The length decides the first column. For a row with qty 4 and no length, it shows
            // "4". For a row with a length of 120, it shows length_str instead.
            writeDetailRow(
                x,
                y,
                v1: piece_cnt.ToString(),
                length_val: length_val,
                v2: row["diameter_str"].ToString(),
                v3: row["length_str"].ToString(),
                v4: row["common_name"].ToString()
                );
            colorRow = !colorRow;
            // The border's height is currentY minus y, which is 12, so it outlines exactly this
            // row.
            PdfRectangle r2 = new PdfRectangle(new PdfBounds((x - 4), y - 1, x2, currentY - y), colorBlack, 0.5);
            page.DrawingList.Add(r2);
            return y;
        }

        /// <summary>
        /// Centres the first column at x+30 and puts v2 at x+50. v4 goes at x+100 in 12 point and
        /// v5 at x+150, each only if it is non-empty. All baselines sit 1 above y.
        /// </summary>
        private void writeDetailRow(double x, double y, string v1, double length_val, string v2 = "", string v3 = "", string v4 = "", string v5 = "")
        {
            // A length of 0 or less shows v1, the count. Any other length shows v3, the length
            // text.
            if (length_val <= 0)
            {
                y += 1;
                PdfTextLine dt1 = new PdfTextLine(docLayout.FontNormal, 11.0, v1, new PdfPoint(x + 30, y));
                dt1.FillColor = colorBlack;
                dt1.Alignment = PdfTextAlignment.Center;
                page.DrawingList.Add(dt1);
                x += 50;
            }
            else
            {
                y += 1;
                PdfTextLine dt1 = new PdfTextLine(docLayout.FontNormal, 11.0, v3, new PdfPoint(x + 30, y));
                dt1.FillColor = colorBlack;
                dt1.Alignment = PdfTextAlignment.Center;
                page.DrawingList.Add(dt1);
                x += 50;
            }
            PdfTextLine dt2 = new PdfTextLine(docLayout.FontNormal, 11.0, v2, new PdfPoint(x, y));
            page.DrawingList.Add(dt2);
            x += 50;
            if (v4 != "")
            {
                PdfTextLine dt3 = new PdfTextLine(docLayout.FontNormal, 12.0, v4, new PdfPoint(x, y));
                page.DrawingList.Add(dt3);
                x += 50;
            }
            if (v5 != "")
            {
                PdfTextLine dt4 = new PdfTextLine(docLayout.FontNormal, 12.0, v5, new PdfPoint(x, y));
                page.DrawingList.Add(dt4);
            }
        }
    }
}
