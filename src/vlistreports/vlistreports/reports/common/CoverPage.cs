/*
 * Builds one PDF cover page in its constructor. Layout works by threading a Y coordinate that
 * falls down the page: each helper adds shapes to page.DrawingList and returns the Y for the next
 * line. The optional logo and company address go at the top left. Then the project table is read
 * and, when it has exactly one row, the project, customer, shipping, notes and job summary
 * sections are drawn one below another, followed by the footer. The job summary mixes one UNION
 * query over piece and line tables with totals from the ReportData helpers, and its rows share the
 * colorRow toggle for alternating shading.
 */
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating.Shapes;
using static PDFCommon.ReportData;
using BelsaVia;
using System;
using System.Data;
using System.Data.SQLite;

namespace vListReports.reports.common
{
    [Serializable]
    public class CoverPage : PDFCommon.PdfLayoutPage
    {
        public double CompanyFontSize { get; set; } = 8.0;
        public double SectionHeaderSize { get; set; } = 12.0;
        public double SectionTextSize { get; set; } = 10.0;

        /// <summary>
        /// Created once in the constructor; every drawing helper below adds to this page.
        /// </summary>
        private readonly PdfGeneratedPage page;

        /// <summary>
        /// Starts true, so the first job summary row is shaded. It flips on each write2color call,
        /// so shading alternates across all summary rows.
        /// </summary>
        bool colorRow = true;
        /// <summary>
        /// Gap in points between the logo's right edge and the start of the address text.
        /// </summary>
        private readonly double _spaceBetweenLogoAndAddress = 15.0;

        public CoverPage(PDFCommon.PdfDocumentLayout docLayout, string color_code)
        {
            init(docLayout);
            page = docLayout.CreatePageAndSetAsCurrent();

            // First, let's write the company info at top left
            double localX = LeftMargin;
            // Y counts up from the bottom of the page, as in PDF, so the layout starts at the top
            // margin and subtracts to move down.
            double localY = pageHeight - TopMargin;
            double localYFinal = 0;
            bool logo_exists = false;

            if (Options.opt.ShowCompanyInfo)
            {
                double logoWidth = 0;

                PdfUtils.SetLogo(docLayout.CurrentDocument, Company_Info.AddressInfo.GetLogoImageBytes()); // opens, sets width & height

                // A positive width is the only test for a usable logo.
                if (PdfUtils.logoWidth > 0)
                {
                    logo_exists = true;
                    localYFinal = localY = pageHeight - 40 - TopMargin;
                    // The logo is drawn 40 points tall with its width scaled by the same factor.
                    // For example, a 200 by 80 image gives scaleH 2 and a drawn width of 100.
                    double scaleH = PdfUtils.logoHeight / 40;
                    logoWidth = PdfUtils.logoWidth / scaleH;
                    var bounds = new PdfBounds(localX, localY, logoWidth, 40);

                    page.DrawingList.Add(new PdfImageShape(PdfUtils.logoName, bounds));
                }

                // The address starts 10 points below the top margin whether or not a logo is
                // drawn.
                localY = pageHeight - TopMargin - 10;        // lower down a bit

                // logo may move and also the company address
                if (logo_exists)
                {
                    // The address moves right, past the logo and the gap.
                    localX += (logoWidth + _spaceBetweenLogoAndAddress);
                }

                // When ShowCompanyInfo is off, this block is skipped and localY stays at
                // pageHeight minus TopMargin.
                localY = CompanyAddressText(localX, localY);

                // Let's set the y to whatever ends up lower
                if (logo_exists && localYFinal < localY)
                {
                    // Smaller Y is lower on the page, so the sections start below whichever ends
                    // lower: the logo bottom (40 below the margin) or the last address line. Four
                    // address lines end 50 below the margin, so that Y is kept.
                    localY = localYFinal;
                }
            }  // outputs company info

            //Now we do each section separately for easy coordination
            // We can put more code in these sections instead of one long list

            DataTable projects = PDFCommon.ReportData.readProject();
            DataRowCollection projectRows = projects.Rows;

            // Pass in the color code merely so it displays on the report
            if (projectRows.Count == 0 || projectRows.Count > 1)
            {
                // With zero or several project rows, only the company info is drawn. No sections
                // and no footer are added.
                return;
            }
            localY -= 10;   // lower another 10
            // All sections read the same single project row. The 10-point drops before each
            // section set the gap between sections.
            localY = projectInformation(projectRows[0], localY,color_code);

            localY -= 10;   // lower another 10
            localY = customerInformation(projectRows[0], localY, color_code);

            localY -= 10;   // lower another 10
            localY = shippingInformation(projectRows[0], localY, color_code);

            localY -= 10;   // lower another 10
            localY = notes(projectRows[0], localY, color_code);

            localY -= 10;   // lower another 10
            // Its returned Y is not used, since nothing is drawn below the summary except the
            // footer.
            jobSummary(localY, color_code);

            pageFooter(page);

        }

        /// <summary>
        /// Draws the title at the left margin, then a separator 4 points lower, and returns 16
        /// points below the title. For example, a title at 700 gets its line at 696 and the next
        /// row at 684.
        /// </summary>
        private double sectionHeader(double currentY, string sectionTitle, string color_code)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, sectionTitle, new PdfPoint(LeftMargin, currentY)));

            // The color is shown only on the Project Information header, at 75 points from the
            // right page edge, and not when the code is "None".
            if (sectionTitle == "Project Information" && color_code != "None")
            {
                page.DrawingList.Add(new PdfTextLine(docLayout.FontBold, SectionHeaderSize, "Color: " + color_code, new PdfPoint(pageWidth - 75, currentY)));
            }

            currentY -= 4;
            page.DrawingList.Add(separatorLine(currentY));
            return currentY - 12;
        }

        /// <summary>
        /// Six label and value rows, each dropping Y by SectionTextSize plus 2 (12 points by
        /// default), so the section takes 72 points below its header.
        /// </summary>
        private double projectInformation(DataRow dr, double currentY,string color_code)
        {
            double localX = LeftMargin;
            currentY = sectionHeader(currentY, "Project Information", color_code);

            // let's just do one at a time
            currentY = write2(localX, currentY, table.project.strProjectName, dr["project_name"].ToString());
            currentY = write2(localX, currentY, table.project.strProjectNumber, dr["project_number"].ToString());
            currentY = write2(localX, currentY, table.project.strProjectDate, dr["project_date"].ToString());
            currentY = write2(localX, currentY, table.project.strColorCode, dr["color_code"].ToString());
            currentY = write2(localX, currentY, table.project.strPONumber, dr["po_number"].ToString());
            currentY = write2(localX, currentY, table.project.strListedBy, dr["listed_by"].ToString());

            return currentY;
        }

        /// <summary>
        /// Four label and value rows read from the same project row.
        /// </summary>
        private double customerInformation(DataRow dr, double currentY, string color_code)
        {
            double localX = LeftMargin;
            currentY = sectionHeader(currentY, "Customer Information", color_code);

            currentY = write2(localX, currentY, table.project.strCustomerName, dr["customer_name"].ToString());
            currentY = write2(localX, currentY, table.project.strCustomerPhone, dr["customer_phone"].ToString());
            currentY = write2(localX, currentY, table.project.strContractNumber, dr["contract_number"].ToString());
            currentY = write2(localX, currentY, table.project.strCustomerId, dr["customer_id"].ToString());

            return currentY;
        }

        private double shippingInformation(DataRow dr, double currentY, string color_code)
        {
            double localX = LeftMargin;
            currentY = sectionHeader(currentY, "Shipping Information", color_code);

            currentY = write2(localX, currentY, table.project.strShipToJobName, dr["ship_to_job_name"].ToString());
            currentY = write2(localX, currentY, table.project.strShipToCustomerName, dr["ship_to_customer_name"].ToString());
            // The address is split on CR and LF with empty pieces dropped, so "A\r\n\r\nB" yields
            // two rows. An empty address draws no rows at all, not even the label.
            var items = dr["ship_to_address"].ToString().Split(new char[] { '\r', '\n'}, StringSplitOptions.RemoveEmptyEntries);
            string tag = table.project.strShipToAddress;
            foreach (string s in items)
            {
                currentY = write2(localX, currentY, tag, s);
                // Only the first address row carries the label; continuation rows have an empty
                // label column.
                tag = "";
            }
            currentY = write2(localX, currentY, table.project.strShipToCityStateZip, dr["ship_to_city_state_zip"].ToString());
            currentY = write2(localX, currentY, table.project.strSpecificLocation, dr["specific_location"].ToString());
            currentY = write2(localX, currentY, table.project.strPackaging, dr["packaging"].ToString());

            return currentY;
        }

        /// <summary>
        /// Each note is passed as one text line and is not split into rows here, unlike the
        /// shipping address.
        /// </summary>
        private double notes(DataRow dr, double currentY, string color_code)
        {
            double localX = LeftMargin;
            currentY = sectionHeader(currentY, "Notes", color_code);

            currentY = write2(localX, currentY, table.project.strPageNotes.ToString(), dr["notes"].ToString());
            currentY = write2(localX, currentY, table.project.strOfficeNotes.ToString(), dr["office_notes"].ToString());

            return currentY;
        }

        /// <summary>
        /// Draws the summary header, then one shaded or plain row per query result and per helper
        /// total.
        /// </summary>
        private double jobSummary(double currentY, string color_code)
        {
            double localX = LeftMargin;

            currentY = sectionHeader(currentY, "Job Summary", color_code);

            // Each UNION branch gives a label (c0), a total (c1) and a sort key. The keys are all
            // two-digit text, so ordering by sort lists the rows 10, 20, 40, 45, 55. Thread and
            // ISP totals multiply line quantity by piece quantity. Weld pieces skip any piece that
            // has a WeldOutLets row with the listed component gid. Because each branch has a
            // distinct sort key, UNION collapses no rows.
            var dr = SqlUtils.reader("select 'Thread Pieces' as c0, sum(tl.qty*tp.qty) as c1, '10' as sort from ThreadPieces tp join ThreadLines tl on tl.gid=tp.line_gid and tl.deleted_at is null where tp.deleted_at is null " +
                                    "UNION select 'Weld Pieces' as c0, sum(wl.qty) c1,'20' as sort from WeldPieces wp join WeldLines wl on wl.gid=wp.line_gid and wl.deleted_at is null where wp.deleted_at is null " +
                                    "and wp.gid not in(select weld_piece_gid from WeldOutLets where component_gid = '00f48461-81ab-4e18-86f3-DoNotFab') " +
                                    "UNION select 'Fab Hangers' as c0, sum(qty) as c1,'40' as sort from HangerLines where deleted_at is null and  fabricate_hanger='1' " +
                                    "UNION select 'Loose Hangers' as c0, sum(qty) as c1,'45' as sort from HangerLines where deleted_at is null and  fabricate_hanger='0' " +
                                    "UNION select 'ISP Drop ' as co, sum(isp.qty*ip.qty) as c1, '55' as sort from ISPDropLines isp join ISPDropPieces ip on isp.gid=ip.line_gid and ip.deleted_at is null where isp.deleted_at is null order by sort;");
            while (dr.Read())
            {
                string c1 = dr[1].ToString();
                // SUM over no matching rows returns NULL, which reads back as an empty string and
                // is shown as 0.
                c1 = (c1 == "") ? "0" : c1;
                currentY = write2color(localX, currentY, dr[0].ToString(), c1);
            }
            // The reader is closed before the helper queries below run.
            dr.Close();

            // These two are row counts of the returned tables, not sums of quantities.
            currentY = write2color(localX, currentY, "Fabricated Hanger Parts", readHangers(true).Rows.Count.ToString());
            currentY = write2color(localX, currentY, "Loose Hanger Parts", readHangers(false).Rows.Count.ToString());
            currentY = write2color(localX, currentY, "Loose Parts", getTotalLoose().ToString());
            currentY = write2color(localX, currentY, "Thread make-on Fittings", getThreadFittingsTotal().ToString());
            currentY = write2color(localX, currentY, "Weld make-on Fittings", getWeldFittingsTotal(true).ToString());
            currentY = write2color(localX, currentY, "Weld Outlets", getWeldFittingsTotal(false).ToString());
            currentY = write2color(localX, currentY, "ISP Drop make-on Fittings", getISPFittingsTotal().ToString());
            return currentY;
        }       
        /// <summary>
        /// Writes each non-empty company field on its own line, 10 points apart, and returns the Y
        /// below the last line.
        /// </summary>
        private double CompanyAddressText(double currentX, double currentY)
        {
            AddressInfo info = Company_Info.AddressInfo;

            if (info.Company.Length > 0)
            {
                currentY = write(currentX, currentY,  info.Company);        // output the company text
            }
            if (info.Address1.Length > 0)
            {
                currentY = write(currentX, currentY, info.Address1);        // output the address line
            }
            if (info.Address2.Length > 0)
            {
                currentY = write(currentX, currentY, info.Address2);        // output the address line
            }

            string cityStateZip = "";

            // City, state, zip and country join into one line. For example, City "A", State "B"
            // and Zip "1" give "A,B 1", and the country follows after two spaces.
            if (info.City.Length > 0)
            {
                cityStateZip += info.City;
            }
            if (info.State.Length > 0)
            {
                cityStateZip += "," + info.State;
            }
            if (info.Zip.Length > 0)
            {
                cityStateZip += " " + info.Zip;
            }
            if (info.Country.Length > 0)
            {
                cityStateZip += "  " + info.Country;
            }

            // This combined line is written even when it is empty, so it always uses one 10-point
            // step.
            currentY = write(currentX, currentY, cityStateZip);        // output the city/state
            
            if (info.Phone.Length > 0)
            {
                currentY = write(currentX, currentY, info.Phone);        // output the phone
            }

            if (info.Fax.Length > 0)
            {
                currentY = write(currentX, currentY, " Fax:" + info.Fax);        // output the fax
            }

            return currentY;        // return Y
        }
        private double write(double currentX, double currentY, string s)
        {
                // The step is a fixed 10 points, whatever CompanyFontSize is set to.
                page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, CompanyFontSize, s, new PdfPoint(currentX, currentY)));
                return currentY - 10;
        }

        // this writes the text for a data line on the coverpage,  "PO Number: 12345"
        // now we are outputting two columns one for label one for value
        private double write2(double currentX, double currentY,string s1,string s2)
        {
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(currentX, currentY)));
            // The value column starts 150 points to the right of the label.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + 150, currentY)));
            // The step is the font size plus 2, so 12 points with the default 10.
            return currentY - SectionTextSize - 2;
        }

        private double write2color(double currentX, double currentY, string s1, string s2)
        {
            if (colorRow)
            {
                // A band 300 wide and 12 tall, starting 4 left of and 2 below the text baseline.
                // It is added before the text so the text draws on top.
                page.DrawingList.Add(new PdfRectangle(new PdfBounds(currentX - 4, currentY - 2, 300, 12), colorWhiteSmoke));
            }
            colorRow = !colorRow;
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s1, new PdfPoint(currentX, currentY)) { FillColor = colorBlack, Alignment = PdfTextAlignment.Left });
            // The value text gets no explicit fill color or alignment, unlike the label.
            page.DrawingList.Add(new PdfTextLine(docLayout.FontNormal, SectionTextSize, s2, new PdfPoint(currentX + 150, currentY)));
            return currentY - SectionTextSize - 2;
        }

    }
}
