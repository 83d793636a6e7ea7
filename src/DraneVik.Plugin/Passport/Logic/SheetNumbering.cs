/*
 * Finds the next frame number in a sheet set from the numbers already used there.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

using System.Globalization;

public static class SheetNumbering
{
    /// <summary>Số khung tiếp theo trong bộ setCode: lớn nhất + 1, giữ số chữ số đệm 0.</summary>
    /// <param name="frames">cặp (bộ, số hiệu) đã có.</param>
    public static string Next(IEnumerable<(string SheetSet, string Number)> frames, string setCode)
    {
        int max = 0, pad = 1;
        foreach (var (set, number) in frames)
        {
            if (!string.Equals(set.Trim(), setCode.Trim(), StringComparison.OrdinalIgnoreCase)) continue;
            var n = number.Trim();
            // NumberStyles.None rejects signs and separators, so entries such as "A3" or "-2" are
            // skipped. Example: "007" and "12" give max 12 and pad 3, so the result is "013"; if
            // nothing matches, the result is "1".
            if (!int.TryParse(n, NumberStyles.None, CultureInfo.InvariantCulture, out int v)) continue;
            if (v > max) max = v;
            if (n.Length > pad) pad = n.Length;
        }
        return (max + 1).ToString(new string('0', pad), CultureInfo.InvariantCulture);
    }
}
