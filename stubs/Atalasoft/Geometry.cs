// Stand-in for Atalasoft.PdfDoc.Geometry: a point and a box in PDF page units (points), with the
// origin at the bottom left of the page, y going up.
namespace Atalasoft.PdfDoc.Geometry
{
    public struct PdfPoint
    {
        public PdfPoint(double x, double y) { X = x; Y = y; }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct PdfBounds
    {
        public PdfBounds(double left, double bottom, double width, double height)
        {
            Left = left; Bottom = bottom; Width = width; Height = height;
        }

        public double Left { get; set; }
        public double Bottom { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public double Right => Left + Width;
        public double Top => Bottom + Height;
    }
}
