/*
 * Builds one material check list as PDF pages. report_type 1 to 5 picks the material query and the
 * title, and a colour code other than "None" is added to the title. Rows are grouped by category:
 * each category opens with a bold heading band and a grey Qty / Description / Part No. bar, and
 * each row under it becomes a detail line. Page breaks are counted in slots with lineNo rather
 * than measured from currentY; a heading uses two slots and a detail row one. Reaching 40 starts a
 * "(Continued)" page, which repeats the current category heading.
 */
namespace PDFShopRpt {
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Windows.Media;
    using Atalasoft.PdfDoc.Generating;
    using Atalasoft.PdfDoc.Generating.Rendering;
    using Atalasoft.PdfDoc.Generating.Shapes;
    using Atalasoft.PdfDoc.Geometry;
    using PDFCommon;
    using vC = vListReports.reports.common;
    using ZenbeRel;
    [Serializable]
    public class MaterialCheckList : PdfLayoutPage {
        private readonly PdfGeneratedPage page;
        public MaterialCheckList(PdfDocumentLayout pdfDocumentLayout, int report_type, string color_code) {
            int lineNo = 1;
            string previous = "none";
            string header = "Welded";
            DataRowCollection rows = null;

            if (report_type == 1) {
                rows = ReportData.readWeldedMaterialList(color_code).Rows;
                header = "Welded Material Check List";
            } else if (report_type == 2) {
                rows = ReportData.readThreadedMaterialList(color_code).Rows;
                header = "Threaded Material Check List";
            } else if (report_type == 3) {
                rows = ReportData.readNippleMaterialList(color_code).Rows;
                header = "Nipples Material Check List";
            } else if (report_type == 4) {
                rows = ReportData.readHangerMaterialList(color_code).Rows;
                header = "Hangers Material Check List";
            } else if (report_type == 5) {
                rows = ReportData.readInstaMaterialList(color_code).Rows;
                header = "InstaSeal Material Check List";
            }

            if (color_code != "None") {
                header = header + "  [ Color: " + color_code + " ]";
            }
            // With no rows, the constructor returns before any page is created.
            if (rows.Count == 0) {
                return;
            }
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            double currentY = pageHeight - pageHeader(page, header);
            currentY -= 2;
            // The first category heading is drawn before the loop, so inside the loop a heading is
            // added only when the category changes; previous is "none" only for the first row.
            currentY = printHeader(currentY, lineNo, rows[0]["category"].ToString(), rows[0]["grp"].ToString());
            lineNo++;
            // space between header and first line
            currentY--;
            foreach (DataRow row in rows) {
                if (previous != row["category"].ToString() && previous != "none") {
                    // A heading with no slot left for a row is drawn on the continued page instead.
                    if (lineNo < 38)
                        currentY = printHeader(currentY, lineNo, row["category"].ToString(), row["grp"].ToString());
                    // Both slots are counted even when the heading is skipped. E.g. at lineNo 38
                    // the heading is skipped and lineNo becomes 40, so the check below opens a new
                    // page, which gets the new category's heading.
                    lineNo++;
                    // space between header and first line
                    lineNo++;
                }
                // Coming from lineNo 37, a heading is drawn and lineNo becomes 39, which leaves
                // room for one detail row before the break.
                if (lineNo >= 40) {
                    lineNo = 1;
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, header + " (Continued)");
                    currentY -= 2;
                    currentY = printHeader(currentY, lineNo, row["category"].ToString(), row["grp"].ToString());
                    lineNo++;
                }
                // printDetail lowers the position by 23, so with this 6-point lift each detail row
                // takes 17 points.
                currentY = currentY + 6;
                currentY = printDetail(currentY, row, lineNo);
                lineNo++;
                previous = row["category"].ToString();
                string grp = row["grp"].ToString();
            }

            pageFooter(page);
        }

        /// <summary>
        /// Takes 37 points. The category title in bold 14 is drawn 23 points down on a white-smoke
        /// band, and the grey column bar sits 14 points below it. The column positions (right edge
        /// at 4 × LeftMargin, then 200 and 400) match printDetail, so the headings line up with the
        /// values.
        /// </summary>
        private double printHeader(double currentY, int lineNo, string category, string grp) {
            double hgt = 23;
            currentY -= hgt;
            PdfTextLine txt;
            double x = LeftMargin;
            PdfRectangle rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, hgt - 9), colorWhiteSmoke);
            page.DrawingList.Add(rect);
            txt = new PdfTextLine(docLayout.FontBold, 14, category, new PdfPoint(x, currentY));
            txt.FillColor = colorBlack;
            page.DrawingList.Add(txt);

            currentY -= 14;  // move down a line
            x = LeftMargin + LeftMargin;
            rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin - LeftMargin, hgt - 9), colorGrey);
            page.DrawingList.Add(rect);
            string label = "Qty";
            if (grp == "0") { // instaSeal 
                label = "Qty (Ft)";
            }
            txt = new PdfTextLine(docLayout.FontBold, 12, label, new PdfPoint(x + LeftMargin + LeftMargin, currentY));
            txt.FillColor = colorBlack;
            txt.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(txt);
            x = 200;
            txt = new PdfTextLine(docLayout.FontBold, 12, res.Str("Description"), new PdfPoint(x, currentY));
            page.DrawingList.Add(txt);
            x += 200;
            txt = new PdfTextLine(docLayout.FontBold, 12, res.Str("Part No."), new PdfPoint(x, currentY));
            page.DrawingList.Add(txt);
            x += 100;

            return currentY;
        }

        private double printDetail(double currentY, DataRow dr, int lineNo) {
            double hgt = 23;
            currentY -= hgt;
            PdfTextLine txt;
            double x = LeftMargin + LeftMargin;
            int qty = 0;
            // A qty that does not parse as a whole number is shown as -1.
            try { qty = int.Parse(dr["qty"].ToString()); } catch { qty = -1; }
            PdfRectangle rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, hgt - 9), colorWhite);
            page.DrawingList.Add(rect);
            // Qty
            try {
                // For grp "0" the stored qty is unboxed as a double, multiplied by 12 and
                // formatted by DoubleToFeetString; if that throws, the text stays "00".
                if (dr["grp"].ToString() == "0") {
                    string qtyVal = "00";
                    try { qtyVal = vC.convert.DoubleToFeetString((double)dr["qty"] * 12); } catch { }
                    txt = new PdfTextLine(docLayout.FontNormal, 12, qtyVal, new PdfPoint(x + LeftMargin + LeftMargin, currentY));
                    txt.FillColor = colorBlack;
                    txt.Alignment = PdfTextAlignment.Right;
                }
                else {
                    txt = new PdfTextLine(docLayout.FontNormal, 12, qty.ToString(), new PdfPoint(x + LeftMargin + LeftMargin, currentY));
                    txt.FillColor = colorBlack;
                    txt.Alignment = PdfTextAlignment.Right;
                }
                
            }
            catch { 
                // Any other failure while building the qty text falls back to the parsed integer,
                // so the qty cell is still drawn.
                txt = new PdfTextLine(docLayout.FontNormal, 12, qty.ToString(), new PdfPoint(x + LeftMargin + LeftMargin, currentY));
                txt.FillColor = colorBlack;
                txt.Alignment = PdfTextAlignment.Right;
            }
            page.DrawingList.Add(txt);
            x = 200;
            // Description and part number use the fixed x positions 200 and 400, the same ones
            // printHeader uses.
            txt = new PdfTextLine(docLayout.FontNormal, 12, dr["descr"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(txt);
            x += 200;
            txt = new PdfTextLine(docLayout.FontNormal, 12, dr["part_no"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(txt);
            x += 100;

            return currentY;
        }
    }
}
