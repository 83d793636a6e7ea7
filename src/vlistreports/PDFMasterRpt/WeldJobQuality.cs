/*
 * Builds one page of a weld quality sign-off form and draws all of it inside the constructor. The
 * constructor can place a logo and the company address block at the top, then requires exactly one
 * project row before it calls main_page. main_page lays out the header fields, the certification
 * statements and the signature blocks by passing a Y cursor down through small writer helpers,
 * each of which draws at that Y and returns the next one. All helpers draw onto the page field
 * created at the start of the constructor, and the page footer is drawn last.
 */
using System;
using BelsaVia;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using System.Data;
using vListReports.reports.common;

namespace PDFMasterRpt {
    [Serializable]
    public class WeldJobQuality : PDFCommon.PdfLayoutPage {
        private readonly Atalasoft.PdfDoc.Generating.PdfGeneratedPage page;
        /// <summary>
        /// Horizontal gap between the right edge of the scaled logo and the start of the address
        /// text.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15;

        /// <summary>
        /// These sizes are read while the constructor draws, so changing them afterwards, even from
        /// an object initializer, does not change the page already laid out.
        /// </summary>
        public double CompanyFontSize { get; set; } = 8;
        public double SectionHeaderSize { get; set; } = 12.0;
        public double SectionTextSize { get; set; } = 10.0;
        public WeldJobQuality(PDFCommon.PdfDocumentLayout pdfDocumentLayout, string color_code) {
            double logoX = LeftMargin;
            double logoY = pageHeight - TopMargin;
            double logoTop = 0;
            init(pdfDocumentLayout);
            page = docLayout.CreatePageAndSetAsCurrent();
            if (vListReports.reports.common.Options.opt.ShowCompanyInfo) {
                double logoBoxWidth = 0.0;
                // The logo is scaled to a fixed height of 40 and keeps its aspect ratio: a 200 by
                // 80 image gives a factor of 2 and a box 100 wide. With no logo width, the box
                // width stays 0 and the address starts at the left margin plus the 15-point gap.
                if (PdfUtils.logoWidth > 0) {
                    logoTop = logoY = pageHeight - 40 - TopMargin;
                    double tempY = PdfUtils.logoHeight / 40;
                    logoBoxWidth = PdfUtils.logoWidth / tempY;
                    PdfBounds locY = new PdfBounds(logoX, logoY, logoBoxWidth, 40);
                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, locY));
                }
                PdfUtils.progressHandler("Weld Quality Sheet");
                // The address starts 10 below the top margin whether or not there is a logo, so
                // its first line sits near the logo's top edge.
                logoY = pageHeight - TopMargin - 10;
                logoX += (logoBoxWidth + _spaceBetweenLogoAndAddress);
                logoY = CompanyAddressText(logoX, logoY);
                // This keeps the lower of the logo bottom and the address end as the next Y. With
                // no logo, logoTop stays 0 and the address end is used.
                if (logoTop > 0 && logoTop < logoY) {
                    logoY = logoTop;
                }
            } else {
                logoY = pageHeight - TopMargin;
            }
            DataRowCollection dr_proj = PDFCommon.ReportData.readProject().Rows;
            // Zero or several project rows end the constructor here, and the page keeps only the
            // top block, with no body and no footer.
            if (dr_proj.Count == 0 || dr_proj.Count > 1) {
                return;
            }
            // Leaves a 15-point gap between the top block and the section title.
            logoY = logoY - 15;
            logoY = main_page(dr_proj[0], logoY, color_code);
            pageFooter(page);
        }
        private double CompanyAddressText(double currentX, double currentY) {

            // There are two sources: in vFab mode a fixed company name line and the project's
            // branch fields, otherwise the shared company AddressInfo. Empty fields are skipped,
            // and city, state and zip are joined into one line as City,State Zip, with two spaces
            // and the country added outside vFab mode.
            if (vListReports.reports.common.Options.opt.isVFab) {
                currentY = write(currentX, currentY, "Northwind Metal Works");
                currentY = write(currentX, currentY, vFabProjectInfo.inf.br_address);
                string address2 = "";
                if (vFabProjectInfo.inf.br_city.Length > 0) {
                    address2 += vFabProjectInfo.inf.br_city;
                }
                if (vFabProjectInfo.inf.br_state.Length > 0) {
                    address2 += "," + vFabProjectInfo.inf.br_state;
                }
                if (vFabProjectInfo.inf.br_zip.Length > 0) {
                    address2 += " " + vFabProjectInfo.inf.br_zip;
                }
                // As in the other branch, the combined line is written even when all its parts are
                // empty, and it still moves the cursor down 10.
                currentY = write(currentX, currentY, address2);
                if (vFabProjectInfo.inf.br_phone.Length > 0) {
                    currentY = write(currentX, currentY, vFabProjectInfo.inf.br_phone);
                }
                if (vFabProjectInfo.inf.br_fax.Length > 0) {
                    currentY = write(currentX, currentY, " Fax:" + vFabProjectInfo.inf.br_fax);
                }
            } else {
                BelsaVia.AddressInfo ai = Company_Info.AddressInfo;
                if (ai.Company.Length > 0) {
                    currentY = write(currentX, currentY, ai.Company);
                }
                if (ai.Address1.Length > 0) {
                    currentY = write(currentX, currentY, ai.Address1);
                }
                if (ai.Address2.Length > 0) {
                    currentY = write(currentX, currentY, ai.Address2);
                }
                string address2 = "";
                if (ai.City.Length > 0) {
                    address2 += ai.City;
                }
                if (ai.State.Length > 0) {
                    address2 += "," + ai.State;
                }
                if (ai.Zip.Length > 0) {
                    address2 += " " + ai.Zip;
                }
                if (ai.Country.Length > 0) {
                    address2 += "  " + ai.Country;
                }
                currentY = write(currentX, currentY, address2);
                if (ai.Phone.Length > 0) {
                    currentY = write(currentX, currentY, ai.Phone);
                }
                if (ai.Fax.Length > 0) {
                    currentY = write(currentX, currentY, " Fax:" + ai.Fax);
                }
            }
            return currentY;
        }
        /// <summary>
        /// Each line uses a fixed 10 points whatever CompanyFontSize is set to.
        /// </summary>
        private double write(double currentX, double currentY, string s) {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, CompanyFontSize, s, new PdfPoint(currentX, currentY)));
            return (currentY - 10);
        }

        /// <summary>
        /// Y falls as the form is built: each row helper uses SectionTextSize + 2 (12 by default)
        /// and each vSpace adds 8, so one write4 followed by one vSpace leaves the cursor 20 lower.
        /// </summary>
        private double main_page(DataRow dr, double currentY, string color_code) {
            double x = LeftMargin + 10;
            double vSpace = 8.0;

            currentY = sectionHeader(currentY, "Welder Job Quality");
            currentY = currentY - 5;

            // Date is left blank to be filled in by hand. The field labels come from
            // table.project, and the values come from the project info in vFab mode or otherwise
            // from the contract_number, customer_name and project_name columns of the project row.
            if (vListReports.reports.common.Options.opt.isVFab) {
                currentY = write4(x, currentY, "Date:", "", table.project.strContractNumber + ":", vFabProjectInfo.inf.vlist_contract_number);
                currentY = currentY - vSpace;
                currentY = write4(x, currentY, table.project.strCustomerName + ":", vFabProjectInfo.inf.vlist_customer_name, table.project.strProjectName + ":", vFabProjectInfo.inf.vlist_project_name);
                currentY = currentY - vSpace;
            } else {
                currentY = write4(x, currentY, "Date:", "", table.project.strContractNumber + ":", dr["contract_number"].ToString());
                currentY = currentY - vSpace;
                currentY = write4(x, currentY, table.project.strCustomerName + ":", dr["customer_name"].ToString(), table.project.strProjectName + ":", dr["project_name"].ToString());
                currentY = currentY - vSpace;
            }
            currentY = write1(x, currentY, "Weld Station:", "");
            currentY = currentY - vSpace;
            currentY = write1(x, currentY, "Machine Operator:", "");
            currentY = currentY - vSpace * 3;
            PdfTextLine t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "We hereby certify that all welds are in compliance with NFPA standards", new PdfPoint(pageWidth / 2.0, currentY), colorBlack, colorBlack, .5);
            t0.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(t0);
            currentY = currentY - 4;
            // A full-width black rule 4 points under the centred statement separates it from the
            // bullet list.
            doBlackLine(LeftMargin, currentY, pageWidth, 0.15);
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "• Performance of welders listed meet or exceed the requirements of AWS B2 1, Specification of Welding.", new PdfPoint(LeftMargin + 20, currentY), colorBlack, colorBlack, .5);
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "• Holes in pipe for outlets have been cut to the full inside diameter of the fittings prior to welding.", new PdfPoint(LeftMargin + 20, currentY), colorBlack, colorBlack, .5);
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "• All discs cut from pipe have been removed and accounted for.", new PdfPoint(LeftMargin + 20, currentY), colorBlack, colorBlack, .5);
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "• Openings cut into piping shall be smooth bore, and all internal slag and welding residue shall be removed.", new PdfPoint(LeftMargin + 20, currentY), colorBlack, colorBlack, .5);
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontNormal, 11.0, "• All slag and obstructions have been removed from piping and visually inspected to be clear.", new PdfPoint(LeftMargin + 20, currentY), colorBlack, colorBlack, .5);
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            currentY = currentY - vSpace * 3;
            // Each signature block is a labelled underline row with a caption row under it, first
            // for printed names and then, after a blank underlined row, for signatures.
            currentY = write4(x, currentY, "Welder 1:", "", "Welder 2:", "");
            currentY = writeSig(x, currentY, "Print Name", "Print Name");
            currentY = currentY - vSpace * 2;
            currentY = write4(x, currentY, "", "", "", "");
            currentY = writeSig(x, currentY, "Signature", "Signature");
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontBold, 11.0, "* Final Inspection *", new PdfPoint(pageWidth / 2.0, currentY), colorBlack, colorBlack, .5);
            t0.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            currentY = write4(x, currentY, "Bundler 1:", "", "Bundler 2:", "");
            currentY = writeSig(x, currentY, "Print Name", "Print Name");
            currentY = currentY - vSpace * 2;
            currentY = write4(x, currentY, "", "", "", "");
            currentY = writeSig(x, currentY, "Signature", "Signature");
            currentY = currentY - vSpace * 3;
            t0 = new PdfTextLine(docLayout.FontBold, 11.0, "* Audit Completed *", new PdfPoint(pageWidth / 2.0, currentY), colorBlack, colorBlack, .5);
            t0.Alignment = PdfTextAlignment.Center;
            page.DrawingList.Add(t0);
            currentY = currentY - vSpace * 3;
            // line2 false leaves the right column without an underline, so only the one Fab Mgr
            // line is drawn.
            currentY = write4(x, currentY, "Fab Mgr", "", "", "", true, false);
            currentY = writeSig(x, currentY, "Print Name", "");
            currentY = currentY - vSpace * 2;
            currentY = write4(x, currentY, "", "", "", "", true, false);
            currentY = writeSig(x, currentY, "Signature", "");
            return currentY;
        }
        /// <summary>
        /// Rules are drawn as thin filled rectangles, and the callers pass a height of 0.15.
        /// </summary>
        private void doGreyLine(double X, double Y, double line_width, double line_height) {
            PdfRectangle t = new PdfRectangle(new PdfBounds(X, Y, line_width, line_height), colorGrey, .25, colorGrey);
            page.DrawingList.Add(t);
        }
        private void doBlackLine(double X, double Y, double line_width, double line_height) {
            PdfRectangle t = new PdfRectangle(new PdfBounds(X, Y, line_width, line_height), colorBlack, .25, colorBlack);
            page.DrawingList.Add(t);

        }
        /// <summary>
        /// Writes two label/value pairs on one row, the left pair at currentX and the right pair at
        /// half the page width. Labels are bold, values sit 90 to the right, and the optional grey
        /// underline starts 80 to the right and is 180 long.
        /// </summary>
        private double write4(double currentX, double currentY, string s1, string s2, string s3, string s4, bool line1 = true, bool line2 = true) {
            int sec2_off = 90;
            int text_gap = 180;
            double line_height = 0.15;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX, currentY), colorBlack, colorBlack));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + sec2_off, currentY), colorBlack, colorBlack));
            if (line1) {
                doGreyLine(currentX + 80, currentY - 2, text_gap, line_height);
            }
            currentX = pageWidth / 2;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s3, new PdfPoint(currentX, currentY), colorBlack, colorBlack));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s4, new PdfPoint(currentX + sec2_off, currentY), colorBlack, colorBlack));
            if (line2) {
                doGreyLine(pageWidth / 2 + 80, currentY - 2, text_gap, line_height);
            }
            return currentY - SectionTextSize - 2;
        }
        /// <summary>
        /// Captions are placed 90 in from each column start so that they fall under the underlines
        /// drawn by write4.
        /// </summary>
        private double writeSig(double currentX, double currentY, string s1, string s2) {
            int txt_off = 90;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX + txt_off, currentY), colorBlack, colorBlack));

            currentX = pageWidth / 2;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s2, new PdfPoint(currentX + txt_off, currentY), colorBlack, colorBlack));
            return currentY - SectionTextSize - 2;
        }
        /// <summary>
        /// One label with a 455-wide underline, for a field that takes a full row.
        /// </summary>
        private double write1(double currentX, double currentY, string s1, string s2) {
            int text_width = 455;
            double line_height = 0.15;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionTextSize, s1, new PdfPoint(currentX, currentY), colorBlack, colorBlack));
            doGreyLine(currentX + 80, currentY - 2, text_width, line_height);
            return currentY - SectionTextSize - 2;
        }
        /// <summary>
        /// The title goes at currentY, the separator 4 below it and 12 more below that, so the
        /// returned Y is 16 below the title.
        /// </summary>
        private double sectionHeader(double currentY, string sectionTitle) {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, sectionTitle, new PdfPoint(LeftMargin, currentY)));
            currentY = currentY - 4;
            page.DrawingList.Add(separatorLine(currentY));
            currentY = currentY - 12;
            return currentY;
        }
    }
}
