/*
 * Builds a landscape Letter-size PDF report for the current project with the PdfDoc generating
 * library, filling it section by section from the program's shared table objects. create loads
 * data and layout options, then registers fonts and the logo in a new document. It then runs a
 * nested chain of insert_ methods, where each takes the vertical cursor left by the previous one
 * and returns the new cursor. Every section draws through shared static state: the current page,
 * the content width, and the fonts, sizes and colours set by loadLayoutOptions. ensureSpace and
 * newLandscapePage start pages as needed and record each one, so finaliseFooters can stamp footers
 * once the total page count is known. insert_PipeAndFittings fills the pipe and fitting total
 * dictionaries that insert_PipeTotals and insert_FittingTotals read later, so that call order must
 * hold.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Drawing;
using System.Linq;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Annotations;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using BelsaVia;
using ElvoLix;
using ZenbeRel;

namespace xReportsNamespace
{
    /// <summary>
    /// Holds all report state in static fields, so only one report can be built at a time; create
    /// resets the document and footer list on each call, but the layout fields keep their last
    /// values until reloaded.
    /// </summary>
    internal static class submittalPDF
    {
        // ---- layout constants ------------------------------------------------
        static readonly double _leftMargin   = 18.0;
        /// <summary>
        /// Margins are in PDF points. Bottom margin plus 15 is the lowest y that ensureSpace lets
        /// content reach before it starts a new page.
        /// </summary>
        static readonly double _rightMargin  = 18.0;
        static readonly double _topMargin    = 24.0;
        /// <summary>
        /// Also used as the footer baseline on every page, so the footer text sits inside this
        /// margin.
        /// </summary>
        static readonly double _bottomMargin = 30.0;
        /// <summary>
        /// The document being built; fonts and images are registered in its resources, and every
        /// page is appended to it.
        /// </summary>
        static PdfGeneratedDocument _doc;
        /// <summary>
        /// Page that all drawing helpers write to; newLandscapePage replaces it, so a helper called
        /// after a page break draws on the new page.
        /// </summary>
        static PdfGeneratedPage     _page;
        static string               _fontNormal;
        static string               _fontBold;
        /// <summary>
        /// Portrait Letter media box size; landscape pages are created by swapping these two
        /// values.
        /// </summary>
        static double _pageW, _pageH;
        /// <summary>
        /// Usable width between the margins of the current page. create first sets it for portrait,
        /// and newLandscapePage overwrites it with the landscape width (792 - 36 = 756 points).
        /// Column widths and rules are sized from it.
        /// </summary>
        static double _contentW;

        // ---- layout options (fonts, sizes, colours) --------------------------
        static string _fontTitle;
        /// <summary>
        /// Font resource keys returned by safeAddFont, not family names; loadLayoutOptions replaces
        /// any that could not be registered.
        /// </summary>
        static string _fontH1;
        static string _fontGridHdr;
        static string _fontGridData;
        /// <summary>
        /// Font sizes in points, each clamped to at least 6 by loadLayoutOptions.
        /// </summary>
        static double _fsTitle;
        static double _fsH1;
        static double _fsNormal;
        static double _fsGridHdr;
        static double _fsGridData;
        /// <summary>
        /// Text colours from the layout options. _colH1 is also used for section underlines and the
        /// outer border of grid rows.
        /// </summary>
        static IPdfColor _colTitle;
        static IPdfColor _colH1;
        static IPdfColor _colNormal;
        static IPdfColor _colGridHdrText;
        static IPdfColor _colGridData;

        // ---- helpers ---------------------------------------------------------
        static readonly IPdfColor ColBlack     = PdfColorFactory.FromColor(Color.Black);
        /// <summary>
        /// Fill used for header rows and for every other data row when a row is drawn as alternate.
        /// </summary>
        static readonly IPdfColor ColWhiteSmoke = PdfColorFactory.FromColor(Color.WhiteSmoke);
        static readonly IPdfColor ColWhite     = PdfColorFactory.FromColor(Color.White);
        
        /// <summary>
        /// Set only after loadLogo has added the image to the document; DrawCompanyLogoInline draws
        /// nothing while it is false.
        /// </summary>
        static bool _hasLogo = false;
        static string _logoRes = null;
        /// <summary>
        /// Natural pixel size of the logo, used only for its aspect ratio when scaling it to a
        /// fixed height.
        /// </summary>
        static double _logoNatW = 0, _logoNatH = 0;

        /// <summary>
        /// One entry per page, in creation order: the page, its width and the footer baseline.
        /// finaliseFooters uses the list position as the page number and the count as the total.
        /// </summary>
        static List<Tuple<PdfGeneratedPage, double, double>> _footers;
        // ---- public entry point ---------------------------------------------
        public static string name(string prjFileName)
        {
            // Gives the same path that create writes the PDF to: the project file path with its
            // extension replaced by .pdf.
            return Path.ChangeExtension(prjFileName, ".pdf");
        }

        /// <summary>
        /// Runs the whole report. The steps before the section chain must run first, because pages,
        /// fonts and the footer list all depend on _doc and _footers existing.
        /// </summary>
        public static void create(string prjFileName)
        {
            // Loads pipe flow and system values before any section reads them;
            // insert_SystemDetails and insert_Nozzles read these tables again.
            table.pipeFlow.read();
            table.systemValues.read();
            // Options must be loaded before loadLayoutOptions, which reads
            // ReportLayoutOptions.Current.
            ReportLayoutOptions.Load(configNameSpace.configCAA.vCalcReportOptions);
            _doc      = new PdfGeneratedDocument();
            // Letter media box is 612 by 792 points; pages are later created with the two values
            // swapped to get landscape.
            _pageW    = PdfDefaultPages.Letter.MediaBox.Width;
            _pageH    = PdfDefaultPages.Letter.MediaBox.Height;
            // Portrait content width (612 - 36 = 576), used until the first newPage call switches
            // it to landscape.
            _contentW = _pageW - _leftMargin - _rightMargin;

            // Must exist before newPage runs, since every new page appends its footer entry here.
            _footers  = new List<Tuple<PdfGeneratedPage, double, double>>();
            // Fonts are registered into _doc's resources, so this has to follow the document's
            // creation.
            loadLayoutOptions();
            loadLogo();                      // registers the company logo image
            // The nesting runs from the inside out: newPage, header, project specifications,
            // system details (with bomOnly false), version, calculation messages, zones, pictures,
            // volume, residual oxygen, container, pipe system, nozzles, pressure relief, bill of
            // materials, pipe and fittings, pipe and fitting totals, selector valve sections, then
            // manifold sections. Each call takes the cursor returned by the inner one.
            insert_manifold_FittingTotals(
            insert_manifold_Pipe(
            insert_manifold_PipeAndFittings(
            insert_selectorValveAssembly_FittingTotals(
            insert_selectorValveAssembly_Pipe(
            insert_selectorValveAssembly_PipeAndFittings(
            insert_FittingTotals(
            insert_PipeTotals(
            insert_PipeAndFittings(
            insert_BillOfMaterials(
            insert_PressureRelief(
            insert_Nozzles(
            insert_PipeSystem(
            insert_Container(
            insert_ResidualOxygen(
            insert_Volume(
            insert_Pictures(
            insert_ZoneInfo(
            insert_Calculation(
            insert_version(
            insert_SystemDetails(            
            insert_ProjectSpecifications(
            insert_header(
            newPage()                       
            )), false)))))))))))))))))))));
            // Runs after every page exists, because each footer shows the final page total.
            finaliseFooters();
            // FileMode.Create replaces any existing PDF at that path.
            using (var fs = new FileStream(Path.ChangeExtension(prjFileName, ".pdf"),
                                           FileMode.Create, FileAccess.Write, FileShare.None))
                _doc.Save(fs);
        }

        /// <summary>
        /// Registers the first font name that the document accepts and returns its resource key.
        /// Blank names and names that throw are skipped, and Arial then Arial Bold are tried last.
        /// Returns null if the document has no font resources or nothing registers.
        /// </summary>
        static string safeAddFont(params string[] fontNames)
        {
            // No document or font collection means nothing can be registered, so the caller's
            // fallback takes over.
            if (_doc == null || _doc.Resources == null || _doc.Resources.Fonts == null) return null;
            // Order matters: callers pass the preferred bold variant first, so the first name that
            // registers wins.
            foreach (var fn in fontNames)
            {
                // A null family joined with " Bold" gives " Bold", which is not blank and is still
                // tried.
                if (string.IsNullOrWhiteSpace(fn)) continue;
                try
                {
                    // An empty key counts as a failure, just like an exception, and the loop moves
                    // to the next name.
                    string key = _doc.Resources.Fonts.AddFromFontName(fn);
                    if (!string.IsNullOrEmpty(key)) return key;
                }
                catch { }
            }
            // final fallback
            try { var k = _doc.Resources.Fonts.AddFromFontName("Arial"); if (!string.IsNullOrEmpty(k)) return k; } catch { }
            // Reached only if every given name failed, including any Arial entries the caller
            // already passed.
            try { var k = _doc.Resources.Fonts.AddFromFontName("Arial Bold"); if (!string.IsNullOrEmpty(k)) return k; } catch { }
            // loadLayoutOptions replaces a null key with the normal font key or the literal
            // "Arial".
            return null; // caller should handle
        }

        /// <summary>
        /// Turns the loaded layout options into font keys, colours and sizes for the whole report.
        /// Every value gets a fallback, so the drawing code never sees a missing font or a size
        /// below 6.
        /// </summary>
        static void loadLayoutOptions()
        {
            // With no loaded options, a default options object is used, so the family lookups
            // below can still run.
            var o = ReportLayoutOptions.Current ?? new ReportLayoutOptions();

            // get family names (in WPF style like "Arial", "Times New Roman")
            string famTitle  = o.Title?.FontFamily;
            string famH1     = o.Header1?.FontFamily;
            string famNormal = o.Normal?.FontFamily;
            string famGridHd = o.GridColumnHeader?.FontFamily;
            string famGridData = o.GridData?.FontFamily;

            // Try bold variants first for heading families, then regular family names, then fallback "Arial" and "Arial Bold".
            _fontTitle    = safeAddFont(famTitle + " Bold", famTitle, famNormal + " Bold", famNormal, "Arial Bold", "Arial");
            // Headings prefer a bold variant of their own family, then the normal family, then
            // Arial. For example, a family "Calibri" tries "Calibri Bold", "Calibri", then the
            // normal family's bold and regular names.
            _fontH1       = safeAddFont(famH1 + " Bold", famH1, famNormal + " Bold", famNormal, "Arial Bold", "Arial");
            _fontNormal   = safeAddFont(famNormal, "Arial");
            _fontBold     = safeAddFont(famNormal + " Bold", famNormal, "Arial Bold", "Arial");
            _fontGridHdr  = safeAddFont(famGridHd + " Bold", famGridHd, famNormal + " Bold", famNormal, "Arial Bold", "Arial");
            _fontGridData = safeAddFont(famGridData, famNormal, "Arial");

            // ensure non-null values (use normal if a heading font couldn't be registered)
            if (string.IsNullOrEmpty(_fontTitle))    _fontTitle = _fontNormal ?? "Arial";
            // If the normal font also failed, the literal "Arial" is used, which is a family name
            // rather than a registered resource key.
            if (string.IsNullOrEmpty(_fontH1))       _fontH1 = _fontNormal ?? "Arial";
            if (string.IsNullOrEmpty(_fontBold))     _fontBold = _fontNormal ?? "Arial";
            // The grid header falls back to the bold key before the normal key.
            if (string.IsNullOrEmpty(_fontGridHdr))  _fontGridHdr = _fontBold ?? _fontNormal ?? "Arial";
            if (string.IsNullOrEmpty(_fontGridData)) _fontGridData = _fontNormal ?? "Arial";

            // ---- colors (convert WPF Color -> System.Drawing.Color -> PdfColor) ----
            try { _colTitle = toPdfColor(o.Title.Color); }             catch { _colTitle = PdfColorFactory.FromColor(Color.Black); }
            // A missing style throws a NullReferenceException inside the try, which lands in the
            // catch and sets the default colour; H1 falls back to a dark blue instead of black.
            try { _colH1 = toPdfColor(o.Header1.Color); }              catch { _colH1 = PdfColorFactory.FromColor(Color.FromArgb(0, 64, 139)); }
            try { _colNormal = toPdfColor(o.Normal.Color); }           catch { _colNormal = PdfColorFactory.FromColor(Color.Black); }
            try { _colGridHdrText = toPdfColor(o.GridColumnHeader.Color); } catch { _colGridHdrText = PdfColorFactory.FromColor(Color.Black); }
            try { _colGridData = toPdfColor(o.GridData.Color); }       catch { _colGridData = PdfColorFactory.FromColor(Color.Black); }

            // sizes
            _fsTitle   = Math.Max(6, o.Title?.FontSize ?? 18);
            // Null style or size falls back to 18, 14, 10, 8 and 8 points for title, H1, normal,
            // grid header and grid data; any value under 6 becomes 6.
            _fsH1      = Math.Max(6, o.Header1?.FontSize ?? 14);
            _fsNormal  = Math.Max(6, o.Normal?.FontSize ?? 10);
            _fsGridHdr = Math.Max(6, o.GridColumnHeader?.FontSize ?? 8);
            _fsGridData= Math.Max(6, o.GridData?.FontSize ?? 8);
        }

        /// <summary>
        /// Copies alpha and RGB channels from a WPF colour into a System.Drawing colour, which the
        /// PDF colour factory accepts.
        /// </summary>
        static IPdfColor toPdfColor(System.Windows.Media.Color c)
        {
            return PdfColorFactory.FromColor(System.Drawing.Color.FromArgb(c.A, c.R, c.G, c.B));
        }

        /// <summary>
        /// Every page in the report is landscape; callers use this name when they only need a fresh
        /// page.
        /// </summary>
        static double newPage()
        {
            return newLandscapePage();
        }

        /// <summary>
        /// Returns y unchanged if a block of height needed still ends above the bottom limit.
        /// Otherwise it starts a new page and returns that page's top cursor.
        /// </summary>
        static double ensureSpace(double y, double needed)
        {
            // The limit is _bottomMargin + 15 = 45. With y = 60 and needed = 20, 60 - 20 = 40 is
            // below 45, so a new page starts at y = 588.
            if (y - needed < _bottomMargin + 15)
                return newPage();
            return y;
        }

        // ---- footer / page number finalisation ------------------------------
        static void finaliseFooters()
        {
            // The total is fixed here, after all sections have run, so every footer shows the same
            // "of N".
            int total = _footers.Count;
            // The executing assembly's version is printed in the centre of every footer.
            string footerVersion = "vInert Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
            
            // List order is page creation order, so index i is page i + 1.
            for (int i = 0; i < total; i++)
            {
                var   fp    = _footers[i].Item1;
                double fpW  = _footers[i].Item2;
                double fbot = _footers[i].Item3;
                // Content width is worked out per page from the recorded page width, not from the
                // shared _contentW.
                double fcW  = fpW - _leftMargin - _rightMargin;

                // A 0.5-point rule drawn 10 points above the footer baseline, across the page's
                // content width.
                fp.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, fbot + 10, fcW, 0.5),
                    ColBlack, 0.5));

                // Date — left (baseline aligned, left alignment)
                fp.DrawingList.Add(new PdfTextLine(_fontNormal, _fsNormal - 2,
                    DateTime.Now.ToString(),
                    new PdfPoint(_leftMargin, fbot)) { Alignment = PdfTextAlignment.Left, FillColor = _colNormal });

                // version — centered horizontally
                fp.DrawingList.Add(new PdfTextLine(_fontNormal, _fsNormal - 2,
                    footerVersion,
                    new PdfPoint(fpW / 2, fbot)) { Alignment = PdfTextAlignment.Center, FillColor = _colNormal });

                // page-number — right
                fp.DrawingList.Add(new PdfTextLine(_fontNormal, _fsNormal - 2,
                    "Page " + (i + 1) + " of " + total,
                    new PdfPoint(fpW - _rightMargin, fbot)) { Alignment = PdfTextAlignment.Right, FillColor = _colNormal });
            }
        }


        // ---- plain (non-bold) grid row --------------------------------------
        static double drawRow(double y, string[] cells, double[] colW, bool isHeader, bool alt)
        {
            // Row height is font size + 5; for 8-point grid text that is 13 points. The returned
            // cursor is y - 13.
            double fs   = isHeader ? _fsGridHdr  : _fsGridData;
            double xGap = 2;
            // The row box spans from y - rh + 2 up to y + 2, so it reaches 2 points above the
            // cursor and the text baseline sits at y - fs + 1 inside it.
            double rh   = fs + xGap + 3; // row height

            // Page break happens before any drawing, so a row is never split across pages; on a
            // break, the row is drawn at the top of the new page.
            y = ensureSpace(y, rh);

            // fill background for header
            double totalW = 0;
            // The outer box and shading use the sum of all column widths, even if fewer cells are
            // given.
            foreach (var w in colW) totalW += w;
            // Header rows are always shaded; data rows are shaded only when alt is true, which
            // callers toggle to stripe the rows.
            if (isHeader)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                    ColWhiteSmoke));
            }
            else if (alt)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                    ColWhiteSmoke));
            }

            // borders
            _page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                _colH1, 0.3));

            // cell text
            string fontName = isHeader ? _fontGridHdr : _fontGridData;
            IPdfColor txtPdf = isHeader ? _colGridHdrText : _colGridData;

            // Cells are laid out left to right from the left margin, each followed by a black cell
            // border over the outer border drawn in _colH1.
            double cx = _leftMargin;
            // Extra cells beyond the column count, or extra columns beyond the cell count, are
            // ignored.
            for (int i = 0; i < Math.Min(cells.Length, colW.Length); i++)
            {
                // cell border
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(cx, y - rh + xGap, colW[i], rh),
                    ColBlack, 0.3));

                // Null cells print as empty text. Text is not clipped or wrapped, so long values
                // can run past their column.
                string drawStr = cells[i] ?? string.Empty;

                // Text is left-aligned 2 points inside the cell.
                _page.DrawingList.Add(new PdfTextLine(fontName, fs, drawStr,
                    new PdfPoint(cx + 2, y - fs + 1))
                { FillColor = txtPdf, Alignment = PdfTextAlignment.Left });
                cx += colW[i];
            }

            // The next row starts exactly where this row's box ends, so stacked rows share their
            // borders.
            return y - rh;
        }

        // ---- centered row - plain (non-bold) ----------------------------------
        static double drawRowCentered(double y, string[] cells, double[] colW,
            bool isHeader, bool alt, bool noBorder = false)
        {
            // Same geometry as drawRow, but each cell's text is centred on the column's midpoint,
            // and noBorder skips the outer and cell borders while keeping the shading.
            double fs   = isHeader ? _fsGridHdr  : _fsGridData;
            double xGap = 2;
            double rh   = fs + xGap + 3;

            y = ensureSpace(y, rh);

            double totalW = 0;
            foreach (var w in colW) totalW += w;
            if (isHeader)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                    ColWhiteSmoke));
            }
            else if (alt)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                    ColWhiteSmoke));
            }
            // Only the borders depend on noBorder; header or alternate shading is still drawn.
            if (!noBorder)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                    _colH1, 0.3));
            }

            string fontName = isHeader ? _fontGridHdr : _fontGridData;
            IPdfColor txtPdf = isHeader ? _colGridHdrText : _colGridData;

            double cx = _leftMargin;
            for (int i = 0; i < Math.Min(cells.Length, colW.Length); i++)
            {
                if (!noBorder)
                {
                    _page.DrawingList.Add(new PdfRectangle(
                        new PdfBounds(cx, y - rh + xGap, colW[i], rh),
                        ColBlack, 0.3));
                }

                string drawStr = cells[i] ?? string.Empty;

                // Anchor x is the column centre, cx + width / 2, with centre alignment.
                _page.DrawingList.Add(new PdfTextLine(fontName, fs, drawStr,
                    new PdfPoint(cx + colW[i] / 2.0, y - fs + 1))
                { FillColor = txtPdf, Alignment = PdfTextAlignment.Center });

                cx += colW[i];
            }

            return y - rh;
        }

        // ---- scale column widths so total = _contentW -----------------------
        static void scaleWidths(double[] w)
        {
            // Rescales the widths in place so they add up to the current content width while
            // keeping their ratios.
            double sum = 0;
            foreach (var v in w) sum += v;
            // An empty or all-zero array is left alone, which also avoids dividing by zero.
            if (sum <= 0) return;
            // For the zone table, the widths add up to 490; on a 756-point landscape page the
            // factor is about 1.543, so a 30-point column becomes about 46.3.
            double factor = _contentW / sum;
            for (int i = 0; i < w.Length; i++)
                w[i] *= factor;
        }

        // ---- drawNote - plain normal text below a section -------------------
        static double drawNote(double y, string text)
        {
            // Checks space for a full normal line (normal size + 3) even though the text is drawn
            // 2 points smaller.
            y = ensureSpace(y, _fsNormal + 3);
            // Single line with no wrapping; the baseline is the cursor itself.
            _page.DrawingList.Add(new PdfTextLine(_fontNormal, _fsNormal - 2, text,
                new PdfPoint(_leftMargin, y))
            { FillColor = _colNormal, Alignment = PdfTextAlignment.Left });
            // With 10-point normal text, the note is drawn at 8 points and the cursor moves down
            // 13.
            return y - (_fsNormal + 3);
        }

        // ---- embed company logo ----------------------------------------------
        static void loadLogo()
        {
            // Reset first so a failed load leaves the header drawing without a logo.
            _hasLogo = false;
            try
            {
                // No bytes or empty bytes means no logo; any exception while reading or decoding
                // is swallowed, with the same result.
                byte[] logoBytes = ElvoLix.Company_Info.AddressInfo.GetLogoImageBytes();
                if (logoBytes == null || logoBytes.Length == 0) return;

                using (var ms = new MemoryStream(logoBytes))
                using (var img = Image.FromStream(ms))
                {
                    // Registered under one fixed resource name; the header refers to it by
                    // _logoRes.
                    _doc.Resources.Images.AddImage("ZenvizoLogo", img);
                    _logoRes  = "ZenvizoLogo";
                    // Read while the image is still open, because the stream and image are
                    // disposed when the using blocks end.
                    _logoNatW = img.Width;
                    _logoNatH = img.Height;
                    _hasLogo  = true;
                }
            }
            catch { }
        }

        // ---------------------------------------------------------------------------
        // PDF coordinate system: origin at bottom-left, so "Y = startY" is near the
        // top of the printable area and each additional block moves downward (Y--).
        // ---------------------------------------------------------------------------

        // ---- full project header: logo + address on LEFT, title info on RIGHT ------
        static double insert_header(double y)
        {
            // Pull the latest company data from the report tables.
            try { Company_Info.read(); } catch { }

            // Fixed starting widths in points for the branding block (left) and the title block
            // (right), with a gap between them.
            double leftBlockW = 250.0;
            double rightBlockW = 220.0;
            double gap = 14.0;
            // On a 756-point landscape page, available is 742 and available minus the right block
            // is 522, so the 250-point left block is kept.
            double available = (_contentW - gap);

            // The left block shrinks only if it would not leave room for the right block, and
            // never below 240 points.
            if (leftBlockW > available - rightBlockW)
                leftBlockW = Math.Max(240.0, available - rightBlockW);

            // With a 250-point left block, the title block starts at x = 18 + 250 + 14 = 282 and
            // is 756 - 264 = 492 points wide.
            double rightX = _leftMargin + leftBlockW + gap;
            double rightW = _contentW - leftBlockW - gap;

            // Both blocks start at the same top y and report their heights instead of new cursors,
            // so the taller one decides how far the header pushes the cursor down.
            double leftHeight = DrawBrandingBlock(_page, y, leftBlockW);
            double rightHeight = DrawTitleInformationBlock(_page,
                "Zenvizo Oxeo Report",
                rightX, y, rightW);
            // The header height is the larger of the two block heights.
            double usedHeight = Math.Max(leftHeight, rightHeight);
            // If neither block drew anything, the cursor is returned unchanged.
            if (usedHeight <= 0)
                return y;
            // An 8-point gap separates the header from the first section.
            return y - usedHeight - 8.0;
        }

        // ---- Logo ---- and Address for Submittal
        static double DrawBrandingBlock(PdfGeneratedPage page, double topY, double blockWidth)
        {
            // TopY is the current PDF layout cursor (_y).
            // We wll draw the logo first, then we wll step down from that level for the address.

            double logoBottom = DrawCompanyLogoInline(page, topY, blockWidth, out double logoRight);
            // Address text sits 8 points right of the logo; with no logo (height 0), it starts at
            // the left margin.
            double addressX = logoBottom > 0 ? (logoRight + 8.0) : _leftMargin;
            // The address gets at least 200 points of width even if the logo leaves less room
            // inside the block.
            double addressW = Math.Max(200.0, _leftMargin + blockWidth - addressX);

            var lines = GetCompanyAddressLines();
            // With no address lines, the block height is just the logo height, or 0 without a
            // logo.
            if (lines.Count == 0)
                return logoBottom;

            // Address starts at topY and still use logoBottom for sizing the whole header block.
            double fontSize = _fsNormal;
            double lineH = fontSize + 2.0;
            // The first address baseline is one font size below the top. Each later line,
            // including wrapped continuation lines, is one lineH lower, counted by drawn.
            double cy = topY - fontSize;
            int drawn = 0;

            for (int i = 0; i < lines.Count; i++)
            {
                // Each address line is wrapped on its own, so a long street line can take several
                // printed lines.
                var wrapped = WrapText(lines[i], addressW, fontSize);
                for (int j = 0; j < wrapped.Count; j++)
                {
                    _page.DrawingList.Add(new PdfTextLine(_fontNormal,
                        fontSize, wrapped[j],
                        new PdfPoint(addressX, cy - (drawn++ * lineH)))
                    { Alignment = PdfTextAlignment.Left, FillColor = _colNormal });
                }
            }

            // Height of the address block: for 4 lines at 10 pt this is 10 + 4 * 12 = 58. Wrapped
            // continuation lines are included in the count.
            double addressBottom = fontSize + (drawn * lineH);
            // Returns a height, not a y coordinate: whichever is taller, the fixed 32-point logo
            // or the address text.
            return Math.Max(logoBottom, addressBottom);
        }

        /// <summary>
        /// Draws the logo at the block's top-left at a fixed height and returns that height. rightX
        /// is set to the logo's right edge, or to the left margin if no logo is drawn.
        /// </summary>
        static double DrawCompanyLogoInline(PdfGeneratedPage page, double topY, double blockWidth, out double rightX)
        {
            rightX = _leftMargin;
            // No registered logo, or a zero height that would make the aspect ratio undefined,
            // draws nothing and returns 0.
            if (!_hasLogo || string.IsNullOrWhiteSpace(_logoRes) || _logoNatH <= 0)
                return 0.0;

            // The logo is always 32 points tall; only the width follows the image's proportions.
            const double logoH = 32.0;
            double aspect = _logoNatH;
            // Width comes from natural width / natural height × 32; a 400 × 100 pixel logo gives
            // 128 points before capping.
            double drawW = _logoNatW / aspect * logoH;
            // The cap is 45 percent of the block width, kept between 60 and 120 points; for a
            // 250-point block it is 112.5, so the 128-point example becomes 112.5 and the logo is
            // squeezed horizontally.
            double maxW = Math.Min(120.0, Math.Max(60.0, blockWidth * 0.45));
            if (drawW > maxW) drawW = maxW;

            // PDF bounds are placed by their bottom-left corner, so the image's bottom is 32
            // points below the top cursor.
            double bottomY = topY - logoH;
            page.DrawingList.Add(new PdfImageShape(
                _logoRes,
                new PdfBounds(_leftMargin, bottomY, drawW, logoH)));

            rightX = _leftMargin + drawW;
            // Returns the height so DrawBrandingBlock can compare it with the address height.
            return logoH;
        }

        /// <summary>
        /// Draws the centred title in the right half of the header and returns the height it used.
        /// Text set in the layout options overrides the passed title.
        /// </summary>
        static double DrawTitleInformationBlock(PdfGeneratedPage page, string title, double x,
            double topY, double width)
        {
            double y = topY;

            // The centered title box uses the selected Title font and size.
            y = DrawCenteredHeaderBlock(page, ReportLayoutOptions.Current?.TitleBoxText ?? title, x, y, width,
                _fontTitle, _fsTitle, _colTitle);

            // 4pt gap between title box and project fields
            y -= 4;
            return topY - y;
        }

        // ---- centered header block helper ----------------------------------------
        // Draws the wrapped text centered in the given width with the given font and colour.
        static double DrawCenteredHeaderBlock(PdfGeneratedPage page, string text,
            double x, double currentY, double width,
            string fontName, double fontSize, IPdfColor fontColor)
        {
            // The title wraps to the block width using the same character-count estimate as every
            // other wrapped text here.
            var lines = WrapText(text, width, fontSize);
            // Lines are spaced one font size + 2 apart.
            double lineH = fontSize + 2;
            for (int i = 0; i < lines.Count; i++)
            {
                // Each line is centred on the block's midpoint; line i has its baseline at
                // currentY - fontSize - i × lineH.
                var pt = new PdfPoint(x + (width / 2.0), currentY - fontSize - (i * lineH));
                var textLine = new PdfTextLine(fontName, fontSize, lines[i], pt)
                {
                    Alignment = PdfTextAlignment.Center,
                    FillColor = fontColor
                };
                page.DrawingList.Add(textLine);
            }
            // Returns the last line's baseline. For three 18-point lines: currentY - (18 + 2 × 20)
            // = currentY - 58.
            return currentY - (fontSize + (lines.Count - 1) * lineH);
        }

        // ---- grid row with two header lines (label + unit below) ------------
        static double drawDoubleHeaderRow(double y, string[] labels, string[] units, double[] colW)
        {
            // Header rows always use the grid header font, size and text colour, and are always
            // shaded.
            double fs   = _fsGridHdr;
            double xGap = 2;
            // Two text lines need a taller row: for 8-point text, (8 + 2) × 2 + 4 = 24 points.
            double rh   = (fs + xGap) * 2 + 4; // taller - two lines

            y = ensureSpace(y, rh);

            double totalW = 0;
            foreach (var w in colW) totalW += w;
            _page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                ColWhiteSmoke));
            _page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                _colH1, 0.3));

            // The label baseline sits one font size below the top; the unit line is 12 points
            // lower for 8-point text (fs + 4).
            double line1Y = y - fs + 1;
            // For 8-point text, the baselines fall at y - 7 and y - 19, both inside the 24-point
            // box.
            double line2Y = line1Y - (fs + xGap + 2);

            double cx = _leftMargin;
            for (int i = 0; i < Math.Min(labels.Length, colW.Length); i++)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(cx, y - rh + xGap, colW[i], rh),
                    ColBlack, 0.3));

                string a = labels[i] ?? string.Empty;
                // units may be null or shorter than labels; missing units leave the second line
                // blank and no text line is added for it.
                string b = (units != null && i < units.Length) ? (units[i] ?? string.Empty) : string.Empty;

                _page.DrawingList.Add(new PdfTextLine(_fontGridHdr, fs, a,
                    new PdfPoint(cx + colW[i] / 2.0, line1Y))
                { FillColor = _colGridHdrText, Alignment = PdfTextAlignment.Center });

                if (!string.IsNullOrEmpty(b))
                    _page.DrawingList.Add(new PdfTextLine(_fontGridHdr, fs, b,
                        new PdfPoint(cx + colW[i] / 2.0, line2Y))
                    { FillColor = _colGridHdrText, Alignment = PdfTextAlignment.Center });

                cx += colW[i];
            }

            return y - rh;
        }

        // ---- triple-line header (label, unit, extra value) ---
        static double drawTripleHeaderRow(double y, string[] labels, string[] labels2, string[] units, double[] colW)
        {
            // Same layout as drawDoubleHeaderRow, with a third line; the rows are fed from the
            // labels, labels2 and units arrays in that order, top to bottom.
            double fs   = _fsGridHdr;
            double xGap = 2;
            // For 8-point text, the row is (8 + 2) × 3 + 6 = 36 points tall, with baselines at y -
            // 7, y - 19 and y - 31.
            double rh   = (fs + xGap) * 3 + 6; // taller - three lines

            y = ensureSpace(y, rh);

            double totalW = 0;
            foreach (var w in colW) totalW += w;
            _page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                ColWhiteSmoke));
            _page.DrawingList.Add(new PdfRectangle(
                new PdfBounds(_leftMargin, y - rh + xGap, totalW, rh),
                _colH1, 0.3));

            // Each following line is fs + 4 lower than the one above, the same step as in the
            // double header.
            double line1Y = y - fs + 1;
            double line2Y = line1Y - (fs + xGap + 2);
            double line3Y = line2Y - (fs + xGap + 2);

            double cx = _leftMargin;
            for (int i = 0; i < Math.Min(labels.Length, colW.Length); i++)
            {
                _page.DrawingList.Add(new PdfRectangle(
                    new PdfBounds(cx, y - rh + xGap, colW[i], rh),
                    ColBlack, 0.3));

                string c = labels[i] ?? string.Empty;
                // labels2 is indexed without a length check, so it must be at least as long as the
                // number of columns drawn. units may be null or short.
                string a = labels2[i] ?? string.Empty;
                string b = (units != null && i < units.Length) ? (units[i] ?? string.Empty) : string.Empty;

                _page.DrawingList.Add(new PdfTextLine(_fontGridHdr, fs, c,
                    new PdfPoint(cx + colW[i] / 2.0, line1Y))
                { FillColor = _colGridHdrText, Alignment = PdfTextAlignment.Center });

                _page.DrawingList.Add(new PdfTextLine(_fontGridHdr, fs, a,
                    new PdfPoint(cx + colW[i] / 2.0, line2Y))
                { FillColor = _colGridHdrText, Alignment = PdfTextAlignment.Center });

                if (!string.IsNullOrEmpty(b))
                    _page.DrawingList.Add(new PdfTextLine(_fontGridHdr, fs, b,
                        new PdfPoint(cx + colW[i] / 2.0, line3Y))
                    { FillColor = _colGridHdrText, Alignment = PdfTextAlignment.Center });

                cx += colW[i];
            }

            return y - rh;
        }

        /// <summary>
        /// Collects the non-blank, trimmed parts of the company address in display order. Any
        /// exception yields whatever lines were collected before it.
        /// </summary>
        static List<string> GetCompanyAddressLines()
        {
            var lines = new List<string>();
            try
            {
                var addr = Company_Info.AddressInfo;
                // No address record gives an empty list, so the branding block shows only the
                // logo.
                if (addr == null) return lines;

                if (!string.IsNullOrWhiteSpace(addr.Company))
                    lines.Add(addr.Company.Trim());
                if (!string.IsNullOrWhiteSpace(addr.Address1))
                    lines.Add(addr.Address1.Trim());
                if (!string.IsNullOrWhiteSpace(addr.Address2))
                    lines.Add(addr.Address2.Trim());

                // City, state, zip and country are joined into one line, with separators only
                // between parts that are present: "City, ST 12345  Country".
                string cityLine = string.Empty;
                if (!string.IsNullOrWhiteSpace(addr.City))
                    cityLine += addr.City.Trim();
                if (!string.IsNullOrWhiteSpace(addr.State))
                    cityLine += (cityLine.Length > 0 ? ", " : "") + addr.State.Trim();
                if (!string.IsNullOrWhiteSpace(addr.Zip))
                    cityLine += (cityLine.Length > 0 ? " " : "") + addr.Zip.Trim();
                // The country is separated by two spaces, unlike the single space before the zip.
                if (!string.IsNullOrWhiteSpace(addr.Country))
                    cityLine += (cityLine.Length > 0 ? "  " : "") + addr.Country.Trim();
                if (!string.IsNullOrWhiteSpace(cityLine))
                    lines.Add(cityLine);

                if (!string.IsNullOrWhiteSpace(addr.Phone))
                    lines.Add(addr.Phone.Trim());
                if (!string.IsNullOrWhiteSpace(addr.Fax))
                    lines.Add("Fax: " + addr.Fax.Trim());
            }
            catch { }
            // The caller wraps each of these lines to the address width before drawing.
            return lines;
        }

        // ---- helper: word-wrap a string into multiple lines -----------------
        static List<string> WrapText(string value, double width, double fontSize)
        {
            var lines = new List<string>();
            // Normalises CRLF and lone CR to LF, so every line break in the input starts a new
            // paragraph; a null value is treated as empty.
            var paragraphs = (value ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n").Split('\n');
            // Estimates capacity as about 0.52 × font size per character, after 6 points of
            // padding, with at least 8 characters. For a 220-point width at 18 points: (214 /
            // 9.36) gives 22 characters.
            int maxChars = Math.Max(8, (int)((width - 6) / Math.Max(1, fontSize * 0.52)));

            foreach (var p in paragraphs)
            {
                var t = p.Trim();
                // Blank paragraphs are kept as blank lines, so intentional blank lines keep their
                // spacing.
                if (t.Length == 0) { lines.Add(string.Empty); continue; }
                // Repeatedly splits off a leading chunk until the rest fits the character budget.
                while (t.Length > maxChars)
                {
                    // Searches backwards from the budget position for a space, so words that fit
                    // stay on the current line.
                    int idx = t.LastIndexOf(' ', Math.Min(maxChars, t.Length - 1));
                    // No usable space (none found, or only at index 0) forces a hard cut at the
                    // budget, splitting a long word.
                    if (idx <= 0) idx = Math.Min(maxChars, t.Length);
                    lines.Add(t.Substring(0, idx).Trim());
                    t = t.Substring(idx).TrimStart();
                }
                lines.Add(t);
            }
            // Guarantees at least one entry, so callers always draw or count at least one line.
            if (lines.Count == 0) lines.Add(string.Empty);
            return lines;
        }

        // ---- Project specs (2-column: label | value) ------------------------
        static double insert_ProjectSpecifications(double y)
        {
            // The project table is expected to be loaded already; this section only reads its
            // label and value properties.
            y = drawSectionHeading(y, "Project Specifications");

            // A fixed 150-point label column, with the value column taking the rest of the content
            // width.
            double[] widths = new[] { 150.0, _contentW - 150.0 };

            // alt flips after each row, so the rows alternate between shaded and unshaded.
            bool alt = false;
            y = drawRow(y, new[] { table.project.strKunde, table.project.Kunde }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strProjektname, table.project.Projektname }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strDatum, table.project.Datum }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strGebaeude, table.project.Gebaeude }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strBenutzer, table.project.Benutzer }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strProjektnr, table.project.Projektnr }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strLoeschbereich, table.project.Loeschbereich }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { table.project.strInfo_prj, table.project.Info_prj }, widths, false, alt);

            // Leaves 6 points before the next section.
            return y - 6;
        }


        // ---- System details (2-column: label | value) ------------------------
        static double insert_SystemDetails(double y, bool bomOnly)
        {
            y = drawSectionHeading(y, "System Details");

            double[] widths = new[] { 150.0, _contentW - 150.0 };

            bool alt = false;
            y = drawRow(y, new[] { table.project.strAgent, table.systemConfig.valAgent }, widths, false, alt);
            alt = !alt;
            y = drawRow(y, new[] { ZenbeRel.res.Str("Pressure"), table.plant.Flaschendruck_us.ToString("#### " + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi) }, widths, false, alt);
            alt = !alt;
            // When bomOnly is true, only agent, pressure and schedule rows are printed; create
            // always passes false.
            if (!bomOnly)
            {
                y = drawRow(y, new[] { table.plant.AusbringzeitStr, table.plant.Ausbringzeit.ToString("###.## sec") }, widths, false, alt);
                alt = !alt;

                // Single-zone projects get a specific time row; system values are re-read just
                // before it is printed.
                if (!table.selneRix.isMultiZone)
                {
                    table.systemValues.read();
                    y = drawRow(y, new[] { table.systemValues.Zeit_Q_spezStr, table.systemValues.Zeit_Q_spez.ToString("###.## sec") }, widths, false, alt);
                    alt = !alt;
                }

                y = drawRow(y, new[] { ZenbeRel.res.Str("Design concentration"), (table.qty.Konzentration / 100).ToString("##.##%") }, widths, false, alt);
                alt = !alt;
                y = drawRow(y, new[] { table.plant.HoeheNNStr, table.plant.HoeheNN.ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet }, widths, false, alt);
                alt = !alt;
                y = drawRow(y, new[] { table.project.strRichtlinie, table.project.valRichtlinie }, widths, false, alt);
                alt = !alt;
                y = drawRow(y, new[] { table.project.strApproval, table.project.valApproval }, widths, false, alt);
                alt = !alt;
            }
            // Schedule values are printed as two numbers joined by a slash, in every mode.
            y = drawRow(y, new[] { table.plant.ScheduleHDStr, table.plant.ScheduleHD + "/" + table.plant.ScheduleD }, widths, false, alt);
            alt = !alt;            
            if (!bomOnly)
            {
                y = drawRow(y, new[] { table.plant.DuesenkatalogStr, table.plant.Duesenkatalog }, widths, false, alt);
                alt = !alt;
                if (!table.selneRix.isMultiZone)
                {
                    y = drawRow(y, new[] { ZenbeRel.res.Str("Total pipe volume"), table.pipe.totalVolume().ToString() + " " + ConvertMetricImperialCAA.convertMetricImperialCAA.strGallons }, widths, false, alt);
                }
                // The guidance link is added only when agent info exists and the agent is not
                // Argon.
                if(table.systemConfig.currentAgentInfo != null && table.systemConfig.currentAgentInfo.Agent != Configuration.eAgent.Argon)
                {
                    y = y- 6;
                    y = drawHyperlink(y, ZenbeRel.res.Str("Design guidance for areas with uncloseable openings when using nitrogen"), "https://docs.fireprotection.example/files/F_122225_01.pdf");
                }
            }
            // Same 6-point gap after the section as the other sections.
            return y - 6;
        }

        static double drawHyperlink(double y, string text, string url)
        {
            // Reserves one normal line before drawing, so the text and its link area land on the
            // same page.
            y = ensureSpace(y, _fsNormal + 3);

            // Draw the visible text
            var textLine = new PdfTextLine(_fontNormal, _fsNormal - 2, text,
                new PdfPoint(_leftMargin, y))
            { FillColor = PdfColorFactory.FromColor(Color.Blue), Alignment = PdfTextAlignment.Left };

            _page.DrawingList.Add(textLine);

            // Calculate bounds of the text (approx)
            double textWidth = text.Length * (_fsNormal - 2) * 0.5; // rough estimate
            // The clickable area's width is a rough estimate of half an em per character at the
            // drawn size, so it may not match the text exactly. The area starts 2 points below the
            // baseline.
            double textHeight = _fsNormal + 2;
            var bounds = new PdfBounds(_leftMargin, y - 2, textWidth, textHeight);

            // Create link annotation
            var uri = new Uri(url);
            // A URI link annotation is added to the current page over the estimated text box.
            var link = new LinkAnnotation(bounds, uri);
            _page.Annotations.Add(link);

            return y - (_fsNormal + 3);
        }

        // ---- hardware version (2-column: label | value) ----------------------
        static double insert_version(double y)
        {
            y = drawSectionHeading(y, "Hydraulic Calculation Version");
            // Prints two single-line notes: a fixed string of calculation component versions, and
            // the executing assembly's version.
            y = drawNote(y, "MXDM Build 1.7.5.4628 Oxeo V1.1, Oxeo CF V2.2, MX1230 V2.0, MX200 V1.2");
            y = drawNote(y, "vInert Version:" + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            return y - 4;
        }

        //---- Calc messages
        static double insert_Calculation(double y)
        {
            y = drawSectionHeading(y, "Calculation Messages");

            // The overall calculation state text is always printed, even when there are no
            // messages.
            y = drawNote(y, designManager.getCalcStateText);
            // The message table follows only when the calculation state is errors or warnings.
            if (designManager.calcState == eCalcStatus.errors || designManager.calcState == eCalcStatus.warnings)
            {
                DataTable err = table.errorList.read2();

                // A narrow 40-point id column, with the message text taking the rest; long
                // messages are not wrapped.
                double[] w = new[] { 40.0, _contentW - 40.0 };

                y = drawRow(y, new[] { res.Str("Id"), res.Str("Message") }, w, true, false);
                bool altM = false;
                foreach (DataRow row in err.Rows) 
                {
                    y = drawRow(y, new[] { row[0].ToString(), row[1].ToString() }, w, false, altM);
                    altM = !altM;
                }
            }
            return y - 6;
        }

        //----  zone information - only if multi-zone mode
        static double insert_ZoneInfo(double y)
        {
            // Single-zone projects skip this section entirely, leaving the cursor unchanged.
            if (!table.selneRix.isMultiZone)
                return y;

            // Starts on a fresh page, so the zone table never shares a page with the earlier
            // sections.
            y = newPage();
            y = drawSectionHeading(y, "Zone Information");

            // columns: ID | Zone | Volume | Req'd Agent | Req'd Containers | Requested Containers | Calc'd Qty | Total Pipe Volume

            double[] w = new[] { 30.0, 80.0, 60.0, 60.0, 60.0, 60.0, 60.0, 80.0 };
            // Scaled from a 490-point sum to the content width.
            scaleWidths(w);


            string[] headers1 = new[] { res.Str("Id"), table.selneRix.strZone, "Volume", "Required", "Required", "Requested", "Calculated", res.Str("Total pipe") };
            string[] headers = new[] { "", "", "Quantity", "Quantity", "Containers", "Containers", "Quantity" , "Volume" };
            string[] headers2 = new[] { "", "", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "", "", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strGallons + "]" };
            // Three header lines per column: the label, a second label line, and the unit in
            // brackets.
            y = drawTripleHeaderRow(y, headers1, headers, headers2, w);
            bool alt = false;
            foreach (System.Data.DataRow r in table.selneRix.dtZone.Rows)
            {
                // Direct casts require id and container counts to be stored as long and the
                // measures as double; any other stored type throws. The last column adds up pipe
                // volume for each zone id.
                y = drawRow(y, new[] { ((long)r["id"]).ToString(), ((string)r["name"]).ToString(), ((double)r["volume"]).ToString("N2"), ((double)r["agent_quantity"]).ToString("N2"), ((long)r["calculated_containers"]).ToString(), ((long)r["requested_containers"]).ToString(), ((double)r["calculated_quantity"]).ToString("N2"), table.pipe.totalVolume((long)r["id"]).ToString("N2") }, w, false, alt);
                alt = !alt;
            }
            return y - 6;
        }

        //---- pictures
        static double insert_Pictures(double y)
        {
            // Re-reads screenshots on every run; no table or no rows adds nothing.
            table.vikingScreenshots.read();
            if (table.vikingScreenshots.dt == null || table.vikingScreenshots.dt.Rows.Count == 0)
                return y;

            int imageIdx = 0;
            foreach (DataRow row in table.vikingScreenshots.dt.Rows)
            {
                // Rows with selected_for_print equal to 0 are skipped; any non-zero value is
                // printed.
                if ((long)row["selected_for_print"] == 0) // only include selected ones
                    continue;

                // Each selected image gets its own page under a heading with its name.
                y = newPage(); // start new page for the image

                string label = (string)row["name"];
                y = drawSectionHeading(y, "Image: " + label);

                try
                {
                    // The image column is base64 text. A decode or image-load failure skips only
                    // this image; its page and heading stay.
                    byte[] bytes = Convert.FromBase64String((string)row["image"]);
                    // The index still advances after a failure, so resource names stay unique
                    // within the document.
                    string resName = "screenshot_" + imageIdx;
                    using (var ms = new MemoryStream(bytes))
                    using (var img = Image.FromStream(ms))
                    {
                        _doc.Resources.Images.AddImage(resName, img);

                        double maxW = _contentW;
                        // The image may use the remaining height down to 20 points above the
                        // bottom margin.
                        double maxH = (y - _bottomMargin - 20); // leave space for margins and caption
                        // Uses the smaller of the width and height ratios so the image fits both;
                        // a small image is scaled up to fill the space.
                        double scale = Math.Min(maxW / img.Width, maxH / img.Height);
                        double w = img.Width * scale;
                        double h = img.Height * scale;

                        _page.DrawingList.Add(new PdfImageShape(
                            resName,
                            new PdfBounds(_leftMargin, y - h, w, h)));

                        y -= (h + 6);
                    }
                }
                catch { }

                // Counts every selected row, not just successfully embedded ones.
                imageIdx++;
            }

            return y;
        }

        // ---- volume calc per room -------------------------------------------
        static double insert_Volume(double y)
        {
            // The quantity table always starts on a new page, whatever cursor was passed in; the
            // passed y is not used.
            double startY = newPage();
            startY = drawSectionHeading(startY, "Quantity Calculation");

            // Multi-zone layouts add a leading zone column, giving 13 columns instead of 12.
            // Labels, units, widths and cells must stay in the same order in each branch.
            bool zoned = table.selneRix.isMultiZone;
            double[] w;
            string[] hdr;
            string[] labels;

            // Labels and unit lines are built together, index for index, for the double header
            // row.
            if (zoned)
            {
                w = new[] { 40.0, 70.0, 25.0, 25.0, 25.0, 40.0, 28.0, 38.0, 38.0, 28.0,38.0, 28.0, 40.0 };
                labels = new[] { table.selneRix.strZone,
                                      table.room.strRaum + " | " + table.room.strBezeichnung,
                                      table.room.strLaenge, table.room.strBreite, table.room.strHoehe,
                                      table.room.strVol, table.room.strVg, table.room.strVeff,
                                      table.qty.KonzentrationStr,"Temp",
                                      "Required",
                                      "Extra","Total"
                                    };
                hdr = new[] {"",
                                      "",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]",
                                       "[%]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees + "]",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]" };
            }
            else
            {
                w = new[] { 75.0, 30.0, 30.0, 30.0, 44.0, 30.0, 42.0, 37.0, 25.0, 42.0, 30.0, 44.0 };

                labels = new[] { table.room.strRaum + " | " + table.room.strBezeichnung,
                                      table.room.strLaenge, table.room.strBreite, table.room.strHoehe,
                                      table.room.strVol, table.room.strVg, table.room.strVeff,
                                      table.qty.KonzentrationStr, "Temp",
                                      "Required",
                                      "Extra",
                                      "Total" };

                hdr = new[] {"",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]",
                                       "[%]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees + "]",
                                      "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]" };
            }

            // Scaled so the table spans the full content width.
            scaleWidths(w);
            startY = drawDoubleHeaderRow(startY, labels, hdr, w);

            double totalVol = 0, totalVg = 0, totalVeff = 0, totalExtra = 0;
            bool alt = false;
            table.room.read();
            foreach (DataRow row in table.room.dt.Rows)
            {
                table.room.setRow(row);
                // Required quantity is the total quantity minus the extra quantity; for Q = 120
                // and extra 20, it shows 100.
                double req = table.room.Q - table.room.Zusatzmenge;
                string[] cells;
                if(zoned)
                {
                    cells = new string[] {table.room.ZoneName ,
                                                table.room.Raum + " | " + table.room.Bezeichnung,
                                                table.room.Laenge.ToString("###,###.##"), table.room.Breite.ToString("###,###.##"),   table.room.Hoehe.ToString("###,###.##"),
                                                table.room.Vol.ToString("###,###.##"), table.room.Vg.ToString("###,###.##"), table.room.Veff.ToString("###,###.##"),
                                                table.room.Konzentration.ToString("##.##"), table.qty.Umgebungstemp.ToString("###,###.##"),
                                                req.ToString("###,###.##"),
                                                table.room.Zusatzmenge.ToString("###,###.##"),
                                                table.room.Q.ToString("###,###.##"),
                                };
                }
                else
                {
                    cells = new string[] { table.room.Raum + " | " + table.room.Bezeichnung,
                                                table.room.Laenge.ToString("###,###.##"), table.room.Breite.ToString("###,###.##"),   table.room.Hoehe.ToString("###,###.##"),
                                                table.room.Vol.ToString("###,###.##"), table.room.Vg.ToString("###,###.##"), table.room.Veff.ToString("###,###.##"),
                                                table.room.Konzentration.ToString("##.##"), table.qty.Umgebungstemp.ToString("###,###.##"),
                                                req.ToString("###,###.##"),
                                                table.room.Zusatzmenge.ToString("###,###.##"),
                                                table.room.Q.ToString("###,###.##"),
                    };
                }


                startY = drawRow(startY, cells, w, false, alt);
                alt = !alt;

                totalVol += table.room.Vol;
                totalVg += table.room.Vg;
                totalVeff += req;
                totalExtra += table.room.Zusatzmenge;
            }
            // The totals row is added only without zones. It uses header style (shaded, header
            // font) and takes the effective volume and total agent from the room table's totals
            // rather than the running sums.
            if (!zoned)
            {
                startY = drawRow(startY, new[] { res.Str("Total"), "", "", "", totalVol.ToString("###,###.##"), totalVg.ToString("###,###.##"), table.room.TotalVolume.ToString("###,###.##"), "", "", totalVeff.ToString("###,###.##"), totalExtra.ToString("###,###.##"), table.room.TotalAgentQty.ToString("###,###.##") }, w, true, false);
            }

            startY -= 6;           // close-up between table and notes
            startY=drawNote(startY, "If the room is non-rectangular, the Length and Width displayed are that of a representative square.");
            startY=drawNote(startY, "The Length * Width is an accurate representation of the volume's floor area. In the event of a sloped");
            startY=drawNote(startY, "ceiling, the height is a representative height and the total volume is accurate.");
            // The three notes are fixed explanatory text about representative dimensions.
            return startY - 6;
        }

        // ---- pipe system totals - continues on the current landscape page -----
        static double insert_PipeTotals(double y)
        {
            // Relies on insert_PipeAndFittings having filled this dictionary earlier in the create
            // chain; if it is empty, the section is skipped.
            if (dSystemPipes.Keys.Count == 0) return y;

            double oldContentW = _contentW;
            y = drawSectionHeading(y, "System Pipe");

            // Half the width for the pipe type, and a quarter each for size and total length.
            double[] w = new[] { _contentW / 2.0, _contentW / 4.0, _contentW / 4.0 };
            y = drawRow(y,
                new[] { table.pipe.PipeTypeStr, table.pipe.NennweiteStr, "Total Length in feet" },
                w, true, false);
            bool alt = false;

 
            foreach (var key in dSystemPipes.Keys)
            {
                 // key format is "pipeType\tnennweite"
                 string[] parts = key.Split('\t');
                 // Splits the composite key built in insert_PipeAndFittings; a key without a tab
                 // prints whole in the first column with an empty size.
                 string colPipeType = parts.Length > 0 ? parts[0] : key;
                 string colNennweite = parts.Length > 1 ? parts[1] : "";
 
                y = drawRow(y,
                    new[] { colPipeType, colNennweite, dSystemPipes[key].ToString("N2") },
                    w, false, alt);
                alt = !alt;
            }
            _contentW = oldContentW;
            return y - 6;
        }

        // ---- fitting totals - continues after pipe totals ---
        static double insert_FittingTotals(double y)
        {
            // Also depends on insert_PipeAndFittings, which counts each part number it lists.
            if (dSystemFittings.Keys.Count == 0) return y;

            double oldContentW = _contentW;
            // no newPage() - continue on the same landscape page after pipe totals

            y = drawSectionHeading(y, "System Fittings");
            // Quantity takes a quarter of the width, and the fitting description takes the rest.
            double[] w = new[] { _contentW / 4.0, _contentW * 3.0 / 4.0 };
            y = drawRow(y, new[] { "Quantity", "Fitting" }, w, true, false);
            bool alt = false;
            foreach (string item in dSystemFittings.Keys)
            {
                // Counts start at 1 when an entry is created, so the "#,###" format never prints
                // an empty quantity.
                y = drawRow(y, new[] { dSystemFittings[item].count.ToString("#,###"), dSystemFittings[item].description }, w, false, alt);
                alt = !alt;
            }

            _contentW = oldContentW;
            return y - 6;
        }

        // Selector Valve Assembly - pipe and fittings - on a new landscape page
        static double insert_selectorValveAssembly_PipeAndFittings(double y)
        {
            if (!table.selneRix.isMultiZone)
                return y;

            // A result of just "," means there are no network nodes, and the section is skipped.
            string nodes = table.selneRix.getAllNetworkNodesNodes(true);
            if (nodes == ",")
                return y;

            double oldContentW = _contentW;
            y = newLandscapePage();
            y = drawSectionHeading(y, "Selector Valve Pipe and Fittings");
            // The five fixed columns add up to 275, so the last column fills the rest and the sum
            // already equals the content width; scaling then changes nothing.
            double[] w = new[] { 30.0, 30.0, 45.0, 50.0, 120.0, _contentW - 275.0 };

            scaleWidths(w);
            string[] headers1 = new[] { table.pipe.RP_einStr, table.pipe.RP_ausStr, table.pipe.NennweiteStr, table.pipe.LaengeStr, table.pipe.PipeTypeStr, res.Str("Fitting") };
            string[] headers2 = new[] { "", "", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "", "" };
            y = drawDoubleHeaderRow(y, headers1, headers2, w);

            // Lists only pipes whose inlet and outlet nodes are both outside the node list that
            // the call returns.
            string strWhere = "where RP_aus not in (" + nodes + ") and RP_ein not in (" + nodes + ");";
            bool alt = false;
            foreach (DataRow dataRow in table.pipe.readAll(strWhere).Rows)
            {
                PipeData.eComponent comp;
                string diameter;
                string pn;

                PipeData.getFitting(dataRow, out diameter, out comp, out pn);
                // Rows without a fitting part number are left out of the table.
                if (pn != "")
                {
                    // nPressure is stored as a double and truncated to long before the BOM pipe
                    // type lookup.
                    string pipeType = PipeConfiguration.getPipeTypeBOM((long)(double)dataRow["nPressure"], (string)dataRow["Quality"]);
                    string length = ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)dataRow["Laenge"], true, false).ToString();
                    string nd = PipeData.getPipeDiameter((long)dataRow["Nennweite"]);

                    y = drawRow(y, new[] { ((long)dataRow["RP_ein"]).ToString(), ((long)dataRow["RP_aus"]).ToString(), nd, length, pipeType, diameter }, w, false, alt);
                    alt = !alt;
                }
            }
            // The two length notes are added only when imported model elements exist.
            if (table.vikingRevitElements.dt != null && table.vikingRevitElements.dt.Rows.Count > 0)
            {
                y -= 3; 
                y = drawNote(y, ZenbeRel.res.Str("The length of the pipe is from Revit, and depending on the fittings used, may not be the actual cut length."));
                y = drawNote(y, ZenbeRel.res.Str("Zenvizo fittings have a thread takeout, and provide a more accurate length."));
            }
            _contentW = oldContentW;

            return y - 6;

        }

        /// <summary>
        /// Adds nothing and returns the cursor unchanged.
        /// </summary>
        static double insert_selectorValveAssembly_Pipe(double y)
        {
            return y;
        }

        /// <summary>
        /// Adds nothing and returns the cursor unchanged.
        /// </summary>
        static double insert_selectorValveAssembly_FittingTotals(double y)
        {
            return y;
        }

        // ---- manifold pipe and fitting - on a new landscape page
        static double insert_manifold_PipeAndFittings(double y)
        {
            // Builds manifold BOM lines; an empty result means no page is added.
            var rows = ManifoldBomRules.build();
            if (rows.Count == 0) return y;

            double oldContentW = _contentW;
            y = newLandscapePage();
            y = drawSectionHeading(y, ZenbeRel.res.Str("Storage Manifold, Pipe and Fittings"));

            // Quantity and part number columns are fixed, and the description fills the rest, so
            // no scaling is needed.
            double[] w = { 40, 120, _contentW - 160 };
            y = drawRow(y, new[] { ZenbeRel.res.Str("Qty"), ZenbeRel.res.Str("Part number"), ZenbeRel.res.Str("Description") }, w, true, false);
            bool alt = false;
            foreach (var line in rows)
            {
                y = drawRow(y, new[] { line.Qty, line.PartNumber, line.Description }, w, false, alt);
                alt = !alt;
            }
            _contentW = oldContentW;
            return y - 6;
        }

        /// <summary>
        /// Adds nothing and returns the cursor unchanged.
        /// </summary>
        static double insert_manifold_Pipe(double y)
        {
            return y;
        }

        /// <summary>
        /// Adds nothing and returns the cursor unchanged.
        /// </summary>
        static double insert_manifold_FittingTotals(double y)
        {
            return y;
        }

        /// <summary>
        /// Draws a section title in the H1 style with a full-width underline. With a 14-point H1
        /// and no page break, the cursor ends 25 points lower.
        /// </summary>
        static double drawSectionHeading(double y, string title)
        {
            // The 6-point gap above is applied first, and then there must be room for the heading
            // plus 8 points; otherwise the heading moves to a new page.
            y = ensureSpace(y - 6, _fsH1 + 8);

            _page.DrawingList.Add(new PdfTextLine(_fontH1, _fsH1, title,
                new PdfPoint(_leftMargin, y - 1))
            { FillColor = _colH1, Alignment = PdfTextAlignment.Left });
            // The cursor moves down by H1 size minus 1, so the underline drawn 4 points above it
            // sits just under the text.
            y -= (_fsH1 - 1);
            // underline rule
            _page.DrawingList.Add(new PdfRectangle(new PdfBounds(_leftMargin, y + 4, _contentW, 0.5),
                _colH1, 0.5));
            // Leaves 6 points between the rule and the first row below.
            return y - 6;
        }

        /// <summary>
        /// Creates and appends a landscape page, makes it current, sets the content width for it,
        /// records it for footers and returns its top cursor.
        /// </summary>
        static double newLandscapePage()
        {
            double ret = 0;
            // Width and height are swapped from the portrait Letter values, giving a 792-wide by
            // 612-high page.
            _page = new PdfGeneratedPage(_pageH, _pageW);
            _doc.Pages.Add(_page);
            var h = _pageH;
            var w = _pageW;
            // Landscape content width is the long side minus both margins: 792 - 36 = 756.
            _contentW = h - _leftMargin - _rightMargin;
            // Registered at creation time, so the footer order matches the page order.
            _footers.Add(Tuple.Create(_page, h, _bottomMargin));
            // The first cursor is 612 - 24 = 588, measured up from the bottom edge.
            ret = w - _topMargin;
            return ret;
        }

        static double insert_ResidualOxygen(double y)
        {
            // No residual oxygen table or no rows means the section is skipped.
            if (table.room.dtResidualOxygen == null || table.room.dtResidualOxygen.Rows.Count == 0)
                return y;

            y = drawSectionHeading(y, "Residual Oxygen");

            // A fixed 150-point name column, with the two value columns splitting the rest
            // equally.
            double[] w = { 150,
                (_contentW-150)/2,
                (_contentW-150)/2 ,
            };

            // Both value headers include the ambient temperature, because the values are stated at
            // that temperature.
            y = drawRow(y, new[] { table.vent.RaumnameStr, res.Str("Agent Concentration") + " [Vol-%] " + table.qty.Umgebungstemp.ToString() + " " +ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees,  res.Str("Residual Oxygen") + " [Vol-%] " + table.qty.Umgebungstemp.ToString() + " " +ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees}, w, true, false);
            bool alt = false;
            foreach (DataRow r in table.room.dtResidualOxygen.Rows)
            {
                table.vent.setRow(r);
                y = drawRow(y, new[] { ((string)r["name"]), ((double)r["tMinAgent"]).ToString("N2"), ((double)r["tMinO2"]).ToString("N2") }, w, false, alt);
                alt = !alt;
            }

            return y - 6;


        }
        // ---- container --------------------------------------------------------
        static double insert_Container(double y)
        {
            y = drawSectionHeading(y, "Container");

            // The MX1230 mode adds a fill ratio column and changes how the fill and total agent
            // values are worked out.
            bool mx1230 = table.systemConfig.isMX1230;

            // Build label lists with a corresponding width list so both
            // vectors are always in lockstep - adding a conditional column
            // can no longer accidentally shift every subsequent width entry.
            var labels = new System.Collections.Generic.List<string>(){
                table.flask.ArtNrStr, table.flask.VolumenStr, table.flask.DruckStr,
                        table.containerCalculation.strFuellmengeGerundet, table.flask.VentilStr
            };
            var units= new System.Collections.Generic.List<string>(){
                "", "[L]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]", ""
            };
            var wList = new System.Collections.Generic.List<double>(){
                70.0, 35.0, 45.0, 60.0, 60.0
            };

            // The optional column is inserted into all three lists at the same spot, so labels,
            // units and widths stay aligned.
            if (mx1230)
            {
                labels.Add(table.containerCalculation.strFuellgrad);
                units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb3 + "]"); wList.Add(50.0);
            }
            labels.Add(ZenbeRel.res.Str("Quantity")); 
            units.Add(""); wList.Add(40.0);
            labels.Add("Req. Agent");
            units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]"); wList.Add(65.0);
            labels.Add("Tot. Agent");
            units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]"); wList.Add(65.0);
            labels.Add(table.plant.UmgebungstemperaturStr);
            units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strDegrees + "]"); wList.Add(60.0);

            // 395 points of base widths (445 with the MX1230 column), scaled up to the content
            // width.
            double[] w = wList.ToArray();
            scaleWidths(w);

            y = drawDoubleHeaderRow(y, labels.ToArray(), units.ToArray(), w);

            // Loads the container record for the plant's container part number before its
            // properties are read.
            table.flask.readFlask(table.plant.FlaschenArtikelnummer);
            var vals = new System.Collections.Generic.List<string>();
            vals.Add(table.plant.FlaschenArtikelnummer.ToString());
            vals.Add(table.flask.Volumen.ToString("N0"));
            // Pressure comes from the metric or US value depending on the unit mode, truncated to
            // an integer.
            int pressure = (int)(ConvertMetricImperialCAA.convertMetricImperialCAA.isMetric ? table.flask.Druck : table.flask.Druck_us);
            vals.Add(pressure.ToString("####"));
            // In MX1230 mode the fill quantity string from the container calculation is used;
            // otherwise the nominal fill is converted from kilograms to pounds.
            vals.Add(mx1230 ? table.containerCalculation.fillQtyCVTSTR : ConvertMetricImperialCAA.convertMetricImperialCAA.KgToLb(table.flask.NomFuellmenge, true, false).ToString("##.##"));
            vals.Add(table.flask.Ventil);

            if (mx1230)
                vals.Add(table.containerCalculation.fillRatioSTR);

            vals.Add(table.plant.FlaschenAnzahl.ToString());
            vals.Add(table.selneRix.TotalAgentQty.ToString("####.####"));
            // Total agent is the container count times the fill quantity in MX1230 mode, or the
            // calculated total from the zone table otherwise.
            if (mx1230)
            {
                vals.Add((table.plant.FlaschenAnzahl * table.containerCalculation.fillQtyCVT).ToString("####.###"));
            
            }
            else
            {
                vals.Add(table.selneRix.TotalCalculatedAgentQty.ToString("####.###"));
            }
            vals.Add(table.plant.Umgebungstemperatur.ToString("N0"));

            // One data row, whose values must follow the same column order built above.
            y = drawRow(y, vals.ToArray(), w, false, false);

            return y - 6;
        }

        //---- pipe system
        static double insert_PipeSystem(double y)
        {
            // Projects without pipes skip the section, and the cursor stays unchanged.
            if(!table.pipe.hasPipes()) return y;

            // Multi-zone projects get one table per zone. The current zone id is set and pipes are
            // re-read before each table, so the table shows that zone's pipes.
            if(table.selneRix.isMultiZone)
            {
                table.selneRix.buildZones();
                table.selneRix.read(); // re-read zone info after building, to get the zone volumes and agent quantities for the titles.
                foreach (System.Data.DataRow row in table.selneRix.dtZone.Rows)
                {
                    if (table.pipeFlow.read((long)row["id"]) == 0) // if we can read pipe flow, then we have completed calcs for this zone, and we should include the pipe system in the report. Otherwise we leave it out to avoid confusion about missing data.
                    {
                        // This is shared state that later table reads depend on; it is left at the
                        // last zone with calculations.
                        table.selneRix.CurrentZoneId = (long)row["id"];
                        table.pipe.read();
                        y = drawPipeSystemTable(y, "Pipe System for Zone " + (string)row["name"]);
                    }
                    else
                    {
                        // Zones without results get only a heading saying so, on the current page.
                        y = drawSectionHeading(y, "Calculations for Zone " + (string)row["name"] + " do not exist");
                    }
                }
            }
            else
            {
                // Single-zone projects get one table.
                y = drawPipeSystemTable(y, "Pipe System");
            }
                
            return y;
        }

        static double drawPipeSystemTable(double y, string title)
        {
            double oldContentW = _contentW;
            // Every pipe system table starts on its own landscape page.
            double startY = newLandscapePage();  // landscape


            startY = drawSectionHeading(startY, title);

            // 1:RP_ein | 2:RP_aus | 3:Nennweite | 4:Length | 5:Direction | 6:part |7component | 8:pipeType | 9:mpRohr | 10:pressureIn | 11:pressure| 12:nozzle
            double[] w = new double[] { 18, 18, 26, 44, 24, 48, 80, 58, 32, 46,46,  28};
            // Twelve columns, scaled from a 468-point sum to the content width; the widths follow
            // the order of the labels.
            scaleWidths(w);

            string[] labels = { table.pipe.RP_einStr, table.pipe.RP_ausStr, table.pipe.NennweiteStr, table.pipe.LaengeStr, table.pipe.AusrichtungStr, table.pipe.SystemPartStr, table.pipe.ComponentStr, table.pipe.PipeTypeStr, table.pipe.MPRohrStr,table.pipeFlow.p_ausStartStr, table.pipeFlow.p_ausStr, table.pipe.DuesennrStr };
            string[] units= { "","", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "", "", "", "","[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLbSec + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + "]", "" };
            startY = drawDoubleHeaderRow(startY, labels, units, w);

            // Reloads pipes so the rows match the current zone set by the caller.
            table.pipe.read();
            bool alt = false;
            foreach (DataRow row in table.pipe.dt.Rows)
            {
                table.pipe.setRow(row);
                string pEnd, pStart, dn, len;

                // container
                if (table.pipe.SystemPartText == "Container")
                {

                    // Container rows print blanks for the node, size and length columns.
                    string empty = "   ";
                    len = dn = pStart = pEnd = empty;
                }
                else
                {
                    pEnd = (table.pipe.RP_ein).ToString();
                    // A negative outlet node prints as blank.
                    pStart = table.pipe.RP_aus >= 0 ? (table.pipe.RP_aus).ToString() : "   ";
                    dn = ConvertMetricImperialCAA.convertMetricImperialCAA.mapMmToInch(table.pipe.Nennweite).ToString();
                    len = table.pipe.LaengeText;
                }

                // The fitting description returned here fills the component column; the part
                // number is not shown.
                PipeData.getFitting(row, out string diameter, out PipeData.eComponent comp, out string pn);

                // Pressures use "####.#0", which always shows two decimals and drops leading zeros
                // before the point.
                startY = drawRow(startY, new[] { pEnd, pStart,
                    dn, len, getDirectionString(table.pipe.Ausrichtung),
                    table.pipe.SystemPartText, diameter,
                    table.pipe.PipeType.ToString(),table.pipe.MPRohr.ToString(),table.pipe.PressureStart.ToString("####.#0"),table.pipe.Pressure.ToString("####.#0"),
                    table.pipe.DuesennrText }, w, false, alt);
                alt = !alt;

            }
            _contentW = oldContentW;
            return startY - 6;  // stay on the landscape page
        }

        //--- nozzle rules
        static double insert_Nozzles(double y)
        {
            // Checks the nozzle table as already loaded, before the read below; no rows skips the
            // section.
            if (table.nozzle.dt.Rows.Count == 0)
                return y;

            bool mx1230 = table.systemConfig.isMX1230;

            double oldContentW = _contentW;
            double startY = newLandscapePage();  // nozzle also goes on the landscape page

            startY = drawSectionHeading(startY, "Nozzles");

            var labels1 = new System.Collections.Generic.List<string>()
            {
                table.nozzle.DNrStr, table.nozzle.RP_einStr, table.nozzle.BezeichnungStr, table.nozzle.ArtikelnummerStr, table.nozzle.NennweiteStr, table.nozzle.BlendeStr
            };
            var labels2 = new System.Collections.Generic.List<string>()
            {
                "","","","","[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]"
            };
            var widths = new System.Collections.Generic.List<double>(){
                22, 30, 80, 70, 45, 40
            };
            // MX1230 mode adds an adjusted orifice column here, and time columns near the end;
            // each addition goes to labels, units and widths together.
            if (mx1230)
            {
                labels1.Add(table.nozzle.BlendeStr + " to .004in"); 
                labels2.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]"); 
                widths.Add(45.0);
            }

            labels1.Add(table.nozzle.p_vorStr); 
            labels2.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsi + "]"); 
            widths.Add(38.0);
            labels1.Add(table.nozzle.RaumStr + "|" + table.nozzle.RaumteilStr); 
            labels2.Add(""); 
            widths.Add(90.0);
            labels1.Add(table.nozzle.AustragStr); 
            labels2.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]");
            widths.Add(42.0);
            labels1.Add(table.nozzle.Austrag_LMStr); 
            labels2.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strLb + "]"); 
            widths.Add(42.0);

            // Base layout has 10 columns; MX1230 mode has 13, and the values loop below adds cells
            // in the same order.
            if (mx1230)
            {
                labels1.Add(table.nozzle.ZeitStr); 
                labels2.Add("[s]"); 
                widths.Add(30.0);
            }
            if (mx1230)
            {
                labels1.Add(table.nozzle.LaufzeitZurDueseStr); 
                labels2.Add("[s]");
                widths.Add(35.0); 
            }

            // Scaled so the nozzle table spans the content width.
            double[] w = widths.ToArray();
            scaleWidths(w);

            startY = drawDoubleHeaderRow(startY, labels1.ToArray(), labels2.ToArray(), w);
             
            // Pipe flow and nozzle data are re-read so the rows reflect the latest calculation.
            table.pipeFlow.read();
            table.nozzle.read();
            bool alt = false;
            foreach (DataRow row in table.nozzle.dt.Rows)
            {
                table.nozzle.setRow(row);
                var vals = new System.Collections.Generic.List<string>(){
                    table.nozzle.DNr.ToString(), table.nozzle.RP_ein.ToString(), table.nozzle.Bezeichnung, table.nozzle.PartNumber, table.nozzle.NennweiteText, table.nozzle.Blende.ToString()
                };
                // Cells are added with the same mode checks and in the same order as the headers,
                // to keep columns aligned.
                if (mx1230)
                {
                    vals.Add(table.nozzle.BlendeAdj.ToString());
                }
                vals.Add(table.nozzle.p_vor.ToString());
                vals.Add(table.nozzle.Raum + "|" + table.nozzle.Raumteil);
                vals.Add(table.nozzle.AustragQty.ToString());
                vals.Add(table.nozzle.Austrag_LM.ToString());
                if (mx1230)
                {
                    vals.Add(table.nozzle.Zeit.ToString());
                }
                if (mx1230)
                {
                    vals.Add(table.nozzle.LaufzeitZurDuese.ToString());
                }

                startY = drawRow(startY, vals.ToArray(), w, false, alt);
                alt = !alt;
            }

            _contentW = oldContentW; 
            return startY - 6;
        }

        // ---- pressure relief -----------------------------------------------
        static double insert_PressureRelief(double y)
        { 
            // Needs both pipes and nozzles; otherwise nothing is drawn.
            if (!table.pipe.hasPipes() || table.nozzle.dt.Rows.Count == 0)
                return y;

            y = drawSectionHeading(y, "Pressure Relief");

            bool mx1230 = table.systemConfig.isMX1230;
            bool oxeopr = table.systemConfig.isOXEOPR;
            // The discharge-time column applies only to a multi-zone project in the OXEOCF
            // configuration.
            bool pipeflow = table.systemConfig.isOXEOCF && table.selneRix.isMultiZone;

            var labels = new System.Collections.Generic.List<string>()
            {
                table.vent.RaumnameStr, table.vent.Vol_RaumStr, table.vent.dp_Raum_oStr
            };
            var units = new System.Collections.Generic.List<string>()
            {
                "", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet3 + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf + "]"
            };
            var widths = new System.Collections.Generic.List<double>(){
                110, 80, 80
            };
            if (mx1230)
            {
                labels.Add(table.vent.dp_Raum_uStr); 
                units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strPsf + "]"); 
                widths.Add(80.0);
            }
            labels.Add(table.vent.XX_negStr); 
            units.Add("[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch2 + "]");
            widths.Add(80.0);
            if (mx1230)
            {
                labels.Add(table.vent.luftfeuchteStr); 
                units.Add("[%]"); 
                widths.Add(50.0); 
            }
            // The header adds one "Vent open" column if either flag is set. The rows add one cell
            // per set flag, so the column counts match only while at most one flag is set.
            if (oxeopr| pipeflow)
            {
                labels.Add("Vent open"); 
                units.Add("[seconds]"); 
                widths.Add(70.0); 
            }

            double[] w = widths.ToArray();
            scaleWidths(w);

            y = drawDoubleHeaderRow(y, labels.ToArray(), units.ToArray(), w);

            bool alt = false;
            // Vent data is read per room, and every vent row of every room becomes a table row,
            // with striping continuing across rooms.
            foreach (string roomName in table.room.allRooms())
            {
                table.vent.read(roomName);
                foreach (DataRow row in table.vent.dt.Rows)
                {
                    table.vent.setRow(row);
                    var cells = new System.Collections.Generic.List<string>(){
                        table.vent.Raumname,
                        ConvertMetricImperialCAA.convertMetricImperialCAA.M3toF3(table.vent.Vol_Raum).ToString("##.##"), 
                        ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_o).ToString("##.##")
                    };
                    if (mx1230) cells.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.paToPsf(table.vent.dp_Raum_u).ToString("##.##"));

                    // The area column reads a different vent value depending on MX1230 mode, and
                    // converts it from cm² to in².
                    double xx = mx1230 ? table.vent.XX_neg : table.vent.XX_pos_val;
                    cells.Add(ConvertMetricImperialCAA.convertMetricImperialCAA.Cm2ToInch2(xx).ToString("##.##"));
                    if (mx1230) cells.Add(table.vent.luftfeuchte.ToString("##.##"));
                    if (oxeopr) cells.Add(table.vent.Oeffnungszeit.ToString());
                    if (pipeflow) cells.Add(table.vent.DischargeTime95.ToString());
                    y = drawRow(y, cells.ToArray(), w, false, alt);
                    alt = !alt;
                }
            }

            y -= 6;
            // Chooses between two calculation-basis notes based on the guideline code of the last
            // vent row read; 12 selects the ISO note.
            string richtlinie = (table.vent.Richtlinie == 12) ? ZenbeRel.res.Str("ISO Calculation"): ZenbeRel.res.Str("FSSA Calculation");
            y = drawNote(y, richtlinie);
            y = drawNote(y, ZenbeRel.res.Str("These values have been provided only for pre-layout of the pressure relief channel. They are not technically mandatory."));
            return y - 6;
        }

        // ---- bill of materials ---------------------------------------------
        static double insert_BillOfMaterials(double y)
        {
            // The product catalog is initialised for the product family chosen by isMX1230 before
            // the BOM is built.
            EvraRen.ProductCatalog.init(table.systemConfig.isMX1230 ? "1230" : "OXEO");
            EvraRen.ProductCatalog.productCatalog.createBillOfMaterial();
            // An empty BOM adds no page.
            if (EvraRen.ProductCatalog.productCatalog.bom.Count == 0)
                return y;

            double oldContentW = _contentW;
            y = newLandscapePage();
            y = drawSectionHeading(y, "Bill of Materials");

            double[] w = { 40, 100, _contentW - 140 };
            y = drawRow(y, new[] { ZenbeRel.res.Str("Qty"), ZenbeRel.res.Str("Part number"), ZenbeRel.res.Str("Description") }, w, true, false);
            bool alt = false;
            // Matches drawRow's data row height (font size + 5), so this check breaks the page in
            // the same case as drawRow would.
            double rh2 = _fsGridData + 5;
            foreach (var row in EvraRen.ProductCatalog.productCatalog.bom)
            {
                double preY = y;
                y = ensureSpace(y, rh2);

                // A changed cursor means a new page was started, so the heading and column header
                // are repeated before the row.
                if (y != preY)
                {
                    y = drawSectionHeading(y, "Bill of Materials");
                    y = drawRow(y, new[] { ZenbeRel.res.Str("Qty"), ZenbeRel.res.Str("Part number"), ZenbeRel.res.Str("Description") }, w, true, false);
                }
                y = drawRow(y, new[] { row.qty, row.partNumber, row.description }, w, false, alt);
                alt = !alt;
            }
            _contentW = oldContentW;
            return y - 6;
        }
        // ---- pipe and fitting components - double header, centered at top -------
        static double insert_PipeAndFittings(double y)
        {
            // No pipes means no page, and the total dictionaries keep whatever they held before.
            if (!table.pipe.hasPipes())
                return y;

            double oldContentW = _contentW;
            y = newLandscapePage();  // pipe and fittings also landscape
            y = drawSectionHeading(y, "System Pipe and Fittings");

            // 30 + 30 + 55 + 50 + 120 = 285 fixed points, with the fitting column taking the rest,
            // so the widths already add up to the content width.
            double[] w = new[] { 30.0, 30.0, 55.0, 50.0, 120.0, _contentW - 285.0 };
            scaleWidths(w);

 
            string[] headers1 = new[] { table.pipe.RP_einStr, table.pipe.RP_ausStr, table.pipe.NennweiteStr, table.pipe.LaengeStr, table.pipe.PipeTypeStr, res.Str("Fitting") };
            string[] headers2 = new[] { "", "", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strInch + "]", "[" + ConvertMetricImperialCAA.convertMetricImperialCAA.strFeet + "]", "", "" };
            y  = drawDoubleHeaderRow(y, headers1, headers2, w);

            // Both dictionaries are rebuilt only here, and the totals sections that run afterwards
            // read them.
            dSystemFittings = new System.Collections.Generic.Dictionary<string, Fitting>();  // reset the pipe and fitting totals, so we don't have duplicates
            dSystemPipes = new System.Collections.Generic.Dictionary<string, double>();
 
            // Starts as a filter on pipe system parts; the multi-zone branch replaces it entirely.
            string strWhere= "where systemPart=" + ((int)(PipeData.eSystemPart.Pipe)).ToString();

            // Multi-zone projects list any pipe touching a network node; otherwise pipe and
            // manifold parts are listed.
            if (table.selneRix.isMultiZone)
            {
                string nodes = table.selneRix.getAllNetworkNodesNodes();

                strWhere = "where RP_aus in (" + nodes + ") or RP_ein in (" + nodes + ")";
            }
            else
            {
                // Adds manifold rows to the single-zone filter.
                strWhere += " or systemPart=" + ((int)(PipeData.eSystemPart.Manifold)).ToString();

            }
            bool alt = false;
                
            foreach (DataRow dataRow in table.pipe.readAll( strWhere).Rows)
            {
                PipeData.getFitting(dataRow,out string diameter, out PipeData.eComponent comp, out string pn);
                // Only rows with a fitting part number are printed or counted.
                if (pn != "")
                {
                    string pipeType=PipeConfiguration.getPipeTypeBOM((long)(double)dataRow["nPressure"], (string)dataRow["Quality"]);
                    string length = ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)dataRow["Laenge"], true, false).ToString();
                    // Manifold rows show no length and the type "Manifold", but their lengths are
                    // still added to the totals under that type.
                    if ((long)dataRow["systemPart"] == (int)(PipeData.eSystemPart.Manifold))
                    {
                        length = "";
                        pipeType = "Manifold";
                    }
                    string nd = PipeData.getPipeDiameter((long)dataRow["Nennweite"]);
                    y = drawRow(y, new[] { ((long)dataRow["RP_ein"]).ToString(), ((long)dataRow["RP_aus"]).ToString(), nd, length, pipeType,diameter }, w, false, alt);
                    alt = !alt;

                    // The total is keyed by pipe type and size joined with a tab, which
                    // insert_PipeTotals splits apart again. For example, two 10-foot pipes of the
                    // same type and size total 20.
                    string key = pipeType + "\t" + nd;
                    if(dSystemPipes.ContainsKey(key))
                    {
                        dSystemPipes[key] += ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)dataRow["Laenge"], true, false); // add to existing pipe totals, so we don't have duplicate entries in the totals section
                    }
                    else
                    {
                        dSystemPipes[key] = ConvertMetricImperialCAA.convertMetricImperialCAA.MtoF((double)dataRow["Laenge"], true, false); // first entry for this pipe type and size
                    }
                    // Fittings are counted by part number; the description stored is the one from
                    // the first row seen.
                    if(dSystemFittings.ContainsKey(pn))
                    {
                        dSystemFittings[pn].count++;
                    }
                    else
                    {
                        dSystemFittings[pn] = new Fitting(pn, diameter);
                    }
                }
            }

            if (table.vikingRevitElements.dt != null && table.vikingRevitElements.dt.Rows.Count > 0)
            {
                y -= 3; 
                y = drawNote(y, ZenbeRel.res.Str("The length of the pipe is from Revit, and depending on the fittings used, may not be the actual cut length."));
                y = drawNote(y, ZenbeRel.res.Str("Zenvizo fittings have a thread takeout, and provide a more accurate length."));
            }
            _contentW = oldContentW;
            return y - 6;
        }

        /// <summary>
        /// Totals entry for one fitting part number, holding its description and how many pipe rows
        /// used it.
        /// </summary>
        public class Fitting
        {
            public string partNumber { get; set; }
            public string description { get; set; }
            public int count { get; set; }

            public Fitting(string partNumber, string description)
            {
                this.partNumber = partNumber;
                this.description = description;
                // Starts at 1 because an entry is created on the first occurrence; later
                // occurrences only increment it.
                count = 1;
            }
        }

        /// <summary>
        /// Public static totals that are reset and filled by insert_PipeAndFittings and read by
        /// insert_FittingTotals.
        /// </summary>
        public static Dictionary<string, Fitting> dSystemFittings = new Dictionary<string, Fitting>();
        /// <summary>
        /// Total length in feet per "pipeType\tsize" key, filled by insert_PipeAndFittings and read
        /// by insert_PipeTotals.
        /// </summary>
        public static Dictionary<string, double> dSystemPipes = new Dictionary<string, double>();

        /// <summary>
        /// Returns a two-character axis label for each of the six direction values.
        /// </summary>
        public static string getDirectionString(long v)
        {
            switch (v)
            {
                case (long)pipeRules.eDirection.POSITIVELY_Y: return "+X";
                case (long)pipeRules.eDirection.NEGATIVELY_Y: return "-X";
                case (long)pipeRules.eDirection.POSITIVELY_X: return "+Y";
                case (long)pipeRules.eDirection.NEGATIVELY_X: return "-Y";
                case (long)pipeRules.eDirection.POSITIVELY_Z: return "+Z";
                case (long)pipeRules.eDirection.NEGATIVELY_Z: return "-Z";
            }
            // Any other value, including an unset direction, gives an empty cell.
            return "";
        }
    }
}
