// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Scale3d: scale factors along X, Y and Z.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor) { }
        public Scale3d(double x, double y, double z) { X = x; Y = y; Z = z; }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public override string ToString() => Point3d.Format(X, Y, Z);
    }
}
