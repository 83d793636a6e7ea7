/*
 * Builds a PDF report of welded pipe pieces for one color code, one table row per piece. The
 * constructor reads the piece rows, opens a page with a title and column header, and then calls
 * printPiece for each row. It starts a new "(Continued)" page when the row limit is reached or
 * when diameter or schedule differ from the previous row. Every drawing helper adds to the shared
 * page field, so each helper draws on whichever page the constructor created last. Other helpers
 * draw an outlet diagram, outlet tables, a weld count line and a line header; each takes a Y level
 * and returns the next one.
 */
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;

namespace PDFShopRpt
{
  using System;
  using System.Data;
  using PDFCommon;
  using ZenbeRel;

  /// <summary>
  /// Y levels fall as drawing moves down the page: each print method subtracts its row height from
  /// the Y it receives, draws at that level, and returns it as the starting point for the next
  /// call.
  /// </summary>
  [Serializable]
  public class WeldedByDiameter : PdfLayoutPage
  {
    /// <summary>
    /// The page were are inside of
    /// </summary>
    private readonly PdfGeneratedPage page;

    /// <summary>
    /// This Page prints the welded pipe pieces grouped by diameter and schedule
    /// </summary>
    /// <param name="pdfDocumentLayout">The PDF page for this page</param>
    /// <param name="color_code">color codes to print</param>
    public WeldedByDiameter( PdfDocumentLayout pdfDocumentLayout, string color_code )
    {
      // Row counter for the current page. The header uses 1, pieces start at 2, and a break
      // happens once it reaches 43, so a page holds at most 41 piece rows.
      int lineNo = 1;
      // Grouping compares each row only with the row before it, so rows of one diameter and
      // schedule share a page run only if the query returns them next to each other.
      DataRowCollection dr = ReportData.readWeldPipes( color_code, false, true ).Rows;

      // bail out if nothing here
      if( 0 == dr.Count )
      {
        // Returning here skips init and page creation, so no page is added and the page field
        // stays unset.
        return;
      }

      // Seeding the previous diameter and schedule from the first row keeps that row from
      // triggering a break onto an empty second page.
      string specific_diam = dr[ 0 ][ "diameter_str" ].ToString();
      string specific_sched = dr[ 0 ][ "sched" ].ToString();

      // init receives the layout before any page is created, and before pageHeight, pageHeader or
      // docLayout are used below.
      this.init( pdfDocumentLayout );

      page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

      string hdrStr = "Weld by Diameter";

      // Only a code other than "None" is shown in the title, e.g. "Red" gives "Weld by Diameter  [
      // Color: Red ]".
      if (color_code != "None")
      {
        hdrStr += "  [ Color: " + color_code + " ]";
      }

      // pageHeader returns the space it used from the top, so subtracting it from pageHeight gives
      // the first free Y below the title.
      double currentY = this.pageHeight - this.pageHeader( page, hdrStr );

      currentY -= 2;
      currentY = printPieceHeader( currentY, lineNo++ );

      string line_name = dr[ 0 ][ "line_name" ].ToString();
      // int.Parse throws if piece_id does not hold integer text.
      int piece_id = int.Parse( dr[ 0 ][ "piece_id" ].ToString() );

      // Reads the outlet rows for the first piece's line and piece id and keeps only their count.
      int weldCount = ReportData.readWeldOutlets( line_name, piece_id ).Rows.Count; ;
      currentY -= 1;

      foreach( DataRow pr in dr )
      {
        // The unboxing cast requires piece_length to hold a double; DBNull or another numeric type
        // throws InvalidCastException.
        double cl = (double)pr[ "piece_length" ];

        line_name = pr[ "line_name" ].ToString();
        piece_id = int.Parse( pr[ "piece_id" ].ToString() );

        // Runs one outlet query per piece row and keeps only the count.
        int weldCount2 = ReportData.readWeldOutlets( line_name, piece_id ).Rows.Count;

        // A row breaks the page if 41 pieces are already on it or if its schedule or diameter
        // differs from the last printed row. For example, rows 2", 2", 3" put the 3" piece at the
        // top of a new page.
        if( 43 <= lineNo || pr[ "sched" ].ToString() != specific_sched || specific_diam != pr[ "diameter_str" ].ToString() )
        {
          lineNo = 1;
          // The footer closes the current page before the page field is replaced.
          this.pageFooter( page );
          page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
          currentY = this.pageHeight - this.pageHeader( page, hdrStr + " (Continued)" );
          currentY -= 2;

          currentY = printPieceHeader( currentY, lineNo++ );
        }

        currentY = printPiece( currentY, pr, lineNo++ );

        // Updated after printing so the next row is compared with this one.
        specific_diam = pr[ "diameter_str" ].ToString();
        specific_sched = pr[ "sched" ].ToString();
      }

      // Footer for the last page. This is only reached when at least one row exists, so page is
      // always set here.
      this.pageFooter( page );
    }

    /// <summary>
    /// Draws one piece row 16 units below currentY and returns that baseline. Its column x
    /// positions (100, 150, 350, 450 and pageWidth - 30) match printPieceHeader so values line up
    /// under their labels.
    /// </summary>
    private double printPiece( double currentY, DataRow pr, int lineNo )
    {
      double lineHeight = 16;

      currentY = currentY - lineHeight;

      PdfTextLine textLine;

      double x = this.LeftMargin + this.LeftMargin;

      // White band behind the row text, starting 2 units below the baseline and 11 high.
      PdfRectangle r = new PdfRectangle( new PdfBounds( x, currentY - 2, this.pageWidth - this.LeftMargin, 11 ), this.colorWhite );
      page.DrawingList.Add( r );

      textLine = new PdfTextLine( this.docLayout.FontNormal, 12, pr[ "section_id" ].ToString( ) ?? "", new PdfPoint( x, currentY ) ){ FillColor = this.colorBlack };
      page.DrawingList.Add( textLine );

      x = 100;
      textLine = new PdfTextLine( this.docLayout.FontNormal, 12, pr[ "qty" ].ToString(), new PdfPoint( x, currentY ) ) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add( textLine );
      
      x = x + 50;
      textLine = new PdfTextLine( this.docLayout.FontNormal, 12, pr[ "report_desc" ].ToString(), new PdfPoint( x, currentY ) ) ;
      page.DrawingList.Add( textLine );

      x = x + 200;
      textLine = new PdfTextLine( this.docLayout.FontNormal, 12, pr[ "piece_length_str" ].ToString(), new PdfPoint( x, currentY ) ) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add( textLine );

      x = x + 100;
      textLine = new PdfTextLine( this.docLayout.FontNormal, 12, pr[ "end_prep" ].ToString(), new PdfPoint( x, currentY ) ) {Alignment = PdfTextAlignment.Right};
      page.DrawingList.Add( textLine );

      x = x + 50;
      // x has reached 500, but this column is anchored at pageWidth - 30 to match the "No Fab"
      // header.
      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, pr["not_fabbed"].ToString(), new PdfPoint(pageWidth - 30, currentY)) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(textLine);

      return currentY;
    }
    /// <summary>
    /// Draws the bold column header row 23 units below currentY over a grey band 14 high, using
    /// res.Str for each label, and returns that baseline.
    /// </summary>
    private double printPieceHeader( double currentY, int lineNo )
    {
      double lineHeight2 = 23;

      currentY = currentY - lineHeight2;
      PdfTextLine textLine;

      double x = this.LeftMargin;

      // tinted gray to show part of report title
      PdfRectangle r = new PdfRectangle( new PdfBounds( x, currentY - 2, this.pageWidth, lineHeight2 - 9 ), this.colorGrey );
      page.DrawingList.Add( r );

      textLine = new PdfTextLine( this.docLayout.FontBold, 12, res.Str( "Line" ), new PdfPoint( x + this.LeftMargin, currentY ) ) { FillColor = this.colorBlack };
      page.DrawingList.Add( textLine );

      x = 100;
      textLine = new PdfTextLine(this.docLayout.FontBold, 12, res.Str("Qty"), new PdfPoint(x, currentY)) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(textLine);

      x = x + 50; textLine = new PdfTextLine( this.docLayout.FontBold, 12, res.Str( "Pipe Description" ), new PdfPoint( x, currentY ) );
      page.DrawingList.Add( textLine );

      x = x + 200;   textLine = new PdfTextLine( this.docLayout.FontBold, 12, res.Str( "Length" ), new PdfPoint( x, currentY ) ) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add( textLine );

      x = x + 100; textLine = new PdfTextLine( this.docLayout.FontBold, 12, res.Str( "EP" ), new PdfPoint( x, currentY ) ) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add( textLine );

      x = x + 50; textLine = new PdfTextLine(this.docLayout.FontBold, 12, res.Str("No Fab"), new PdfPoint(this.pageWidth - 30, currentY)) { Alignment = PdfTextAlignment.Right };
      page.DrawingList.Add(textLine);

      return currentY;
    }

    /// <summary>
    /// Print the outlets as 'fitting's on the diagram
    /// </summary>
    /// <param name="currentY">out current Y level</param>
    /// <param name="pr">piece datarow that holds material</param>
    /// <param name="pdo">datarows of outlets</param>
    /// <param name="totalPipeLen">pipe length for init diagram scale</param>
    /// <param name="showImages">draw the pipe diagram or not</param>
    /// <returns>next y-level</returns>
    private double printOutlets( double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen, bool showImages = true )
    { 
      // Diagram width is the page width minus four left margins and two right margins.
      double widthAvailable = this.pageWidth - ( 4 * this.LeftMargin ) - ( 2 * this.RightMargin );
      // Scale in page units per unit of run length. For example, 400 available and totalPipeLen
      // 200 give 2, so run_length 50 is drawn 100 units right of x. Because this is double
      // division, a totalPipeLen of 0 makes the scale infinite instead of throwing.
      double runFitGap = widthAvailable / totalPipeLen;

      double y1 = 0;
      double x = ( 4 * this.LeftMargin );

      // y1 ends as the last outlet's run_length, or 0 if pdo is empty, and sets where the drawn
      // pipe stops.
      foreach( DataRow pdr in pdo ) 
      {
        y1 = (double)pdr[ "run_length" ];
      }

      currentY = currentY - 30;

      if (showImages)
      {
        PdfPath r2 = new PdfPath(colorBlack, 4);

        r2.MoveTo(new PdfPoint(x, currentY));
        r2.LineTo(new PdfPoint(y1 * runFitGap + x, currentY));
        page.DrawingList.Add(r2);

        // One path collects the start tick and every break tick; it is added to the page only
        // after the loop.
        PdfPath r = new PdfPath(colorBlack, 2);
        r.MoveTo( new PdfPoint( x, currentY + 5 ) );
        r.LineTo( new PdfPoint( x, currentY - 5 ) );

        double lastLenX = x;

        double stairStep = 0;

        double branchY = 0;

        foreach (DataRow pdr in pdo)
        {
          double pass = (double)pdr["run_length"] * runFitGap;
          pass += x;

          // draw break mark
          r.MoveTo( new PdfPoint( pass, currentY + 5 ) );
          r.LineTo( new PdfPoint( pass, currentY - 5 ) );

          branchY = currentY - 15;

          // A tick less than 20 units right of the previous one gets its label dropped 10 lower so
          // labels do not overlap. branchY is reset for each outlet, but stairStep stays 10 once
          // set and adds that extra gap after the diagram.
          if (lastLenX + 20 > pass)
          {
            stairStep = 10;
            branchY -= 10;
          }

          // annotate break point in pipe in diagram
          PdfTextLine textLine = new PdfTextLine(this.docLayout.FontNormal, 12, pdr["run_length_str"].ToString(), new PdfPoint(pass, branchY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
          page.DrawingList.Add(textLine);

          // annotate piece balance, between last points or lastX and pass
          double middlePassX = (pass - lastLenX) / 2 + lastLenX;
          textLine = new PdfTextLine(this.docLayout.FontNormal, 12, pdr["center_length_str"].ToString(), new PdfPoint(middlePassX, currentY + 6)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
          page.DrawingList.Add(textLine );

          // set for next round
          lastLenX = pass;
        }

        page.DrawingList.Add( r );

        // print pipe ato or cut line for ends

        string ato = pr["end_prep"].ToString();

        {
          // Takes the first two characters of end_prep as the left and right end marks; a value
          // shorter than two characters makes Substring throw ArgumentOutOfRangeException.
          string s1 = ato.Substring(0, 1);
          string s2 = ato.Substring(1, 1);

          // left hand start end
          PdfTextLine textLine = new PdfTextLine(this.docLayout.FontNormal, 12, s1, new PdfPoint(x - 12, currentY - 4));
          page.DrawingList.Add(textLine);

          // from last point to end mark
          textLine = new PdfTextLine(this.docLayout.FontNormal, 12, s2, new PdfPoint(lastLenX + 5, currentY - 4));
          page.DrawingList.Add(textLine);

          // Moves below the diagram, 30 units plus any label stair step.
          currentY -= 30 + stairStep;
        }
      }

      double topStartY = currentY - 12;
      double leftMargin = this.LeftMargin * 4;
      double rightMargin = leftMargin + 450;

      // Grey band behind the two header lines, 22 high, starting 24 below currentY.
      PdfRectangle tr = new PdfRectangle(new PdfBounds(leftMargin - 4, currentY - 12 - 12, rightMargin, 22 + 0), this.colorGrey);
      page.DrawingList.Add(tr);

      writeOutlets( leftMargin , topStartY, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
      topStartY = topStartY - 10;

      writeOutlets(leftMargin, topStartY, "Length", "Length", "", "  Size ", "Position");
      topStartY -= 4;

      // Alternate rows, starting with the second, get a light stripe behind them.
      bool stripeMarker = false;

      foreach( DataRow pdr in pdo )
      {
        topStartY -= 12;
        if( stripeMarker )
        {
          page.DrawingList.Add( new PdfRectangle( new PdfBounds( leftMargin - 4, topStartY, rightMargin, 12 ), this.colorWhiteSmoke ) );
        }

        string writeFitting = pdr["rpt_fit_desc"].ToString();

        // Any description containing "No Fitting" is shortened to exactly that text.
        if( writeFitting.Contains( "No Fitting" ) )
        {
          writeFitting = "No Fitting";
        }

        writeOutlets( leftMargin, topStartY + 2, pdr["run_length_str"].ToString(), pdr["center_length_str"].ToString(), writeFitting, pdr["fitting_sizes_str"].ToString(), pdr["fitting_pos_str"].ToString() );

        stripeMarker = !stripeMarker;
      }

      // frame the data
      page.DrawingList.Add(new PdfRectangle(new PdfBounds(leftMargin - 4, topStartY - 2, rightMargin, currentY - topStartY), this.colorBlack, .5));
      // Leaves a 20-unit gap after the table.
      return topStartY - 20;
    }

    /// <summary>
    /// Writes five values on one line, with columns 0, 50, 100, 250 and 400 units right of x; only
    /// the first sets an explicit black fill.
    /// </summary>
    private void writeOutlets(double x, double y, string v1, string v2, string v3, string v4, string v5)
    {
      PdfTextLine textLine;

      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, v1, new PdfPoint( x, y) ) {FillColor = this.colorBlack};
      page.DrawingList.Add(textLine);

      x += 50;
      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, v2, new PdfPoint(x, y));
      page.DrawingList.Add(textLine);

      x += 50;
      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, v3, new PdfPoint(x, y));
      page.DrawingList.Add(textLine);

      x += 150;
      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, v4, new PdfPoint(x, y));
      page.DrawingList.Add(textLine);

      x += 150;
      textLine = new PdfTextLine(this.docLayout.FontNormal, 12, v5, new PdfPoint(x, y));
      page.DrawingList.Add(textLine);
    }

    /// <summary>
    /// Draws the weld total from outlet_count, right-aligned at the page's horizontal center, 23
    /// units below currentY, and returns that baseline.
    /// </summary>
    private double printWeldCount(double currentY, DataRow hr)
    {
      double lineHeight2 = 23;
      currentY = currentY - lineHeight2;

      // tinted rectangle behind to show grouping
      PdfRectangle r = new PdfRectangle(new PdfBounds(this.LeftMargin, currentY - 2,
                                                        this.pageWidth, lineHeight2 - 9), this.colorWhite);
      this.page.DrawingList.Add(r);

      PdfTextLine textLine = new PdfTextLine(this.docLayout.FontNormal, 12, res.Str("Total Number of Welds: ") + hr["outlet_count"].ToString(), new PdfPoint(this.pageWidth / 2, currentY)) { FillColor = this.colorBlack, Alignment = PdfTextAlignment.Right };
      this.page.DrawingList.Add(textLine);

      return currentY;
    }

    /// <summary>
    /// print a branch of spool detail across page
    /// </summary>
    /// <param name="currentY">where we start from</param>
    /// <param name="hr">dataset of branch headers</param>
    /// <returns>after this branch</returns>
    private double printLine(double currentY, DataRow hr)
    {
      // Draws a grey-banded bold line header 23 units below currentY: line name at the margin,
      // quantity 75 units right of it and pipe name 125 units right of it.
      double lineHeight2 = 23;
      currentY = currentY - lineHeight2;

      // tinted rectangle behind to show grouping
      double x = this.LeftMargin;
      PdfRectangle r = new PdfRectangle( new PdfBounds( x, currentY - 2,
                                                        this.pageWidth, lineHeight2 - 9 ), this.colorGrey );
      this.page.DrawingList.Add(r);

      PdfTextLine textLine = new PdfTextLine(this.docLayout.FontBold, 12, "  " + hr["line_name"].ToString(), new PdfPoint(x, currentY))
      {
        FillColor = PdfColorFactory.FromColor(System.Drawing.Color.Black)
      };
      this.page.DrawingList.Add(textLine);

      x += 75;
      textLine = new PdfTextLine(this.docLayout.FontBold, 12, res.Str("Qty:") + hr["qty"].ToString(), new PdfPoint(x, currentY));
      this.page.DrawingList.Add(textLine);

      x += 50;
      textLine = new PdfTextLine(this.docLayout.FontBold, 12, hr["pipe_name"].ToString(), new PdfPoint(x, currentY));
      this.page.DrawingList.Add(textLine);

      return currentY;
    }



    /// <summary>
    /// Print the outlets as 'fitting' sheet on the diagram
    /// </summary>
    /// <param name="currentY">out current Y level</param>
    /// <param name="pr">piece datarow that holds material</param>
    /// <param name="pdo">datarows of outlets</param>
    /// <param name="totalPipeLen">pipe length for init diagram scale</param>
    /// <returns>next y-level</returns>
    private double printOutletsNoImages( double currentY, DataRow pr, DataRowCollection pdo, double totalPipeLen )
    {
      // Same outlet table as printOutlets without the diagram or end marks. It starts 15 units
      // below currentY instead of 30 and leaves a 10-unit gap after the frame instead of 20.
      double widthAvailable = this.pageWidth - ( 4 * this.LeftMargin ) - ( 2 * this.RightMargin );
      double runFitGap = widthAvailable / totalPipeLen;

      double y1 = 0;
      double x = ( 4 * this.LeftMargin );

      foreach( DataRow pdr in pdo ) { y1 = (double)pdr[ "run_length" ]; }

      currentY = currentY - 15;

      double topStartY = currentY - 12;
      double leftMargin = this.LeftMargin * 4;
      double rightMargin = leftMargin + 450;

      PdfRectangle tr = new PdfRectangle(new PdfBounds(leftMargin - 4, currentY - 12 - 12, rightMargin, 22 + 0), this.colorGrey);
      page.DrawingList.Add(tr);

      writeOutlets( leftMargin, topStartY, "  Run", "Center ", "Fitting", "Fitting ", "Fitting ");
      topStartY = topStartY - 10;

      writeOutlets(leftMargin, topStartY, "Length", "Length", "", "  Size ", "Position");
      topStartY -= 4;

      bool stripeMarker = false;

      foreach( DataRow pdr in pdo )
      {
        // Each outlet row sits 12 units below the previous one, and rows alternate stripes as in
        // printOutlets.
        topStartY -= 12;
        if( stripeMarker )
        {
          page.DrawingList.Add( new PdfRectangle( new PdfBounds( leftMargin - 4, topStartY, rightMargin, 12 ), this.colorWhiteSmoke ) );
        }

        string writeFitting = pdr["rpt_fit_desc"].ToString();

        if( writeFitting.Contains( "No Fitting" ) )
        {
          writeFitting = "No Fitting";
        }

        writeOutlets( leftMargin, topStartY + 2, pdr["run_length_str"].ToString(), pdr["center_length_str"].ToString(), writeFitting, pdr["fitting_sizes_str"].ToString(), pdr["fitting_pos_str"].ToString());

        stripeMarker = !stripeMarker;
      }

      // frame the data
      page.DrawingList.Add( new PdfRectangle( new PdfBounds( leftMargin - 4, topStartY - 2, rightMargin, currentY - topStartY ), this.colorBlack, .5 ) );

      // Returns the level 10 units below the bottom of the last outlet row.
      return topStartY - 10;
    }
  }
}
