/*
 * Prints the fabricated materials stock list as tables grouped by material type and, within each
 * type, by the cat column. A first pass over the eMaterialType values checks whether any type has
 * rows; if none does, the constructor returns before init. The main pass keeps three counters: Row
 * counts used lines on the page and forces a break at 36, lineNo numbers detail rows across the
 * whole list for the Ref column, and old_cat detects category changes that need a new heading.
 * printHeader and printDetail draw below the cursor and return the new cursor.
 */
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using System;
using System.Data;
using System.Drawing;
using vListReports.reports.common;
using BelsaVia;
using ZenbeRel;

namespace PDFStockList
{
    [Serializable]
    public class  RawMaterialsStocklist : PdfLayoutPage
    {
        readonly  PdfGeneratedPage page;

        public RawMaterialsStocklist(PdfDocumentLayout  pdfDocumentLayout, string color_code)
        {
            // Starts at 1 and is reset to 1 on each new page; a heading uses two rows and a detail
            // row uses one.
            int Row = 1;
            int lineNo = 1;
            // Sentinel meaning no row yet, so the first row never counts as a category change.
            string old_cat = "none";
            // Counts material types that had rows. Only the first such type prints its heading
            // before its loop; later types rely on the category-change check.
            int count = 0;

            // keep count
            bool do_report = false;
            // Stops at the first type with rows; each type is read again in the drawing pass
            // below.
            foreach (ReportData.eMaterialType product_code in Enum.GetValues(typeof(ReportData.eMaterialType)))
            {
                DataRowCollection items = ReportData.readRawMaterials_local(product_code, color_code).Rows;
                if (items.Count > 0)
                {
                    do_report = true;
                    break;
                }
            }
            if (!do_report)
                return;

            init(pdfDocumentLayout);

            // print header records
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string title = "Fab Materials";
            if (color_code != "None")
                title = title + "  [ Color: " + color_code + " ]";

            double currentY = pageHeight - pageHeader(page,title);
            currentY -= 0;

            foreach (ReportData.eMaterialType product_code in Enum.GetValues(typeof(ReportData.eMaterialType)))
            {
                DataRowCollection items = ReportData.readRawMaterials_local(product_code, color_code).Rows;
                if (items.Count > 0)
                {
                    if (count == 0)
                    {
                        // The first heading uses the first row's category, Row goes from 1 to 3,
                        // and the cursor drops one extra unit.
                        currentY = printHeader(currentY, items[0]);
                        Row++;
                        Row++;
                        currentY--;
                    }
                    foreach (DataRow dr in items)
                    {
                        if ((old_cat != dr["cat"].ToString()) && (old_cat != "none"))
                        {
                            // Example: at Row 34, 34 + 2 is 36, so no heading is drawn here; the
                            // break below prints it on the new page.
                            if (Row + 2 >= 36)
                                Row = 36; // header would end the page; the new page prints it instead
                            else
                            {
                                currentY = printHeader(currentY, dr);
                                Row++;
                                Row++;
                            }
                        }

                        // With no category changes a page holds 33 details, with Row running from
                        // 3 through 35 before it reaches 36.
                        if (Row >= 36)
                        {
                            Row = 1;
                            pageFooter(page);
                            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                            // Continuation pages add "(Continued)" to the title and repeat the
                            // heading for the current row's category.
                            currentY = pageHeight - pageHeader(page, title + " (Continued)");
                            currentY -= 2;

                            currentY = printHeader(currentY, dr);
                            Row++;
                            Row++;
                        }

                        // printDetail steps down 23, so with this +6 each detail row moves the
                        // cursor down 17; for example, 600 becomes 583.
                        currentY += 6;
                        currentY = printDetail(currentY, dr, lineNo);

                        Row++;
                        lineNo++;
                        // Set after drawing, so the next row is compared with this row's category,
                        // including across material types.
                        old_cat = dr["cat"].ToString();
                    }
                    count++;
                }
            }

            // print footer
            pageFooter(page);
        }

        /// <summary>
        /// Draws two bands, 23 and then 18 below the cursor. The first is WhiteSmoke with the
        /// category name. The second is grey with the column headings at the x positions
        /// printDetail uses: Qty right-aligned at four left margins, Description at 100, Ref
        /// right-aligned at 350 and Part Number at 450. Returns the heading baseline, 41 below the
        /// input.
        /// </summary>
        private double printHeader(double currentY, DataRow dr)
        {
            Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine line;


            double lineHight = 23;
            currentY -= lineHight;

            

            double x = LeftMargin;
            PdfRectangle rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x, currentY - 2, pageWidth - (LeftMargin), lineHight - 9), colorWhiteSmoke);
            page.DrawingList.Add(rect);

            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontBold, 14, dr["cat"].ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(line);

            currentY -= 18;

            x = LeftMargin + LeftMargin ;

            rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x, currentY - 2, pageWidth - (LeftMargin) - LeftMargin, lineHight - 9), colorGrey);
            page.DrawingList.Add(rect);

            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new Atalasoft.PdfDoc.Geometry.PdfPoint(x + LeftMargin+LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right  };
            page.DrawingList.Add(line);

            x = 100;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontBold, 12, res.Str("Description"), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            x = x + 250;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontBold, 12, res.Str("Ref"), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { Alignment = PdfTextAlignment.Right };
            page.DrawingList.Add(line);

            x = x + 100;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontBold, 12, res.Str("Part Number"), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            return currentY;
        }

        private double printDetail(double currentY, DataRow dr, int lineNo)
        {
            Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine line;

            double lineHight = 23;
            currentY -= lineHight;

            double x = LeftMargin + LeftMargin;
            PdfRectangle rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x, currentY - 2, pageWidth - (LeftMargin), lineHight - 9), colorWhite);
            page.DrawingList.Add(rect);

            // dr[0] is the first column by position. For these five material kinds qty goes
            // through convert.DoubleToFeetString; other kinds print qty as stored.
            if (dr[0].ToString() == "Pipe" || dr[0].ToString() == "AngleIron" || dr[0].ToString() == "Strut" || dr[0].ToString()== "Trapeze Pipe"
                || dr[0].ToString()=="Rod")
            {
                // Falls back to "00" when qty is DBNull or the conversion throws, since the empty
                // catch swallows any error.
                string sLength = "00";
                try
                {
                    if (dr["qty"] != System.DBNull.Value)
                        sLength = vListReports.reports.common.convert.DoubleToFeetString(System.Convert.ToDouble(dr["qty"]));
                }
                catch { }

                line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, sLength, new Atalasoft.PdfDoc.Geometry.PdfPoint(x+ LeftMargin + LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
                page.DrawingList.Add(line);

                x = 100;
            }
            else
            {
                line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, dr["qty"].ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x + LeftMargin + LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
                page.DrawingList.Add(line);
                x = 100;
            }
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, dr["descr"].ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            x = x + 250;
            // The Ref column shows the running lineNo, not a value from the row.
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, lineNo.ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { Alignment = PdfTextAlignment.Right };
            page.DrawingList.Add(line);

            x = x + 100;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, dr["part_no"].ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            return currentY;
        }
    }
}
