/*
 * Lays out the threaded make-on stock list for one color code: it reads the rows once, adds no
 * page if there are none, and otherwise draws group headers followed by detail rows. A new header
 * starts whenever line name, diameter, pipe schedule or color differs from the previous row. A
 * page break is taken when the space still needed would bring yPos under 50, and the continued
 * page repeats the header. Consecutive rows with the same gid describe one piece: the first prints
 * the piece columns, later ones only their make-on flag and fitting, or nothing when they have no
 * fitting. estimateDetailSpace mirrors that skip rule, and row shading alternates only on rows
 * actually drawn.
 */
using System;
using System.Data;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using PDFCommon;
using System.Collections.Generic;
using ZenbeRel;
using static PDFCommon.ReportData;
using vListReports.reports.common;

namespace PDFShopRpt
{
   [Serializable]
   public class ThreadedMakeOnStockList : PdfLayoutPage
   {
      /// <summary>
      /// Page currently drawn on; it is replaced at each page break.
      /// </summary>
      readonly Atalasoft.PdfDoc.Generating.PdfGeneratedPage page;

      public ThreadedMakeOnStockList(PdfDocumentLayout pdfDocumentLayout, string color_code)
      {
         // we need at least 1 row to display the report
         int lineCnt   = 1;
         // Grouping values of the previous row; the "none" sentinel keeps the first row from
         // counting as a group change.
         string lastName = "none";
         string lastSize = "none";
         string lastSchedule = "none";
         string lastColor = "none";
         // gid of the previous row, compared with the current one to print follow-on rows of the
         // same piece in short form; Guid.Empty gives the first row no previous piece to match.
         Guid last_piece_id = Guid.Empty;

         DataRowCollection drc = readThreadedMakeOnStockList(color_code).Rows;

         if (drc.Count == 0) return;

         init(pdfDocumentLayout);
         page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
         string title = "Threaded Make-On Stock List";

         if (color_code != "None")
         {
            title += $"  [ Color: {color_code} ]";
         }
         double yPos  = pageHeight - pageHeader(page, title);
         bool alternateRow = false;

         yPos -= 2; // little more separation for this header
         // The first group header uses the first row's values, so the loop draws no header for row
         // 0.
         yPos  = printHeader(yPos, drc[0]);
         alternateRow = false;
         lineCnt++; lineCnt++; yPos -= 1;

         for (int row = 0; row < drc.Count; ++row)
         {
            DataRow dr = drc[row];

            // Any change among the four grouping columns starts a new header, e.g. the same line
            // and size with a different schedule still breaks.
            bool headerBreak = (lastName != dr["line_name"].ToString() && lastName != "none")
               || (dr["diameter_str"].ToString() != lastSize && lastSize != "none")
               || (dr["pipe_schedule"].ToString() != lastSchedule && lastSchedule != "none")
               || (dr["color_code"].ToString() != lastColor && lastColor != "none");
            double detailHeight = estimateDetailSpace(dr, last_piece_id);
            double reserve = headerBreak ? 60 : detailHeight;

            // A break here also covers a pending group change, since the new page draws the
            // current row's header.
            if ((yPos - reserve) < 50)
            {
               lineCnt = 1;
               pageFooter(page);

               page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
               yPos = pageHeight - pageHeader(page, title + " (Continued)");

               yPos -= 2; // little more separation for this header
               yPos = printHeader(yPos, dr);
               alternateRow = false;
               lineCnt++; lineCnt++;
            }
            else if (headerBreak)
            {
               yPos = printHeader(yPos, dr);
               alternateRow = false;
               lineCnt++; lineCnt++;
            }

            // A skipped row gives these 6 points back inside printDetail, so it moves nothing.
            yPos += 6; // little more separation for each detail line
            // Decided from the whole row set and the row index using gid, and handed to
            // printDetail to draw under the row.
            bool drawPipeSeparator = shouldDrawPipeSeparator(drc, row, "gid");
            yPos = printDetail(yPos, dr, lineCnt, last_piece_id, alternateRow,
               drawPipeSeparator, out bool rowPrinted);
            // Only drawn rows flip the shading, so skipped follow-on rows keep the alternation
            // intact.
            if (rowPrinted)
            {
               alternateRow = !alternateRow;
            }
            lineCnt++;

            lastName    = dr["line_name"].ToString();
            lastSize    = dr["diameter_str"].ToString();
            lastSchedule = dr["pipe_schedule"].ToString();
            lastColor   = dr["color_code"].ToString();
            // Guid.Parse throws a FormatException if gid is not a valid GUID, which ends the
            // report with that exception.
            last_piece_id = Guid.Parse(dr["gid"].ToString());
         }

         pageFooter(page);
      }

      /// <summary>
      /// Draws the group banner (line name at left, pipe schedule right-aligned at mid-page, color
      /// near the right edge) and, 14 points lower, the grey caption band; it moves down 37 points
      /// and returns the caption baseline.
      /// </summary>
      private double printHeader(double currentY, DataRow dr)
      {
         double lineHeight = 23;
         currentY -= lineHeight;

         PdfTextLine text;

         // Create left column header
         double xPos = LeftMargin;
         var rect = new PdfRectangle(new PdfBounds(xPos, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);

         page.DrawingList.Add(rect);

         text = new PdfTextLine(docLayout.FontBold, 14, dr["line_name"].ToString(), new PdfPoint(xPos, currentY))
         {
            FillColor = colorBlack
         };
         page.DrawingList.Add(text);

         // do sch in the middle 
         text = new PdfTextLine(docLayout.FontBold, 14, dr["pipe_schedule"].ToString(), new PdfPoint(pageWidth / 2, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };
         page.DrawingList.Add(text);

         text = new PdfTextLine(docLayout.FontBold, 14, ZenbeRel.res.Str("Color: ") + dr["color_code"].ToString(), new PdfPoint(pageWidth - 100, currentY))
         {
            FillColor = colorBlack
         };

         page.DrawingList.Add(text);

         // Create detail columns header
         currentY -= 14; // gap

         xPos = LeftMargin + LeftMargin; // parent stuff over a bit
         rect = new PdfRectangle(new PdfBounds(xPos, currentY - 2, pageWidth - LeftMargin - LeftMargin, lineHeight - 9), colorGrey);

         page.DrawingList.Add(rect);

         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Qty"), new PdfPoint(xPos + LeftMargin + LeftMargin, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos = 75;

         // Empty caption over the column where printDetail writes line name and piece id.
         text = new PdfTextLine(docLayout.FontBold, 12, "", new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Size"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Length"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("EP"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 50;

         text = new PdfTextLine(docLayout.FontBold, 12,ZenbeRel.res.Str("MO"),new PdfPoint(xPos, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos += 50;

         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Fitting"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         return currentY;
      }

      /// <summary>
      /// Draws one piece row, or a follow-on fitting row of the same piece; rowPrinted is true only
      /// when something was drawn.
      /// </summary>
      private double printDetail(double currentY, DataRow dr,
         int lineNo, Guid last_piece_id, bool useAlternateRow,
         bool drawPipeSeparator, out bool rowPrinted)
      {
         double lineHeight = 23;
         PdfTextLine text;

         double xPos = LeftMargin + LeftMargin; // parent stuff over a bit
         rowPrinted = false;

         string qty, vid, size, length, endPrep;
         string flag = "";
         string fit;
         string makeOn = dr["make_on"].ToString();
         fit = dr["fitting_sizes"].ToString() + "  " + dr["fitting"].ToString();

         // flag is the MO column text and is built only when the row has a fitting. Example:
         // make_on "BH" with type "second" gives "Yes-End"; make_on "X" with type "start" gives
         // "X-Start"; a type other than the three leaves flag empty.
         if (fit.Trim().Length > 0)
         {
            if (dr["make_on"].ToString().ToLower().Contains("bh"))
            {
               makeOn = "Yes";
               if (dr["type"].ToString() == "normal")
               {
                  flag = makeOn + "-BH";
               }
               else if (dr["type"].ToString() == "second")
               {
                  flag = makeOn + "-End";
               }
               else if (dr["type"].ToString() == "start")
               {
                  flag = makeOn + "-Start";
               }
            }
            else
            {
               if (dr["type"].ToString() == "normal")
               {
                  flag = makeOn;
               }
               else if (dr["type"].ToString() == "second")
               {
                  flag = makeOn + "-End";
               }
               else if (dr["type"].ToString() == "start")
               {
                  flag = makeOn + "-Start";
               }
            }
         }
         else
         {
            // A row with no fitting shows "-" in MO.
            flag = "-";
         }

         // Same gid as the previous row means a follow-on line for the same piece.
         if (last_piece_id == Guid.Parse(dr["gid"].ToString()))
         {
            if (fit.Trim().Length == 0)
               return currentY - 6;
            // Piece columns stay blank so only MO and Fitting appear under the piece's first line.
            qty = "";
            vid = "";
            size = "";
            length = "";
            endPrep = "";
         }
         else
         {
            qty = dr["qty"].ToString();
            // Line name and piece id joined by a dot.
            vid = dr["line_name"]?.ToString() + "." + dr["piece_id"].ToString();
            size = dr["diameter_str"].ToString();
            length = dr["piece_length_str"].ToString();
            endPrep = dr["end_prep"].ToString();
            if (fit.Trim().Length == 0)
               fit = "-";
         }

         currentY -= lineHeight;
         // Shading follows the caller's toggle, with the same 2-point offset and 14-point height
         // as the header bands.
         addAlternateRowBackground(page, useAlternateRow,
            xPos, currentY - 2,
            pageWidth - LeftMargin,
            lineHeight - 9);

         text = new PdfTextLine(docLayout.FontNormal, 12, qty, new PdfPoint(xPos + LeftMargin + LeftMargin, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos = 75;
         text = new PdfTextLine(docLayout.FontNormal, 12, vid, new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontNormal, 12, size, new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontNormal, 12, length, new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 75;
         text = new PdfTextLine(docLayout.FontNormal, 12, endPrep, new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 50;
         text = new PdfTextLine(docLayout.FontNormal, 12, flag,new PdfPoint(xPos, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos += 50;
         text = new PdfTextLine(docLayout.FontNormal, 12, fit, new PdfPoint(xPos, currentY));


         page.DrawingList.Add(text);
         // The separator goes 6 points under the baseline when the caller asked for one.
         addPipeSeparator(page, drawPipeSeparator, currentY - 6);
         rowPrinted = true;

         return currentY;
      }

      /// <summary>
      /// Returns the height printDetail will need: 0 for a follow-on row without a fitting, which
      /// printDetail skips, else the 23-point line height. Both use the same fit string and gid
      /// test, so they must change together.
      /// </summary>
      private double estimateDetailSpace(DataRow dr, Guid last_piece_id)
      {
         string fit = dr["fitting_sizes"].ToString() + "  " + dr["fitting"].ToString();
         if (last_piece_id == Guid.Parse(dr["gid"].ToString())
            && fit.Trim().Length == 0)
         {
            return 0;
         }

         return 23;
      }
   }
}
