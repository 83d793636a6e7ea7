/*
 * Builds the fabrication materials pages of a shop report for one color code, one row per
 * material, grouped by category. The constructor first checks every eMaterialType for rows and
 * adds no page at all when none has any. Otherwise it reads each type again, draws a category
 * banner and column captions through printHeader, and draws each material through printDetail.
 * Both helpers draw onto the shared page field and return the new baseline, so the constructor
 * passes yPos through them. It swaps to a new page, after a footer, whenever its line counter
 * reaches 38.
 */
using System;
using System.Data;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using PDFCommon;
using ZenbeRel;
using static PDFCommon.ReportData;
using vListReports.reports.common;

namespace PDFShopRpt
{
   [Serializable]
   public class RawMaterials : PdfLayoutPage
   {
      /// <summary>
      /// Page currently being drawn on; it is replaced at each page break and is left unassigned
      /// when the constructor returns early with no rows.
      /// </summary>
      private readonly Atalasoft.PdfDoc.Generating.PdfGeneratedPage page;

      public RawMaterials(PdfDocumentLayout pdfDocumentLayout, string color_code)
      {
         // Printed lines on the current page, reset to 1 at each page start; a header adds 2 and a
         // detail 1, so after the first header (3) a page holds 35 detail rows before reaching 38
         // forces a break.
         int lineCnt = 1;
         // Number shown in the Ref column; it is never reset, so numbering runs on across material
         // types and pages.
         int lineNo  = 1;
         // Category of the previous row; the "none" sentinel stops a category header before the
         // first row, and the value carries over between material types, so a type starting with a
         // different category also gets a header.
         string lastCat = "none";
         int cnt = 0;
         bool anyRowsFound = false;
         foreach (eMaterialType eType in Enum.GetValues(typeof(eMaterialType)))
         {
            if (readRawMaterials_local(eType, color_code).Rows.Count > 0)
            {
               anyRowsFound = true;
               break;
            }
         }
         if (!anyRowsFound)
            return;

         init(pdfDocumentLayout);

         page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

         string title = "Fab Materials";

         if (color_code != "None")
         {
            title += $"  [ Color: {color_code} ]";
         }

         double yPos = pageHeight - pageHeader(page, title);

         yPos -= 2; // little more separation for this header

         foreach (eMaterialType eType in Enum.GetValues(typeof(eMaterialType)))
         {
            DataRowCollection drc = readRawMaterials_local(eType, color_code).Rows;

            if (drc.Count > 0)
            {
               // Only the first material type with rows gets its header here; later types get one
               // from the category-change test.
               if (cnt == 0)
               {
                  yPos = printHeader(yPos, drc[0]);
                  lineCnt++; lineCnt++; yPos -= 1;
               }

               foreach (DataRow dr in drc)
               {
                  if (lastCat != dr["cat"].ToString() && lastCat != "none")
                  {
                     // For example lineCnt 36 gives 36 + 2 = 38, so the counter is forced to 38
                     // and the break below draws this row's header on the new page.
                     if (lineCnt + 2 >= 38)
                        lineCnt = 38; // header would end the page; the new page prints it instead
                     else
                     {
                        yPos = printHeader(yPos, dr);
                        lineCnt++; lineCnt++;
                     }
                  }

                  if (lineCnt >= 38)
                  {
                     lineCnt = 1;
                     pageFooter(page);

                     page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                     yPos = pageHeight - pageHeader(page, title + " (Continued)");

                     yPos -= 2; // little more separation for this header

                     yPos = printHeader(yPos, dr);
                     lineCnt++; lineCnt++;
                  }

                  // printDetail then moves down 23, so each detail line takes a net 17 points.
                  yPos += 6; // little more separation for each detail line
                  yPos = printDetail(yPos, dr, lineNo);
                  lineCnt++;
                  lineNo++;

                  lastCat = dr["cat"].ToString();
               }
               cnt++;
            }
         }

         // Closes the last page, which exists whenever the early return above was not taken.
         pageFooter(page);
      }

      /// <summary>
      /// Draws a category banner and, 18 points lower, an indented grey caption band for Qty,
      /// Description, Ref and Part Number; it moves down 41 points in all and returns the caption
      /// baseline that printDetail steps below.
      /// </summary>
      private double printHeader(double currentY, DataRow dr)
      {
         double lineHeight = 23;
         currentY -= lineHeight;

         PdfTextLine text;

         // Create left column header
         double xPos = LeftMargin;
         // The band is 14 points high (23 - 9) and starts 2 points under the text baseline.
         var rect = new PdfRectangle(new PdfBounds(xPos, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);

         page.DrawingList.Add(rect);

         text = new PdfTextLine(docLayout.FontBold, 14, dr["cat"].ToString(), new PdfPoint(xPos, currentY))
         {
            FillColor = colorBlack
         };

         page.DrawingList.Add(text);

         // Create detail columns header
         currentY -= 18; // gap
         xPos = LeftMargin + LeftMargin; // parent stuff over a bit
         rect = new PdfRectangle(new PdfBounds(xPos, currentY - 2, pageWidth - LeftMargin - LeftMargin, lineHeight - 9), colorGrey);

         page.DrawingList.Add(rect);

         // Right-aligned at four left margins, the same x where printDetail right-aligns each
         // quantity.
         text = new PdfTextLine(docLayout.FontBold, 12,ZenbeRel.res.Str("Qty"),new PdfPoint(xPos + LeftMargin + LeftMargin, currentY))
         {
            FillColor = colorBlack,
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos = 100;

         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Description"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 250;

         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Ref"), new PdfPoint(xPos, currentY))
         {
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos += 100;

         text = new PdfTextLine(docLayout.FontBold, 12, ZenbeRel.res.Str("Part Number"), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         return currentY;
      }

      /// <summary>
      /// Draws one material row 23 points below currentY on the columns laid out by printHeader and
      /// returns its baseline; lineNo fills the Ref column.
      /// </summary>
      private double printDetail(double currentY, DataRow dr, int lineNo)
      {
         double lineHeight = 23;
         currentY -= lineHeight;

         PdfTextLine text;

         double xPos = LeftMargin + LeftMargin; // parent stuff over a bit

         var rect = new PdfRectangle(new PdfBounds(xPos, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhite);

         page.DrawingList.Add(rect);

         // For these kinds the quantity is a length and is formatted as feet, with "00" for a null
         // value; other kinds print qty as stored, which is empty when null.
         if (dr["org"].ToString() == "Pipe" || dr["org"].ToString() == "AngleIron" || dr["org"].ToString() == "Strut" ||dr["org"].ToString() == "Trapeze Pipe" || dr["org"].ToString() == "Rod")
         {
            string qty = "00";

            if (dr["qty"] != System.DBNull.Value) qty = convert.DoubleToFeetString(Convert.ToDouble(dr["qty"]));

            text = new PdfTextLine(docLayout.FontNormal, 12,qty,new PdfPoint(xPos + LeftMargin + LeftMargin, currentY))
            {
               FillColor = colorBlack,
               Alignment = PdfTextAlignment.Right
            };
         }
         else
         {
            text = new PdfTextLine(docLayout.FontNormal, 12,dr["qty"].ToString(),new PdfPoint(xPos + LeftMargin + LeftMargin, currentY))
            {
               FillColor = colorBlack,
               Alignment = PdfTextAlignment.Right
            };
         }

         page.DrawingList.Add(text);

         xPos = 100;

         text = new PdfTextLine(docLayout.FontNormal, 12, dr["descr"].ToString(), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         xPos += 250;

         text = new PdfTextLine(docLayout.FontNormal, 12, lineNo.ToString(), new PdfPoint(xPos, currentY))
         {
            Alignment = PdfTextAlignment.Right
         };

         page.DrawingList.Add(text);

         xPos += 100;

         text = new PdfTextLine(docLayout.FontNormal, 12, dr["part_no"].ToString(), new PdfPoint(xPos, currentY));

         page.DrawingList.Add(text);

         return currentY;
      }
   }
}
