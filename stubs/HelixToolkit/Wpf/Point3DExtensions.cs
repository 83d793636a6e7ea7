// Stand-in for HelixToolkit.Wpf: the point helpers that vCalc's 3D drawing calls.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    public static class Point3DExtensions
    {
        public static double DistanceTo(this Point3D point, Point3D other) => (other - point).Length;

        /// <summary>The point with each coordinate multiplied by d.</summary>
        public static Point3D Multiply(this Point3D point, double d) => new Point3D(point.X * d, point.Y * d, point.Z * d);
    }
}
