using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Work with angles exported in packed form right after import, so
/// nobody ever has to read the raw column.
/// </summary>
/// <remarks>
/// Only plain decimal cells are converted. Any other text is passed through
/// untouched.
/// </remarks>
public static class PackedAngles
{
    /// <summary>
    /// An optional sign, integer digits, a dot or comma, then captured fraction digits; the length
    /// of group 1 is the decimal count. Integers such as "45" and text with degree marks do not
    /// match.
    /// </summary>
    static readonly Regex Plain = new(@"^\s*[+-]?\d+[.,](\d+)\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Fewest plain decimal angle cells a column needs before it is treated as a
    /// packed angle column.
    /// </summary>
    public const int MinCells = 3;

    /// <summary>
    /// Decimal places in a plain decimal cell, or -1 when
    /// <paramref name="cell"/> is not one (a text angle, a blank).
    /// </summary>
    public static int PlainDecimals(string? cell)
    {
        if (cell == null) return -1;
        var m = Plain.Match(cell);
        return m.Success ? m.Groups[1].Value.Length : -1;
    }

    static bool Num(string s, out double v) => Numbers.TryParse(s, out v);

    /// <summary>
    /// True when a column is genuinely a packed angle column.
    /// </summary>
    /// <remarks>
    /// A plain decimal cell with fewer than four decimals, or one that does not
    /// read as a packed angle, rules the whole column out.
    /// </remarks>
    public static bool IsPackedColumn(IEnumerable<string?> cells)
    {
        int hit = 0;
        foreach (var c in cells)
            if (!string.IsNullOrWhiteSpace(c))
            {
                int places = PlainDecimals(c);
                if (places >= 0)
                {
                    // A single short decimal such as 12.5 vetoes the whole column. Blanks and
                    // non-matching text are skipped and neither count nor veto.
                    if (places < 4) return false;
                    if (!Num(c, out double v) || !FieldBookReader.TryPackedDms(v, out _)) return false;
                    hit++;
                }
            }
        // A column with only blanks and text has zero hits and returns false.
        return hit >= MinCells;
    }

    /// <summary>Rewrite one cell to dotted angle text. Unreadable cells return unchanged.</summary>
    public static string ToDotted(string cell)
    {
        int places = PlainDecimals(cell);
        if (places < 4 || !Num(cell, out double v) || !FieldBookReader.TryPackedDms(v, out double a))
            return cell;
        // Decimals beyond four become fraction digits on the output, capped at two: 12.345678 has
        // six places and gives 2, while 12.3456 gives 0.
        return Angle.ToDotted(a, Math.Min(places - 4, 2));
    }

    /// <summary>
    /// Convert every packed angle column in a table in place and return the column
    /// indices that were converted.
    /// </summary>
    public static List<int> ConvertColumns(IList<string[]> rows, params int[] angleCols)
    {
        var done = new List<int>();
        foreach (int idx in angleCols)
        {
            // Negative indices count from each row's end, so -1 is the last cell even when rows
            // differ in length.
            int Col(string[] r) => idx < 0 ? r.Length + idx : idx;
            // A position outside a row reads as null, which IsPackedColumn skips; ToList runs the
            // query once.
            var cells = rows.Select(r => { int c = Col(r); return c < 0 || c >= r.Length ? null : r[c]; });
            if (!IsPackedColumn(cells.ToList()))
                continue;
            foreach (var r in rows)
            {
                int c = Col(r);
                // Cells with fewer than four places, including blanks and text, keep their value.
                if (c >= 0 && c < r.Length && PlainDecimals(r[c]) >= 4)
                    r[c] = ToDotted(r[c]);
            }
            // The index is recorded as passed in, so a negative index comes back negative.
            done.Add(idx);
        }
        return done;
    }

    /// <summary>True for a single cell that is almost certainly a packed angle.</summary>
    public static bool LooksPackedSingle(string? text)
        => text != null && PlainDecimals(text) >= 4 && Num(text, out double v)
           && FieldBookReader.TryPackedDms(v, out _);
}
