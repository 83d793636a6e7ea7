/*
 * Picks which two surface names serve as the earlier and later period, returning empty strings
 * where no name fits. First and ForVolume try caller-supplied pairs in priority order and accept
 * the first pair whose two names both exist and differ. Only then do they fall back to Guess.
 * Guess drops names carrying design words, then looks for before and after words, and then orders
 * names by a number built from their digits. All word matching runs on Plain output, so accented
 * and unaccented spellings match alike.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>Pure, testable mirror of the outline-pair guess in
/// <see cref="AddSurfaceForm.GuessPreviousCurrent"/> (which delegates here — the
/// prefix gate must be the exact same rule). WPF-free on purpose: the WPF host fails to
/// start in a headless xUnit runner.</summary>
public static class SurfacePairGuess
{
    /// <summary>
    /// Phrases are matched as whole words against Plain output, so entries must be lowercase,
    /// unaccented and single-spaced.
    /// </summary>
    private static readonly string[] BeforeWords = { "nguyen tho", "dau ky", "ky truoc", "truoc", "ban dau", "cu" };
    private static readonly string[] AfterWords = { "hien trang", "cuoi ky", "ky sau", "sau", "moi" };
    private static readonly string[] DesignWords = { "ke hoach", "thiet ke", "vach", "tru via", "kh" };

    /// <summary>Period names ("ts 2021 - ts 2022"): gated designs are excluded FIRST so a
    /// design "ts 2020"/"trụ via" can't outrank the real periods. Word anchors come first;
    /// otherwise numbered names are ordered and the lowest is before, the highest after.</summary>
    public static (string Previous, string Current) Guess(
        IReadOnlyList<string> names, (string Previous, string Current)? last = null)
    {
        // A remembered pair is reused as is when both names still exist and differ, bypassing the
        // design filter.
        if (last is { } l && names.Contains(l.Previous) && names.Contains(l.Current)
            && l.Previous != l.Current)
        {
            return (l.Previous, l.Current);
        }
        var pool = names.Where(n => !HasWord(n, DesignWords)).ToList();
        if (pool.Count == 0) pool = names.ToList(); // all gated: degrade to the base guess
        if (pool.Count == 0) return ("", "");
        if (pool.Count == 1) return (pool[0], "");
        // The first before-word name and the last after-word name are taken, and after must differ
        // from before, so a name carrying both kinds of word can only serve as before.
        string? before = pool.FirstOrDefault(n => HasWord(n, BeforeWords));
        string? after = pool.LastOrDefault(n => n != before && HasWord(n, AfterWords));
        if (before != null && after != null) return (before, after);
        // Only the numbered names (year fallback) complement a lone word anchor.
        var numbered = pool
            .Select(n => (Name: n, Number: Number(n)))
            .Where(x => x.Number != null)
            .OrderBy(x => x.Number)
            .ToList();
        // With only a before anchor, the highest-numbered name becomes current. Example: pool
        // ["dau ky", "ts 2021", "ts 2022"] gives ("dau ky", "ts 2022").
        if (before != null)
            return (before,
                numbered.Count > 0 && numbered[^1].Name != before ? numbered[^1].Name
                    : pool.First(n => n != before));
        if (after != null)
            return (numbered.Count > 0 && numbered[0].Name != after ? numbered[0].Name
                    : pool.First(n => n != after),
                after);
        // Without anchors, ["ts 2022", "ts 2021"] gives ("ts 2021", "ts 2022"). With fewer than
        // two numbered names, the first two pool names are used in list order.
        return numbered.Count >= 2 ? (numbered[0].Name, numbered[^1].Name) : (pool[0], pool[1]);
    }

    /// <summary>The base priority ladder: first valid given pair → fresh guess, whose
    /// missing current is filled with the first other name.</summary>
    public static (string Previous, string Current) First(
        IReadOnlyList<string> names, params (string Previous, string Current)?[] pairs)
    {
        foreach (var p in pairs)
        {
            if (p is { } c && Valid(names, c.Previous, c.Current)) return c;
        }
        var guess = Guess(names);
        string previous = guess.Previous;
        // Current is filled from the full list, not the design-filtered pool, so a design name can
        // land here. With one name or none it stays empty.
        if (guess.Current.Length == 0)
            guess.Current = names.FirstOrDefault(n => n != previous) ?? "";
        return (guess.Previous, guess.Current);
    }

    public static (string Previous, string Current) ForVolume(
        IReadOnlyList<string> names, (string Previous, string Current) saved,
        IEnumerable<(string Base, string Other)> composites, (string Previous, string Current)? lastSet)
    {
        (string, string)? fromComposite = null;
        // Each valid composite overwrites the previous one, so the last valid composite wins. It
        // ranks below the saved pair and above lastSet.
        foreach (var c in composites)
        {
            var (b, o) = c; // (base, other) → (Current = base, Previous = other)
            if (Valid(names, o, b)) fromComposite = (o, b);
        }
        return First(names, saved, fromComposite, lastSet);
    }

    private static bool Valid(IReadOnlyList<string> names, string p, string c) =>
        !string.IsNullOrEmpty(p) && !string.IsNullOrEmpty(c) && p != c && names.Contains(p) && names.Contains(c);

    private static bool HasWord(string name, string[] words)
    {
        // Padding with spaces restricts matches to whole words: "Kế hoạch 2023" becomes " ke hoach
        // 2023 ", which contains " ke hoach ".
        string p = " " + Plain(name) + " ";
        return words.Any(w => p.Contains(" " + w + " "));
    }

    /// <summary>Year plus the largest smaller number as a fraction, else the largest number.</summary>
    private static double? Number(string name)
    {
        var digits = Regex.Matches(name, @"\d+").Cast<Match>()
            .Select(m => double.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
        if (digits.Count == 0) return null;
        var year = digits.Where(v => v >= 1900 && v <= 2200).DefaultIfEmpty(0).Max();
        var tail = digits.Where(v => v < 1900).DefaultIfEmpty(0).Max();
        // Values from 1900 to 2200 count as years. The largest smaller number over 100 orders
        // names within a year: "T3 2021" → 2021.03, "T11 2021" → 2021.11. Names whose numbers are
        // all above 2200 score 0.
        return year > 0 ? year + tail / 100.0 : tail;
    }

    internal static string Plain(string s)
    {
        var b = new StringBuilder();
        // 'đ' is replaced by hand because it has no decomposition. FormD splits other accented
        // letters into a base letter plus combining marks, which the loop drops.
        string f = s.ToLowerInvariant().Replace('đ', 'd').Normalize(NormalizationForm.FormD);
        foreach (char c in f)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                b.Append(char.IsLetterOrDigit(c) ? c : ' ');
        // "Hiện trạng_T5" ends as "hien trang t5": '_' became a space, and space runs collapse and
        // are trimmed.
        return Regex.Replace(b.ToString(), @"\s+", " ").Trim();
    }
}
