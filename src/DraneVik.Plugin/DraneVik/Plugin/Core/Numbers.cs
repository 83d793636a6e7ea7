using System.Globalization;

namespace DraneVik.Plugin.Core;

/// <summary>Numbers typed by the user, with a decimal point or a decimal comma.</summary>
public static class Numbers
{
    /// <summary>
    /// Reads "12.5", "12,5", "1 234,5" or "1,234.5": blanks are dropped; with both marks the later
    /// one is the decimal mark and the other groups thousands; a lone comma is the decimal mark.
    /// </summary>
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        var t = (text ?? "").Trim().Replace(" ", "").Replace("\u00A0", "").Replace("\u202F", "").Replace('\u2212', '-');
        if (t.Length == 0) return false;
        int dot = t.LastIndexOf('.'), comma = t.LastIndexOf(',');
        if (dot >= 0 && comma >= 0)
            t = dot > comma ? t.Replace(",", "") : t.Replace(".", "").Replace(',', '.');
        else if (comma >= 0)
            t = t.Replace(',', '.');
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
    }
}
