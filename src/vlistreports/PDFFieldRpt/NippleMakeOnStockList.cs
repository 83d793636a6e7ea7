/*
 * Lays out the nipple make-on stock list as PDF pages from ReportData.readNippleMakeOnStockList,
 * with rows grouped by pipe schedule and diameter. Whenever either value differs from the previous
 * row, the constructor prints a new group header through printHeader. Each row is drawn by
 * printDetail with alternating shading and, when shouldDrawPipeSeparator returns true for the gid
 * column, a separator line. Page breaks come from counting slots in lineNo: a header takes two and
 * a printed row one. A page ends at 40 slots, or at 38 when the row also needs a header.
 */
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using PDFCommon;
using System;
using System.Data;
using System.Drawing;
using vListReports.reports.common;

namespace PDFFieldRpt
{
  [Serializable]
  public class NippleMakeOnStockList : PdfLayoutPage
  {
    private readonly PdfGeneratedPage page;

    public NippleMakeOnStockList(PdfDocumentLayout pdfDocumentLayout, String color_code)
    {
      int lineNo = 1;
      String prevSched = "none";
      String prevDiam = "none";

      DataRowCollection dt = ReportData.readNippleMakeOnStockList(color_code, true).Rows;

      // With no rows the constructor returns before init, and no page is created.
      if (dt.Count == 0)
        return;

      init(pdfDocumentLayout);

      page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
      String heading = "Nipple Make-On Stock List";
      if (color_code != "None")
        heading = heading + "  [ Color: " + color_code + " ]";

      double currentY = this.pageHeight - this.pageHeader(page, heading);
      bool useAlternateRow = false;
      currentY -= 2;
      // The first page's header comes from the first row; lineNo is then 3, one past the header's
      // two slots.
      currentY = this.printHeader(currentY, dt[0]);
      useAlternateRow = false;
      lineNo++;
      lineNo++;
      currentY -= 1;

      for (int rowIndex = 0; rowIndex < dt.Count; rowIndex++) {
        DataRow dr = dt[rowIndex];
        // A group change is any change in pipe_schedule or diameter_str; both trackers start as
        // "none", so the first row never counts as one.
        bool pageBreakNeeded = (prevSched != dr["pipe_schedule"].ToString() && prevSched != "none") || (prevDiam != dr["diameter_str"].ToString() && prevDiam != "none");
        bool suppressPipeSeparator = false;

        // Example: at lineNo 38 a group change breaks the page. At lineNo 37 it prints the header
        // (39) and the row (40), and the next row then breaks.
        if (pageBreakNeeded && lineNo >= 38 || (!pageBreakNeeded && lineNo >= 40))
        {
          lineNo = 1;
          //Footer
          this.pageFooter(page);
          page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
          currentY = this.pageHeight - this.pageHeader(page, heading + " (Continued)");
          currentY -= 2;
          // The new page's header describes the current row, which may be the first of a new
          // group.
          currentY = this.printHeader(currentY, dr);
          useAlternateRow = false;
          lineNo++;
          lineNo++;
          // When set, this keeps the group header below from being printed a second time on the
          // fresh page.
          suppressPipeSeparator = true;
        }

        if (pageBreakNeeded && !suppressPipeSeparator)
        {
          currentY = this.printHeader(currentY, dr);
          // Every group starts with an unshaded row, since the flag is reset after each header.
          useAlternateRow = false;
          lineNo++;
          lineNo++;
        }
        currentY += 6;
        // The separator decision depends on this row's position in dt and the gid column;
        // printDetail draws it 6 units below the row's text.
        bool drawPipeSeparator = shouldDrawPipeSeparator(dt, rowIndex, "gid");
        currentY = this.printDetail(currentY, dr, lineNo, useAlternateRow, drawPipeSeparator, out bool rowPrinted);
        // printDetail as shown always sets rowPrinted to true, so every row toggles the shading
        // and takes one slot.
        if (rowPrinted)
        {
          useAlternateRow = !useAlternateRow;
          lineNo++;
        }
        prevSched = dr["pipe_schedule"].ToString();
        prevDiam = dr["diameter_str"].ToString();
      }

      this.pageFooter(page);
      return;
    }

    private double printHeader(double currentY, DataRow dr)
    {
      double lineHt = 23;
      currentY -= lineHt;

      PdfTextLine p;
      // Show diameter type & pipe schedule.
      double x = LeftMargin;
      var rect = new PdfRectangle(new PdfBounds(x, currentY - 2.0, pageWidth - LeftMargin, lineHt - 9), this.colorWhiteSmoke);
      page.DrawingList.Add(rect);

      p = new PdfTextLine(this.docLayout.FontBold, 14, dr["diameter_str"].ToString() + "  Inch Nipples", new PdfPoint(x, currentY)) { FillColor = this.colorBlack };
      page.DrawingList.Add(p);

      x = 250;

      // The schedule is right-aligned at the page's horizontal centre, on the same line as the
      // diameter title.
      p = new PdfTextLine(this.docLayout.FontBold, 14, dr["pipe_schedule"].ToString(), new PdfPoint(pageWidth/2, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(p);
      currentY -= 14;

      x = LeftMargin + LeftMargin;
      var rect2 = new PdfRectangle(new PdfBounds(x, currentY - 2.0, pageWidth - LeftMargin - LeftMargin, lineHt - 9), this.colorGrey);
      page.DrawingList.Add(rect2);

      // Right-aligned at x + 2 * LeftMargin so the title's right edge matches the quantities
      // printed in printDetail.
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Qty"), new PdfPoint(x + this.LeftMargin + this.LeftMargin, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(p);

      x = 120;
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Length"), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Line"), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;
      p = new PdfTextLine(this.docLayout.FontBold, 12, ZenbeRel.res.Str("Fitting"), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;

      return currentY;
    }

    private double printDetail(double currentY, DataRow dr, int _, bool useAlternateRow, bool drawPipeSeparator, out bool rowPrinted)
    {
      double lineHt = 23;
      currentY -= lineHt;

      // Show Description.
      PdfTextLine p;

      double x = LeftMargin + LeftMargin;
      rowPrinted = true;
      // The band spans the same area the material list fills in white, but whether it shows
      // depends on the flag from the caller.
      addAlternateRowBackground(page, useAlternateRow, x, currentY - 2.0, pageWidth - LeftMargin, lineHt - 9);

      p = new PdfTextLine(this.docLayout.FontNormal, 12, dr["qty"].ToString(), new PdfPoint(x + this.LeftMargin + this.LeftMargin, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(p);

      x = 120;

      // piece_length must hold a boxed Double for this cast; the column shows whatever
      // DoubleToFeetString returns for it.
      String feetString = vListReports.reports.common.convert.DoubleToFeetString((Double)dr["piece_length"]);
      p = new PdfTextLine(this.docLayout.FontNormal, 12, feetString, new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;
      p = new PdfTextLine(this.docLayout.FontNormal, 12, dr["line_name"].ToString(), new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;
      String smallDescr = dr["fitting"].ToString();
      p = new PdfTextLine(this.docLayout.FontNormal, 12, smallDescr, new PdfPoint(x, currentY));
      page.DrawingList.Add(p);
      x += 120;

      // The separator is placed 6 units under the text baseline, just below this row's band.
      addPipeSeparator(page, drawPipeSeparator, currentY - 6);
      return currentY;
    }
  }
}
