/*
 * Renders a pipe network as a portrait PDF table, with one block per flow path and a two-row
 * section for each pipe in that path. The constructor loads the pipe, sprinkler and PRV tables and
 * scales the ten column-width fields to the page. It then walks each path's pipe rows, deciding
 * page breaks from precomputed heights before drawing each header or section. The drawing helpers
 * add rectangles and text lines to the page's DrawingList at positions measured down from a
 * running Y value. Font sizes and wrap lengths come from character-count width estimates, not
 * measured glyph widths. The width fields are shared by every drawing method, so they must be
 * scaled before anything is drawn or wrapped.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using ZenbeRel;
using BelsaVia;
using vCalcDataReports;

namespace vReportsNamespace
{
	/// <summary>
	/// All work happens in the constructor: building an instance produces the finished pages, and
	/// no other member needs to be called from outside.
	/// </summary>
	sealed class PipeSystemReport : CalcPdfLayoutPage
	{
		/// <summary>
		/// Colour of the thin rule drawn under each pipe section and at the end of each path.
		/// </summary>
		readonly IPdfColor pathDividerColor;
		/// <summary>
		/// These ten widths are only relative proportions. ScalePipeSystemWidthsToPortrait rescales
		/// all of them so their sum equals contentWidth, and DrawPipeHeader and DrawPipeSection lay
		/// the columns out left to right in this same order.
		/// </summary>
		double nodeWidth = 72;
		double elevationWidth = 50;
		double kFactorWidth = 50;
		double flowWidth = 64;
		double idWidth = 58;
		double componentsWidth = 118;
		double lengthsWidth = 62;
		double cFactorWidth = 56;
		double pressureWidth = 76;
		double notesWidth = 150;

		internal PipeSystemReport( CalcPdfDocumentLayout documentLayout )
			: base( documentLayout )
		{
			pathDividerColor = PdfColorFactory.FromColor( Color.DarkGray );

			// The sprinkler and PRV tables are read here because the per-pipe loop calls
			// sprinklers.getKFactor and looks up prv.PRVMap for every row.
			table.simplePipes.createPrintout( long.MinValue );
			table.sprinklers.read();
			table.prv.read();

			// With no paths, the constructor returns before BeginPage, so the report adds no page
			// at all.
			if( table.simplePipes.paths == null || table.simplePipes.paths.Count == 0 )
				return;

			double currentY;
			PdfGeneratedPage page = BeginPage( "Pipe System", false, out currentY );
			// This must run before the first WrapCellLines call and before any drawing, because
			// both read componentsWidth and the other width fields.
			ScalePipeSystemWidthsToPortrait();
			double pipeHeaderHeight = GetPipeHeaderHeight();
			// Both heights are computed once and reused in every path's keep-together test.
			double minimumSectionHeight = GetMinimumPipeSectionHeight();

			foreach( KeyValuePair<long, List<DataRow>> kvp in table.simplePipes.paths )
			{
				// Gap reserved for the path title, with at least 14 points. For example, a
				// Header2FontSize of 12 gives 16, and a size of 8 gives 14.
				double pathHeadingHeight = Math.Max( documentLayout.Header2FontSize + 4.0, 14.0 );
				double firstSectionHeadingHeight = Math.Max( documentLayout.Header2FontSize + 2.0, 10.0 );
				// The first pipe must fit on the page with its heading, column header and 12
				// points of slack, or the path starts on a new page. This keeps a path title from
				// being left alone at the bottom of a page.
				double minimumStartHeight = pathHeadingHeight + firstSectionHeadingHeight + pipeHeaderHeight + minimumSectionHeight + 12.0;
				if( NeedsPage( currentY, minimumStartHeight ) )
				{
					EndPage( page );
					page = BeginPage( "Pipe System", false, out currentY );
				}

				// The Y value is lowered before drawing, so the heading sits inside the reserved
				// band. The second subtraction then only leaves a gap before the column header.
				currentY -= pathHeadingHeight;
				DrawSectionHeading( page, currentY, res.Str( "Path" ) + " " + kvp.Key.ToString() );
				currentY -= firstSectionHeadingHeight;
				currentY = DrawPipeHeader( page, currentY );

				// Holds the absolute flow of the previous pipe in this path, so flowAdded is the
				// step increase. Flows of 10, 25 and -40 give added flows of 10, 15 and 15. It
				// resets to zero for every path.
				double flowAddedTotal = 0;
				// This uses the same scaling call and minimum as DrawPipeSection and
				// GetMinimumPipeSectionHeight. The section heights computed here therefore match
				// what is drawn.
				double dataFontSize = ScaleLandscapeFontForPortrait( documentLayout.GridDataFontSize, 4.5 );
				double lineHeight = dataFontSize + 2.0;
				foreach( DataRow pipe in kvp.Value )
				{
					// These unboxing casts need the columns to hold exactly double, long or
					// string. A DBNull in any of them throws InvalidCastException.
					double flow = ( double )pipe["flow"];
					double flowAdded = Math.Abs( flow ) - flowAddedTotal;
					flowAddedTotal = Math.Abs( flow );

					string topNode;
					double topNodeElevation;
					long topNodeId;
					double topNodePressure;

					string bottomNode;
					double bottomNodeElevation;
					long bottomNodeId;
					double bottomNodePressure;

					double totalPressure = ( double )pipe["pe"];
					double frictionalPressure = ( double )pipe["pf"];
					// The sign of flow decides which node is shown on top. With negative flow, the
					// start node goes on top and pe and pf are negated, so -3.5 is shown as 3.5.
					// With zero or positive flow, the end node goes on top and the values stay as
					// stored.
					if( flow < 0 )
					{
						totalPressure *= -1;
						frictionalPressure *= -1;

						topNode = ( string )pipe["startNodeName"];
						topNodeElevation = ( double )pipe["start_elevation"];
						topNodeId = ( long )pipe["start"];
						topNodePressure = ( double )pipe["start_pressure"];

						bottomNode = ( string )pipe["endNodeName"];
						bottomNodeElevation = ( double )pipe["end_elevation"];
						bottomNodeId = ( long )pipe["end"];
						bottomNodePressure = ( double )pipe["end_pressure"];
					}
					else
					{
						topNode = ( string )pipe["endNodeName"];
						topNodeElevation = ( double )pipe["end_elevation"];
						topNodeId = ( long )pipe["end"];
						topNodePressure = ( double )pipe["end_pressure"];

						bottomNode = ( string )pipe["startNodeName"];
						bottomNodeElevation = ( double )pipe["start_elevation"];
						bottomNodeId = ( long )pipe["start"];
						bottomNodePressure = ( double )pipe["start_pressure"];
					}

					List<string> notes = new List<string>();
					// Pump and curve notes appear only when their value is non-zero, so most pipes
					// have no notes.
					if( Math.Abs( ( double )pipe["pump_effect"] ) > 0 )
						notes.Add( res.Str( "Pump Effect:" ) + " " + ConvertMetricImperial.formatPressure( ( double )pipe["pump_effect"], "N2" ) + " " + ConvertMetricImperial.strPsi );
					if( Math.Abs( ( double )pipe["curve_effect"] ) > 0 )
						notes.Add( res.Str( "Curve Effect:" ) + " " + ConvertMetricImperial.formatPressure( ( double )pipe["curve_effect"], "N2" ) + " " + ConvertMetricImperial.strPsi );
					// A PRV note is added only when the bottom node has an entry in PRVMap and its
					// pressure is above that setting. The excess is shown with a leading minus: a
					// pressure of 80 against a setting of 65 prints "-15.00".
					if( table.prv.PRVMap.ContainsKey( bottomNodeId ) && bottomNodePressure > table.prv.PRVMap[bottomNodeId] )
						notes.Add( res.Str( "PRV Active:" ) + " -" + ConvertMetricImperial.formatPressure( bottomNodePressure - table.prv.PRVMap[bottomNodeId], "N2" ) + " " + ConvertMetricImperial.strPsi );

					// A null components value becomes empty text, which WrapCellLines turns into a
					// single empty line.
					string componentText = pipe["components"] == DBNull.Value ? string.Empty : pipe["components"].ToString();
					string[] componentLines = WrapCellLines( componentText, componentsWidth, dataFontSize );
					// The section is at least three lines tall and grows with whichever of
					// components or notes needs more lines.
					int noteLineCount = Math.Max( 3, Math.Max( componentLines.Length, notes.Count ) );
					// At a data font size of 6, the line height is 8. Three lines give max(24, 32)
					// = 32, and five component lines give 48.
					double sectionHeight = Math.Max( dataFontSize * 2.0 + 12.0, noteLineCount * lineHeight + 8 );
					// This is the full height needed on a new page to repeat the heading and
					// column header above this section. It is tested against a fresh page only
					// after a break.
					double minimumBlockHeight = pathHeadingHeight + firstSectionHeadingHeight + pipeHeaderHeight + sectionHeight + 8;

					// If the section will not fit, it moves to a new page that repeats the path
					// heading and column header. When even a fresh page cannot hold the heading,
					// header and this section together, they are not repeated, so the section gets the whole page.
					if( NeedsPage( currentY, sectionHeight + 8 ) )
					{
						EndPage( page );
						page = BeginPage( "Pipe System", false, out currentY );
						if( !NeedsPage( currentY, minimumBlockHeight ) )
						{
							currentY -= pathHeadingHeight;
							DrawSectionHeading( page, currentY, res.Str( "Path" ) + " " + kvp.Key.ToString() + " (" + res.Str( "continued" ) + ")" );
							currentY -= firstSectionHeadingHeight;
							currentY = DrawPipeHeader( page, currentY );
						}
					}

					// Arguments follow DrawPipeSection's parameter order. The three pressure
					// strings fill the rows of the pressure triple cell from top to bottom. Pf per
					// length is left blank when the length is zero, so no division by zero occurs.
					currentY = DrawPipeSection(
						page,
						currentY,
						topNode,
						topNodeElevation.ToString( "N2" ),
						Convert.ToString( table.sprinklers.getKFactor( topNodeId ) ),
						flowAdded.ToString( "N2" ),
						pipe["diameter"].ToString(),
						componentLines,
						( ( double )pipe["pipe_length"] ).ToString( "N2" ),
						( ( double )pipe["eql"] ).ToString( "N2" ),
						( ( double )pipe["length"] ).ToString( "N2" ),
						( ( long )pipe["c_factor"] ).ToString( "N0" ),
						ConvertMetricImperial.formatPressure( topNodePressure, "N2" ),
						ConvertMetricImperial.formatPressure( totalPressure, "N2" ),
						ConvertMetricImperial.formatPressure( frictionalPressure, "N2" ),
						notes.ToArray(),
						bottomNode,
						bottomNodeElevation.ToString( "N2" ),
						Math.Abs( flow ).ToString( "N2" ),
						ConvertMetricImperial.InchtoMm( ( double )pipe["internal_diameter"], false ).ToString( "N3" ),
						( double )pipe["length"] != 0 ? ( frictionalPressure / ( double )pipe["length"] ).ToString( "N3" ) : string.Empty,
						sectionHeight );

					// DrawPathDivider returns currentY unchanged. The rule after each section
					// therefore takes no vertical space, and the call after the loop draws at the
					// same Y as the last pipe's rule.
					currentY = DrawPathDivider( page, currentY );
				}

				currentY = DrawPathDivider( page, currentY );
			}

			// Earlier pages are ended just before each new BeginPage. Only the last open page
			// needs ending here.
			EndPage( page );
		}

		/// <summary>
		/// Scales every width by contentWidth / total and rounds each to 2 decimals. Any rounding
		/// residue is added to notes, so the columns sum to contentWidth. With the default total of
		/// 756 and a contentWidth of 540, the scale is about 0.714, and nodeWidth 72 becomes 51.43.
		/// </summary>
		void ScalePipeSystemWidthsToPortrait()
		{
			// The array order must match the write-back below. A new column has to be added in
			// both places.
			double[] widths = new[] { nodeWidth, elevationWidth, kFactorWidth, flowWidth, idWidth, componentsWidth, lengthsWidth, cFactorWidth, pressureWidth, notesWidth };
			double originalTotalWidth = 0;
			for( int i = 0; i < widths.Length; i++ )
				originalTotalWidth += widths[ i ];

			// Guards the division below. With the positive defaults, the total is 756.
			if( originalTotalWidth <= 0 )
				return;

			double scale = contentWidth / originalTotalWidth;
			double scaledTotalWidth = 0;
			for( int i = 0; i < widths.Length; i++ )
			{
				widths[ i ] = Math.Round( widths[ i ] * scale, 2 );
				scaledTotalWidth += widths[ i ];
			}

			// The rounding difference goes into the last column, so the right edge lines up with
			// the page content width.
			widths[ widths.Length - 1 ] += Math.Round( contentWidth - scaledTotalWidth, 2 );
			nodeWidth = widths[ 0 ];
			elevationWidth = widths[ 1 ];
			kFactorWidth = widths[ 2 ];
			flowWidth = widths[ 3 ];
			idWidth = widths[ 4 ];
			componentsWidth = widths[ 5 ];
			lengthsWidth = widths[ 6 ];
			cFactorWidth = widths[ 7 ];
			pressureWidth = widths[ 8 ];
			notesWidth = widths[ 9 ];
		}

		/// <summary>
		/// Must give the same height DrawPipeHeader draws. Both use a line spacing of the scaled
		/// font plus 1, a top row of max(3·s+4, 20) and a bottom row of max(2·s+6, 18). With s = 8,
		/// that is 28 + 22 = 50.
		/// </summary>
		double GetPipeHeaderHeight()
		{
			double headerFontSize = ScaleLandscapeFontForPortrait( docLayout.GridHeaderFontSize, 5.0 ) + 1.0;
			double topHeight = Math.Max( headerFontSize * 3.0 + 4.0, 20.0 );
			double bottomHeight = Math.Max( headerFontSize * 2.0 + 6.0, 18.0 );
			return topHeight + bottomHeight;
		}

		/// <summary>
		/// This equals the constructor's sectionHeight with the line count at its floor of 3.
		/// Because noteLineCount is never below 3, no section is shorter than this.
		/// </summary>
		double GetMinimumPipeSectionHeight()
		{
			double dataFontSize = ScaleLandscapeFontForPortrait( docLayout.GridDataFontSize, 4.5 );
			double lineHeight = dataFontSize + 2.0;
			return Math.Max( dataFontSize * 2.0 + 12.0, 3 * lineHeight + 8 );
		}

		/// <summary>
		/// A filled 0.4-point bar across the content width. Its bounds run upward from currentY, so
		/// it overlaps the bottom border of the section just drawn instead of taking new space.
		/// </summary>
		double DrawPathDivider( PdfGeneratedPage page, double currentY )
		{
			double dividerHeight = 0.4;
			page.DrawingList.Add(
				new PdfRectangle(
					new PdfBounds( LeftMargin, currentY, contentWidth, dividerHeight ),
					pathDividerColor,
					dividerHeight ) );
			return currentY;
		}

		/// <summary>
		/// Draws a two-row header. Components, lengths, pressure and notes are drawn once at full
		/// header height in the first pass, so the second pass skips or stops before them. It
		/// returns the Y just below the header.
		/// </summary>
		double DrawPipeHeader( PdfGeneratedPage page, double topY )
		{
			double headerFontSize = ScaleLandscapeFontForPortrait( docLayout.GridHeaderFontSize, 5.0 );
			double headerLineSpacing = headerFontSize + 1.0;
			double topRowHeight = Math.Max( headerLineSpacing * 3.0 + 4.0, 20.0 );
			double bottomRowHeight = Math.Max( headerLineSpacing * 2.0 + 6.0, 18.0 );
			double totalHeight = topRowHeight + bottomRowHeight;
			double x = LeftMargin;

			DrawCell( page, x, topY, nodeWidth, topRowHeight, res.Str( "Start Node" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += nodeWidth;
			DrawCell( page, x, topY, elevationWidth, topRowHeight, res.Str( "Elevation" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += elevationWidth;
			DrawCell( page, x, topY, kFactorWidth, topRowHeight, res.Str( "K-Factor" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += kFactorWidth;
			DrawMultiLineMergedCell( page, x, topY, flowWidth, topRowHeight, new[] { res.Str( "Flow added" ), res.Str( "this step (q)" ) }, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, true, true );
			x += flowWidth;
			DrawCell( page, x, topY, idWidth, topRowHeight, res.Str( "Nominal ID" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += idWidth;
			// This spans both header rows. The second row therefore only steps over its x range
			// and draws nothing there.
			DrawMultiLineMergedCell( page, x, topY, componentsWidth, totalHeight, new[] { res.Str( "Fittings quantity" ), res.Str( "and length" ) }, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, true );
			x += componentsWidth;
			DrawTripleCell( page, x, topY, lengthsWidth, totalHeight, "L " + ConvertMetricImperial.strFeet, "F " + ConvertMetricImperial.strFeet, "T " + ConvertMetricImperial.strFeet, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor );
			x += lengthsWidth;
			DrawCell( page, x, topY, cFactorWidth, topRowHeight, res.Str( "C Factor" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += cFactorWidth;
			DrawPressureTripleCell( page, x, topY, pressureWidth, totalHeight, headerFontSize, docLayout.FontGridHeader, docLayout.FontGridHeaderItalic, docLayout.GridHeaderColor );
			x += pressureWidth;
			DrawMultiLineMergedCell( page, x, topY, notesWidth, totalHeight, new[] { res.Str( "Notes" ) }, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, true );

			// The second row restarts at the left margin, one top-row height lower. It only draws
			// cells in columns that were not drawn at full height.
			x = LeftMargin;
			topY -= topRowHeight;

			DrawCell( page, x, topY, nodeWidth, bottomRowHeight, res.Str( "End Node" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += nodeWidth;
			DrawCell( page, x, topY, elevationWidth, bottomRowHeight, string.Empty, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += elevationWidth;
			DrawCell( page, x, topY, kFactorWidth, bottomRowHeight, string.Empty, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += kFactorWidth;
			DrawCenteredWrappedHeaderCell( page, x, topY, flowWidth, bottomRowHeight, new[] { res.Str( "Total Flow" ), "(Q)" }, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, 1.0 );
			x += flowWidth;
			DrawCell( page, x, topY, idWidth, bottomRowHeight, res.Str( "Actual ID" ), headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );
			x += idWidth;
			x += componentsWidth;
			x += lengthsWidth;
			// This is the last bottom-row cell. The pressure and notes columns to its right were
			// already drawn at full height.
			DrawCell( page, x, topY, cFactorWidth, bottomRowHeight, "Pf/" + ConvertMetricImperial.strFootMeter, headerFontSize, docLayout.FontGridHeader, docLayout.GridHeaderColor, PdfTextAlignment.Center );

			return topY - bottomRowHeight;
		}

		double DrawPipeSection(
			PdfGeneratedPage page,
			double topY,
			string topNode,
			string topElevation,
			string kFactor,
			string flowAdded,
			string nominalId,
			string[] components,
			string pipeLength,
			string eql,
			string totalLength,
			string cFactor,
			string totalPressure,
			string elevationPressure,
			string frictionPressure,
			string[] notes,
			string bottomNode,
			string bottomElevation,
			string totalFlow,
			string actualId,
			string pfPerLength,
			double sectionHeight )
		{
			// The top row takes half the height rounded to 2 decimals, and the bottom row takes
			// the rest, so the two always add up to sectionHeight. A height of 40 splits into 20
			// and 20.
			double topRowHeight = Math.Round( sectionHeight / 2.0, 2 );
			double bottomRowHeight = sectionHeight - topRowHeight;

			double dataFontSize = ScaleLandscapeFontForPortrait( docLayout.GridDataFontSize, 4.5 );
			double x = LeftMargin;
			// The bottom-row K-factor cell is filled grey because only the top node's K-factor is
			// shown.
			IPdfColor emptyElevationBackgroundColor = colorGrey;

			DrawCell( page, x, topY, nodeWidth, topRowHeight, topNode, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += nodeWidth;
			DrawCell( page, x, topY, elevationWidth, topRowHeight, topElevation, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += elevationWidth;
			DrawCell( page, x, topY, kFactorWidth, topRowHeight, kFactor, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += kFactorWidth;
			DrawCell( page, x, topY, flowWidth, topRowHeight, flowAdded, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += flowWidth;
			DrawCell( page, x, topY, idWidth, topRowHeight, nominalId, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += idWidth;
			// Components use the variant that neither normalizes nor shrinks text. The lines
			// arrive already wrapped to componentsWidth by WrapCellLines.
			DrawMultiLineMergedCell_custom( page, x, topY, componentsWidth, sectionHeight, components, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, false );
			x += componentsWidth;
			DrawTripleCell( page, x, topY, lengthsWidth, sectionHeight, pipeLength, eql, totalLength, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor );
			x += lengthsWidth;
			DrawCell( page, x, topY, cFactorWidth, topRowHeight, cFactor, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += cFactorWidth;
			DrawTripleCell( page, x, topY, pressureWidth, sectionHeight, totalPressure, elevationPressure, frictionPressure, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor );
			x += pressureWidth;
			DrawMultiLineMergedCell( page, x, topY, notesWidth, sectionHeight, notes, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, false, true );

			x = LeftMargin;
			topY -= topRowHeight;

			DrawCell( page, x, topY, nodeWidth, bottomRowHeight, bottomNode, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += nodeWidth;
			DrawCell( page, x, topY, elevationWidth, bottomRowHeight, bottomElevation, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += elevationWidth;
			DrawCell( page, x, topY, kFactorWidth, bottomRowHeight, string.Empty, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left, emptyElevationBackgroundColor );
			x += kFactorWidth;
			DrawCell( page, x, topY, flowWidth, bottomRowHeight, totalFlow, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += flowWidth;
			DrawCell( page, x, topY, idWidth, bottomRowHeight, actualId, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );
			x += idWidth;
			x += componentsWidth;
			x += lengthsWidth;
			DrawCell( page, x, topY, cFactorWidth, bottomRowHeight, pfPerLength, dataFontSize, docLayout.FontGridData, docLayout.GridDataColor, PdfTextAlignment.Left );

			return topY - bottomRowHeight;
		}

		/// <summary>
		/// The optional fill is added before the 0.25-point border, so the border is drawn over it.
		/// Blank text leaves only the box. Text is top-anchored two points below the cell top and
		/// shrunk to fit, with 6 points of padding for left alignment and 4 otherwise.
		/// </summary>
		void DrawCell( PdfGeneratedPage page, double x, double topY, double width, double height, string text, double fontSize, string fontName, IPdfColor fontColor, PdfTextAlignment alignment, IPdfColor backgroundColor = null )
		{
			PdfBounds cellBounds = new PdfBounds( x, topY - height, width, height );
			if( backgroundColor != null )
				page.DrawingList.Add( new PdfRectangle( cellBounds, backgroundColor ) );
			page.DrawingList.Add( new PdfRectangle( cellBounds, colorBlack, 0.25 ) );

			if( string.IsNullOrWhiteSpace( text ) )
				return;

			string cellText = NormalizeCellText( text );
			double drawnFontSize = GetFittedCellFontSize( cellText, width, fontSize, alignment == PdfTextAlignment.Left ? 6 : 4, 2.5 );
			double textX = alignment == PdfTextAlignment.Left ? x + 2 : x + width / 2.0;
			PdfTextLine textLine = new PdfTextLine( fontName, drawnFontSize, cellText, new PdfPoint( textX, topY - drawnFontSize - 2 ) ) { Alignment = alignment, FillColor = fontColor };
			page.DrawingList.Add( textLine );
		}

		/// <summary>
		/// Null or empty lines are treated as one empty line. When center or verticalCenter is set,
		/// the block of n·(size+1) points is centered: at height 50 with two 7-point lines, the
		/// first line sits at topY - 19. Otherwise the first line sits at topY - 4.
		/// </summary>
		void DrawMultiLineMergedCell( PdfGeneratedPage page, double x, double topY, double width, double height, string[] lines, double fontSize, string fontName, IPdfColor fontColor, bool center, bool verticalCenter = false )
		{
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - height, width, height ), colorBlack, 0.25 ) );
			string[] safeLines = lines == null || lines.Length == 0 ? new[] { string.Empty } : lines;
			double lineSpacing = fontSize + 1.0;
			double textBlockHeight = safeLines.Length * lineSpacing;
			double firstLineTopY = center || verticalCenter ? topY - ( height - textBlockHeight ) / 2.0 - 2.0 : topY - 4.0;

			for( int i = 0; i < safeLines.Length; i++ )
			{
				string text = NormalizeCellText( safeLines[ i ] );
				double drawnFontSize = GetFittedCellFontSize( text, width, fontSize, center ? 4 : 6, 2.5 );
				double textX = center ? x + width / 2.0 : x + 2;
				PdfTextLine textLine = new PdfTextLine( fontName, drawnFontSize, text, new PdfPoint( textX, firstLineTopY - i * lineSpacing ) ) { Alignment = center ? PdfTextAlignment.Center : PdfTextAlignment.Left, FillColor = fontColor };
				page.DrawingList.Add( textLine );
			}
		}

		/// <summary>
		/// Unlike DrawMultiLineMergedCell, this keeps the text as given, uses the requested font
		/// size for every line and starts 5 points lower. Lines that do not fit are not shrunk.
		/// </summary>
		void DrawMultiLineMergedCell_custom( PdfGeneratedPage page, double x, double topY, double width, double height, string[] lines, double fontSize, string fontName, IPdfColor fontColor, bool center )
		{
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - height, width, height ), colorBlack, 0.25 ) );

			string[] safeLines = lines == null || lines.Length == 0 ? new[] { string.Empty } : lines;
			double lineSpacing = fontSize + 1.0;
			double textBlockHeight = safeLines.Length * lineSpacing;
			double firstLineTopY = center ? topY - ( height - textBlockHeight ) / 2.0 - 2.0 : topY - 4.0;
			firstLineTopY -= 5.0;

			for( int i = 0; i < safeLines.Length; i++ )
			{
				double textX = center ? x + width / 2.0 : x + 2;
				PdfTextLine textLine = new PdfTextLine( fontName, fontSize, safeLines[ i ], new PdfPoint( textX, firstLineTopY - i * lineSpacing ) ) { Alignment = center ? PdfTextAlignment.Center : PdfTextAlignment.Left, FillColor = fontColor };
				page.DrawingList.Add( textLine );
			}
		}

		/// <summary>
		/// The outer box is split into thirds by two 0.2-point grey rules, and each string goes at
		/// the top of its third. A height of 48 gives rows of 16.
		/// </summary>
		void DrawTripleCell( PdfGeneratedPage page, double x, double topY, double width, double height, string line1, string line2, string line3, double fontSize, string fontName, IPdfColor fontColor )
		{
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - height, width, height ), colorBlack, 0.25 ) );

			double rowHeight = height / 3.0;
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - rowHeight, width, 0.2 ), colorGrey, 0.2 ) );
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - rowHeight * 2.0, width, 0.2 ), colorGrey, 0.2 ) );

			DrawCenteredLine( page, x, topY, width, rowHeight, line1, fontSize, fontName, fontColor );
			DrawCenteredLine( page, x, topY - rowHeight, width, rowHeight, line2, fontSize, fontName, fontColor );
			DrawCenteredLine( page, x, topY - rowHeight * 2.0, width, rowHeight, line3, fontSize, fontName, fontColor );
		}

		/// <summary>
		/// Blank text draws nothing. Otherwise the line is centered horizontally, with its baseline
		/// one point plus the fitted font size below topY.
		/// </summary>
		void DrawCenteredLine( PdfGeneratedPage page, double x, double topY, double width, double height, string text, double fontSize, string fontName, IPdfColor fontColor )
		{
			if( string.IsNullOrWhiteSpace( text ) )
				return;

			string lineText = NormalizeCellText( text );
			double drawnFontSize = GetFittedCellFontSize( lineText, width, fontSize, 4, 2.5 );
			PdfTextLine textLine = new PdfTextLine( fontName, drawnFontSize, lineText, new PdfPoint( x + width / 2.0, topY - drawnFontSize - 1.0 ) ) { Alignment = PdfTextAlignment.Center, FillColor = fontColor };
			page.DrawingList.Add( textLine );
		}

		/// <summary>
		/// Each header row reads as a label followed by an italic P with a subscript letter, built
		/// from separate text pieces.
		/// </summary>
		void DrawPressureTripleCell( PdfGeneratedPage page, double x, double topY, double width, double height, double fontSize, string fontName, string italicFontName, IPdfColor fontColor )
		{
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - height, width, height ), colorBlack, 0.25 ) );

			double rowHeight = height / 3.0;
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - rowHeight, width, 0.2 ), colorGrey, 0.2 ) );
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - rowHeight * 2.0, width, 0.2 ), colorGrey, 0.2 ) );

			DrawCenteredPressureLine( page, x, topY, width, res.Str( "total" ), "t", fontSize, fontName, italicFontName, fontColor );
			DrawCenteredPressureLine( page, x, topY - rowHeight, width, res.Str( "elev" ), "e", fontSize, fontName, italicFontName, fontColor );
			DrawCenteredPressureLine( page, x, topY - rowHeight * 2.0, width, res.Str( "frict" ), "f", fontSize, fontName, italicFontName, fontColor );
		}

		/// <summary>
		/// Mixed fonts and sizes cannot share one text line, so each piece is placed by estimated
		/// widths and the group is centered in the cell. At size 6, the subscript size is max(4,
		/// 3.7) = 4, the gap is 1.0 and the subscript baseline drops 1.4 points.
		/// </summary>
		void DrawCenteredPressureLine( PdfGeneratedPage page, double x, double topY, double width, string label, string subscript, double fontSize, string fontName, string italicFontName, IPdfColor fontColor )
		{
			double mainFontSize = fontSize;
			double subscriptFontSize = Math.Max( 4.0, Math.Round( fontSize * 0.62, 1 ) );
			double subscriptOffset = Math.Max( 1.0, Math.Round( fontSize * 0.16, 1 ) );

			double labelWidth = EstimateTextWidth( label, fontSize, 0.46 );
			double openParenWidth = EstimateTextWidth( "(", fontSize, 0.30 );
			double pWidth = EstimateTextWidth( "P", mainFontSize, 0.52 );
			double subscriptWidth = EstimateTextWidth( subscript, subscriptFontSize, 0.38 );
			// The P and its subscript share a slot as wide as the larger of P alone or 0.62 of P
			// plus the subscript. This slot keeps the closing parenthesis clear of the subscript.
			double pressureGroupWidth = Math.Max( pWidth, pWidth * 0.62 + subscriptWidth );
			double closeParenWidth = EstimateTextWidth( ")", fontSize, 0.30 );

			double totalWidth = labelWidth + subscriptOffset + openParenWidth + pressureGroupWidth + closeParenWidth;
			double startX = x + ( width - totalWidth ) / 2.0;
			double baselineY = topY - fontSize - 1.0;

			double labelX = startX;
			double openParenX = labelX + labelWidth + subscriptOffset;
			double pX = openParenX + openParenWidth + ( pressureGroupWidth - pWidth ) / 2.0;
			double subscriptX = pX + pWidth * 0.56;
			double closeParenX = openParenX + openParenWidth + pressureGroupWidth;
			double subscriptBaselineY = baselineY - Math.Max( 1.2, Math.Round( fontSize * 0.24, 1 ) );

			PdfTextLine labelLine = new PdfTextLine( fontName, fontSize, label, new PdfPoint( labelX, baselineY ) ) { Alignment = PdfTextAlignment.Left, FillColor = fontColor };
			page.DrawingList.Add( labelLine );

			PdfTextLine openParenLine = new PdfTextLine( fontName, fontSize, "( ", new PdfPoint( openParenX, baselineY ) ) { Alignment = PdfTextAlignment.Left, FillColor = fontColor };
			page.DrawingList.Add( openParenLine );

			PdfTextLine pLine = new PdfTextLine( italicFontName, mainFontSize, "P", new PdfPoint( pX, baselineY ) ) { Alignment = PdfTextAlignment.Left, FillColor = fontColor };
			page.DrawingList.Add( pLine );

			PdfTextLine subscriptLine = new PdfTextLine( fontName, subscriptFontSize, subscript, new PdfPoint( subscriptX, subscriptBaselineY ) ) { Alignment = PdfTextAlignment.Left, FillColor = fontColor };
			page.DrawingList.Add( subscriptLine );

			PdfTextLine closeParenLine = new PdfTextLine( fontName, fontSize, " )", new PdfPoint( closeParenX, baselineY ) ) { Alignment = PdfTextAlignment.Left, FillColor = fontColor };
			page.DrawingList.Add( closeParenLine );
		}

		/// <summary>
		/// The estimate is character count × max(1, size × factor), and null counts as zero
		/// characters. "total" at size 6 with factor 0.46 gives 5 × 2.76 = 13.8.
		/// </summary>
		double EstimateTextWidth( string text, double fontSize, double widthFactor )
		{
			return ( text ?? string.Empty ).Length * Math.Max( 1.0, fontSize * widthFactor );
		}

		/// <summary>
		/// Counts how many characters fit after 4 points of padding at 0.55 × size per character,
		/// truncated and raised to minimum. A width of 84 at size 6 gives (80 / 3.3) → 24.
		/// </summary>
		int GetMaxCellLength( double width, double fontSize, int minimum = 4 )
		{
			int maxLength = ( int )( ( width - 4.0 ) / Math.Max( 1.0, fontSize * 0.55 ) );
			return Math.Max( minimum, maxLength );
		}

		/// <summary>
		/// Blank text gives a single empty line. Other text is split on CRLF, CR or LF with empty
		/// entries dropped, so "a\n\nb" gives two lines.
		/// </summary>
		string[] SplitLines( string text )
		{
			if( string.IsNullOrWhiteSpace( text ) )
				return new[] { string.Empty };

			string[] lines = text.Split( new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries );
			if( lines.Length == 0 )
				return new[] { string.Empty };
			return lines;
		}

		/// <summary>
		/// Returns only the normalized text. maxLength does not affect the result.
		/// </summary>
		string FitCellText( string text, int maxLength )
		{
			return NormalizeCellText( text );
		}

		/// <summary>
		/// Centers the block vertically, counting one full font size for the first line plus the
		/// line spacing for each further line, then shifts it down by downwardOffset. At height 22,
		/// size 7 and two lines, the baselines are topY - 11.5 and topY - 19.5.
		/// </summary>
		void DrawCenteredWrappedHeaderCell( PdfGeneratedPage page, double x, double topY, double width, double height, string[] lines, double fontSize, string fontName, IPdfColor fontColor, double downwardOffset )
		{
			page.DrawingList.Add( new PdfRectangle( new PdfBounds( x, topY - height, width, height ), colorBlack, 0.25 ) );
			string[] safeLines = lines == null || lines.Length == 0 ? new[] { string.Empty } : lines;
			double lineSpacing = fontSize + 1.0;
			double textBlockHeight = safeLines.Length > 0 ? fontSize + ( safeLines.Length - 1 ) * lineSpacing : fontSize;
			double firstLineBaselineY = topY - ( height - textBlockHeight ) / 2.0 - fontSize - downwardOffset;

			for( int i = 0; i < safeLines.Length; i++ )
			{
				PdfTextLine textLine = new PdfTextLine( fontName, fontSize, safeLines[ i ], new PdfPoint( x + width / 2.0, firstLineBaselineY - i * lineSpacing ) ) { Alignment = PdfTextAlignment.Center, FillColor = fontColor };
				page.DrawingList.Add( textLine );
			}
		}

		/// <summary>
		/// The number of lines returned drives the section height in the constructor, so wrapping
		/// and height always use the same componentsWidth. Each hard line is at least 6 characters
		/// wide.
		/// </summary>
		string[] WrapCellLines( string text, double width, double fontSize )
		{
			string[] hardLines = SplitLines( text );
			List<string> wrappedLines = new List<string>();
			int maxLength = GetMaxCellLength( width, fontSize, 6 );

			for( int i = 0; i < hardLines.Length; i++ )
				AddWrappedLine( wrappedLines, hardLines[ i ], maxLength );

			if( wrappedLines.Count == 0 )
				return new[] { string.Empty };
			return wrappedLines.ToArray();
		}

		/// <summary>
		/// Each hard line is trimmed first, so a blank line still adds one empty entry. The loop
		/// always removes at least one character per pass, so it ends.
		/// </summary>
		void AddWrappedLine( List<string> wrappedLines, string text, int maxLength )
		{
			string remaining = ( text ?? string.Empty ).Trim();

			if( remaining.Length == 0 )
			{
				wrappedLines.Add( string.Empty );
				return;
			}

			while( remaining.Length > maxLength )
			{
				// Breaks at the last space at or before maxLength. For maxLength 10, "Elbow 90 x2
				// Tee" splits into "Elbow 90" and "x2 Tee".
				int wrapAt = remaining.LastIndexOf( ' ', Math.Min( maxLength, remaining.Length - 1 ) );
				// If there is no usable space, a word longer than maxLength is cut mid-word at
				// maxLength.
				if( wrapAt <= 0 )
					wrapAt = Math.Min( maxLength, remaining.Length );

				wrappedLines.Add( remaining.Substring( 0, wrapAt ).Trim() );
				remaining = remaining.Substring( wrapAt ).TrimStart();
			}

			wrappedLines.Add( remaining );
		}

		/// <summary>
		/// Null becomes empty text. Each CR and LF becomes a space before trimming, so a CRLF
		/// inside text leaves two spaces.
		/// </summary>
		string NormalizeCellText( string text )
		{
			return ( text ?? string.Empty )
				.Replace( "\r", " " )
				.Replace( "\n", " " )
				.Trim();
		}

		/// <summary>
		/// Shrinks the font in proportion when the estimated width is larger than the available
		/// width, rounds it to 0.1 and keeps it between minimumFontSize and the requested size.
		/// Twenty characters at size 6 in a 50-point cell with 6 points of padding: 44 / 66 × 6 =
		/// 4.0. Text that is still too wide at the minimum size may overflow.
		/// </summary>
		double GetFittedCellFontSize( string text, double width, double requestedFontSize, double horizontalPadding, double minimumFontSize )
		{
			string normalizedText = NormalizeCellText( text );
			if( normalizedText.Length == 0 )
				return requestedFontSize;

			double availableWidth = Math.Max( 1.0, width - horizontalPadding );
			double estimatedWidth = EstimateTextWidth( normalizedText, requestedFontSize, 0.55 );
			if( estimatedWidth <= availableWidth )
				return requestedFontSize;

			double fittedFontSize = requestedFontSize * ( availableWidth / estimatedWidth );
			return Math.Max( minimumFontSize, Math.Min( requestedFontSize, Math.Round( fittedFontSize, 1 ) ) );
		}
	}
}
