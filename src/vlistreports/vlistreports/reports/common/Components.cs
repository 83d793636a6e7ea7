/*
 * Holds the components table name, the component kinds and display labels for some of those kinds.
 */
using System.Collections.Generic;

namespace vListReports.reports.common
{
    public class Components
    {
        public readonly string TableName = "components";

        public enum eComponentType
        {
            UnKnown,
            Fitting,
            Outlet,
            ATR,
            DrillHole,
            Cap,
            Plug,
            Nipple,
            OutletNoHole,
            DoubleRing,
            Strut,
            AngleIron,
            RodCoupling,
            MechTee,
            /// <summary>
            /// The explicit 20 leaves a gap after MechTee (13), so the values 14 to 19 belong to no
            /// member.
            /// </summary>
            LaborCharge = 20
        }
        /// <summary>
        /// Only nine of the fifteen members have labels; indexing with Strut, AngleIron,
        /// RodCoupling, MechTee, OutletNoHole or DoubleRing throws KeyNotFoundException, so use
        /// TryGetValue for those.
        /// </summary>
        public Dictionary<eComponentType, string> dComponentTypes = new Dictionary<eComponentType, string>()
        {
            { eComponentType.UnKnown, "UnKnown"},
            { eComponentType.Fitting, "Fitting"},
            { eComponentType.Outlet, "Outlet"},
            { eComponentType.ATR, "ATR"},
            { eComponentType.DrillHole, "DrillHole"},
            { eComponentType.Cap, "Cap"},
            { eComponentType.Plug, "Plug"},
            { eComponentType.Nipple, "Nipple"},
            { eComponentType.LaborCharge, "Labor Charge"},
        };
    }
}
