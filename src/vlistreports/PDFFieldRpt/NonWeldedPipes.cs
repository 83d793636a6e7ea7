/*
 * Builds a PDF listing of pipe pieces read with the no_welds flag, optionally filtered by color
 * code, and spreads the rows over as many pages as they need. The constructor reads the rows,
 * opens the first page, draws the report header and a column header, then draws each piece through
 * printPiece, closing the page with a footer and opening a new one when the line budget runs out.
 * Vertical position travels as a currentY value that each drawing helper takes and returns,
 * falling as content is added. The page field is the one surface every helper draws on, so it must
 * be set before any of them run. Further helpers draw an outlet diagram and table, a weld count
 * and a line banner from the same page and base-class measurements.
 */
using System;
using System.Linq;
using System.Drawing;
using BelsaVia;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc;
using System.Data;
using Atalasoft.PdfDoc.Generating.Shapes;
using ZenbeRel;

namespace PDFFieldRpt
{
    [Serializable]
    public class NonWeldedPipes : PDFCommon.PdfLayoutPage
    {
        /// <summary>
        /// Every helper adds its shapes to this page. The constructor reassigns it at each page
        /// break, so rows drawn after a break land on the new page.
        /// </summary>
        private readonly PdfGeneratedPage page;
        public NonWeldedPipes(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            
            int lineNo = 1;

            // Each row must carry line_name, piece_id, piece_length, notes and the columns
            // printPiece reads; a missing column throws when it is indexed.
            DataRowCollection Welds = PDFCommon.ReportData.readWeldPipes(color_code, no_welds: true).Rows;
            // With no rows the constructor returns before init or page creation, so an empty
            // result produces no page at all.
            if (Welds.Count == 0) return;

            // init receives the layout before any page is created or drawn on.
            init(pdfDocumentLayout);


            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string rptTitle = "Non Weld Report";
            // The value "None" leaves the title bare; any other code is appended in brackets, for
            // example "Blue" gives "Non Weld Report  [ Color: Blue ]".
            if (color_code != "None")   
                rptTitle += "  [ Color: " + color_code + " ]"; 
            // pageHeader's result is subtracted from pageHeight because PDF coordinates grow
            // upward from the page bottom, so currentY marks the top of the free space under the
            // header.
            double currentY = pageHeight - pageHeader(page, rptTitle);

            currentY -= 2;

            // The post-increment gives number 1 to the header and leaves lineNo at 2 for the first
            // piece.
            currentY = printPieceHeader(currentY, lineNo++);

            // max lines per page
            double max_line = 43;

            // Welds[0] is safe to read here because the empty case returned above. int.Parse
            // throws if piece_id is not a whole number.
            string line_name = Welds[0]["line_name"].ToString();
            int piece_id = int.Parse(Welds[0]["piece_id"].ToString());
            DataRowCollection pdo = PDFCommon.ReportData.readWeldOutlets(line_name, piece_id).Rows;
            long pdo_count = pdo.Count;

            // With three outlet rows this gives 84 + 3 * 12 = 120; the value is recomputed for
            // each row inside the loop.
            double data_lines = 84 + (pdo_count * 12);

            currentY -= 1;



            foreach (DataRow pr in Welds)
            {
                // The direct cast needs piece_length to hold a boxed double; a DBNull or another
                // numeric type throws InvalidCastException.
                double len = (double)pr["piece_length"];
                line_name = pr["line_name"].ToString();
                piece_id = int.Parse(pr["piece_id"].ToString());

                // One outlet query runs per piece, so the number of reads grows with the row
                // count.
                pdo = PDFCommon.ReportData.readWeldOutlets(line_name, piece_id).Rows; 
                pdo_count= pdo.Count;

                data_lines = 84 + (pdo_count * 12);


           
                // lineNo counts drawn rows, and the header takes number 1. Once it reaches 43 the
                // current page is closed with a footer and the listing goes on under a fresh
                // header. A row with notes uses two line heights and counts as two.
                if (lineNo + (pr["notes"].ToString() != "" ? 1 : 0) >= max_line)
                {
                    // Example: at lineNo 42, a row with notes tests 42 + 1 = 43 >= 43, so the
                    // break happens before the row instead of leaving its note to run past the
                    // budget.
                    lineNo = 1;

                    // The footer has to be drawn before page is replaced, or it would land on the
                    // new page.
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, rptTitle + " (Continued2)");
                    currentY -= 2;

                    currentY = printPieceHeader(currentY, lineNo++);
                    // This matches the currentY -= 1 used on the first page, so rows start the
                    // same distance below the header on every page.
                    currentY--;
                }

                // printPiece returns the Y of the last line it drew, which is the second line when
                // notes are present; the extra increment below keeps lineNo in step with that.
                currentY = printPiece(currentY, pr, lineNo++);
                if (pr["notes"].ToString() != "") lineNo++;
            }

            // The last page gets its footer here, since inside the loop footers are only drawn at
            // a page break.
            pageFooter(page);


        }

        /// <summary>
        /// Draws one piece row at the same X positions printPieceHeader uses: section at twice the
        /// left margin, qty right-aligned at 100, description at 150, length right-aligned at 350,
        /// end prep right-aligned at 450 and color right-aligned 60 points from the right edge.
        /// Non-empty notes add a second line.
        /// </summary>
        private double printPiece(double currentY, DataRow pr, int lineNo)
        {
            double lineSize = 16;

            currentY -= lineSize;

            double currentX = LeftMargin + LeftMargin;

            // The white band is added before the text so the text sits on top of it; it starts 2
            // points below the baseline and is 11 high.
            PdfRectangle sct = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, 11), colorWhite);
            page.DrawingList.Add(sct);

            PdfTextLine t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["section_id"].ToString(), new PdfPoint(currentX, currentY));
            t1.FillColor = colorBlack;
            page.DrawingList.Add(t1);

            // Columns from here on are absolute X values, not offsets from the margin, so the
            // header and rows stay aligned only while both methods keep the same numbers.
            currentX = 100;

            t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["qty"].ToString(), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 50;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["report_desc"].ToString(), new PdfPoint(currentX, currentY));
            page.DrawingList.Add(t1);

            currentX = currentX + 200;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["piece_length_str"].ToString(), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 100;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 50;

            t1 = new PdfTextLine(docLayout.FontNormal, 12, pr["color_code"].ToString(), new PdfPoint(pageWidth - 60, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            String notes = pr["notes"].ToString();
            if (notes != "")
            {
                // The note line moves currentY down one more 16-point step, and that lower Y is
                // what the caller receives.
                currentY -= lineSize;

                // The red box starts 20 points in from the left margin and 8 points below the note
                // baseline, and is 25 points high.
                PdfTextBox tb =new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8 , pageWidth - 20, 25), docLayout.FontNormal, 12.0, notes );
                tb.FillColor = colorRed;
                page.DrawingList.Add(tb);

                // The "<<" marker is drawn 10 points from the right edge on the note line.
                t1 = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY));
                page.DrawingList.Add(t1);
            }



            return currentY;
        }

        /// <summary>
        /// Draws the bold column titles for the piece rows over a grey band; it moves down 23
        /// points, more than a piece row's 16.
        /// </summary>
        private double printPieceHeader(double currentY, int lineNo)
        {
            double lineSize = 23;

            currentY -= lineSize;

            double currentX = LeftMargin;

            // The band height is lineSize - 9 = 14 points, starting 2 below the title baseline.
            PdfRectangle line = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(currentX, currentY - 2, pageWidth, lineSize - 9), colorGrey);
            page.DrawingList.Add(line);

            PdfTextLine t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Line"), new PdfPoint(currentX + LeftMargin, currentY));
            t1.FillColor = colorBlack;
            page.DrawingList.Add(t1);

            currentX = 100;
            
            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 50;
            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Pipe Description"), new PdfPoint(currentX, currentY));
            page.DrawingList.Add(t1);

            currentX = currentX + 200;
            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 100;
            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("EP"), new PdfPoint(currentX, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            currentX = currentX + 50;

            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Color"), new PdfPoint(pageWidth - 60, currentY));
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            return currentY;
        }

        /// <summary>
        /// Draws a horizontal bar for the pipe with a tick for each outlet, run and center labels,
        /// end-prep letters at both ends, then a shaded table of the outlets. plenPixLen turns
        /// lengths into points: usable width 400 and totalPipeLen 200 give 2 points per unit, so a
        /// run_length of 50 ticks 100 points right of left.
        /// </summary>
        private double printOutlets(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen, bool showImages=true )
        {

            double left = LeftMargin + LeftMargin + LeftMargin + LeftMargin;

            double plenPixLen = (pageWidth - left -  RightMargin - RightMargin ) / totalPipeLen;

            double outlet_length =0;
            // The loop leaves outlet_length at the run_length of the last outlet row, or 0 when
            // there are none, and the bar is drawn to that length.
            foreach (DataRow od in pdo)
            {
                outlet_length = (double)od["run_length"];
            }

                currentY -= 30;

            if (showImages)
            {
                PdfPath p = new PdfPath(colorBlack, 4.0);

                p.MoveTo(new PdfPoint(left, currentY));
                p.LineTo(new PdfPoint(outlet_length * plenPixLen + left, currentY));

                page.DrawingList.Add(p);

                p = new PdfPath(colorBlack, 2.0);

                // start edge of pipe
                p.MoveTo(new PdfPoint(left, currentY + 5));
                p.LineTo(new PdfPoint(left, currentY - 5));
                double xprev = left;

                double add_down = 0.0;
                foreach (DataRow pd in pdo)
                {
                    double run_length = (double)pd["run_length"] * plenPixLen;

                    run_length = run_length + left;

                    p.MoveTo(new PdfPoint(run_length, currentY + 5));
                    p.LineTo(new PdfPoint(run_length, currentY - 5));

                    // run length label
                    double LineLabelY = currentY - 15;
                    // A tick less than 20 points right of the previous one drops its label 10
                    // points. add_down stays at 10 once set, so the gap under the diagram grows by
                    // 10.
                    if (xprev + 20 > run_length)
                    {
                        add_down = 10.0;
                        LineLabelY -= 10.0;
                    }
                    PdfTextLine t1 = new PdfTextLine(docLayout.FontNormal, 12, pd["run_length_str"].ToString(), new PdfPoint(run_length, LineLabelY));
                    t1.FillColor = colorBlack;
                    t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
                    page.DrawingList.Add(t1);

                    // The center label sits halfway between the previous tick and this one, so
                    // xprev 100 and a tick at 180 put it at 140.
                    double x1 = run_length - xprev;
                    x1 = x1 / 2 + xprev;
                    t1 = new PdfTextLine(docLayout.FontNormal, 12, pd["center_length_str"].ToString(), new PdfPoint(x1, currentY + 6));
                    t1.FillColor = colorBlack;
                    t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
                    page.DrawingList.Add(t1);

                    xprev = run_length;
                }

                page.DrawingList.Add(p);

                String EP = pr["end_prep"].ToString();
                // end_prep must have at least two characters: the first is drawn at the start of
                // the bar and the second after the last tick. Anything shorter makes Substring
                // throw ArgumentOutOfRangeException.
                string start_ep = EP.Substring(0, 1);
                string end_ep = EP.Substring(1, 1);

                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, start_ep, new PdfPoint(left - 12, currentY - 4)));
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 12, end_ep, new PdfPoint(xprev + 5, currentY - 4)));
                currentY -= 30 + add_down;
            }


            double y = currentY - 12;

            double right = LeftMargin * 4;

            double rowWidth = right + 450;

            PdfRectangle grid = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, currentY - 24, rowWidth, 22), colorGrey);
            page.DrawingList.Add(grid);

            // The two header rows stack to form two-word column titles over the grey band drawn
            // just above.
            writeOutlets(right, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            y -= 10;
            writeOutlets(right, y, "Length", "Length", "", "  Size ", "Position");

            y -= 4;

            bool gray = false;
            foreach (DataRow pd in pdo)
            {
                y -= 12;

                // Shading alternates, starting with the second data row, because gray starts false
                // and flips after each row.
                if (gray) page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, y, rowWidth, 12), colorWhiteSmoke));

                string fd = pd["rpt_fit_desc"].ToString();
                // Any description containing "No Fitting" is shortened to exactly that text.
                if (fd.Contains("No Fitting"))fd = "No Fitting";

                writeOutlets(right,
                y + 2, pd["run_length_str"].ToString(),
                 pd["center_length_str"].ToString(),
                      fd ,
                       pd["fitting_sizes_str"].ToString(),
                       pd["fitting_pos_str"].ToString());

                gray = !gray;

            }

            // The thin black outline runs from 2 points under the last row up to currentY, framing
            // the header and all data rows.
            page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, y - 2, rowWidth, (currentY - y)), colorBlack, 0.5));

            return y - 12  - 8;
        }

        /// <summary>
        /// Writes five strings on one baseline at x, x + 50, x + 100, x + 250 and x + 400; both
        /// table headers and rows rely on these offsets.
        /// </summary>
        private void writeOutlets(double x, double y, String v1, String v2, string v3, string v4, string v5 )
        {

            PdfTextLine t1 = new PdfTextLine(docLayout.FontNormal, 12, v1, new PdfPoint(x, y));
            t1.FillColor = colorBlack;
            page.DrawingList.Add(t1);

            x += 50;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, v2, new PdfPoint(x, y));
            page.DrawingList.Add(t1);

            x += 50;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, v3, new PdfPoint(x, y));
            page.DrawingList.Add(t1);

            x += 150;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y));
            page.DrawingList.Add(t1);

            x += 150;
            t1 = new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y));
            page.DrawingList.Add(t1);
        }

        /// <summary>
        /// The count is right-aligned at the page middle, so the text ends at the center of the
        /// page.
        /// </summary>
        private double printWeldCount(double currentY, DataRow hr)
        {
            double lineSize = 23;

            currentY -= lineSize;

            PdfRectangle line = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(LeftMargin, currentY - 2, pageWidth, lineSize - 9), colorWhite);
            page.DrawingList.Add(line);

            PdfTextLine t1 = new PdfTextLine(docLayout.FontNormal, 12, res.Str("Total Number of Welds: ")  + hr["outlet_count"].ToString(), new PdfPoint(pageWidth / 2, currentY));
            t1.FillColor = colorBlack;
            t1.Alignment = Atalasoft.PdfDoc.Generating.Shapes.PdfTextAlignment.Right;
            page.DrawingList.Add(t1);

            return currentY;
        }

        /// <summary>
        /// Draws a bold banner with the line name, quantity and pipe name over a grey band. Unlike
        /// the other helpers it returns lineSize - 5 = 18, a height rather than a Y position, so a
        /// caller has to subtract it itself.
        /// </summary>
        private double printLine(double currentY, DataRow hr)
        {
            double lineSize = 23;

            currentY -= lineSize;

            double currentX = LeftMargin;

            PdfRectangle line = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(currentX, currentY -2, pageWidth, lineSize -9), colorGrey);
            page.DrawingList.Add(line);

            PdfTextLine t1 = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(currentX, currentY));
            t1.FillColor = Atalasoft.PdfDoc.Generating.PdfColorFactory.FromColor(Color.Black);
            page.DrawingList.Add(t1);

            currentX += 75;
            t1 = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(currentX, currentY));
            page.DrawingList.Add(t1);

            currentX += 50;
            t1 = new PdfTextLine(docLayout.FontBold, 12, hr["pipe_name"].ToString(), new PdfPoint(currentX, currentY));
            page.DrawingList.Add(t1);

            return lineSize - 5;
        }



        /// <summary>
        /// Draws the same outlet table as printOutlets without the bar diagram, starting 15 points
        /// below currentY instead of 30.
        /// </summary>
        private double printOutletsNoImages(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen)
        {
            double left = LeftMargin + LeftMargin + LeftMargin + LeftMargin;

            double plenPixLen = (pageWidth - left - RightMargin - RightMargin) / totalPipeLen;

            double outlet_length = 0;
            foreach (DataRow od in pdo)
            {
                outlet_length = (double)od["run_length"];
            }

            currentY -= 15;

            double y = currentY - 12;

            double right = LeftMargin * 4;

            double rowWidth = right + 450;

            PdfRectangle grid = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, currentY - 24, rowWidth, 22), colorGrey);
            page.DrawingList.Add(grid);

            writeOutlets(right, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            y -= 10;
            writeOutlets(right, y, "Length", "Length", "", "  Size ", "Position");

            y -= 4;

            bool gray = false;
            foreach (DataRow pd in pdo)
            {
                y -= 12;

                if (gray) page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, y, rowWidth, 12), colorWhiteSmoke));

                string fd = pd["rpt_fit_desc"].ToString();
                if (fd.Contains("No Fitting")) fd = "No Fitting";

                writeOutlets(right,
                y + 2, pd["run_length_str"].ToString(),
                 pd["center_length_str"].ToString(),
                      fd,
                       pd["fitting_sizes_str"].ToString(),
                       pd["fitting_pos_str"].ToString());

                gray = !gray;

            }

            page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(right - 4, y - 2, rowWidth, (currentY - y)), colorBlack, 0.5));

            // The returned Y leaves 10 points under the last table row for whatever is drawn next.
            return y - 10;
        }
    }

}
