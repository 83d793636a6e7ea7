/*
 * Renders the fabricated-hanger section of a shop report as PDF pages, optionally filtered by
 * color code. The constructor reads the hanger rows and their parts, then lays out each hanger in
 * turn: a grey title band, a 128-point image, a parts table beside it, and any part notes in red.
 * It starts a new page whenever the estimated block height would pass the bottom limit. The helper
 * methods draw onto the shared page field, so they always target whichever page the constructor
 * has made current.
 */
using System;
using System.Collections.Generic;
using Atalasoft.PdfDoc.Geometry;
using System.Drawing;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using System.Data;
using ZenbeRel;

namespace PDFShopRpt
{
    [Serializable]
	public class FabricatedHangers : PDFCommon.PdfLayoutPage
	{
        /// <summary>
        /// Current output page; the constructor reassigns it at each page break so that printLine
        /// and writeOutlets draw on the new page.
        /// </summary>
        readonly PdfGeneratedPage page;

		public FabricatedHangers(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code )
		{
            DataTable dt = ReportData.readHangers2(true,color_code);
            if (dt == null || dt.Rows.Count == 0)
            {
                // With no hangers the constructor returns before init, so no page, header or
                // footer is produced.
                return;
            }
            // Parts are grouped by the hanger's line gid so each hanger row can find its own parts
            // below.
            Dictionary<string, List<DataRow>> hangerParts = PDFCommon.ReportData.getHangerPartsByLineGid(PDFCommon.ReportData.readFabricatedHangerParts(color_code));
            DataRowCollection hangers = dt.Rows;

            init(pdfDocumentLayout);
			page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            string hdr = "Fabricated Hangers";
            // The string "None" means no color filter, so the header gets no color suffix.
            if (color_code != "None")
            {
                hdr = hdr + "  [ Color: " + color_code + " ]";
            }
            double currentY = pageHeight - this.pageHeader(page, hdr); 
            foreach ( DataRow dr in hangers )
            {
                string gid = dr["gid"].ToString();
                string png = dr["png"].ToString();

                // A gid with no entry leaves hangerParts1 null, which is then treated as zero
                // parts.
                List<DataRow> hangerParts1 = null;  hangerParts.TryGetValue(gid, out hangerParts1);
                int nHangerParts = hangerParts1 == null ? 0 : hangerParts1.Count;
                // Estimates the height as the 22-point row plus the larger of the 128-point drawing
                // and 15 plus 16 per part, and starts a new page if this would end below 50.
                if (currentY - 22 - Math.Max(128, 15 + (nHangerParts * 16)) < 50)
                {
                    // The old page is closed with a footer before the field switches to the new
                    // page.
                    pageFooter(page);
					page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
					currentY = pageHeight - this.pageHeader(page, hdr);
                }
                printLine( dr, currentY );
                vListReports.reports.common.PdfUtils.SetHanger(pdfDocumentLayout.CurrentDocument, png);
                currentY -= 22;
                double hangerColX = LeftMargin;
                const double KSide = 128;
                // PDF coordinates grow upward, so the image's bottom edge sits 128 points below
                // the row top.
                double XBottom = currentY - KSide;
                page.DrawingList.Add(new PdfImageShape(png, new PdfBounds(hangerColX, XBottom, KSide, KSide)));

                // Saved so the next hanger can start below whichever column, image or table, ends
                // lower.
                double yBeforeOutlet = XBottom;

                XBottom = currentY - 22;
 
                // The table starts past the image plus two left margins.
                double outletsColX = LeftMargin + LeftMargin + KSide;
                double outletsColWidth = outletsColX + 250;
                PdfRectangle hdrRect = new PdfRectangle(new PdfBounds(outletsColX - 4, XBottom - 2, outletsColWidth, 12), colorGrey);
                page.DrawingList.Add(hdrRect);


                if (nHangerParts == 0)
                {
                    PdfTextLine line = new PdfTextLine(docLayout.FontNormal, 11, res.Str("No details for hanger"), new PdfPoint(outletsColX, XBottom));
                    line.FillColor = colorBlack;
                    page.DrawingList.Add(line);
                }
                else
                {
                    writeOutlets(outletsColX, XBottom, "Qty", "Part Name ", "Diameter", "Length");
                }
                // Every second part row gets a light background band.
                bool alt = false;
                string notes = "";
                if(hangerParts1 != null)
                {
                    foreach (DataRow part in hangerParts1)
                    {
                        XBottom -= 12;
                        if (alt)
                        {
                            page.DrawingList.Add(new PdfRectangle(new PdfBounds(outletsColX - 4, XBottom, outletsColWidth, 11), colorWhiteSmoke));
                        }
                        writeOutlets(outletsColX, XBottom, ((Int64)part["qty"]).ToString(), part["common_name"].ToString(), part["diameter_str"].ToString(), part["length_str"].ToString());
                        alt = !alt;
                        // Notes from all parts are joined with no separator into one line.
                        notes += part["notes"].ToString();
                    }
                }
                // The border's bottom is 2 below the last row and its top is currentY minus 12.
                // For two parts, XBottom is currentY-46, so the height is 36.
                page.DrawingList.Add(new PdfRectangle(new PdfBounds(outletsColX - 4, XBottom - 2, outletsColWidth, currentY-XBottom-10), colorBlack, 0.5));
                XBottom -= 8;

                // Picks the lower of the image bottom and the table bottom. With two parts the
                // table ends at currentY-54, so the image bottom at currentY-128 wins. The table
                // wins only once 30+12n exceeds 128, which first happens at nine parts.
                currentY = yBeforeOutlet < XBottom ? yBeforeOutlet : XBottom;
                currentY -= 10;
                if (notes != "")
                {
                    PdfTextLine line = new PdfTextLine(docLayout.FontNormal, 12, notes, new PdfPoint(hangerColX + LeftMargin, currentY));
                    line.FillColor = colorRed;
                    page.DrawingList.Add(line);
                    // A right-aligned "<<" marker is placed on the same baseline as the notes.
                    line = new PdfTextLine(docLayout.FontNormal, 12, "<<", new PdfPoint(pageWidth + LeftMargin, currentY));
                    line.FillColor = colorRed;
                    line.Alignment = PdfTextAlignment.Right;
                    page.DrawingList.Add(line);
                }
            }
            pageFooter(page);
		}

        void writeOutlets(double x, double y, string v1, string v2, string v3, string v4)
        {
            // Raises the text one point above the row's band.
            y+=1;
            PdfTextLine line = new PdfTextLine(docLayout.FontNormal, 11, v1, new PdfPoint(x, y));
            line.FillColor = colorBlack;
            page.DrawingList.Add(line);
            // The columns start at offsets 0, 25, 225 and 275 from x.
            x += 25;
            line = new PdfTextLine(docLayout.FontNormal, 11, v2, new PdfPoint(x, y));  
            page.DrawingList.Add(line);
            x += 200;
            line = new PdfTextLine(docLayout.FontNormal, 11, v3, new PdfPoint(x, y));   
            page.DrawingList.Add(line);
            x += 50;
            line = new PdfTextLine(docLayout.FontNormal, 11, v4, new PdfPoint(x, y));    
            page.DrawingList.Add(line);
        }

        double printLine(System.Data.DataRow hr, double currentY)
		{
            // The baseline drops 23 points. The grey band is 14 points tall and begins 2 points
            // below it. The constructor separately moves its own cursor down 22 and does not use
            // the returned value.
            const double height = 23;
            currentY -= height;
			//Draw a rectangle to indicate the hanger line in question.
            double hangerColX = LeftMargin;
            PdfRectangle rect = new PdfRectangle(new PdfBounds(hangerColX, currentY - 2, this.pageWidth, height - 9), colorGrey);
            page.DrawingList.Add(rect);

			PdfTextLine s = new PdfTextLine(docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(hangerColX, currentY));
            s.FillColor = PdfColorFactory.FromColor(Color.Black);
			page.DrawingList.Add(s);

            const double QTY_COL_WIDTH = 50;
            // The quantity text is right-aligned to end at the image column's right edge, and the
            // name starts 50 points after it.
            hangerColX = 128 + LeftMargin;
            s = new PdfTextLine(docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(hangerColX, currentY));
            s.Alignment = PdfTextAlignment.Right;
            page.DrawingList.Add(s);

            hangerColX += QTY_COL_WIDTH;
            s = new PdfTextLine(docLayout.FontBold, 12, hr["name"].ToString(), new PdfPoint(hangerColX, currentY));
            page.DrawingList.Add(s);

            // The column is unboxed as Int64. Any nonzero value adds the customized marker 75
            // points left of the right margin.
            if ((Int64)hr["user_modified"] != 0)
            {
                s = new PdfTextLine(docLayout.FontBold, 12, res.Str("** Customized **"), new PdfPoint(pageWidth-RightMargin- 75, currentY));
                page.DrawingList.Add(s);
            }
			return height-5;
		}
	}
}
