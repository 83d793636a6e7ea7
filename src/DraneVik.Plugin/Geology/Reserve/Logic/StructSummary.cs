/*
 * Immutable record whose computed properties give manual values precedence over calculated ones.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Geology.Reserve.Logic
{
    public sealed record StructSummary(
        string Name,
        double Total,
        double Coal,
        double Parting,
        int PartingCount,
        int CoalCount,
        double ReserveCalc,
        double? ReserveManual,
        double? AshLayers,
        double AshLength,
        double? AshOverride,
        string Formula,
        double? RoofZ,
        double? FloorZ)
    {
        public IReadOnlyDictionary<string, double> Extra { get; init; }
            = new Dictionary<string, double>();

        /// <summary>
        /// Returns 0 when Total is zero or negative; for example, Coal 2.4 and Total 3.0 give 0.8.
        /// </summary>
        public double Ratio => Total > 0 ? Coal / Total : 0;

        /// <summary>
        /// A set manual reserve wins, even when it is zero.
        /// </summary>
        public double Reserve => ReserveManual ?? ReserveCalc;

        /// <summary>
        /// Null only when neither the override nor the layer ash is set.
        /// </summary>
        public double? Ash => AshOverride ?? AshLayers;
    }
}
