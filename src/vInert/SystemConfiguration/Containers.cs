/*
 * Holds fixed lists of container part numbers, grouped by agent and size, that other code can test
 * a selected container against.
 */
using System.Collections.Generic;
using System.Linq;

namespace SystemConfiguration
{
    public static class Containers
    {
        private static readonly List<long> validMX1230Containers_noLevel_10Inch = new()
        {
            914147, 889109
        };

        private static readonly List<long> validMX1230Containers_noLevel_16Inch = new()
        {
            889111, 889113, 910510, 888499, 926274, 926278, 926280, 888591, 888593, 888595
        };

        /// <summary>
        /// The 10-inch numbers come first, then the 16-inch numbers. Static fields initialize in
        /// textual order, so this line must stay below the two lists it joins, or Concat would
        /// receive null.
        /// </summary>
        private static readonly List<long> validMX1230Containers_noLevel = validMX1230Containers_noLevel_10Inch.Concat(validMX1230Containers_noLevel_16Inch).ToList();

        public static List<long> validMX1230Containers_WithLevel = new()
        {
            914151, 914152, 914153
        };

        /// <summary>
        /// ToList makes a separate copy, so changes to this public list do not reach the private
        /// 10-inch list.
        /// </summary>
        public static List<long> validMX1230Containers_10Inch = validMX1230Containers_noLevel_10Inch.ToList();

        /// <summary>
        /// Includes every no-level and every with-level number, and relies on
        /// validMX1230Containers_WithLevel being declared above it.
        /// </summary>
        public static List<long> validMX1230Containers = validMX1230Containers_noLevel.Concat(validMX1230Containers_WithLevel).ToList();

        public static List<long> validArgonContainers30L = new() { 4006190, 4006192 };

        public static List<long> validNitrogenContainers30L = new() { 4006191, 4006193 };

        public static List<long> validArgonContainers80L = new() { 4001024, 4001030 };

        public static List<long> validNitrogenContainers80L = new() { 4001044, 4001050 };

        public static List<long> validArgonContainers140L = new() { 4001034 };

        public static List<long> validNitrogenContainers140L = new() { 4001054 };
    }
}
