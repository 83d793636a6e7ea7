using Autodesk.Revit.DB;

namespace FenmeRia
{
    public static class LocationUtils
    {
        /// <summary>
        /// Where an element stands: the insertion point of a point-placed element, the middle of a
        /// curve-placed one (pipes), or null when it has no location.
        /// </summary>
        public static XYZ getElementOrigin(Element e)
        {
            if (e.Location is LocationPoint lp)
            {
                return lp.Point;
            }
            if (e.Location is LocationCurve lc)
            {
                return lc.Curve.Evaluate(0.5, true);
            }
            return null;
        }
    }
}
