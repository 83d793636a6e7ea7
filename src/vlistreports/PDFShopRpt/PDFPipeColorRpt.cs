/*
 * Builds two PDF report sections about pipe for one colour code: a list of pipe pieces, and a
 * welded or threaded pipe summary. Each constructor reads its rows through ReportData. If there
 * are none, it returns without creating a page. Otherwise it walks the rows down the page, keeping
 * a running Y that each print helper lowers by its row height and returns. A per-page line count,
 * and changes in grouping columns between consecutive rows, decide when the current page gets its
 * footer and a new page with a Continued header begins. After each category and schedule group,
 * the summary also prints a table of piece counts read by that group's keys.
 */
using System;
using System.Data;
using System.Linq.Expressions;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Objects;
using PDFCommon;
using ZenbeRel;
using BelsaVia;

namespace PDFShopRpt
{
	/// <summary>
	/// Lists pipe pieces for a colour code. Any change in pipe_schedule or diameter_str between
	/// consecutive rows starts a new page, so a page holds a single diameter and schedule only when
	/// the rows arrive grouped by them.
	/// </summary>
	[Serializable]
	public class PipeSketchSummary2 : PdfLayoutPage
	{
		/// <summary>
		/// The page being drawn on. The print helpers add to its DrawingList, so it is reassigned
		/// at every break before any helper runs again.
		/// </summary>
		readonly PdfGeneratedPage page;
		public PipeSketchSummary2(PdfDocumentLayout pdfDocumentLayout, string color_code)
		{
			int lineNo = 1;
			// "none" means no row has been seen yet, so the first row is never treated as a change
			// of schedule or diameter.
			string old_pipe_schedule = "none";
			string old_diameter = "none";

			DataRowCollection drc = ReportData.readPipeSketchSummary2(color_code).Rows;
			// With no rows, init is never called and no page or footer is produced.
			if (drc.Count == 0) return;
			init(pdfDocumentLayout);

			page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

			string title = "Pipe Piece Summary";
			// The colour code "None" leaves the plain title; any other code X gives "Pipe Piece
			// Summary  [ Color: X ]".
			if (color_code != "None") title = title + "  [ Color: " + color_code + " ]";

			// Y falls as drawing moves down the page; it starts below the height pageHeader
			// returns.
			double currentY = pageHeight - pageHeader(page, title);
			currentY -= 2;  // skinny bar below header

			currentY = printPieceHeader(currentY, lineNo);
			lineNo++;
			currentY -= 1;  // print first piece detail under header

			foreach (DataRow dr in drc)
			{
				if (lineNo >= 43 || (old_pipe_schedule != dr["pipe_schedule"].ToString() && old_pipe_schedule != "none")
					|| (old_diameter != dr["diameter_str"].ToString() && old_diameter != "none"))
				{
					lineNo = 1;
					pageFooter(page);

					page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
					currentY = pageHeight - pageHeader(page, title + " (Continued)");
					currentY -= 2;  // skinny bar below header

					currentY = printPieceHeader(currentY, lineNo);
					lineNo++;
				}

				currentY = printPiece(currentY, dr, lineNo);
				lineNo++;

				// Saved only after the row is printed, so the next row is compared with this one.
				old_pipe_schedule = dr["pipe_schedule"].ToString();
				old_diameter = dr["diameter_str"].ToString();
			}

			// Closes the last page, since the loop adds footers only at breaks.
			pageFooter(page);
		}


		/// <summary>
		/// Draws one piece row 16 points below currentY on a white band 11 high, and returns the
		/// new Y for the next row.
		/// </summary>
		double printPiece(double currentY, DataRow pr, int lineNo)
		{
			double lineHeight = 16;
			currentY -= lineHeight;

			double currentX = LeftMargin + LeftMargin;
			PdfTextLine pl;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, 11), colorWhite);
			page.DrawingList.Add(r);

			// Qty is right-aligned at 2*LeftMargin+10, the same point as the Qty label in
			// printPieceHeader.
			currentX += 10;	// Qty
			pl = new PdfTextLine(docLayout.FontNormal, 12, pr["qty"].ToString(), new PdfPoint(currentX, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right};
			page.DrawingList.Add(pl);

			// Columns use fixed X positions: length at 110, description at 230, EP right-aligned
			// at 410, and No Fab right-aligned at pageWidth-100.
			currentX = 110; // piece len
			pl = new PdfTextLine(docLayout.FontNormal, 12, pr["piece_length_str"].ToString(), new PdfPoint(currentX, currentY));
			page.DrawingList.Add(pl);
			currentX += 120;
			
			string cat_len_str = pr["diameter_str"].ToString() + "  " + pr["pipe_schedule"].ToString();
			pl = new PdfTextLine(docLayout.FontNormal, 12, cat_len_str, new PdfPoint(currentX, currentY));
			page.DrawingList.Add(pl);
			currentX += 180;
	
			pl = new PdfTextLine(docLayout.FontNormal, 12, pr["end_prep"].ToString(), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);

			currentX += 150;

			pl = new PdfTextLine(docLayout.FontNormal, 12, pr["not_fabbed"].ToString(), new PdfPoint(pageWidth - 100, currentY)) {  Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);

			currentX += 50;

			return currentY;
		}


		/// <summary>
		/// Draws the bold column labels 23 points below currentY on a grey band 14 high, and
		/// returns that row's Y.
		/// </summary>
		double printPieceHeader(double currentY, int lineNo)
		{
			double lineHeight = 23;
			currentY -= lineHeight;

			PdfTextLine pl;
			double currentX = LeftMargin;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth, lineHeight - 9), colorGrey);
			page.DrawingList.Add(r);

			currentX += 10;	// Qty
			// The label sits at LeftMargin+10+LeftMargin, so its right edge lines up with the Qty
			// values.
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Qty"), new PdfPoint(currentX + LeftMargin, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);

			currentX = 110; // piece len
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Length"), new PdfPoint(currentX, currentY));
			page.DrawingList.Add(pl);
			currentX += 120;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Pipe Description"), new PdfPoint(currentX, currentY));
			page.DrawingList.Add(pl);
			currentX += 180;
	
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("EP"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 150;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("No Fab"), new PdfPoint(pageWidth - 100, currentY)) {  Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 50;

			return currentY;
		}

	}



	/// <summary>
	/// Summarises welded or threaded pipe for a colour code. It breaks pages on a change of
	/// category or schedule, and after each such group it prints that group's piece counts.
	/// </summary>
	[Serializable]
	public class PipeSummary : PdfLayoutPage
	{
		PdfGeneratedPage page;
		public PipeSummary(PdfDocumentLayout pdfDocumentLayout, int pipe_type, string color_code)
		{
			int lineNo = 1;
			string old_pipe_schedule = "none";
			string old_pipe_cat = "none";
			// Kept only so the piece-count query can be given the ended group's type.
			string old_pipe_type = "none";

			string title = "Welded Pipe Summary";
			// pipe_type 2 titles the report as threaded; any other value gives the welded title.
			if (pipe_type == 2) title = "Threaded Pipe Summary";
			if (color_code != "None") title = title + "  [ Color: " + color_code + " ]";

			DataRowCollection tdrc = ReportData.readPipeSummary_totals(pipe_type, color_code).Rows;
			if (tdrc.Count == 0) return;
			init(pdfDocumentLayout);

			page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

			double currentY = pageHeight - pageHeader(page, title);
			currentY -= 2;  // skinny bar below header

			// The first header is titled from the first row. Later headers use the row that starts
			// the new page, which after a group change is the new group's first row.
			currentY = printHeader(currentY, lineNo, tdrc[0]);
			lineNo++;
			currentY -= 1;  // print first line under header

			foreach (DataRow dr in tdrc)
			{
				// The schedule or category has just changed, so the piece counts for the group that ended are
				// printed first, using the category, schedule and type saved from its last row,
				// before the page break below.
				bool groupEnded = (old_pipe_schedule != dr["pipe_schedule"].ToString() && old_pipe_schedule != "none")
					|| (old_pipe_cat != dr["pipe_cat"].ToString() && old_pipe_cat != "none");
				if (groupEnded)
				{
					printGroupPieces();
				}

				// Only a schedule or category change or a full page forces a break here; unlike the piece
				// list, a change of type alone stays on the same page.
				if (lineNo >= 43 || groupEnded)
				{
					lineNo = 1;
					pageFooter(page);

					page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
					currentY = pageHeight - pageHeader(page, title + " (Continued)");
					currentY -= 2;  // skinny bar below header

					currentY = printHeader(currentY, lineNo, dr);
					lineNo++;
				}

				// Moving up 4 before printDetail lowers by 23 leaves detail rows 19 points apart.
				currentY += 4; // quarter line before piece detail lines
				currentY = printDetail(currentY, dr, lineNo);
				lineNo++;

				old_pipe_schedule = dr["pipe_schedule"].ToString();
				old_pipe_cat = dr["pipe_cat"].ToString();
				old_pipe_type = dr["pipe_type"].ToString();
			}

			// Prints the last group's counts. Since tdrc is not empty here, the saved values hold
			// the last row's keys rather than "none".
			printGroupPieces();

			pageFooter(page);

			// Prints the piece counts of the group that ended, by the category, schedule and type
			// saved from its last row.
			void printGroupPieces()
			{
				// As a local function, it shares currentY, lineNo and page with the constructor,
				// so its line count, Y position and any page it opens carry on into the main loop.
				DataRowCollection drc = ReportData.readPipeSummary_pieces(old_pipe_cat, old_pipe_schedule, old_pipe_type, color_code).Rows;
				if (drc.Count > 0)
				{
					// Leaves a 50-point gap between the summary rows and the piece-count table.
					currentY -= 50;
					currentY = printPiecesHeader(currentY, lineNo);
					foreach (DataRow drp in drc)
					{
						// Uses the same 43-line limit as the main loop, repeating only the
						// piece-count header on the new page.
						if (lineNo >= 43)
						{
							lineNo = 1;
							pageFooter(page);

							page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
							currentY = pageHeight - pageHeader(page, title + " (Continued)");
							currentY -= 2;  // skinny bar below header

							currentY = printPiecesHeader(currentY, lineNo);
							lineNo++;
						}
						currentY += 4; // quarter line before piece detail lines
						currentY = printPieces(currentY, drp, lineNo);
						lineNo++;
					}
				}
			}
		}


		/// <summary>
		/// Draws two bands. The first is a whitesmoke title band with category and schedule in
		/// 14-point bold. The second is a grey column-label band 16 points lower. Together they use
		/// 39 points, and the Y of the label row is returned.
		/// </summary>
		double printHeader(double currentY, int lineNo, DataRow dr)
		{
			double lineHeight = 23;
			currentY -= lineHeight;

			PdfTextLine pl;
			double currentX = LeftMargin;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhiteSmoke);
			page.DrawingList.Add(r);
			// For example, category "A" with schedule "40" gives the title "A 40".
			string pipe_stock_title_str = dr["pipe_cat"].ToString() + " " + dr["pipe_schedule"].ToString();
			pl = new PdfTextLine(docLayout.FontBold, 14, pipe_stock_title_str, new PdfPoint(currentX, currentY)) { FillColor = colorBlack };
			page.DrawingList.Add(pl);

			currentX = LeftMargin + LeftMargin;
			currentY -= 16;
			r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorGrey);
			page.DrawingList.Add(r);

			// Labels are right-aligned at 3*LeftMargin+2, 75, 175, 295, 415 and pageWidth-75.
			// printDetail places its values at the same points so the columns line up.
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Size"), new PdfPoint(currentX + LeftMargin + 2, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX = 75;
	
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Cuts"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Qty @ Length"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 120;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Total Length (Ft)"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 120;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Used (Ft)"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Scrap (Ft)"), new PdfPoint(pageWidth - 75, currentY)) {  Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);

			return currentY;
		}


		/// <summary>
		/// Draws one summary row 23 points below currentY. The three lengths are reformatted to two
		/// decimals, while size, cuts and quantity print as stored.
		/// </summary>
		double printDetail(double currentY, DataRow dr, int lineNo)
		{
			double lineHeight = 23;
			currentY -= lineHeight;

			PdfTextLine pl;
			double currentX = LeftMargin + LeftMargin;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhite);
			page.DrawingList.Add(r);

			pl = new PdfTextLine(docLayout.FontNormal, 12, dr["diameter_str"].ToString(), new PdfPoint(currentX + LeftMargin + 2, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX = 75;
	
			pl = new PdfTextLine(docLayout.FontNormal, 12, dr["cuts"].ToString(), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;

			string qty_and_length = dr["qty"].ToString() + " @ " + dr["pipe_stock_len_str"].ToString();
			pl = new PdfTextLine(docLayout.FontNormal, 12, qty_and_length, new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 120;

			// decimal.Parse reads the column's text in the current culture. A DBNull value becomes
			// an empty string, which throws FormatException. "0.00" turns 12.5 into "12.50".
			decimal len = decimal.Parse (dr["total_len"].ToString ());
			pl = new PdfTextLine(docLayout.FontNormal, 12, len.ToString ("0.00"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 120;

			decimal used = decimal.Parse (dr["used_in"].ToString ());
			pl = new PdfTextLine(docLayout.FontNormal, 12, used.ToString ("0.00"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;

			decimal scrap = decimal.Parse (dr["scrap"].ToString ());
			pl = new PdfTextLine(docLayout.FontNormal, 12, scrap.ToString ("0.00"), new PdfPoint(pageWidth - 75, currentY)) {  Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);

			return currentY;
		}


		/// <summary>
		/// Labels the piece-count table. Its grey band is only pageWidth/4-35 wide because the
		/// table has just two columns.
		/// </summary>
		double printPiecesHeader(double currentY, int lineNo)
		{
			double lineHeight = 23;
			currentY -= lineHeight;

			PdfTextLine pl;
			double currentX = LeftMargin + LeftMargin;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth / 4 - 35, lineHeight - 9), colorGrey);
			page.DrawingList.Add(r);

			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Size"), new PdfPoint(currentX + LeftMargin + 2, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right};
			page.DrawingList.Add(pl);
			currentX = 95;
	
			// "Total Pieces" is right-aligned at 95, where printPieces puts each count.
			pl = new PdfTextLine(docLayout.FontBold, 12, res.Str ("Total Pieces"), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;
           
			return currentY;
		}


		/// <summary>
		/// Draws one size and piece-count row 23 points below currentY on a full-width white band,
		/// and returns its Y.
		/// </summary>
		double printPieces(double currentY, DataRow dr, int lineNo)
		{
			double lineHeight = 23;
			currentY -= lineHeight;

			PdfTextLine pl;
			double currentX = LeftMargin + LeftMargin;

			PdfRectangle r = new PdfRectangle(new PdfBounds(currentX, currentY - 2, pageWidth - LeftMargin, lineHeight - 9), colorWhite);
			page.DrawingList.Add(r);

			pl = new PdfTextLine(docLayout.FontNormal, 12, dr["diameter_str"].ToString(), new PdfPoint(currentX + LeftMargin + 2, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX = 95;
	
			pl = new PdfTextLine(docLayout.FontNormal, 12, dr["pcs"].ToString(), new PdfPoint(currentX, currentY)) { Alignment = PdfTextAlignment.Right };
			page.DrawingList.Add(pl);
			currentX += 100;
           
			return currentY;
		}
	}
}
