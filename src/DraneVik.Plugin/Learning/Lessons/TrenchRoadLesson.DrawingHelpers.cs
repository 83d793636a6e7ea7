/*
 * Converts (E, N, Z) tuples into a Point3dCollection for building 3D polylines, keeping Z as the
 * elevation.
 */
namespace DraneVik.Plugin.Features.Learning.Lessons;

using Autodesk.AutoCAD.Geometry;

public sealed partial class TrenchRoadLesson
{
    internal static Point3dCollection Pts(IEnumerable<(double E, double N, double Z)> p) => new(p.Select(v => new Point3d(v.E, v.N, v.Z)).ToArray());
}
