/*
 * Turns an elevation into display strings: a signed whole part with a fixed-width fraction, and a
 * separate three-decimal text.
 */
using System;
using System.Globalization;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Splits a CoorZ elevation into the displayed value and its ".xx" fraction. Kept apart from
/// the dialog so the negative-elevation rule — "-0.50" must keep its sign, which the two
/// pieces carry only in the displayed value — cannot silently regress.
/// </summary>
public static class CosLabel
{
    /// <summary>The displayed value and the fraction, e.g. <c>1280.45</c> → (Value: 1280, Fraction: 45).</summary>
    public static (string Value, string Fraction) Split(double z, int decimals = 2)
    {
        // Decimals outside 1 to 4 are clamped, so the formatted text always has a fraction part.
        decimals = Math.Max(1, Math.Min(4, decimals));
        // Rounding the magnitude keeps the sign out of the digits; -0.5 gives ("-0", "50").
        double rounded = Math.Round(Math.Abs(z), decimals, MidpointRounding.AwayFromZero);
        string[] parts = rounded.ToString("F" + decimals, CultureInfo.InvariantCulture).Split('.');
        // A value that rounds to zero, such as -0.004 at two decimals, gets no sign and yields
        // ("0", "00").
        string whole = (z < 0 && rounded > 0 ? "-" : "") + parts[0];
        return (whole, parts[1]);
    }

    /// <summary>The full three-decimal elevation, for tooltips and the overwrite warning.</summary>
    public static string Full(double z) => (Math.Round(z, 3, MidpointRounding.AwayFromZero) + 0.0)
                                            .ToString("0.000", CultureInfo.InvariantCulture);
}
