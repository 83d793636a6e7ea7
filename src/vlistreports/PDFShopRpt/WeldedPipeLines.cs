/*
 * Builds a weld report in a generated PDF. For each pipe piece read for a colour code, it prints a
 * heading row and a data row, an optional to-scale drawing of the pipe, an outlet table, up to
 * three pairs of QR and Code 128 barcodes, and a weld total. The constructor drives everything by
 * passing one Y position, counted downward, through the print methods; each method moves Y and
 * returns it. A page break is taken before any piece whose estimated block would pass below 50
 * points. printOutlets fills the shared label fields and barcode_output_sets, which the
 * constructor then reads, so the labels must be emptied before each call.
 */
using System;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;

namespace PDFShopRpt
{
    /// <summary>
    /// The whole report is laid out when the object is constructed; the print methods only add
    /// shapes to the page that is current at that moment.
    /// </summary>
    [Serializable]
    public class WeldedPipeLines : PDFCommon.PdfLayoutPage
    {
        /// <summary>
        /// The page being drawn on. The constructor replaces it at each page break, and every print
        /// method adds its shapes to whichever page it holds at the time.
        /// </summary>
        private readonly Atalasoft.PdfDoc.Generating.PdfGeneratedPage page;
        /// <summary>
        /// Start of the text encoded in each QR code. The piece's GUID, its robot pipe code and the
        /// robot label set are appended to it.
        /// </summary>
        public string robot_url;

        /// <summary>
        /// Nap barcode text for the first, second and third set of up to five fittings each.
        /// printOutlets appends to these, and the constructor pads and prints them.
        /// </summary>
        public string nap_outlet_bar_code_label_1;
        public string nap_outlet_bar_code_label_2;
        public string nap_outlet_bar_code_label_3;

        /// <summary>
        /// Robot codes collected set by set alongside the nap labels. Each set is written into the
        /// QR text after the robot pipe code.
        /// </summary>
        public string robot_outlet_bar_code_label_1;
        public string robot_outlet_bar_code_label_2;
        public string robot_outlet_bar_code_label_3;

        /// <summary>
        /// A fresh 32-hex-digit GUID is made for each piece, so each piece gets its own QR text.
        /// </summary>
        public string pipe_qr_code;

        /// <summary>
        /// Number of barcode passes the constructor runs for the current piece. printOutlets resets
        /// it to 1 and adds one for each fitting placed in the second or third set.
        /// </summary>
        public int barcode_output_sets = 1;

        /// <summary>
        /// showImages is passed through to printOutlets and decides whether the scaled pipe diagram
        /// is drawn above each outlet table.
        /// </summary>
        public WeldedPipeLines(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code, bool showImages = false)
        {
            // Pipe pieces for the colour code. With no rows the constructor returns before init,
            // so no page is created and page is never assigned.
            System.Data.DataRowCollection rows = PDFCommon.ReportData.readWeldPipes(color_code, false, false).Rows;
            string robot_pipe_code = "0000000000";
            nap_outlet_bar_code_label_1 = string.Empty;
            nap_outlet_bar_code_label_2 = string.Empty;
            nap_outlet_bar_code_label_3 = string.Empty;
            robot_outlet_bar_code_label_1 = string.Empty;
            robot_outlet_bar_code_label_2 = string.Empty;
            robot_outlet_bar_code_label_3 = string.Empty;
            robot_url = "https://shop-app.example/qr/";

            if (rows.Count == 0)
                return;

            init(pdfDocumentLayout);
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string title = "Weld Report";

            // A colour code of exactly "None" leaves the title plain. Any other code is appended,
            // for example "Weld Report  [ Color: R ]".
            if (color_code != "None")
            {
                title += "  [ Color: " + color_code + " ]";
            }

            // Y counts down from the page height. The value pageHeader returns is subtracted so
            // that drawing starts below the header.
            double currentY = pageHeight - pageHeader(page, title);

            // change layout if not enough room for 1st piece
            string line = rows[0]["line_name"].ToString();
            // int.Parse throws if piece_id is not a whole number. The first piece's outlets are
            // read here and again inside the loop.
            int piece_id = int.Parse(rows[0]["piece_id"].ToString());
            long outlet_count = PDFCommon.ReportData.readWeldOutlets(line, piece_id).Rows.Count;
            // The estimate is a fixed 84 points plus 12 per outlet row. The diagram and the
            // barcode space are not part of it.
            double moveby = 84 + (outlet_count * 12); // headers plus rows

            if ((currentY - moveby) < 50)
            {
                pageFooter(page);
                page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                currentY = pageHeight - pageHeader(page, title + " (Continued)");
            }
            currentY -= 1;

            // loop thru each piece and put in the report
            foreach (System.Data.DataRow pr in rows)
            {
                // piece_length must be stored as a double. The unboxing cast throws
                // InvalidCastException for any other type, DBNull included.
                double totalPipeLen = (double)pr["piece_length"];

                line = pr["line_name"].ToString();
                piece_id = int.Parse(pr["piece_id"].ToString());
                robot_pipe_code = pr["robot_pipe_code"].ToString();
                // New guid is created for each qr_code reference number.
                pipe_qr_code = Guid.NewGuid().ToString("N");

                // Outlets are read per piece. They are needed both for the page-break estimate and
                // for printOutlets.
                System.Data.DataRowCollection outlets = PDFCommon.ReportData.readWeldOutlets(line, piece_id).Rows;

                outlet_count = outlets.Count;
                moveby = 84 + (outlet_count * 12); // headers plus rows

                // Start a new page when this piece's block (84 plus 12 per outlet) does not fit
                // above the 50 points kept for the footer.
                // For example, with currentY 300 and 5 outlets, moveby is 144, so 300 -
                // 144 = 156, which is not below 50, and no page break happens. With currentY 100
                // and the same data, 100 - 144 is below 50, so the
                // page breaks.
                if ((currentY - moveby) < 50)
                {
                    // change layout if not enough room for a single piece
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    currentY = pageHeight - pageHeader(page, title + " (Continued)");
                }

                currentY -= 2;

                // Print piece header line for column headings (Qty, Description, length, color, EP)
                currentY = printPieceHeader(currentY, pr);

                // Print piece data line
                currentY = printPiece(currentY, pr);

                // printOutlets only appends to these fields. Without clearing them here, the
                // previous piece's codes would be carried into this piece's barcodes.
                nap_outlet_bar_code_label_1 = string.Empty;
                nap_outlet_bar_code_label_2 = string.Empty;
                nap_outlet_bar_code_label_3 = string.Empty;
                robot_outlet_bar_code_label_1 = string.Empty;
                robot_outlet_bar_code_label_2 = string.Empty;
                robot_outlet_bar_code_label_3 = string.Empty;
                
                // Print outlets of the piece
                currentY = printOutlets(currentY, pr, outlets, totalPipeLen, showImages);

                // This makes room above the barcodes. 40 points are added back after the loop, so
                // when printCodes draws nothing the net movement is 15 points up.
                currentY -= 25;

                bool use_it = true;
                // barcode_output_sets is reset to 1 by printOutlets and grows by one for every
                // fitting that lands in the second or third group. It can therefore exceed 3.
                // Passes above 2 print nothing.
                for (int outputSet = 0; outputSet < barcode_output_sets; outputSet++)
                {
                    // print barcodes 
                    string nap_text = string.Empty;  
                    string robot_text = string.Empty;
                    // Each pass picks one set of labels and prints it only when both its nap text
                    // and its robot text are non-empty.
                    use_it = true;
                    if (outputSet == 0)
                    {
                        nap_text = nap_outlet_bar_code_label_1;
                        robot_text = robot_outlet_bar_code_label_1;
                        if (nap_text.Length > 0 && robot_text.Length > 0)
                            use_it = true;
                        else
                            use_it = false;
                    }
                    else if (outputSet == 1)
                    {
                        nap_text = nap_outlet_bar_code_label_2;
                        robot_text = robot_outlet_bar_code_label_2;
                        if (nap_text.Length > 0 && robot_text.Length > 0)
                            use_it = true;
                        else
                            use_it = false;
                    }
                    else if (outputSet == 2)
                    {
                        nap_text = nap_outlet_bar_code_label_3;
                        robot_text = robot_outlet_bar_code_label_3;
                        if (nap_text.Length > 0 && robot_text.Length > 0)
                            use_it = true;
                        else
                            use_it = false;
                    }
                    else
                        use_it = false;

                    // Only the nap text is padded. For example, "ABC" becomes "ABC" followed by 37
                    // '0' characters; text of 40 or more characters passes unchanged.
                    if (use_it == true)
                    {
                        // standard output field size is 40 characters
                        if (nap_text.Length < 40)
                            nap_text = nap_text.PadRight(40, '0');

                        // For example, robot pipe code "P1" and robot text "R5" give robot_url,
                        // then the GUID, then "#robot=P1R5&e=1".
                        string robot_label = robot_url + pipe_qr_code + "#robot=" + robot_pipe_code + robot_text + "&e=1";
                        currentY = printCodes(nap_text, robot_label, currentY);
                    }

                }  // end of 'for' on barcode_output_sets
                // Moves Y back up by 40 before the weld total line is printed.
                currentY += 40;
                // Print total of welds - outlet_count
                currentY = printWeldCount(currentY, pr);

            }    // end of foreach rows
            // Only the last page gets its footer here. Earlier pages get theirs at each page
            // break.
            pageFooter(page);
        }

        #region print_methods

        /// <summary>
        /// Draws the piece's data row below the headings from printPieceHeader and returns the new
        /// Y. It uses the same x positions (100, 150, 350, 470 and pageWidth - 10) so that each
        /// value sits under its heading.
        /// </summary>
        private double printPiece(double currentY, System.Data.DataRow pr)
        {
            double lineHeight = 16;
            currentY -= lineHeight;

            // The section id starts at twice the left margin, indented from the header's "Line"
            // label at LeftMargin.
            double prtX = LeftMargin + LeftMargin;

            // A WhiteSmoke band 11 points high sits behind the row, starting 2 points below Y.
            var shape1 = new PdfRectangle(
                new PdfBounds(prtX, currentY - 2, pageWidth - LeftMargin, 11),
                colorWhiteSmoke);
            page.DrawingList.Add(shape1);

            var line = new PdfTextLine(docLayout.FontNormal, 12, pr["section_id"].ToString() + "", new PdfPoint(prtX, currentY));
            line.FillColor = colorBlack;
            page.DrawingList.Add(line);

            prtX = 100;
            line = new PdfTextLine(docLayout.FontNormal, 12, pr["qty"].ToString(), new PdfPoint(prtX, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            prtX += 50;
            line = new PdfTextLine(docLayout.FontNormal, 12, pr["report_desc"].ToString(), new PdfPoint(prtX, currentY));
            page.DrawingList.Add(line);

            prtX += 200;
            line = new PdfTextLine(docLayout.FontNormal, 12, pr["piece_length_str"].ToString(), new PdfPoint(prtX, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            prtX += 120;
            line = new PdfTextLine(docLayout.FontNormal, 12, pr["color_code"].ToString(), new PdfPoint(prtX, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            prtX += 50;
            line = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(line);

            line = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(line);

            // Additional string for notes field 
            string note = pr["notes"].ToString();
            // A non-empty note adds a second 16-point line: a red text box across the page and a
            // "<<" marker at the right edge. A DBNull note becomes "" through ToString, so it
            // prints nothing.
            if (note != "")
            {
                currentY -= lineHeight;
                PdfTextBox txt = new PdfTextBox(new PdfBounds(LeftMargin + 20, currentY - 8, pageWidth - 20, 25),
                     docLayout.FontNormal, 12, note);
                txt.FillColor = colorRed;
                page.DrawingList.Add(txt);

                line = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth - 10, currentY));
                page.DrawingList.Add(line);
            }

            return currentY;
        }

        /// <summary>
        /// Draws a grey column-heading band 23 points below Y, 14 points high (23 − 9), and returns
        /// the new Y. The heading texts are looked up through ZenbeRel.res.Str.
        /// </summary>
        private double printPieceHeader(double currentY, System.Data.DataRow pr)
        {
            double lineHeight = 23;
            currentY -= lineHeight;

            double xStart = LeftMargin;
            var shape1 = new PdfRectangle(
                new PdfBounds(xStart, currentY - 2, pageWidth, lineHeight - 9),
                colorGrey);
            page.DrawingList.Add(shape1);

            var line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Line"), new PdfPoint(xStart, currentY));
            line.FillColor = colorBlack;
            page.DrawingList.Add(line);

            xStart = 100;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Qty"), new PdfPoint(xStart, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            xStart += 50;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Pipe Description"), new PdfPoint(xStart, currentY));
            page.DrawingList.Add(line);

            xStart += 200;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Length"), new PdfPoint(xStart, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            xStart += 120;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Color"), new PdfPoint(xStart, currentY));
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            xStart += 50;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("EP"), new PdfPoint(pageWidth - 10, currentY));
            page.DrawingList.Add(line);

            return currentY;
        }

        /// <summary>
        /// For one piece, draws an optional to-scale pipe diagram and then the outlet table. It
        /// also appends barcode texts of real fittings to the shared label fields. Returns Y 20
        /// points below the table.
        /// </summary>
        private double printOutlets(double currentY, System.Data.DataRow pr, System.Data.DataRowCollection pdo, double totalPipeLen, bool showImages = true)
        {
            double startX = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            // Points per unit of pipe length. For example, with pageWidth 612 and both margins 36,
            // startX is 144 and the span is 612 - 144 - 72 = 396; a 120-unit pipe then scales to
            // 3.3 points per unit. A zero length does not throw, because this is floating-point
            // division, but the scale becomes infinite.
            double unitlenInches = (pageWidth - startX - RightMargin - RightMargin) / totalPipeLen;

            double runtotal = 0;

            // Leaves runtotal at the last row's run_length, or 0 when there are no outlets. The
            // drawn pipe ends there, not at the largest run_length.
            foreach (System.Data.DataRow hr in pdo)
            {
                runtotal = (double)hr["run_length"];
            }

            currentY -= 30;

            if (showImages)
            {
                var path = new PdfPath(colorBlack, 4);
                path.MoveTo(new PdfPoint(startX, currentY));
                path.LineTo(new PdfPoint((runtotal * unitlenInches) + startX, currentY));
                page.DrawingList.Add(path);

                // Tick marks 10 points tall are collected into one path: one at the pipe start and
                // one per outlet. The path is added to the page after the loop.
                var lines = new PdfPath(colorBlack, 2);
                lines.MoveTo(new PdfPoint(startX, currentY + 5));
                lines.LineTo(new PdfPoint(startX, currentY - 5));

                double lastX = startX;
                double fittingNumber;
                double nearby = 0;

                foreach (System.Data.DataRow odr in pdo)
                {
                    double atX = ((double)odr["run_length"]) * unitlenInches;
                    atX += startX;
                    lines.MoveTo(new PdfPoint(atX, currentY + 5));
                    lines.LineTo(new PdfPoint(atX, currentY - 5));

                    fittingNumber = currentY - 15;
                    // A run label closer than 20 points to the previous tick drops 10 points lower
                    // to avoid overlap. For example, ticks at 200 and 215 stagger, but 200 and 230
                    // do not. nearby is never reset, so a single staggered label adds 10 points
                    // below the whole diagram.
                    if (lastX + 20 > atX)
                    {
                        nearby = 10;
                        fittingNumber -= 10;
                    }

                    var fit = new PdfTextLine(docLayout.FontNormal, 12, odr["run_length_str"].ToString() + "", new PdfPoint(atX, fittingNumber));
                    fit.FillColor = colorBlack;
                    fit.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(fit);

                    // The centre length is written above the pipe, at the midpoint between the
                    // previous tick and this one. For the first outlet the previous tick is
                    // startX.
                    double centerX = ((atX - lastX) / 2) + lastX;
                    fit = new PdfTextLine(docLayout.FontNormal, 12, odr["center_length_str"].ToString() + "", new PdfPoint(centerX, currentY + 6));
                    fit.FillColor = colorBlack;
                    fit.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(fit);

                    lastX = atX;
                }

                page.DrawingList.Add(lines);

                // add in small diagram for above and below the line
                string end_preps = pr["end_prep"].ToString();

                // end_prep holds two characters, one for each pipe end; a missing character is
                // drawn as empty.
                string startPrep = end_preps.Length > 0 ? end_preps.Substring(0, 1) : "";
                // The two end-prep letters are placed 12 points left of the pipe start and 5
                // points right of the last tick.
                string endPrep = end_preps.Length > 1 ? end_preps.Substring(1, 1) : "";
                var start_end = new PdfTextLine(docLayout.FontNormal, 12, startPrep, new PdfPoint(startX - 12, currentY - 4));
                page.DrawingList.Add(start_end);
                start_end = new PdfTextLine(docLayout.FontNormal, 12, endPrep, new PdfPoint(lastX + 5, currentY - 4));
                page.DrawingList.Add(start_end);

                currentY -= (30 + nearby);
            }   // end if (showImages)
            double headerHeight = 12; // height of header total
            double yy = currentY - headerHeight;     // beginning of row below header

            double xx = LeftMargin * 4;
            double x2 = xx + 450;
            // A grey band sits behind the two heading rows. x2 is passed as the band's width.
            var column = new PdfRectangle(
                new PdfBounds(xx - 4, currentY - 24, x2, 22),
                colorGrey);
            page.DrawingList.Add(column);

            // run length, cum_fit_area, fitting, fitting diameter, fitting position
            writeOutlets(xx, yy, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            yy -= 10;
            writeOutlets(xx, yy, "Length", "Length", "", "  Size ", "Position");
            yy -= 4;
            bool use_color = false;
            int item_count = 0;
            // Reset here because the constructor reads this value once printOutlets returns, to
            // decide how many barcode passes to run.
            barcode_output_sets = 1;
            foreach (System.Data.DataRow odr in pdo)
            {
                yy -= 12;

                // Rows are 12 points apart. Every second row, starting with the second, gets a
                // WhiteSmoke band.
                if (use_color)
                {
                    var shape2 = new PdfRectangle(
                        new PdfBounds(xx - 4, yy + 0, x2, 12),
                        colorWhiteSmoke);
                    page.DrawingList.Add(shape2);
                }

                string rpt_fit_Desc = odr["rpt_fit_desc"].ToString();
                // Any description containing "No Fitting" (case-sensitive) is shown as exactly
                // that text.
                if (rpt_fit_Desc.Contains("No Fitting"))
                {
                    rpt_fit_Desc = "No Fitting";
                }
                writeOutlets(xx, yy + 2, odr["run_length_str"].ToString(), odr["center_length_str"].ToString(),
                rpt_fit_Desc, odr["fitting_sizes_str"].ToString(), odr["fitting_pos_str"].ToString());
                use_color = !use_color;

                // collect barcode texts of the fittings, five per barcode set
                if ((rpt_fit_Desc.ToLower().Contains("no fitting") == false) && ((double)odr["run_length"] > 0))
                {
                    // item_count counts only rows that pass the test above. Counts 0–4 go to set
                    // 1, 5–9 to set 2 and 10–14 to set 3; later fittings are counted but added
                    // nowhere. For example, 7 fittings put five codes in set 1 and two in set 2,
                    // and leave barcode_output_sets at 3.
                    if (item_count <= 4)
                    {
                        nap_outlet_bar_code_label_1 += odr["nap_bar_code"].ToString();
                        robot_outlet_bar_code_label_1 += odr["robot_bar_code"].ToString();
                    }
                    else if (item_count <= 9)
                    {
                        nap_outlet_bar_code_label_2 += odr["nap_bar_code"].ToString();
                        robot_outlet_bar_code_label_2 += odr["robot_bar_code"].ToString();
                        barcode_output_sets += 1;
                    }
                    else if (item_count <= 14)
                    {
                        nap_outlet_bar_code_label_3 += odr["nap_bar_code"].ToString();
                        robot_outlet_bar_code_label_3 += odr["robot_bar_code"].ToString();
                        barcode_output_sets += 1;
                    }
                    item_count += 1;
                }
            }
            // A 0.5-point black outline around the table, with its height taken as the distance
            // from the starting Y down to the last row.
            page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(xx - 4, yy - 2, x2, currentY - yy),
                colorBlack, 0.5));
            return yy - 20;
        }
        
        /// <summary>
        /// Writes five cells of one table row at fixed offsets 0, 50, 100, 250 and 400 from x. For
        /// example, x = 144 places them at 144, 194, 244, 394 and 544. Heading and data rows both
        /// use it, so the columns align.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4, string v5)
        {
            var line = new PdfTextLine(docLayout.FontNormal, 12, v1, new PdfPoint(x, y));
            line.FillColor = colorBlack;
            page.DrawingList.Add(line);
            x += 50;

            line = new PdfTextLine(docLayout.FontNormal, 12, v2, new PdfPoint(x, y));
            page.DrawingList.Add(line);
            x += 50;

            line = new PdfTextLine(docLayout.FontNormal, 12, v3, new PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 150;

            line = new PdfTextLine(docLayout.FontNormal, 12, v4, new PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 150;

            line = new PdfTextLine(docLayout.FontNormal, 12, v5, new PdfPoint(x, y));
            page.DrawingList.Add(line);


        }

        /// <summary>
        /// Prints "Total Number of Welds: " followed by the piece row's outlet_count field,
        /// right-aligned at the page centre on a white band. Returns Y 23 points lower.
        /// </summary>
        private double printWeldCount(double currentY, System.Data.DataRow hr)
        {
            double lineHeight = 23;
            currentY -= lineHeight;

            double xStart = LeftMargin;
            var shape1 = new PdfRectangle(
                new PdfBounds(xStart, currentY - 2, pageWidth, lineHeight - 9),
                colorWhite);
            page.DrawingList.Add(shape1);

            var line = new PdfTextLine(docLayout.FontNormal, 12, ZenbeRel.res.Str("Total Number of Welds: ") + hr["outlet_count"].ToString(), new PdfPoint(pageWidth / 2, currentY));
            line.FillColor = colorBlack;
            line.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(line);

            return currentY;
        }

        /// <summary>
        /// Draws one QR code and one Code 128 barcode side by side, centred on the page, and
        /// returns Y lowered by the taller of the two (60). When none of the three machine flags in
        /// configCommon is set, nothing is drawn and Y is returned unchanged.
        /// </summary>
        private double printCodes(string barcode_value, string qr_value, double currentY)
        {
            // QR code on the left, Code 128 barcode on the right

            if (!configNameSpace.configCommon.isVFabProductionMachine && !configNameSpace.configCommon.isVFabDevMachine && !configNameSpace.configCommon.isZenvizoMachine)
            {
                return currentY;
            }

            int qrWidth = 60;
            int qrHeight = 60;
            int barcodeWidth = 320;
            int barcodeHeight = 34;

            int spacing = 60; 
            int gap     = 10;

            // Total width is 60 + 60 + 320 = 440. With pageWidth 612 and margins 36, GetCenteredX
            // gives 86, and the gap makes it 96; 96 + 440 = 536 stays inside 576, so no clamp
            // applies.
            double contentWidth = qrWidth + spacing + barcodeWidth;

            double startX = GetCenteredX(contentWidth);
            startX += gap;
            if ((startX + contentWidth) > (pageWidth - RightMargin))
            {
                startX = pageWidth - RightMargin - contentWidth;
            }

            // The right clamp runs first and the left clamp second. When the content is wider than
            // the printable width, it therefore starts at LeftMargin.
            if (startX < LeftMargin)
            {
                startX = LeftMargin;
            }

            double currentX = startX;
            double barcode_x = currentX + qrWidth + spacing;
            double barcode_y = currentY;

            // The QR code is placed 20 points below Y, and AddCode128Barcode lowers the barcode by
            // 10 points itself.
            AddQrCode(qr_value, currentX, barcode_y - 20, qrWidth, qrHeight);
            AddCode128Barcode(barcode_value, barcode_x, barcode_y, barcodeWidth, barcodeHeight);

            return currentY - Math.Max(qrHeight, barcodeHeight);
        }


        /// <summary>
        /// Draws a grey band with the line name, "Qty:" and quantity, and the pipe name. It returns
        /// the constant 18 (23 − 5), not an adjusted Y.
        /// </summary>
        private double printLine(double currentY, System.Data.DataRow hr)
        {
            double lineHeight = 23;
            currentY -= lineHeight;

            double xStart = LeftMargin;
            var shape1 = new PdfRectangle(
                new PdfBounds(xStart, currentY - 2, pageWidth, lineHeight - 9),
                colorGrey);
            page.DrawingList.Add(shape1);

            var line = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(xStart, currentY));
            line.FillColor = Atalasoft.PdfDoc.Generating.PdfColorFactory.FromColor(System.Drawing.Color.Black);
            page.DrawingList.Add(line);

            xStart += 75;
            line = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(xStart, currentY));
            page.DrawingList.Add(line);

            xStart += 50;
            line = new PdfTextLine(docLayout.FontBold, 12, hr["pipe_name"].ToString(), new PdfPoint(xStart, currentY));
            page.DrawingList.Add(line);

            return lineHeight - 5;
        }

        /// <summary>
        /// Draws only the outlet table, with the same columns and striping as printOutlets, but
        /// with no diagram and no barcode collection. Returns Y 10 points below the table.
        /// </summary>
        private double printOutletsNoImages(double currentY, System.Data.DataRow pr, System.Data.DataRowCollection pdo, double totalPipeLen)
        {
            double startX = LeftMargin + LeftMargin + LeftMargin + LeftMargin;
            double unitlenInches = (pageWidth - startX - RightMargin - RightMargin) / totalPipeLen;

            currentY -= 15;

            double headerHeight = 12;
            double yy = currentY - headerHeight;     // beginning of row below header

            double xx = LeftMargin * 4;
            double x2 = xx + 450;
            var column = new PdfRectangle(
                new PdfBounds(xx - 4, currentY - 24, x2, 22),
                colorGrey);
            page.DrawingList.Add(column);

            // run length, cum_fit_area, fitting, fitting diameter, fitting position
            writeOutlets(xx, yy, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
            yy -= 10;
            writeOutlets(xx, yy, "Length", "Length", "", "  Size ", "Position");
            yy -= 4;
            bool use_color = false;
            foreach (System.Data.DataRow odr in pdo)
            {
                yy -= 12;

                if (use_color)
                {
                    var shape2 = new PdfRectangle(
                        new PdfBounds(xx - 4, yy + 0, x2, 12),
                        colorWhiteSmoke);
                    page.DrawingList.Add(shape2);
                }

                string rpt_fit_Desc = odr["rpt_fit_desc"].ToString();
                if (rpt_fit_Desc.Contains("No Fitting"))
                {
                    rpt_fit_Desc = "No Fitting";
                }
                writeOutlets(xx, yy + 2, odr["run_length_str"].ToString(), odr["center_length_str"].ToString(),
                rpt_fit_Desc , odr["fitting_sizes_str"].ToString(), odr["fitting_pos_str"].ToString());
                use_color = !use_color;
            }
            page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(xx - 4, yy - 2, x2, currentY - yy),
                colorBlack, 0.5));
            return yy - 10;
        }

        /// <summary>
        /// Renders the value as a QR code into a white bitmap of the given size and places it on
        /// the page at x, y. A null or empty value draws nothing.
        /// </summary>
        private void AddQrCode(string value, double x, double y, int width, int height)
        {
            if (string.IsNullOrEmpty(value))
                return;

            using (var bmp = new System.Drawing.Bitmap(width, height))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var qrWriter = new AtalaSupportUtils.QRCodeBarcodeWriter())
            {
                g.Clear(System.Drawing.Color.White);

                // draw QR into image
                qrWriter.Render(value, g, new System.Drawing.Rectangle(0, 0, width, height));
                // A new GUID in each resource name keeps every image separate in the document's
                // image resources, even when two pieces encode the same text.
                string imgResName = "QrCode_" + Guid.NewGuid().ToString("N");

                // add image to PDF resources
                docLayout.CurrentDocument.Resources.Images.AddImage(imgResName, bmp);

                page.DrawingList.Add(
                     new PdfImageShape(imgResName,
                         new PdfBounds(x, y, width, height)));
            }
        }

        /// <summary>
        /// Renders the value as a Code 128 barcode, without a caption, into a white bitmap and
        /// places it 10 points below the y it is given. A null or empty value draws nothing.
        /// </summary>
        private void AddCode128Barcode(string value, double x, double y, int width, int height)
        {
            if (string.IsNullOrEmpty(value))
                return;

            y -= 10;

            using (var bmp = new System.Drawing.Bitmap(width, height))
            using (var g = System.Drawing.Graphics.FromImage(bmp))
            using (var writer = new Atalasoft.Barcoding.Writing.BarcodeWriter())
            {
                g.Clear(System.Drawing.Color.White);
                // No smoothing, nearest-neighbour interpolation and half-pixel offset keep the bar
                // edges hard, so the bars are not drawn with blended grey edges.
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.None;
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                g.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;


                writer.Style = Atalasoft.Barcoding.Writing.BarcodeStyle.Code128;
                writer.ModuleRatio = 1f;
                // A module width of 1 makes the narrowest bar one pixel wide in the bitmap.
                writer.ModuleWidth = 1;
                writer.LayoutMode = Atalasoft.Barcoding.Writing.LayoutMode.Normal;
                writer.DisplayCaption = false;

                // draw barcode into image
                writer.Render(value, g, new System.Drawing.Rectangle(0, 0, width, height));
                string imgResName = "Code128_" + Guid.NewGuid().ToString("N");

                // add image to PDF resources
                docLayout.CurrentDocument.Resources.Images.AddImage(imgResName, bmp);

                page.DrawingList.Add(
                     new PdfImageShape(imgResName, new PdfBounds(x, y, width, height)));
            }
        }
        /// <summary>
        /// Returns the x at which content of the given width is centred between the margins. For
        /// example, pageWidth 612, margins 36 and width 440 give printable 540, free space 100, and
        /// x = 36 + 50 = 86. Content wider than the printable width gives an x left of LeftMargin.
        /// </summary>
        private double GetCenteredX(double contentWidth)
        {
            double printableWidth = pageWidth - LeftMargin - RightMargin;
            double freeSpace = printableWidth - contentWidth;

            double centeredX = LeftMargin + (freeSpace / 2d);

            return centeredX;
        }

        #endregion
    }
}
