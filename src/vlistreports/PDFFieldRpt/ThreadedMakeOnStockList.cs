/*
 * Lays out a threaded make-on stock list, one row per table row, grouped under headers that show
 * line name, pipe schedule and color. The constructor walks the rows in order and keeps the
 * previous row's line name, schedule, gid and piece number. These values decide when a new header
 * is due and how much space a row needs. They also decide whether printDetail prints a full row,
 * only the fitting columns, or nothing. Space is checked in points: a row or header that would go
 * below Y 50 starts a continued page. Row shading alternates across printed rows and restarts
 * after each header.
 */
using System;
using System.Collections.Generic;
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
    public class ThreadedMakeOnStockList : PDFCommon.PdfLayoutPage
    {
        /// <summary>
        /// Current page; the constructor replaces it on each continued page, and the helpers draw
        /// on whatever it holds.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public ThreadedMakeOnStockList(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            int lineNo = 1;
            string last_line_name = "none";
            string last_pipe_schedule = "none";
            // The previous row's gid and piece number; a row matching both is a repeat of the same
            // piece.
            Guid last_piece_id = Guid.Empty;
            int last_piece_number = 0;

            DataRowCollection table = PDFCommon.ReportData.readThreadedMakeOnStockList_field(color_code).Rows;

            // An empty table produces no page.
            if (table.Count == 0) return;

            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            string title1 = "Threaded Make-On Stock List";
            if (color_code != "None") title1 += "  [ Color: " + color_code + " ]";
            double currentY = pageHeight - pageHeader(page, title1);
            bool useAlternateRow = false;

            // advance down a bit
            currentY -= 2;

            // The first page always starts with a header built from the first row.
            currentY = printHeader(currentY, table[0]);
            useAlternateRow = false;
            lineNo++;
            lineNo++;

            currentY--;


            for (int i = 0; i < table.Count; i++)
            {
                DataRow dr = table[i];
                // && binds tighter than ||, so a header is due when either the line name or the
                // pipe schedule differs from a previous row; the "none" markers keep the first row
                // from triggering one.
                bool willPrintPipeHeader = last_line_name != dr["line_name"].ToString() && last_line_name != "none" || dr["pipe_schedule"].ToString() != last_pipe_schedule && last_pipe_schedule != "none";
                double estimatedSpace = estimateDetailSpace(dr, last_piece_id, last_piece_number);
                // A due header reserves 60 points for the header plus a row; otherwise the
                // estimate is 23 for a printed row or 0 for a skipped repeat.
                double requiredSpace = willPrintPipeHeader ? 60 : estimatedSpace;

                // Example: at Y 100 with a header due, 100 - 60 = 40 is below the 50-point limit,
                // so a continued page starts. The header printed there also covers
                // willPrintPipeHeader, which is why the next branch is an else.
                if (currentY - requiredSpace < 50)
                {
                    lineNo = 1;
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, title1 + " (Continued)");
                    currentY -= 2;

                    // only reprint header on pages 2+
                    currentY = printHeader(currentY, dr);
                    // Shading state is reset after every header, so the first row under any header
                    // starts the same way.
                    useAlternateRow = false;
                    lineNo++;
                    lineNo++;
                }
                else if (willPrintPipeHeader)
                {
                    currentY = printHeader(currentY, dr);
                    useAlternateRow = false;
                    lineNo++;
                    lineNo++;
                }

                // printDetail lowers Y by 23 for a printed row, a net 17 points; a skipped repeat
                // returns Y - 6, which cancels this step so the row uses no space.
                currentY += 6;
                // The separator decision is made from the table, this row's index, and the gid and
                // piece_id columns.
                bool drawPipeSeparator = shouldDrawPipeSeparator(table, i, "gid", "piece_id");
                bool rowPrinted;
                currentY = printDetail(currentY, dr, lineNo, last_piece_id, last_piece_number, useAlternateRow, drawPipeSeparator, out rowPrinted);
                // Skipped rows leave the shading unchanged, so printed rows keep alternating.
                if (rowPrinted)
                {
                    useAlternateRow = !useAlternateRow;
                }
                lineNo++;
                last_line_name = dr["line_name"].ToString();
                string last_line_diam_str = dr["diameter_str"].ToString();
                last_pipe_schedule = dr["pipe_schedule"].ToString();
                // gid must parse as a Guid and piece_id as an integer; otherwise Parse throws and
                // the report stops.
                last_piece_id = Guid.Parse(dr["gid"].ToString());
                last_piece_number = int.Parse(dr["piece_id"].ToString());
            }
            pageFooter(page);
        }

        /// <summary>
        /// Draws the group header: the line name at the left, the pipe schedule right aligned at
        /// mid-page and the color near the right edge. Then, 14 points lower, it draws a grey band
        /// of column labels and returns the Y of those labels, 37 points below the input.
        /// </summary>
        private double printHeader(double currentY, DataRow dr)
        {
            double lineHeight = 23;
            currentY -= lineHeight;

            PdfTextLine tText;

            // Line Name Header
            double x = LeftMargin;

            PdfRectangle pdf_rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);
            page.DrawingList.Add(pdf_rect);

            tText = new PdfTextLine(docLayout.FontBold, 14, dr["line_name"].ToString(),
                new PdfPoint(x, currentY));
            tText.FillColor = colorBlack;
            page.DrawingList.Add(tText);

            // Pipe Schedule Header
            x = 250;
            tText = new PdfTextLine(docLayout.FontBold, 14, dr["pipe_schedule"].ToString(),
                new PdfPoint(pageWidth / 2, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // Color Header
            x = 250;
            tText = new PdfTextLine(docLayout.FontBold, 14, res.Str("Color: ") + dr["color_code"].ToString(),
                new PdfPoint(pageWidth - 100, currentY));
            tText.FillColor = colorBlack;
            page.DrawingList.Add(tText);

            x = 75;
            currentY -= 14;

            // Quantity Header

            x = LeftMargin + LeftMargin;
            pdf_rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin - LeftMargin, lineHeight - 9), colorGrey);
            page.DrawingList.Add(pdf_rect);

            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"),
                new PdfPoint(x + LeftMargin + LeftMargin, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // piece Header
            x = 75;
            tText = new PdfTextLine(docLayout.FontBold, 12, "",
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // diameter Header
            x += 75;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Size"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // length Header
            x += 75;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // endprep Header
            x += 75;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("EP"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);
            x += 50;

            // MO labels the right-aligned column holding the marker built in printDetail from
            // make_on and type.
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("MO"),
                new PdfPoint(x, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // makeon Header
            x += 50;
            tText = new PdfTextLine(docLayout.FontBold, 12, res.Str("Fitting"),
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);
            x += 75;

            return currentY;
        }

        // print one detail row and return the new vertical position
        private double printDetail(double currentY, DataRow dr, int _, Guid last_piece_id, int last_piece_number, bool useAlternateRow, bool drawPipeSeparator, out bool rowPrinted)
        {
            double lineHeight = 23;
            double x = LeftMargin + LeftMargin;
            // This length is shown when piece_length cannot be cast to a double.
            string str_length = "0-0";
            rowPrinted = false;

            // skip repeat line/pieces
            string str_qty;
            string strpiece_number = "";
            string col1;
            string col5;
            string end_prep;
            // fitting starts as the make_on text and becomes "Yes" when that text contains bh in
            // any letter case.
            string fitting = dr["make_on"].ToString();

            str_qty = dr["fitting"].ToString();
            // The MO marker is built only when the fitting column is not blank. For example,
            // make_on "BH" with type "second" gives "Yes-End", and make_on without bh with type
            // "normal" gives the make_on text. Any other type leaves the marker empty, and a blank
            // fitting gives "-".
            if (str_qty.Trim().Length > 0)
            {
                if (dr["make_on"].ToString().ToLower().Contains("bh"))
                {
                    fitting = "Yes";
                    if (dr["type"].ToString() == "normal")
                    {
                        strpiece_number = fitting + "-BH";
                    }
                    else if (dr["type"].ToString() == "second")
                    {
                        strpiece_number = fitting + "-End";
                    }
                    else if (dr["type"].ToString() == "start")
                    {
                        strpiece_number = fitting + "-Start";
                    }
                }
                else if (dr["type"].ToString() == "normal")
                {
                    strpiece_number = fitting;
                }
                else if (dr["type"].ToString() == "second")
                {
                    strpiece_number = fitting + "-End";
                }
                else if (dr["type"].ToString() == "start")
                {
                    strpiece_number = fitting + "-Start";
                }
            }
            else
            {
                strpiece_number = "-";
            }

            str_qty = dr["fitting"].ToString();
            // A repeat of the previous piece draws nothing when its fitting is blank; otherwise
            // only the MO and Fitting columns are filled.
            if (last_piece_id == Guid.Parse(dr["gid"].ToString()) && last_piece_number == int.Parse(dr["piece_id"].ToString()))
            {
                // Returning Y - 6 undoes the caller's +6, so the skipped row takes no space,
                // matching the 0 from estimateDetailSpace; rowPrinted stays false.
                if (str_qty.Trim().Length == 0) return currentY - 6; // skip printing

                // print the thread only
                str_qty = "";
                col1 = "";
                col5 = "";
                str_length = "";
                end_prep = "";
            }
            else
            {
                str_qty = dr["qty"].ToString();
                // The piece label is the line name and the piece number joined by a dot.
                col1 = dr["line_name"]?.ToString() + "." + dr["piece_id"].ToString();
                col5 = dr["diameter_str"].ToString();
                end_prep = dr["end_prep"].ToString();
                try
                {
                    // The cast needs a boxed double; a null or any other type throws, and the
                    // length stays "0-0".
                    str_length = convert.DoubleToFeetString((double)dr["piece_length"]);
                }
                catch
                {
                }
            }

            PdfTextLine tText;
            currentY -= lineHeight;

            // Qty
            addAlternateRowBackground(page, useAlternateRow, x, currentY - 2, pageWidth - LeftMargin, lineHeight - 9);

            tText = new PdfTextLine(docLayout.FontNormal, 12, str_qty,
                new PdfPoint(x + LeftMargin + LeftMargin, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // Piece
            x = 75;
            tText = new PdfTextLine(docLayout.FontNormal, 12, col1,
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // diameter
            x += 75;
            tText = new PdfTextLine(docLayout.FontNormal, 12, col5,
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // length
            x += 75;
            tText = new PdfTextLine(docLayout.FontNormal, 12, str_length,
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            // end prep
            x += 75;
            tText = new PdfTextLine(docLayout.FontNormal, 12, end_prep,
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);
            x += 50;

            tText = new PdfTextLine(docLayout.FontNormal, 12, strpiece_number,
                new PdfPoint(x, currentY));
            tText.FillColor = colorBlack;
            tText.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(tText);

            // makeon
            x += 50;
            // The Fitting column shows the row's fitting text on both full and repeat rows.
            str_qty = dr["fitting"].ToString();
            tText = new PdfTextLine(docLayout.FontNormal, 12, str_qty,
                new PdfPoint(x, currentY));
            page.DrawingList.Add(tText);

            addPipeSeparator(page, drawPipeSeparator, currentY - 6);
            // Only rows that reach this point report as printed, which lets the caller toggle
            // shading.
            rowPrinted = true;

            return currentY;
        }

        // estimate space for the print rows
        private double estimateDetailSpace(DataRow dr, Guid last_piece_id, int last_piece_number)
        {
            // This follows the skip rule in printDetail: a repeat of the previous piece with a
            // blank fitting needs 0 points, and every other row one 23-point line.
            if (last_piece_id == Guid.Parse(dr["gid"].ToString()) && last_piece_number == int.Parse(dr["piece_id"].ToString()) && dr["fitting"].ToString().Trim().Length == 0)
                return 0;

            return 23;
        }
    }
}
