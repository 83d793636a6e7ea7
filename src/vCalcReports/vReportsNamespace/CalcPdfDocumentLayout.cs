/*
 * Builds a letter-size PDF report and holds its shared styling. The constructor loads layout
 * options and company info, then turns them into font resource names, colors, clamped font sizes
 * and an optional logo image resource, all exposed as properties. Callers add pages through
 * CreatePageAndSetAsCurrent and record where each page's footer goes with RegisterPageFooter. Save
 * then draws every page-number label and writes the file. Footer numbers follow registration
 * order, so footers should be registered once per page, in page order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.ResourceHandling;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using vCalcDataReports;
using vResourceStr = ZenbeRel.res;
using configHA = configNameSpace.configHA;

namespace vReportsNamespace {
	internal sealed class CalcPdfDocumentLayout {
		private readonly PdfGeneratedDocument document;
		/// <summary>
		/// Maps a requested font name to the resource name the document returned for it, so each
		/// font is added to the document only once.
		/// </summary>
		private readonly Dictionary<string, string> fontResources = new Dictionary<string, string>();
		/// <summary>
		/// Image resource names already added, so a repeated name is not embedded again.
		/// </summary>
		private readonly HashSet<string> imageResources = new HashSet<string>();
		/// <summary>
		/// Footers in registration order; a footer's index plus one becomes its page number.
		/// </summary>
		private readonly List<PageFooterInfo> pageFooters = new List<PageFooterInfo>();

		internal CalcPdfDocumentLayout() {
			// Options and company info must be loaded before InitializeStyles reads
			// ReportLayoutOptions.Current and InitializeLogo reads the company logo.
			ReportLayoutOptions.Load(configHA.vCalcReportOptions);
			Company_Info.read();
			document = new PdfGeneratedDocument();
			CreatedOn = DateTime.Now.ToString();
			Version = vResourceStr.Str("vCalcReports Version") + " " + Assembly.GetExecutingAssembly().GetName().Version?.ToString();
			// Portrait letter dimensions in PDF units; landscape pages swap them.
			PageFullWidth = Atalasoft.PdfDoc.Generating.PdfDefaultPages.Letter.MediaBox.Width;
			PageFullHeight = Atalasoft.PdfDoc.Generating.PdfDefaultPages.Letter.MediaBox.Height;
			InitializeStyles();
			InitializeLogo();
		}

		internal string FontTitle { get; private set; }
		internal string FontHeader1 { get; private set; }
		internal string FontHeader2 { get; private set; }
		internal string FontNormal { get; private set; }
		internal string FontBold { get; private set; }
		internal string FontGridHeader { get; private set; }
		internal string FontGridData { get; private set; }
		internal string FontGridHeaderItalic { get; private set; }
		internal IPdfColor TitleColor { get; private set; }
		internal IPdfColor Header1Color { get; private set; }
		internal IPdfColor Header2Color { get; private set; }
		internal IPdfColor NormalColor { get; private set; }
		internal IPdfColor GridHeaderColor { get; private set; }
		internal IPdfColor GridDataColor { get; private set; }
		internal double TitleFontSize { get; private set; }
		internal double Header1FontSize { get; private set; }
		internal double Header2FontSize { get; private set; }
		internal double NormalFontSize { get; private set; }
		internal double GridHeaderFontSize { get; private set; }
		internal double GridDataFontSize { get; private set; }
		internal string ReportTitle { get; private set; }
		internal string CreatedOn { get; private set; }
		internal string Version { get; private set; }
		internal double PageFullWidth { get; private set; }
		internal double PageFullHeight { get; private set; }
		internal bool HasLogo { get; private set; }
		internal string LogoResourceName { get; private set; }
		internal double LogoWidth { get; private set; }
		internal double LogoHeight { get; private set; }
		internal double FooterFontSize { get; private set; }

		internal PdfGeneratedPage CreatePageAndSetAsCurrent(bool landscape = false) {
			// Landscape swaps width and height, giving a page that is wider than it is tall.
			var pageWidth = landscape ? PageFullHeight : PageFullWidth;
			var pageHeight = landscape ? PageFullWidth : PageFullHeight;
			var newPage = new PdfGeneratedPage(pageWidth, pageHeight);
			// Pages keep the order in which they are added, which is the order they appear in the
			// saved file.
			document.Pages.Add(newPage);
			return newPage;
		}

		internal void RegisterPageFooter(PdfGeneratedPage page, double pageWidth, double rightMargin, double y) {
			// Only records the position; the label is drawn in Save, because the total page count
			// is known only then.
			pageFooters.Add(new PageFooterInfo {
				Page = page,
				PageWidth = pageWidth,
				RightMargin = rightMargin,
				Y = y
			});
		}

		internal void Save(string fileName) {
			// Footer labels are added right before writing, so the "of n" total counts every page
			// created by then.
			AddFinalPageLabels();
			// FileMode.Create replaces any existing file at this path.
			using (var stream = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None)) {
				document.Save(stream);
			}
		}

		internal string AddImageResource(string resourceName, byte[] imageBytes) {
			// A name that was already added returns at once, and the new bytes are ignored.
			if (imageResources.Contains(resourceName)) {
				return resourceName;
			}
			using (var ms = new MemoryStream(imageBytes)) {
				// Invalid image data throws here, before the name is recorded.
				using (var image = System.Drawing.Image.FromStream(ms)) {
					document.Resources.Images.AddImage(resourceName, image);
				}
			}
			imageResources.Add(resourceName);
			return resourceName;
		}

		private void AddFinalPageLabels() {
			var pageCount = document.Pages.Count;
			// Numbering comes from the footer index, and the total from all pages. Three
			// registered footers in a three-page document give "Page 1 of 3" through "Page 3 of
			// 3".
			for (int i = 0; i < pageFooters.Count; i++) {
				var footer = pageFooters[i];
				var label = new PdfTextLine(
					FontNormal,
					FooterFontSize,
					vResourceStr.Str("Page") + " " + (i + 1).ToString() + " " + vResourceStr.Str("of") + " " + pageCount.ToString(),
					new PdfPoint(footer.PageWidth - footer.RightMargin, footer.Y)) {
					Alignment = PdfTextAlignment.Right,
					FillColor = NormalColor
				};
				footer.Page.DrawingList.Add(label);
			}
		}

		private void InitializeStyles() {
			// Uses default options when none were loaded.
			var options = ReportLayoutOptions.Current ?? new ReportLayoutOptions();
			// A blank title box falls back to the default title. Either text is passed through the
			// resource lookup.
			ReportTitle = vResourceStr.Str(string.IsNullOrWhiteSpace(options.TitleBoxText) ? "Hydraulic Calculation Summary Sheet" : options.TitleBoxText);

			FontTitle = GetResourceNameSafe(options.Title.FontFamily, "Arial");
			FontHeader1 = GetResourceNameSafe(options.Header1.FontFamily, "Arial");
			FontHeader2 = GetResourceNameSafe(options.Header2.FontFamily, "Arial");
			FontNormal = GetResourceNameSafe(options.Normal.FontFamily, "Arial");
			// The bold font uses the Header1 family name with " Bold" appended, and falls back to
			// "Arial Bold" only when that font cannot be added.
			FontBold = GetResourceNameSafe(options.Header1.FontFamily + " Bold", "Arial Bold");
			FontGridHeader = GetResourceNameSafe(options.GridColumnHeader.FontFamily, "Arial");
			// The italic grid header is built the same way as the bold font, by appending "
			// Italic" to the family name.
			FontGridHeaderItalic = GetResourceNameSafe(options.GridColumnHeader.FontFamily + " Italic", "Arial Italic");
			FontGridData = GetResourceNameSafe(options.GridData.FontFamily, "Arial");

			TitleColor = ToPdfColor(options.Title.Color);
			Header1Color = ToPdfColor(options.Header1.Color);
			Header2Color = ToPdfColor(options.Header2.Color);
			NormalColor = ToPdfColor(options.Normal.Color);
			GridHeaderColor = ToPdfColor(options.GridColumnHeader.Color);
			GridDataColor = ToPdfColor(options.GridData.Color);

			// Sizes are kept within inclusive bounds. A title size of 30 becomes 28, and 10
			// becomes 12.
			TitleFontSize = Clamp(options.Title.FontSize, 12, 28);
			Header1FontSize = Clamp(options.Header1.FontSize, 10, 22);
			Header2FontSize = Clamp(options.Header2.FontSize, 8, 18);
			NormalFontSize = Clamp(options.Normal.FontSize, 4, 14);
			GridHeaderFontSize = Clamp(options.GridColumnHeader.FontSize, 8, 18);
			GridDataFontSize = Clamp(options.GridData.FontSize, 4, 14);
			// The footer size is 80% of the normal size, rounded to one decimal and kept between 6
			// and 8. A normal size of 9 gives 7.2, 14 gives 8, and 4 gives 6.
			FooterFontSize = Math.Max(6, Math.Min(8, Math.Round(NormalFontSize * 0.8, 1)));
		}

		private void InitializeLogo() {
			// These values are reset first so that a missing logo leaves HasLogo false.
			HasLogo = false;
			LogoResourceName = string.Empty;
			LogoWidth = 0;
			LogoHeight = 0;
			var logoBytes = Company_Info.AddressInfo.GetLogoImageBytes();
			if (logoBytes == null || logoBytes.Length == 0) {
				return;
			}
			try {
				using (var ms = new MemoryStream(logoBytes)) {
					// The bytes are decoded here to read the pixel dimensions. AddImageResource
					// decodes them again when it embeds the image.
					using (var image = System.Drawing.Image.FromStream(ms)) {
						LogoResourceName = AddImageResource("CompanyLogo", logoBytes);
						LogoWidth = image.Width;
						LogoHeight = image.Height;
						HasLogo = true;
					}
				}
			} catch {
				// Any failure while decoding or embedding the logo leaves the report without a
				// logo.
				HasLogo = false;
				LogoResourceName = string.Empty;
				LogoWidth = 0;
				LogoHeight = 0;
			}
		}

		private string GetResourceNameSafe(string fontName, string fallbackFontName) {
			try {
				return GetResourceName(fontName, document.Resources);
			} catch {
				// An exception from the fallback font is not caught and reaches the caller.
				return GetResourceName(fallbackFontName, document.Resources);
			}
		}

		private string GetResourceName(string fontName, GlobalResources resources) {
			if (fontResources.TryGetValue(fontName, out var value)) {
				return value;
			}
			// If AddFromFontName throws, nothing is cached, so a later request tries that font
			// again.
			value = resources.Fonts.AddFromFontName(fontName);
			fontResources.Add(fontName, value);
			return value;
		}

		private IPdfColor ToPdfColor(System.Windows.Media.Color color) {
			// Converts the WPF color to a GDI color with the same alpha and RGB values, then to a
			// PDF color.
			return PdfColorFactory.FromColor(System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B));
		}

		/// <summary>
		/// The integer is returned as a double. Both bounds are inclusive.
		/// </summary>
		private double Clamp(int value, double min, double max) {
			if (value < min) {
				return min;
			}
			if (value > max) {
				return max;
			}
			return value;
		}

		private sealed class PageFooterInfo {
			internal PdfGeneratedPage Page { get; set; }
			internal double PageWidth { get; set; }
			internal double RightMargin { get; set; }
			internal double Y { get; set; }
		}
	}
}
