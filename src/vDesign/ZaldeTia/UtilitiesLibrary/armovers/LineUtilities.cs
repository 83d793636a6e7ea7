using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using WFA = System.Windows.Forms;

namespace ZaldeTia.UtilitiesLibrary.armovers
{
    class LineUtilities
    {
        //Returns the point where two lines intersect.
        public static XYZ getIntersect(XYZ origin, XYZ direction, XYZ other_origin, XYZ other_direction)
        {
            List<XYZ> results = new List<XYZ>();

            Line otherLine = Line.CreateUnbound(origin, direction);

            // Two curves intersect each other at zero, one or more points
            Autodesk.Revit.DB.SetComparisonResult comRst = FenmeRia.CurveIntersectUtil.Intersect(Line.CreateUnbound(other_origin, other_direction), otherLine, out results);

            if (comRst == SetComparisonResult.Overlap && results.Count > 0)
            {
                return results[0];
            }
            return null;
        }

        // Checks if a given XYZ point lies directly on the specified line.
        public static bool IsPointOnLine(XYZ point, XYZ origin, XYZ direction, double length, double tolerance = 1e-6)
        {
            double projection = point.Subtract(origin).DotProduct(direction);

            if (projection < -tolerance || projection > length + tolerance)
                return false;

            XYZ closestPoint = origin.Add(direction.Multiply(projection));
            return point.DistanceTo(closestPoint) <= tolerance;
        }


        //This method finds the closest points between the two lines; if the lines are not parallel and those points are farther apart than min_standoff, they are returned by reference
        public static void getShortestVectorLine(Line lc, Line lc2, double min_standoff, ref XYZ start, ref XYZ end)
        {
            // Squared length of lineA's direction vector
            double a = lc.Direction.DotProduct(lc.Direction);
            // Dot product of direction vectors (cross term)
            double b = lc.Direction.DotProduct(lc2.Direction);
            // Squared length of lineB's direction vector
            double c = lc2.Direction.DotProduct(lc2.Direction);

            double denom = a * c - b * b;

            if (denom != 0 && !lc.Direction.CrossProduct(lc2.Direction).IsZeroLength()) // Not parallel
            {
                XYZ originDiff = lc.Origin - lc2.Origin;

                double d = lc.Direction.DotProduct(originDiff);
                double e = lc2.Direction.DotProduct(originDiff);

                // Compute t and s (parameters for closest points on each line)
                double t = (b * e - d * c) / denom;
                double s = (a * e - d * b) / denom;

                // Closest points on each line
                XYZ pointA = lc.Origin.Add(lc.Direction.Multiply(t));
                XYZ pointB = lc2.Origin.Add(lc2.Direction.Multiply(s));

                // Distance between points
                double dist = pointA.DistanceTo(pointB);

                if (dist <= min_standoff)
                {
                    return;
                }

                start = pointA;
                end = pointB;

            }
        }

    }
}
