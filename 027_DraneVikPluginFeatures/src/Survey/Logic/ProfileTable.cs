using System;
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Long profiles entered as a table of stakes.</summary>
public static class ProfileTable
{
    /// <summary>
    /// A grade (rise over horizontal run) from a slope cell: "450‰" or "4.5%", or an angle in degrees
    /// ("25", "25.30.00", "25°30'"); the sign is kept.
    /// </summary>
    public static bool TryGrade(string? text, out double grade)
    {
        grade = 0;
        var t = (text ?? "").Trim().Replace(',', '.');
        if (t.EndsWith("‰", StringComparison.Ordinal) || t.EndsWith("%", StringComparison.Ordinal))
        {
            bool mille = t.EndsWith("‰", StringComparison.Ordinal);
            if (!double.TryParse(t.Substring(0, t.Length - 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                || !DoubleCompat.IsFinite(v)) return false;
            grade = v / (mille ? 1000.0 : 100.0);
            return true;
        }
        if (!Angle.TryParse(t, out var deg) || Math.Abs(deg) >= 90) return false;
        grade = Math.Tan(Angle.ToRad(deg));
        return true;
    }
}
