/*
 * Builds two kinds of pages on a shared PdfDocumentLayout: fabricated hanger blocks, each with an
 * image and a parts table, and a striped hanger material list. Each constructor reads its rows
 * from ReportData first. When there are no rows it returns before init, so nothing is added to the
 * document. Otherwise it creates pages with CreatePageAndSetAsCurrent and draws top-down by
 * lowering a running currentY, since Y counts up from the page bottom. It closes a page with
 * pageFooter before starting the next. The private helpers draw onto the page field, so they must
 * be called while the intended page is held there.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Composition;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;
using vListReports.reports.common;

namespace PDFFieldRpt
{
    /// <summary>
    /// Draws one block per fabricated hanger: a title bar, the hanger image on the left, a parts
    /// table on its right and an optional red notes line below.
    /// </summary>
    [Serializable()]
    public class FabricatedHangers :  PdfLayoutPage
    {
        /// <summary>
        /// Readonly still lets the constructor reassign this field at each page break, and
        /// writeOutlets and printLine draw on whichever page it holds when they are called.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public FabricatedHangers(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // An empty or null result returns before init, so this color adds no page.
            var dtHangers = ReportData.readHangers2(true, color_code);
            if (dtHangers == null || dtHangers.Rows.Count == 0)
                return;

            // Parts are grouped by line gid, and each hanger row below looks up its own list
            // through its gid column.
            var hangerPartsByLine = ReportData.getHangerPartsByLineGid(ReportData.readFabricatedHangerParts(color_code));

            this.init(pdfDocumentLayout);

            this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string fabricatedType = "Fabricated Hangers";

            // The color suffix is added only for a real color; the default "None" from the
            // uncolored pass leaves the plain title.
            if( color_code != "None" )
            {
                fabricatedType = fabricatedType + "  [ Color: " + color_code + " ]";
            }

            // pageHeader returns the height it used, so subtracting it from pageHeight puts
            // currentY just under the header.
            double currentY = this.pageHeight - this.pageHeader(this.page, fabricatedType);

            foreach (DataRow hanger in dtHangers.Rows)
            {
                string lineGid = hanger["gid"].ToString();
                string png = hanger["png"].ToString();

                List<DataRow> parts = null;
                // A hanger with no grouped parts leaves parts null, which gives a part count of 0
                // below.
                hangerPartsByLine.TryGetValue(lineGid, out parts);

                int partCount = parts != null ? parts.Count : 0;

                // This estimates the block height: a 15-point header plus 16 points per part, or
                // the 22-point header step plus the 128-point image, whichever is taller. When the
                // block would end below 50, a new page starts.
                if (currentY - Math.Max(15 + partCount * 16, 22 + 128) < 50)
                {
                    this.pageFooter(this.page);
                    this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = this.pageHeight - this.pageHeader(this.page, fabricatedType);
                }

                // printLine draws the title bar 23 points below currentY, while currentY itself
                // moves only by the fixed 22-point step below.
                this.printLine(hanger, currentY);
                PdfUtils.SetHanger(pdfDocumentLayout.CurrentDocument, png);
                currentY -= 22;
                double pngX = this.LeftMargin;
                double pngSize = 128;
                // The 128-point square image has its lower-left corner at pngY, so it spans from
                // currentY down to currentY - 128.
                double pngY = currentY - pngSize;
                this.page.DrawingList.Add(new PdfImageShape(png, new PdfBounds(pngX, pngY, pngSize, pngSize)));

                // pngLineY keeps the image bottom for the final height comparison, because pngY is
                // reused from here on as the parts-table cursor.
                double pngLineY = pngY;

                pngY = currentY - 22;
                // The table starts one LeftMargin right of the image, and its grey heading band
                // starts 2 points below the heading baseline and is 12 points high, with partsX +
                // 250 passed as the width.
                double partsX = this.LeftMargin + this.LeftMargin + pngSize;
                double partsW = partsX + 250;
                PdfRectangle pline = new PdfRectangle(new PdfBounds(partsX - 4, pngY - 2, partsW, 12), colorGrey);
                this.page.DrawingList.Add(pline);

                // With no parts, the heading row shows a message instead of column titles, and no
                // body rows follow.
                if (partCount == 0)
                {
                    PdfTextLine nopart = new PdfTextLine(docLayout.FontNormal, 11, res.Str("No details for hanger"),
                        new PdfPoint(partsX, pngY));
                    nopart.FillColor = colorBlack;
                    this.page.DrawingList.Add(nopart);

                }
                else
                {
                    this.writeOutlets(partsX, pngY, "Qty", "Part Name ", "Diameter", "Length");
                }


                
                // pstrip flips after each part, so the first part row has no stripe and every
                // second row gets a WhiteSmoke band.
                bool pstrip = false;
                string notes_lines = "";

                if( parts != null )
                {
                    foreach (DataRow part in parts)
                    {
                        pngY -= 12;
                        
                        if (pstrip)
                        {
                            PdfRectangle pstripLine = new PdfRectangle(new PdfBounds(partsX - 4, pngY, partsW, 11), colorWhiteSmoke);
                            this.page.DrawingList.Add(pstripLine);
                        }

                        // The unboxing cast needs qty to be stored as a long; DBNull or another
                        // stored type throws InvalidCastException.
                        this.writeOutlets(partsX, pngY, ((long)part["qty"]).ToString(), part["common_name"].ToString(),
                            part["diameter_str"].ToString(), part["length_str"].ToString());
                        pstrip = !pstrip;

                        // All parts' notes are joined with no separator into one red line printed
                        // under the block.
                        notes_lines += part["notes"].ToString();
                    }
                }

                // The outline's bottom is 2 points under the last row and its top is currentY -
                // 12, the top edge of the grey heading band, so it frames the heading and every
                // part row.
                PdfRectangle outline = new PdfRectangle(
                    new PdfBounds(partsX - 4, pngY - 2, partsW, currentY - pngY - 10), colorBlack, .5);
                this.page.DrawingList.Add(outline);

                pngY -= 8;

                // The block ends at the lower of the image bottom and the table bottom. With
                // currentY 500 and 3 parts, the table ends at 500 - 22 - 36 - 8 = 434 and the
                // image at 372, so 372 is used. With 10 parts, the table ends at 350 and that is
                // used.
                currentY = pngLineY < pngY ? pngLineY : pngY;

                currentY -= 10;

                if (notes_lines != "")
                {
                    PdfTextLine txt0 = new PdfTextLine(docLayout.FontNormal,12, notes_lines, new PdfPoint(this.LeftMargin + this.LeftMargin, currentY));
                    txt0.FillColor = colorRed;
                    page.DrawingList.Add(txt0);

                    // The "<<" marker is right-aligned, so its right edge sits at pageWidth +
                    // LeftMargin on the same line as the notes.
                    PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal,12, @"<<", new PdfPoint(this.pageWidth + this.LeftMargin, currentY));
                    txt1.FillColor = colorRed;
                    txt1.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(txt1);
                }
            }
            // This gives the last page its footer; earlier pages got theirs just before each page
            // break.
            this.pageFooter(this.page);
        }

        /// <summary>
        /// Draws one four-column row 1 point above y, with columns at x, x + 25, x + 225 and x +
        /// 275. Only the first column's text gets an explicit black fill.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4)
        {
            y = y + 1;

            PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x, y));
            txt1.FillColor = colorBlack;
            page.DrawingList.Add(txt1);
            x = x + 25;

            PdfTextLine txt2 = new PdfTextLine(docLayout.FontNormal, 11, v2, new PdfPoint(x, y));
            page.DrawingList.Add(txt2);
            x = x + 200;

            PdfTextLine txt3 = new PdfTextLine(docLayout.FontNormal, 11, v3, new PdfPoint(x, y));
            page.DrawingList.Add(txt3);

            x = x + 50;
            PdfTextLine txt4 = new PdfTextLine(docLayout.FontNormal, 11, v4, new PdfPoint(x, y));
            page.DrawingList.Add(txt4);
        }
        /// <summary>
        /// Draws the hanger title bar: a grey band 14 points tall starting 2 points under a
        /// baseline 23 points below currentY. On it go the bold line name, the quantity
        /// right-aligned to end at LeftMargin + 128, the hanger name 50 points further right and an
        /// optional marker 75 points in from the right margin.
        /// </summary>
        private double printLine(DataRow hr, double currentY)
        {
            double pngSize = 23;

            currentY -= pngSize;
            double x = this.LeftMargin;
            PdfRectangle line = new PdfRectangle(new PdfBounds(x, currentY - 2, this.pageWidth, pngSize - 9),
                this.colorGrey);
            page.DrawingList.Add(line);
            PdfTextLine hline1 = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(),
                new PdfPoint(x, currentY));

            hline1.FillColor = (IPdfColor)PdfColorFactory.FromColor(Color.Black);
            page.DrawingList.Add(hline1);

            x = 128 + this.LeftMargin;
            hline1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(),
                new PdfPoint(x, currentY));
            hline1.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(hline1);
            x = x + 50;
            hline1 = new PdfTextLine(docLayout.FontBold, 12, hr["name"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(hline1);
            // The cast requires user_modified to hold a long; any nonzero value prints the
            // customized marker.
            if ((long)hr["user_modified"] != 0)
            {
                hline1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("** Customized **"),
                    new PdfPoint(this.pageWidth - this.RightMargin - 75, currentY));
                page.DrawingList.Add(hline1);
            }
            
            return pngSize-5; // returns the height of the image used to return the line height.
        }
    }

    /// <summary>
    /// Lists hanger material rows as a striped table, with the column heading repeated at the top
    /// of every page.
    /// </summary>
    [Serializable()]
    public class HangerMaterialList : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// The stripe state lives on the instance, so striping carries on across page breaks
        /// instead of restarting on each page.
        /// </summary>
        private bool colorRow;

        public HangerMaterialList(PdfDocumentLayout pdfDocumentLayout, bool isLoose)
        {
            DataRowCollection drc;
            string header;
            // isLoose selects the readHangers(false) rows and the loose heading; otherwise the
            // readHangers(true) rows are used under the fabrication heading.
            if (isLoose)
            {
                drc = ReportData.readHangers(false).Rows;
                header = "Hanger Loose Material";
            }
            else
            {
                drc = ReportData.readHangers(true).Rows;
                header = "Hanger Fabrication Material";
            }

            // An empty row set returns before init, so no page is added.
            if (drc.Count == 0)
                return;
            this.init(pdfDocumentLayout);
            this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            double currentY = this.pageHeight - this.pageHeader(this.page, 
                header);

            currentY = this.printLine(currentY); // print header.

            foreach (DataRow hr in drc)
            {
                // The break check runs before each row and asks for only 30 points of room, while
                // each row uses 12.
                if (currentY < 30)
                {
                    this.pageFooter(this.page);
                    this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = this.pageHeight - this.pageHeader(this.page,
                        header);
                    currentY = this.printLine(currentY); // print header.
                }

                currentY = this.printDetails(currentY, hr);
            }

            this.pageFooter(this.page);
        }

        /// <summary>
        /// Draws the grey heading band, 14 points tall, just under currentY and writes the titles
        /// through writeDetailRow with length 0. The first column therefore shows "Qty", and the
        /// "Length" title passed as v3 is not drawn. It returns currentY - 13, where the first row
        /// starts.
        /// </summary>
        private double printLine(double currentY)
        {
            double y = currentY - 12; // 12 pixels indent for title
            double x = this.LeftMargin*2;
            double w = this.pageWidth - x;
            PdfRectangle line = new PdfRectangle(new PdfBounds(x - 5, currentY - 14, w + 2, 14), this.colorGrey);
            this.page.DrawingList.Add(line);
            this.writeDetailRow(x, y, "Qty", 0, "Diameter", "Length", "Name","");
            return y - 1; // return 12 pixels indent lower.
        }
        /// <summary>
        /// Draws one row 12 points below currentY, with an optional stripe and a half-point
        /// outline, and returns the row's Y so the next call stacks directly under it.
        /// </summary>
        private double printDetails(double currentY, DataRow row)
        {
            double y = currentY;

            double x = this.LeftMargin * 2;
            double w = this.pageWidth - x;

            y -= 12; 

            if (this.colorRow)
            {
                this.page.DrawingList.Add(new PdfRectangle(new PdfBounds(x - 4, y, w, 11),
                    this.colorWhiteSmoke));
                                     
            }
            double length = 0;
            int qty = 0;
            // A length or qty that fails conversion, such as DBNull, becomes 0 instead of stopping
            // the list. A length of 0 makes the first column show the quantity.
            try
            {
                length = Convert.ToDouble(row["length"]);
            }
            catch
            {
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

            this.writeDetailRow(x, y, qty.ToString(),
                length, row["diameter_str"].ToString(), row["length_str"].ToString(),
                row["common_name"].ToString(), "");

            this.colorRow = !this.colorRow;
            // The outline is currentY - y = 12 points tall and starts 1 point under the row's Y.
            this.page.DrawingList.Add(new PdfRectangle(new PdfBounds(x - 4, y - 1, w, currentY - y),
                this.colorBlack, .5));

            return y;
        }

        /// <summary>
        /// The first column is right-aligned at x + 30 and shows v1 when length_val is 0 or less,
        /// and v3 otherwise. v2 follows at x + 50. A non-empty v4 goes at x + 100 in 12-point text.
        /// A non-empty v5 goes at x + 150, or at x + 100 when v4 is empty. For example, a row with
        /// length 96 and qty 4 shows its length_str in the first column and no quantity, while with
        /// length 0 it shows 4.
        /// </summary>
        private void writeDetailRow(double x, double y, string v1, double length_val, string v2 = "",
            string v3 = "", string v4 = "", string v5 = "")
        {
            if (length_val <= 0)
            {
                y = y + 1;
                PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x + 30, y));
                txt1.FillColor = colorBlack;
                txt1.Alignment = PdfTextAlignment.Right;
                
                this.page.DrawingList.Add(txt1);
                x = x + 50;
            }
            else
            {
                y = y + 1;
                PdfTextLine txt1 = new PdfTextLine(docLayout.FontNormal, 11, v3, new PdfPoint(x + 30, y));
                txt1.FillColor = colorBlack;
                txt1.Alignment = PdfTextAlignment.Right;
                this.page.DrawingList.Add(txt1);
                x = x + 50;
            }

            this.page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, v2, new PdfPoint(x, y)));
            x = x + 50;

            if (v4 != "")
            {
                this.page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y)));
                x = x + 50;
            }

            if (v5 != "")
            {
                this.page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y)));
                
            }
        }
    }
}
