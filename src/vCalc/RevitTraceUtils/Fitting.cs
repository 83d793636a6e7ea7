/*
 * Wraps a Revit element that is part of a system and works out its display names when it is
 * constructed. A family instance takes its family and type names from its symbol. A flex pipe
 * instead gets its type family name, a type name that has the formatted diameter appended, and the
 * length of its location curve. Any other element leaves both names null, and flex_length stays 0
 * unless the element is a flex pipe.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Plumbing;
using BelsaVia;
using static BelsaVia.Fittings;
using FenmeRia;

namespace RevitTraceUtils {
    public class Fitting {

        public string family_name;
        public string type_name;
        public double flex_length;
        public Element element;
        public SystemComponent type;

        public Fitting(Element element, SystemComponent type) {
            this.element = element;
            this.type    = type;
            setName();
        }

        /// <summary>
        /// The family-instance check runs first, so an element that passes it is named from its
        /// symbol even when type is FlexPipe.
        /// </summary>
        private void setName() {
            if (ElementTypeUtils.isFamilyInstance(element)) {
                FamilyInstance fitting = (FamilyInstance)element;
                family_name = fitting.Symbol.FamilyName;
                type_name   = fitting.Symbol.Name;
            } else if (type == SystemComponent.FlexPipe) {
                FlexPipe fitting = (FlexPipe)element;
                family_name      = fitting.FlexPipeType.FamilyName;
                // Revit reports lengths in feet, so the diameter is multiplied by 12 to get
                // inches. A diameter of 0.0625 ft becomes 0.75 in, and the name ends in " - .75\""
                // in imperial mode.
                type_name        = fitting.Name + " - " + formatFlexDiameter(fitting.Diameter * 12.0);
                flex_length      = ((LocationCurve)fitting.Location).Curve.Length;
            }
        }

        /// <summary>
        /// Formats an inch value as millimetres or as inches, depending on the global metric flag,
        /// with at most two decimals and invariant culture.
        /// </summary>
        private static string formatFlexDiameter(double diameterInches) {
            if (ConvertMetricImperial.isMetric) {
                double mm = ConvertMetricImperial.InchtoMm(diameterInches, false);

                return mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + " mm";
            }

            string formatted = Math.Round(diameterInches, 2)
                .ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

            // A leading zero is dropped, so 0.75 prints as .75 while 1.5 stays 1.5.
            if (formatted.StartsWith("0", StringComparison.Ordinal))
                formatted = formatted.Substring(1);

            return formatted + "\"";
        }
    }
}
