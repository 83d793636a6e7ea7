/*
 * Wraps Revit's Curve.Intersect, returning its comparison result unchanged and copying each
 * result's XYZPoint into a list.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace RenvoNia;

public static class CurveIntersect25
{
    public static SetComparisonResult Intersect( Curve first, Curve second, out List<XYZ> intersectionPoints )
    {
        var results = first.Intersect( second, out var results1 );

        // Assigned before the null check, so callers get an empty list rather than null.
        intersectionPoints = new List<XYZ>();

        if ( results1 is null )
        {
            return results;
        }

        for ( var i = 0; i < results1.Size; i++ )
        {
            intersectionPoints.Add( results1[ i ].XYZPoint );
        }

        return results;
    }
}
