/*
 * Draws a one-page job cover sheet into a PDF layout. It starts with an optional header holding a
 * company logo and branch address. Below that come stacked sections for project, customer,
 * shipping and notes, then a job summary of piece and part counts. The constructor owns the layout
 * and passes a running Y position from section to section; each helper draws at that Y, lowers it
 * and returns the new value. Values come from vFabProjectInfo.inf, SQL totals and ReportData
 * counts. Everything goes on the single page created in the constructor, with the footer added
 * last.
 */
using System;
using System.Data.SQLite;
using System.Drawing;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Text;
using PDFCommon;
using BelsaVia;

namespace vListReports.reports.common
{
    [Serializable()]
    public class vFabCoverPage : PdfLayoutPage
    {
        /// <summary>
        /// All drawing targets this page. Only the layout constructor sets it.
        /// </summary>
        private readonly PdfGeneratedPage page;

        /// <summary>
        /// Horizontal gap between the logo's right edge and the address block.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15;

        /// <summary>
        /// These font sizes are in points. SectionTextSize also sets the row step in write2 and
        /// write2color (size + 2, so 12 by default). Drawing happens inside the constructor, so
        /// values set afterwards, including through an object initializer, do not change the page.
        /// </summary>
        public double CompanyFontSize { get; set; } = 8;
        public double SectionHeaderSize { get; set; } = 12;
        public double SectionTextSize { get; set; } = 10;

        /// <summary>
        /// Shading toggle for write2color. It starts true, so the first summary row is shaded and
        /// then every other row after it.
        /// </summary>
        private bool colorRow = true;

        /// <summary>
        /// Leaves page unset and draws nothing. The drawing helpers need the page built by the
        /// other constructor.
        /// </summary>
        public vFabCoverPage()
        {
        }

        /// <summary>
        /// color_code is printed beside the Project Information header unless it equals None.
        /// </summary>
        public vFabCoverPage(PdfDocumentLayout docLayout, string color_code)
        {
            this.init(docLayout);

            page = docLayout.CreatePageAndSetAsCurrent();

            double currentX = this.LeftMargin;
            double currentY = this.pageHeight - this.TopMargin;
            double logoY = 0;
            bool added_header_logo = false;


            if (Options.opt.ShowCompanyInfo)
            {
                double logo_width = 0;

                // A positive logo width means a logo is loaded. It is drawn 40 points tall with
                // its top at the top margin.
                if (PdfUtils.logoWidth > 0)
                {
                    added_header_logo = true;
                    logoY = currentY = this.pageHeight - 40 - this.TopMargin;
                    // The width is scaled by the same factor as the height to keep the aspect
                    // ratio. A 300 x 120 logo gives ar = 3 and a width of 100 points.
                    double ar = PdfUtils.logoHeight / 40;
                    logo_width = PdfUtils.logoWidth / ar;
                    PdfBounds pdfBounds = new PdfBounds(currentX, currentY, logo_width, 40);
                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, pdfBounds));
                }

                // The address starts 10 points below the top margin whether or not a logo was
                // drawn. When there is a logo, the address sits 15 points to the right of it.
                currentY = this.pageHeight - this.TopMargin - 10;

                if (added_header_logo)
                    currentX = currentX + logo_width + _spaceBetweenLogoAndAddress;
                currentY = this.CompanyAddressText(currentX, currentY);

                // Sections must start below both header parts, so Y becomes the lower of the
                // logo's bottom edge and the end of the address.
                if (added_header_logo && logoY < currentY)
                    currentY = logoY;
            }

            // Without company info, the sections start 10 points below the top margin. Each
            // section follows a 10-point gap and returns the Y under its last row.
            currentY = currentY - 10;
            currentY = projectInformation(currentY, color_code);
            currentY = currentY - 10;
            currentY = customerInformation(currentY, color_code);
            currentY = currentY - 10;
            currentY = shippingInformation(currentY, color_code);
            currentY = currentY - 10;
            currentY = notes(currentY, color_code);
            currentY = currentY - 10;
            currentY = jobSummary(currentY, color_code);

            this.pageFooter(this.page);
        }


        private double sectionHeader(double currentY, string sectionTitle, string color_code)
        {
            double currentX = this.LeftMargin;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, sectionTitle, new PdfPoint(currentX, currentY)));
            if (sectionTitle == "Project Information" && color_code != "None")
            {
                page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, "Color: " + color_code, new PdfPoint(pageWidth - 75, currentY)));
            }
            currentY = currentY - 4;
            page.DrawingList.Add(separatorLine(currentY));
            currentY = currentY - 12;

            return currentY;
        }

        private double projectInformation(double currentY, string color_code)
        {
            double leftX = this.LeftMargin;
            currentY = sectionHeader(currentY, "Project Information", color_code);

            currentY = this.write2(leftX, currentY, "Job Name", vFabProjectInfo.inf.vlist_job_name);
            currentY = this.write2(leftX, currentY, "Job Number", vFabProjectInfo.inf.vfab_fab_so);
            currentY = this.write2(leftX, currentY, "Job Date", vFabProjectInfo.inf.vfab_ord_date);
            currentY = this.write2(leftX, currentY, "Job Location", vFabProjectInfo.inf.vfab_job_location);
            currentY = this.write2(leftX, currentY, "PO Number", vFabProjectInfo.inf.vfab_po_number);
            currentY = this.write2(leftX, currentY, "Listed By", vFabProjectInfo.inf.vlist_listed_by);

            return currentY;
        }

        private double customerInformation(double currentY, string color_code)
        {
            double leftX = this.LeftMargin;
            currentY = sectionHeader(currentY, "Customer Information", color_code);

            currentY = this.write2(leftX, currentY, "Customer Name", vFabProjectInfo.inf.vlist_customer_name);
            currentY = this.write2(leftX, currentY, "Customer Phone", vFabProjectInfo.inf.vfab_ord_cust_phone);
            currentY = this.write2(leftX, currentY, "Customer Number", vFabProjectInfo.inf.vfab_ord_cust_no);
            currentY = this.write2(leftX, currentY, "Order Taken By", vFabProjectInfo.inf.vfab_ord_taken_by);

            return currentY;
        }

        private double shippingInformation(double currentY, string color_code)
        {
            double leftX = this.LeftMargin;
            currentY = sectionHeader(currentY, "Shipping Information", color_code);

            currentY = this.write2(leftX, currentY, "Job Name", vFabProjectInfo.inf.vfab_ord_ship_1);
            currentY = this.write2(leftX, currentY, "Site Contact", vFabProjectInfo.inf.vlist_site_contact);
            currentY = this.write2(leftX, currentY, "City/State/Zip", vFabProjectInfo.inf.vfab_ord_ship_6);
            currentY = this.write2(leftX, currentY, "Location", vFabProjectInfo.inf.vfab_ord_ship_1);
            currentY = this.write2(leftX, currentY, "Packaging", vFabProjectInfo.inf.vlist_packaging);

            return currentY;
        }

        private double notes(double currentY, string color_code)
        {
            double leftX = this.LeftMargin;
            currentY = sectionHeader(currentY, "Notes", color_code);

            currentY = this.write2(leftX, currentY, "Special Instructions", vFabProjectInfo.inf.vfab_special_instructions);
            currentY = this.write2(leftX, currentY, "Notes", vFabProjectInfo.inf.vfab_notes);

            return currentY;
        }

        private double jobSummary(double currentY, string color_code)
        {
            double leftX = this.LeftMargin;
            currentY = sectionHeader(currentY, "Job Summary", color_code);

            // Each branch returns a label, a total and a sort key, and the union is ordered by
            // that key. Thread and ISP drop totals multiply line quantity by piece quantity. Weld
            // totals add the line quantity once per piece row. Hangers are split by
            // fabricate_hanger 1 or 0. Piece totals count only rows where both the line and the
            // piece are undeleted.
            string sql = @"select 'Thread Pieces' as c0, sum(tl.qty*tp.qty) as c1, '10' as sort from ThreadPieces tp 
 join ThreadLines tl on tl.gid=tp.line_gid and tl.deleted_at is null where tp.deleted_at is null 
UNION select 'Weld Pieces' as c0, sum(wl.qty) c1,'20' as sort from WeldPieces wp 
 join WeldLines wl on wl.gid=wp.line_gid and wl.deleted_at is null where wp.deleted_at is null
UNION select 'Fab Hangers' as c0, sum(qty) as c1,'40' as sort from HangerLines where deleted_at is null and  fabricate_hanger='1'
UNION select 'Loose Hangers' as c0, sum(qty) as c1,'45' as sort from HangerLines where deleted_at is null and  fabricate_hanger='0'
UNION select 'ISP Drop ' as co, sum(isp.qty*ip.qty) as c1, '55' as sort from ISPDropLines isp 
 join ISPDropPieces ip on isp.gid=ip.line_gid and ip.deleted_at is null where isp.deleted_at is null 
order by sort";

            SQLiteDataReader rdr = SqlUtils.reader(sql);
            while (rdr.Read())
            {
                // SUM over no rows gives NULL, which reads as empty text and is shown as 0.
                string v = rdr[1].ToString();
                v = v == "" ? "0" : v;
                currentY = this.write2color(leftX, currentY, rdr[0].ToString(), v);
            }
            // The reader is closed before the ReportData counts below run their own queries.
            rdr.Close();

            // These rows continue the same alternating shading as the SQL rows, because colorRow
            // carries over.
            currentY = this.write2color(leftX, currentY, "Fabricated Hanger Parts", ReportData.readHangers(true).Rows.Count.ToString());
            currentY = this.write2color(leftX, currentY, "Loose Hanger Parts", ReportData.readHangers(false).Rows.Count.ToString());
            currentY = this.write2color(leftX, currentY, "Loose Parts", ReportData.getTotalLoose().ToString());
            currentY = this.write2color(leftX, currentY, "Thread make-on Fittings", ReportData.getThreadFittingsTotal().ToString());
            currentY = this.write2color(leftX, currentY, "Weld make-on Fittings", ReportData.getWeldFittingsTotal(true).ToString());
            currentY = this.write2color(leftX, currentY, "Weld Outlets", ReportData.getWeldFittingsTotal(false).ToString());
            currentY = this.write2color(leftX, currentY, "ISP Drop make-on Fittings", ReportData.getISPFittingsTotal().ToString());
            return currentY;
        }

        /// <summary>
        /// Writes the fixed company name, branch address, a city/state/zip line and optional phone
        /// and fax lines, each 10 points lower, then returns the Y below the last line. br_state,
        /// br_zip, br_phone and br_fax are read with Length, so they must not be null.
        /// </summary>
        private double CompanyAddressText(double currentX, double currentY)
        {
            currentY = this.write(currentX, currentY, "Northwind Pipe Works");
            currentY = this.write(currentX, currentY, vFabProjectInfo.inf.br_address);

            // Builds a line such as Town,ST 12345 from its parts. A missing city leaves ,ST 12345,
            // and the line is still written when every part is empty.
            string s = "";
            if (!string.IsNullOrEmpty(vFabProjectInfo.inf.br_city))
            {
                s = s + vFabProjectInfo.inf.br_city;
            }
            if (vFabProjectInfo.inf.br_state.Length > 0)
            {
                s = s + "," + vFabProjectInfo.inf.br_state;
            }
            if (vFabProjectInfo.inf.br_zip.Length > 0)
            {
                s = s + " " + vFabProjectInfo.inf.br_zip;
            }
            currentY = this.write(currentX, currentY, s);
            
            if (vFabProjectInfo.inf.br_phone.Length > 0)
                currentY = this.write(currentX, currentY, vFabProjectInfo.inf.br_phone);
            if (vFabProjectInfo.inf.br_fax.Length > 0)
                currentY = this.write(currentX, currentY, " Fax:" + vFabProjectInfo.inf.br_fax);

            return currentY;
        }

        /// <summary>
        /// The line step is a fixed 10 points, whatever CompanyFontSize is.
        /// </summary>
        private double write(double currentX, double currentY, string s)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, CompanyFontSize, s, new PdfPoint(currentX, currentY)));
            return currentY - 10;
        }

        /// <summary>
        /// Places the label at X and the value 150 points to the right. With the default 10-point
        /// text, the next row starts 12 points lower.
        /// </summary>
        private double write2(double currentX, double currentY, string s1, string s2)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(currentX, currentY)));
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + 150, currentY)));
            return currentY - SectionTextSize - 2;
        }

        /// <summary>
        /// Uses the same layout as write2 but adds a 300 x 12 whitesmoke band behind every other
        /// row. The band starts 4 points left of the text and 2 points below it.
        /// </summary>
        private double write2color(double currentX, double currentY, string s1, string s2)
        {
            if (colorRow)
            {
                page.DrawingList.Add(new PdfRectangle(new PdfBounds(currentX - 4, currentY - 2, 300, 12), colorWhiteSmoke));
            }
            colorRow = !colorRow;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(currentX, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Left });
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + 150, currentY)));
            return currentY - SectionTextSize - 2;
        }
    }



}
