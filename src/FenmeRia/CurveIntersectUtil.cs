/*
 * Routes a curve intersection to one of two helpers, chosen by the major version of the loaded
 * Revit API assembly; version 26 and later take the first helper, earlier versions the second.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenmeRia
{
    using System.Runtime.CompilerServices;
    public static class CurveIntersectUtil
    {
        /// <summary>
        /// Wrapper around calling the correct version of curve.intersect method. 
        /// </summary>
        public static SetComparisonResult Intersect(Curve first, Curve second, out List<XYZ> intersectionPoints)
        {
            var version = typeof(Autodesk.Revit.DB.Curve).Assembly.GetName().Version;
            if (version.Major >= 26)
            {
                return Intersect26(first, second, out intersectionPoints);
            }

            return Intersect25(first, second, out intersectionPoints);
        }

        /// <summary>
        /// NoInlining keeps each helper's reference to its version-specific type out of Intersect,
        /// so only the branch actually taken needs that type resolved.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SetComparisonResult Intersect26(Curve first, Curve second, out List<XYZ> intersectionPoints)
        {
            return DalmeTec.CurveIntersect26.Intersect(first, second, out intersectionPoints);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static SetComparisonResult Intersect25(Curve first, Curve second, out List<XYZ> intersectionPoints)
        {
            return RenvoNia.CurveIntersect25.Intersect(first, second, out intersectionPoints);
        }
    }
}
