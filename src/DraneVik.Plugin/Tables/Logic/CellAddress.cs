using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>A1-style cell addresses: column letters ↔ one-based column numbers, and ranges.</summary>
public static class CellAddress
{
    /// <summary>Last column of a worksheet (XFD).</summary>
    public const int MaxColumn = 16384;

    private static readonly Regex Part = new(@"^\$?([A-Za-z]{0,3})\$?([0-9]{0,7})$", RegexOptions.Compiled);

    /// <summary>One-based column of letters such as "A", "ab" or "XFD"; 0 when they name no column.</summary>
    public static int ColumnNumber(string letters)
    {
        var t = (letters ?? "").Trim();
        if (t.Length == 0 || t.Length > 3) return 0;
        int n = 0;
        foreach (char ch in t)
        {
            char u = char.ToUpperInvariant(ch);
            if (u < 'A' || u > 'Z') return 0;
            n = n * 26 + (u - 'A' + 1);
        }
        return n <= MaxColumn ? n : 0;
    }

    /// <summary>Letters of a one-based column: 1 → "A", 27 → "AA"; empty below 1.</summary>
    public static string ColumnLetters(int col)
    {
        var s = "";
        for (int n = col; n > 0; n = (n - 1) / 26)
            s = (char)('A' + (n - 1) % 26) + s;
        return s;
    }

    /// <summary>
    /// Reads "A1:F30", "$A$1", "A:F" (whole columns: rows 0) or "5:30" (whole rows: columns 0) into
    /// one-based first and last row and column, in rising order; false for anything else.
    /// </summary>
    public static bool TryParseRange(string text, out int r0, out int c0, out int r1, out int c1)
    {
        r0 = c0 = r1 = c1 = 0;
        var parts = (text ?? "").Replace(" ", "").Split(':');
        if (parts.Length is < 1 or > 2 || parts[0].Length == 0) return false;
        var a = Part.Match(parts[0]);
        var b = Part.Match(parts[^1]);
        if (!a.Success || !b.Success || parts[^1].Length == 0) return false;
        bool hasCols = a.Groups[1].Length > 0, hasRows = a.Groups[2].Length > 0;
        // Both ends must have the same shape, and a single cell must name both a row and a column.
        if (hasCols != b.Groups[1].Length > 0 || hasRows != b.Groups[2].Length > 0) return false;
        if (!hasCols && !hasRows) return false;
        if (parts.Length == 1 && !(hasCols && hasRows)) return false;
        if (hasCols)
        {
            c0 = ColumnNumber(a.Groups[1].Value); c1 = ColumnNumber(b.Groups[1].Value);
            if (c0 == 0 || c1 == 0) return false;
        }
        if (hasRows)
        {
            r0 = int.Parse(a.Groups[2].Value, CultureInfo.InvariantCulture);
            r1 = int.Parse(b.Groups[2].Value, CultureInfo.InvariantCulture);
            if (r0 == 0 || r1 == 0) return false;
        }
        if (r0 > r1) (r0, r1) = (r1, r0);
        if (c0 > c1) (c0, c1) = (c1, c0);
        return true;
    }

    /// <summary>The range text of one-based bounds: "B3:F30", or "B3" for one cell.</summary>
    public static string Format(int r0, int c0, int r1, int c1)
    {
        string a = ColumnLetters(c0) + r0.ToString(CultureInfo.InvariantCulture);
        return r0 == r1 && c0 == c1 ? a : a + ":" + ColumnLetters(c1) + r1.ToString(CultureInfo.InvariantCulture);
    }
}
