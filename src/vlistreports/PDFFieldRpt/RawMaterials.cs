/*
 * Builds the fab materials pages of a PDF report, one row per material, grouped by material type
 * and by category. The constructor first checks whether any material type has rows for the given
 * color. If none does, it returns before creating a page. Otherwise it walks every type in enum
 * order and calls printHeader and printDetail; both draw onto the shared page field and return the
 * lowered Y position. A line budget held in footerCount starts a continued page, with its own
 * header, once it reaches 40.
 */
using System;
using System.Data;
using vListReports.reports.common;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using ZenbeRel;
using Debug = System.Diagnostics.Debug;

namespace PDFFieldRpt
{
    [Serializable]
    public class RawMaterials : PDFCommon.PdfLayoutPage
    {
        /// <summary>
        /// Page that printHeader and printDetail draw onto; the constructor replaces it whenever it
        /// starts a continued page, so both helpers draw on the latest page.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public RawMaterials (PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code, int doWeld, int doThread, int doHangers)
        {
            // Running number shown in the Ref column; it counts every detail row across all types
            // and pages and is never reset.
            int lineNo = 1;
            // Rows used on the current page: each header adds 2 and each detail row 1; at 40 a new
            // page begins and the count restarts at 1.
            int footerCount = 1;
            // Category of the previous row; the "none" marker means no row has been printed yet,
            // so the first row never triggers a category header.
            string last_cat = "none";
            // Counts material types that had rows; only the first such type prints a header up
            // front, and later types rely on the category change check.
            int HeaderCount = 0;
            bool foundRows = false;
            foreach (PDFCommon.ReportData.eMaterialType dt in Enum.GetValues(typeof(PDFCommon.ReportData.eMaterialType)))
            {
                if (PDFCommon.ReportData.readRawMaterials_local(dt, color_code).Rows.Count > 0)
                {
                    foundRows = true;
                    break;
                }
            }
            
            // With no rows of any type, no page is created and init is not called.
            if (!foundRows) return;

            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            string title1 = "Fab Materials";
            if (color_code != "None") title1 += "  [ Color: " + color_code + " ]";
            // PDF coordinates grow upward, so Y starts below the page header and later steps
            // subtract to move down the page.
            double currentY = pageHeight - pageHeader(page, title1);

            currentY += 20;

            foreach (PDFCommon.ReportData.eMaterialType dr in Enum.GetValues(typeof(PDFCommon.ReportData.eMaterialType)))
            {
                DataRowCollection table = PDFCommon.ReportData.readRawMaterials_local(dr, color_code).Rows;

                if (table.Count > 0)
                {
                    if (HeaderCount == 0)
                    {
                        // The header's category text comes from the first row of this table.
                        currentY = printHeader(currentY, table[0]);
                        footerCount++;
                        footerCount++;
                        currentY--;
                    }

                    foreach (DataRow dto in table)
                    {
                        // are we in a new category? print the category header
                        if (last_cat != dto["cat"].ToString() && last_cat != "none")
                        {
                            // Example: at footerCount 38, 38 + 2 = 40, so the header is skipped
                            // and the count is forced to 40; the check below then opens a new page
                            // whose header names this row's category.
                            if (footerCount + 2 >= 40)
                                footerCount = 40; // header would end the page; the new page prints it instead
                            else
                            {
                                currentY = printHeader(currentY, dto);
                                footerCount++;
                                footerCount++;
                            }
                        }
                        if (footerCount >= 40)
                        {
                            footerCount = 1;
                            pageFooter(page);
                            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                            currentY = pageHeight - pageHeader(page, title1 + " (Continued)");
                            currentY -= 2;
                            currentY = printHeader(currentY, dto);
                            footerCount++;
                            footerCount++;
                        }
                        // Moving up 6 before printDetail lowers Y by 23 leaves 17 points between
                        // rows.
                        currentY += 6;
                        currentY = printDetail(currentY, dto, lineNo);
                        footerCount++;
                        lineNo++;
                        last_cat = dto["cat"].ToString();
                    }
                    HeaderCount++;
                }
            }
            pageFooter(page);
        }

        /// <summary>
        /// Draws a category band with the row's cat value and, 18 points below, a grey band of
        /// column labels; returns the Y of those labels, 41 points below the input.
        /// </summary>
        private double printHeader(double currentY, DataRow dr)
        {
            double lineHeight = 23;
            currentY -= lineHeight;

            // Category Header:
            double x = LeftMargin;
            PdfRectangle pdf_rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);
            page.DrawingList.Add(pdf_rect);

            PdfTextLine tText;
            tText = new PdfTextLine(docLayout.FontBold, 14, dr["cat"].ToString(),
                new PdfPoint(x, currentY));
            tText.FillColor = colorBlack;
            page.DrawingList.Add(tText);

            currentY -= 18;

            // Quantity Header

            x = LeftMargin + LeftMargin;
            pdf_rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin - LeftMargin, lineHeight - 9), colorGrey);
            page.DrawingList.Add(pdf_rect);

            // Qty is right aligned at four left margins, the same point printDetail uses for the
            // quantity.
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"),
                new PdfPoint(x + LeftMargin + LeftMargin, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // Description Header
            x = 100;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Description"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // Ref Header
            x += 250;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Ref"),
                new PdfPoint(x, currentY));
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // Part Number Header
            x += 100;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Part Number"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);
            x += 100;

            return currentY;
        }

        private double printDetail(double currentY, DataRow dr, int lineNo)
        {
            double lineHeight = 23;
            // The row is drawn 23 points below the given Y, and that Y is returned for the next
            // row.
            currentY -= lineHeight;

            PdfTextLine tText;

            // Qty
            double x = LeftMargin + LeftMargin;
            int qty = 0;
            // A qty that does not parse as an integer is shown as -1.
            try
            {
                qty = int.Parse(dr["qty"].ToString());
            }
            catch
            {
                qty = -1;
            }

            PdfRectangle pdf_rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhite);
            page.DrawingList.Add(pdf_rect);

            // if the material is pipe, angle or strut, then we need to convert inches to feet
            if (dr["org"].ToString() == "Pipe" || dr["org"].ToString() == "AngleIron" || dr["org"].ToString() == "Strut" || dr["org"].ToString() == "Trapeze Pipe" || dr["org"].ToString() == "Rod")
            {
                // This text is shown when qty is null or cannot be converted to a feet string.
                string str_val = "00";
                try
                {
                    if (dr["qty"] != DBNull.Value)
                    {
                        str_val = convert.DoubleToFeetString(Convert.ToDouble(dr["qty"]));
                    }
                }
                catch
                {
                }
                tText = new PdfTextLine(docLayout.FontNormal, 12, str_val,
                    new PdfPoint(x + LeftMargin + LeftMargin, currentY));
                tText.FillColor = colorBlack;
                tText.Alignment = PdfTextAlignment.Right;
            }
            else
            {
                tText = new PdfTextLine(docLayout.FontNormal, 12, qty.ToString(),
                    new PdfPoint(x + LeftMargin + LeftMargin, currentY));
                tText.FillColor = colorBlack;
                tText.Alignment = PdfTextAlignment.Right;

            }
            page.DrawingList.Add(tText);

            // description
            x = 100;
            tText = new PdfTextLine(docLayout.FontNormal, 12, dr["descr"].ToString(),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // ref
            x += 250;
            // The Ref column shows the running lineNo, not a value from the row.
            tText = new PdfTextLine(docLayout.FontNormal, 12, lineNo.ToString(),
                new PdfPoint(x, currentY));
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // part_no
            x += 100;
            tText = new PdfTextLine(docLayout.FontNormal, 12, dr["part_no"].ToString(),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            return currentY;
        }
    }
}
