/*
 * Scans existing labels for ones made of the prefix followed only by ASCII digits, matching the
 * prefix case-insensitively, and returns one more than the largest number found.
 */
using System.Globalization;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Pure next-serial computation for prefixed running numbers.
/// </summary>
public static class SerialNumbers
{
    /// <summary>Next free running number = (max existing number with this prefix)+1, else 1.</summary>
    public static int Next(IEnumerable<string> existing, string prefix)
    {
        int max = 0;
        foreach (var s in existing)
        {
            // A label equal to the bare prefix has no number and is skipped.
            if (s is null || s.Length <= prefix.Length) continue;
            if (!s.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;

            var tail = s.Substring(prefix.Length);
            // At most nine digits keeps the value below int.MaxValue, so the parse cannot overflow
            // and max + 1 still fits.
            if (tail.Length == 0 || tail.Length > 9) continue;
            if (!tail.All(c => c >= '0' && c <= '9')) continue; // "abc" tail ignored

            // Leading zeros are ignored: with prefix P, the labels P007, p12 and P3a yield 13.
            int v = int.Parse(tail, CultureInfo.InvariantCulture);
            if (v > max) max = v;
        }
        // When no label matches, max stays 0 and the result is 1.
        return max + 1;
    }
}
