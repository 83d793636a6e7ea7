/*
 * Builds a one-page hanger production sheet as a PDF page while the object is being constructed.
 * It can draw a logo and company address header, then a titled section with four project fields, a
 * studs yes/no line, blank count rows, name and date lines, and finally the page footer. Drawing
 * helpers append shapes to the page's DrawingList and return the next Y, so the layout is a single
 * downward pass through currentY. The header and address logic match the coupon form, while the
 * body uses 14-point text, wider label columns and a 40-point indent added inside write2.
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
    [Serializable()]
    public class HangerProd : PdfLayoutPage
    {
        /// <summary>
        /// Horizontal gap, in points, between the scaled logo and the address text.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15.0;
        public double CompanyFontSize { get; set; } = 8.0;
        /// <summary>
        /// Header and body text both default to 14 points, so each write2 row drops 16 points. The
        /// whole page is drawn in the constructor, so a size set in an object initializer arrives
        /// too late to affect it.
        /// </summary>
        public double SectionHeaderSize { get; set; } = 14.0;
        public double SectionTextSize { get; set; } = 14.0;
        /// <summary>
        /// The page every helper draws on. It is assigned in the constructor before any helper
        /// runs.
        /// </summary>
        private readonly PdfGeneratedPage page;

        public HangerProd(
            PdfDocumentLayout pdfDocumentLayout,
            string color_code)
        {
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
                    // The logo is scaled to 40 points tall, and y_cp records its bottom edge.
                    y_cp = currentY = pageHeight - 40 - TopMargin;
                    // A 300 x 120 logo gives r = 3 and a drawn width of 100.
                    double r = PdfUtils.logoHeight / 40.0;
                    LogoWidth = PdfUtils.logoWidth / r;
                    PdfBounds logoSize = new PdfBounds(currentX, currentY, LogoWidth, 40);
                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, logoSize));
                }
                PdfUtils.progressHandler("Hanger Production Sheet", null);
                // The address begins 10 points below the top margin, right of the logo plus the
                // 15-point gap.
                currentY = pageHeight - TopMargin - 10;
                currentX += LogoWidth + _spaceBetweenLogoAndAddress;
                currentY = CompanyAddressText(currentX, currentY);
                // Keeps the lower of the logo's bottom and the address block's end, so the body
                // starts below both.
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
            // Exactly one project row is required. Otherwise the constructor returns with no body
            // and no footer on the page.
            if (rows.Count == 0 || rows.Count > 1)
            {
                return;
            }
            currentY -= 15;
            currentY = main_page(rows[0], currentY, color_code);

            pageFooter(page);
        }

        private double CompanyAddressText(double currentX, double currentY)
        {
            if (vListReports.reports.common.Options.opt.isVFab)
            {
                currentY = write(currentX, currentY, "Contoso Metalworks");
                currentY = write(currentX, currentY, vListReports.reports.common.vFabProjectInfo.inf.br_address);
                // The city, state and zip line is written even if it comes out empty.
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
            // Joins city, state, zip and country on one line, for example "Springfield,IL 62701
            // USA".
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
        /// Writes one 8-point address line and returns a Y 10 points lower.
        /// </summary>
        private double write(double currentX, double currentY, string s)
        {
            page.DrawingList.Add(new PdfTextLine(
                docLayout.FontNormal, CompanyFontSize,
                s, new PdfPoint(currentX, currentY)));
            return currentY - 10;
        }

        /// <summary>
        /// Lays out the sheet's body and returns the Y after the last row. Each write2 row drops 16
        /// points, and the gaps between rows are yt multiples of 8, 16 or 40 points. The vFab flag
        /// only switches the source of the customer, project, contract and PO values.
        /// </summary>
        private double main_page(
            DataRow dr,
            double currentY,
            string color_code)
        {
            double base_col = LeftMargin + 10;
            double yt = 8;

            currentY = sectionHeader(currentY, "Hanger Production Sheet");
            // Leaves 15 more points below the Y that sectionHeader returns before the first field.
            currentY -= 15;

            if (vListReports.reports.common.Options.opt.isVFab)
            {
                // The project-field underlines start 120 points after the label and are 360 wide,
                // ending 480 points past the shifted X. The 80 + 400 rows further down end at the
                // same point.
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strCustomerName + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_customer_name,
                            true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strProjectName + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_project_name, true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strContractNumber + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vlist_contract_number, true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strPONumber + ":",
                            vListReports.reports.common.vFabProjectInfo.inf.vfab_po_number, true, 120, 360);
            }
            else
            {
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strCustomerName + ":",
                            dr["customer_name"].ToString(),
                            true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strProjectName + ":",
                            dr["project_name"].ToString(), true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strContractNumber + ":",
                            dr["contract_number"].ToString(), true, 120, 360);
                currentY -= yt;
                currentY = write2(base_col, currentY,
                            vListReports.reports.common.table.project.strPONumber + ":",
                            dr["po_number"].ToString(), true, 120, 360);
            }
            currentY -= yt * 5;
            // This row sits 30 points further right and has no underline. Its blanks are part of
            // the value text, which starts 130 points after the label.
            currentY = write2(base_col + 30, currentY,
                        "Use Studs:",
                        "Yes:_______  No:_______",
                        false, 100, 380);
            currentY -= yt * 5;
            currentY = write2(base_col, currentY,
                        "Total # Completed:",
                        "", true, 120, 360);
            currentY -= yt * 5;
            currentY = write2(base_col, currentY,
                        "# of Skids:",
                        "", true, 80, 400);
            // Skids, bundles and bags are 16 points apart, with 40-point gaps before and after the
            // group.
            currentY -= yt * 2;

            currentY = write2(base_col, currentY,
                        "# of Bundles:",
                        "", true, 80, 400);
            currentY -= yt * 2;

            currentY = write2(base_col, currentY,
                        "# of Bags:",
                        "", true, 80, 400);
            currentY -= yt * 5;

            currentY = write2(base_col, currentY,
                        "Name:", "",
                        true, 80, 400);

            currentY -= yt * 2;

            currentY = write2(base_col, currentY,
                        "Date:", "",
                        true, 80, 400);
            currentY -= yt;

            return currentY;
        }
        /// <summary>
        /// Draws a filled grey rectangle. At the 0.15 height passed by write2 it serves as a
        /// hairline underline.
        /// </summary>
        private void doGreyLine(
            double X,
            double Y,
            double line_width,
            double line_height)
        {
            PdfRectangle rectangle = new PdfRectangle(
                    new PdfBounds(X, Y, line_width, line_height),
                    colorGrey,
                    0.25, colorGrey);

            page.DrawingList.Add(rectangle);
        }

        /// <summary>
        /// Moves every row 40 points right of the given X before drawing, so labels actually start
        /// at X + 40. Values sit 130 points after the label, and the optional underline lies 2
        /// points below the baseline at line_start. Returns currentY - SectionTextSize - 2, which
        /// is 16 points at the default size.
        /// </summary>
        private double write2(
            double currentX,
            double currentY,
            string s1,
            string s2,
            bool line1 = true,
            double line_start = 100,
            double line_width = 380)
        {
            int col2 = 130;
            double line_height = 0.15;

            currentX += 40;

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

        private double sectionHeader(double currentY,
                    string sectionTitle)
        {
            page.DrawingList.Add(
                new PdfTextLine(
                    docLayout.FontBold,
                    SectionHeaderSize,
                    sectionTitle,
                    new PdfPoint(LeftMargin, currentY)));

            currentY -= 4;

            page.DrawingList.Add(
                    separatorLine(currentY)
                    );

            return currentY - 12;
        }
    }
}
