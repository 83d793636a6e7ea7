using System;

namespace DraneVik.Plugin;

/// <summary>x.Clamp(min, max) on numbers, as the add-in's code calls it (the Polyfill package served
/// here only offers the static Math.Clamp form).</summary>
internal static class ClampExtensions
{
    public static double Clamp(this double value, double min, double max) => Math.Max(min, Math.Min(max, value));

    public static int Clamp(this int value, int min, int max) => Math.Max(min, Math.Min(max, value));
}
