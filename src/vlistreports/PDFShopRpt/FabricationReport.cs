/*
 * Builds the optimization report pages. For welded and then threaded stock pipe, it lists each
 * stock length, the pieces cut from it and its scrap, with a total row for each
 * schedule-and-diameter group. The constructor does all the work: it sorts each fabrication list
 * so pipes of one schedule and diameter sit next to each other, then draws a heading per group, a
 * row per piece, a scrap row per stock pipe and a closing total per group. Each write helper draws
 * one row on the current page and returns the Y for the next row, so every call must be given the
 * Y the previous call returned. A line counter, not the Y position, decides when a new page
 * starts.
 */
using System;

using System.Linq;
using System.Data.SQLite;
using System.Data;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using ZenbeRel;

namespace PDFShopRpt
{
    [Serializable]
    public class FabricationReport : PdfLayoutPage
    {
        /// <summary>
        /// Page that every write helper draws on. The constructor replaces it each time a new page
        /// starts, so the helpers always draw on the latest page.
        /// </summary>
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Font size for all rows. It is also part of each row's vertical step, since the helpers
        /// return Y minus this size minus 2.
        /// </summary>
        private double SectionTextSize { get; set; } = 12;

        /// <summary>
        /// Running sums for the current schedule-and-diameter group, each divided by 12: stock
        /// length, length of cut pieces and scrap. writeTotal prints them, and they are reset to
        /// zero when the group changes.
        /// </summary>
        private readonly double totalScrap;
        private readonly double totalLength;
        private readonly double totalLengthUsed;
        /// <summary>
        /// Key of the group being written. An empty schedule means no group is open yet, so no
        /// total is written before the first group.
        /// </summary>
        private readonly string last_pipe_type;
        private readonly double last_diameter;
        private readonly double pieceScrap;
        /// <summary>
        /// piece_no runs through the whole welded or threaded section, while pipe_piece_no restarts
        /// at 1 for each stock pipe.
        /// </summary>
        private readonly int piece_no;
        private readonly int pipe_piece_no;
        /// <summary>
        /// Row budget per page, checked against the constructor's counter t rather than against Y.
        /// Once t reaches this value, the next row goes on a new page.
        /// </summary>
        private readonly int lines_per_page = 50;

        public FabricationReport(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // Line counter for the current page. A group heading adds 2, a piece 1, a scrap row 2
            // and a total 2.
            int t = 1;
            // The nested ifs return only when both the welded and threaded lists are null or
            // empty. In that case init is never called and no page is created.
            if (vListReports.optimizer.Welded.weldedFabricationList == null || vListReports.optimizer.Welded.weldedFabricationList.Count == 0)
                if (vListReports.optimizer.Threaded.threadedFabricationList == null || vListReports.optimizer.Threaded.threadedFabricationList.Count == 0)
                    return;

            string heading = "Optimization Report";
            // The literal "None" means no colour filter: every stock pipe is listed and the
            // heading carries no colour tag.
            if (color_code != "None")  
                heading = heading + "  [ Color: " + color_code + " ]";

            init(pdfDocumentLayout);
            // The first page is created before any section runs. Both sections then share it and
            // the counter t.
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            // The height returned by pageHeader is taken off pageHeight to give the first row's Y.
            double currentY = pageHeight - pageHeader(page, heading);
            currentY -= 10;


            // Weld
            if (vListReports.optimizer.projOptimizer.doWelded == 1)
                if (vListReports.optimizer.Welded.weldedFabricationList != null)
                    if (vListReports.optimizer.Welded.weldedFabricationList.Count() > 0)
                    {
                        // Resets all group state for the welded section. The threaded section
                        // repeats this reset so its totals and numbering start fresh.
                        totalScrap = 0;
                        totalLength = 0;
                        totalLengthUsed = 0;
                        last_pipe_type = "";
                        last_diameter = 0;
                        piece_no = 1;
                        // Sorting by schedule and then by descending diameter places every stock
                        // pipe of one group together. The change check below relies on this to
                        // write a single heading and a single total per group.
                        foreach (vListReports.optimizer.Welded.WeldedFabOptimizedStockPipe s in vListReports.optimizer.Welded.weldedFabricationList.OrderBy(p => p.stock_pipe_sched).ThenByDescending(p => p.stock_diameter_dbl))
                        {
                            // Stock pipes of any other colour are skipped entirely and add nothing
                            // to the totals, the numbering or t.
                            if (color_code == "None" || color_code == s.colorCode)
                            {
                                // A change of schedule or diameter closes the previous group. When
                                // last_pipe_type is empty there is no previous group, so no total
                                // is written.
                                if (last_pipe_type != s.stock_pipe_sched || last_diameter != s.stock_diameter_dbl)
                                {
                                    if (last_pipe_type != "")
                                    {
                                        currentY = writeTotal(currentY, last_diameter.ToString(), last_pipe_type, totalLength.ToString("#.##"),
                                                              totalLengthUsed.ToString("#.##"), totalScrap.ToString("#.##"));
                                        totalScrap = 0;
                                        totalLength = 0;
                                        totalLengthUsed = 0;
                                        // Clearing the key here makes the heading check further
                                        // down see a change, so the new group's heading is drawn.
                                        last_pipe_type = "";
                                        last_diameter = 0;
                                        pipe_piece_no = 1;
                                        // A total row counts as two lines of the page budget.
                                        t++; t++;
                                    }
                                }
                                // Page break: the footer closes the old page, and the new page
                                // repeats the current group's heading, flagged as continued,
                                // whether or not this stock pipe starts a new group.
                                if (t >= lines_per_page)
                                {
                                    t = 1;
                                    pageFooter(page);
                                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                                    currentY = pageHeight - pageHeader(page, heading + " (Continued)");
                                    currentY -= 8;
                                    // Pipe
                                    currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                         (s.stock_length / 12).ToString("#.##"), "Weld", true);
                                    t++;
                                }
                                else
                                {
                                    // Only the first stock pipe of a group gets a heading. Later
                                    // stock pipes of the same group continue under it, each adding
                                    // one line.
                                    if (last_pipe_type != s.stock_pipe_sched || last_diameter != s.stock_diameter_dbl)
                                    {
                                        // Pipe
                                        currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                             (s.stock_length / 12).ToString("#.##"), "Weld", false);
                                        pipe_piece_no = 1;
                                        t++;
                                    }
                                    t++;
                                }

                                // Pieces are listed longest first. The page check is repeated for
                                // each piece, so one stock pipe can spill onto the next page under
                                // a continued heading.
                                foreach (vListReports.optimizer.Welded.WRawPipe p in s.fabPipePieces.OrderByDescending(p => p.pipe_length_dbl))
                                {
                                    if (t >= lines_per_page)
                                    {
                                        t = 1;
                                        pageFooter(page);
                                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                                        currentY = pageHeight - pageHeader(page, heading + " (Continued)");
                                        currentY -= 8;
                                        // Pipe
                                        currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                             (s.stock_length / 12).ToString("#.##"), "Weld", true);
                                        t++;
                                    }

                                    // Both numbers are zero-padded to four digits, e.g. 7 becomes
                                    // 0007.
                                    currentY = writePiece(currentY, string.Format("{0:D4}", pipe_piece_no), string.Format("{0:D4}", piece_no),
                                                 p.section_id.Trim(), p.pipe_length_str.ToString(), p.color_code.Trim(),
                                                 p.end_prep.ToString().ToUpper());

                                    // Used length adds each piece's length divided by 12; e.g.
                                    // pieces of 120 and 60 add 10 and 5, so 15.
                                    totalLengthUsed = totalLengthUsed + (double)p.pipe_length_dbl / 12;

                                    piece_no++;
                                    pipe_piece_no++;
                                    t++;
                                }

                                // The group totals add this stock pipe's scrap and full stock
                                // length, both divided by 12; e.g. a 252 stock with 12 scrap adds
                                // 21 and 1.
                                totalScrap = totalScrap + s.scrap / 12;
                                totalLength = totalLength + s.stock_length / 12;

                                last_pipe_type = s.stock_pipe_sched;
                                last_diameter = s.stock_diameter_dbl;
                                pieceScrap = s.scrap / 12;
                                // The "#.##" format turns zero into an empty string and 0.5 into
                                // ".5", so zero scrap is written as the literal "0" instead.
                                if (pieceScrap > 0)
                                {
                                    currentY = writeScrap(currentY, "Scrap:", pieceScrap.ToString("#.##"));
                                    t++;
                                    // Restarting here makes the next stock pipe's pieces begin
                                    // again at 0001, even inside the same group.
                                    pipe_piece_no = 1;
                                }
                                else
                                {
                                    currentY = writeScrap(currentY, "Scrap:", "0");
                                    t++;
                                    pipe_piece_no = 1;
                                }
                                // This extra count makes each scrap row take two lines of the page
                                // budget.
                                t++;
                            }
                        }
                        // pipe_piece_no stays 0 only if no welded stock pipe was written, so this
                        // closes the last welded group whenever any was shown.
                        if (pipe_piece_no > 0)
                        {
                            currentY = writeTotal(currentY, last_diameter.ToString(), last_pipe_type, totalLength.ToString("#.##"),
                                                          totalLengthUsed.ToString("#.##"), totalScrap.ToString("#.##"));
                            t++; t++;
                        }
                    }
            // Thread
            if (vListReports.optimizer.projOptimizer.doThreaded == 1)
                if (vListReports.optimizer.Threaded.threadedFabricationList != null)
                    if (vListReports.optimizer.Threaded.threadedFabricationList.Count() > 0)
                    {
                        // The threaded section repeats the welded logic using the threaded list
                        // and the "Thread" label. Totals and numbering restart, but t and currentY
                        // carry on, so the section continues on the same page.
                        totalScrap = 0;
                        totalLength = 0;
                        totalLengthUsed = 0;
                        last_pipe_type = "";
                        last_diameter = 0;
                        piece_no = 1;
                        foreach (vListReports.optimizer.Threaded.ThreadedFabOptimizedStockPipe s in  vListReports.optimizer.Threaded.threadedFabricationList.OrderBy(p => p.stock_pipe_sched).ThenByDescending(p => p.stock_diameter_dbl))
                        {
                            if (color_code == "None" || color_code == s.colorCode)
                            {
                                if (last_pipe_type != s.stock_pipe_sched || last_diameter != s.stock_diameter_dbl)
                                {
                                    if (last_pipe_type != "")
                                    {
                                        currentY = writeTotal(currentY, last_diameter.ToString(), last_pipe_type, totalLength.ToString("#.##"),
                                                              totalLengthUsed.ToString("#.##"), totalScrap.ToString("#.##"));
                                        totalScrap = 0;
                                        totalLength = 0;
                                        totalLengthUsed = 0;
                                        last_pipe_type = "";
                                        last_diameter = 0;
                                        pipe_piece_no = 1;
                                        t++; t++;
                                    }
                                }
                                if (t >= lines_per_page)
                                {
                                    t = 1;
                                    pageFooter(page);
                                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                                    currentY = pageHeight - pageHeader(page, heading + " (Continued)");
                                    currentY -= 8;
                                    // Pipe
                                    currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                        (s.stock_length / 12).ToString("#.##"), "Thread", true);
                                    t++;
                                }
                                else
                                {
                                    if (last_pipe_type != s.stock_pipe_sched || last_diameter != s.stock_diameter_dbl)
                                    {
                                        // Pipe
                                        currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                            (s.stock_length / 12).ToString("#.##"), "Thread", false);
                                        pipe_piece_no = 1;
                                        t++;
                                    }
                                    t++;
                                }

                                foreach (vListReports.optimizer.Threaded.TRawPipe p in s.fabPipePieces.OrderByDescending(p => p.pipe_length_dbl))
                                {
                                    if (t >= lines_per_page)
                                    {
                                        t = 1;
                                        pageFooter(page);
                                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                                        currentY = pageHeight - pageHeader(page, heading + " (Continued)");
                                        currentY -= 8;
                                        // Pipe
                                        currentY = writePipe(currentY, s.stock_diameter_dbl.ToString(), s.stock_pipe_sched,
                                                            (s.stock_length / 12).ToString("#.##"), "Thread", true);
                                        t++;
                                    }

                                    currentY = writePiece(currentY, string.Format("{0:D4}", pipe_piece_no), string.Format("{0:D4}", piece_no),
                                                 p.section_id.Trim(), p.pipe_length_str.ToString(), p.color_code.Trim(),
                                                 p.end_prep.ToString().ToUpper());

                                    totalLengthUsed = totalLengthUsed + (double)p.pipe_length_dbl / 12;

                                    piece_no++;
                                    pipe_piece_no++;
                                    t++;
                                }

                                totalScrap = totalScrap + s.scrap / 12;
                                totalLength = totalLength + s.stock_length / 12;

                                last_pipe_type = s.stock_pipe_sched;
                                last_diameter = s.stock_diameter_dbl;
                                pieceScrap = s.scrap / 12;
                                if (pieceScrap > 0)
                                {
                                    currentY = writeScrap(currentY, "Scrap:", pieceScrap.ToString("#.##"));
                                    t++;
                                    pipe_piece_no = 1;
                                }
                                else
                                {
                                    currentY = writeScrap(currentY, "Scrap:", "0");
                                    t++;
                                    pipe_piece_no = 1;
                                }
                                t++;
                            }
                        }
                        // Closes the last threaded group only if one was written, since
                        // last_pipe_type stays empty when no threaded stock pipe matched the
                        // colour.
                        if (last_pipe_type != "")
                        {
                            currentY = writeTotal(currentY, last_diameter.ToString(), last_pipe_type, totalLength.ToString("#.##"),
                                                  totalLengthUsed.ToString("#.##"), totalScrap.ToString("#.##"));
                            t++; t++;
                        }
                    }

            // Footer for the final page. Every earlier page already got its footer just before its
            // replacement was created.
            pageFooter(page);
            return;
        }

        /// <summary>
        /// Draws one piece row in six columns, starting 60 points right of the left margin at
        /// offsets 0, 40, 100, 180, 240 and 300, and underlines it with a grey rule. The rule
        /// lowers Y by 4 and the return lowers it by a further 14 at size 12, so 18 in all.
        /// </summary>
        private double writePiece(double currentY, string s1, string s2, string s3, string s4, string s5, string s6)
        {
            double pos = LeftMargin + 10 + 50;
            s3 = "[" + s3 + "]";

            // Piece
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos += 40;
            // Section
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos += 60;
            // Section Id
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s3, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos += 80;
            // Length
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s4, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos += 60;
            // Color
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s5, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos += 60;
            // End
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s6, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));

            // The grey rule spans from the first column to pageWidth - 100.
            currentY = doGreyLine(LeftMargin + 10 + 50, currentY, pageWidth - 100, 0.1);

            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Draws a bold group heading: the s4 label and the diameter with a double-quote mark, the
        /// schedule 100 points right, the length with an apostrophe 150 points further, and, when
        /// isContinued, a "(Continued)" tag taken through res.Str 200 points beyond. A black rule
        /// follows, and Y moves down 4 + 14.
        /// </summary>
        private double writePipe(double currentY, string s1, string s2, string s3, string s4, bool isContinued = false)
        {
            double pos = LeftMargin + 10;

            // s4 is the section label ("Weld" or "Thread") passed in by the constructor.
            s1 = s4 + " Pipe: " + s1 + "\"";
            s3 = s3 + "'";
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 100;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s2, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 150;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s3, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            if (isContinued)
            {
                pos = pos + 200;
                page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, res.Str("(Continued)"), new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            }

            currentY = doBlackLine(LeftMargin + 10, currentY, pageWidth - 10, 0.1);

            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Draws a group total between two black rules. It first moves up 14 to draw the top rule
        /// without lowering Y, then steps back down 14 for the text, drops 6, draws the bottom rule
        /// (4 more) and returns 14 lower: 24 below the Y passed in.
        /// </summary>
        private double writeTotal(double currentY, string s1, string s2, string s3, string s4, string s5)
        {
            double pos = LeftMargin + 60;
            s1 = "Total: " + s1 + "\"";
            s3 = "Required: " + s3 + "'";
            s4 = "Used: " + s4 + "'";
            // Zero totals format as empty strings under "#.##", so an empty scrap is shown as 0.
            // The required and used values get no such replacement.
            if (s5 == null || s5 == "")
                s5 = "Scrap: 0'";
            else
                s5 = "Scrap: " + s5 + "'";

            // The preceding row already moved Y 14 below its own line, so going up 14 puts the top
            // rule near that row.
            currentY = currentY + 14;
            currentY = doBlackLineU(LeftMargin + 10, currentY, pageWidth - 10, 0.1);
            currentY = currentY - SectionTextSize - 2;

            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 60;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s2, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 135;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s3, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 85;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s4, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 85;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s5, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            currentY = currentY - 6;
            currentY = doBlackLine(LeftMargin + 10, currentY, pageWidth - 10, 0.1);

            return currentY - SectionTextSize - 2;
        }

        private double writeScrap(double currentY, string s1, string s2)
        {
            double pos = LeftMargin + 10 + 50;
            s2 = s2 + " FT";
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));
            pos = pos + 50;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(pos, currentY),
                                                colorBlack, colorBlack, 0.5));

            currentY = doGreyLine(LeftMargin + 10 + 50, currentY, pageWidth - 100, 0.1);

            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Draws a thin grey rectangle as a rule 4 points below Y and returns that lowered Y, so
        /// the caller steps down past the rule.
        /// </summary>
        private double doGreyLine(double X, double Y, double line_width, double line_height)
        {
            Y = Y - 4;
            PdfRectangle line = new PdfRectangle(new PdfBounds(X, Y, line_width, line_height), colorGrey, 0.25, colorGrey);
            page.DrawingList.Add(line);
            return Y;
        }

        /// <summary>
        /// Same as doGreyLine, but in black.
        /// </summary>
        private double doBlackLine(double X, double Y, double line_width, double line_height)
        {
            Y = Y - 4;
            PdfRectangle line = new PdfRectangle(new PdfBounds(X, Y, line_width, line_height), colorBlack, 0.25, colorBlack);
            page.DrawingList.Add(line);
            return Y;
        }

        /// <summary>
        /// Draws the black rule exactly at Y and returns Y unchanged, which lets writeTotal place a
        /// rule above its text.
        /// </summary>
        private double doBlackLineU(double X, double Y, double line_width, double line_height)
        {
            PdfRectangle line = new PdfRectangle(new PdfBounds(X, Y, line_width, line_height), colorBlack, 0.25, colorBlack);
            page.DrawingList.Add(line);
            return Y;
        }
    }
}
