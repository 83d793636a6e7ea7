/*
 * Builds filter groups from a set of sprinklers and then drops the sprinklers whose groups are
 * unchecked. DetectMixtures groups by orientation, by K-factor rounded to one decimal and, when
 * EnableDiameterFilter is set, by connector diameter rounded to the nearest eighth inch. A
 * property gets groups only when it has more than one distinct value. The caller toggles IsChecked
 * and passes the same result to ApplyFilter, which repeats the same rounding so sprinkler values
 * match group keys. ApplyFilter filters a copy and leaves the input dictionary unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace vCalc
{
    /// <summary>
    /// Detects sprinkler mixtures and applies filters.
    /// Operates on sprinklerInfo data already in dictionaries.
    /// </summary>
    public static class SprinklerFilterHelper
    {
        /// <summary>
        /// Controls whether diameter filter groups are detected.
        /// </summary>
        public static bool EnableDiameterFilter = false;

        /// <summary>
        /// Analyzes sprinkler data and returns available filter groups for each property.
        /// </summary>
        public static SprinklerMixtureResult DetectMixtures(Dictionary<long, vCalcData.sprinklerInfo> sprinklers)
        {
            var result = new SprinklerMixtureResult();
            var values = sprinklers.Values.ToList();

            // --- Orientation ---
            var orientations = values.GroupBy(s => s.orientation)
                .Where(g => g.Key != vCalcData.SprinklerOrientation.Unknown || 
                            values.All(v => v.orientation == vCalcData.SprinklerOrientation.Unknown))
                .OrderBy(g => g.Key)
                .ToList();

            // Only show orientation filter if there's an actual mixture (2+ known orientations)
            var knownOrientations = values
                .Where(s => s.orientation != vCalcData.SprinklerOrientation.Unknown)
                .Select(s => s.orientation)
                .Distinct()
                .ToList();

            // An Unknown group can only appear in orientations when every sprinkler is Unknown,
            // and then this count is 0. So Unknown never becomes a filter group.
            result.HasOrientationMixture = knownOrientations.Count > 1;

            if (result.HasOrientationMixture)
            {
                foreach (var g in orientations)
                {
                    result.OrientationGroups.Add(new SprinklerFilterGroup
                    {
                        Label = GetOrientationLabel(g.Key),
                        Count = g.Count(),
                        Key = g.Key,
                    });
                }
            }

            // --- K-Factor ---
            var kGroups = values.GroupBy(s => Math.Round(s.kFactor, 1))
                .OrderBy(g => g.Key)
                .ToList();

            // Every sprinkler counts here. For example, K-factors 5.6 and 5.64 both round to 5.6
            // and form one group, while 5.6 and 8.0 form two groups and a mixture.
            result.HasKFactorMixture = kGroups.Count > 1;

            if (result.HasKFactorMixture)
            {
                foreach (var g in kGroups)
                {
                    // Labels read like "K5.6", and Key keeps the rounded double that ApplyFilter
                    // compares against.
                    result.KFactorGroups.Add(new SprinklerFilterGroup
                    {
                        Label = $"K{g.Key:0.0}",
                        Count = g.Count(),
                        Key = g.Key,
                    });
                }
            }

            // --- Diameter (only when enabled) ---
            if (EnableDiameterFilter)
            {
                // Round to nearest 1/8" for grouping
                var sizeGroups = values
                    .Where(s => s.connectorDiameter > 0)
                    .GroupBy(s => RoundToNearestEighthInch(s.connectorDiameter))
                    .OrderBy(g => g.Key)
                    .ToList();

                result.HasDiameterMixture = sizeGroups.Count > 1;

                if (result.HasDiameterMixture)
                {
                    foreach (var g in sizeGroups)
                    {
                        result.DiameterGroups.Add(new SprinklerFilterGroup
                        {
                            Label = FormatDiameterInches(g.Key),
                            Count = g.Count(),
                            Key = g.Key,
                        });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies active filters to a sprinkler collection, returning only matching sprinklers.
        /// </summary>
        public static Dictionary<long, vCalcData.sprinklerInfo> ApplyFilter(
            Dictionary<long, vCalcData.sprinklerInfo> sprinklers,
            SprinklerMixtureResult mixture)
        {
            // The dictionary copy constructor is used so that removals touch only this copy.
            var filtered = new Dictionary<long, vCalcData.sprinklerInfo>(sprinklers);

            // Apply orientation filter
            if (mixture.HasOrientationMixture)
            {
                // Key holds the orientation that DetectMixtures stored, so this cast must match
                // that type.
                var deselected = mixture.OrientationGroups
                    .Where(g => !g.IsChecked)
                    .Select(g => (vCalcData.SprinklerOrientation)g.Key)
                    .ToHashSet();

                if (deselected.Count > 0)
                {
                    // Keys are collected into a list first because removing from a dictionary
                    // while enumerating it throws InvalidOperationException. Sprinklers with
                    // Unknown orientation have no group, so they are never removed here.
                    var toRemove = filtered.Where(kvp => deselected.Contains(kvp.Value.orientation))
                        .Select(kvp => kvp.Key).ToList();
                    foreach (var key in toRemove)
                        filtered.Remove(key);
                }
            }

            // Apply K-factor filter
            if (mixture.HasKFactorMixture)
            {
                var deselected = mixture.KFactorGroups
                    .Where(g => !g.IsChecked)
                    .Select(g => (double)g.Key)
                    .ToHashSet();

                if (deselected.Count > 0)
                {
                    // The rounding must equal the one in DetectMixtures, because the HashSet
                    // matches doubles by exact equality. For example, a kFactor of 5.62 rounds to
                    // 5.6 and is removed when the K5.6 group is unchecked.
                    var toRemove = filtered.Where(kvp => deselected.Contains(Math.Round(kvp.Value.kFactor, 1)))
                        .Select(kvp => kvp.Key).ToList();
                    foreach (var key in toRemove)
                        filtered.Remove(key);
                }
            }

            // Apply diameter filter
            if (mixture.HasDiameterMixture)
            {
                var deselected = mixture.DiameterGroups
                    .Where(g => !g.IsChecked)
                    .Select(g => (double)g.Key)
                    .ToHashSet();

                if (deselected.Count > 0)
                {
                    var toRemove = filtered.Where(kvp => kvp.Value.connectorDiameter > 0 &&
                            deselected.Contains(RoundToNearestEighthInch(kvp.Value.connectorDiameter)))
                        .Select(kvp => kvp.Key).ToList();
                    // The three filters run in turn, so a sprinkler is dropped if any one of its
                    // groups is unchecked.
                    foreach (var key in toRemove)
                        filtered.Remove(key);
                }
            }

            // When no property has a mixture, the copy comes back with every entry.
            return filtered;
        }

        // --- Helpers ---

        private static string GetOrientationLabel(vCalcData.SprinklerOrientation orientation)
        {
            switch (orientation)
            {
                case vCalcData.SprinklerOrientation.Upright: return "Upright";
                case vCalcData.SprinklerOrientation.Pendent: return "Pendent";
                case vCalcData.SprinklerOrientation.Horizontal: return "Horizontal";
                case vCalcData.SprinklerOrientation.SidewallShort: return "Sidewall Short";
                case vCalcData.SprinklerOrientation.SidewallLong: return "Sidewall Long";
                // The default branch covers Unknown and any other value of the enum.
                default: return "Unknown";
            }
        }

        /// <summary>Round hydraulic diameter (feet) to nearest 1/8 inch (returns feet).</summary>
        private static double RoundToNearestEighthInch(double diameterFeet)
        {
            double inches = diameterFeet * 12.0;
            // Example: 0.1 ft is 1.2 in, which is 9.6 eighths; that rounds to 10 eighths, or 1.25
            // in, and the result is 1.25 / 12 ≈ 0.10417 ft.
            return Math.Round(inches * 8.0) / 8.0 / 12.0;
        }

        /// <summary>Format diameter in feet as display string, e.g. 0.125ft → "1-1/2\"".</summary>
        private static string FormatDiameterInches(double diameterFeet)
        {
            double totalInches = diameterFeet * 12.0;
            int whole = (int)Math.Floor(totalInches);
            // Example: 0.10417 ft is 1.25 in, so whole is 1 and the remainder 0.25 is 2 eighths,
            // giving "1-1/4"".
            int eighths = (int)Math.Round((totalInches - whole) * 8.0);

            // Normalize: 8/8 → 1"
            if (eighths == 8)
            {
                // Floating error can leave an input just under a whole inch, such as 1.99999 in,
                // whose remainder rounds to 8 eighths; that carries over to 2".
                whole++;
                eighths = 0;
            }

            string fraction = "";
            if (eighths == 0) fraction = "";
            else if (eighths == 4) fraction = "1/2";
            else if (eighths == 2) fraction = "1/4";
            else if (eighths == 6) fraction = "3/4";
            else if (eighths == 1) fraction = "1/8";
            else if (eighths == 3) fraction = "3/8";
            else if (eighths == 5) fraction = "5/8";
            else if (eighths == 7) fraction = "7/8";

            // Values under one inch show only the fraction, such as "3/4""; a zero diameter shows
            // "0"".
            if (whole == 0 && fraction != "")
                return $"{fraction}\"";
            if (fraction == "")
                return $"{whole}\"";
            return $"{whole}-{fraction}\"";
        }
    }
}
