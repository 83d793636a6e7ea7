using System.Globalization;

namespace DraneVik.Plugin.Features.Geology.Logic;

/// <summary>Borehole text files.</summary>
public static class BoreholeFile
{
    /// <summary>A depth or coordinate as written in the files and messages: up to three decimals, invariant.</summary>
    public static string Fmt(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
