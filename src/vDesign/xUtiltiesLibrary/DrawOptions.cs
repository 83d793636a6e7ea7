/*
 * Holds the settings for one placement layout: a layout type, a coverage mode, and two sets of
 * sizes (maximum-area and fixed coverage), each set with its own family symbol. Sizes are stored
 * as raw numbers. The unsuffixed properties pass them through convertMetricImperial helpers on
 * every read. Deriving from MarshalByRefObject lets code in another application domain use an
 * instance through a proxy.
 */
using System;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace xUtiltiesLibrary
{
    public class DrawOptions : MarshalByRefObject
    {
        public enum eLayoutType
        {
            Rectangle,
            Corner,
            Angle,
            AllRooms,
            AllSpaces,
            PickedRooms,
            PickedSpaces,
            PickedRoomsLinked,
            PickedSpacesLinked,
            // The layout window's rectangle, as the draw manager calls it.
            Box = Rectangle
        }

        /// <summary>The values of coverageType.</summary>
        public static class eType
        {
            public const int MaxAreaCoverage = 1;
            public const int FixedCoverage = -1;
        }

        /// <summary>
        /// Area goes through the squared-unit helper M2toF2, while spacing and heights use the
        /// linear MtoF. Nothing is cached, so a change to a raw value shows on the next read.
        /// </summary>
        public double max_aoc
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.M2toF2(this.max_aoc_raw);
            }
        }

        public double max_aoc_spacing
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.MtoF(this.max_aoc_spacing_raw, true);
            }
        }

        public double max_aoc_height
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.MtoF(this.max_aoc_height_raw, true);
            }
        }

        public FamilySymbol max_aoc_spk { get; set; }
        public FamilySymbol fixed_coverage_spk { get; set; }

        public double fixed_coverage_length
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.MtoF(this.fixed_coverage_length_raw, true);
            }
        }

        public double fixed_coverage_width
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.MtoF(this.fixed_coverage_width_raw, true);
            }
        }

        public double fixed_coverage_height
        {
            get
            {
                return utilsNameSpace.convertMetricImperial.MtoF(this.fixed_coverage_height_raw, true);
            }
        }

        public bool keepPlacing { get; set; }

        public bool showPreview { get; set; }

        public eLayoutType layoutType { get; set; }

        public int coverageType { get; set; }

        /// <summary>
        /// These are the stored settings; set these, since the converted properties above are
        /// read-only.
        /// </summary>
        public double max_aoc_raw { get; set; }
        public double max_aoc_spacing_raw { get; set; }
        public double max_aoc_height_raw { get; set; }
        public double fixed_coverage_length_raw { get; set; }
        public double fixed_coverage_width_raw { get; set; }
        public double fixed_coverage_height_raw { get; set; }

        public DrawOptions()
        {
            // Each default is chosen by isMetric at construction: for example, 9.29 when metric
            // and 100 otherwise, roughly the same area (9.29 m² ≈ 100 ft²).
            this.max_aoc_raw = utilsNameSpace.convertMetricImperial.isMetric ? 9.29 : 100;
            this.max_aoc_spacing_raw = utilsNameSpace.convertMetricImperial.isMetric ? 4.57 : 15;
            this.max_aoc_height_raw = utilsNameSpace.convertMetricImperial.isMetric ? 2.74 : 9;

            // No symbol is chosen by default, so both stay null until a caller assigns one.
            this.max_aoc_spk = null;
            this.fixed_coverage_spk = null;

            // Fixed coverage starts as a square, 4.26 by 4.26 when metric or 14 by 14 otherwise.
            this.fixed_coverage_length_raw = utilsNameSpace.convertMetricImperial.isMetric ? 4.26 : 14;
            this.fixed_coverage_width_raw = utilsNameSpace.convertMetricImperial.isMetric ? 4.26 : 14;
            this.fixed_coverage_height_raw = utilsNameSpace.convertMetricImperial.isMetric ? 2.75 : 9;

            keepPlacing = true;
            showPreview = true;
            // The literal 1 equals eType.MaxAreaCoverage, so new options start in maximum-area
            // mode.
            coverageType = 1;
        }
    }
}
