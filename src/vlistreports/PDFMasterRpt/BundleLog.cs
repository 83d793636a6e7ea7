/*
 * Lays out a one-page bundle log form as a PDF page, with the whole page drawn from the
 * constructor. The constructor creates the page, optionally places a logo and company address at
 * the top, reads the project, and draws the form body and footer only when exactly one project row
 * comes back. Every drawing helper adds shapes to the shared page's DrawingList. The helpers take
 * a y position and return the y for the next item, so the vertical layout is carried through
 * return values, with y falling as the page fills downward.
 */
using PDFCommon;
using System;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;

namespace PDFMasterRpt
{
    /// <summary>
    /// Page with a logo and address header, a project details block, a 20-row bundle table and
    /// sign-off lines, all drawn during construction.
    /// </summary>
    [Serializable()]
    public class BundleLog : PdfLayoutPage
    {
        /// <summary>
        /// Created once in the constructor; every helper adds its shapes to this page's
        /// DrawingList.
        /// </summary>
        readonly PdfGeneratedPage page;

        /// <summary>
        /// Font size for the address lines drawn by write; the line step there stays 10 whatever
        /// this size is. Values set through an object initializer take effect only after the
        /// constructor has drawn the page, so changes here do not reach that drawing.
        /// </summary>
        public double CompanyFontSize { get; set; } = 8;
        /// <summary>
        /// Font size of the section title drawn by sectionHeader.
        /// </summary>
        public double SectionHeaderSize { get; set; } = 12;
        /// <summary>
        /// Font size for label and value pairs, which also sets their line step (size plus 2, so 12
        /// by default); the table uses a fixed size of 12 instead.
        /// </summary>
        public double SectionTextSize { get; set; } = 10;

        /// <summary>
        /// Horizontal gap between the right edge of the logo and the start of the address text.
        /// </summary>
        readonly double _spaceBetweenLogoAndAddress = 15d;

        public BundleLog(PdfDocumentLayout pdfDocumentLayout, string color_code)
        {
            double currentX = LeftMargin;
            double currentY = pageHeight - TopMargin;
            double endOfLogoAndAddressY = 0;

            // Must run before docLayout is used on the next line, since docLayout is read here for
            // the first time.
            init(pdfDocumentLayout);

            page = docLayout.CreatePageAndSetAsCurrent();

            if (vListReports.reports.common.Options.opt.ShowCompanyInfo)
            {
                double imageWidth = 0;
                if (vListReports.reports.common.PdfUtils.logoWidth > 0)
                {
                    // The logo is drawn 40 units high with its bottom edge 40 below the top
                    // margin. That bottom edge is remembered so the body can start below it.
                    currentY = pageHeight - 40 - TopMargin;
                    endOfLogoAndAddressY = currentY;

                    // Scales the logo to a height of 40 while keeping its aspect ratio, e.g. a
                    // 200x80 logo gives ratio 2 and a drawn width of 100.
                    double imageRatio = vListReports.reports.common.PdfUtils.logoHeight / 40;
                    imageWidth = vListReports.reports.common.PdfUtils.logoWidth / imageRatio;

                    PdfBounds bounds = new PdfBounds(currentX,
                      currentY,
                      imageWidth,
                      40);

                    PdfImageShape shape = new PdfImageShape(vListReports.reports.common.PdfUtils.logoName, bounds);
                    page.DrawingList.Add(shape);
                }
                vListReports.reports.common.PdfUtils.progressHandler("Bundle Log", null);

                // The address starts 10 below the top margin whether or not a logo was drawn, and
                // it sits to the right of the logo when there is one.
                currentY = pageHeight - TopMargin - 10;

                currentX += imageWidth + _spaceBetweenLogoAndAddress;
                currentY = CompanyAddressText(currentX, currentY);
                // Keeps the lower of the logo bottom and the address end (the smaller y), so the
                // body clears both. When no logo was drawn, endOfLogoAndAddressY stays 0 and the
                // address end is used.
                if (endOfLogoAndAddressY > 0 && endOfLogoAndAddressY < currentY)
                {
                    currentY = endOfLogoAndAddressY;
                }
            }
            else
            {
                currentY = pageHeight - TopMargin;
            }

            var proj = ReportData.readProject();
            var rowCollection = proj.Rows;
            // The form describes a single project row, so zero rows or several rows leave the page
            // created but with no body and no footer.
            if (rowCollection.Count == 0 || rowCollection.Count > 1)
            {
                return;
            }

            currentY -= 15;
            // The y returned by main_page is not used, because the footer is placed by pageFooter
            // on its own.
            main_page(rowCollection[0], currentY);

            pageFooter(page);
        }
        /// <summary>
        /// Writes the company block one line at a time at the given x and returns the y below the
        /// last line written.
        /// </summary>
        private double CompanyAddressText(double currentX, double currentY)
        {
            string city_str;
            // In the isVFab case the fixed company name and the vFabProjectInfo branch address are
            // used, and the method returns before Company_Info is read.
            if (vListReports.reports.common.Options.opt.isVFab)
            {
                currentY = write(currentX, currentY, "Zenvizo Fabrication Services");
                currentY = write(currentX, currentY, vListReports.reports.common.vFabProjectInfo.inf.br_address);  //VFAB
                // Joins city, state and zip as "City,ST 12345". A part is only added when it is
                // not empty, so a missing city leaves a leading comma before the state.
                city_str = "";
                if (vListReports.reports.common.vFabProjectInfo.inf.br_city.Length > 0)
                {
                    city_str += vListReports.reports.common.vFabProjectInfo.inf.br_city;  //VFAB
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_state.Length > 0)
                {
                    city_str += "," + vListReports.reports.common.vFabProjectInfo.inf.br_state;  //VFAB
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_zip.Length > 0)
                {
                    city_str += " " + vListReports.reports.common.vFabProjectInfo.inf.br_zip;   //VFAB
                }
                // The city line is always written, even when empty, so it still takes up one line
                // of height.
                currentY = write(currentX, currentY, city_str);
                if (vListReports.reports.common.vFabProjectInfo.inf.br_phone.Length > 0)
                {
                    currentY = write(currentX, currentY, vListReports.reports.common.vFabProjectInfo.inf.br_phone);   //VFAB
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_fax.Length > 0)
                { 
                    currentY = write(currentX, currentY, " Fax:" + vListReports.reports.common.vFabProjectInfo.inf.br_fax);  //VFAB
                }
                return currentY;
            }

            // Here each line except the joined city line is written only when its field is not
            // empty, so blank fields do not leave gaps.
            BelsaVia.AddressInfo address_info = vListReports.reports.common.Company_Info.AddressInfo;

            if (address_info.Company.Length > 0)
            {
                currentY = write(currentX, currentY, address_info.Company);
            }
            if (address_info.Address1.Length > 0)
            {
                currentY = write(currentX, currentY, address_info.Address1);
            }
            if (address_info.Address2.Length > 0)
            {
                currentY = write(currentX, currentY, address_info.Address2);
            }
            city_str = "";
            if (address_info.City.Length > 0)
            {
                city_str += address_info.City;
            }
            if (address_info.State.Length > 0)
            {
                city_str += "," + address_info.State;
            }
            if (address_info.Zip.Length > 0)
            {
                city_str += " " + address_info.Zip;
            }
            // The country goes on the same line after two spaces, e.g. "City,ST 12345  Country".
            if (address_info.Country.Length > 0)
            {
                city_str += "  " + address_info.Country;
            }
            currentY = write(currentX, currentY, city_str);
            if (address_info.Phone.Length > 0)
            {
                currentY = write(currentX, currentY, address_info.Phone);
            }
            if (address_info.Fax.Length > 0)
            { 
                currentY = write(currentX, currentY, " Fax:" + address_info.Fax);
            }

            return currentY;
        }
        /// <summary>
        /// Draws one address line at CompanyFontSize and moves down a fixed 10 units.
        /// </summary>
        private double write(double currentX, double currentY, string s)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, CompanyFontSize, s, new PdfPoint(currentX, currentY)));
            return currentY - 10;
        }
        /// <summary>
        /// Draws the body below the header: the project details, the bundle table, the totals,
        /// three sign-off rows and the notes. It returns the final y.
        /// </summary>
        private double main_page(System.Data.DataRow dr, double currentY)
        {
            double currentX = LeftMargin + 10;
            // Extra gap added after each row on top of the row's own line step.
            double offset = 8;

            currentY = sectionHeader(currentY, "Bundle Log");
            currentY -= 5;

            // The project details come from vFabProjectInfo when isVFab is set and from the row's
            // columns otherwise. The office notes and notes further down are read from the row in
            // both cases.
            if (vListReports.reports.common.Options.opt.isVFab)
            {
                // Contract row with a blank "Date:" field on the right half. The underlines start
                // 80 and 50 units after their labels and are 160 and 210 units wide.
                currentY = write4(currentX, currentY, vListReports.reports.common.table.project.strContractNumber, vListReports.reports.common.vFabProjectInfo.inf.vlist_contract_number, "Date:", "", true, 80, 160, true, 50, 210);
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strCustomerName, vListReports.reports.common.vFabProjectInfo.inf.vlist_customer_name);
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strProjectName, vListReports.reports.common.vFabProjectInfo.inf.vlist_project_name);
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strSpecificLocation, vListReports.reports.common.vFabProjectInfo.inf.vfab_job_location);  //VFAB
            }
            else
            {
                currentY = write4(currentX, currentY, vListReports.reports.common.table.project.strContractNumber, dr["contract_number"].ToString(), "Date:", "", true, 80, 160, true, 50, 210);
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strCustomerName, dr["customer_name"].ToString());
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strProjectName, dr["project_name"].ToString());
                currentY -= offset;
                currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strSpecificLocation, dr["specific_location"].ToString());
            }
            currentY -= offset;
            // Header labels for the table below: a number column, then four boxed columns.
            currentY = table_headers(currentY, "Bundle", "Tag#", "Qty", "Initials", "Location");
            currentY -= offset;
            // Twenty numbered rows, 1 to 20, with their boxes left empty to be filled in by hand.
            for (int i = 0; i < 20; i++)
            {
                currentY = table_row(currentY, (i + 1).ToString(), "", "", "", "");
            }
            currentY -= offset;
            currentY -= offset;
            currentY = write2_centered(currentY, "Total:", "");
            currentY -= offset;
            currentY = write2_centered(currentY, "Listing Total:", "");
            currentY -= offset;
            // Sign-off rows use a line start of 100 so the underline clears the longer labels.
            currentY = write4(currentX, currentY, "Fab Checked By:", "", "Date:", "", true, 100, 160, true, 50, 210);
            currentY -= offset;
            currentY = write4(currentX, currentY, "Staged By:", "", "Date:", "", true, 100, 160, true, 50, 210);
            currentY -= offset;
            currentY = write4(currentX, currentY, "Delivery Checked By:", "", "Date:", "", true, 100, 160, true, 50, 210);
            currentY -= offset;
            currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strOfficeNotes, dr["office_notes"].ToString());
            currentY -= offset;
            currentY = write2(currentX, currentY, vListReports.reports.common.table.project.strPageNotes, dr["notes"].ToString());
            currentY -= offset;
            currentY = write2(currentX, currentY, "Other:", "");
            currentY -= offset;



            return currentY;
        }

        /// <summary>
        /// Draws a line as a very thin rectangle whose fill and stroke are both grey. The height
        /// passed in sets its thickness.
        /// </summary>
        private void doGreyLine(double X, double Y, double line_width, double line_height)
        {
            PdfRectangle rect1 = new PdfRectangle(
                new PdfBounds(
                    X,
                    Y,
                    line_width,
                    line_height),
                    colorGrey,
                    0.25,
                    colorGrey);
            page.DrawingList.Add(rect1);
        }

        /// <summary>
        /// Draws two label and value pairs on one row: the first at currentX and the second from
        /// the page's horizontal middle. Each label is bold, its value sits 90 units to the right,
        /// and each can have an underline. It returns the y one text line plus 2 lower.
        /// </summary>
        private double write4(double currentX, double currentY, string s1, string s2, string s3, string s4, bool line1 = true, double line1_start = 80, double line1_width = 180, bool line2 = true, double line2_start = 80, double line2_width = 180)
        {
            int start_String2_width = 90;
            double line_height = 0.15;
            


            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX, currentY), colorBlack, colorBlack, .5));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + start_String2_width, currentY)
                            , colorBlack, colorBlack, .5));
            if (line1)
            {
                // The underline sits 2 units below the text baseline, starting line1_start after
                // the label.
                doGreyLine(currentX + line1_start, currentY - 2, line1_width, line_height);
            }

            // The second pair is placed from the page's middle, not from currentX, so it lines up
            // across rows whatever the left offset.
            currentX = pageWidth / 2;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s3, new PdfPoint(currentX, currentY), colorBlack, colorBlack, .5));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s4, new PdfPoint(currentX + start_String2_width, currentY), colorBlack, colorBlack, .5));
            if (line2)
            {
                doGreyLine(pageWidth / 2 + line2_start, currentY - 2, line2_width, line_height);
            }

            return currentY - SectionTextSize - 2;
        }
        /// <summary>
        /// Draws a single label and value pair with an underline 455 units wide by default,
        /// starting 80 after the label.
        /// </summary>
        private double write2(double currentX, double currentY, string s1, string s2, bool line1 = true, double line_start = 80, double line_width = 455)
        {
            int start_String2_width = 90;
            double line_height = 0.15;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX, currentY), colorBlack, colorBlack, .5));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + start_String2_width, currentY)
                            , colorBlack, colorBlack, .5));
            if (line1)
            {
                doGreyLine(currentX + line_start, currentY - 2, line_width, line_height);
            }
            return currentY - SectionTextSize - 2;
        }
        /// <summary>
        /// Same as write2, but the label starts 100 left of the page's middle, so the "Total" rows
        /// sit near the centre with a 150-wide underline.
        /// </summary>
        private double write2_centered(double currentY, string s1, string s2, bool line1 = true, double line_start = 80, double line_width = 150)
        {
            int start_String2_width = 90;
            double line_height = 0.15;
            double currentX = pageWidth / 2 - 100;

            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX, currentY), colorBlack, colorBlack, .5));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + start_String2_width, currentY)
                            , colorBlack, colorBlack, .5));
            if (line1)
            {
                doGreyLine(currentX + line_start, currentY - 2, line_width, line_height);
            }
            return currentY - SectionTextSize - 2;
        }

        private double sectionHeader(double currentY, string sectionTitle)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, sectionTitle,
                new PdfPoint(LeftMargin, currentY)));
            currentY -= 4;
            page.DrawingList.Add(separatorLine(currentY));
            return currentY - 12;
        }
        /// <summary>
        /// Draws one table row: a centered number with no box, then four grey outlined boxes 85
        /// wide and 18 high placed edge to edge. Each box's text sits 25 in from its left edge and
        /// 5 above its lower y.
        /// </summary>
        private double table_row(double currentY, string s1 = "", string s2 = "", string s3 = "", string s4 = "", string s5 = "")
        {
            PdfTextLine txt;
            // The number is centered at LeftMargin + 90, and the first box starts at LeftMargin +
            // 135.
            double currentX = LeftMargin + 50;
            double height = 18;

            // Moves down 13 first, so the row is drawn below the y passed in.
            currentY -= 13;

            txt = new PdfTextLine(docLayout.FontBold, 12, s1, new PdfPoint(currentX + 40, currentY + 5))
            {
                Alignment = PdfTextAlignment.Center
            };
            page.DrawingList.Add(txt);
            currentX += 85;

            PdfRectangle rect1 = new PdfRectangle(
                new PdfBounds(
                    currentX,
                    currentY,
                    85,
                    height),
                    colorGrey, 1, colorTransparent);
            page.DrawingList.Add(rect1);
            txt = new PdfTextLine(docLayout.FontBold, 12, s2, new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(txt);
            currentX += rect1.Bounds.Width;

            PdfRectangle rect2 = new PdfRectangle(
                new PdfBounds(
                currentX,
                currentY,
                85,
                height),
                colorGrey, 1, colorTransparent);
            page.DrawingList.Add(rect2);
            txt = new PdfTextLine(docLayout.FontBold, 12, s3, new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(txt);
            currentX += rect2.Bounds.Width;

            PdfRectangle rect3 = new PdfRectangle(
                new PdfBounds(
                currentX,
                currentY,
                85,
                height),
                colorGrey, 1, colorTransparent);
            page.DrawingList.Add(rect3);
            txt = new PdfTextLine(docLayout.FontBold, 12, s4, new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(txt);
            currentX += rect3.Bounds.Width;

            PdfRectangle rect4 = new PdfRectangle(
                new PdfBounds(
                currentX,
                currentY,
                85,
                height),
                colorGrey, 1, colorTransparent);
            page.DrawingList.Add(rect4);
            txt = new PdfTextLine(docLayout.FontBold, 12, s5, new PdfPoint(currentX + 25, currentY + 5));
            page.DrawingList.Add(txt);

            // The next row continues 5 below the bottom of the last box.
            currentY = rect4.Bounds.Bottom - 5;
            return currentY;
        }


        /// <summary>
        /// Draws five bold headers on one line, 10 below the given y. Each one is placed relative
        /// to the previous header's x: LeftMargin + 73, then steps of +95, +88, +75 and +80, giving
        /// 168, 256, 331 and 411.
        /// </summary>
        private double table_headers(double currentY, string s1 = "", string s2 = "", string s3 = "", string s4 = "", string s5 = "")
        {
            double currentX = LeftMargin + 25;

            PdfTextLine txt;

            currentY -= 10;

            txt = new PdfTextLine(docLayout.FontBold, 12, s1, new PdfPoint(currentX + 48, currentY))
            {
                FillColor = colorBlack
            };

            page.DrawingList.Add(txt);
            currentX = txt.Location.X + 95;

            txt = new PdfTextLine(docLayout.FontBold, 12, s2, new PdfPoint(currentX, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(txt);
            currentX = txt.Location.X + 88;

            txt = new PdfTextLine(docLayout.FontBold, 12, s3, new PdfPoint(currentX, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(txt);
            currentX = txt.Location.X + 75;

            txt = new PdfTextLine(docLayout.FontBold, 12, s4, new PdfPoint(currentX, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(txt);
            currentX = txt.Location.X + 80;

            txt = new PdfTextLine(docLayout.FontBold, 12, s5, new PdfPoint(currentX, currentY))
            {
                FillColor = colorBlack
            };
            page.DrawingList.Add(txt);
            // Returns the header baseline without moving further down. The caller's offset and the
            // first row's own 13-unit drop make the gap before the rows.
            return currentY;
        }
    }
}
