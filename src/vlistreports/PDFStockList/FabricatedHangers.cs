/*
 * Draws the fabricated-hanger section of the stock list: for every hanger row it prints a grey
 * title bar, the hanger image on the left, a shaded table of its parts to the right of the image,
 * and a red note line. The note joins the hanger's notes with those of its parts. Parts are
 * grouped by hanger gid once, up front, and looked up per hanger. The constructor owns the
 * vertical cursor and the page breaks. printLine and writeOutlets draw onto whatever page the page
 * field holds at the time.
 */
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using System;
using System.Data;
using System.Drawing;
using vListReports.reports.common;
using ZenbeRel;

namespace PDFStockList
{
    [Serializable]
    public class FabricatedHangers : PdfLayoutPage
    {
        /// <summary>
        /// Reassigned at every page break inside the constructor, so writeOutlets and printLine,
        /// which read this field, draw onto the new page after a break.
        /// </summary>
        readonly PdfGeneratedPage page;

        public FabricatedHangers(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            // produce report

            DataTable dt = ReportData.readHangers2(true,color_code);
            // Returning here skips init and page creation, so a colour with no hangers adds
            // nothing to the document.
            if (dt == null || dt.Rows.Count == 0)
                return;

            // Map from hanger gid to its part rows, built once so each hanger needs only a
            // TryGetValue lookup.
            var partsByLine = ReportData.getHangerPartsByLineGid(ReportData.readFabricatedHangerParts(color_code));

            init(pdfDocumentLayout);

            // print header records
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string title = "Fabricated Hangers";
            // The "None" colour code leaves the title without a colour suffix.
            if (color_code != "None")
                title = title + "  [ Color: " + color_code + " ]";

            // pageHeader returns the height it used, so the cursor starts just below the header,
            // measured down from the top of the page.
            double currentY = pageHeight - pageHeader(page, title);

            foreach (DataRow dr in dt.Rows)
            {
                string hanger_gid = dr["gid"].ToString();
                string fileName = dr["png"].ToString();

                // check parts list 
                System.Collections.Generic.List<DataRow> parts = null;
                // A hanger with no entry in the map leaves parts null and is treated as having
                // zero parts.
                partsByLine.TryGetValue(hanger_gid, out parts);

                int numOfParts = 0;
                if (parts != null)
                    numOfParts = parts.Count;

                // Breaks the page when the part rows, at about 16 units each, or the title bar,
                // 128-unit image and note would take the cursor below 100.
                if (Math.Min(currentY - 15 - (numOfParts * 16), currentY - 22 - 128 - 4 - 10) < 100)
                {
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    // The new page repeats the same title header, and the cursor restarts below
                    // it.
                    currentY = pageHeight - pageHeader(page, title);
                }

                printLine(dr, currentY);

                // load image, and get image size
                PdfUtils.SetHanger(pdfDocumentLayout.CurrentDocument, fileName);

                // printLine receives the cursor by value and draws its bar 23 below it, so the
                // constructor moves its own cursor down 22 here, to the image top.
                currentY -= 22;
                // draw the image
                var width = 128;
                double x1 = LeftMargin;
                // y1 is the cursor minus the 128-unit image size: a cursor of 500 gives y1 372,
                // and the image bounds start 4 lower, at 368.
                double y1 = currentY - width;

                page.DrawingList.Add(new PdfImageShape(fileName, new Atalasoft.PdfDoc.Geometry.PdfBounds(x1, y1 - 4, width, width)));

                // outlets
                double currentY2 = y1;
                // top is the table's upper reference for the outline rectangle drawn after the
                // rows.
                double top = currentY;
                currentY -= 22;
                // The parts table starts one left margin to the right of the 128-unit image.
                double x = LeftMargin + LeftMargin + width;

                double x2 = x + 250;
                PdfRectangle rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x-4, currentY - 2, x2, 12), colorGrey);
                page.DrawingList.Add(rect);

                // numOfParts also counts rows with an empty common_name, so a hanger whose parts
                // all lack a name gets the column headings but no rows.
                if (numOfParts == 0)
                {
                    var noDetails = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, res.Str("No details for hanger"), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { FillColor = colorBlack };
                    page.DrawingList.Add(noDetails);
                }
                else
                    writeOutlets(x, currentY, "Qty", "Part Name ", "Diameter", "Length");

                // Shading starts off and alternates, so the first, third and later odd rows are
                // plain and the others get a WhiteSmoke band.
                bool colorRow = false;
                string notes = dr["notes"].ToString();

                if (parts != null)
                {
                    foreach (DataRow row in parts)
                    {
                        // Nameless parts are skipped entirely: they get no row, do not toggle the
                        // shading and add no notes.
                        if (row["common_name"].ToString() == "")
                            continue;

                        currentY -= 12;
                        if (colorRow)
                            page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x-4, currentY, x2, 11), colorWhiteSmoke));
                        // qty is unboxed as long, so the column must hold an Int64 value, or the
                        // cast throws InvalidCastException.
                        writeOutlets(x, currentY, ((long)row["qty"]).ToString(), row["common_name"].ToString(), row["diameter_str"].ToString(), row["length_str"].ToString());
                        colorRow = !colorRow;
                        // Each part adds a space plus its note, so the string can end up as only
                        // spaces; the Trim test below keeps such a note from printing.
                        notes = notes + " " + row["notes"].ToString();
                    }
                }

                //   rectangle
                page.DrawingList.Add(new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x - 4, currentY - 2, x2, top - currentY - 10), colorBlack,0.5 ));

                // start next line
                currentY -= 8;

                // Example: with top 500 and three rows, the cursor is 434 after the gap, but the
                // image edge of 372 is lower, so the next block continues from 372 before the
                // 10-unit gap.
                if (currentY2 < currentY)
                    currentY = currentY2;

                currentY -=10;

                // print the note
                if (notes.Trim() != "")
                {
                    // The cursor is not moved after the note; the next hanger's title bar is drawn
                    // 23 below this line.
                    var note = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, notes, new Atalasoft.PdfDoc.Geometry.PdfPoint(x1 + LeftMargin, currentY)) { FillColor = colorRed };
                    page.DrawingList.Add(note);

                    var noteLe = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 12, "<<", new Atalasoft.PdfDoc.Geometry.PdfPoint(pageWidth + LeftMargin, currentY)) { FillColor = colorRed, Alignment = PdfTextAlignment.Center };
                    page.DrawingList.Add(noteLe);
                }

            }

            // print footer
            pageFooter(page);
        }

        /// <summary>
        /// Writes four cells on one baseline raised by 1, at x, x+25, x+225 and x+275: quantity,
        /// name, diameter and length. Only the first cell sets FillColor explicitly.
        /// </summary>
        private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4)
        {
            y = y + 1;

            var line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v1, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y)) { FillColor = colorBlack };
            page.DrawingList.Add(line);

            x += 25;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v2, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 200;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v3, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
            page.DrawingList.Add(line);

            x += 50;
            line = new Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine(docLayout.FontNormal, 11, v4, new Atalasoft.PdfDoc.Geometry.PdfPoint(x, y));
            page.DrawingList.Add(line);
        }

        /// <summary>
        /// Draws the hanger title bar 23 below currentY: a grey band across pageWidth, the bold
        /// line name, the quantity centred 128 right of the margin, the hanger name, and a
        /// Customized marker when user_modified, which must be a boxed Int64, is non-zero. Returns
        /// 18 without moving the caller's cursor.
        /// </summary>
        double printLine(DataRow hr, double currentY)
        {
            Atalasoft.PdfDoc.Generating.Shapes.PdfTextLine line;

            double lineHight = 23;
            currentY -= lineHight;

            double x = LeftMargin;

            PdfRectangle rect = new PdfRectangle(new Atalasoft.PdfDoc.Geometry.PdfBounds(x, currentY - 2, pageWidth, lineHight - 9),colorGrey);
            page.DrawingList.Add(rect);

            line = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"], new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { FillColor = PdfColorFactory.FromColor(Color.Black) };
            page.DrawingList.Add(line);



            x = x + 128 ;
            line = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"], new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY)) { Alignment = PdfTextAlignment.Center };
            page.DrawingList.Add(line);

            x = x + 50;
            line = new PdfTextLine(docLayout.FontBold, 12, hr["name"].ToString(), new Atalasoft.PdfDoc.Geometry.PdfPoint(x, currentY));
            page.DrawingList.Add(line);

            if ((long)hr["user_modified"] != 0)
            {
                line = new PdfTextLine(docLayout.FontBold, 12, res.Str("** Customized **"), new Atalasoft.PdfDoc.Geometry.PdfPoint(pageWidth - RightMargin - 75, currentY));
                page.DrawingList.Add(line);
            }

            return lineHight - 5;
        }
    }
}
