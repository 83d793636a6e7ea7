// Stand-in for Atalasoft.PdfDoc.Generating: a document made of pages that hold shapes, with its
// fonts and images as named resources. Saving draws every page with PDFsharp, so the file written
// is a real PDF.
using System;
using System.Collections.Generic;
using System.IO;
using Atalasoft.PdfDoc.Generating.Annotations;
using Atalasoft.PdfDoc.Generating.Rendering;
using Atalasoft.PdfDoc.Generating.ResourceHandling;
using Atalasoft.PdfDoc.Generating.Shapes;
using Atalasoft.PdfDoc.Geometry;
using PdfSharp.Drawing;

namespace Atalasoft.PdfDoc.Generating
{
    public class PdfGeneratedDocument
    {
        // Atalasoft can keep a description of the shapes in the file; the stand-in never does.
        public bool EmbedGeneratedContent { get; set; } = true;
        public GlobalResources Resources { get; } = new GlobalResources();
        public List<PdfGeneratedPage> Pages { get; } = new List<PdfGeneratedPage>();

        public void Save(Stream stream) => Render(null).Save(stream, false);

        public void Save(string path, EventHandler<RenderProgressEventArgs> progress)
        {
            using var doc = Render(progress);
            doc.Save(path);
        }

        PdfSharp.Pdf.PdfDocument Render(EventHandler<RenderProgressEventArgs> progress)
        {
            SystemFonts.Install();
            var doc = new PdfSharp.Pdf.PdfDocument();
            for (int i = 0; i < Pages.Count; i++)
            {
                Pages[i].Render(doc.AddPage(), Resources);
                progress?.Invoke(this, new RenderProgressEventArgs("Rendering page", i + 1, Pages.Count));
            }
            return doc;
        }
    }

    public class PdfGeneratedPage
    {
        public PdfGeneratedPage(double width, double height)
        {
            MediaBox = new PdfBounds(0, 0, width, height);
        }

        public PdfBounds MediaBox { get; }
        public PdfDrawingList DrawingList { get; } = new PdfDrawingList();
        public List<LinkAnnotation> Annotations { get; } = new List<LinkAnnotation>();

        internal void Render(PdfSharp.Pdf.PdfPage target, GlobalResources resources)
        {
            target.Width = XUnit.FromPoint(MediaBox.Width);
            target.Height = XUnit.FromPoint(MediaBox.Height);
            using (var gfx = XGraphics.FromPdfPage(target))
            {
                var canvas = new Canvas(gfx, resources, MediaBox.Height);
                foreach (var shape in DrawingList)
                    shape.Draw(canvas);
            }
            foreach (var link in Annotations)
            {
                var b = link.Bounds;
                target.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XPoint(b.Left, b.Bottom), new XPoint(b.Right, b.Top)), link.Uri.ToString());
            }
        }
    }

    public class PdfDrawingList : List<PdfShape>
    {
    }

    public static class PdfDefaultPages
    {
        public static PdfGeneratedPage Letter => new PdfGeneratedPage(612, 792);
    }

    public interface IPdfColor
    {
    }

    public static class PdfColorFactory
    {
        public static IPdfColor FromColor(System.Drawing.Color color) => new DrawingColor(color);
    }

    sealed class DrawingColor : IPdfColor
    {
        public DrawingColor(System.Drawing.Color c) { Color = XColor.FromArgb(c.A, c.R, c.G, c.B); }

        public XColor Color { get; }
    }

    /// <summary>
    /// A page being drawn: turns PDF coordinates (origin bottom left) into PDFsharp's (origin top
    /// left) and looks fonts and images up among the document's resources.
    /// </summary>
    sealed class Canvas
    {
        readonly double pageHeight;
        readonly GlobalResources resources;

        internal Canvas(XGraphics graphics, GlobalResources resources, double pageHeight)
        {
            Graphics = graphics;
            this.resources = resources;
            this.pageHeight = pageHeight;
        }

        public XGraphics Graphics { get; }

        public XPoint Point(PdfPoint p) => new XPoint(p.X, pageHeight - p.Y);

        public XRect Rect(PdfBounds b) => new XRect(b.Left, pageHeight - b.Top, b.Width, b.Height);

        public XFont Font(string resourceName, double size) => resources.Fonts.Create(resourceName, size);

        public XImage Image(string resourceName) => resources.Images.Get(resourceName);

        public static XBrush Brush(IPdfColor color) => color is DrawingColor c ? new XSolidBrush(c.Color) : null;

        public static XPen Pen(IPdfColor color, double width) => color is DrawingColor c ? new XPen(c.Color, width) : null;
    }
}

namespace Atalasoft.PdfDoc.Generating.ResourceHandling
{
    public class GlobalResources
    {
        public FontResources Fonts { get; } = new FontResources();
        public ImageResources Images { get; } = new ImageResources();
    }

    public class FontResources
    {
        readonly HashSet<string> names = new HashSet<string>();

        /// <summary>
        /// Adds a font by its name ("Calibri", "Calibri Bold", "Arial Italic") and returns the
        /// resource name that the text shapes name it by.
        /// </summary>
        public string AddFromFontName(string fontName)
        {
            if (string.IsNullOrWhiteSpace(fontName))
                throw new ArgumentException("No font name.", nameof(fontName));
            names.Add(fontName);
            return fontName;
        }

        public bool Contains(string resourceName) => names.Contains(resourceName);

        internal XFont Create(string resourceName, double size)
        {
            string family = resourceName ?? "Arial";
            var style = XFontStyleEx.Regular;
            foreach (var (suffix, flag) in new[] { (" Bold", XFontStyleEx.Bold), (" Italic", XFontStyleEx.Italic) })
            {
                int at = family.IndexOf(suffix, StringComparison.OrdinalIgnoreCase);
                if (at > 0)
                {
                    style |= flag;
                    family = family.Remove(at, suffix.Length);
                }
            }
            return new XFont(family, size, style);
        }
    }

    public class ImageResources
    {
        readonly Dictionary<string, byte[]> images = new Dictionary<string, byte[]>();

        public bool Contains(string name) => images.ContainsKey(name);

        // The image is copied at once: callers dispose it after adding it.
        public void AddImage(string name, System.Drawing.Image image)
        {
            using var png = new MemoryStream();
            image.Save(png, System.Drawing.Imaging.ImageFormat.Png);
            images[name] = png.ToArray();
        }

        internal XImage Get(string name) =>
            images.TryGetValue(name, out var bytes) ? XImage.FromStream(new MemoryStream(bytes)) : null;
    }
}

namespace Atalasoft.PdfDoc.Generating.Rendering
{
    public class RenderProgressEventArgs : EventArgs
    {
        public RenderProgressEventArgs(string message, int progress, int total)
        {
            Message = message; Progress = progress; Total = total;
        }

        public string Message { get; }
        public int Progress { get; }
        public int Total { get; }
    }
}

namespace Atalasoft.PdfDoc.Generating.Annotations
{
    // A link from an area of the page to a web address.
    public class LinkAnnotation
    {
        public LinkAnnotation(PdfBounds bounds, Uri uri) { Bounds = bounds; Uri = uri; }

        public PdfBounds Bounds { get; }
        public Uri Uri { get; }
    }
}
