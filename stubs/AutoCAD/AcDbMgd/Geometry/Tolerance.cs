// Stand-in for AutoCAD's Autodesk.AutoCAD.Geometry.Tolerance: how close two points or vectors must be
// to count as equal.
namespace Autodesk.AutoCAD.Geometry
{
    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }
        public double EqualPoint { get; }

        public static Tolerance Global { get; set; } = new Tolerance(1e-12, 1e-10);
    }
}
