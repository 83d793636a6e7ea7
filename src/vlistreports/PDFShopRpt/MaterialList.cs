/*
 * Builds one material table as PDF pages. The type code picks the query and the title; an
 * unrecognised code, or a query with no rows, adds no page. Each page starts with a title and a
 * grey Qty / Part Number / Description bar. Each item then gets one outlined 12-point row, shaded
 * on every second row, plus an extra line for its note in red when it has one. Before each row
 * only the current position is checked against the bottom 30 points, and every new page repeats
 * the column bar.
 */
namespace PDFShopRpt {
    using System;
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
    public class MaterialList : PdfLayoutPage {
        private readonly PdfGeneratedPage page;
        public MaterialList(PdfDocumentLayout pdfDocumentLayout, string type) {
            string header;
            DataRowCollection rows;
            switch (type)
            {
                case "L":
                    rows = ReportData.readLoose().Rows;
                    header = "Loose Material";
                    break;
                case "TF":
                    rows = ReportData.readThreadFittings().Rows;
                    header = "Thread make-on Fittings";
                    break;
                case "WF":
                    rows = ReportData.readWeldFittings(true).Rows;
                    header = "Weld make-on Fittings";
                    break;
                case "O":
                    rows = ReportData.readWeldOutlets(false).Rows;
                    header = "Weld Outlets";
                    break;
                case "ISP":
                    rows = ReportData.readISPFittings(false).Rows;
                    header = "ISP Drop Fittings";
                    break;
                default:
                    return;
            }
            if (rows.Count == 0)
            {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, header);
            currentY = printLine(currentY);
            foreach (DataRow row in rows)
            {
                // A row is placed whenever currentY is at least 30; a plain row then uses 12
                // points and a row with a note 26.
                if (currentY < 30)  // end of page (allows 30 pts for footer)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, header);
                    currentY = printLine(currentY);
                }
                currentY = printOutlets(currentY, row);
            }
            pageFooter(page);
        }
        private double printLine(double currentY)
        {
            double y = currentY - 12;
            double pageLeft = LeftMargin * 2;
            double pageRight = pageWidth - pageLeft;

            PdfRectangle rect = new PdfRectangle(new PdfBounds(pageLeft - 5, currentY - 14, pageRight + 2, 14), colorGrey);
            page.DrawingList.Add(rect);

            writeOutlets(pageLeft, y, "Qty", "Part Number", "Description");
            return y - 1;
        }
        private bool colorRow = false;
        private double printOutlets(double currentY, DataRow row)
        {
            double y = currentY;
            double pageLeft = LeftMargin * 2;
            double pageRight = pageWidth - pageLeft;

            y -= 12;

            if (colorRow)
                page.DrawingList.Add(new PdfRectangle(new PdfBounds(pageLeft - 4, y, pageRight, 12), colorWhiteSmoke));

            // A note is drawn only when the table has a notes column and the value is neither null
            // nor blank. The qty cell must hold an Int64 for the cast to succeed.
            if (row.Table.Columns.Contains("notes") && row["notes"] != DBNull.Value && row["notes"].ToString().Trim().Length > 0)
            {
                writeOutlets(pageLeft, y, ((Int64)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());
                y -= 12;
                y = printNote(y, pageLeft + 20, row["notes"].ToString());
            }
            else
                writeOutlets(pageLeft, y, ((Int64)row["qty"]).ToString(), row["part_number"].ToString(), row["name"].ToString());

            colorRow = !colorRow;
            // Example: from currentY 500, a plain row ends at y 488 and its outline starts at 487
            // with height 12. With a note, y drops to 476, printNote returns 474, and the outline
            // starts at 473 with height 26.
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(pageLeft - 4, y - 1, pageRight, currentY - y), colorBlack, 0.5));

            return y;
        }
        /// <summary>
        /// Qty is left-aligned 30 points right of x. The part number goes in a 100-wide text box at
        /// x + 40 and the description in a 400-wide box at x + 140, both boxes starting 4 points
        /// below the baseline.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2 = "", string v3 = "")
        {
            y++; // to position at text baseline

            PdfDrawingList dwgList = page.DrawingList;
            PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x + 30, y));
            txt1.FillColor = colorBlack;
            txt1.Alignment = PdfTextAlignment.Left;
            dwgList.Add(txt1);
            x += 40;

            PdfBounds box = new PdfBounds(x, y - 4, 100, 20);
            page.DrawingList.Add(new PdfTextBox(box, docLayout.FontNormal, 11, v2.Trim()));
            x += 100;

            PdfBounds box2 = new PdfBounds(x, y - 4, 400, 20);
            page.DrawingList.Add(new PdfTextBox(box2, docLayout.FontNormal, 11, v3.Trim()));
            x += 150;
        }
        /// <summary>
        /// The note is drawn in red, centred on currentX, with a "&lt;&lt;" marker 17 points in
        /// from the right page edge, and the height returned is 2 points lower. A blank note draws
        /// nothing and leaves the height unchanged.
        /// </summary>
        private double printNote(double currentY, double currentX, string note)
        {
            double y = currentY;
            double pageRight = currentX;
            if (note.Trim().Length > 0) {
                PdfTextLine note1;
                note1 = new PdfTextLine(docLayout.FontNormal, 12, note, new PdfPoint(pageRight, y));
                note1.FillColor = colorRed;
                note1.Alignment = PdfTextAlignment.Center;
                page.DrawingList.Add(note1);

                PdfTextLine note2 = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 17, currentY));
                page.DrawingList.Add(note2);

                return y - 2;
            }
            return y;
        }
    }
}
