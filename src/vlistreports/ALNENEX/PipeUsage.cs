using System;
using Atalasoft.PdfDoc.Fonts;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Generating.Annotations;
using System.Data;
using PDFCommon;
using vListReports.reports.common;

namespace ALNENEX
{
    /// <summary>
    /// Write the Pipe Utilization report
    /// </summary>
    /// <seealso cref="PDFCommon.PdfLayoutPage" />
    [Serializable]
    public class PipeUsage : PdfLayoutPage
    {
        #region variables
        /// <summary>
        /// Page being written
        /// </summary>
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// The color row
        /// </summary>
        private bool colorRow = false;
        #endregion variables
        #region constructor
        /// <summary>
        /// Initializes a new instance of the <see cref="PipeUsage"/> class.
        /// </summary>
        /// <param name="pdfDocumentLayout">The PDF document layout.</param>
        public PipeUsage(PdfDocumentLayout pdfDocumentLayout)
        {
            // Builds the whole report in the constructor. With no material pipe rows it returns
            // before init, so no page is created and page stays null.
            string reportTitle;

            //-------------------------------------------------
            //Read in data
            //-------------------------------------------------
            DataRowCollection outletData = PDFCommon.ReportData.read_material_pipe().Rows;

            reportTitle = "Pipe Utilization";
            // Empty data produces no page at all rather than an empty page with only headers.
            if (outletData.Count == 0)
                return;
            init(pdfDocumentLayout);

            // Set the current page to print on.
            page = pdfDocumentLayout.CreatePageAndSetAsCurrent();

            // Print headers  
            double pipe_y = pageHeight - pageHeader(page, reportTitle);
            //-----------------------------
            //ppipe
            //-----------------------------
            // Print column heads.
            pipe_y = printLine(pipe_y);
            // Rows alternate a light fill. The colorRow flag carries across page breaks, so a new
            // page may start on either shade.
            foreach (DataRow dr in outletData)
            {
                // Set new page if not enough room for a room with a few lines
                if (pipe_y < 30)
                {
                    // Once y drops below 30 points, the current page gets its footer and a new
                    // page starts with the header and column heads repeated. Each row takes 12
                    // points, so there is always room for at least one more row.
                    pageFooter(page);
                    page = pdfDocumentLayout.CreatePageAndSetAsCurrent();
                    pipe_y = pageHeight - pageHeader(page, reportTitle);
                    pipe_y = printLine(pipe_y);
                }
                pipe_y = printOutlets(pipe_y, dr);
            }
            pageFooter(page);
        }
        #endregion constructor
        #region functions
        /// <summary>
        /// Prints the column names.
        /// </summary>
        /// <param name="currentY">The Y position.</param>
        /// <returns>The location of the next statement.</returns>
        private double printLine(double currentY)
        {
            //-------------------------------------------------
            //Add a box in the background for the column names
            //-------------------------------------------------
            double y1, x1, boxy, lineWidth;
            // The columns start at twice the left margin; the grey box extends 5 points further
            // left so the first column's text sits inside it.
            x1 = LeftMargin * 2; y1 = currentY - 12; lineWidth = pageWidth - x1;

            boxy = currentY - 14;
            PdfRectangle box = new PdfRectangle(new PdfBounds(x1 - 5, boxy, lineWidth + 2, 14), colorGrey);
            page.DrawingList.Add(box);

            //-------------------------------------------------
            //Add the column names
            //-------------------------------------------------
            writeOutlets(x1, y1, "Qty", "Part Number", "Description ", "Total", "Cut", "Scrap");

            // The return value is 1 point below the text baseline, so the first data row starts
            // just under the 14 point grey band.
            return y1 - 1;
        }

        /// <summary>
        /// Prints the pipe usage data
        /// </summary>
        /// <param name="currentY">The current y position</param>
        /// <param name="row">The row to write</param>
        /// <returns>The Y position of the next write</returns>
        private double printOutlets(double currentY, DataRow row)
        {
            double y1, x1, lineWidth;

            // Each data row is 12 points tall. y1 is the row's bottom, and the border below spans
            // from there up to currentY.
            x1 = LeftMargin * 2; y1 = currentY; lineWidth = pageWidth - x1;
            y1 = y1 - 12;

            //-------------------------------------------------
            //Now color fills if asked for.
            //-------------------------------------------------
            if (colorRow)
            {
                // The fill is drawn before the text so it sits behind it in the drawing list.
                PdfRectangle box = new PdfRectangle(new PdfBounds(x1 - 4, y1 , lineWidth, 12), colorWhiteSmoke);
                page.DrawingList.Add(box);
            }
            // The length columns and note are cast directly to string, so a DBNull in any of them
            // throws. These are the columns build() fills; qty and part_number use ToString and
            // tolerate nulls.
            writeOutlets(x1, y1, row["qty"].ToString(), row["part_number"].ToString(), row["description"].ToString(),
                                (string)row["pipe_length_str"],
                                (string)row["cut_length_str"],
                                (string)row["scrap_length_str"],
                                (string)row["note"]);


            //--------------------------------------------
            //Prepare for next pass
            //--------------------------------------------
            colorRow = !colorRow;


            // Add a box
            PdfRectangle finalbox = new PdfRectangle(new PdfBounds(x1 - 4, y1 - 1, lineWidth, currentY - y1),
                                        colorBlack, .5);
            // Each row gets its own 0.5 point black border, so adjacent rows share overlapping
            // edges.
            page.DrawingList.Add(finalbox);



            return y1;
        }

        /// <summary>
        /// Writes the pipe usage columns
        /// </summary>
        /// <param name="x">The x coordinate</param>
        /// <param name="y">The y coordinate</param>
        /// <param name="v0">Qty</param>
        /// <param name="v1">PN</param>
        /// <param name="v2">Desc</param>
        /// <param name="v3">Total length</param>
        /// <param name="v4">Cut length</param>
        /// <param name="v5">Scrap length</param>
        /// <param name="v6">Note</param>
        private void writeOutlets(double x, double y, string v0, string v1, string v2 = "", string v3 = "", string v4 = "", string v5 = "", string v6 = "")
        {

            // Set the Qty field data.
            y = y + 1;
            // The column offsets are fixed at 35, 110, 250, 50 and 50 points. With x at twice the
            // left margin, the scrap column starts 495 points in. Longer text is not clipped and
            // can overrun the next column.
            PdfDrawingList DL = page.DrawingList;
            PdfTextLine textLine = new PdfTextLine(docLayout.FontNormal, 11, (v0 ?? string.Empty).Trim(), new PdfPoint(x, y));
            textLine.FillColor = colorBlack;
            textLine.Alignment = PdfTextAlignment.Left;
            DL.Add(textLine);

            x = x + 35;
            // Set the Part number  field data.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, (v1 ?? string.Empty).Trim(), new PdfPoint(x, y)));
            x = x + 110;
            // Set the description  field data.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, (v2 ?? string.Empty).Trim(), new PdfPoint(x, y)));
            x = x + 250;
            // Set the Total length  field data.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, (v3 ?? string.Empty).Trim(), new PdfPoint(x, y)));
            x = x + 50;
            // Set the Cut length  field data.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, (v4 ?? string.Empty).Trim(), new PdfPoint(x, y)));
            x = x + 50;
            // Set the Scrap length  field data.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, 11, (v5 ?? string.Empty).Trim(), new PdfPoint(x, y)));
            // v6, the note, is accepted but never drawn, so notes for groups without a part number
            // do not appear on the page.
            x = x + 50;
        }
        #endregion functions
    } // End of Class
} //End of Namespace
