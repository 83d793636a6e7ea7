/*
 * Builds a PDF report that lists the pipe pieces with no welds for one color code, one row per
 * piece, over as many pages as needed. The constructor reads the rows, opens the first page and
 * prints a column header. It then prints each piece through printPiece, and once the slot count
 * would reach 43 it closes the page with a footer and opens a continued page with a new header.
 * Every drawing method adds shapes to the shared page field, takes a vertical position and returns
 * one further down, so calls must run from top to bottom. Other helpers draw an outlet diagram and
 * table, a weld total and a line band in the same coordinate scheme.
 */
using System;
using System.Linq;

using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using System.Data;
using ZenbeRel;
using PDFCommon;

namespace PDFShopRpt
{
    /// <summary>
    /// Report page for non-welded pipes; the whole page sequence is produced by the constructor,
    /// drawing on layout members inherited from PdfLayoutPage.
    /// </summary>
    [Serializable()]
    public class NonWeldedPipes : PdfLayoutPage
    {
        /// <summary>
        /// The page every drawing method adds shapes to; the constructor reassigns it at each page
        /// break, so later calls draw on the newest page.
        /// </summary>
        readonly PdfGeneratedPage page;

        /// <summary>
        /// Data is read before init, so an empty result returns early with no page created and page
        /// left null.
        /// </summary>
        public NonWeldedPipes(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // Counts row slots on the current page, starting at 1 for the column header.
            int LineCount = 1;
            DataRowCollection CCRows = ReportData.readWeldPipes(color_code, no_welds: true).Rows;

            if (CCRows.Count == 0)
                return;
            init(pdfDocumentLayout);

            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string title1 = "Non Weld Report";

            // The color tag is added to the title only for a real code, not for the literal
            // "None".
            if (color_code != "None")
                title1 += "  [ Color: " + color_code + " ]";

            // pageHeader returns the height it used, so currentY starts just below the header,
            // measured from the bottom of the page.
            double currentY = pageHeight - pageHeader(page, title1);
            currentY -= 2;

            currentY = printPieceHeader(currentY, LineCount);
            LineCount++;

            // Get the outlets counts for first item
            string ln = CCRows[0]["line_name"].ToString();
            int pi = int.Parse(CCRows[0]["piece_id"].ToString());
            DataRowCollection drs = ReportData.readWeldOutlets(ln, pi).Rows;
            
            currentY--;
            // Each piece takes one slot, or two when it has notes, because printPiece then draws a
            // second line.
            foreach (DataRow pr in CCRows)
            {
                ln = pr["line_name"].ToString();
                pi = int.Parse(pr["piece_id"].ToString());
                long fCount = ReportData.readWeldOutlets(ln, pi).Rows.Count;

                // A page break happens once slot 43 is reached. After the break the header takes
                // slot 1 again, so each page holds 41 piece rows (slots 2 to 42). A row with notes
                // takes two slots.
                if (LineCount + (pr["notes"].ToString() != "" ? 1 : 0) >= 43)
                {
                    // The new page starts again at slot 1 for its header, and the loop below moves
                    // on to slot 2 for the piece.
                    LineCount = 1;

                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

                    // Continuation pages reuse the report title with a suffix so the color code
                    // stays visible.
                    currentY = pageHeight - pageHeader(page, title1 + " (Continued2)");
                    currentY -= 2;
                    currentY = printPieceHeader(currentY, LineCount);

                    LineCount++;
                }

                currentY = printPiece(currentY, pr, LineCount);
                LineCount++;
                // The extra slot matches the notes line that printPiece drew, which keeps the
                // break test above accurate.
                if (pr["notes"].ToString() != "") LineCount++;
            }

            // Closes the last page, which is still open when the loop ends.
            pageFooter(page);
        }

        /// <summary>
        /// Draws one piece row 16 points below currentY, plus a red notes line when notes is not
        /// empty, and returns the Y of the last line drawn.
        /// </summary>
        private double printPiece(double currentY, DataRow pr, int lineNo)
        {
            double lineInc = 16;

            currentY -= lineInc;

            PdfTextLine ln;
            double x = LeftMargin + LeftMargin;

            // A white band 11 points high behind the text, which hides anything drawn beneath the
            // row.
            PdfRectangle pb = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, 11), colorWhite);
            page.DrawingList.Add(pb);

            ln = new PdfTextLine(docLayout.FontNormal, 12,  pr["section_id"].ToString() ?? "", new PdfPoint(x, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(ln);

            // Column x positions 100, 150, 350 and 450, plus pageWidth - 60, match
            // printPieceHeader so values line up under their labels.
            x = 100;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["qty"].ToString(), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };

            page.DrawingList.Add(ln);

            x += 50;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["report_desc"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);

            x += 200;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["piece_length_str"].ToString(), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };

            page.DrawingList.Add(ln);


            x += 100;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };

            page.DrawingList.Add(ln);

            x += 50;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["color_code"].ToString(), new PdfPoint(pageWidth - 60, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };

            page.DrawingList.Add(ln);

            string notes = pr["notes"].ToString();

            if (notes != "")
            {
                // Notes go one more 16-point step down, so the returned Y includes this second
                // line.
                currentY -= lineInc;

                x = LeftMargin + 20;

                PdfTextBox txt = new PdfTextBox(new PdfBounds(x, currentY - 8, pageWidth - 20, 25), docLayout.FontNormal, 12, notes)
                {
                    FillColor = colorRed
                };

                page.DrawingList.Add(txt);
                // A "<<" marker at the right edge flags the row that carries notes.
                ln = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth -10, currentY));
                page.DrawingList.Add(ln);
            }
                 

            return currentY;
        }

        /// <summary>
        /// Draws the grey column header band 23 points below currentY and returns the new Y; labels
        /// go through res.Str.
        /// </summary>
        private double printPieceHeader(double currentY, int lineNo)
        {
            double lineInc = 23;

            currentY -= lineInc;

            PdfTextLine ln;
            double x = LeftMargin;

            // The band is 14 points high (23 - 9) and starts 2 points below the text baseline.
            PdfRectangle pb = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth, lineInc - 9), colorGrey);
            page.DrawingList.Add(pb);

            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Line"), new PdfPoint(x + LeftMargin, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(ln);

            x = 100;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty"), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };
            page.DrawingList.Add(ln);

            x += 50;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Pipe Description"), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);

            x += 200;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Length"), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };
            page.DrawingList.Add(ln);


            x += 100;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("EP"), new PdfPoint(x, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };
            page.DrawingList.Add(ln);

            x += 50;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Color"), new PdfPoint(pageWidth - 60, currentY))
            {
                Alignment = PdfTextAlignment.Right
            };
            page.DrawingList.Add(ln);

            return currentY;
        }

        /// <summary>
        /// Draws an optional scaled diagram of a pipe and its outlets, then a table with one row
        /// per outlet, and returns a Y 20 points below the table.
        /// </summary>
        private double printOutlets(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen, bool showImages=true)
        {
            double mTop;
            double x = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            // Scale factor in points per length unit: for example, 400 points of free width and
            // totalPipeLen 200 give 2, so run_length 50 lands 100 points right of x. totalPipeLen
            // must be nonzero.
            double width = (pageWidth - (x) - (RightMargin * 2)) / totalPipeLen;

            double origWidth = 0;
            // The loop keeps only the last row's run_length, so the pipe line reaches the last
            // outlet; with no rows it stays 0.
            foreach (DataRow pl in pdo)
            {
                origWidth = (double)pl["run_length"];
            }

            currentY -= 30;

            double dow = 0;

            if (showImages)
            {
                // Thick pipe line from the start position to the last outlet's scaled run length.
                PdfPath pp = new PdfPath(colorBlack, 4);
                pp.MoveTo(new PdfPoint(x, currentY));
                pp.LineTo(new PdfPoint((origWidth * width) + x, currentY));
                page.DrawingList.Add(pp);

                // All tick marks go in one path, drawn after the loop: one at the start and one at
                // each outlet.
                PdfPath pp1 = new PdfPath(colorBlack, 2);
                pp1.MoveTo(new PdfPoint(x, currentY + 5));
                pp1.LineTo(new PdfPoint(x, currentY - 5));

                double prevLen = x;
                dow = 0;
                foreach (DataRow pl in pdo)
                {
                    double boff = (double)pl["run_length"] * width;
                    boff = boff + x;

                    pp1.MoveTo(new PdfPoint(boff, currentY + 5));
                    pp1.LineTo(new PdfPoint(boff, currentY - 5));

                    mTop = currentY - 15;

                    // When a tick lies within 20 points of the previous one, its label drops 10
                    // more points to avoid overlap, and dow adds the same 10 to the space below
                    // the diagram.
                    if ((prevLen + 20) > boff)
                    {
                        dow = 10;
                        mTop -= 10;
                    }

                    PdfTextLine ln = new PdfTextLine(docLayout.FontNormal, 12, pl["run_length_str"].ToString(), new PdfPoint(boff, mTop))
                    {
                        FillColor = colorBlack,
                        Alignment = PdfTextAlignment.Right
                    };

                    page.DrawingList.Add(ln);


                    // The center length is written midway between the previous tick and this one,
                    // 6 points above the pipe line.
                    double aPos = ((boff - prevLen) / 2) + prevLen;
                    ln = new PdfTextLine(docLayout.FontNormal, 12, pl["center_length_str"].ToString(), new PdfPoint(aPos, currentY + 6))
                    {
                        FillColor = colorBlack,
                        Alignment = PdfTextAlignment.Right
                    };
                    page.DrawingList.Add(ln);

                    prevLen = boff;
                }

                page.DrawingList.Add(pp1);

                // End Prep
                string ep = pr["end_prep"].ToString();

                // end_prep must hold at least two characters, or Substring throws; the first marks
                // the start end and the second the far end.
                string epf = ep.Substring(0, 1);
                string epl = ep.Substring(1, 1);

                PdfTextLine ln1 = new PdfTextLine(docLayout.FontNormal, 12, epf, new PdfPoint(x - 12, currentY - 4));
                page.DrawingList.Add(ln1);

                // prevLen holds the last tick's x after the loop, so the second end prep is placed
                // just past the last outlet.
                ln1 = new PdfTextLine(docLayout.FontNormal, 12, epl, new PdfPoint(prevLen + 5, currentY - 4));
                page.DrawingList.Add(ln1);

                currentY -= 30 + dow;
            }


            // Write table

            double y = currentY - 12;

            x = (LeftMargin * 4);
            double rowWidth = x + 450;

            // Grey band 22 points high behind the two header lines of the table.
            PdfRectangle rect = new PdfRectangle(new PdfBounds(x - 4, currentY - 24, rowWidth, 22), colorGrey);

            page.DrawingList.Add(rect);

            writeOutlets(x, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");

            y -= 10;

            writeOutlets(x, y, "Length", "Length", "", "  Size ", "Position");

            y -= 4;

            bool colored = false;
            foreach (DataRow pl in pdo)
            {
                y -= 12;

                // Every second row, starting with the second, gets a light shaded band.
                if (colored)
                {
                    PdfRectangle pc = new PdfRectangle(new PdfBounds(x - 4, y, rowWidth, 12), colorWhiteSmoke);
                    page.DrawingList.Add(pc);
                }

                // sx keeps the row's left edge while x is moved, and x is reset before the next
                // row.
                double sx = x;
                x = rowWidth - 4;
                string rptDesc = pl["rpt_fit_desc"].ToString();

                // Any description that contains "No Fitting" is cut down to exactly that text.
                if (rptDesc.Contains("No Fitting"))
                    rptDesc = "No Fitting";

                writeOutlets(sx, y + 2, pl["run_length_str"].ToString(), pl["center_length_str"].ToString(), rptDesc, pl["fitting_sizes_str"].ToString(), pl["fitting_pos_str"].ToString());

                x = (LeftMargin * 4);

                colored = !colored;
            }

            // Thin black border around the whole table, from the header top down to 2 points below
            // the last row.
            PdfRectangle hb = new PdfRectangle(new PdfBounds(x - 4, y - 2, rowWidth, currentY - y), colorBlack, 0.5);
            page.DrawingList.Add(hb);

            return y - 20;
        }

        /// <summary>
        /// Writes five values on one line at offsets 0, 50, 100, 250 and 400 from x; it serves both
        /// the header lines and the data rows.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4, string v5)
        {
            PdfTextLine ln;

            ln = new PdfTextLine(docLayout.FontNormal, 12, v1, new PdfPoint(x, y))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(ln);

            x += 50;

            ln = new PdfTextLine(docLayout.FontNormal, 12, v2, new PdfPoint(x, y));
            page.DrawingList.Add(ln);

            x += 50;
            ln = new PdfTextLine(docLayout.FontNormal, 12, v3, new PdfPoint(x, y));
            page.DrawingList.Add(ln);

            x += 150;
            ln = new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y));
            page.DrawingList.Add(ln);

            x += 150;
            ln = new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y));
            page.DrawingList.Add(ln);
        }

        /// <summary>
        /// Writes the outlet_count total right-aligned at the page's horizontal center over a white
        /// band, and returns the new Y.
        /// </summary>
        private double printWeldCount(double currentY, DataRow hr)
        {
            double lineInc = 23;
            currentY -= lineInc;

            PdfTextLine ln;

            PdfRectangle pb = new PdfRectangle(new PdfBounds(LeftMargin, currentY - 2, pageWidth, lineInc - 9), colorWhite);
            page.DrawingList.Add(pb);

            ln = new PdfTextLine(docLayout.FontNormal, 12, res.Str("Total Number of Welds: ") + hr["outlet_count"].ToString(), new PdfPoint(pageWidth / 2, currentY))
            {
                FillColor = colorBlack,
                Alignment = PdfTextAlignment.Right
            };
            page.DrawingList.Add(ln);

            return currentY;
        }

        /// <summary>
        /// Draws a grey band with the line name, quantity and pipe name.
        /// </summary>
        private double printLine(double currentY, DataRow hr)
        {
            double lineInc = 23;

            currentY -= lineInc;

            PdfTextLine ln;

            double x = LeftMargin;
            PdfRectangle pb = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth, lineInc - 9), colorGrey);
            page.DrawingList.Add(pb);

            ln = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(x, currentY))
            {
                FillColor = PdfColorFactory.FromColor(System.Drawing.Color.Black)
            };
            page.DrawingList.Add(ln);

            x += 75;
            ln = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);


            x += 50;
            ln = new PdfTextLine(docLayout.FontBold, 12, hr["pipe_name"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);

            // Returns 18, a height rather than a Y position like the other methods return, so
            // callers must subtract it themselves.
            return lineInc - 5;
        }

        /// <summary>
        /// Same table as printOutlets with no diagram: it starts 15 points down and returns 10
        /// points below the border.
        /// </summary>
        private double printOutletsNoImages(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen)
        {
            double x = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            double width = (pageWidth - (x) - (RightMargin * 2)) / totalPipeLen;

            double origWidth = 0;
            foreach (DataRow pl in pdo)
            {
                origWidth = (double)pl["run_length"];
            }

            currentY -= 15;


            double y = currentY - 12;

            x = (LeftMargin * 4);
            double rowWidth = x + 450;

            PdfRectangle rect = new PdfRectangle(new PdfBounds(x - 4, currentY - 24, rowWidth, 22), colorGrey);

            page.DrawingList.Add(rect);

            writeOutlets(x, y, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");

            y -= 10;

            writeOutlets(x, y, "Length", "Length", "", "  Size ", "Position");

            y -= 4;

            bool colored = false;
            foreach (DataRow pl in pdo)
            {
                y -= 12;

                if (colored)
                {
                    PdfRectangle pc = new PdfRectangle(new PdfBounds(x - 4, y, rowWidth, 12), colorWhiteSmoke);
                    page.DrawingList.Add(pc);
                }

                double sx = x;
                x = rowWidth - 4;
                string rptDesc = pl["rpt_fit_desc"].ToString();

                if (rptDesc.Contains("No Fitting"))
                    rptDesc = "No Fitting";

                writeOutlets(sx, y + 2, pl["run_length_str"].ToString(), pl["center_length_str"].ToString(), rptDesc, pl["fitting_sizes_str"].ToString(), pl["fitting_pos_str"].ToString());

                x = (LeftMargin * 4);

                colored = !colored;
            }

            PdfRectangle hb = new PdfRectangle(new PdfBounds(x - 4, y - 2, rowWidth, currentY - y), colorBlack, 0.5);
            page.DrawingList.Add(hb);

            return y - 10;
        }
    }
}
