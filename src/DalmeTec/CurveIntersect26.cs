/*
 * Runs Revit's detailed intersection of two curves and returns its comparison result, with every
 * overlap point gathered into a new list, disposing the result and overlap objects before
 * returning.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
namespace DalmeTec;
public static class CurveIntersect26
{
    public static SetComparisonResult Intersect(Curve first, Curve second, out List<XYZ> intersectionPoints)
    {
        intersectionPoints = new List<XYZ>();
        using (CurveIntersectResult intersect = first.Intersect(second, CurveIntersectResultOption.Detailed))
        {
            SetComparisonResult result = intersect.Result;
            foreach (CurveOverlapPoint item in intersect.GetOverlaps())
            {
                // Each overlap item is disposed once its Point has been added.
                using (item)
                    intersectionPoints.Add(item.Point);
            }
            return result;
        }
    }
}
