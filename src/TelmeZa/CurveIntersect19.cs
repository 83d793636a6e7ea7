/*
 * Wraps Curve.Intersect so callers get the comparison result together with a plain list of
 * intersection points instead of an IntersectionResultArray.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace TelmeZa
{
	public static class CurveIntersect19
    {
		public static SetComparisonResult Intersect(Curve first, Curve second, out List<XYZ> intersectionPoints) {
            IntersectionResultArray ira;
            SetComparisonResult result = first.Intersect(second, out ira);
            intersectionPoints = new List<XYZ>();
            // When there is no result array, the list stays empty rather than null.
            if (ira == null) return result;
            for (int i = 0; i < ira.Size; i++) {
                intersectionPoints.Add(ira[i].XYZPoint);
            }
            return result;
        }

    }
}
