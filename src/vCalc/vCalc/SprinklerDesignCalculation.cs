using System.Collections.Generic;

namespace vCalc
{
    /// <summary>
    /// Filter option entry for a single group in the mixture filter.
    /// Controls whether sprinklers with this group's value are included in the calculation.
    /// </summary>
    public class SprinklerFilterGroup
    {
        public string Label { get; set; }
        public int Count { get; set; }
        /// <summary>
        /// Holds the group's value as an object, so comparisons depend on the boxed type used when
        /// the group was built.
        /// </summary>
        public object Key { get; set; }
        /// <summary>
        /// Defaults to included, so a new group is used in the calculation until it is unchecked.
        /// </summary>
        public bool IsChecked { get; set; } = true;
    }

    /// <summary>
    /// Result of the mixture detection step for a sprinkler system.
    /// </summary>
    public class SprinklerMixtureResult
    {
        public bool HasOrientationMixture { get; set; }
        public bool HasKFactorMixture { get; set; }
        public bool HasDiameterMixture { get; set; }

        /// <summary>
        /// True when at least one of the three properties has more than one group type; each flag
        /// is set by the detection step.
        /// </summary>
        public bool HasAnyMixture =>
            HasOrientationMixture || HasKFactorMixture || HasDiameterMixture;

        public List<SprinklerFilterGroup> OrientationGroups { get; set; } =
            new List<SprinklerFilterGroup>();
        public List<SprinklerFilterGroup> KFactorGroups { get; set; } =
            new List<SprinklerFilterGroup>();
        public List<SprinklerFilterGroup> DiameterGroups { get; set; } =
            new List<SprinklerFilterGroup>();
    }
}
