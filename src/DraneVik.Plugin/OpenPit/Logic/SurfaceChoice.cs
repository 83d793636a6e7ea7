/*
 * Supports the prompt for choosing which surfaces to rebuild. SurfaceNameComparer sorts names
 * naturally. DefaultIndex picks the entry to highlight, and ListLine prints the S1, S2… menu with
 * the changed surface marked. ParseRebuild turns the typed reply into a scope and a zero-based
 * index.
 */
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Natural ordering — "2" before "10", "TAKEOFF-3" before "TAKEOFF-10".</summary>
public sealed class SurfaceNameComparer : IComparer<string>
{
    public static readonly SurfaceNameComparer Instance = new();

    public int Compare(string? x, string? y)
    {
        int natural = NaturalComparer.Instance.Compare(x, y);
        // A natural tie falls through to a case-insensitive and then an ordinal comparison, so two
        // different non-null names never compare as 0.
        if (natural != 0) return natural;
        int cmp = StringComparer.OrdinalIgnoreCase.Compare(x ?? "", y ?? "");
        return cmp != 0 ? cmp : StringComparer.Ordinal.Compare(x ?? "", y ?? "");
    }
}

public static class SurfaceChoice
{
    /// <summary>The highlighted entry: the one whose numbers just changed, else the last one built.</summary>
    public static int DefaultIndex(IReadOnlyList<string> names, string? stale, string? current)
    {
        if (names.Count == 0) return -1;
        foreach (var want in new[] { stale, current })
        {
            if (string.IsNullOrEmpty(want)) continue;
            for (int i = 0; i < names.Count; i++)
                if (string.Equals(names[i], want, StringComparison.Ordinal)) return i;
        }
        return 0;
    }

    public static string ListLine(IReadOnlyList<string> names, string? stale)
        => string.Join("  ", names.Select((n, i) => $"S{i + 1} = {n}" +
            (stale != null && string.Equals(n, stale, StringComparison.Ordinal) ? " (số liệu vừa đổi)" : "")));

    /// <returns>Null when the input isn't a recognised choice — the caller keeps asking.</returns>
    public static (RebuildScope Scope, int Index)? ParseRebuild(string? input, int count, bool hasChanged)
    {
        string t = (input ?? "").Trim();
        if (t.Length == 0) return null;
        // Any prefix of the keyword, such as "T" or "TAT", selects all, and this check runs before
        // the number parse.
        if ("TATCA".StartsWith(t, StringComparison.OrdinalIgnoreCase) || t.Equals("Tất cả", StringComparison.OrdinalIgnoreCase))
            return (RebuildScope.All, -1);
        // The changed-only keyword is accepted only when some surface has changed; otherwise "D"
        // falls through and is rejected.
        if (hasChanged && "DADOI".StartsWith(t, StringComparison.OrdinalIgnoreCase))
            return (RebuildScope.Changed, -1);
        // "S3" or "3" with count 5 gives (One, 2); "S0", "S6" and a bare "S" return null.
        string body = t.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? t.Substring(1) : t;
        if (int.TryParse(body, out int n) && n >= 1 && n <= count) return (RebuildScope.One, n - 1);
        return null;
    }
}
