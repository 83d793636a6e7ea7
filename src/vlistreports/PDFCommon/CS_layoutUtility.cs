/*
 * Builds letter-sized PDF reports with the Atalasoft generator. PdfDocumentLayout owns the single
 * generated document, caches font resource names, fixes the footer timestamp and version text, and
 * numbers pages as footers are drawn. PdfLayoutPage holds margins, colors and spacing for a report
 * page. Its init must receive the document layout before any drawing method runs, because the
 * separators, footer and headers read that layout's page size and fonts. Pages come from
 * CreatePageAndSetAsCurrent and are filled by adding shapes to their drawing lists. The finished
 * document is then written with Save or GetPdfBytes.
 */
using System;
using System.Data;

using System.Drawing;
using System.Drawing.Printing;

using System.Windows;

using Atalasoft.PdfDoc;
using Atalasoft.PdfDoc.Geometry;
using Atalasoft.PdfDoc.Generating;
using Atalasoft.PdfDoc.Generating.Shapes;

using vListReports.reports.common;
using System.IO;


namespace PDFCommon
{
    /// <summary>
    /// Per-document state shared by every page: the generated document, the font resource names,
    /// the footer text and the running page counter.
    /// </summary>
    public class PdfDocumentLayout
    {
        public string FontNormal { get; set; }
        public string FontBold { get; set; }

        public string dateTime { get; set; }
        public string version { get; internal set; }

        double _spacer = 20;

        /// <summary>
        /// Init runs from the constructor after these initializers and replaces both values with
        /// the Letter media box, so callers never see 1800 or 1600.
        /// </summary>
        public double pageFullHeight { get; set; } = 1800;
        public double pageFullWidth { get; set; } = 1600;

        PdfGeneratedDocument doc;
        /// <summary>
        /// Set by CreatePageAndSetAsCurrent to the page most recently appended to the document.
        /// </summary>
        public PdfGeneratedPage _currentPage;
        /// <summary>
        /// Maps a font name such as "Calibri" to the resource name returned when that font was
        /// added, so each font is registered only once.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, string> _fontNameToResourceName = new System.Collections.Generic.Dictionary<string, string>();

        public PdfDocumentLayout()
        {
            Init();
        }

        public PdfGeneratedDocument CurrentDocument
        {
            get { return doc; }
        }

        public double VerticalSpacer
        {
            get { return _spacer; }
            set { _spacer = value; }
        }

        /// <summary>
        /// The document must exist before the fonts are looked up, because GetResourceName adds
        /// them to doc.Resources.
        /// </summary>
        private void Init()
        {
            doc = new PdfGeneratedDocument();
            doc.EmbedGeneratedContent = false;                                      // don't save XML with document - prevents lgialog from opening report

            // Captured once at construction, so every footer in the document shows the same
            // timestamp.
            dateTime = DateTime.Now.ToString();
            version = config_vList.title + " Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString();

            PdfUtils.SetLogo(doc, Company_Info.AddressInfo.GetLogoImageBytes());

            // FontNormal and FontBold hold resource names, not font names; PdfTextLine is given
            // these resource names.
            FontNormal = GetResourceName("Calibri", doc.Resources);
            FontBold = GetResourceName("Calibri Bold", doc.Resources);

            // Letter is 8.5 by 11 inches, which gives 612 by 792 points; every page and margin
            // calculation below starts from these values.
            pageFullHeight = Atalasoft.PdfDoc.Generating.PdfDefaultPages.Letter.MediaBox.Height;
            pageFullWidth = Atalasoft.PdfDoc.Generating.PdfDefaultPages.Letter.MediaBox.Width;
        }

        /// <summary>
        /// Returns the cached name on a repeat call; otherwise it registers the font in the given
        /// resources and caches the result. The cache is keyed only by font name, so a later call
        /// with a different resources object returns the name first registered.
        /// </summary>
        public string GetResourceName(string fontName, Atalasoft.PdfDoc.Generating.ResourceHandling.GlobalResources resources)
        {
            if (_fontNameToResourceName.TryGetValue(fontName, out var resourceName))
            {
                return resourceName;
            }
            resourceName = resources.Fonts.AddFromFontName(fontName);
            _fontNameToResourceName.Add(fontName, resourceName);
            return resourceName;
        }

        /// <summary>
        /// Each page gets the full Letter size and is appended after the existing pages, so pages
        /// appear in the order they are created.
        /// </summary>
        public PdfGeneratedPage CreatePageAndSetAsCurrent()
        {
            var newPage = new PdfGeneratedPage(pageFullWidth, pageFullHeight);
            doc.Pages.Add(newPage);
            _currentPage = newPage;
            return newPage;
        }

        /// <summary>
        /// Serializes the whole document into memory and returns the bytes without touching the
        /// file system.
        /// </summary>
        public byte[] GetPdfBytes()
        {
            var stream = new MemoryStream();
            doc.Save(stream);
            return stream.ToArray();
        }

        public void Save(string path)
        {
            // Does nothing while doc is null; progress during rendering goes to
            // PdfUtils.progressHandler.
            doc?.Save(path, new EventHandler<Atalasoft.PdfDoc.Generating.Rendering.RenderProgressEventArgs>(PdfUtils.progressHandler));
        }

        /// <summary>
        /// Starts at 0, and each pageStr call increments it first, so the first call returns "Page:
        /// 1" with the number padded to four characters. Any call outside the footer advances the
        /// numbering.
        /// </summary>
        int page;
        public string pageStr()
        {
            page++;
            return "Page: " + page.ToString().PadLeft(4);
        }
    }

    /// <summary>
    /// Shared base for report pages: layout metrics, colors, separator shapes, row helpers and the
    /// standard header and footer.
    /// </summary>
    public class PdfLayoutPage
    {
        protected const string _widthPropertyName = "Width";

        protected const string _newLine = "\n";

        protected string _name;

        public double HorizontalSpacer { get; set; }
        public double VerticalSpacer { get; set; }
        public string HeaderFontName { get; set; }
        public string RowDataFontName { get; set; }
        public double FontSize { get; set; }

        public PdfPoint Position { get; set; }
        public PdfBounds Bounds { get; set; }
        public double Height { get; set; }

        protected double _width = 600;

        protected PdfDocumentLayout docLayout;

        public double pageWidth { get; set; }
        public double pageHeight { get; set; }

        public IPdfColor colorRed { get; set; }
        public IPdfColor colorBlack { get; set; }
        public IPdfColor colorWhiteSmoke { get; set; }
        public IPdfColor colorWhite { get; set; }
        public IPdfColor colorGrey { get; set; }
        public IPdfColor colorTransparent { get; set; }
        public IPdfColor colorPurple { get; set; }
        public IPdfColor colorDkGrey { get; set; }

        public double TopMargin { get; set; } = 10;
        public double BottomMargin { get; set; } = 10;
        public double LeftMargin { get; set; } = 10;
        public double RightMargin { get; set; } = 10;

        /// <summary>
        /// Height of one listed row, as the listing pages step down the page.
        /// </summary>
        public double yStepSize { get; set; } = 12;

        /// <summary>
        /// Must run before drawing. With Letter and 10-point margins, pageWidth is 612 - 10 - 10 =
        /// 592 and pageHeight is 792 - 10 = 782; only the top margin is taken off the height.
        /// </summary>
        public void init(PdfDocumentLayout docLayout)
        {
            this.docLayout = docLayout;

            pageWidth = docLayout.pageFullWidth - LeftMargin - RightMargin;
            pageHeight = docLayout.pageFullHeight - TopMargin;

            colorRed = PdfColorFactory.FromColor(Color.DarkRed);
            colorBlack = PdfColorFactory.FromColor(Color.Black);
            colorWhiteSmoke = PdfColorFactory.FromColor(Color.WhiteSmoke);
            colorGrey = PdfColorFactory.FromColor(Color.LightGray);
            colorWhite = PdfColorFactory.FromColor(Color.White);
            colorPurple = PdfColorFactory.FromColor(Color.Purple);
            colorDkGrey = PdfColorFactory.FromColor(Color.DarkGray);
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                _name = value;
            }
        }

        public PdfRectangle separatorFullLine(double y)
        {
            // Spans the entire page width from x = 0 and ignores the margins, unlike
            // separatorLine.
            PdfRectangle lineL = new PdfRectangle(new PdfBounds(0, y, docLayout.pageFullWidth, .5), colorBlack, .5);
            return lineL;
        }

        public PdfRectangle separatorLine(double y)
        {
            // Runs from LeftMargin across pageWidth, which is 10 to 602 with the default margins.
            PdfRectangle line = new PdfRectangle(new PdfBounds(LeftMargin, y, pageWidth, .5), colorBlack, .5);
            return line;
        }
        public PdfRectangle separatorLineSmall(double y)
        {
            // Thinner light-grey rule, used between row groups and around the job block in
            // pageHeader2.
            PdfRectangle line = new PdfRectangle(new PdfBounds(LeftMargin, y, pageWidth, .25), colorGrey, .25);
            return line;
        }

        protected void addAlternateRowBackground(PdfGeneratedPage page, bool useAlternateRow, double x, double y, double width, double height)
        {
            // When the flag is false, nothing is drawn, so callers can pass an alternating flag
            // for every row.
            if (!useAlternateRow)
            {
                return;
            }

            var border = new PdfRectangle(new PdfBounds(x, y, width, height), colorWhiteSmoke);
            page.DrawingList.Add(border);
        }

        protected void addPipeSeparator(PdfGeneratedPage page, bool drawPipeSeparator, double y)
        {
            if (!drawPipeSeparator)
            {
                return;
            }

            page.DrawingList.Add(separatorLineSmall(y));
        }

        /// <summary>
        /// Should we draw a line spacer between consecutive rows
        /// we will do that after the last one and between rows of different groups - gid
        /// </summary>
        protected bool shouldDrawPipeSeparator(DataRowCollection rows, int index, string gidColumn)
        {
            // The last row, or any index past it, always gets a separator.
            if (index >= rows.Count - 1)
            {
                return true;
            }

            // The separator is drawn when the next row starts a new group. For gids A, A, B this
            // gives false, true, true. Each value is parsed as a Guid, so a cell that is not GUID
            // text throws FormatException.
            return new Guid(rows[index + 1][gidColumn].ToString()) != new Guid(rows[index][gidColumn].ToString());
        }

        protected bool shouldDrawPipeSeparator(DataRowCollection rows, int index, string gidColumn, string pieceIdColumn)
        {
            if (index >= rows.Count - 1)
            {
                return true;
            }

            // Also draws a separator when the piece id changes inside the same group; piece ids
            // are compared as text.
            return new Guid(rows[index + 1][gidColumn].ToString()) != new Guid(rows[index][gidColumn].ToString())
                || rows[index + 1][pieceIdColumn].ToString() != rows[index][pieceIdColumn].ToString();
        }

        public double pageFooter(PdfGeneratedPage page)
        {
            // Coordinates rise from the bottom of the page, so the footer rule sits at y = 17 and
            // the footer text at y = 10.
            double x = LeftMargin;
            double y = BottomMargin + 7;
            double yPadding = 10;

            page.DrawingList.Add(separatorLine(y));

            // footer
            y = BottomMargin;

            //Date:
            PdfTextLine dateTime = new PdfTextLine(docLayout.FontNormal, 8, docLayout.dateTime, new PdfPoint(x, y))
            {
                FillColor = PdfColorFactory.FromColor(Color.Black),
                Alignment = PdfTextAlignment.Left,
            };
            page.DrawingList.Add(dateTime);
            // version
            PdfTextLine version = new PdfTextLine(docLayout.FontNormal, 8, docLayout.version, new PdfPoint(pageWidth / 2, y))
            {
                Alignment = PdfTextAlignment.Center,
            };
            page.DrawingList.Add(version);
            // page
            PdfTextLine page1 = new PdfTextLine(docLayout.FontNormal, 8, docLayout.pageStr(), new PdfPoint(pageWidth, y))
            {
                Alignment = PdfTextAlignment.Right,
            };
            page.DrawingList.Add(page1);

            // Always returns 10, regardless of what was drawn.
            return yPadding;
        }

        /// <summary>
        /// The title baseline is at 792 - 23 = 769 and the project name at 746, both centered. The
        /// method returns 46 as the height used from the top of the page.
        /// </summary>
        public double pageHeader(PdfGeneratedPage page, string pageTitle)
        {
            double separatorBottomPadding = 23;

            double y = docLayout.pageFullHeight;
            y -= separatorBottomPadding;

            // header title
            PdfTextLine title = new PdfTextLine(docLayout.FontBold, 16, pageTitle, new PdfPoint(pageWidth / 2, y))
            {
                FillColor = colorBlack,
                Alignment = PdfTextAlignment.Center,
            };
            page.DrawingList.Add(title);

            y -= separatorBottomPadding;

            // project name
            PdfTextLine projectName = new PdfTextLine(docLayout.FontBold, 16, table.project.ProjectName, new PdfPoint(pageWidth / 2, y))
            {
                Alignment = PdfTextAlignment.Center,
            };
            page.DrawingList.Add(projectName);

            return separatorBottomPadding * 2;
        }

        /// <summary>
        /// Draws a four-line job block between two thin rules and returns the height it takes, down
        /// to the lower rule.
        /// </summary>
        public double pageHeader2(PdfGeneratedPage page, string reportTitle)
        {
            // Trace on Letter: upper rule at 780, then text rows at 769, 757, 745 and 733, then
            // the lower rule at 729. The method returns 792 - 729 = 63. Left-hand text starts at a
            // fixed x = 20, not at LeftMargin.
            double separatorBottomPadding = 12;

            double y = docLayout.pageFullHeight;
            y -= separatorBottomPadding;

            page.DrawingList.Add(separatorLineSmall(y));
            y -= 11;

            // job number
            PdfTextLine number = new PdfTextLine(docLayout.FontNormal, 10, "Job Number: " + table.project.PONumber, new PdfPoint(20, y))
            {
                FillColor = colorBlack,
                Alignment = PdfTextAlignment.Left,
            };
            page.DrawingList.Add(number);

            // date
            PdfTextLine date = new PdfTextLine(docLayout.FontNormal, 10, "Date: " + DateTime.Now.ToString("d"), new PdfPoint(pageWidth, y))
            {
                FillColor = colorBlack,
                Alignment = PdfTextAlignment.Right,
            };
            page.DrawingList.Add(date);

            y -= separatorBottomPadding;

            // job name
            PdfTextLine name = new PdfTextLine(docLayout.FontNormal, 10, "Job Name: " + table.project.ProjectName, new PdfPoint(20, y))
            {
                Alignment = PdfTextAlignment.Left,
            };
            page.DrawingList.Add(name);

            // listed by
            PdfTextLine listedBy = new PdfTextLine(docLayout.FontNormal, 10, "By: " + table.project.ListedBy, new PdfPoint(pageWidth, y))
            {
                FillColor = colorBlack,
                Alignment = PdfTextAlignment.Right,
            };
            page.DrawingList.Add(listedBy);

            y -= separatorBottomPadding;

            // location
            PdfTextLine location = new PdfTextLine(docLayout.FontNormal, 10, "Location: " + table.project.SpecificLocation, new PdfPoint(20, y))
            {
                Alignment = PdfTextAlignment.Left,
            };
            page.DrawingList.Add(location);

            y -= separatorBottomPadding;
            // notes
            PdfTextLine notes = new PdfTextLine(docLayout.FontNormal, 10, "Special Instructions: " + table.project.PageNotes, new PdfPoint(20, y))
            {
                Alignment = PdfTextAlignment.Left,
            };
            page.DrawingList.Add(notes);

            y -= 4;
            page.DrawingList.Add(separatorLineSmall(y));

            // Height measured from the top of the page down to the lower rule, so callers can
            // start content below it.
            return docLayout.pageFullHeight - y;
        }
    }
}
