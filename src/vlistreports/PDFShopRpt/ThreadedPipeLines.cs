/*
 * Lays out a PDF report of threaded pipe lines. For each line row from ReportData it draws a grey
 * line strip, then one row per threaded piece, moving a Y cursor down the page. The constructor
 * drives the layout: printLine and printPiece draw onto the page field while the constructor
 * advances the cursor. estimatePieceHeight predicts a row's height so that a new page, with
 * footer, header and the line strip again, starts before content would drop below y = 50. A piece
 * whose gid matches the previous piece's tp_gid prints only its fitting columns.
 */
using System;
using System.Data;

using ZenbeRel;
using BelsaVia;
using PDFCommon;

using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using System.Drawing;

namespace PDFShopRpt
{
    [Serializable()]
    public class ThreadedPipeLines : PdfLayoutPage
    {
        /// <summary>
        /// Page that printLine and printPiece draw onto; the constructor replaces it at every page
        /// break, so those methods always target the newest page.
        /// </summary>
        readonly Atalasoft.PdfDoc.Generating.PdfGeneratedPage page;

        /// <summary>
        /// With no line rows it returns before init, so no page is created and page stays unset.
        /// </summary>
        public ThreadedPipeLines(PdfDocumentLayout pdfDocumentLayout)
        {
            // Holds the previous piece's tp_gid and is never reset between line rows, so the first
            // piece of a line is compared with the last piece of the line before.
            Guid threadedPieceParentGuid = System.Guid.Empty;
            DataRowCollection pipeLines = ReportData.readThreadLines().Rows;
            if (pipeLines.Count == 0)
                return;

            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            double currentY = pageHeight - pageHeader(page, "Threaded Line");
            bool includePipeSeparator = false;
            // For each line row, the Y cursor falls 18 for the line strip and then by whatever
            // each printed piece consumes.
            foreach (DataRow rw in pipeLines)
            {
                DataRowCollection pipePieces = ReportData.readThreadPieces(rw["gid"].ToString(), rw["pipe_type_gid"].ToString()).Rows;
                string pipeName = pipePieces.Count > 0 ? pipePieces[0]["pipe_name"].ToString() : "";
                double leadPieceHeight = pipePieces.Count > 0 ? estimatePieceHeight(pipePieces[0]) : 0;
                // Only when something is already on the page is a break taken before the strip, so
                // the strip is never left alone at a page bottom. For example, with currentY 90
                // and a 36-high lead piece, 90 - 18 - 36 = 36 < 50, so a new page starts.
                if (includePipeSeparator && currentY - 18 - leadPieceHeight < 50)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, "Threaded Line");
                    includePipeSeparator = false;
                }
                // printLine's return value is ignored; the fixed 18 below keeps the spacing. From
                // currentY 700 the strip text sits at 677 and the cursor moves to 682.
                printLine(rw, pipeName, currentY);
                currentY -= 18;
                includePipeSeparator = true;

                bool prevRowAlternate = false;
                for (int i = 0; i < pipePieces.Count; i++)
                {
                    DataRow threadPiece = pipePieces[i];

                    double pieceHeight = estimatePieceHeight(threadPiece);
                    // On a mid-line page break, the line strip is printed again so the pieces on
                    // the new page keep their heading, and shading restarts unshaded.
                    if (currentY - pieceHeight < 50)
                    {
                        pageFooter(page);
                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                        currentY = pageHeight - pageHeader(page, "Threaded Line");

                        printLine(rw, pipeName, currentY);
                        currentY -= 18;

                        prevRowAlternate = false;
                        includePipeSeparator = true;
                    }
                    double YPos = currentY;
                    bool includeSeparatorLine = shouldDrawPipeSeparator(pipePieces, i, "tp_gid");
                    currentY = printPiece(threadPiece, currentY, threadedPieceParentGuid, prevRowAlternate, includeSeparatorLine);
                    // printPiece returns the cursor unchanged for a skipped row, so shading flips
                    // only for rows that were drawn.
                    if (currentY < YPos)
                        prevRowAlternate = !prevRowAlternate;
                    // Guid.Parse throws if tp_gid is not a GUID string.
                    threadedPieceParentGuid = Guid.Parse(threadPiece["tp_gid"].ToString());
                }
                // Adds a 1-point gap before the next line strip.
                currentY -= 1;
            }

            pageFooter(page);
        }

        /// <summary>
        /// Draws at currentY - 23, a grey bar 14 high from 2 below the text baseline, then the line
        /// name in bold, Qty 125 to the right and the pipe name 70 further.
        /// </summary>
        double printLine(DataRow pipe, string pipeName, double currentY)
        {
            double lineHgt = 23;
            currentY -= lineHgt;
            PdfTextLine shape;
            double horPos = LeftMargin;

            var background = new PdfRectangle(new PdfBounds(horPos, currentY - 2, pageWidth, lineHgt - 9), colorGrey);
            page.DrawingList.Add(background);

            shape = new PdfTextLine(docLayout.FontBold, 12, "  " + pipe["line_name"].ToString(), new PdfPoint(horPos, currentY)) { FillColor = PdfColorFactory.FromColor(Color.Black) };
            page.DrawingList.Add(shape);

            horPos += 125;
            shape = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Qty:") + pipe["qty"].ToString(), new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            horPos += 70;
            shape = new PdfTextLine(docLayout.FontNormal, 12, pipeName, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            return lineHgt - 5;
        }

        /// <summary>
        /// Draws one piece row 18 below currentY and returns the new cursor, 18 lower or 36 lower
        /// when notes add a second row. It returns currentY unchanged for a repeated piece with no
        /// fitting.
        /// </summary>
        double printPiece(DataRow pr, double currentY, Guid last_piece_id, bool useAlternateRow, bool drawPipeSeparator)
        {
            double lineHgt = 18;
            string length = "0-0";
            String fitter, side;
            String Qty, PipeID, NominalDiameter, endPipe, fitting_type, fitting, info, pipeLength, color, notes;
            fitting_type = "";
            // make_on is matched case-insensitively: "yes" gives MO and "bh" gives BH; fit_type
            // "normal" shows that code in the side column.
            if (pr["make_on"].ToString().ToLower() == "yes")
                fitting_type = "MO";
            else if (pr["make_on"].ToString().ToLower() == "bh")
                fitting_type = "BH";

            if (pr["fit_type"].ToString() == "normal")
                side = fitting_type;
            else if (pr["fit_type"].ToString() == "second")
                side = "End";
            else if (pr["fit_type"].ToString() == "start")
                side = "Start";
            else
                side = "";

            fitter = pr["fitting"].ToString();
            // A row repeating the previous piece's id shows only side and fitting data, with the
            // piece columns blanked, or nothing at all if it has no fitting.
            if (last_piece_id == Guid.Parse(pr["gid"].ToString()))
            {
                if (fitter.Trim().Length == 0)
                    return currentY;

                Qty = "";
                PipeID = "";
                NominalDiameter = "";
                length = "";
                endPipe = "";
                pipeLength = "";
                color = "";
                notes = "";
            }
            else
            {
                Qty = pr["qty"].ToString();
                PipeID = pr["line_name"]?.ToString() + "." + pr["piece_id"].ToString();
                NominalDiameter = pr["diameter_str"].ToString();
                endPipe = pr["end_prep"].ToString();
                pipeLength = pr["pipe_name"].ToString();
                color = pr["color_name"].ToString();
                notes = pr["notes"].ToString();
                if (color == "None")
                    color = "";
                if (fitter.Trim().Length == 0)
                    fitter = "-";

                // If the cast or conversion throws, such as for a DBNull or non-double length, the
                // "0-0" default is printed.
                try { length = vListReports.reports.common.convert.DoubleToFeetString((double)pr["length"]); }
                catch { }
            }
            currentY -= lineHgt;
            PdfTextLine shape;
            // Columns start at twice the left margin with cumulative offsets 25, 55, 45, 50, 40
            // and 120, while color and end prep are placed from the right edge.
            double horPos = LeftMargin + LeftMargin;

            if (useAlternateRow)
            {
                addAlternateRowBackground(page, useAlternateRow, horPos, currentY - 2, pageWidth - LeftMargin, lineHgt - 7);
            }
            shape = new PdfTextLine(docLayout.FontNormal, 12, Qty.ToString(), new PdfPoint(horPos, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(shape);

            horPos += 25;
            shape = new PdfTextLine(docLayout.FontNormal, 12, PipeID, new PdfPoint(horPos, currentY)) { FillColor = colorBlack };
            page.DrawingList.Add(shape);

            horPos += 55;
            shape = new PdfTextLine(docLayout.FontNormal, 12, NominalDiameter, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            horPos += 45;
            shape = new PdfTextLine(docLayout.FontNormal, 12, length, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            horPos += 50;
            shape = new PdfTextLine(docLayout.FontNormal, 12, side, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            horPos += 40;
            string fit_type = "";
            string fit_sizes = "";
            try
            {
                fit_type = pr["fitting"].ToString();
                fit_sizes = pr["fitting_sizes"].ToString();
            }
            catch
            {
            }
            shape = new PdfTextLine(docLayout.FontNormal, 12, fit_type, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            horPos += 120;
            shape = new PdfTextLine(docLayout.FontNormal, 12, fit_sizes, new PdfPoint(horPos, currentY));
            page.DrawingList.Add(shape);

            shape = new PdfTextLine(docLayout.FontBold, 12, color, new PdfPoint(pageWidth - 50, currentY));
            page.DrawingList.Add(shape);

            shape = new PdfTextLine(docLayout.FontNormal, 12, endPipe, new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(shape);

            double currentYForPipeSeparator = currentY - 6;
            // Notes take a second 18-high row in a red text box marked "<<", and the separator
            // moves below it. From currentY 682 the separator sits at 654 instead of 676.
            if (notes != "")
            {
                currentY -= lineHgt;
                {
                    var cell = new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, lineHgt + 7), docLayout.FontNormal, 12, notes) { FillColor = colorRed };
                    page.DrawingList.Add(cell);

                    shape = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY));
                    page.DrawingList.Add(shape);
                    currentYForPipeSeparator = currentY - 10;
                }
            }

            if (drawPipeSeparator)
                addPipeSeparator(page, drawPipeSeparator, currentYForPipeSeparator);

            return currentY;
        }

        /// <summary>
        /// Predicts the height printPiece will use, for page-break checks made before drawing. A
        /// non-null gid and fitting with blank fitting text returns 18 even when notes exist;
        /// otherwise non-empty notes return 36, and anything else returns 18.
        /// </summary>
        double estimatePieceHeight(DataRow pr)
        {
            double lineHgt = 18;
            if (pr["gid"] != System.DBNull.Value && pr["fitting"] != System.DBNull.Value)
            {
                if (pr["fitting"].ToString().Trim().Length == 0)
                    return lineHgt;
            }

            if (pr["notes"] != System.DBNull.Value)
            {
                if (pr["notes"].ToString() != "")
                    return (2 * lineHgt);
            }

            return lineHgt;
        }

    }
}
