/*
 * Draws two shop-report PDFs for hanger rods: AtrCuts lists each cut piece with a summed quantity
 * total, and AtrSummary lists optimized stock usage grouped by common_name. Each constructor reads
 * its rows through ReportData and returns without adding a page when there are none. Otherwise it
 * calls init, creates a page, and walks the rows top-down from pageHeight minus the page heading.
 * The print helpers draw onto the shared page field and hand back the new y. A line counter pg
 * forces a new page with a footer and a "(Continued)" heading once it reaches 43.
 */
using System;
using System.Data;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using PDFCommon;
using ZenbeRel;

// ReSharper disable InconsistentNaming

namespace PDFShopRpt
{
    /// <summary>
    /// Cut list: one line per row from readAtrCuts(color_code), followed by a line with the total
    /// qty.
    /// </summary>
    [Serializable]
    public class AtrCuts : PdfLayoutPage
    {
        /// <summary>
        /// The page the print helpers draw onto. Being readonly, it can only be switched to a new
        /// page inside the constructor, so all paging must happen there.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public AtrCuts(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // line numbering
            var pg = 1;
            // Running sum of each row's qty column, printed by printTotal after the last row.
            var row_count = 0;

            const string pdfName = @"Hanger Rod Cut List";
            var title = pdfName;
            // Any value other than "None" is appended to the heading in brackets after "Color:",
            // and continuation pages reuse that title.
            if (color_code != "None")
            {
                title = title + "  [ Color: " + color_code + " ]";
            }

            var dt = ReportData.readAtrCuts(color_code).Rows;
            // With no rows, init is never called and no page is created, so the layout gets
            // nothing from this report.
            if (dt.Count == 0) return;

            // first page //////////////////////////////////////////////
            init(pdfDocumentLayout);
            // init runs with the layout before the first page is created, so it runs before any
            // helper draws.
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            // page heading
            var y = pageHeight - pageHeader(page, title);
            y = y - 2;

            // The first row is passed, but this printHeader draws only fixed labels.
            y = printHeader(y, pg, dt[0]);
            pg += 1;

            // Adds a 1-point gap between the header band and the first detail line.
            y -= 1;

            // pg counts lines on the current page, and the header uses one. After the header pg is
            // 2, and row k sees pg = k + 1, so rows 1 to 41 fit and row 42 triggers the break.
            // Each continuation page also holds 41 rows.
            foreach (DataRow dr in dt)
            {
                // A qty that does not parse as an int (empty, DBNull text, decimals) is ignored
                // for the total, but the row is still printed.
                try { row_count += int.Parse(dr["qty"].ToString()); }
                catch { /* Nothing do to */ }

                // start another page, if the current one is full
                if (pg >= 43)
                {
                    // reset page line number
                    pg = 1;

                    // print page footer 
                    pageFooter(page);

                    // add another page
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

                    // page heading
                    y = pageHeight - pageHeader(page, title + " (Continued)");
                    // The heading height is subtracted from pageHeight again, so the new page
                    // starts at the same y as the first.
                    y = y - 2;

                    // The column header is repeated at the top of each continuation page before
                    // the pending row.
                    y = printHeader(y, pg, dr);
                    pg += 1;
                }

                // print line
                y = y + 4;
                // Adding 4 and then subtracting 23 inside printDetail advances 19 points per
                // detail line, while the header band takes 23.
                y = printDetail(y, dr, pg);
                pg += 1;
            }

            // An extra 8-point gap separates the last detail line from the total, which is printed
            // on the last page even when it sits near the bottom.
            y -= 8;
            y = printTotal(y, row_count);

            // page footer
            pageFooter(page);
        }

        /// <summary>
        /// Moves down 23 points and draws a grey band from LeftMargin across pageWidth. Bold Qty,
        /// Length, Description and Color labels sit at fixed x positions 120, 240 and 360 after
        /// Qty.
        /// </summary>
        private double printHeader(double currentY, int lineNo, DataRow dr)
        {
            #region header

            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw header background
            var pdfX = LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth, lineDis - 9), colorGrey);

            // The band runs from 2 points below the text baseline and is lineDis - 9 = 14 points
            // tall, so it frames the 12-point labels.
            page.DrawingList.Add(filledAndStroked);

            // qty
            var qtylbl = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            qtylbl.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qtylbl);

            // length
            pdfX = 120;
            // Column x values are absolute points, not offsets from LeftMargin, so changing the
            // margin moves only the Qty column.
            var len = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"), new PdfPoint(pdfX, currentY));
            len.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(len);

            // description
            pdfX += 120;
            var desc = new PdfTextLine(docLayout.FontBold, 12, res.Str("Description"), new PdfPoint(pdfX, currentY));
            desc.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(desc);

            pdfX += 120;
            var color = new PdfTextLine(docLayout.FontBold, 12, res.Str("Color"), new PdfPoint(pdfX, currentY));
            color.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(color);
            #endregion


            return currentY;
        }

        /// <summary>
        /// Draws one cut line: a white band from twice LeftMargin, then the qty, len, descr and
        /// color_code columns at the same x positions as the header labels.
        /// </summary>
        private double printDetail(double currentY, DataRow dr, int lineNo)
        {
            #region detail (printed for every row)
            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw row background
            var pdfX = LeftMargin + LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorWhite);

            // The white band is added before the texts of the row.
            page.DrawingList.Add(filledAndStroked);

            // qty
            var qtylbl = new PdfTextLine(docLayout.FontNormal, 12, dr["qty"].ToString(), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            qtylbl.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qtylbl);

            // length
            pdfX = 120;
            // Values are printed as their ToString text with no number formatting.
            var length = new PdfTextLine(docLayout.FontNormal, 12, dr["len"].ToString(), new PdfPoint(pdfX, currentY));
            length.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(length);

            // description
            pdfX += 120;
            var desc = new PdfTextLine(docLayout.FontNormal, 12, dr["descr"].ToString(), new PdfPoint(pdfX, currentY));
            desc.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(desc);

            // color
            pdfX += 120;
            var color = new PdfTextLine(docLayout.FontNormal, 12, dr["color_code"].ToString(), new PdfPoint(pdfX, currentY));
            color.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(color);
            #endregion

            return currentY;
        }

        /// <summary>
        /// Uses the same 23-point step and band as a detail line. It puts the summed qty in the Qty
        /// column and the "Cut Pieces" label at x 240, under Description.
        /// </summary>
        private double printTotal(double currentY, int qty)
        {
            #region total
            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw row background
            var pdfX = LeftMargin + LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorWhite);

            page.DrawingList.Add(filledAndStroked);

            // qty
            var qtylbl = new PdfTextLine(docLayout.FontNormal, 12, qty.ToString(), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            qtylbl.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qtylbl);

            // label
            pdfX = 240;
            var length = new PdfTextLine(docLayout.FontNormal, 12, res.Str("Cut Pieces"), new PdfPoint(pdfX, currentY));
            length.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(length);

            #endregion

            // The returned y is not used by the constructor, which draws the footer next.
            return currentY;
        }

    }

    /// <summary>
    /// Optimized summary: rows from readAtrSummary_totals(color_code), with a group header whenever
    /// common_name changes.
    /// </summary>
    [Serializable]
    public class AtrSummary : PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;

        public AtrSummary(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // line numbering
            var pg = 1;

            const string pdfName = @"Hanger Rod Cut Optimized Summary";
            var title = pdfName;
            if (color_code != "None")
            {
                title = title + "  [ Color: " + color_code + " ]";
            }

            // Rows need to arrive ordered by common_name. Otherwise a group's header is printed
            // again each time its name reappears.
            var dt = ReportData.readAtrSummary_totals(color_code).Rows;
            if (dt.Count == 0) return;

            // first page //////////////////////////////////////////////
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            // page heading
            var y = pageHeight - pageHeader(page, title);
            y = y - 2;

            y = printHeader(y, pg, dt[0]);
            pg += 1;

            y -= 1;

            // The sentinel "none" marks that no row has been printed yet, so the first row does
            // not add a second header under the one already drawn.
            var last_group = "none";
            // Because && binds tighter than ||, a header is printed when the page is full, or when
            // common_name differs from the previous row's after the first row. A group change
            // alone keeps drawing on the same page.
            foreach (DataRow dr in dt)
            {
                // print another group header, if applicable
                if (pg >= 43 || last_group != dr["common_name"].ToString() && last_group != "none")
                {
                    // start another page, if the current one is full
                    if (pg >= 43)
                    {
                        // reset page line number
                        pg = 1;

                        // print page footer 
                        pageFooter(page);

                        // add another page
                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

                        // page heading
                        y = pageHeight - pageHeader(page, title + " (Continued)");
                        y = y - 2;
                    }

                    // This header takes 23 + 16 = 39 points but adds only one to pg, so pages with
                    // many group changes end lower than pages with few.
                    y = printHeader(y, pg, dr);
                    pg += 1;
                }

                // print line
                y = y + 4;
                y = printDetail(y, dr, pg);
                pg += 1;

                // Stored after printing so the next row's check compares against the group just
                // printed.
                last_group = dr["common_name"].ToString();
            }

           // print page footer 
            pageFooter(page);
        }

        /// <summary>
        /// Draws two bands. The first is whitesmoke and shows the row's common_name in bold
        /// 14-point at LeftMargin. The second, 16 points lower and grey, holds the Size, Cuts, Qty
        /// @ Length, Total Length, Used and Scrap labels.
        /// </summary>
        private double printHeader(double currentY, int lineNo, DataRow dr)
        {
            #region header

            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw header background
            var pdfX = LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorWhiteSmoke);

            page.DrawingList.Add(filledAndStroked);

            // group name
            var name = dr["common_name"].ToString();
            var lbl = new PdfTextLine(docLayout.FontBold, 14, name, new PdfPoint(pdfX, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(lbl);


            pdfX = LeftMargin + LeftMargin;
            // The column label band sits 16 points under the group name, and the returned y is
            // this lower line.
            currentY -= 16;
            // draw filled rectangle
            filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorGrey);

            page.DrawingList.Add(filledAndStroked);

            // size
            var size = new PdfTextLine(docLayout.FontBold, 12, res.Str("Size"), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            size.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(size);

            // cuts
            pdfX = 75;
            var cuts = new PdfTextLine(docLayout.FontBold, 12, res.Str("Cuts"), new PdfPoint(pdfX, currentY));
            cuts.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(cuts);

            // qty
            pdfX += 100;
            var qty = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty @ Length"), new PdfPoint(pdfX, currentY));
            qty.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qty);

            pdfX += 120;
            var req = new PdfTextLine(docLayout.FontBold, 12, res.Str("Total Length (Ft)"), new PdfPoint(pdfX, currentY));
            req.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(req);

            pdfX += 120;
            var used = new PdfTextLine(docLayout.FontBold, 12, res.Str("Used (Ft)"), new PdfPoint(pdfX, currentY));
            used.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(used);

            pdfX += 100;
            // Scrap is anchored at pageWidth - 75 rather than at pdfX, so it follows the page
            // width.
            var scrap = new PdfTextLine(docLayout.FontBold, 12, res.Str("Scrap (Ft)"), new PdfPoint(pageWidth - 75, currentY));
            scrap.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(scrap);

            #endregion

            return currentY;
        }

        /// <summary>
        /// Draws one summary line under the latest group header, using diameter_str, cuts, qty,
        /// stock_len, used, required and scrap.
        /// </summary>
        private double printDetail(double currentY, DataRow dr, int lineNo)
        {
            #region detail 
            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw row background
            var pdfX = LeftMargin + LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorWhite);

            page.DrawingList.Add(filledAndStroked);

            // size
            var dia = new PdfTextLine(docLayout.FontNormal, 12, dr["diameter_str"].ToString(), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            dia.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(dia);

            // cuts
            pdfX = 75;
            var cuts = new PdfTextLine(docLayout.FontNormal, 12, dr["cuts"].ToString(), new PdfPoint(pdfX, currentY));
            cuts.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(cuts);

            // qty
            pdfX += 100;
            // Joins quantity and stock length, so qty 3 with stock_len 20 gives "3 @ 20".
            var str = dr["qty"].ToString() + " @ " + dr["stock_len"];
            var qty = new PdfTextLine(docLayout.FontNormal, 12, str, new PdfPoint(pdfX, currentY));
            qty.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qty);

            pdfX += 120;
            // The text is parsed with decimal.Parse under the current culture and formatted
            // "0.00", so 12.5 prints as "12.50". An empty or non-numeric value throws
            // FormatException, which this method does not catch.
            var used3 = decimal.Parse(dr["used"].ToString());
            var lenstr = used3.ToString("0.00");
            var req = new PdfTextLine(docLayout.FontNormal, 12, lenstr, new PdfPoint(pdfX, currentY));
            req.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(req);

            pdfX += 120;
            // Same parse and format as above. This value is drawn at x 415, under the "Used (Ft)"
            // label.
            var required3 = decimal.Parse(dr["required"].ToString());
            var length = required3.ToString("0.00");
            var used = new PdfTextLine(docLayout.FontNormal, 12, length, new PdfPoint(pdfX, currentY));
            used.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(used);

            pdfX += 100;
            // Scrap uses the same parse and format, drawn at pageWidth - 75 to line up with its
            // header label.
            var scrap3 = decimal.Parse(dr["scrap"].ToString());
            var scrap2 = scrap3.ToString("0.00");
            var scrap = new PdfTextLine(docLayout.FontNormal, 12, scrap2, new PdfPoint(pageWidth - 75, currentY));
            scrap.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(scrap);

            #endregion

            return currentY;
        }


        /// <summary>
        /// Draws a pieces header with a grey band only pageWidth / 4 - 35 wide. It has a Size label
        /// at three times LeftMargin plus 2 and "Total Pieces" at x 95, and returns y moved down
        /// 23.
        /// </summary>
        private double printPiecesHeader(double currentY, int lineNo)
        {
            #region header

            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw header background
            var pdfX = LeftMargin + LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth / 4 - 35, lineDis - 9), colorGrey);

            page.DrawingList.Add(filledAndStroked);

            // size
            var qtylbl = new PdfTextLine(docLayout.FontBold, 12, res.Str("Size"), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            qtylbl.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(qtylbl);

            // total pieces
            pdfX = 95;
            var len = new PdfTextLine(docLayout.FontBold, 12, res.Str("Total Pieces"), new PdfPoint(pdfX, currentY));
            len.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(len);

            pdfX += 100;
            #endregion

            return currentY;
        }

        /// <summary>
        /// Draws one pieces line with diameter_str and pcs at the x positions of printPiecesHeader,
        /// on a white band as wide as a summary detail line.
        /// </summary>
        private double printPieces(double currentY, DataRow dr, int lineNo)
        {
            #region detail 
            // default y for header
            const double lineDis = 23;

            // starting position
            currentY = currentY - lineDis;

            // draw row background
            var pdfX = LeftMargin + LeftMargin;

            // draw filled rectangle
            var filledAndStroked = new PdfRectangle(new PdfBounds(pdfX, currentY - 2, pageWidth - LeftMargin, lineDis - 9), colorWhite);

            page.DrawingList.Add(filledAndStroked);

            // size
            var dia = new PdfTextLine(docLayout.FontNormal, 12, dr["diameter_str"].ToString(), new PdfPoint(pdfX + LeftMargin + 2, currentY)) {FillColor = colorBlack};
            dia.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(dia);

            // pieces
            pdfX = 95;
            var cuts = new PdfTextLine(docLayout.FontNormal, 12, dr["pcs"].ToString(), new PdfPoint(pdfX, currentY));
            cuts.Alignment = PdfTextAlignment.Left;
            page.DrawingList.Add(cuts);

            pdfX += 100;
            #endregion

            return currentY;
        }

    }
}
