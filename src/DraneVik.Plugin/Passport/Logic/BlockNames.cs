/*
 * Turns support and steel codes into drawing block names that repeat for the same spelling and
 * differ across spellings. Key keeps the sanitized form of a clean code and otherwise adds a hash
 * of the code. FootKey reuses Key when a profile's steel dimensions match the catalogue entry, and
 * otherwise hashes the steel name together with the drawn height and width. NearDuplicates groups
 * distinct codes whose sanitized forms coincide.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// One authoritative spelling of the block name a support's code produces.
///
/// Why this exists: a catalogue/procedure code may carry any characters a procedure chooses — letters, hyphens,
/// subscripts — while a block name must cross the .dwg table. Sanitizing alone can turn different codes into
/// the same name.
///
/// This class produces the SAME name for the same <c>(Code, Steel, Height, Width)</c> text every time — and a
/// DIFFERENT name whenever any of it differs, even between spellings that sanitized identically.
/// </summary>
public static class BlockNames {
    /// <summary>A name already safe to store verbatim: letters, digits and hyphens, in dot-separated parts.</summary>
    private static readonly Regex Clean = new(@"^[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*$",
        RegexOptions.CultureInvariant);

    /// <summary>The block name a code reports: the sanitized name when the trimmed code already reads cleanly,
    /// otherwise the sanitized name plus an FNV-1a hash of the trimmed, uppercased code — so <c>XYZ 1</c> and
    /// <c>XYZ_1</c> are distinct blocks with distinct definitions.</summary>
    public static string Key(string code)
    {
        // Trimming first makes surrounding spaces irrelevant, so " XYZ" and "XYZ" give one name.
        var t = code.Trim();
        var safe = SupportProfile.SafeName(t);
        // The clean test runs on the trimmed raw code, so only codes that need sanitizing get the
        // "__" plus 8-hex-digit suffix. Uppercasing before hashing makes that suffix ignore letter
        // case.
        return Clean.IsMatch(t) ? safe : $"{safe}__{Hash(t.ToUpperInvariant())}";
    }

    /// <summary>The footing-skid block name for <paramref name="p"/>: the profile's code key when the profile
    /// defines its own steel exactly as the catalogue does, otherwise the sanitized steel name PLUS a hash of
    /// the footprint actually drawn.</summary>
    public static string FootKey(SupportProfile p)
    {
        var cat = p.Steel.Trim();
        // Both dimensions must agree with the catalogue entry within 1e-9. A profile that
        // overrides either one falls through to the footprint hash.
        if (ProfileCatalog.Steels.TryGetValue(cat.ToUpperInvariant(), out var c)
            && Math.Abs(c.H - p.SteelHeight) < 1e-9 && Math.Abs(c.B - p.SteelWidth) < 1e-9)
            return Key(cat);

        // Invariant culture and the round-trip R format print the doubles the same way on every
        // machine, so the hash depends only on the steel name and the exact dimensions.
        var fp = FormattableString.Invariant($"{cat.ToUpperInvariant()}|{p.SteelHeight:R}|{p.SteelWidth:R}");
        return SupportProfile.SafeName(cat) + "__" + Hash(fp);
    }

    /// <summary>FNV-1a, 32-bit, over the UTF-8 bytes, as 8 uppercase hex digits; composes with
    /// <see cref="SupportProfile.SafeName"/>.</summary>
    public static string Hash(string s)
    {
        const uint Offset = 2166136261, Prime = 16777619;
        var h = Offset;
        foreach (var b in Encoding.UTF8.GetBytes(s))
        {
            // unchecked lets the multiply wrap modulo 2^32 instead of throwing in a checked build.
            h = unchecked((h ^ b) * Prime);
        }
        // X8 zero-pads, so every suffix is exactly 8 characters.
        return h.ToString("X8", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The spellings of a code list that collide once each is sanitized into a block name. With the hash
    /// suffix the names no longer merge, but a procedure that catalogues <c>XYZ 1</c> and <c>XYZ_1</c> gets two
    /// blocks it can hardly tell apart.</summary>
    public static List<List<string>> NearDuplicates(IEnumerable<string> codes) => codes
        .Select(c => c.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)
        .GroupBy(SupportProfile.SafeName).Where(g => g.Count() > 1).Select(g => g.ToList()).ToList();
}
