using System.Collections.Generic;

namespace SymbolManager
{
    /// <summary>
    /// How a sprinkler is drawn in the legend: its orientation (from the direction of its
    /// connector) and what it is connected by. The names are the legend's labels, by enum value.
    /// </summary>
    public static class LegendType
    {
        public enum eOrientation { Pendent = 0, Upright = 1, Sidewall = 2, Angle = 3 }

        public enum eConnectionType { Rigid = 0, Flex = 10 }

        public static readonly Dictionary<int, string> dOrientation = new()
        {
            { (int)eOrientation.Pendent, "Pendent" },
            { (int)eOrientation.Upright, "Upright" },
            { (int)eOrientation.Sidewall, "Sidewall" },
            { (int)eOrientation.Angle, "Angle" },
        };

        public static readonly Dictionary<int, string> dConnectionType = new()
        {
            { (int)eConnectionType.Rigid, "Rigid" },
            { (int)eConnectionType.Flex, "Flex" },
        };

        /// <summary>The annotation drawn for a sprinkler that the symbol map does not name, by orientation plus connection.</summary>
        public static readonly Dictionary<int, string> defaultAnnotations = new()
        {
            { (int)eOrientation.Pendent, "Viking NFPA 170 - Pendent" },
            { (int)eOrientation.Upright, "Viking NFPA 170 - Upright" },
            { (int)eOrientation.Sidewall, "Viking NFPA 170 - Sidewall" },
            { (int)eOrientation.Angle, "Viking NFPA 170 - Angle" },
            { (int)eOrientation.Pendent + (int)eConnectionType.Flex, "Viking NFPA 170 - Pendent" },
            { (int)eOrientation.Upright + (int)eConnectionType.Flex, "Viking NFPA 170 - Upright" },
            { (int)eOrientation.Sidewall + (int)eConnectionType.Flex, "Viking NFPA 170 - Sidewall" },
            { (int)eOrientation.Angle + (int)eConnectionType.Flex, "Viking NFPA 170 - Angle" },
        };
    }
}
