/*
 * Lays out a material check list as PDF pages, with report_type choosing which ReportData query
 * supplies the rows for color_code. Unless color_code is "None", it is also added to the heading.
 * The constructor walks the rows in order, printing a two-band header (category name, then column
 * titles) through printHeader whenever the category changes, and one printDetail line per row.
 * Page breaks come from counting slots in lineNo rather than measuring currentY: a page ends at
 * slot 40, a category change costs two slots and a row one, and each continued page repeats the
 * header for the row that opens it.
 */
using System;
using System.Data;
using PDFCommon;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using System.Drawing;

namespace PDFFieldRpt
{
  [Serializable]
  public class MaterialCheckList : PdfLayoutPage
  {
    private readonly PdfGeneratedPage page;

    // type = 1 : Welded; type = 2 : Threaded; type = 3 : Nipples; type = 5 : InstaSeal;
    public MaterialCheckList(PdfDocumentLayout pdfDocumentLayout, int report_type, string color_code)
    {
      int lineNo = 1;
      String prevCat = "none";

      String heading = "Welded";

      DataRowCollection dt = null;
      if (report_type == 1) // type = 1 : Welded
      {
        dt = ReportData.readWeldedMaterialList(color_code).Rows;
        heading = "Welded Material Check List";
      }
      else if (report_type == 2) // type = 2 : Threaded
      {
        dt = ReportData.readThreadedMaterialList(color_code).Rows;
        heading = "Threaded Material Check List";
      }
      else if (report_type == 3) // type = 3 : Nipples
      {
        dt = ReportData.readNippleMaterialList(color_code).Rows;
        heading = "Nipples Material Check List";
      }
      else if (report_type == 5) // type = 5 : InstaSeal
      {
        dt = ReportData.readInstaMaterialList(color_code).Rows;
        heading = "InstaSeal Material Check List";
      }

      if (color_code != "None")
        heading = heading + "  [ Color: " + color_code + " ]";

      if (dt.Count == 0)
        return;

      init(pdfDocumentLayout);

      page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
      var currentY = this.pageHeight - this.pageHeader(page, heading);
      currentY -= 2;
      // The first page's header takes the first row's category and grp; lineNo then points at slot
      // 2.
      currentY = this.printHeader(currentY, lineNo, dt[0]["category"].ToString(), dt[0]["grp"].ToString());
      lineNo++;
      currentY -= 1;
      foreach (DataRow dr in dt)
      {
        // prevCat starts as "none", so the first row does not repeat the header already drawn.
        if (prevCat != dr["category"].ToString() && prevCat != "none" )
        {
          // A header with no slot left for a row is drawn on the continued page instead.
          if (lineNo < 38)
            currentY = this.printHeader(currentY, lineNo, dr["category"].ToString(), dr["grp"].ToString());
          lineNo++;
          lineNo++;
        }

        // Example: a category change at lineNo 38 skips the header and lifts lineNo to 40, so this
        // branch opens the new page, prints that category's header there and puts the row in slot
        // 2.
        if (lineNo >= 40)
        {
          lineNo = 1;
          //Footer
          this.pageFooter(page);
          page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
          currentY = this.pageHeight - this.pageHeader(page, heading + " (Continued)");
          currentY -= 2;
          // The continued page's header describes the current row, whose category may be the one
          // just changed to.
          currentY = this.printHeader(currentY, lineNo, dr["category"].ToString(), dr["grp"].ToString());
          lineNo++;
        }
        // Adding 6 before printDetail subtracts 23 moves each row down 17 units, while a header
        // moves down 37.
        currentY += 6;
        currentY = this.printDetail(currentY, dr, lineNo);
        lineNo++;
        prevCat = dr["category"].ToString();
      }

      this.pageFooter(page);
      return;
    }

    private double printHeader(double currentY, int lineNo, string category, string grp)
    {
      double lineHt = 23;
      currentY -= lineHt;

      PdfTextLine p;
      // Show Category.
      double x = LeftMargin;
      // The category band starts at LeftMargin and the column-title band below it at twice
      // LeftMargin, matching the indent of the detail rows.
      var rect = new PdfRectangle(new PdfBounds(x, currentY - 2.0, pageWidth - LeftMargin, lineHt - 9), this.colorWhiteSmoke);
      page.DrawingList.Add(rect);

      p = new PdfTextLine(this.docLayout.FontBold, 14, category, new PdfPoint(x, currentY)) { FillColor = this.colorBlack };
      page.DrawingList.Add(p);
      currentY -= 14;

      x = LeftMargin + LeftMargin;
      var rect2 = new PdfRectangle(new PdfBounds(x, currentY - 2.0, pageWidth - LeftMargin - LeftMargin, lineHt - 9), this.colorGrey);
      page.DrawingList.Add(rect2);

      string v = "Qty";

      // A grp of "0" labels the quantity column in feet.
      if (grp == "0")
        v = "Qty (Ft)";

      // Right-aligned at the same x as the row quantities, so the title and numbers line up on
      // their right edge.
      p = new PdfTextLine(this.docLayout.FontBold, 12, v, new PdfPoint(x + this.LeftMargin + this.LeftMargin, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(p);

      x = 200;
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Description"), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 200;
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Part No."), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 100;

      return currentY;
    }

    private double printDetail(double currentY, DataRow dr, int lineNo)
    {
      double lineHt = 23;
      currentY -= lineHt;

      // Show Description.
      PdfTextLine p;

      double x = LeftMargin + LeftMargin;

      int intQty;
      try
      {
        // qty is rounded up to a whole number, so 2.1 prints as 3; a value that is not a boxed
        // Double, including DBNull, prints as 0.
        Double dbl = (Double) dr["qty"];
        intQty = (int) Math.Ceiling(dbl);
      }
      catch
      {
        intQty = 0;
      }

      // A white band sits behind each row at the same indent as the column-title band.
      var rect = new PdfRectangle(new PdfBounds(x, currentY - 2.0, pageWidth - LeftMargin, lineHt - 9), this.colorWhite);
      page.DrawingList.Add(rect);

      p = new PdfTextLine(this.docLayout.FontNormal, 12, intQty.ToString(), new PdfPoint(x + this.LeftMargin + this.LeftMargin, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(p);

      x = 200;
      // The description and part number are at fixed x positions of 200 and 400, as in
      // printHeader, so values stay under their titles.
      p = new PdfTextLine(this.docLayout.FontNormal, 12, dr["descr"].ToString(), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 200;
      p = new PdfTextLine(this.docLayout.FontNormal, 12, dr["part_no"].ToString(), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 100;

      return currentY;
    }
  }
}
