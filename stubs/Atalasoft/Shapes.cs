// Stand-in for Atalasoft.PdfDoc.Generating.Shapes: the shapes a page's drawing list holds (text
// lines, wrapped text boxes, rectangles, paths, images), each drawn with PDFsharp when the document
// is saved.
using System.Collections.Generic;
using Atalasoft.PdfDoc.Geometry;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;

namespace Atalasoft.PdfDoc.Generating.Shapes
{
    public abstract class PdfShape
    {
        internal abstract void Draw(Canvas canvas);
    }

    public enum PdfTextAlignment
    {
        Left,
        Center,
        Right,
    }

    /// <summary>One line of text whose baseline starts at, centres on or ends at Location.</summary>
    public class PdfTextLine : PdfShape
    {
        public PdfTextLine(string fontName, double fontSize, string text, PdfPoint location)
        {
            FontName = fontName; FontSize = fontSize; Text = text; Location = location;
        }

        // Text is filled; the outline colour and width are kept but not drawn.
        public PdfTextLine(string fontName, double fontSize, string text, PdfPoint location, IPdfColor fillColor, IPdfColor strokeColor, double strokeWidth = 0)
            : this(fontName, fontSize, text, location)
        {
            FillColor = fillColor; StrokeColor = strokeColor; StrokeWidth = strokeWidth;
        }

        public string FontName { get; set; }
        public double FontSize { get; set; }
        public string Text { get; set; }
        public PdfPoint Location { get; set; }
        public IPdfColor FillColor { get; set; }
        public IPdfColor StrokeColor { get; set; }
        public double StrokeWidth { get; set; }
        public PdfTextAlignment Alignment { get; set; }

        internal override void Draw(Canvas canvas)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            var font = canvas.Font(FontName, FontSize);
            var p = canvas.Point(Location);
            double width = canvas.Graphics.MeasureString(Text, font).Width;
            double x = Alignment == PdfTextAlignment.Center ? p.X - width / 2 : Alignment == PdfTextAlignment.Right ? p.X - width : p.X;
            var brush = Canvas.Brush(FillColor ?? StrokeColor) ?? XBrushes.Black;
            canvas.Graphics.DrawString(Text, font, brush, x, p.Y, XStringFormats.BaseLineLeft);
        }
    }

    /// <summary>Text wrapped into a box, from its top left corner.</summary>
    public class PdfTextBox : PdfShape
    {
        public PdfTextBox(PdfBounds bounds, string fontName, double fontSize, string text)
        {
            Bounds = bounds; FontName = fontName; FontSize = fontSize; Text = text;
        }

        public PdfBounds Bounds { get; set; }
        public string FontName { get; set; }
        public double FontSize { get; set; }
        public string Text { get; set; }
        public IPdfColor FillColor { get; set; }

        internal override void Draw(Canvas canvas)
        {
            if (string.IsNullOrEmpty(Text))
                return;
            new XTextFormatter(canvas.Graphics).DrawString(Text, canvas.Font(FontName, FontSize),
                Canvas.Brush(FillColor) ?? XBrushes.Black, canvas.Rect(Bounds), XStringFormats.TopLeft);
        }
    }

    /// <summary>A rectangle, filled, outlined or both.</summary>
    public class PdfRectangle : PdfShape
    {
        public PdfRectangle(PdfBounds bounds, IPdfColor fillColor)
        {
            Bounds = bounds; FillColor = fillColor;
        }

        public PdfRectangle(PdfBounds bounds, IPdfColor strokeColor, double strokeWidth)
        {
            Bounds = bounds; StrokeColor = strokeColor; StrokeWidth = strokeWidth;
        }

        public PdfRectangle(PdfBounds bounds, IPdfColor strokeColor, double strokeWidth, IPdfColor fillColor)
            : this(bounds, strokeColor, strokeWidth)
        {
            FillColor = fillColor;
        }

        public PdfBounds Bounds { get; set; }
        public IPdfColor FillColor { get; set; }
        public IPdfColor StrokeColor { get; set; }
        public double StrokeWidth { get; set; }

        internal override void Draw(Canvas canvas)
        {
            var pen = Canvas.Pen(StrokeColor, StrokeWidth);
            var brush = Canvas.Brush(FillColor);
            if (pen != null || brush != null)
                canvas.Graphics.DrawRectangle(pen, brush, canvas.Rect(Bounds));
        }
    }

    /// <summary>Lines and Bézier curves from point to point, stroked and optionally filled.</summary>
    public class PdfPath : PdfShape
    {
        readonly List<(char op, PdfPoint[] points)> segments = new List<(char, PdfPoint[])>();

        public PdfPath(IPdfColor strokeColor, double strokeWidth)
        {
            StrokeColor = strokeColor; StrokeWidth = strokeWidth;
        }

        public PdfPath(IPdfColor strokeColor, double strokeWidth, IPdfColor fillColor) : this(strokeColor, strokeWidth)
        {
            FillColor = fillColor;
        }

        public IPdfColor StrokeColor { get; set; }
        public double StrokeWidth { get; set; }
        public IPdfColor FillColor { get; set; }

        public void MoveTo(PdfPoint p) => segments.Add(('M', new[] { p }));
        public void MoveTo(double x, double y) => MoveTo(new PdfPoint(x, y));
        public void LineTo(PdfPoint p) => segments.Add(('L', new[] { p }));
        public void LineTo(double x, double y) => LineTo(new PdfPoint(x, y));

        public void CurveTo(double x1, double y1, double x2, double y2, double x3, double y3) =>
            segments.Add(('C', new[] { new PdfPoint(x1, y1), new PdfPoint(x2, y2), new PdfPoint(x3, y3) }));

        public void Close() => segments.Add(('Z', new PdfPoint[0]));

        internal override void Draw(Canvas canvas)
        {
            var path = new XGraphicsPath();
            var current = new XPoint();
            foreach (var (op, points) in segments)
            {
                switch (op)
                {
                    case 'M':
                        path.StartFigure();
                        current = canvas.Point(points[0]);
                        break;
                    case 'L':
                        var to = canvas.Point(points[0]);
                        path.AddLine(current, to);
                        current = to;
                        break;
                    case 'C':
                        var end = canvas.Point(points[2]);
                        path.AddBezier(current, canvas.Point(points[0]), canvas.Point(points[1]), end);
                        current = end;
                        break;
                    default:
                        path.CloseFigure();
                        break;
                }
            }
            var pen = Canvas.Pen(StrokeColor, StrokeWidth);
            var brush = Canvas.Brush(FillColor);
            if (pen != null || brush != null)
                canvas.Graphics.DrawPath(pen, brush, path);
        }
    }

    /// <summary>An image of the document's resources, stretched over a box.</summary>
    public class PdfImageShape : PdfShape
    {
        public PdfImageShape(string resourceName, PdfBounds bounds)
        {
            ResourceName = resourceName; Bounds = bounds;
        }

        public string ResourceName { get; set; }
        public PdfBounds Bounds { get; set; }

        // An image that was never added (its file could not be read) is left out.
        internal override void Draw(Canvas canvas)
        {
            var image = canvas.Image(ResourceName);
            if (image != null)
                canvas.Graphics.DrawImage(image, canvas.Rect(Bounds));
        }
    }
}
