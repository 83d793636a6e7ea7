/*
 * Geometry helpers on infinite lines. getIntersect returns the point where two unbound lines
 * cross. getShortestVectorLine finds the closest points between two lines and writes them into
 * start and end when they are more than min_standoff apart. Bounds are ignored: each Line or
 * origin-direction pair is treated as extending forever.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using FenmeRia;

namespace RevitUtilsNameSpace
{
    internal class LineUtils
    {
        public static XYZ getIntersect(XYZ origin, XYZ direction, XYZ other_origin, XYZ other_direction)
        {
            List<XYZ> intersections = new List<XYZ>();
            Line centerLine = Line.CreateUnbound(origin, direction);
            Line pointConnectorLine = Line.CreateUnbound(other_origin, other_direction);
            SetComparisonResult lineIntersectResult = CurveIntersectUtil.Intersect(pointConnectorLine, centerLine, out intersections);
            // Only an Overlap result with at least one point counts as a crossing. Any other
            // result gives null, which the caller must handle.
            if (lineIntersectResult == SetComparisonResult.Overlap && intersections.Count > 0)
            {
                return intersections[0];
            }
            return null;
        }

        public static void getShortestVectorLine(Line lc, Line lc2, double min_standoff, ref XYZ start, ref XYZ end)
        {
            double a = lc.Direction.DotProduct(lc.Direction);
            double b = lc.Direction.DotProduct(lc2.Direction);
            double e = lc2.Direction.DotProduct(lc2.Direction);
            // d is zero only for parallel directions. The direction checks below also reject
            // near-parallel lines, and in that case start and end are left as passed in.
            double d = a * e - b * b;

            // Ensuring that the lines are not parallel
            if (d != 0 && !lc.Direction.IsAlmostEqualTo(lc2.Direction) && !lc.Direction.IsAlmostEqualTo(lc2.Direction.Negate()))
            {
                XYZ r = lc.Origin - lc2.Origin;
                double c = lc.Direction.DotProduct(r);
                double f = lc2.Direction.DotProduct(r);

                // Example: lc from (0,0,0) along (1,0,0) and lc2 from (0,0,2) along (0,1,0) give a
                // = e = 1, b = 0, d = 1, r = (0,0,-2) and c = f = 0, so s = t = 0. The closest
                // points are (0,0,0) and (0,0,2), 2 apart, and with min_standoff 1 they become
                // start and end.
                double s = (b * f - c * e) / d;
                double t = (a * f - c * b) / d;

                XYZ closestPointLine = lc.Origin + lc.Direction.Multiply(s);
                XYZ closestPointLine2 = lc2.Origin + lc2.Direction.Multiply(t);

                if (closestPointLine.DistanceTo(closestPointLine2) <= min_standoff) { return; } // If the distance between the closest points is not more than the minimum standoff, leaves start and end unchanged
                start = closestPointLine; // Sets passed in variables from intersection point
                end = closestPointLine2;
            }
        }
    }
}
