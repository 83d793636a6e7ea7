/*
 * Renders the "Welded Lines" section of a PDF stock list, with one block per weld line from
 * ReportData. Each block is a grey line header, then one row per pipe piece, then a scaled pipe
 * sketch and an outlet table. The constructor drives the whole layout. It keeps a running currentY
 * that moves down the page, and each print method takes that value and returns the next free Y.
 * When a block would fall below a floor, the constructor draws the legend and footer, starts a new
 * page in the shared page field, and carries on there. The drawing helpers only add items to that
 * page's DrawingList.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using PDFCommon;

namespace PDFStockList
{
    /// <summary>
    /// Page renderer for welded lines; all of its drawing happens inside the constructor.
    /// </summary>
    [Serializable]
    public class WeldedPipeLines : PdfLayoutPage
    {
        /// <summary>
        /// The page being drawn on. It is replaced at every page break, and because it is readonly
        /// that can only happen in the constructor. Every print method draws to whichever page it
        /// holds at call time.
        /// </summary>
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Reads all weld lines and lays them out top-down, starting new pages when a line or piece
        /// would not fit.
        /// </summary>
        public WeldedPipeLines(PdfDocumentLayout pdfDocumentLayout)
        {
            DataRowCollection drWls = ReportData.readWeldLines().Rows;
            // With no weld lines, init is never called and no page is created, so the section is
            // left out of the document.
            if (drWls.Count == 0) return;
            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
            // Y grows upward, so the layout starts at the top edge minus whatever height
            // pageHeader reports it used.
            double currentY = pageHeight - pageHeader(page, "Welded Lines");
            foreach (DataRow hr in drWls)
            {
                DataRowCollection drWlps = ReportData.readWeldPieces(hr["gid"].ToString()).Rows;
                // Only the first piece's outlet count feeds the keep-together estimate for the
                // line header.
                var firstPieceOutlets = ReportData.readWeldOutlets((string)drWlps[0]["gid"]).Rows.Count;
                // Example: if the first piece has 3 outlets, needed = 108 + 36 = 144, and at
                // currentY = 200 this leaves 56, which is under 75, so a new page starts before
                // the header.
                var needed = 108 + firstPieceOutlets * 12;
                if (currentY - needed < 75)
                {
                    // Each page is closed with the legend 25 points below the last content, then
                    // the footer, before the next page is created.
                    currentY = printLegend(currentY - 25, LeftMargin);
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, "Welded Line");
                }
                // printLine's return value is ignored; the fixed 18 subtracted next equals what it
                // returns (23 - 5).
                printLine(currentY, hr);
                currentY -= 18;
                foreach (DataRow pr in drWlps)
                {
                    DataRowCollection drWlos = ReportData.readWeldOutlets(pr["gid"].ToString()).Rows;
                    var outletCount = drWlos.Count;
                    // Example: 2 outlets need 84 + 24 = 108 points, which matches printPiece's
                    // 16-point row plus the diagram and table heights consumed in printOutlets.
                    var reqSpace = 84 + outletCount * 12;
                    // A piece needs 84 points plus 12 per outlet row. If that does not fit above
                    // the 50-point floor, a new page starts and the line header is drawn again
                    // before the piece.
                    if (currentY - reqSpace < 50)
                    {
                        currentY = printLegend(currentY - 25, LeftMargin);
                        pageFooter(page);
                        page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                        currentY = pageHeight - pageHeader(page, "Welded Line");
                        printLine(currentY, hr);
                        currentY -= 18;
                    }
                    currentY = printPiece(currentY, pr);
                    // The piece's numeric length sets the horizontal scale of the pipe sketch.
                    currentY = printOutlets(currentY, pr, drWlos, (double)pr["length"]);
                }
                // Leaves a one-point gap between consecutive weld lines.
                currentY--;
            }
            // The last page gets its legend and footer here, since the loop only closes pages it
            // leaves.
            currentY = printLegend(currentY - 25, LeftMargin);
            pageFooter(page);
        }
        /// <summary>
        /// Draws a grey band with the bold line name and its quantity 140 points to the right,
        /// baseline 23 points below currentY.
        /// </summary>
        private double printLine(double currentY, DataRow hr)
        {
            double lineHgt = 23.0;
            currentY -= lineHgt;
            PdfTextLine ln;
            double x = LeftMargin;
            // The band starts 2 points under the text baseline and is 14 points tall, so it sits
            // behind the 12-point text.
            var rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth, lineHgt - 9), colorGrey);
            page.DrawingList.Add(rect);
            ln = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(x, currentY))
            {
                FillColor = PdfColorFactory.FromColor(Color.Black),
            };
            page.DrawingList.Add(ln);
            x += 140;
            ln = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);
            return lineHgt - 5;
        }
        /// <summary>
        /// Draws one piece row: a light band indented by two left margins, then id, pipe name,
        /// diameter, length, colour and end preparation at fixed x positions. It returns the
        /// baseline of the last row drawn.
        /// </summary>
        private double printPiece(double currentY, DataRow pr)
        {
            double lineHgt = 16.0;
            currentY -= lineHgt;
            PdfTextLine ln;
            double x = LeftMargin + LeftMargin;
            var rect = new PdfRectangle(new PdfBounds(x, currentY - 2, pageWidth - LeftMargin, 11), colorWhiteSmoke);
            page.DrawingList.Add(rect);
            ln = new PdfTextLine(docLayout.FontNormal, 12, ((long)pr["piece_id"]).ToString(), new PdfPoint(x, currentY))
            {
                FillColor = colorBlack,
            };
            page.DrawingList.Add(ln);
            // The pipe name column uses an absolute x of 40, not an offset from the margin;
            // diameter then lands at 215 and length at 265.
            x = 40;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["pipe_name"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);
            x += 175;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["diameter_str"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);
            x += 50;
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["length_str"].ToString(), new PdfPoint(x, currentY));
            page.DrawingList.Add(ln);
            ln = new PdfTextLine(docLayout.FontBold, 12, pr["color"].ToString(), new PdfPoint(pageWidth - 75, currentY));
            page.DrawingList.Add(ln);
            ln = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(ln);
            var notes = pr["notes"].ToString();
            // A non-empty note adds a second 16-point row, shown as a red text box with a "<<"
            // marker at the right edge.
            if (notes != "")
            {
                currentY -= lineHgt;
                PdfTextBox tb = new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, 25),
                    docLayout.FontNormal, 12, notes)
                {
                    FillColor = colorRed,
                };
                page.DrawingList.Add(tb);
                ln = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY));
                page.DrawingList.Add(ln);
            }
            return currentY;
        }
        /// <summary>
        /// Draws the scaled pipe sketch (skipped when the test option is set) and then the outlet
        /// table. The table has one row per outlet, and the method returns the Y below the table.
        /// </summary>
        private double printOutlets(double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen)
        {
            if (!vListReports.reports.common.Options.opt.isTest)
            {
                // The sketch starts four left margins in from the page edge.
                var pipe_sx = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
                // Points per length unit. Example: if LeftMargin and RightMargin are 10 and
                // pageWidth is 500, the sketch starts at 40 and spans 440 points, so a 220-long
                // pipe gets scale 2 and an outlet at run length 55 sits at x = 150.
                var scale = (pageWidth - pipe_sx - 2 * RightMargin) / totalPipeLen;
                double lastRunLength = 0;
                // Keeps the run length of the last row in query order, so the pipe bar ends at the
                // last outlet rather than at the full pipe length.
                foreach (DataRow or in pdo)
                {
                    lastRunLength = (double)or["run_length"];
                }
                currentY -= 30;
                // The pipe is an 8-point-wide black bar, so it covers 4 points above and below the
                // centre line.
                var ln = new PdfPath(colorBlack, 8);
                ln.MoveTo(new PdfPoint(pipe_sx, currentY));
                ln.LineTo(new PdfPoint(lastRunLength * scale + pipe_sx, currentY));
                page.DrawingList.Add(ln);
                // This path starts with the start tick and also collects every up and down tick
                // from the loop below. It is added to the page only after the loop.
                var pipeOutlet = new PdfPath(colorBlack, 2);
                pipeOutlet.MoveTo(new PdfPoint(pipe_sx, currentY + 5));
                pipeOutlet.LineTo(new PdfPoint(pipe_sx, currentY - 5));
                var pipeOutletEnd = new PdfPath(colorBlack, 2);
                pipeOutletEnd.MoveTo(new PdfPoint(lastRunLength * scale + pipe_sx, currentY + 5));
                pipeOutletEnd.LineTo(new PdfPoint(lastRunLength * scale + pipe_sx, currentY - 5));
                page.DrawingList.Add(pipeOutletEnd);
	            var positions = new List<Tuple<double, string>>();
                double last_outlet_x = pipe_sx;
                // Once set to 10, it stays at 10 for the rest of the piece and lowers the table by
                // that much.
                double extraHeightForSameRunLength = 0;
                foreach (DataRow or in pdo)
                {
                    double run_length_x = (double)or["run_length"] * scale;
                    run_length_x += pipe_sx;
                    var pos = or["fitting_pos"].ToString().ToLower();
                    if (pos == "up")
                    {
                        pipeOutlet.MoveTo(new PdfPoint(run_length_x, currentY + 4));
                        pipeOutlet.LineTo(new PdfPoint(run_length_x, currentY + 9));
                    }
                    else if (pos == "down")
                    {
                        pipeOutlet.MoveTo(new PdfPoint(run_length_x, currentY - 4));
                        pipeOutlet.LineTo(new PdfPoint(run_length_x, currentY - 9));
                    }
                    else if (pos == "left" || pos == "right")
                    {
                        // Left and right outlets are not drawn here; they are collected by x
                        // position for the symbol pass below.
                        positions.Add( new Tuple<double, string>(run_length_x, pos));                        
                    }
                    var y = currentY - 15;
                    // If this outlet is within 20 points of the previous one, its run-length label
                    // drops 10 points so the two labels do not overlap.
                    if (last_outlet_x + 20 > run_length_x)
                    {
                        extraHeightForSameRunLength = 10;
                        y -= 10;
                    }                    
                    var tx = new PdfTextLine(docLayout.FontNormal, 12, or["run_length_str"].ToString(), new PdfPoint(run_length_x, y-4))
                    {
                        FillColor = colorBlack,
                        Alignment = PdfTextAlignment.Center
                    };
                    page.DrawingList.Add(tx);
                    // The centre-length label sits above the pipe, midway between the previous
                    // outlet and this one. Example: previous at 40 and this at 150 put it at 95.
                    // The first outlet measures from the pipe start.
                    var center_x = (run_length_x - last_outlet_x)/2.0 + last_outlet_x;
                    tx = new PdfTextLine(docLayout.FontNormal, 12, or["center_length_str"].ToString(), new PdfPoint(center_x, currentY + 8))
                    {
                        Alignment = PdfTextAlignment.Center
                    };
                    page.DrawingList.Add(tx);
                    last_outlet_x = run_length_x;
                }
                page.DrawingList.Add(pipeOutlet);
                
                // Сгруппируем позиции по их положению (run_length)
                var groupedByPosition = new Dictionary<double, List<string>>();
                // Outlets are grouped by exact x value, so a left and a right outlet at the same
                // run length are drawn as one combined symbol.
                foreach (var posData in positions)
                {
                    double pos_x = posData.Item1;
                    string pos = posData.Item2;
                    
                    if (!groupedByPosition.ContainsKey(pos_x))
                    {
                        groupedByPosition[pos_x] = new List<string>();
                    }
                    groupedByPosition[pos_x].Add(pos);
                }
                
                // Теперь отрисуем каждую уникальную позицию
                foreach (var group in groupedByPosition)
                {
                    double r_l = group.Key;
                    List<string> posList = group.Value;
                    
                    double r = 2.5; // Радиус окружности
                    // This is the usual cubic Bezier factor for a quarter circle. With r = 2.5 the
                    // control points sit about 1.38 from the axis points.
                    double bezierKappa = 0.5522847498;
                    
                    // Константы для дуги (bezier curve с контрольными точками)
                    double controlOffset = r * bezierKappa;
                    
                    // Определяем есть ли в группе left и right
                    bool hasLeft = posList.Contains("left");
                    bool hasRight = posList.Contains("right");
                    
                    // Крестик рисуется, если есть left
                    if (hasLeft)
                    {
                        // The cross is 4.375 points to each side, slightly wider than the 4-point
                        // half-width of the bar, so it shows as a white X over the black pipe.
                        double crossSize = r * 1.75;
                        var cross = new PdfPath(colorWhite, 1);
                        cross.MoveTo(r_l - crossSize, currentY + crossSize);
                        cross.LineTo(r_l + crossSize, currentY - crossSize);
                        cross.MoveTo(r_l + crossSize, currentY + crossSize);
                        cross.LineTo(r_l - crossSize, currentY - crossSize);
                        page.DrawingList.Add(cross);
                    }
                    
                    // Определяем цвет окружности в зависимости от комбинации left/right
                    IPdfColor arcBorderColor;  // Цвет границы
                    IPdfColor arcFillColor;    // Цвет заливки
                    
                    // All three branches pick white for both border and fill.
                    if (hasLeft && hasRight)
                    {
                        arcBorderColor = PdfColorFactory.FromColor(Color.White);
                        arcFillColor = PdfColorFactory.FromColor(Color.White);
                    }
                    else if (hasLeft)
                    {
                        arcBorderColor = PdfColorFactory.FromColor(Color.White);
                        arcFillColor = PdfColorFactory.FromColor(Color.White);
                    }
                    else
                    {
                        arcBorderColor = PdfColorFactory.FromColor(Color.White);
                        arcFillColor = PdfColorFactory.FromColor(Color.White);
                    }
                    
                    // Нарисуем дугу (окружность) если есть right
                    if (hasRight)
                    {
                        var arc = new PdfPath(arcFillColor, 0.5, arcBorderColor);
                        arc.MoveTo(r_l + r, currentY); // Переместимся на правую точку
                        // Аппроксимируем окружность четырьмя bezier кривыми
                        arc.CurveTo(r_l + r, currentY + controlOffset, r_l + controlOffset, currentY + r, r_l, currentY + r);  // Первый квадрант
                        arc.CurveTo(r_l - controlOffset, currentY + r, r_l - r, currentY + controlOffset, r_l - r, currentY);  // Второй квадрант (слева)
                        arc.CurveTo(r_l - r, currentY - controlOffset, r_l - controlOffset, currentY - r, r_l, currentY - r);  // Третий квадрант
                        arc.CurveTo(r_l + controlOffset, currentY - r, r_l + r, currentY - controlOffset, r_l + r, currentY);  // Четвертый квадрант
                        arc.Close();
                        
                        page.DrawingList.Add(arc);
                    }
                }
                // The end-preparation letters sit at the pipe start and just after the last
                // outlet, which is also where the bar ends.
                var end_prep = pr["end_prep"].ToString();
                // The end preparation holds two characters. The first letter is shown left of the
                // pipe and the second right of the last outlet; a missing one is drawn as empty.
                var s1 = end_prep.Length > 0 ? end_prep.Substring(0,1) : "";
                var s2 = end_prep.Length > 1 ? end_prep.Substring(1,1) : "";
                var tlft = new PdfTextLine(docLayout.FontNormal, 12, s1, new PdfPoint(pipe_sx - 12, currentY - 4))
                {
                    FillColor = colorBlack,
                };
                page.DrawingList.Add(tlft);
                var trt = new PdfTextLine(docLayout.FontNormal, 12, s2, new PdfPoint(last_outlet_x + 5, currentY - 4))
                {
                    FillColor = colorBlack,
                };
                page.DrawingList.Add(trt);
                // Moves below the run-length labels, plus 10 more if any label was lowered.
                currentY -= 30 + extraHeightForSameRunLength;
            }
            // Table layout: h2 is the left edge, w the width, and h1 the text baseline moving
            // down. The grey box covers the two header rows.
            double h1 = currentY - 12;
            double h2 = LeftMargin * 4;
            double w = h2 + 450;
            var box = new PdfRectangle(new PdfBounds(h2 - 4, currentY - 24, w, 22), colorGrey);
            page.DrawingList.Add(box);
            writeOutlets(h2, h1, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            h1 -= 10;
            writeOutlets(h2, h1, "Length", "Length", "", "  Size ", "Position");
            h1 -= 4;
            bool isOdd = false;
            // Each outlet takes a 12-point row. Every second row (the 2nd, 4th and so on) gets a
            // light band.
            foreach (DataRow or in pdo)
            {
                h1 -= 12;
                if (isOdd) page.DrawingList.Add(new PdfRectangle(new PdfBounds(h2 - 4, h1, w, 12), colorWhiteSmoke));
                writeOutlets(h2, h1 + 2, or["run_length_str"].ToString(), or["center_length_str"].ToString(), or["fitting"].ToString(), or["fitting_sizes"].ToString(),
                    or["fitting_pos"].ToString());
                isOdd = !isOdd;
            }
            // The frame runs from 2 points below the last row up to currentY - 2, enclosing the
            // header and all rows.
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(h2 - 4, h1 - 2, w, currentY - h1), colorBlack, 0.5));
            // Example: with 3 outlets, h1 = currentY - 12 - 10 - 4 - 36 = currentY - 62, so the
            // method returns currentY - 72.
            return h1 - 10;
        }
        /// <summary>
        /// Draws a one-row legend at currentY: the label, then four samples 100 points apart. The
        /// samples are a tick for up/down, a bar with a white cross for left, a bar with a white
        /// circle for right, and a bar with both for back to back.
        /// </summary>
        private double printLegend(double currentY, double startX)
        {
            // Returns this unchanged; the constructor overwrites currentY right after, when it
            // starts a new page or finishes.
            var YY = currentY;
            var x = startX + 50;
            var ln = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Legend:"), new PdfPoint(x, YY)) { FillColor = colorBlack, };
            page.DrawingList.Add(ln);
            x = x + 10;
            var x2 = x + 30;
            // Samples are drawn 4 points above the text baseline so they line up with the middle
            // of the label text.
            var Y = YY + 4;
            // The first sample sits at startX + 110, and each later one is 100 further right; each
            // label starts 15 points after its sample.
            x += 50;
            x2 = x + 15;
                var pipeOutlet = new PdfPath(colorBlack, 2);
                pipeOutlet.MoveTo(new PdfPoint(x, Y + 5));
                pipeOutlet.LineTo(new PdfPoint(x, Y - 5));
                page.DrawingList.Add(pipeOutlet);

                ln = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Up/Down"), new PdfPoint(x2, YY)) { FillColor = colorBlack, };
                page.DrawingList.Add(ln);

            Y = YY + 4;
            x += 100;
            x2 = x + 15;
            double r = 2.5; // Радиус окружности
            
                // Константы для дуги (bezier curve с контрольными точками)
                double bezierKappa = 0.5522847498;
                double controlOffset = r * bezierKappa;
            
            var pipeOutletBeg = new PdfPath(colorBlack, 8);
            pipeOutletBeg.MoveTo(new PdfPoint(x-r-5, Y));
            pipeOutletBeg.LineTo(new PdfPoint(x+5+r, Y));
            page.DrawingList.Add(pipeOutletBeg);

            // Uses the same size as the sketch's cross, so the legend matches what appears on the
            // pipe.
            var crossSize = r * 1.75;
            var cross = new PdfPath(colorWhite, 1);
            cross.MoveTo(x - crossSize, Y + crossSize);
            cross.LineTo(x + crossSize, Y - crossSize);
            cross.MoveTo(x + crossSize, Y + crossSize);
            cross.LineTo(x - crossSize, Y - crossSize);
            page.DrawingList.Add(cross);

            ln = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Left"), new PdfPoint(x2, YY)) { FillColor = colorBlack, };
            page.DrawingList.Add(ln);

            Y = YY + 4;
            x += 100;
            x2 = x + 15;
            pipeOutletBeg = new PdfPath(colorBlack, 8);
            pipeOutletBeg.MoveTo(new PdfPoint(x - r - 5, Y));
            pipeOutletBeg.LineTo(new PdfPoint(x + 5 + r, Y));
            page.DrawingList.Add(pipeOutletBeg);
            
            var arcWht = new PdfPath(PdfColorFactory.FromColor(Color.White), 0.5, PdfColorFactory.FromColor(Color.White));
            arcWht.MoveTo(x + r, Y); // Переместимся на правую точку
            // Аппроксимируем окружность четырьмя bezier кривыми
            arcWht.CurveTo(x + r, Y + controlOffset, x + controlOffset, Y + r, x, Y + r);  // Первый квадрант
            arcWht.CurveTo(x - controlOffset, Y + r, x - r, Y + controlOffset, x - r, Y);  // Второй квадрант (слева)
            arcWht.CurveTo(x - r, Y - controlOffset, x - controlOffset, Y - r, x, Y - r);  // Третий квадрант
            arcWht.CurveTo(x + controlOffset, Y - r, x + r, Y - controlOffset, x + r, Y);  // Четвертый квадрант
            arcWht.Close();

            page.DrawingList.Add(arcWht);

            ln = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Right"), new PdfPoint(x2, YY)) { FillColor = colorBlack, };
            page.DrawingList.Add(ln);

            Y = YY + 4;
            x += 100;
            x2 = x + 15;
            
            pipeOutletBeg = new PdfPath(colorBlack, 8);
            pipeOutletBeg.MoveTo(new PdfPoint(x - r - 5, Y));
            pipeOutletBeg.LineTo(new PdfPoint(x + 5 + r, Y));
            page.DrawingList.Add(pipeOutletBeg);

            cross = new PdfPath(colorWhite, 1);
            cross.MoveTo(x - crossSize, Y + crossSize);
            cross.LineTo(x + crossSize, Y - crossSize);
            cross.MoveTo(x + crossSize, Y + crossSize);
            cross.LineTo(x - crossSize, Y - crossSize);
            page.DrawingList.Add(cross);

            var arcChk = new PdfPath(PdfColorFactory.FromColor(Color.White), 0.5, PdfColorFactory.FromColor(Color.White));
            arcChk.MoveTo(x + r, Y); // Переместимся на правую точку
            // Аппроксимируем окружность четырьмя bezier кривыми
            arcChk.CurveTo(x + r, Y + controlOffset, x + controlOffset, Y + r, x, Y + r);  // Первый квадрант
            arcChk.CurveTo(x - controlOffset, Y + r, x - r, Y + controlOffset, x - r, Y);  // Второй квадрант (слева)
            arcChk.CurveTo(x - r, Y - controlOffset, x - controlOffset, Y - r, x, Y - r);  // Третий квадрант
            arcChk.CurveTo(x + controlOffset, Y - r, x + r, Y - controlOffset, x + r, Y);  // Четвертый квадрант
            arcChk.Close();

            page.DrawingList.Add(arcChk);

            ln = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Back to Back"), new PdfPoint(x2, YY)) { FillColor = colorBlack, };
            page.DrawingList.Add(ln);

            return YY;
        }
        /// <summary>
        /// Writes one table row of five strings at column offsets 0, 50, 100, 250 and 400 from x.
        /// It is used for both header rows and data rows.
        /// </summary>
        private void writeOutlets(double x, double y, String v1, String v2, String v3, String v4, String v5)
        {
            var ln = new PdfTextLine(docLayout.FontNormal, 12, v1, new PdfPoint(x, y)) { FillColor = colorBlack, };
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
    }
}
