using System.Collections.Generic;
using vCalcData;

namespace vCalc
{
    /// <summary>
    /// Filter group for individual orientation/K-factor/diameter within a component category.
    /// </summary>
    public class SprinklerFilterGroup
    {
        public string Label { get; set; }
        /// <summary>
        /// A new group starts checked, so it is included until the user clears it.
        /// </summary>
        public bool IsChecked { get; set; } = true;
        public int Count { get; set; }
        public object Key { get; set; }
    }

    /// <summary>
    /// Per-category mixture detection results. Each property describes whether a given
    /// component category has more than one orientation/K-factor/diameter value.
    /// </summary>
    public class SprinklerMixtureResult
    {
        public bool HasOrientationMixture { get; set; }
        public bool HasKFactorMixture { get; set; }
        public bool HasDiameterMixture { get; set; }

        public List<SprinklerFilterGroup> OrientationGroups { get; set; } = new List<SprinklerFilterGroup>();
        public List<SprinklerFilterGroup> KFactorGroups { get; set; } = new List<SprinklerFilterGroup>();
        public List<SprinklerFilterGroup> DiameterGroups { get; set; } = new List<SprinklerFilterGroup>();

        /// <summary>
        /// True when at least one of the three categories has more than one value.
        /// </summary>
        public bool HasAnyMixture => HasOrientationMixture || HasKFactorMixture || HasDiameterMixture;
    }
}
