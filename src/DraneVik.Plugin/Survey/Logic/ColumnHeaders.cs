/*
 * Maps free-form header text to a column role. Each header is first folded to lowercase letters
 * and digits, then checked against exact spellings, then the word sets, and last by substring. The
 * array overload applies this across a whole header row. FirstIsNorth then reads two roles to
 * decide whether the first coordinate column already holds northing. The word sets are static and
 * only ever read.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>The role a table column header can take under import auto-detection.</summary>
public enum HeaderRole
{
    None,
    /// <summary>Point name / number identifying the point.</summary>
    Name,
    /// <summary>Point code / description used for layers and block mapping.</summary>
    Code,
    North,
    East,
    /// <summary>Plane coordinate X. Meaning is ambiguous between N/E conventions.</summary>
    X,
    Y,
    Z,
    Easting = East,
    HEasting = East,
}

/// <summary>Auto-detect coordinate columns from spreadsheet header text.</summary>
/// <remarks>
/// Survey exports do not use a standard: N paired with E or with X/Y, vertical
/// as Cao do, H, Z or RL, bare values with no header at all.
/// </remarks>
public static class ColumnHeaders
{
    /// <summary>Lowercase, strip diacritics, keep letters and digits.</summary>
    /// <remarks><c>đ</c> has no combining decomposition so it is mapped to
    /// <c>d</c> before folding.</remarks>
    public static string Normalize(string s)
    {
        // Đ lowers to đ before the replace, and the replace has to come before FormD.
        // Decomposition splits accented letters into a base letter plus a mark, and the loop drops
        // the mark, but đ has no mark to shed and would otherwise stay as a non-ASCII letter. A
        // null header becomes an empty string.
        var folded = (s ?? "").Trim().ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(folded.Length);
        // Spaces, brackets and punctuation go too, so "X (m)" becomes "xm" and "Point ID" becomes
        // "pointid".
        foreach (var ch in folded)
            if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(ch))
                sb.Append(ch);
        return sb.ToString();
    }

    public static HeaderRole Classify(string header)
    {
        string n = Normalize(header);
        // Blank or symbol-only headers stop here as None.
        if (n.Length == 0) return HeaderRole.None;
        // Exact tests run before the substring tests, so short tokens such as "n" or "e" count
        // only when they are the whole header.
        if (n == "n" || n == "north" || n == "northing" || n == "bac") return HeaderRole.North;
        if (n == "e" || n == "east" || n == "easting" || n == "dong") return HeaderRole.East;
        if (n == "x" || n == "xm") return HeaderRole.X;
        if (n == "y" || n == "ym") return HeaderRole.Y;
        if (ZWords.Contains(n)) return HeaderRole.Z;
        if (NameWords.Contains(n)) return HeaderRole.Name;
        if (CodeWords.Contains(n)) return HeaderRole.Code;
        // The substring fallbacks catch decorated headers: "Cao do (m)" folds to "caodom", misses
        // ZWords and lands on Z here. A header containing both north and east words resolves to
        // North because that test runs first.
        if (n.Contains("bac") || n.Contains("north")) return HeaderRole.North;
        if (n.Contains("dong") || n.Contains("east")) return HeaderRole.East;
        if (n.Contains("caodo") || n.Contains("elev") || n.Contains("height")) return HeaderRole.Z;
        return HeaderRole.None;
    }

    public static HeaderRole[] Classify(IReadOnlyList<string> header)
    {
        // Returns one role per header in the same order. Duplicates are not resolved, so two
        // columns can both come back North.
        var roles = new HeaderRole[header.Count];
        for (int i = 0; i < header.Count; i++) roles[i] = Classify(header[i]);
        return roles;
    }

    /// <summary>True when <paramref name="a"/> is North-ish and <paramref name="b"/> East-ish.</summary>
    /// <returns><c>true</c> first column already holds Northing, <c>false</c> it is swapped, <c>null</c> no N/E pair.</returns>
    public static bool? FirstIsNorth(HeaderRole a, HeaderRole b, bool allowXY)
    {
        if (a == HeaderRole.North && b == HeaderRole.East) return true;
        if (a == HeaderRole.East && b == HeaderRole.North) return false;
        // N/E pairs are accepted whatever allowXY says. X/Y pairs count only when the caller
        // allows them, and X is then taken as the northing side.
        if (!allowXY) return null;
        if (a == HeaderRole.X && b == HeaderRole.Y) return true;
        if (a == HeaderRole.Y && b == HeaderRole.X) return false;
        // Mixed pairs, such as North with Y or anything with None, give null.
        return null;
    }

    /// <summary>
    /// Entries are compared after Normalize, so they must already be folded; an entry with capitals
    /// or spaces could never match.
    /// </summary>
    static readonly HashSet<string> NameWords = new()
    { "ten", "tendiem", "name", "stt", "diem", "point", "pt", "id", "pointid", "sohieu", "sohieudiem", "so", "no", "sott" };
    static readonly HashSet<string> CodeWords = new()
    { "ma", "madiem", "code", "desc", "description", "ghichu", "note", "mota", "loai" };
    static readonly HashSet<string> ZWords = new()
    { "z", "h", "cao", "caodo", "docao", "elev", "elevation", "height", "cos", "zm", "hm" };
}
