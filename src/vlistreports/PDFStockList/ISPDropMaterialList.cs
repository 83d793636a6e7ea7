/*
 * Lists ISP drop materials, either the loose set or the fabrication set, as one shaded table that
 * runs across pages. The constructor reads the rows once and prints a column-heading bar. It then
 * passes each row to printOutlets, which draws it 12 units below the cursor and returns the new
 * cursor. After a page break the heading is repeated, and the colorRow field carries the shading
 * alternation from one page to the next.
 */
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using System;
using System.Data;

namespace PDFStockList
{
    [Serializable]
    public class ISPDropMaterialList : PdfLayoutPage
    {
        readonly PdfGeneratedPage page;
        /// <summary>
        /// Never reset per page, so a page can begin with a shaded row.
        /// </summary>
        bool colorRow;

        public ISPDropMaterialList(PdfDocumentLayout pdfDocumentLayout, bool isLoose)
        {
            // produce report
            DataRowCollection items;
            string title;

            if (isLoose)
            {
                items = ReportData.readISPMaterials(false).Rows;
                title = "ISP Drop Loose Material";
            }
            else
            {
                items = ReportData.readISPMaterials(true).Rows;
                title = "ISP Drop Fabrication Material";
            }
            // With no rows the constructor returns before init, so this sheet adds no page.
            if (items.Count == 0)
                return;

            init(pdfDocumentLayout);

            // print header records
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            double currentY = pageHeight - pageHeader(page, title);
            currentY = printLine(currentY);

            foreach (DataRow  dr in items)
            {
                // Checked before each row: once the cursor is under 30, the next 12-unit row would
                // land below 18, so the page ends and the heading is redrawn.
                if (currentY < 30)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, title);
                    currentY = printLine(currentY);
                }
                currentY = printOutlets(currentY, dr);
            }

            // print footer
            pageFooter(page);
        }

        /// <summary>
        /// Draws the grey heading band 14 units down from currentY and writes the headings 12 below
        /// it. The returned cursor is that baseline minus 1, so the first row lands 13 below the
        /// headings.
        /// </summary>
        private double printLine(double currentY)
        {
            double lineHight = currentY -12;
            double x = LeftMargin * 2;
            double w = pageWidth - x;
            PdfRectangle rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x - 5, currentY - 14, w + 2, 14), colorGrey);
            page.DrawingList.Add(rect);

            writeOutlets(x, lineHight, "Qty", "Diameter", "", "Name", "");
            return lineHight - 1;
        }

        private double printOutlets(double currentY, DataRow  row)
        {
            double y = currentY;
            double x = LeftMargin * 2;
            double w = (pageWidth) - x;

            // A row without a common_name returns the cursor unchanged: it uses no space and does
            // not toggle the shading.
            if (row["common_name"].ToString() == "")
                return currentY;

            y -= 12;

            if (colorRow)
            {
                page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x - 4, y, w, 11), colorWhiteSmoke));
            }
            writeOutlets(x, y, ((long)row["qty"]).ToString(), row["diameter_str"].ToString(), "", row["common_name"].ToString(), "");

            colorRow = !colorRow;

            // rectangle
            page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x - 4, y-1, w , currentY - y), colorBlack, 0.5));
            // The outline drawn just above has height currentY - y, the 12-unit row step, so every
            // row has its own box.
            return y;
        }

        /// <summary>
        /// Header and detail rows share these columns: v1 centred at x+30, v2 at x+50, v3 at x+100,
        /// and v4 at x+195 in size 12 when non-empty. v5 then sits at x+245, or at x+195 if v4 was
        /// empty.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2 = "", string v3 = "", string v4 = "", string v5 = "")
        {
            y = y + 1;
            var line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v1, new Atalasoft.PdfDoc.Geometry.PdfPoint(x + 30, y)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line);

            x += 50;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v2, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 50;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v3, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 95;
            if (v4 != "")
            {
                line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, v4, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
                page.DrawingList.Add(line);

                x += 50;
            }
            if (v5 != "")
            {
                line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, v5, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
                page.DrawingList.Add(line);
            }
        }

    }
}
