// Moved out of LevelContourCommands.cs so that the volume tables of OpenPit/Logic build without the AutoCAD side.
using System.Globalization;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Number formatting for the volume reports.</summary>
public static class VolumeText
{
    /// <summary>Rounded to whole numbers and space-grouped; below 0.5 in size shows as 0.</summary>
    public static string N(double v) => (Math.Abs(v) < 0.5 ? 0.0 : v).ToString("#,##0", Num);
    /// <summary>Up to 2 decimals with trailing zeros trimmed; below 0.005 in size shows as 0.</summary>
    public static string F(double v) => (Math.Abs(v) < 0.005 ? 0.0 : v).ToString("#,##0.##", Num);

    /// <summary>
    /// N and F both use this format: groups of three separated by a space, and a dot for decimals.
    /// For example, 1234567.891 shows as "1 234 568" through N and "1 234 567.89" through F.
    /// </summary>
    public static readonly NumberFormatInfo Num = new() { NumberGroupSeparator = " ", NumberDecimalSeparator = ".", NumberGroupSizes = [3] };
}
