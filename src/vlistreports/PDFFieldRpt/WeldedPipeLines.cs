/*
 * Builds the weld report pages of a field PDF for one colour code, and adds a page only when the
 * data query returns rows. The constructor walks each welded pipe piece and estimates its block
 * height from its outlet count. When that block would leave less than 50 units below it, the
 * constructor starts a continued page. It then draws the piece through printPieceHeader,
 * printPiece, printOutlets and printWeldCount, in that order. Each draw method takes the current
 * Y, adds shapes to the shared page field and returns a lower Y for the next call, so the calls
 * must stay chained.
 */
namespace PDFFieldRpt
{
    using System;
    using System.Data;
    using Atalasoft.PdfDoc.Generating;
    using Atalasoft.PdfDoc.Generating.Shapes;
    using Atalasoft.PdfDoc.Geometry;
    using PDFCommon;
    using ZenbeRel;

    [Serializable]
    public class WeldedPipeLines : PdfLayoutPage
    {
        /// <summary>
        /// The page every draw method adds shapes to; the constructor replaces it at each page
        /// break, so drawing after a break lands on the new page.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public WeldedPipeLines(PdfDocumentLayout pdfDocumentLayout, string color_code, bool showImages = false)
        {
            DataRowCollection weld_pipes = ReportData.readWeldPipes_field(color_code, false, false).Rows;
            // With no rows the constructor returns before init is called and before any page is
            // created, so nothing is added to the layout and page stays unset.
            if (weld_pipes.Count == 0)
            {
                return;
            }
            this.init(pdfDocumentLayout);
            this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            string rstr = "Weld Report";
            if (color_code != "None")
            {
                rstr += "  [ Color: " + color_code + " ]";
            }
            // Y decreases as drawing moves down the page: it starts at pageHeight minus the value
            // pageHeader returns, and each later step subtracts from it.
            var endOfHeaderYPos_field = pageHeight - pageHeader(page, rstr);
            string line_name = weld_pipes[0]["line_name"].ToString();
            // int.Parse throws if the piece_id text is not an integer.
            int piece_id = int.Parse(weld_pipes[0]["piece_id"].ToString());
            long count = ReportData.readWeldOutlets(line_name, piece_id).Rows.Count;
            // Estimated height of the first piece's block is 84 units plus 12 per outlet row, so 3
            // outlets need 120; if the space below the header minus that is under 50, the header
            // page gets its footer and a continued page starts before anything is drawn.
            var firstBlockHeight = 84L + (count * 12);
            if ((endOfHeaderYPos_field - firstBlockHeight) < 50)
            {
                this.pageFooter(page);
                this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                endOfHeaderYPos_field = pageHeight - this.pageHeader(page, rstr + " (Continued)");
            }
            endOfHeaderYPos_field--;
            foreach (DataRow row in weld_pipes)
            {
                // The cast unboxes, so piece_length must hold a double; any other stored type
                // throws.
                var pieceLen = (double)row["piece_length"];

                line_name = row["line_name"].ToString();
                piece_id = int.Parse(row["piece_id"].ToString());
                DataRowCollection weldOutlets = ReportData.readWeldOutlets(line_name, piece_id).Rows;
                long outletCount = weldOutlets.Count;
                // Same height estimate as before the loop, computed per piece; the outlet rows
                // read here are the ones passed to printOutlets, so the table drawn matches the
                // count used for the estimate.
                var blockHeight = 84L + (outletCount * 12);

                //Makes sure at least one weld is on a page
                if ((endOfHeaderYPos_field - blockHeight) < 50)
                {
                    // The footer goes on the old page before page is replaced.
                    this.pageFooter(page);
                    this.page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    endOfHeaderYPos_field = pageHeight - this.pageHeader(page, rstr + " (Continued)");
                }
                endOfHeaderYPos_field -= 2;

                // The four calls must run in this order, each starting from the Y the previous one
                // returned.
                endOfHeaderYPos_field = this.printPieceHeader(endOfHeaderYPos_field, row);
                endOfHeaderYPos_field = printPiece(endOfHeaderYPos_field, row);
                endOfHeaderYPos_field = printOutlets(endOfHeaderYPos_field, row, weldOutlets, pieceLen, showImages);
                // printOutlets returns 20 below its table; adding 15 puts Y 5 below the table, and
                // printWeldCount then drops 23, so the total line sits 28 units under the table's
                // last row.
                endOfHeaderYPos_field += 15;
                endOfHeaderYPos_field = this.printWeldCount(endOfHeaderYPos_field, row);

            }
            // The last page gets its footer here; earlier pages get theirs when a break is taken.
            pageFooter(page);
        }

        private double printPiece(double currentY, DataRow pr)
        {
            double rowHeight = 16;
            currentY -= rowHeight;

            PdfTextLine pdfTxtLine;
            var x = this.LeftMargin + this.LeftMargin;

            var indent_rc = new PdfRectangle(new PdfBounds(x, currentY - 2.0, (this.pageWidth - this.LeftMargin), 11.0), this.colorWhiteSmoke);
            page.DrawingList.Add(indent_rc);

            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["section_id"].ToString() ?? "", new PdfPoint(x, currentY));
            pdfTxtLine.FillColor = this.colorBlack;
            page.DrawingList.Add(pdfTxtLine);


            x = 100;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["qty"].ToString(), new PdfPoint(x, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            x += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["report_desc"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(pdfTxtLine);

            x += 200;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["piece_length_str"].ToString(), new PdfPoint(x, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            x += 120;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["color_code"].ToString(), new PdfPoint(x, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            x += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint((this.pageWidth - 10), currentY));
            page.DrawingList.Add(pdfTxtLine);

            string str = pr["notes"].ToString();
            if (str != "")
            {
                currentY -= rowHeight;
                var textBox = new PdfTextBox(new PdfBounds(this.LeftMargin + 20.0, currentY - 8.0, this.pageWidth - 20, 25.0), docLayout.FontNormal, 12, str);
                textBox.FillColor = this.colorRed;
                page.DrawingList.Add(textBox);

                pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint((this.pageWidth - 10), currentY));
                page.DrawingList.Add(pdfTxtLine);
            }

            return currentY;
        }

        /// <summary>
        /// Draws the grey title band for a piece 23 below the input Y and returns that Y; the band
        /// is 14 high (23 minus 9) and starts 2 below the text baseline.
        /// </summary>
        private double printPieceHeader(double currentY, DataRow pr)
        {
            double rowHeight = 23;
            currentY -= rowHeight;

            PdfTextLine pdfTxtLine;
            var rx = LeftMargin;
            var indentRc = new PdfRectangle(new PdfBounds(rx, currentY - 2.0, (this.pageWidth), rowHeight - 9.0), this.colorGrey);
            page.DrawingList.Add(indentRc);

            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Line"), new PdfPoint(rx, currentY));
            pdfTxtLine.FillColor = this.colorBlack;
            page.DrawingList.Add(pdfTxtLine);


            rx = 100;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new PdfPoint(rx, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            rx += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Pipe Description"), new PdfPoint(rx, currentY));
            page.DrawingList.Add(pdfTxtLine);

            rx += 200;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"), new PdfPoint(rx, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            rx += 120;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Color"), new PdfPoint(rx, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(pdfTxtLine);

            rx += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("EP"), new PdfPoint((this.pageWidth - 10), currentY));
            page.DrawingList.Add(pdfTxtLine);

            return currentY;
        }

        /// <summary>
        /// Draws an optional scaled sketch of the pipe, with a tick at each outlet, then a table
        /// with one row per outlet. When showImages is false the sketch and its extra drop of 30
        /// plus x2 are skipped, so the table starts only 30 below the input Y.
        /// </summary>
        private double printOutlets(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen, bool showImages = true)
        {
            double rx = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            // Scales pipe length to page units across the width from four left margins to
            // pageWidth minus two right margins. For example, with pageWidth 612 and both margins
            // 20 the width is 612 - 80 - 40 = 492, so a 246 long pipe gives a ratio of 2 and an
            // outlet at run length 100 sits at x 280.
            double ratio = (pageWidth - rx - (2 * RightMargin)) / totalPipeLen;
            double prevx = 0;

            PdfTextLine pdfTxtLine;

            // After this loop prevx holds the run length of the last outlet row, so the bar below
            // ends at the last outlet; with no outlets it stays 0.
            foreach (DataRow row in pdo)
            {
                prevx = (double)row["run_length"];
            }

            currentY -= 30;
            double prevx1 = 0;
            if (showImages)
            {
                var path_pdf2 = new PdfPath(this.colorBlack, 4.0);
                path_pdf2.MoveTo(new PdfPoint(rx, currentY));
                path_pdf2.LineTo(new PdfPoint((prevx * ratio) + rx, currentY));
                page.DrawingList.Add(path_pdf2);

                // One path holds all ticks, each 10 units tall and centred on the bar: one at the
                // start here and one per outlet added in the loop; the path is added to the page
                // after the loop.
                var path_pdf3 = new PdfPath(this.colorBlack, 2.0);
                path_pdf3.MoveTo(new PdfPoint(rx, currentY + 5));
                path_pdf3.LineTo(new PdfPoint(rx, currentY - 5));

                double firstx = rx;
                double x2 = 0;

                foreach (DataRow row in pdo)
                {
                    double currentx = (double)row["run_length"] * ratio;
                    currentx += rx;

                    path_pdf3.MoveTo(new PdfPoint(currentx, currentY + 5));
                    path_pdf3.LineTo(new PdfPoint(currentx, currentY - 5));

                    prevx1 = currentY - 15;
                    // When an outlet is within 20 units of the previous tick, its run-length label
                    // drops 10 lower so the two labels do not collide, and x2 becomes 10 so the
                    // table moves down by the same amount; x2 is not reset, so one close pair
                    // moves the table for the whole piece.
                    if ((firstx + 20) > currentx)
                    {
                        x2 = 10;
                        prevx1 -= 10;
                    }

                    pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, row["run_length_str"].ToString(), new PdfPoint(currentx, prevx1));
                    pdfTxtLine.FillColor = this.colorBlack;
                    pdfTxtLine.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(pdfTxtLine);

                    // The centre-length label is right-aligned at the midpoint between the
                    // previous tick and this one, 6 above the bar; firstx then moves to this tick.
                    var xcenter = ((currentx - firstx) / 2) + firstx;
                    pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, row["center_length_str"].ToString(), new PdfPoint(xcenter, currentY + 6));
                    pdfTxtLine.FillColor = this.colorBlack;
                    pdfTxtLine.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(pdfTxtLine);

                    firstx = currentx;
                }
                page.DrawingList.Add(path_pdf3);

                //------- Draw end prep at start and end of a pipe
                string ep = pr["end_prep"].ToString();
                {

                    string first_ep, second_ep;
                    // Expects end_prep to hold two characters, the first for the start
                    // end and the second for the far end; a missing character is drawn as empty.
                    first_ep = ep.Length > 0 ? ep.Substring(0, 1) : "";
                    second_ep = ep.Length > 1 ? ep.Substring(1, 1) : "";
                    // After the loop firstx is the last tick, or rx when there are no outlets, so
                    // the second character sits 5 units past the end of the drawn pipe.
                    page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, first_ep, new PdfPoint(rx - 12, currentY - 4)));
                    page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, second_ep, new PdfPoint(firstx + 5, currentY - 4)));
                    currentY -= 30 + x2;
                }
            }
            //-------- Print rectangle,header --------
            double y = currentY - 12;
            double startx = LeftMargin * 4;
            // prev31, which is startx plus 450, is passed as the width of every table rectangle.
            double prev31 = startx + 450;

            // The grey header band is 22 high with its bottom 24 below currentY, behind the two
            // header text lines at currentY minus 12 and minus 22.
            var rcHeader = new PdfRectangle(new PdfBounds(startx - 4, currentY - 24, prev31, 22), this.colorGrey);
            page.DrawingList.Add(rcHeader);

            writeOutlets(startx, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            y -= 10;

            writeOutlets(startx, y, "Length", "Length", "", "  Size ", "Position");
            y -= 4;

            // Rows are 12 apart; toggle_color starts false, so the second, fourth and later rows
            // get a whitesmoke band.
            bool toggle_color = false;
            foreach (DataRow row in pdo)
            {
                y -= 12;

                if (toggle_color)
                {
                    var rcBox = new PdfRectangle(new PdfBounds(startx - 4, y, prev31, 12), this.colorWhiteSmoke);
                    page.DrawingList.Add(rcBox);
                }

                string fittingDesc = row["rpt_fit_desc"].ToString();
                // Any description containing "No Fitting" is reduced to exactly that text.
                if (fittingDesc.Contains("No Fitting"))
                {
                    fittingDesc = "No Fitting"; //do not translate
                }

                writeOutlets(startx, y + 2, row["run_length_str"].ToString(), row["center_length_str"].ToString(), fittingDesc, row["fitting_sizes_str"].ToString(), row["fitting_pos_str"].ToString());
                toggle_color = !toggle_color;
            }
            // A thin black outline runs from 2 below the last row up to 2 below currentY,
            // enclosing the header and every row.
            var rcWeldRows = new PdfRectangle(new PdfBounds(startx - 4, y - 2, prev31, currentY - y), this.colorBlack, 0.5);
            page.DrawingList.Add(rcWeldRows);

            // Leaves 20 units below the table for the caller.
            return y - 20;
        }

        /// <summary>
        /// Writes five values on one line at x, x+50, x+100, x+250 and x+400, the column layout
        /// shared by the table header lines and each outlet row.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4, string v5)
        {
            PdfTextLine pdfTxtLine;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, v1, new PdfPoint(x, y));
            pdfTxtLine.FillColor = this.colorBlack;
            page.DrawingList.Add(pdfTxtLine);

            x += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, v2, new PdfPoint(x, y));
            page.DrawingList.Add(pdfTxtLine);

            x += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, v3, new PdfPoint(x, y));
            page.DrawingList.Add(pdfTxtLine);

            x += 150;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y));
            page.DrawingList.Add(pdfTxtLine);

            x += 150;
            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y));
            page.DrawingList.Add(pdfTxtLine);

        }

        /// <summary>
        /// Writes "Total Number of Welds:" plus outlet_count, right-aligned at the page's
        /// horizontal centre over a white band, 23 below the input Y, and returns that Y.
        /// </summary>
        private double printWeldCount(double currentY, DataRow hr)
        {
            var rowHeight = 23;
            currentY -= rowHeight;

            PdfTextLine pdfTxtLine;
            var indentRc = new PdfRectangle(new PdfBounds(this.LeftMargin, currentY - 2.0, (this.pageWidth), rowHeight - 9.0), this.colorWhite);
            page.DrawingList.Add(indentRc);

            pdfTxtLine = new PdfTextLine(docLayout.FontNormal, 12, res.Str("Total Number of Welds: ") + hr["outlet_count"].ToString(), new PdfPoint((this.pageWidth) / 2, currentY));
            pdfTxtLine.Alignment = PdfTextAlignment.Right;
            pdfTxtLine.FillColor = this.colorBlack;
            page.DrawingList.Add(pdfTxtLine);

            return currentY;
        }

        private double printLine(double currentY, DataRow hr)
        {
            var rowHeight = 23;
            currentY -= rowHeight;

            PdfTextLine pdfTxtLine;
            var rx = LeftMargin;

            var indentRc = new PdfRectangle(new PdfBounds(rx, currentY - 2.0, (this.pageWidth), rowHeight - 9.0), this.colorGrey);
            page.DrawingList.Add(indentRc);

            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(rx, currentY));
            pdfTxtLine.FillColor = PdfColorFactory.FromColor(System.Drawing.Color.Black);
            page.DrawingList.Add(pdfTxtLine);

            rx += 75;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(rx, currentY));
            page.DrawingList.Add(pdfTxtLine);

            rx += 50;
            pdfTxtLine = new PdfTextLine(docLayout.FontBold, 12, hr["pipe_name"].ToString(), new PdfPoint(rx, currentY));
            page.DrawingList.Add(pdfTxtLine);

            return (rowHeight - 5);
        }


        private double printOutletsNoImages(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen)
        {
            double rx = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            double ratio = (pageWidth - rx - (2 * RightMargin)) / totalPipeLen;
            double prevx = 0;

            foreach (DataRow row in pdo)
            {
                prevx = (double)row["run_length"];
            }

            currentY -= 15;

            //-------- Print rectangle,header --------
            double y = currentY - 12;
            double startx = LeftMargin * 4;
            double prev31 = startx + 450;

            var rcHeader = new PdfRectangle(new PdfBounds(startx - 4, currentY - 24, prev31, 22), this.colorGrey);
            page.DrawingList.Add(rcHeader);

            writeOutlets(startx, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            y -= 10;

            writeOutlets(startx, y, "Length", "Length", "", "  Size ", "Position");
            y -= 4;

            bool toggle_color = false;
            foreach (DataRow row in pdo)
            {
                y -= 12;

                if (toggle_color)
                {
                    var rcBox = new PdfRectangle(new PdfBounds(startx - 4, y, prev31, 12), this.colorWhiteSmoke);
                    page.DrawingList.Add(rcBox);
                }

                string fittingDesc = row["rpt_fit_desc"].ToString();
                if (fittingDesc.Contains("No Fitting"))
                {
                    fittingDesc = "No Fitting"; //do not translate
                }

                writeOutlets(startx, y + 2, row["run_length_str"].ToString(), row["center_length_str"].ToString(), fittingDesc, row["fitting_sizes_str"].ToString(), row["fitting_pos_str"].ToString());
                toggle_color = !toggle_color;
            }
            var rcWeldRows = new PdfRectangle(new PdfBounds(startx - 4, y - 2, prev31, currentY - y), this.colorBlack, 0.5);
            page.DrawingList.Add(rcWeldRows);

            return y - 10;
        }
    }
}
