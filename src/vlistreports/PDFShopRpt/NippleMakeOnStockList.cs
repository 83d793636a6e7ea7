/*
 * Builds a PDF report listing nipples to make on from stock, one row per data record, grouped
 * under a heading band for each pipe schedule and diameter. The constructor reads the rows, then
 * walks them in order, tracking the previous row's schedule, diameter and piece gid. It uses a
 * detail-line counter to decide when to close a page with a footer and start a continued page.
 * printHeader draws the group band and column titles, and printDetail draws one row. The last
 * piece gid lets a repeated piece print only its extra fitting. All drawing goes to the current
 * page, which the constructor replaces on each page break.
 */
using System;
using System.Data;

using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Generating;
using ZenbeRel;

namespace PDFShopRpt
{
    [Serializable()]
    public class NippleMakeOnStockList : PDFCommon.PdfLayoutPage
    {
        private readonly PdfGeneratedPage page;

        /// <summary>
        /// With no rows the constructor returns before init and before any page is created, so the
        /// layout gets no page from this report.
        /// </summary>
        public NippleMakeOnStockList(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code, bool byId = false)
        {
            // Counts lines used on the current page; a header costs two, and a detail row costs
            // one only when it is actually printed.
            int detailLineCnt = 1;

            // "none" marks that no row has been seen yet, so the first row never counts as a group
            // change.
            string currPipeSch = "none";
            string currDiameter = "none";
            // Guid.Empty cannot match a parsed gid from the first row, so that row always prints
            // in full.
            Guid last_piece_id = Guid.Empty;

            DataRowCollection drc = PDFCommon.ReportData.readNippleMakeOnStockList(color_code, byId).Rows;
            if (drc.Count == 0)
            {
                return;
            }

            init(pdfDocumentLayout);

            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            string reportTitle = "Nipple Make-On Stock List";
            if (byId)
            {
                reportTitle += "  [ By Id ]";
            }

            if (color_code != "None")
            {
                reportTitle += "  [ Color: " + color_code + " ]";
            }
            double currentY = pageHeight - pageHeader(page, reportTitle);
            bool currentBackground = false;

            currentY -= 2;
            // The first row supplies the schedule and diameter for the opening group header.
            currentY = printHeader(currentY, drc[0]);

            currentBackground = false;

            detailLineCnt++;
            detailLineCnt++;

            currentY -= 1;

            for (int ii = 0; ii < drc.Count; ii++)
            {
                DataRow dr = drc[ii];

                // True when the schedule or the diameter differs from the previous row's. For
                // example, moving from "40" 2 to "40" 3 sets it through the diameter test.
                bool pipeChanged = (currPipeSch != dr["pipe_schedule"].ToString() && currPipeSch != "none") ? true : ((currDiameter != dr["diameter_str"].ToString() && currDiameter != "none") ? true : false);
                bool pageDone = false;
                // A group change needs room for a two-line header plus a row, so it breaks at 38
                // lines instead of 40. On a fresh page the counter reaches 3 after the header.
                if (((pipeChanged == true) && (detailLineCnt >= 38)) || ((pipeChanged == false) && (detailLineCnt >= 40)))
                {
                    detailLineCnt = 1;

                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, reportTitle + " (Continued)");

                    currentY -= 2;
                    // The new page's header uses the current row's group, which also covers a
                    // group change that happens at the break.
                    currentY = printHeader(currentY, dr);

                    currentBackground = false;

                    detailLineCnt++;
                    detailLineCnt++;
                    pageDone = true;
                }

                // pageDone stops the header from being drawn a second time when the page break
                // already printed it.
                if (pipeChanged && !pageDone)
                {
                    currentY = printHeader(currentY, dr);

                    currentBackground = false;

                    detailLineCnt++;
                    detailLineCnt++;
                }

                // Offsets printDetail's adjustment. A skipped row returns currentY - 6, so Y is
                // unchanged. A printed row subtracts 23, so it moves down a net 17 points.
                currentY += 6;

                // The result is passed through printDetail to addPipeSeparator along with the
                // row's Y position.
                bool drawPipeSeparator = shouldDrawPipeSeparator(drc, ii, "gid");

                bool rowPrinted;
                currentY = printDetail(currentY, dr, detailLineCnt, last_piece_id, currentBackground, drawPipeSeparator, out rowPrinted);

                // Skipped rows do not flip the stripe colour or use a line.
                if (rowPrinted == true)
                {
                    currentBackground = !currentBackground;
                    detailLineCnt++;
                }

                currPipeSch = dr["pipe_schedule"].ToString();
                currDiameter = dr["diameter_str"].ToString();
                // Guid.Parse throws if gid is not a valid GUID string.
                last_piece_id = Guid.Parse(dr["gid"].ToString());
            }

            pageFooter(page);
        }

        /// <summary>
        /// Draws a group band showing the diameter on the left and the schedule plus diameter
        /// centred. It then draws a grey column-title bar 14 points lower and returns that bar's Y.
        /// </summary>
        private double printHeader(double currentY, DataRow dr)
        {
            double lineHeight = 23;

            currentY -= lineHeight;

            // The band sits 2 points below the text baseline and is 14 points tall (23 - 9).
            PdfRectangle detailBackground = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(LeftMargin, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);
            page.DrawingList.Add(detailBackground);

            PdfTextLine lblDiameter = new PdfTextLine(docLayout.FontBold, 14, dr["diameter_str"].ToString() + "  Inch Nipples", new Atalasoft.PdfDoc.Geometry.PdfPoint(LeftMargin, currentY));
            lblDiameter.FillColor = colorBlack;
            page.DrawingList.Add(lblDiameter);

            double xcol = 250;
            PdfTextLine lblPipe = new PdfTextLine(docLayout.FontBold, 14, dr["pipe_schedule"]?.ToString() + "  " + dr["diameter_str"]?.ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(pageWidth / 2, currentY));
            lblPipe.FillColor = colorBlack;
            lblPipe.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(lblPipe);

            currentY -= 14;

            // Column titles start at twice the left margin. Qty is centred a further two margins
            // in, and Length, Line and MO are placed at fixed x positions 120, 240 and 360.
            xcol = LeftMargin + LeftMargin;

            PdfRectangle headerBackground = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(xcol, currentY - 2, pageWidth - LeftMargin - LeftMargin, lineHeight - 9), colorGrey);
            page.DrawingList.Add(headerBackground);

            PdfTextLine lblQty = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol + LeftMargin + LeftMargin, currentY));
            lblQty.FillColor = colorBlack;
            lblQty.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(lblQty);

            xcol = 120;

            PdfTextLine lblLength = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"), new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblLength);

            xcol += 120;

            PdfTextLine lblLineId = new PdfTextLine(docLayout.FontBold, 12, res.Str("Line"), new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblLineId);

            xcol += 120;

            PdfTextLine lblMakeOn = new PdfTextLine(docLayout.FontBold, 12, res.Str("MO"), new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            lblMakeOn.FillColor = colorBlack;
            lblMakeOn.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(lblMakeOn);

            xcol += 50;

            PdfTextLine lblFitting = new PdfTextLine(docLayout.FontBold, 12, res.Str("Fitting"),
                                                     new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblFitting);

            xcol += 120;

            return currentY;
        }


        /// <summary>
        /// Draws one detail row and sets rowPrinted. It returns the new Y, or currentY - 6 when the
        /// row is skipped so that the caller's +6 cancels out.
        /// </summary>
        private double printDetail(double currentY, DataRow dr, int lineNo, Guid last_piece_id, bool useAlternateRow, bool drawPipeSeparator, out bool rowPrinted)
        {
            double lineHeight = 23;

            double xcol = LeftMargin + LeftMargin;

            rowPrinted = false;

            string qty;
            string lineId;
            string length;
            string makeOn = "";


            string fitting = "";
            fitting = dr["fitting"].ToString();
            // The make-on text is built only when there is a fitting; otherwise it shows "-".
            if (fitting.Trim().Length > 0)
            {
                // A make_on containing "bh" in any case becomes "Yes" plus a suffix. For example,
                // type "second" gives "Yes-End".
                if (dr["make_on"].ToString().ToLower().Contains("bh")) { 
                    string makeOnBase = "Yes";

                    if (dr["type"].ToString() == "normal")
                    {
                        makeOn = makeOnBase + "-BH";
                    }
                    else if (dr["type"].ToString() == "second")
                    {
                        makeOn = makeOnBase + "-End";
                    }
                    else if (dr["type"].ToString() == "start")
                    {
                        makeOn = makeOnBase + "-Start";
                    }
                } else
                {
                    if (dr["type"].ToString() == "normal") {
                        makeOn = dr["make_on"].ToString();
                    } else if (dr["type"].ToString() == "second") {
                        makeOn = dr["make_on"].ToString() + "-End";
                    } else if (dr["type"].ToString() == "start") {
                        makeOn = dr["make_on"].ToString() + "-Start";
                    }
                }
            } else {
                makeOn = "-";
            }

            // Same gid as the previous row means a further fitting for a piece already listed.
            if (last_piece_id == Guid.Parse(dr["gid"].ToString()))
            {
                // this is a second line of an already logged item id

                if (fitting.Trim().Length == 0)
                {
                    // no fitting on the repeated line, skip the row
                    return currentY - 6;
                }
                else
                {
                    // Blanking these shows only the make-on and fitting under the piece's first
                    // line.
                    qty = "";
                    lineId = "";
                    length = "";
                }
            }
            else
            {
                qty = dr["qty"].ToString();
                // Line name and piece id are joined with a dot to form the Line column.
                lineId = dr["line_name"] + "." + dr["piece_id"].ToString();
                // The cast requires piece_length to hold a double; any other stored type throws.
                length = vListReports.reports.common.convert.DoubleToFeetString((double)dr["piece_length"]);

                if (fitting.Trim().Length == 0)
                {
                    // A first line with no fitting still prints, showing "-" in the Fitting
                    // column.
                    fitting = "-";
                }
            }

            currentY -= lineHeight;

            // The stripe spans from the doubled left margin to pageWidth - LeftMargin at the same
            // 14-point height as the header bars.
            addAlternateRowBackground(page, useAlternateRow, xcol, currentY - 2, pageWidth - LeftMargin, lineHeight - 9);

            PdfTextLine lblQty = new PdfTextLine(docLayout.FontNormal, 12, qty, new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol + LeftMargin + LeftMargin, currentY));
            lblQty.FillColor = colorBlack;
            lblQty.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(lblQty);

            xcol = 120;

            PdfTextLine lblLength = new PdfTextLine(docLayout.FontNormal, 12, length, new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblLength);

            xcol += 120;

            PdfTextLine lblLineId = new PdfTextLine(docLayout.FontNormal, 12, lineId, new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblLineId);

            xcol += 120;

            PdfTextLine lblMakeOn = new PdfTextLine(docLayout.FontNormal, 12, makeOn, new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            lblMakeOn.FillColor = colorBlack;
            lblMakeOn.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(lblMakeOn);

            xcol += 50;

            PdfTextLine lblFitting = new PdfTextLine(docLayout.FontNormal, 12, fitting, new Atalasoft.PdfDoc.Geometry.PdfPoint(xcol, currentY));
            page.DrawingList.Add(lblFitting);

            // The separator is drawn 6 points below the row baseline.
            addPipeSeparator(page, drawPipeSeparator, currentY - 6);

            rowPrinted = true;
            return currentY;
        }
    }
}
