/*
 * Builds one PDF load and delivery sheet page, all inside the constructor. The constructor creates
 * the page, optionally draws a scaled logo and a company address block, then stacks job details,
 * fabricated-material counts, a loose-material grid and a signature block from the top down. Each
 * drawing helper takes the current baseline Y, adds text, rectangles or rules to the shared page's
 * drawing list, and returns a smaller Y for the next element. Because Y shrinks as content moves
 * down the page, the calls must run in the order shown. Job values come from vFabProjectInfo or
 * from the single project data row, chosen by Options.opt.isVFab. Margins, page size, fonts,
 * colors, the separator and the footer are members not declared in this class.
 */
using System;
using System.Data;

using BelsaVia;
using vListReports.optimizer;
using vListReports.reports.common;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Documents;
using Atalasoft.PdfDoc.Fonts;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Text;

using System.Windows;

using PDFCommon;


namespace PDFMasterRpt
{
    /// <summary>
    /// Page layout whose constructor draws the whole sheet, so each instance holds one finished
    /// page; no drawing happens after construction.
    /// </summary>
    [Serializable]
    public class LoadSheet : PdfLayoutPage
    {
        /// <summary>
        /// Font size for the company address lines written by write; write always steps down 10
        /// units per line, whatever this size is.
        /// </summary>
        public double CompanyFontSize { get; set; } = 8;
        /// <summary>
        /// Font size of section titles drawn by sectionHeader.
        /// </summary>
        public double SectionHeaderSize { get; set; } = 12;
        /// <summary>
        /// Font size for label and value text in write4 and write1. It also sets their row step:
        /// with the default 10, each call lowers Y by 12.
        /// </summary>
        public double SectionTextSize { get; set; } = 10;

        /// <summary>
        /// The page every helper draws into; it is assigned once in the constructor before any
        /// helper runs.
        /// </summary>
        private readonly PdfGeneratedPage page;
        /// <summary>
        /// Horizontal gap between the logo's right edge and the address block. With no logo it is
        /// the address block's only offset from the left margin.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15;

        /// <summary>
        /// Lays out the sheet top to bottom, threading currentY through each section helper so that
        /// every section starts below the previous one.
        /// </summary>
        public LoadSheet(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            double currentY;
            double currentX = LeftMargin;
            // Starts at the top margin and ends up as the Y below the header area, which the body
            // sections are placed under.
            double logoBottomY = pageHeight - TopMargin;
            // Stays 0 unless a logo is drawn, so later code can tell whether a logo bottom exists.
            double logoYasBottom = 0;

            // init runs before docLayout is used to create the page, and the page field must be
            // set before any helper below adds drawings.
            init(pdfDocumentLayout);
            page = docLayout.CreatePageAndSetAsCurrent();

            if (Options.opt.ShowCompanyInfo)
            {
                double logoWidth = 0;
                // A logo is drawn only when a positive logo width is known; otherwise logoWidth
                // stays 0 and the address starts just past the margin.
                if (PdfUtils.logoWidth > 0)
                {
                    double ratio;
                    // The logo is scaled to a fixed height of 40 with its aspect ratio kept. For
                    // example, a 200x80 logo gives ratio 2 and a drawn width of 100, with its
                    // bottom edge 40 below the top margin.
                    logoYasBottom = logoBottomY = pageHeight - 40 - TopMargin;
                    ratio = PdfUtils.logoHeight / 40;
                    logoWidth = PdfUtils.logoWidth / ratio;
                    PdfBounds logoBounds = new PdfBounds(currentX, logoBottomY, logoWidth, 40);
                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, logoBounds));
                }

                PdfUtils.progressHandler("Cover Page CompanyAddressText", null);
                // The address text starts 10 below the top margin, independent of the logo, so the
                // two blocks sit side by side.
                logoBottomY = pageHeight - TopMargin - 10;
                // Places the address to the right of the logo: margin + logoWidth + 15.
                currentX = currentX + logoWidth + _spaceBetweenLogoAndAddress;
                logoBottomY = CompanyAddressText(currentX, logoBottomY);
                // The section below starts under the lower of the two: the logo bottom
                // (logoYasBottom, 0 when no logo was drawn) or the last address line.
                if (logoYasBottom > 0 && logoYasBottom < logoBottomY)
                    logoBottomY = logoYasBottom;
            }
            else
            {
                // With company info off, the body starts right at the top margin.
                logoBottomY = pageHeight - TopMargin;
            }

            double deliverySheetYasBottom = logoBottomY;

            // The sheet needs exactly one project row. With zero or several rows the constructor
            // returns here, leaving the page with only the header area and no footer.
            DataRowCollection drs = ReportData.readProject().Rows;
            if (drs.Count == 0 || drs.Count > 1)
            {
                return;
            }

            // Leaves a 15-unit gap between the header area and the first section title.
            currentY = deliverySheetYasBottom - 15;

            DataRow dr = drs[0];
            // job_section fills in customer, contract, project, location, PO and notes values.
            currentY = job_section(dr, currentY, color_code);

            currentY -= 15;
            // Counts and pipe types for threaded and welded fabrication.
            currentY = fabricated_section(currentY, color_code);

            currentY -= 15;
            currentY = sectionHeader(currentY, "Loose Material");

            currentY -= 15;

            // The first call passes column titles. The following calls pass only the item name, so
            // their four quantity cells are drawn empty through the default "" arguments.
            currentY = loose_table_row(currentY, "Item", "Thread", "Weld", "Loose", "Total");
            currentY = loose_table_row(currentY, "Boxes");
            currentY = loose_table_row(currentY, "Bundles of Pipe");
            currentY = loose_table_row(currentY, "Bundles of Strut");
            currentY = loose_table_row(currentY, "Bundles of Rod");
            currentY = loose_table_row(currentY, "Crates");
            currentY = loose_table_row(currentY, "Skids");
            currentY = loose_table_row(currentY, "Bundles of Hangers (Loose)");
            currentY = loose_table_row(currentY, "Bags");
            currentY = loose_table_row(currentY, "Loose Pieces of Pipe");
            currentY = loose_table_row(currentY, "# of Loose Skids");
            // Extra gap after the grid before the signature block.
            currentY -= 15;

            currentY = signature_section(currentY, color_code);

            // The footer is drawn only when all sections above have been laid out.
            pageFooter(page);
        }

        /// <summary>
        /// Writes the company address block line by line at currentX and returns the Y below the
        /// last line. Each written line lowers Y by 10, so optional lines that are skipped take no
        /// space.
        /// </summary>
        private double CompanyAddressText(double currentX, double currentY)
        {
            // In vFab mode the name is the fixed text and the address comes from vFabProjectInfo
            // branch fields; the other fields are not read.
            if (Options.opt.isVFab)
            {
                currentY = write(currentX, currentY, "Zenvizo Fabrication Services");
                currentY = write(currentX, currentY, vFabProjectInfo.inf.br_address);
                // Parts are joined as City,State Zip. For example "Austin", "TX", "78701" gives
                // "Austin,TX 78701"; an empty part is left out along with its separator.
                string s1 = "";
                if (vFabProjectInfo.inf.br_city.Length > 0)
                {
                    s1 += vFabProjectInfo.inf.br_city;
                }
                if (vFabProjectInfo.inf.br_state.Length > 0)
                {
                    s1 += "," + vFabProjectInfo.inf.br_state;
                }
                if (vFabProjectInfo.inf.br_zip.Length > 0)
                {
                    s1 += " " + vFabProjectInfo.inf.br_zip;
                }
                // This line is written even if s1 is empty, so it always uses a line step.
                currentY = write(currentX, currentY, s1);
                if (vFabProjectInfo.inf.br_phone.Length > 0)
                {
                    currentY = write(currentX, currentY, vFabProjectInfo.inf.br_phone);
                }
                if (vFabProjectInfo.inf.br_fax.Length > 0)
                {
                    currentY = write(currentX, currentY, " Fax:" + vFabProjectInfo.inf.br_fax);
                }
                return currentY;
            }

            // Non-vFab path reads the shared company address; lines whose field is empty are
            // skipped.
            AddressInfo address = Company_Info.AddressInfo;

            if (address.Company.Length > 0)
            {
                currentY = write(currentX, currentY, address.Company);
            }

            if (address.Address1.Length > 0)
            {
                currentY = write(currentX, currentY, address.Address1);
            }

            if (address.Address2.Length > 0)
            {
                currentY = write(currentX, currentY, address.Address2);
            }

            // Built the same way as the vFab city line, with Country appended after two spaces
            // when present, for example "Austin,TX 78701  USA".
            string szAddress = "";

            if (address.City.Length > 0)
            {
                szAddress += address.City;
            }

            if (address.State.Length > 0)
            {
                szAddress = szAddress + "," + address.State;
            }

            if (address.Zip.Length > 0)
            {
                szAddress = szAddress + " " + address.Zip;
            }

            if (address.Country.Length > 0)
            {
                szAddress = szAddress + "  " + address.Country;
            }

            currentY = write(currentX, currentY, szAddress);

            if (address.Phone.Length > 0)
            {
                currentY = write(currentX, currentY, address.Phone);
            }

            if (address.Fax.Length > 0)
            {
                currentY = write(currentX, currentY, " Fax:" + address.Fax);
            }

            return currentY;
        }

        /// <summary>
        /// Adds one line of normal text at CompanyFontSize with its baseline at currentY and
        /// returns the Y for the next line, a fixed 10 below.
        /// </summary>
        private double write(double currentX, double currentY, string s)
        {
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontNormal, CompanyFontSize, s
                                        , new PdfPoint(currentX, currentY)));
            return (currentY - 10);
        }

        /// <summary>
        /// Draws the job section title and five two-column rows. Each row is write4 (12 down at the
        /// default text size) plus an 8-unit gap, so four gaps plus five rows span 92 units below
        /// the title.
        /// </summary>
        private double job_section(DataRow dr, double currentY, string color_code)
        {
            double currentX = LeftMargin + 10;
            double Y_spacing = 8;

            currentY = sectionHeader(currentY, "Job Load / Delivery Sheet");

            currentY = currentY - 5;

            // Labels always come from table.project with a colon added; only the source of the
            // values changes between the two branches.
            if (Options.opt.isVFab)
            {

                currentY = write4(currentX, currentY
                                            , table.project.strCustomerName + ":"
                                            , vFabProjectInfo.inf.vlist_customer_name
                                            , table.project.strContractNumber + ":"
                                            , vFabProjectInfo.inf.vlist_contract_number);
                currentY -= Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strCustomerId + ":"
                                            , vFabProjectInfo.inf.vlist_customer_id
                                            , table.project.strProjectDate + ":"
                                            , vFabProjectInfo.inf.vlist_project_date);
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strProjectName + ":"
                                            , vFabProjectInfo.inf.vlist_project_name
                                            , table.project.strProjectNumber + ":"
                                            , vFabProjectInfo.inf.vlist_project_number);
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strSpecificLocation + ":"
                                            , vFabProjectInfo.inf.vfab_job_location
                                            , table.project.strPONumber + ":"
                                            , vFabProjectInfo.inf.vfab_po_number);
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strOfficeNotes + ":"
                                            , vFabProjectInfo.inf.vfab_special_instructions
                                            , table.project.strPageNotes + ":"
                                            , vFabProjectInfo.inf.vfab_notes);
            }
            else
            {
                // Values are read by column name from the single project row. A database null
                // turns into an empty string through ToString, so the label and its underline
                // still appear.
                currentY = write4(currentX, currentY
                                            , table.project.strCustomerName + ":"
                                            , dr["customer_name"].ToString()
                                            , table.project.strContractNumber + ":"
                                            , dr["contract_number"].ToString());
                currentY -= Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strCustomerId + ":"
                                            , dr["customer_id"].ToString()
                                            , table.project.strProjectDate + ":"
                                            , dr["project_date"].ToString());
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strProjectName + ":"
                                            , dr["project_name"].ToString()
                                            , table.project.strProjectNumber + ":"
                                            , dr["project_number"].ToString());
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strSpecificLocation + ":"
                                            , dr["specific_location"].ToString()
                                            , table.project.strPONumber + ":"
                                            , dr["po_number"].ToString());
                currentY = currentY - Y_spacing;

                currentY = write4(currentX, currentY
                                            , table.project.strOfficeNotes + ":"
                                            , dr["office_notes"].ToString()
                                            , table.project.strPageNotes + ":"
                                            , dr["notes"].ToString());
            }

            return (currentY);
        }

        /// <summary>
        /// Gathers the hanger total, then writes seven two-column rows of fabrication counts. Rows
        /// with empty values leave only the label and its underline.
        /// </summary>
        private double fabricated_section(double currentY, string color_code)
        {
            double currentX = LeftMargin + 10;
            double Y_spacing = 8;

            int hangers = 0;
            DataRowCollection drs = ReportData.readHangerTotal_master().Rows;
            if (drs.Count > 0)
            {
                // hangers is overwritten for each row, so the value from the last row with a
                // non-blank tot_hangers is kept. Blank rows keep the previous value.
                foreach (DataRow dr in drs)
                {
                    if (dr["tot_hangers"].ToString().Trim().Length > 0)
                    {
                        try
                        {
                            // Text that Convert.ToInt32 cannot parse (non-numeric or out of int
                            // range) throws and sets hangers to 0.
                            hangers = Convert.ToInt32(dr["tot_hangers"].ToString());
                        }
                        catch
                        {
                            hangers = 0;
                        }
                    }
                }
            }

            currentY = sectionHeader(currentY, "Fabricated Material");

            currentY = currentY - 5;
            // Any exception while reading the nipple list count leaves nipples at 0 instead of
            // stopping the page.
            int nipples = 0;
            try
            {
                nipples = Threaded.nippleList.Count;
            }
            catch { }
            currentY = write4(currentX, currentY
                                        , "Threaded Pieces:", Threaded.pipe_piece_count.ToString()
                                        , "Nipples:", nipples.ToString());
            currentY = currentY - Y_spacing;

            currentY = write4(currentX, currentY
                                        , "Welded Pieces:", Welded.pipe_piece_count.ToString()
                                        , "Auto Welds:", Welded.auto_weld_count.ToString());
            currentY = currentY - Y_spacing;

            currentY = write4(currentX, currentY
                                        , "Hangers:", hangers.ToString()
                                        , "Manual Welds:", Welded.manual_weld_count.ToString());
            currentY = currentY - Y_spacing;

            // The pipe type texts are drawn as returned by Welded.getPipeTypes and
            // Threaded.getPipeTypes, with no length limit applied here.
            currentY = write4(currentX, currentY
                                        , "Main Pipe:", Welded.getPipeTypes()
                                        , "Line Pipe:", Threaded.getPipeTypes());
            currentY = currentY - Y_spacing;

            currentY = write4(currentX, currentY
                                        , "Random Pipe Pcs:", ""
                                        , "Holes Drilled:", Welded.hole_count.ToString());
            currentY = currentY - Y_spacing;

            currentY = write4(currentX, currentY
                                        , "ATR Pcs:", "", "ATR Bundles:", "");
            currentY = currentY - Y_spacing;

            currentY = write4(currentX, currentY
                                        , "Strut Pcs:", "", "Cut Studs:", "");
            return (currentY);
        }

        /// <summary>
        /// Draws one grid row: a 200-wide item cell followed by four 85-wide cells, each 20 tall
        /// with a grey 1-unit border and transparent fill, 540 wide in total from LeftMargin + 25.
        /// </summary>
        private double loose_table_row(double currentY
                                    , string s1 = "", string s2 = "", string s3 = "", string s4 = "", string s5 = "")
        {
            double currentX = LeftMargin + 25;
            // The row's rectangles have their bottom edge 15 below the incoming Y. Text baselines
            // sit 5 above that edge, inside the 20-unit cell.
            currentY = currentY - 15;

            PdfRectangle rect1 = new PdfRectangle(
                            new PdfBounds(currentX, currentY, 200, 20),
                            colorGrey, 1d, colorTransparent);
            page.DrawingList.Add(rect1);

            // Item text is inset 15 from its cell's left edge, while the four quantity cells inset
            // their text by 25.
            PdfTextLine pdfTextLine = new PdfTextLine(
                            docLayout.FontBold, 12, s1,
                            new PdfPoint(currentX + 15, currentY + 5));
            page.DrawingList.Add(pdfTextLine);
            currentX = currentX + rect1.Bounds.Width;

            PdfRectangle rect2 = new PdfRectangle(
                            new PdfBounds(currentX, currentY, 85, 20),
                            colorGrey, 1d, colorTransparent);
            page.DrawingList.Add(rect2);

            pdfTextLine = new PdfTextLine(
                        docLayout.FontBold, 12, s2,
                        new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(pdfTextLine);
            currentX = currentX + rect2.Bounds.Width;

            PdfRectangle rect3 = new PdfRectangle(
                            new PdfBounds(currentX, currentY, 85, 20),
                            colorGrey, 1d, colorTransparent);
            page.DrawingList.Add(rect3);

            pdfTextLine = new PdfTextLine(
                        docLayout.FontBold, 12, s3,
                        new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(pdfTextLine);
            currentX = currentX + rect3.Bounds.Width;

            PdfRectangle rect4 = new PdfRectangle(
                            new PdfBounds(currentX, currentY, 85, 20),
                            colorGrey, 1d, colorTransparent);
            page.DrawingList.Add(rect4);

            pdfTextLine = new PdfTextLine(
                        docLayout.FontBold, 12, s4,
                        new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(pdfTextLine);
            currentX = currentX + rect4.Bounds.Width;

            PdfRectangle rect5 = new PdfRectangle(
                            new PdfBounds(currentX, currentY, 85, 20),
                            colorGrey, 1d, colorTransparent);
            page.DrawingList.Add(rect5);

            pdfTextLine = new PdfTextLine(
                        docLayout.FontBold, 12, s5,
                        new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(pdfTextLine);

            // Next Y is 5 below the cell bottom, so each row lowers Y by 20, the cell height. For
            // example, a row at Y=500 spans 485 to 505 and returns 480, and the next row spans 465
            // to 485, sharing an edge.
            currentY = rect5.Bounds.Bottom - 5;

            return (currentY);
        }

        /// <summary>
        /// Draws a separator with no title, then the Received By and Date Received row followed by
        /// full-width Weight, Notes and one unlabeled line. Consecutive rows are 8 units apart (two
        /// 4-unit steps).
        /// </summary>
        private double signature_section(double currentY, string color_code)
        {
            double currentX = LeftMargin + 10;
            double Y_spacing = 4;

            // An empty title still draws the separator rule and moves Y down 16.
            currentY = sectionHeader(currentY, "");
            currentY -= (Y_spacing * 3);

            currentY = write4(currentX, currentY
                                        , "Received By:", ""
                                        , "Date Received:", "");

            currentY -= Y_spacing;
            currentY -= Y_spacing;

            currentY = write1(currentX, currentY, "Weight", "");
            currentY -= Y_spacing;
            currentY -= Y_spacing;

            currentY = write1(currentX, currentY, "Notes", "");
            currentY -= Y_spacing;
            currentY -= Y_spacing;

            currentY = write1(currentX, currentY, "", "");

            return (currentY);
        }

        /// <summary>
        /// Draws a horizontal rule as a very thin rectangle, with a grey 0.25 outline and black
        /// fill, at the given position and size.
        /// </summary>
        private void doLine(double X, double Y, double line_width, double line_height)
        {
            PdfRectangle rect1 = new PdfRectangle(
                            new PdfBounds(X, Y, line_width, line_height),
                            colorGrey, 0.25, colorBlack);
            page.DrawingList.Add(rect1);
        }

        /// <summary>
        /// Writes two label/value pairs on one baseline: a bold label at currentX with its value 90
        /// to the right, and a second pair starting at mid-page. Each pair gets a 180-wide
        /// underline 2 below the baseline, starting 80 right of its label, so it begins 10 before
        /// the value text.
        /// </summary>
        private double write4(double currentX, double currentY, string s1, string s2, string s3, string s4)
        {
            int col_spacing = 90;
            int line_width = 180;
            double line_height = 0.15;

            // S1 Text
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontBold, SectionTextSize, s1
                                        , new PdfPoint(currentX, currentY)));

            // S2 Text
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2
                                        , new PdfPoint(currentX + col_spacing, currentY)));

            //================ Draw Line
            doLine(currentX + 80, currentY - 2, line_width, line_height);

            // S3 Text
            currentX = (pageWidth / 2);

            // The second pair's X is pageWidth / 2 regardless of the currentX passed in.
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontBold, SectionTextSize, s3
                                        , new PdfPoint(currentX, currentY)));

            // S4 Text
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontNormal, SectionTextSize, s4
                                        , new PdfPoint(currentX + col_spacing, currentY)));

            //============================ Draw Line
            doLine(pageWidth / 2 + 80, currentY - 2, line_width, line_height);

            // Returns the next baseline, one text height plus 2 lower (12 at the default size of
            // 10).
            return (currentY - SectionTextSize - 2);
        }

        /// <summary>
        /// Writes one bold label with a 455-wide underline starting 80 to its right, for full-width
        /// fill-in lines, and returns the next baseline the same way write4 does.
        /// </summary>
        private double write1(double currentX, double currentY, string s1, string s2)
        {
            int line_width = 455;
            double line_height = 0.15;
            // S1 Text
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontBold, SectionTextSize, s1
                                        , new PdfPoint(currentX, currentY)));

            //================ Draw Line
            doLine(currentX + 80, currentY - 2, line_width, line_height);

            return (currentY - SectionTextSize - 2);
        }

        private double sectionHeader(double currentY, string sectionTitle)
        {
            // Standard Section Header
            page.DrawingList.Add(
                    new PdfTextLine(docLayout.FontBold, SectionHeaderSize, sectionTitle
                                        , new PdfPoint(LeftMargin, currentY)));

            currentY -= 4;

            page.DrawingList.Add(separatorLine(currentY));

            return (currentY - 12);
        }

    }
}
