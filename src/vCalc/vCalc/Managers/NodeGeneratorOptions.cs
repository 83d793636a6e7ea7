/*
 * Holds process-wide node generation settings in static properties that any code can read or
 * change; the two prefixes are copied from configHA when the class is first used.
 */
using System.Windows;
using configNameSpace;

namespace vCalc.Managers;

internal static class NodeGeneratorOptions
{
    // default option values
    public static int StartingSprinklerNodeNumber { get; set; } = 100;
    public static int StartingNodeNumber { get; set; } = 100;
    public static string SprinklerPrefix { get; set; } = configHA.sprinklerPrefix;
    public static string NodePrefix { get; set; } = configHA.nodePrefix;
    public static bool RenameSprinklers { get; set; } = true;

    public static bool UseNodePrefix { get; set; } = true;

    public static bool UseSprinklerNodeNumber { get; set; } = true;
    public static bool ShareNodesBetweenDesignAreas { get; set; } = true;

    // prefix given to any unused nodes
    public static string UnusedNodePrefix { get; set; } = "U";
}
