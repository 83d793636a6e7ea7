/*
 * Builds a multi-page PDF report of threaded lines. For each line row it fetches that line's
 * pieces, draws a two-row header, then draws one row per piece, with a notes footer and separator
 * where a pipe ends. All drawing goes through the shared page field, which the constructor
 * replaces on each page break, so printLine, printPiece and printPipeFooter draw onto the latest
 * page. A vertical cursor, currentY, starts below the page header and moves down the page; it is
 * passed into and returned from each helper. estimatePieceHeight predicts a row's height so the
 * page can break before a row would cross the 50-unit bottom limit.
 */
using System;
using System.Data;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;

namespace PDFStockList
{
    [Serializable]
    public class ThreadedPipeLines : PdfLayoutPage
    {
        /// <summary>
        /// The page currently being drawn. The print helpers read it, so it must be replaced before
        /// they are called after a page break.
        /// </summary>
        readonly PdfGeneratedPage page;

        //===============================================================
        public ThreadedPipeLines(PdfDocumentLayout pdfDocumentLayout)
        {
            // Holds the tp_gid of the previously printed piece, and printPiece compares it with
            // the next row's gid to detect a rethread. It is not reset between lines.
            Guid last_piece_id = Guid.Empty;

            // load data
            DataRowCollection dr = ReportData.readThreadLines().Rows;
            // With no rows the constructor returns before init and before any page is created, so
            // the report adds no page.
            if (dr.Count == 0)
                return;

            // print title
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            // The value pageHeader returns is treated as the height used at the top, so the cursor
            // starts that far below the page height.
            double currentY = pageHeight - pageHeader(page, "Threaded Line");

            // print data
            bool first_pipe = false;
            foreach (DataRow pipe in dr)
            {
                // get first piece of the pipe - for the pipe header
                DataRowCollection piece_list = ReportData.readThreadPieces(pipe["gid"].ToString(), pipe["pipe_type_gid"].ToString()).Rows;
                string pipeName = piece_list.Count > 0 ? piece_list[0]["pipe_name"].ToString() : "";
                // A single piece always closes its pipe. With more pieces, the header check tests
                // whether the first two pieces belong to different tp_gid groups, and uses that
                // only to estimate the first row's height.
                bool drawPipeFooterSeparator = piece_list.Count == 1 || piece_list.Count > 1 && Guid.Parse(piece_list[0]["tp_gid"].ToString()) != Guid.Parse(piece_list[1]["tp_gid"].ToString());
                double firstPieceHeight = piece_list.Count > 0 ? estimatePieceHeight(piece_list[0], drawPipeFooterSeparator) : 0.0;

                // 37 is the height printLine uses (23 plus 14). For example, currentY 120 with a
                // first piece estimated at 46 gives 120 - 37 - 46 = 37, which is below 50, so the
                // header moves to a new page. The flag is false for the first line, so that line
                // is never pushed off the first page.
                if (first_pipe && currentY - 37 - firstPieceHeight < 50)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, "Threaded Line");
                    first_pipe = false;
                }

                // pipe header
                currentY = printLine(pipe, pipeName, piece_list.Count > 0 ? piece_list[0] : null, currentY);
                first_pipe = true;

                // loop thru threaded pipe pieces
                bool useAltRow = false;
                for (int c = 0; c < piece_list.Count; c++)
                {
                    DataRow pr = piece_list[c];
                    // newPipe is true when this row starts a new tp_gid group, which marks a pipe
                    // boundary within the line.
                    bool newPipe = c == 0 || Guid.Parse(piece_list[c - 1]["tp_gid"].ToString()) != Guid.Parse(pr["tp_gid"].ToString());
                    bool drawPipeFooter = shouldDrawPipeSeparator(piece_list, c, "tp_gid");
                    double pieceHeight = estimatePieceHeight(pr, drawPipeFooter);

                    //check page overflow
                    if (currentY - pieceHeight < 50)
                    {
                        pageFooter(page);
                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                        currentY = pageHeight - pageHeader(page, "Threaded Line");
                        //re-print top line
                        currentY = printLine(pipe, pipeName, piece_list.Count > 0 ? piece_list[0] : null, currentY);
                        first_pipe = true;
                    }

                    // tighten spacing within the same pipe
                    if (c == 0 || !newPipe)
                        currentY = currentY + 6;

                    // Print the line
                    currentY = printPiece(pr, currentY, last_piece_id, useAltRow);

                    //another new pipe
                    if (drawPipeFooter)
                    {
                        currentY = printPipeFooter(pr["notes"].ToString(), currentY, useAltRow);
                        // The shading alternates per pipe, not per row, so all pieces of one pipe
                        // share a background.
                        useAltRow = !useAltRow;
                    }

                    // Pieces need to arrive in tp_gid order, because both newPipe and this tracker
                    // only compare adjacent rows.
                    last_piece_id = Guid.Parse(pr["tp_gid"].ToString());
                }
                // skip a line
                currentY = currentY - 1;
            }

            // And the footer
            pageFooter(page);
        }

        //===============================================================
        double printLine(DataRow hr, string pipeName, DataRow firstPiece, double currentY)
        {
            // The total drop is 23 for the name row plus 14 for the caption row. The constructor's
            // 37 in its page-fit check depends on these two values.
            double heightOfLine = 23;

            // Line
            currentY -= heightOfLine;
            double x = LeftMargin;
            // The box is 14 high (23 - 9) and starts 2 below the text baseline, so it sits behind
            // the text.
            PdfRectangle box = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, heightOfLine - 9), colorWhiteSmoke);
            page.DrawingList.Add(box);

            // Pipe Name
            PdfTextLine line1 = new PdfTextLine(docLayout.FontBold, 14, hr["line_name"].ToString(), new PdfPoint(x, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(line1);

            // Pipe Job Num
            PdfTextLine line2 = new PdfTextLine(docLayout.FontBold, 14, pipeName, new PdfPoint(pageWidth / 2, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line2);

            // Pipe Color
            string colorName = firstPiece == null ? "" : firstPiece["color_name"].ToString();
            PdfTextLine line3 = new PdfTextLine(docLayout.FontBold, 14, ZenbeRel.res.Str("Color: ") + colorName, new PdfPoint(pageWidth - 100, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(line3);

            //Second line
            currentY -= 14;
            // The caption row is indented by a second LeftMargin. Qty is centered at four
            // LeftMargins, the same position printPiece uses.
            x = LeftMargin + LeftMargin;
            box = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin - LeftMargin, heightOfLine - 9), colorGrey);
            page.DrawingList.Add(box);

            //qty
            PdfTextLine line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Qty"), new PdfPoint(x + LeftMargin + LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line);

            //size
            x = 75;
            x = x + 75;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Size"), new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //length
            x = x + 75;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Length"), new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //threaded
            x = x + 75;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("EP"), new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //MO
            x = x + 50;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("MO"), new PdfPoint(x, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line);

            //Fitting
            x = x + 50;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Fitting"), new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            return currentY;
        }

        //===============================================================
        double printPiece(DataRow pr, double currentY, Guid last_piece_id, bool useAlternateRow)
        {
            double heightOfLine = 23;
            // Default for the length column. It stays "0-0" if reading or converting the length
            // throws.
            string queue = "0-0";
            string qty = "", piece, size, threaded;
            string makeOn = "";

            // make on
            if (pr["make_on"].ToString().ToLower() == "yes") makeOn = "MO";
            else if (pr["make_on"].ToString().ToLower() == "bh") makeOn = "BH";

            string threaded2;
            // The MO column shows the make-on code for normal fittings and the words End or Start
            // for second and start fittings. Any other fit_type leaves it blank.
            if (pr["fit_type"].ToString() == "normal") threaded2 = makeOn;
            else if (pr["fit_type"].ToString() == "second") threaded2 = "End";
            else if (pr["fit_type"].ToString() == "start") threaded2 = "Start";
            else threaded2 = "";
            string fitting = pr["fitting"].ToString();

            // if this is a rethread, only show the piece with fitting to end.
            if (last_piece_id == Guid.Parse(pr["gid"].ToString()))
            {
                if (fitting.Trim().Length == 0) return (currentY - 6);
                qty = "";
                piece = "";
                size = "";
                queue = "";
                threaded = "";
            }
            else
            {
                // qty
                qty = pr["qty"].ToString();
                piece = pr["piece_id"].ToString();
                size = pr["diameter_str"].ToString();
                threaded = pr["end_prep"].ToString();
                if (fitting.Trim().Length == 0) fitting = "-";
                try 
                {
                    // Length is cast to double and formatted as a feet string. A null or
                    // non-numeric value throws, and the exception is swallowed here.
                    queue = vListReports.reports.common.convert.DoubleToFeetString((double)pr["length"]); 
                }
                catch { }
            }

            // print the line
            currentY -= heightOfLine;
            double x = LeftMargin + LeftMargin;
            // add alternating background color
            if (useAlternateRow)
                addAlternateRowBackground(page, useAlternateRow, x, currentY - 2, pageWidth - LeftMargin, heightOfLine - 6);

            //qty
            PdfTextLine line = new PdfTextLine(docLayout.FontNormal, 12, qty, new PdfPoint(x + LeftMargin + LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line);

            //piece
            x = 75;
            line = new PdfTextLine(docLayout.FontNormal, 12, piece, new PdfPoint(x, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(line);

            //size
            x = x + 75;
            line = new PdfTextLine(docLayout.FontNormal, 12, size, new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //length
            x = x + 75;
            line = new PdfTextLine(docLayout.FontNormal, 12, queue, new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //end prep
            x = x + 75;
            line = new PdfTextLine(docLayout.FontNormal, 12, threaded, new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //make on
            x = x + 50;
            line = new PdfTextLine(docLayout.FontNormal, 12, threaded2, new PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            //fitting
            x = x + 50;
            string fitting_type = "";
            string fitting_size = "";
            // The fitting column is read directly from the row and joined with its sizes by a
            // space, so rethread rows show it too. If either read throws, both parts stay empty.
            try { fitting_type = pr["fitting"].ToString(); fitting_size = pr["fitting_sizes"].ToString(); }
            catch { }
            line = new PdfTextLine(docLayout.FontNormal, 12, fitting_type + " " + fitting_size, new PdfPoint(x, currentY));
            page.DrawingList.Add(line);
            return currentY;
        }

        //===============================================================
        double printPipeFooter(string notes, double currentY, bool useAlternateRow)
        {
            // Without notes, the separator goes 6 below the last row and the cursor is returned
            // unchanged.
            double dy = currentY - 6;

            // notes
            if (notes != "")
            {
                // Notes take one extra 23-unit row, which matches the doubled height
                // estimatePieceHeight predicts. The separator then sits 10 below that row.
                currentY -= 23;
                addAlternateRowBackground(page, useAlternateRow, LeftMargin + LeftMargin, currentY - 8, pageWidth - LeftMargin, 35 - 6);
                PdfTextBox box = new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, 25), docLayout.FontNormal, 12, notes) { FillColor = colorRed };
                page.DrawingList.Add(box);
                // The marker is drawn on the notes row, 10 units in from the right page edge.
                PdfTextLine line = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY));
                page.DrawingList.Add(line);
                dy = currentY - 10;
            }

            //horizontal line - add a last bottom line on the last row
            addPipeSeparator(page, true, dy);

            return currentY;
        }

        //===============================================================
        double estimatePieceHeight(DataRow pr, bool includesPipeFooter)
        {
            double heightOfLine = 23;
            // A piece with an empty fitting that does not close its pipe is estimated as one row.
            if (!includesPipeFooter && pr["gid"] != DBNull.Value && pr["fitting"] != DBNull.Value && pr["fitting"].ToString().Trim().Length == 0)
                return heightOfLine;

            // For example, a closing piece with notes is estimated at 46: 23 for the piece and 23
            // for the notes row.
            if (includesPipeFooter && pr["notes"] != DBNull.Value && pr["notes"].ToString() != "")
                return heightOfLine + heightOfLine;

            return heightOfLine;
        }
    }
}
