/*
 * Selects section lines from a typed spec. Filter splits the spec into tokens and tries each one
 * first as an exact name, then as a numeric range under a shared name prefix, then as a span
 * between two named lines in station order. It collects hits in a set and returns them in input
 * order. Num splits a name into a prefix and a trailing number for the range case. Unknown runs
 * Filter on each token alone to report tokens that select nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Picks a subset of section lines from a user-typed spec.
/// </summary>
public static class SectionPick
{
    /// <summary>
    /// Filter <paramref name="lines"/> by a spec: a comma- or semicolon-separated
    /// list of tokens. A token is either an exact line name (<c>12</c>, case-insensitive)
    /// or a range between two names (<c>S3-S12</c>, <c>12-20</c>). When both ends
    /// end in digits under the same prefix, the range is every line with that prefix
    /// whose number lies between them; otherwise it is every line between the two
    /// named lines in station order. Both are inclusive. Empty spec = all.
    /// Tokens that match nothing are ignored. The result keeps the input order.
    /// </summary>
    public static List<SectionLine> Filter(IReadOnlyList<SectionLine> lines, string spec)
    {
        // A blank spec returns a new list of all lines.
        if (string.IsNullOrWhiteSpace(spec))
            return lines.ToList();
        var pick = new HashSet<SectionLine>();
        // Station order is used only for the span between two named lines.
        var ordered = lines.OrderBy(l => l.Station).ToList();

        foreach (var token in spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = token.Trim();
            if (part.Length == 0) continue;

            // exact name first
            var exact = lines.FirstOrDefault(l => string.Equals(l.Name, part, StringComparison.OrdinalIgnoreCase));
            // An exact name wins over range parsing, so a name that contains a dash selects
            // itself.
            if (exact is not null) { pick.Add(exact); continue; }

            // range: split at the first '-' after the first character
            int dash = part.IndexOf('-', 1); // skip a leading '-' = negative endpoint
            // Searching from index 1 lets a token begin with '-'; a token with no later dash is
            // skipped.
            if (dash <= 0) continue;
            string a = part[..dash].Trim(), b = part[(dash + 1)..].Trim();

            // name-based: both endpoints digit-suffixed under the SAME prefix selects every line with that prefix
            // whose number lies in [min..max], whatever its station
            bool byNames = false;
            // E.g. S3-S12 has prefix S and numbers 3 and 12, so S5 is picked but T5 and S15 are
            // not; reversed ends give the same range because lo and hi are ordered.
            if (Num(a) is { } pa && Num(b) is { } pb && string.Equals(pa.prefix, pb.prefix, StringComparison.OrdinalIgnoreCase))
            {
                byNames = true;
                double lo = Math.Min(pa.num, pb.num), hi = Math.Max(pa.num, pb.num);
                foreach (var l in lines)
                {
                    if (Num(l.Name) is { } pn && string.Equals(pn.prefix, pa.prefix, StringComparison.OrdinalIgnoreCase) && pn.num >= lo - 1e-9 && pn.num <= hi + 1e-9)
                        pick.Add(l);
                }
            }
            if (byNames) continue;

            // Fallback: both endpoints must match line names exactly; if either does not, the
            // token selects nothing.
            int ia = ordered.FindIndex(l => string.Equals(l.Name, a, StringComparison.OrdinalIgnoreCase));
            int ib = ordered.FindIndex(l => string.Equals(l.Name, b, StringComparison.OrdinalIgnoreCase));
            if (ia < 0 || ib < 0) continue;
            int lo2 = Math.Min(ia, ib), hi2 = Math.Max(ia, ib);
            // otherwise every line between the two endpoints in station order
            for (int i = lo2; i <= hi2; i++) pick.Add(ordered[i]);
        }
        // re-emit in the input order
        return lines.Where(pick.Contains).ToList();
    }

    private static (string prefix, double num)? Num(string name)
    {
        int i = name.Length;
        while (i > 0 && char.IsDigit(name[i - 1])) i--;
        // Null when the name has no trailing digits; "S12" gives ("S", 12), and a purely numeric
        // name gets an empty prefix, so 12-20 matches only purely numeric names.
        return i == name.Length ? null : (name[..i], double.Parse(name[i..], CultureInfo.InvariantCulture));
    }

    /// <summary>Spec tokens that matched no line — for UI validation.</summary>
    public static List<string> Unknown(IReadOnlyList<SectionLine> lines, string spec)
    {
        var bad = new List<string>();
        if (string.IsNullOrWhiteSpace(spec))
            return bad;
        foreach (var token in spec.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            var part = token.Trim();
            // Each token is filtered on its own, so a range whose endpoints match nothing counts
            // as unknown.
            if (part.Length > 0 && Filter(lines, part).Count == 0)
                bad.Add(part);
        }
        return bad;
    }
}
