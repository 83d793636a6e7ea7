/*
 * Builds a map from pipe size value to display label for the active unit system. Only sizes inside
 * the given metric or inch range are kept.
 */
using System.Collections.Generic;
using BelsaVia;

namespace utilsNameSpace
{
    internal static class pipeSizes
    {

        
        public static Dictionary<double, string> create(double min = 0.5, double max = 6, long minMetric = 15, long maxMetric = 150)
        {
            var result = new Dictionary<double, string>();
            if (convertMetricImperial.isMetric)
            {
                foreach (KeyValuePair<int, double> pair in convertMetricImperial.dPipeSizesMetric)
                {
                    var key = (double)pair.Key;
                    // Metric sizes are filtered by their integer key, for example 15 to 150 by
                    // default.
                    if (key >= minMetric && key <= maxMetric)
                    {
                        // Keyed by the table's double value and labelled with the integer size;
                        // Add throws if two sizes share a value.
                        result.Add(pair.Value, pair.Key.ToString() + " " + convertMetricImperial.strInch);
                    }
                }
            }
            else
            {
                foreach (KeyValuePair<double, string> pair in convertMetricImperial.dPipeSizesInch)
                {
                    if ((pair.Key) >= min && (pair.Key) <= max)
                    {
                        // Inch sizes are divided by 12 to key by feet, so a size of 2 becomes
                        // about 0.1667.
                        result.Add(pair.Key / 12.0, pair.Value + " " + convertMetricImperial.strInch);
                    }
                }
            }

            return result;
        }


    }
}
