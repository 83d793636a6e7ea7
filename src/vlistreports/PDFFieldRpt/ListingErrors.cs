/*
 * Builds the error-listing pages of the PDF from the rows of ReportData.readErrorMessages, with
 * all drawing done in the constructor. It draws the page header and a column band, then for each
 * row asks wrappedLines how many lines the message needs. When those lines would not fit, it
 * starts a new page, and then it passes the row to printOutlets. printOutlets draws through
 * writeOutlets on the shared page field and flips colorRow. With no rows, nothing is initialised
 * and no page is made.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using PDFCommon;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace PDFFieldRpt
{
  [Serializable]
  public class ListingErrors : PdfLayoutPage
  {
    /// <summary>
    /// The page currently drawn on; it is replaced at each page break and stays unset when there
    /// are no errors.
    /// </summary>
    private readonly PdfGeneratedPage page;
    /// <summary>
    /// Shared by all rows so shading alternates row by row; it is not reset when a new page starts.
    /// </summary>
    private bool colorRow;

    public ListingErrors(PdfDocumentLayout pdfDocumentLayout)
    {
      var locErr = ReportData.readErrorMessages().Rows;
      var heading = ZenbeRel.res.Str("Listing Errors");
      if (locErr.Count == 0)
        return;

      init(pdfDocumentLayout);

      page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
      // Drawing starts at pageHeight minus whatever the header call returns.
      var currentY = this.pageHeight - this.pageHeader(page, heading);
      currentY = this.printLine(currentY);

      foreach (DataRow row in locErr)
      {
        // Starts a new page when the last wrapped line of the message would fall below 30 units
        // above the bottom.
        if (currentY - yStepSize * (wrappedLines(row).Count() - 1) < 30)
        {
          //Footer
          this.pageFooter(page);
          //Header
          page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
          // Continued pages get only the page header, not the column band from printLine, so rows
          // start right below it.
          currentY = this.pageHeight - this.pageHeader(page, heading);
        }
        currentY = printOutlets(currentY, row);
      }
      this.pageFooter(page);
    }

    private double printLine(double currentY)
    {
      double lineHt = yStepSize + 2;
      double y = currentY - yStepSize;
      double x = this.LeftMargin*2;
      double wid = pageWidth - x;
      // The grey band is yStepSize + 2 high and reaches down from currentY, starting 5 units left
      // of the text so the titles written at y sit inside it.
      var rect = new PdfRectangle(new PdfBounds(x-5, currentY - lineHt, wid+2, lineHt), this.colorGrey);
      page.DrawingList.Add(rect);
      this.writeOutlets(x, y, ZenbeRel.res.Str("Piece Name"), ZenbeRel.res.Str("Error"));
      // Returns one unit below the titles so the first row's lines start under the band.
      return y-1;
    }

    private double printOutlets(double currentY, DataRow row)
    {
      double y = currentY;

      Double x = this.LeftMargin * 2;
      Double wid = pageWidth - x;
      string lineName = row["line_name"].ToString();
      foreach (string line in wrappedLines(row))
      {
        y -= (yStepSize);
        if (this.colorRow)
        {
          // Shading is drawn only on alternate rows, as colorRow says.
          var rect = new PdfRectangle(new PdfBounds(x - 4, y-1 , wid, yStepSize), this.colorWhiteSmoke);
          page.DrawingList.Add(rect);
        }

        this.writeOutlets(x, y, lineName, line);
        {
          // The outline spans from the row's top (currentY) down to this line, so each pass draws
          // a taller box and the last one frames the whole message.
          var rect = new PdfRectangle(new PdfBounds(x - 4, y - 1, wid, currentY - y), this.colorBlack, 0.5);
          page.DrawingList.Add(rect);
        }

        // Only the first wrapped line shows the piece name.
        lineName = "";
      }
      this.colorRow = !this.colorRow;
      return y;
    }

    /// <summary>
    /// The error's message as printed, one string a line; the page break counts them too.
    /// </summary>
    private IEnumerable<string> wrappedLines(DataRow row)
    {
      // Being an iterator, the text is rebuilt on each enumeration, so the page-break test and
      // printOutlets each work it out again.
      String txt = ZenbeRel.res.Str(row["message"].ToString());
      int ii = txt.IndexOf("Choices");
      // Text from "Choices" on is dropped only when that word appears after the first character.
      if (ii > 0)
        txt = txt.Substring(0, ii);
      while (txt.Length > 0)
      {
        string line = txt;
        int spaceOffset = 500;
        // Lines break at the first space at or after index 75: a 100-character text whose first
        // such space is at index 80 gives characters 0 to 79, then a 20-character line starting
        // with that space.
        if (line.Length > 75)
        {
          spaceOffset = line.Substring(75).IndexOf(" ");
          line = line.Substring(0, spaceOffset+75);
        }
        yield return line;

        // spaceOffset stays 500 on a short last piece, so this ends the loop.
        if (txt.Length < spaceOffset)
          break;
        txt = txt.Substring(spaceOffset+75);
      }
    }

    private void writeOutlets(double x, double y, String v1, String v2 = "", String v3="", String v4="", String v5="")
    {
      // Raised one unit so the text clears the bottom edge of the shading and outline drawn at y -
      // 1.
      y += 1;
      var list = this.page.DrawingList;
      var p = new PdfTextLine(this.docLayout.FontNormal, 11, v1, new PdfPoint(x, y)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Left };
      list.Add(p);

      // The second column lands at x + 50 + 2 * LeftMargin; the later ones appear only when given,
      // each shifting the next by a fixed step, so a missing column closes the gap.
      x += 50;
      if (v2 != "" )
      {
        p = new PdfTextLine(this.docLayout.FontNormal, 11, v2, new PdfPoint(x + this.LeftMargin + this.LeftMargin, y));
        page.DrawingList.Add(p);
        x += 50;
      }
      if (v3 != "")
      {
        p = new PdfTextLine(this.docLayout.FontNormal, 11, v3, new PdfPoint(x, y));
        page.DrawingList.Add(p);
        x += 95;
      }
      if (v4 != "")
      {
        p = new PdfTextLine(this.docLayout.FontNormal, 11, v4, new PdfPoint(x, y));
        page.DrawingList.Add(p);
        x += 50;
      }
      if (v5 != "")
      {
        p = new PdfTextLine(this.docLayout.FontNormal, 11, v5, new PdfPoint(x, y));
        page.DrawingList.Add(p);
      }
    }
  }
}
