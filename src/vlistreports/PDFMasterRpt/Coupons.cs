/*
 * Builds a one-page coupon certification form as a PDF page while the object is being constructed.
 * The constructor creates the page, can draw a logo and company address block at the top, then
 * lays out labelled fill-in rows, two notices and signature lines, and finishes with the page
 * footer. Every drawing helper appends shapes to the shared page's DrawingList and returns the Y
 * for the next row, so currentY is passed downward from one call to the next. Project fields come
 * from vFabProjectInfo when the vFab option is set, or else from the single row returned by
 * ReportData.readProject().
 */
using System;
using System.Data;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Text;

using vListReports.reports.common;
using PDFCommon;
using BelsaVia;

namespace PDFMasterRpt
{
    /// <summary>
    /// Each instance draws one page into the layout it is given, and all drawing happens inside the
    /// constructor. The other methods are private, so nothing more can be drawn once construction
    /// ends.
    /// </summary>
    [Serializable()]
    public class Coupons : PdfLayoutPage
    {
        /// <summary>
        /// Horizontal gap, in points, between the right edge of the scaled logo and the start of
        /// the address text.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15.0;
        /// <summary>
        /// These sizes are read while the constructor draws. An object initializer runs only after
        /// the constructor returns, so values assigned that way do not change the page, and only
        /// these defaults take effect.
        /// </summary>
        public double CompanyFontSize { get; set; } = 8.0;
        public double SectionHeaderSize { get; set; } = 12.0;
        public double SectionTextSize { get; set; } = 10.0;
        /// <summary>
        /// The page created in the constructor. Every helper adds its shapes here, so it must be
        /// assigned before any helper is called.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public Coupons(
            PdfDocumentLayout pdfDocumentLayout,
            string color_code)
        {
            // The currentY set here is overwritten in both branches below. currentX stays at the
            // left margin until the address block shifts it right.
            double currentX = LeftMargin;
            double currentY = pageHeight - TopMargin;
            double y_cp = 0;
            init(pdfDocumentLayout);

            page = docLayout.CreatePageAndSetAsCurrent();

            if (Options.opt.ShowCompanyInfo)
            {
                double LogoWidth = 0.0;
                if (PdfUtils.logoWidth > 0)
                {
                    // The logo box is 40 points tall and starts 40 points below the top margin.
                    // y_cp keeps that lower Y so the body can start below the logo.
                    y_cp = currentY = pageHeight - 40 - TopMargin;
                    // Scales the logo so its height becomes 40 while keeping its aspect ratio. A
                    // 200 x 100 logo gives r = 2.5 and a drawn width of 80.
                    double r = PdfUtils.logoHeight / 40.0;
                    LogoWidth = PdfUtils.logoWidth / r;
                    PdfBounds logoSize = new PdfBounds(currentX, currentY, LogoWidth, 40);
                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, logoSize));
                }
                PdfUtils.progressHandler("Cover Page", null);
                // The address starts 10 points below the top margin, to the right of the logo plus
                // the 15-point gap. For the example above that is LeftMargin + 80 + 15.
                currentY = pageHeight - TopMargin - 10;
                currentX += LogoWidth + _spaceBetweenLogoAndAddress;
                currentY = CompanyAddressText(currentX, currentY);
                // Keeps whichever Y is lower on the page: the logo's bottom or the Y after the
                // last address line. Five address lines end at pageHeight - TopMargin - 60, below
                // y_cp at -40, so the address Y is kept. Two lines end at -30, and the logo's -40
                // wins.
                if (PdfUtils.logoWidth > 0 && y_cp < currentY)
                {
                    currentY = y_cp;
                }
            }
            else
            {
                currentY = pageHeight - TopMargin;
            }
            DataRowCollection rows = ReportData.readProject().Rows;
            // Only a single project row is accepted. With none or several, the constructor returns
            // before the form body and footer are drawn, and the page holds only the header.
            if (rows.Count == 0 || rows.Count > 1)
            {
                return;
            }
            // Leaves a 15-point gap between the header block and the form's section title.
            currentY -= 15;
            currentY = main_page(rows[0], currentY, color_code);

            pageFooter(page);
        }

        /// <summary>
        /// Writes the address block one 8-point line at a time, each 10 points below the last, and
        /// returns the Y below the final line. In vFab mode it uses the branch fields from
        /// vFabProjectInfo under a fixed company name. Otherwise Company_Info.AddressInfo supplies
        /// the fields, and empty ones are skipped.
        /// </summary>
        private double CompanyAddressText(double currentX, double currentY)
        {
            if (vListReports.reports.common.Options.opt.isVFab)
            {
                currentY = write(currentX, currentY, "Contoso Metalworks");
                currentY = write(currentX, currentY, vListReports.reports.common.vFabProjectInfo.inf.br_address);
                // City, state and zip are joined on one line, so Springfield, IL and 62701 become
                // "Springfield,IL 62701". A missing city leaves the comma first. This line is
                // written even when all its parts are empty, so it always takes one 10-point step.
                string s = "";
                if (vListReports.reports.common.vFabProjectInfo.inf.br_city.Length > 0)
                {
                    s = s + vListReports.reports.common.vFabProjectInfo.inf.br_city;
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_state.Length > 0)
                {
                    s = s + "," + vListReports.reports.common.vFabProjectInfo.inf.br_state;
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_zip.Length > 0)
                {
                    s = s + " " + vListReports.reports.common.vFabProjectInfo.inf.br_zip;
                }
                currentY = write(currentX, currentY, s);
                if (vListReports.reports.common.vFabProjectInfo.inf.br_phone.Length > 0)
                {
                    currentY = write(currentX, currentY, vListReports.reports.common.vFabProjectInfo.inf.br_phone);
                }
                if (vListReports.reports.common.vFabProjectInfo.inf.br_fax.Length > 0)
                {
                    // The fax line gets a leading space and "Fax:", while the phone line is
                    // written with no prefix.
                    currentY = write(currentX, currentY, " Fax:" + vListReports.reports.common.vFabProjectInfo.inf.br_fax);
                }
                return currentY;
            }
            AddressInfo AddressInfo = vListReports.reports.common.Company_Info.AddressInfo;
            if (AddressInfo.Company.Length > 0)
            {
                currentY = write(currentX, currentY, AddressInfo.Company);
            }
            if (AddressInfo.Address1.Length > 0)
            {
                currentY = write(currentX, currentY, AddressInfo.Address1);
            }
            if (AddressInfo.Address2.Length > 0)
            {
                currentY = write(currentX, currentY, AddressInfo.Address2);
            }
            // Same joining as the vFab branch, with the country added after two spaces.
            string s1 = "";
            if (AddressInfo.City.Length > 0)
            {
                s1 = s1 + AddressInfo.City;
            }
            if (AddressInfo.State.Length > 0)
            {
                s1 = s1 + "," + AddressInfo.State;
            }
            if (AddressInfo.Zip.Length > 0)
            {
                s1 = s1 + " " + AddressInfo.Zip;
            }
            if (AddressInfo.Country.Length > 0)
            {
                s1 = s1 + "  " + AddressInfo.Country;
            }
            currentY = write(currentX, currentY, s1);
            if (AddressInfo.Phone.Length > 0)
            {
                currentY = write(currentX, currentY, AddressInfo.Phone);
            }
            if (AddressInfo.Fax.Length > 0)
            {
                currentY = write(currentX, currentY, " Fax:" + AddressInfo.Fax);
            }
            return currentY;
        }

        /// <summary>
        /// Draws one line of company text in the normal font at CompanyFontSize and returns a Y 10
        /// points lower. That is the fixed line pitch of the address block.
        /// </summary>
        private double write(double currentX, double currentY, string s)
        {
            page.DrawingList.Add(new PdfTextLine(
                docLayout.FontNormal, CompanyFontSize,
                s, new PdfPoint(currentX, currentY)));
            return currentY - 10;
        }

        /// <summary>
        /// Lays out the certification form from the given Y downward and returns the Y after the
        /// last row. Each write helper steps down by SectionTextSize + 2, which is 12 points at the
        /// default 10. The yt subtractions between calls add the row gaps, so two plain rows are 20
        /// points apart.
        /// </summary>
        private double main_page(
            DataRow dr,
            double currentY,
            string color_code)
        {
            double base_col = LeftMargin + 10;
            // yt is the spacing unit. The larger blank stretches are yt * 3 = 24 points.
            double yt = 8;
            currentY = sectionHeader(currentY, "Coupon Certification");
            currentY -= 5;
            // The Date and Bin underlines both start 80 points after their labels and run 180
            // points wide.
            currentY = write4(base_col, currentY,
                        "Date:", "", "     Bin #:", "",
                        true, 80, 180, true, 80, 180);
            currentY -= yt;
            currentY = write1(base_col, currentY,
                        "Name:", "");
            currentY -= yt;
            currentY = write1(base_col, currentY,
                        "Start Time:", "");
            currentY -= yt;
            currentY = write1(base_col, currentY,
                        "Stop Time:", "");
            currentY -= yt * 3;
            // Both branches write the same four labelled rows. Only the source of the values
            // changes: vFabProjectInfo or the project row's columns.
            if (vListReports.reports.common.Options.opt.isVFab)
            {
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strContractNumber + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_contract_number,
                            true, 80, 455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strPONumber + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vfab_po_number, true, 80,
                            455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strCustomerName + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_customer_name, true, 80,
                            455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strProjectName + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_project_name, true, 80,
                            455);
            }
            else
            {
                // The row must contain the columns contract_number, po_number, customer_name and
                // project_name. A missing column makes the DataRow indexer throw.
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strContractNumber + ":",
                            dr["contract_number"].ToString(), true, 80,
                            455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strPONumber + ":",
                            dr["po_number"].ToString(), true, 80,
                            455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strCustomerName + ":",
                            dr["customer_name"].ToString(), true, 80,
                            455);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strProjectName + ":",
                            dr["project_name"].ToString(), true, 80,
                            455);
            }
            currentY -= yt * 3;
            // Left underlines in the coupon rows start 100 points after the label and are 160
            // wide, so they end 260 points past base_col. The right-hand underlines end at
            // pageWidth / 2 + 80 + 180, the same 260-point reach.
            double line1_start = 100;
            double line1_width = 160;
            currentY = write4(base_col, currentY,
                        "VFLEX/NAP Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "VFLEX/NAP Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "VFLEX/NAP Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "VFLEX/NAP Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "Manual Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "VFLEX/NAP Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "Hole Coupons:", "", "Signature:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt * 3;

            currentY = write4(base_col, currentY,
                        "Total Coupons:", "", "Total Welds:", "",
                        true, line1_start, line1_width, true, 80, 180);
            currentY -= yt;

            currentY = write4(base_col, currentY,
                        "Remake Coupons:", "", "Total Holes:", "",
                        true, line1_start, line1_width, true, 80, 180);
            // Three yt * 3 steps in a row leave 72 points of blank space before the retention
            // notice.
            currentY -= yt * 3;

            currentY -= yt * 3;
            currentY -= yt * 3;

            // The notices are drawn directly at 11 points instead of through a write helper. The Y
            // step after each one therefore comes only from the explicit yt subtractions.
            PdfTextLine textLine = new PdfTextLine(
                    docLayout.FontNormal,
                    11.0,
                    "Coupons must be retained for a minimum of 12 months. Check with Branch manager before discarding",
                    new PdfPoint(base_col, currentY),
                    colorBlack, colorBlack, 0.5);
            page.DrawingList.Add(textLine);

            currentY -= yt * 3;

            textLine = new PdfTextLine(
                    docLayout.FontNormal,
                    11.0,
                    "By signing this document I agree that I have verified that the number of welds and coupons match for this job.",
                    new PdfPoint(base_col, currentY),
                    colorBlack, colorBlack, 0.5);
            page.DrawingList.Add(textLine);
            currentY -= yt * 3;

            currentY -= yt * 3;
            currentY -= yt * 3;

            // Both final rows end at the same X: 220 + 315 and 40 + 495 each reach base_col + 535,
            // matching the 80 + 455 of the project rows.
            currentY = write2(base_col, currentY,
                        "Fabrication Manager / Lead / Welder Signature:", "",
                        true, 220, 315);
            currentY -= yt;

            currentY -= yt;

            currentY = write2(base_col, currentY,
                        "Date:", "",
                        true, 40, 495);
            currentY -= yt;

            return currentY;
        }

        /// <summary>
        /// Draws a thin filled grey rectangle as a fill-in underline. With the 0.15 height passed
        /// by the write helpers, it renders as a hairline.
        /// </summary>
        private void doGreyLine(
            double X,
            double Y,
            double line_width,
            double line_height)
        {
            PdfRectangle rectangle = new PdfRectangle(
                    new PdfBounds(X, Y, line_width, line_height),
                    colorGrey, 0.25, colorGrey);

            page.DrawingList.Add(rectangle);
        }

        /// <summary>
        /// Draws a row with two label/value pairs, the first at currentX and the second at the
        /// page's horizontal centre. Labels are bold, and values start 90 points after their label.
        /// Each optional underline sits 2 points below the baseline at the given offset from its
        /// label. Returns currentY - SectionTextSize - 2.
        /// </summary>
        private double write4(
            double currentX,
            double currentY,
            string s1,
            string s2,
            string s3,
            string s4,
            bool line1 = true,
            double line1_start = 80,
            double line1_width = 180,
            bool line2 = true,
            double line2_start = 80,
            double line2_width = 180)
        {
            int col2 = 90;
            double line_height = 0.15;

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontBold, SectionTextSize,
                        s1, new PdfPoint(currentX, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontNormal, SectionTextSize,
                        s2, new PdfPoint(currentX + col2, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            if (line1)
                doGreyLine(currentX + line1_start, currentY - 2, line1_width, line_height);

            // The right pair is anchored at pageWidth / 2 whatever currentX is, so the right
            // halves line up from row to row.
            currentX = pageWidth / 2;

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontBold, SectionTextSize,
                        s3, new PdfPoint(currentX, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontNormal, SectionTextSize,
                        s4, new PdfPoint(currentX + col2, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            if (line2)
                doGreyLine(pageWidth / 2 + line2_start, currentY - 2, line2_width, line_height);

            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Draws one label/value pair with an optional underline, using the same offsets as the
        /// left half of write4. Returns the same SectionTextSize + 2 step.
        /// </summary>
        private double write2(
            double currentX,
            double currentY,
            string s1,
            string s2,
            bool line1 = true,
            double line_start = 80,
            double line_width = 455)
        {
            int col2 = 90;
            double line_height = 0.15;

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontBold, SectionTextSize,
                        s1, new PdfPoint(currentX, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            page.DrawingList.Add(new PdfTextLine(
                        docLayout.FontNormal, SectionTextSize,
                        s2, new PdfPoint(currentX + col2, currentY),
                        colorBlack, colorBlack, 0.5)
                    );

            if (line1)
                doGreyLine(currentX + line_start, currentY - 2, line_width, line_height);

            currentX = pageWidth / 2;

            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Draws only a bold label and a fixed grey underline. The underline starts 80 points after
        /// the label and is 455 wide, so it ends at the same X as the write2 rows.
        /// </summary>
        private double write1(
            double currentX,
            double currentY,
            string s1,
            string s2)
        {
            int line1_width = 455;
            double line_height = 0.15;

            page.DrawingList.Add(new PdfTextLine(
                    docLayout.FontBold, SectionTextSize,
                    s1, new PdfPoint(currentX, currentY),
                    colorBlack, colorBlack, 0.5)
                );

            doGreyLine(currentX + 80, currentY - 2, line1_width, line_height);

            return currentY - SectionTextSize - 2;
        }

        private double sectionHeader(double currentY,
                    string sectionTitle)
        {
            page.DrawingList.Add(
                new PdfTextLine(
                    docLayout.FontBold,
                    SectionHeaderSize, sectionTitle,
                    new PdfPoint(LeftMargin, currentY)));

            currentY -= 4;

            page.DrawingList.Add(
                    separatorLine(currentY)
                    );

            return currentY - 12;
        }

    }
}
