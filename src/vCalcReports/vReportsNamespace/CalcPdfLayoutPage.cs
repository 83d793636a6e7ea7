/*
 * Base class for report pages: it lays out page geometry, a branding and title header, bordered
 * table and key-value rows, and a footer, all on the PDF drawing list of the page being built. A
 * subclass calls BeginPage to create a page and get a starting Y. It then draws rows, each
 * returning the Y below what it drew, and checks NeedsPage before a row to decide whether to end
 * the page and start another. EndPage draws the footer and hands the page to docLayout. Y grows
 * upward, so currentY starts near pageHeight and falls. pageWidth, pageHeight and contentWidth are
 * set by BeginPage and read by every row helper. Text width is estimated as 0.52 × font size per
 * character, not measured.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using BelsaVia;
using ZenbeRel;

namespace vReportsNamespace
{
    /// <summary>
    /// Holds per-page geometry that each BeginPage call overwrites, so the row helpers always use
    /// the width of the page begun most recently.
    /// </summary>
    internal abstract class CalcPdfLayoutPage
    {
        protected readonly CalcPdfDocumentLayout docLayout;
        /// <summary>
        /// Margins in page units. TopMargin sets where the header starts, BottomMargin anchors the
        /// footer baseline, and the side margins fix both the left edge of every row and
        /// contentWidth.
        /// </summary>
        protected readonly double TopMargin = 24;
        protected readonly double BottomMargin = 24;
        protected readonly double LeftMargin = 18;
        protected readonly double RightMargin = 18;

        /// <summary>
        /// Set only by BeginPage. Until it runs they are zero, and contentWidth-based row widths
        /// are meaningless.
        /// </summary>
        protected double pageWidth;
        protected double pageHeight;
        protected double contentWidth;

        protected IPdfColor colorBlack;
        protected IPdfColor colorWhite;
        protected IPdfColor colorGrey;
        protected IPdfColor colorLightRow;
        protected IPdfColor colorDarkBlue;

        /// <summary>
        /// The colors are built once per instance from System.Drawing colors. Every border in the
        /// shown drawing code uses colorBlack.
        /// </summary>
        protected CalcPdfLayoutPage(CalcPdfDocumentLayout documentLayout)
        {
            docLayout = documentLayout;
            colorBlack = PdfColorFactory.FromColor(Color.Black);
            colorWhite = PdfColorFactory.FromColor(Color.White);
            colorGrey = PdfColorFactory.FromColor(Color.LightGray);
            colorLightRow = PdfColorFactory.FromColor(Color.WhiteSmoke);
            colorDarkBlue = PdfColorFactory.FromColor(Color.FromArgb(0, 64, 139));
        }

        /// <summary>
        /// Creates the page through docLayout, sets the page dimensions for the chosen orientation,
        /// draws the header and a rule under it, and returns currentY below the rule. For example,
        /// if the page height were 792, the header would start at Y 768.
        /// </summary>
        protected PdfGeneratedPage BeginPage(string title, bool landscape, out double currentY)
        {
            var page = docLayout.CreatePageAndSetAsCurrent(landscape);
            // Landscape swaps the document's full width and height, so pageWidth is always the
            // horizontal extent of this page.
            pageWidth = landscape ? docLayout.PageFullHeight : docLayout.PageFullWidth;
            pageHeight = landscape ? docLayout.PageFullWidth : docLayout.PageFullHeight;
            contentWidth = pageWidth - LeftMargin - RightMargin;

            currentY = pageHeight - TopMargin;

            // The title is passed through res.Str before drawing. DrawPageHeader returns the Y
            // under the taller of its two blocks.
            currentY = DrawPageHeader(page, landscape, res.Str(title), currentY);
            // A 4-unit gap, a 0.5-thick rule across the content width, then 10 more units so the
            // first row clears the rule.
            currentY -= 4;
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(LeftMargin, currentY, contentWidth, 0.5), colorBlack, 0.5));
            currentY -= 10;
            return page;
        }

        /// <summary>
        /// Splits the header width into a logo-and-address block on the left and a title block on
        /// the right, separated by 14. For a portrait page 612 wide, contentWidth is 576 and
        /// availableWidth 562; 250 is not above 562 − 220 = 342, so the logo block keeps 250. The
        /// title block then starts at 18 + 250 + 14 = 282 and is 612 − 18 − 282 = 312 wide.
        /// </summary>
        private double DrawPageHeader(
            PdfGeneratedPage page,
            bool landscape,
            string title,
            double topY)
        {
            double reservedGap = 14;
            double logoBlockWidth = landscape ? 300 : 250;
            double minimumTitleBlockWidth = landscape ? 260 : 220;

            double availableWidth = contentWidth - reservedGap;
            // On narrow content the logo block gives way to the title block, but not below 180.
            // With contentWidth 400, availableWidth is 386 and 386 − 220 = 166, so the logo block
            // becomes Max(180, 166) = 180.
            if (logoBlockWidth > availableWidth - minimumTitleBlockWidth)
            {
                logoBlockWidth = Math.Max(180, availableWidth - minimumTitleBlockWidth);
            }

            double titleBlockX = LeftMargin + logoBlockWidth + reservedGap;
            double titleBlockWidth = pageWidth - RightMargin - titleBlockX;

            double logoBlockHeight = DrawBrandingBlock(page, landscape, topY, logoBlockWidth);
            double titleBlockHeight = DrawTitleInformationBlock(page, title, titleBlockX, topY, titleBlockWidth);

            // Both blocks start at topY and return the height they used, so the header ends under
            // the taller one. A zero height leaves topY unchanged.
            double headerHeight = Math.Max(logoBlockHeight, titleBlockHeight);
            if (headerHeight <= 0)
            {
                return topY;
            }

            return topY - headerHeight;
        }

        /// <summary>
        /// Draws the logo at the left margin and the address 10 to its right, or at the left margin
        /// when no logo was drawn. With blockWidth 250 and a logo 100 wide, the address starts at
        /// 128 and may use 18 + 250 − 128 = 140. The 60 floor keeps some width when the logo fills
        /// the block.
        /// </summary>
        private double DrawBrandingBlock(
            PdfGeneratedPage page,
            bool landscape,
            double topY,
            double blockWidth)
        {
            DrawCompanyLogo(page, landscape, topY, blockWidth, out double logoRightX, out double logoHeight);

            double addressLeftX = logoHeight > 0 ? logoRightX + 10 : LeftMargin;
            double maxAddressWidth = Math.Max(60, LeftMargin + blockWidth - addressLeftX);
            double addressHeight = DrawCompanyAddress(page, addressLeftX, topY, landscape ? 7.5 : 8.0, maxAddressWidth);

            return Math.Max(logoHeight, addressHeight);
        }

        /// <summary>
        /// Stacks four centered blocks top to bottom: the report title, the page title, the project
        /// name and the design area line. Gaps of 4, 2 and 2 separate them. Each block returns its
        /// last baseline, and the result is the distance from topY down to the final baseline.
        /// </summary>
        private double DrawTitleInformationBlock(
            PdfGeneratedPage page,
            string title,
            double x,
            double topY,
            double width)
        {
            double currentY = topY;

            currentY = DrawCenteredHeaderBlock(
                page,
                docLayout.ReportTitle,
                x,
                currentY,
                width,
                docLayout.FontTitle,
                docLayout.TitleFontSize,
                docLayout.TitleColor);

            currentY -= 4;

            currentY = DrawCenteredHeaderBlock(
                page,
                title,
                x,
                currentY,
                width,
                docLayout.FontHeader1,
                docLayout.Header1FontSize,
                docLayout.Header1Color);

            currentY -= 2;

            currentY = DrawCenteredHeaderBlock(
                page,
                vCalcDataReports.table.projectInformation.ProjectName,
                x,
                currentY,
                width,
                docLayout.FontHeader2,
                docLayout.Header2FontSize,
                docLayout.Header2Color);

            currentY -= 2;

            currentY = DrawCenteredHeaderBlock(
                page,
                res.Str("Design Area:") + " " + vCalcDataReports.table.designAreas.Name,
                x,
                currentY,
                width,
                docLayout.FontNormal,
                docLayout.NormalFontSize,
                docLayout.NormalColor);

            return topY - currentY;
        }

        /// <summary>
        /// Wraps the text to the block width and centers each line on x + width / 2. The first
        /// baseline sits fontSize below currentY, and later lines follow fontSize + 2 apart. With
        /// fontSize 12 and two lines, the baselines are at currentY − 12 and currentY − 26, and the
        /// method returns currentY − 26.
        /// </summary>
        private double DrawCenteredHeaderBlock(
            PdfGeneratedPage page,
            string text,
            double x,
            double currentY,
            double width,
            string fontName,
            double fontSize,
            IPdfColor fontColor)
        {
            List<string> lines = WrapText(text, width, fontSize);
            double lineHeight = fontSize + 2;

            for (int i = 0; i < lines.Count; i++)
            {
                PdfTextLine line = new PdfTextLine(
                    fontName,
                    fontSize,
                    lines[i],
                    new PdfPoint(x + width / 2.0, currentY - fontSize - (i * lineHeight)));
                line.Alignment = PdfTextAlignment.Center;
                line.FillColor = fontColor;
                page.DrawingList.Add(line);
            }

            return currentY - (fontSize + (lines.Count - 1) * lineHeight);
        }

        /// <summary>
        /// Scales the logo to a fixed height: 24 in portrait, 20 in landscape. The width keeps the
        /// aspect ratio but is capped, and a capped logo shrinks its height by the same ratio. For
        /// example, LogoHeight 48 in portrait gives scale 2, so
        /// LogoWidth 200 becomes 100. The cap is min(120, max(60, 250 × 0.45 = 112.5)) = 112.5, so
        /// 100 stays.
        /// </summary>
        private void DrawCompanyLogo(
            PdfGeneratedPage page,
            bool landscape,
            double topY,
            double blockWidth,
            out double rightX,
            out double height)
        {
            rightX = LeftMargin;
            height = 0;

            // Without a usable logo the out values stay at the left margin and zero height, which
            // makes DrawBrandingBlock put the address at the left margin.
            if (!docLayout.HasLogo || string.IsNullOrWhiteSpace(docLayout.LogoResourceName) || docLayout.LogoHeight <= 0)
            {
                return;
            }

            double maxLogoHeight = landscape ? 20 : 24;
            double scale = docLayout.LogoHeight / maxLogoHeight;
            if (scale <= 0)
            {
                return;
            }

            double scaledLogoWidth = docLayout.LogoWidth / scale;
            // In landscape the cap is at most 90. With blockWidth 300, 300 × 0.45 = 135, so the
            // cap is min(90, 135) = 90.
            double maxLogoWidth = Math.Min(landscape ? 90 : 120, Math.Max(60, blockWidth * 0.45));
            double drawnLogoHeight = maxLogoHeight;
            if (scaledLogoWidth > maxLogoWidth)
            {
                // The height shrinks by the same ratio as the width so the image keeps its
                // proportions.
                drawnLogoHeight = maxLogoHeight * maxLogoWidth / scaledLogoWidth;
                scaledLogoWidth = maxLogoWidth;
            }

            // The image is anchored to topY. Its bounds take a bottom-left corner, so the bottom
            // is topY minus the drawn height.
            double logoBottomY = topY - drawnLogoHeight;
            PdfImageShape logoImage = new PdfImageShape(
                docLayout.LogoResourceName,
                new PdfBounds(LeftMargin, logoBottomY, scaledLogoWidth, drawnLogoHeight));
            page.DrawingList.Add(logoImage);

            rightX = LeftMargin + scaledLogoWidth;
            height = drawnLogoHeight;
        }

        /// <summary>
        /// Wraps each address line to maxWidth, so one source line can become several text lines.
        /// All lines are left-aligned at x. Returns the height from topY to the last baseline, or 0
        /// when there is no address, so the branding block falls back to the logo height.
        /// </summary>
        private double DrawCompanyAddress(
            PdfGeneratedPage page,
            double x,
            double topY,
            double fontSize,
            double maxWidth)
        {
            List<string> addressLines = GetCompanyAddressLines();
            if (addressLines.Count == 0)
            {
                return 0;
            }

            List<string> wrappedLines = new List<string>();
            foreach (string addressLine in addressLines)
            {
                wrappedLines.AddRange(WrapText(addressLine, maxWidth, fontSize));
            }

            double lineHeight = fontSize + 2;
            double startY = topY - fontSize;
            for (int i = 0; i < wrappedLines.Count; i++)
            {
                PdfTextLine line = new PdfTextLine(
                    docLayout.FontNormal,
                    fontSize,
                    wrappedLines[i],
                    new PdfPoint(x, startY - i * lineHeight));
                line.Alignment = PdfTextAlignment.Left;
                line.FillColor = docLayout.NormalColor;
                page.DrawingList.Add(line);
            }

            return fontSize + (wrappedLines.Count - 1) * lineHeight;
        }

        /// <summary>
        /// Draws the footer rule, the CreatedOn text at the left and the Version text centered,
        /// then passes the page, its width, the right margin and the baseline to
        /// docLayout.RegisterPageFooter. With FooterFontSize 8, the baseline is 24 + 8 + 2 = 34 and
        /// the rule is at 34 + Max(6, 10) = 44. The font is floored at 4.
        /// </summary>
        protected void EndPage(PdfGeneratedPage page)
        {
            double footerFontSize = Math.Max(4, docLayout.FooterFontSize);
            double footerBaseY = BottomMargin + footerFontSize + 2;
            double footerLineTopY = footerBaseY + Math.Max(6, footerFontSize + 2);

            page.DrawingList.Add(new PdfRectangle(new PdfBounds(LeftMargin, footerLineTopY, contentWidth, 0.5), colorBlack, 0.5));

            PdfTextLine left = new PdfTextLine(docLayout.FontNormal, footerFontSize, docLayout.CreatedOn, new PdfPoint(LeftMargin, footerBaseY));
            left.Alignment = PdfTextAlignment.Left;
            left.FillColor = docLayout.NormalColor;
            page.DrawingList.Add(left);

            PdfTextLine center = new PdfTextLine(docLayout.FontNormal, footerFontSize, docLayout.Version, new PdfPoint(pageWidth / 2.0, footerBaseY));
            center.Alignment = PdfTextAlignment.Center;
            center.FillColor = docLayout.NormalColor;
            page.DrawingList.Add(center);

            docLayout.RegisterPageFooter(page, pageWidth, RightMargin, footerBaseY);
        }

        /// <summary>
        /// y is the text baseline. The method returns nothing, so the caller must move currentY
        /// past the heading itself.
        /// </summary>
        protected void DrawSectionHeading(PdfGeneratedPage page, double y, string text)
        {
            PdfTextLine line = new PdfTextLine(docLayout.FontHeader2, docLayout.Header2FontSize, text, new PdfPoint(LeftMargin, y));
            line.Alignment = PdfTextAlignment.Left;
            line.FillColor = docLayout.Header2Color;
            page.DrawingList.Add(line);
        }

        /// <summary>
        /// Draws a fixed 220-wide key cell and a value cell filling the rest of the content width.
        /// Both are single-line cells, vertically centered. The body font is capped at 10 and the
        /// row height is Max(10, font + 4); for example, NormalFontSize 12 gives font 10 and height
        /// 14. Long text shrinks instead of wrapping.
        /// </summary>
        protected double DrawKeyValueRow(PdfGeneratedPage page, double y, string key, string value, bool alternate)
        {
            double rowHeight = Math.Max(10, Math.Min(docLayout.NormalFontSize, 10) + 4);
            double keyWidth = 220;
            double valueWidth = contentWidth - keyWidth;
            double bodyFontSize = Math.Min(docLayout.NormalFontSize, 10);

            DrawCell(page, LeftMargin, y, keyWidth, rowHeight, key, bodyFontSize, false, docLayout.FontNormal, docLayout.NormalColor, true);
            DrawCell(page, LeftMargin + keyWidth, y, valueWidth, rowHeight, value, bodyFontSize, false, docLayout.FontNormal, docLayout.NormalColor, true);
            return y - rowHeight;
        }

        /// <summary>
        /// Draws bordered, centered header cells left to right from the left margin. widths must
        /// have at least as many entries as headers. The row height comes only from the font size
        /// and rowHeightMultiplier, not from how many lines a header wraps to. For example,
        /// fontSize 8 with multiplier 2 gives Max(10, 16) × 2 = 32. A multiplier below 1 counts as
        /// 1. A null or blank fontName falls back to the Header2 font.
        /// </summary>
        protected double DrawTableHeader(
            PdfGeneratedPage page,
            double y,
            string[] headers,
            double[] widths,
            double fontSize,
            bool verticalCenter = false,
            string? fontName = null,
            IPdfColor? fontColor = null,
            double rowHeightMultiplier = 1.0, 
            bool shadeBackground = true)
        {
            double x = LeftMargin;
            double safeFontSize = Math.Max(4, fontSize);
            double rowHeight = Math.Max(10, safeFontSize + 8) * Math.Max(1.0, rowHeightMultiplier);
            string headerFontName = string.IsNullOrWhiteSpace(fontName) ? docLayout.FontHeader2 : fontName!;
            IPdfColor headerFontColor = fontColor ?? docLayout.Header2Color;

            double totalWidth = 0;
            for (int i = 0; i < widths.Length; i++) totalWidth += widths[i];

            for (int i = 0; i < headers.Length; i++)
            {
                DrawHeaderCell(page, x, y, widths[i], rowHeight, headers[i], safeFontSize, headerFontName, headerFontColor, verticalCenter);
                x += widths[i];
            }
            return y - rowHeight;
        }

        /// <summary>
        /// Draws one single-line cell per value, left-aligned, with row height Max(9, font + 4);
        /// font 7 gives 11. widths must have at least as many entries as values. Each cell's text
        /// may be shrunk by GetFittedFontSize to fit its width.
        /// </summary>
        protected double DrawTableRow(
            PdfGeneratedPage page,
            double y,
            string[] values,
            double[] widths,
            double fontSize,
            bool alternate,
            bool verticalCenter = false,
            string? fontName = null,
            IPdfColor? fontColor = null)
        {
            double x = LeftMargin;
            double safeFontSize = Math.Max(4, fontSize);
            double rowHeight = Math.Max(9, safeFontSize + 4);
            string rowFontName = string.IsNullOrWhiteSpace(fontName) ? docLayout.FontNormal : fontName!;
            IPdfColor rowFontColor = fontColor ?? docLayout.NormalColor;

            double totalWidth = 0;
            for (int i = 0; i < widths.Length; i++) totalWidth += widths[i];

            for (int i = 0; i < values.Length; i++)
            {
                DrawCell(page, x, y, widths[i], rowHeight, values[i], safeFontSize, false, rowFontName, rowFontColor, verticalCenter);
                x += widths[i];
            }
            return y - rowHeight;
        }

        /// <summary>
        /// Measures only the listed columns. Each wrapped line needs font + 2, plus 4 of padding.
        /// With font 8 and a column that wraps to three lines, the height is Max(12, 3 × 10 + 4) =
        /// 34. Indexes beyond the shorter of values and widths are ignored, duplicates count once,
        /// and null means no column wraps.
        /// </summary>
        protected double GetWrappedTableRowHeight(
            string[] values,
            double[] widths,
            double fontSize,
            params int[] wrappedColumnIndexes)
        {
            double safeFontSize = Math.Max(4, fontSize);
            double rowHeight = Math.Max(9, safeFontSize + 4);
            HashSet<int> wrappedColumns = new HashSet<int>(wrappedColumnIndexes ?? Array.Empty<int>());

            int count = Math.Min(values.Length, widths.Length);
            for (int i = 0; i < count; i++)
            {
                if (!wrappedColumns.Contains(i))
                {
                    continue;
                }

                List<string> lines = WrapText(values[i], widths[i], safeFontSize);
                rowHeight = Math.Max(rowHeight, lines.Count * (safeFontSize + 2) + 4);
            }

            return rowHeight;
        }

        /// <summary>
        /// Gets its height from GetWrappedTableRowHeight with the same inputs, so a caller that
        /// measures first and checks NeedsPage gets the height that is drawn. Wrapped columns are
        /// re-wrapped here with the same width and font, which gives the same lines. Other columns
        /// are drawn as shrink-to-fit single lines. All cells share the row height.
        /// </summary>
        protected double DrawWrappedTableRow(
            PdfGeneratedPage page,
            double y,
            string[] values,
            double[] widths,
            double fontSize,
            bool alternate,
            int[] wrappedColumnIndexes,
            bool verticalCenter = false,
            string? fontName = null,
            IPdfColor? fontColor = null,
            bool shadeAlternateRows = true)
        {
            double x = LeftMargin;
            double safeFontSize = Math.Max(4, fontSize);
            double rowHeight = GetWrappedTableRowHeight(values, widths, safeFontSize, wrappedColumnIndexes);
            string wrappedFontName = string.IsNullOrWhiteSpace(fontName) ? docLayout.FontNormal : fontName!;
            IPdfColor wrappedFontColor = fontColor ?? docLayout.NormalColor;
            HashSet<int> wrappedColumns = new HashSet<int>(wrappedColumnIndexes ?? Array.Empty<int>());

            double totalWidth = 0;
            int count = Math.Min(values.Length, widths.Length);
            for (int i = 0; i < widths.Length; i++) totalWidth += widths[i];
            for (int i = 0; i < count; i++)
            {
                if (wrappedColumns.Contains(i))
                {
                    DrawWrappedCell(page, x, y, widths[i], rowHeight, WrapText(values[i], widths[i], safeFontSize), safeFontSize, wrappedFontName, wrappedFontColor, verticalCenter);
                }
                else
                {
                    DrawCell(page, x, y, widths[i], rowHeight, values[i], safeFontSize, false, wrappedFontName, wrappedFontColor, verticalCenter);
                }

                x += widths[i];
            }

            return y - rowHeight;
        }

        /// <summary>
        /// True when a block of requiredHeight drawn from currentY would end below the footer's
        /// safe boundary. With footer font 8 the boundary is 52, so currentY 60 with required
        /// height 14 gives 46 &lt; 52 and a new page is needed.
        /// </summary>
        protected bool NeedsPage(double currentY, double requiredHeight)
        {
            return (currentY - requiredHeight) < GetSafeBottomBoundary();
        }

        /// <summary>
        /// Uses the same footer geometry as EndPage plus an 8-unit gap, but floors the footer font
        /// at 8. With BottomMargin 24 the boundary is therefore never below 34 + 10 + 8 = 52.
        /// </summary>
        private double GetSafeBottomBoundary()
        {
            double footerFontSize = Math.Max(8, docLayout.FooterFontSize);
            double footerBaseY = BottomMargin + footerFontSize + 2;
            double footerLineTopY = footerBaseY + Math.Max(6, footerFontSize + 2);
            double safetyGap = 8;

            return footerLineTopY + safetyGap;
        }

        /// <summary>
        /// Draws only the logo and the unwrapped address from topY, using the simpler overloads.
        /// Returns the Y under the taller of the two, or topY when neither drew anything.
        /// </summary>
        private double DrawPageBrandingHeader(PdfGeneratedPage page, bool landscape, double topY)
        {
            DrawCompanyLogo(page, landscape, topY, out double logoRightX, out double logoHeight);

            double addressLeftX = logoHeight > 0 ? logoRightX + 10 : LeftMargin;
            double addressHeight = DrawCompanyAddress(page, addressLeftX, topY, landscape ? 7.5 : 8.0);

            double headerHeight = Math.Max(logoHeight, addressHeight);
            if (headerHeight <= 0)
            {
                return topY;
            }

            return topY - headerHeight;
        }

        /// <summary>
        /// In this overload the width cap is a plain 90 or 120, independent of any block width, and
        /// the drawn height stays at the fixed maximum even when the width is capped.
        /// </summary>
        private void DrawCompanyLogo(PdfGeneratedPage page, bool landscape, double topY, out double rightX, out double height)
        {
            rightX = LeftMargin;
            height = 0;

            if (!docLayout.HasLogo || string.IsNullOrWhiteSpace(docLayout.LogoResourceName) || docLayout.LogoHeight <= 0)
            {
                return;
            }

            double maxLogoHeight = landscape ? 20 : 24;
            double scale = docLayout.LogoHeight / maxLogoHeight;
            if (scale <= 0)
            {
                return;
            }

            double scaledLogoWidth = docLayout.LogoWidth / scale;
            double maxLogoWidth = landscape ? 90 : 120;
            if (scaledLogoWidth > maxLogoWidth)
            {
                scaledLogoWidth = maxLogoWidth;
            }

            double logoBottomY = topY - maxLogoHeight;
            PdfImageShape logoImage = new PdfImageShape(
                docLayout.LogoResourceName,
                new PdfBounds(LeftMargin, logoBottomY, scaledLogoWidth, maxLogoHeight));
            page.DrawingList.Add(logoImage);

            rightX = LeftMargin + scaledLogoWidth;
            height = maxLogoHeight;
        }

        /// <summary>
        /// Draws each address line as one text line with no wrapping. The returned height follows
        /// the same formula as the wrapping overload.
        /// </summary>
        private double DrawCompanyAddress(PdfGeneratedPage page, double x, double topY, double fontSize)
        {
            List<string> addressLines = GetCompanyAddressLines();
            if (addressLines.Count == 0)
            {
                return 0;
            }

            double lineHeight = fontSize + 2;
            double startY = topY - fontSize;
            for (int i = 0; i < addressLines.Count; i++)
            {
                PdfTextLine line = new PdfTextLine(
                    docLayout.FontNormal,
                    fontSize,
                    addressLines[i],
                    new PdfPoint(x, startY - i * lineHeight));
                line.Alignment = PdfTextAlignment.Left;
                line.FillColor = docLayout.NormalColor;
                page.DrawingList.Add(line);
            }

            return fontSize + (addressLines.Count - 1) * lineHeight;
        }

        /// <summary>
        /// Builds the address lines in a fixed order: company, two address lines, a combined city
        /// line, phone and fax. Blank fields are skipped and the rest are trimmed. A null address
        /// gives an empty list.
        /// </summary>
        private List<string> GetCompanyAddressLines()
        {
            List<string> lines = new List<string>();
            AddressInfo? address = vCalcDataReports.Company_Info.AddressInfo;
            if (address == null)
            {
                return lines;
            }

            if (!string.IsNullOrWhiteSpace(address.Company))
            {
                lines.Add(address.Company.Trim());
            }

            if (!string.IsNullOrWhiteSpace(address.Address1))
            {
                lines.Add(address.Address1.Trim());
            }

            if (!string.IsNullOrWhiteSpace(address.Address2))
            {
                lines.Add(address.Address2.Trim());
            }

            // The city line joins its parts only when the earlier ones exist: City "A", State "B",
            // Zip "C" and Country "D" give "A, B C  D", with two spaces before the country. State
            // alone gives "B" with no leading comma.
            string cityLine = string.Empty;
            if (!string.IsNullOrWhiteSpace(address.City))
            {
                cityLine += address.City.Trim();
            }

            if (!string.IsNullOrWhiteSpace(address.State))
            {
                cityLine += (cityLine.Length > 0 ? ", " : string.Empty) + address.State.Trim();
            }

            if (!string.IsNullOrWhiteSpace(address.Zip))
            {
                cityLine += (cityLine.Length > 0 ? " " : string.Empty) + address.Zip.Trim();
            }

            if (!string.IsNullOrWhiteSpace(address.Country))
            {
                cityLine += (cityLine.Length > 0 ? "  " : string.Empty) + address.Country.Trim();
            }

            if (cityLine.Length > 0)
            {
                lines.Add(cityLine);
            }

            if (!string.IsNullOrWhiteSpace(address.Phone))
            {
                lines.Add(address.Phone.Trim());
            }

            if (!string.IsNullOrWhiteSpace(address.Fax))
            {
                // The fax label passes through res.Str, and the number follows it after one space.
                lines.Add(res.Str("Fax:") + " " + address.Fax.Trim());
            }

            return lines;
        }

        /// <summary>
        /// The border spans from y + 2 down to y − height + 2. Lines are wrapped to the cell width
        /// and centered horizontally. With verticalCenter, the text block is centered in the row
        /// height; otherwise the first line sits fontSize + 2 below y. Either way each baseline is
        /// raised by 2. For height 16, fontSize 8 and one line, the centered start is y − 4 − 8 + 1
        /// = y − 11, drawn at y − 9.
        /// </summary>
        private void DrawHeaderCell(
            PdfGeneratedPage page,
            double x,
            double y,
            double width,
            double height,
            string text,
            double fontSize,
            string fontName,
            IPdfColor fontColor,
            bool verticalCenter = false
            )
        {
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(x, y - height + 2, width, height), colorBlack, 0.25));
            List<string> lines = WrapText(text, width, fontSize);
            double lineHeight = fontSize + 2;
            double contentHeight = fontSize + (lines.Count - 1) * lineHeight;
            double startY = verticalCenter ? y - (height - contentHeight) / 2.0 - fontSize + 1 : y - (fontSize + 2);

            for (int i = 0; i < lines.Count; i++)
            {
                PdfTextLine line = new PdfTextLine(fontName, fontSize, lines[i], new PdfPoint(x + width / 2.0, startY - i * lineHeight + 2));
                line.Alignment = PdfTextAlignment.Center;
                line.FillColor = fontColor;
                page.DrawingList.Add(line);
            }
        }

        /// <summary>
        /// Draws a bordered single-line cell. Line breaks become spaces, and the font shrinks,
        /// allowing 6 of padding and going no lower than 2.5, until the estimated width fits. Text
        /// is inset 2 from the left or right edge. The baseline is startY + 2, and with
        /// verticalCenter the start is y − (height + font) / 2 + 1.
        /// </summary>
        private void DrawCell(
            PdfGeneratedPage page,
            double x,
            double y,
            double width,
            double height,
            string text,
            double fontSize,
            bool alignRight,
            string fontName,
            IPdfColor fontColor,
            bool verticalCenter = false)
        {
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(x, y - height + 2, width, height), colorBlack, 0.25));
            string safeText = NormalizeSingleLineText(text);
            double renderFontSize = GetFittedFontSize(safeText, width, fontSize, 6, 2.5);
            double startY = verticalCenter ? y - (height + renderFontSize) / 2.0 + 1 : y - (renderFontSize + 2);
            double baselineY = startY + 2;
            double textX = alignRight ? x + width - 2 : x + 2;
            PdfTextLine line = new PdfTextLine(
                fontName,
                renderFontSize,
                safeText,
                new PdfPoint(textX, baselineY));
            line.Alignment = alignRight ? PdfTextAlignment.Right : PdfTextAlignment.Left;
            line.FillColor = fontColor;
            page.DrawingList.Add(line);
        }

        /// <summary>
        /// Null becomes empty. Each CR and LF becomes its own space, so a CRLF leaves two spaces
        /// inside the text, and the ends are trimmed.
        /// </summary>
        private string NormalizeSingleLineText(string value)
        {
            return (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ").Trim();
        }

        /// <summary>
        /// Scales the font in proportion to the estimated overflow and rounds to one decimal. For
        /// example, 40 characters at size 8 in a cell 100 wide: the available width is 94 and the
        /// estimate is 40 × 4.16 = 166.4, so the size becomes 8 × 94 / 166.4 ≈ 4.52, rounded to
        /// 4.5. Below the minimum, text is not shrunk further and can run past the cell.
        /// </summary>
        private double GetFittedFontSize(string text, double width, double requestedFontSize, double horizontalPadding, double minimumFontSize)
        {
            string safeText = NormalizeSingleLineText(text);
            if (safeText.Length == 0)
            {
                return requestedFontSize;
            }

            double availableWidth = Math.Max(1, width - horizontalPadding);
            double estimatedNaturalWidth = safeText.Length * Math.Max(1.0, requestedFontSize * 0.52);
            if (estimatedNaturalWidth <= availableWidth)
            {
                return requestedFontSize;
            }

            double scaledFontSize = requestedFontSize * (availableWidth / estimatedNaturalWidth);
            return Math.Max(minimumFontSize, Math.Min(requestedFontSize, Math.Round(scaledFontSize, 1)));
        }

        /// <summary>
        /// Draws lines the caller has already wrapped, left-aligned 2 inside the cell. It uses the
        /// same vertical placement as DrawHeaderCell but without the extra 2-unit baseline raise.
        /// </summary>
        private void DrawWrappedCell(
            PdfGeneratedPage page,
            double x,
            double y,
            double width,
            double height,
            List<string> lines,
            double fontSize,
            string fontName,
            IPdfColor fontColor,
            bool verticalCenter = false)
        {
            page.DrawingList.Add(new PdfRectangle(new PdfBounds(x, y - height + 2, width, height), colorBlack, 0.25));
            double lineHeight = fontSize + 2;
            double contentHeight = fontSize + (lines.Count - 1) * lineHeight;
            double startY = verticalCenter ? y - (height - contentHeight) / 2.0 - fontSize + 1 : y - (fontSize + 2);

            for (int i = 0; i < lines.Count; i++)
            {
                PdfTextLine line = new PdfTextLine(fontName, fontSize, lines[i], new PdfPoint(x + 2, startY - i * lineHeight));
                line.Alignment = PdfTextAlignment.Left;
                line.FillColor = fontColor;
                page.DrawingList.Add(line);
            }
        }

        /// <summary>
        /// Normalizes line endings and wraps each source line on its own, so explicit line breaks
        /// are kept and a blank source line becomes an empty output line. maxChars is the estimated
        /// character count for the width, never below 8; width 100 at size 8 gives (94 / 4.16) =
        /// 22.
        /// </summary>
        private List<string> WrapText(string value, double width, double fontSize)
        {
            List<string> lines = new List<string>();
            string[] sourceLines = (value ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            int maxChars = Math.Max(8, (int)((width - 6) / Math.Max(1, fontSize * 0.52)));

            foreach (string sourceLine in sourceLines)
            {
                string remaining = sourceLine.Trim();
                if (remaining.Length == 0)
                {
                    lines.Add(string.Empty);
                    continue;
                }

                // Breaks at the last space at or before maxChars, or hard-breaks at maxChars when
                // there is none. "The quick brown fox jumps over" with maxChars 22 finds the space
                // at index 19, giving "The quick brown fox" and then "jumps over".
                while (remaining.Length > maxChars)
                {
                    int breakPoint = remaining.LastIndexOf(' ', Math.Min(maxChars, remaining.Length - 1));
                    if (breakPoint <= 0)
                    {
                        breakPoint = Math.Min(maxChars, remaining.Length);
                    }

                    lines.Add(remaining.Substring(0, breakPoint).Trim());
                    remaining = remaining.Substring(breakPoint).TrimStart();
                }

                lines.Add(remaining);
            }

            // The result always has at least one entry, so callers computing (Count − 1) ×
            // lineHeight never get a negative height.
            if (lines.Count == 0)
            {
                lines.Add(string.Empty);
            }

            return lines;
        }

        /// <summary>
        /// Returns the normalized text; width and fontSize do not affect the result.
        /// </summary>
        private string Fit(string value, double width, double fontSize)
        {
            return NormalizeSingleLineText(value);
        }

        /// <summary>
        /// Repeats the height calculation of DrawWrappedKeyValueRow so a caller can check NeedsPage
        /// before drawing. With body font 10, a one-line key and a three-line value, the height is
        /// Max(14, 3 × 12 + 4) = 40.
        /// </summary>
        protected double GetWrappedKeyValueRowHeight(string key, string value)
        {
            double bodyFontSize = Math.Min(docLayout.NormalFontSize, 10);
            double rowHeight = Math.Max(10, bodyFontSize + 4);
            double keyWidth = 220;
            double valueWidth = contentWidth - keyWidth;
            List<string> keyLines = WrapText(key, keyWidth, bodyFontSize);
            List<string> valueLines = WrapText(value, valueWidth, bodyFontSize);
            int maxLines = Math.Max(keyLines.Count, valueLines.Count);
            return Math.Max(rowHeight, maxLines * (bodyFontSize + 2) + 4);
        }

        /// <summary>
        /// Both columns wrap, are top-aligned, and share the height of the taller column, so their
        /// borders line up.
        /// </summary>
        protected double DrawWrappedKeyValueRow(PdfGeneratedPage page, double y, string key, string value, bool alternate)
        {
            double bodyFontSize = Math.Min(docLayout.NormalFontSize, 10);
            double rowHeight = Math.Max(10, bodyFontSize + 4);
            double keyWidth = 220;
            double valueWidth = contentWidth - keyWidth;
            List<string> keyLines = WrapText(key, keyWidth, bodyFontSize);
            List<string> valueLines = WrapText(value, valueWidth, bodyFontSize);
            int maxLines = Math.Max(keyLines.Count, valueLines.Count);
            rowHeight = Math.Max(rowHeight, maxLines * (bodyFontSize + 2) + 4);

            DrawWrappedCell(page, LeftMargin, y, keyWidth, rowHeight, keyLines, bodyFontSize, docLayout.FontNormal, docLayout.NormalColor, false);
            DrawWrappedCell(page, LeftMargin + keyWidth, y, valueWidth, rowHeight, valueLines, bodyFontSize, docLayout.FontNormal, docLayout.NormalColor, false);

            return y - rowHeight;
        }

        /// <summary>
        /// Treats baselineFontSize as designed against a Header2 size of 18 and rescales it to the
        /// configured Header2FontSize. Baseline 9 with Header2FontSize 14 gives 9 / 18 × 14 = 7.0.
        /// The result is rounded to one decimal and floored at minimum.
        /// </summary>
        protected double ScaleHeader2Font(double baselineFontSize, double minimum = 5.0)
        {
            double ratio = baselineFontSize / 18.0;
            return Math.Max(minimum, Math.Round(docLayout.Header2FontSize * ratio, 1));
        }

        /// <summary>
        /// Same rescaling against a reference of 18, but driven by NormalFontSize.
        /// </summary>
        protected double ScaleNormalFont(double baselineFontSize, double minimum = 5.0)
        {
            double ratio = baselineFontSize / 18.0;
            return Math.Max(minimum, Math.Round(docLayout.NormalFontSize * ratio, 1));
        }

        /// <summary>
        /// Uses a reference of 23 for Header1. Baseline 11.5 with Header1FontSize 20 gives 10.0.
        /// </summary>
        protected double ScaleHeader1Font(double baselineFontSize, double minimum = 6.0)
        {
            double ratio = baselineFontSize / 23.0;
            return Math.Max(minimum, Math.Round(docLayout.Header1FontSize * ratio, 1));
        }

        /// <summary>
        /// The ratio of portrait to landscape content width, capped at 1. With full sizes 612 by
        /// 792, landscape content is 756 and portrait is 576, so the scale is about 0.762.
        /// Non-positive widths give 1.
        /// </summary>
        protected double GetLandscapeToPortraitScale()
        {
            double landscapeContentWidth = docLayout.PageFullHeight - LeftMargin - RightMargin;
            double portraitContentWidth = docLayout.PageFullWidth - LeftMargin - RightMargin;
            if (landscapeContentWidth <= 0 || portraitContentWidth <= 0)
            {
                return 1.0;
            }

            return Math.Min(1.0, portraitContentWidth / landscapeContentWidth);
        }

        protected double ScaleLandscapeFontForPortrait(double fontSize, double minimum)
        {
            // Apply only three quarters of the landscape-to-portrait reduction
            // so the scaled fonts stay somewhat larger than a full scale-down.
            double fullScale = GetLandscapeToPortraitScale();
            // With a full scale of 0.762, the softened scale is 1 − 0.238 × 0.75 ≈ 0.821, so font
            // 10 becomes 8.2, never below minimum.
            double softenedScale = 1.0 - ((1.0 - fullScale) * 0.75);
            return Math.Max(minimum, Math.Round(fontSize * softenedScale, 1));
        }
    }
}
