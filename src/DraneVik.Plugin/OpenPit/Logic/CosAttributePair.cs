/*
 * Reads elevations written as a whole-number text plus a separate fraction text. Tag pairs come
 * from CosTagSettings.Effective, with the defaults first. TryFind picks the first pair whose two
 * attribute values have integer shapes, and TextValue turns them into a number plus a step of one
 * last-digit unit. Choose then decides between that text value and the block's insertion Z.
 * TryLabelValue does the same from free label texts with positions, and Format splits an elevation
 * back into whole and fraction strings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// A tag pair whose value is an integer metre text plus a separate fractional text tag.
/// The default covers the IH/DH convention; projects can add more pairs in Settings.
/// </summary>
public sealed record CosTagPair(string Whole, string Fraction);

/// <summary>Settings-backed tag pairs, first matching complete pair wins.</summary>
public sealed class CosTagSettings
{
    public List<CosTagPair> Pairs { get; set; } = new();

    /// <summary>
    /// Default pairs come first, and user pairs with a null or blank name are dropped. Duplicates
    /// by trimmed, case-insensitive names keep the first occurrence, so a user copy of a default
    /// never replaces it.
    /// </summary>
    public IReadOnlyList<CosTagPair> Effective()
        => CosAttributePair.DefaultPairs
            .Concat(Pairs.Where(p => !string.IsNullOrWhiteSpace(p?.Whole)
                && !string.IsNullOrWhiteSpace(p?.Fraction)))
            .GroupBy(p => (p.Whole.Trim().ToUpperInvariant(),
                p.Fraction.Trim().ToUpperInvariant()))
            .Select(g => g.First())
            .ToList();
}

/// <summary>Resolved COS value of a split whole/fraction text pair.</summary>
public readonly record struct CosAttrValue(
    double Z,
    bool FromText,
    double TextValue,
    double Step);

/// <summary>Pure value rule for split COS text plus the TIN's old-COS label shape.</summary>
public static class CosAttributePair
{
    public static readonly IReadOnlyList<CosTagPair> DefaultPairs =
        new[] { new CosTagPair("IH", "DH") };
    /// <summary>
    /// The whole part takes an optional sign and one to five digits, and the fraction part one to
    /// three unsigned digits. The decimal form accepts either a dot or a comma as separator.
    /// </summary>
    private static readonly Regex WholeRx = new(@"^\s*[-+]?\d{1,5}\s*$", RegexOptions.Compiled);
    private static readonly Regex FractionRx = new(@"^\s*\d{1,3}\s*$", RegexOptions.Compiled);
    private static readonly Regex DecimalRx = new(
        @"^\s*([-+]?\d{1,5})[.,](\d{1,3})\s*$", RegexOptions.Compiled);

    /// <summary>Find the first complete whole+fraction pair, independent of attribute order.</summary>
    public static bool TryFind(IReadOnlyList<(string Tag, string Value)> atts,
                               IReadOnlyList<CosTagPair> pairs,
                               out string whole, out string fraction)
    {
        whole = fraction = "";
        // A null pair list falls back to the defaults; pairs are tried in order, and the first
        // acceptable one wins.
        foreach (var pair in pairs ?? DefaultPairs)
        {
            string w = null, f = null;
            foreach (var (tag, value) in atts)
            {
                // Only the first attribute with each tag counts. Tags are trimmed and compared
                // ignoring case, and a null value reads as empty.
                if (w == null && string.Equals(tag?.Trim(), pair.Whole?.Trim(),
                    StringComparison.OrdinalIgnoreCase)) { w = value ?? ""; continue; }
                if (f == null && string.Equals(tag?.Trim(), pair.Fraction?.Trim(),
                    StringComparison.OrdinalIgnoreCase)) { f = value ?? ""; }
            }
            // Require a real integer mapping. An unrelated IF/DF block or a two-decimal scale
            // is not treated as COS merely because its text can be parsed as an integer + fraction.
            if (w != null && f != null && WholeRx.IsMatch(w)
                && (f.Trim().Length == 0 || FractionRx.IsMatch(f)))
            {
                // The outputs are trimmed so that TextValue sees bare digits.
                whole = w.Trim();
                fraction = f.Trim();
                return true;
            }
        }
        return false;
    }

    /// <summary>Text value of a whole/fraction pair; step is one unit of the last fraction digit.</summary>
    public static double TextValue(string whole, string fraction, out double step)
    {
        // An empty fraction means an integer elevation with a step of 1.
        if (fraction.Length == 0)
        {
            step = 1.0;
            return double.Parse(whole, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        }
        // The step follows the number of fraction digits as written: "5" gives 0.1 and "085" gives
        // 0.001.
        step = Math.Pow(10.0, -fraction.Length);
        return CosTextPair.Value(whole, fraction);
    }

    /// <summary>
    /// Split two-attr: if Z is within text +/- step, use Z; else use the text. A zero insertion
    /// Z is only accepted when the text itself lies within one step of zero.
    /// </summary>
    public static bool TryResolve(IReadOnlyList<(string Tag, string Value)> atts,
                                  double insertZ, out CosAttrValue value,
                                  IReadOnlyList<CosTagPair> pairs = null)
    {
        value = default;
        if (!TryFind(atts, pairs, out var whole, out var fraction)) { return false; }
        double text = TextValue(whole, fraction, out double step);
        value = Choose(text, step, insertZ);
        return true;
    }

    public static CosAttrValue Choose(double text, double step, double z)
    {
        // Z is kept when it lies within one step of the text, plus a small tolerance. A Z of zero
        // only counts when the text itself is within one step of zero. Example with text 5.5 and
        // step 0.1: Z 5.53 is kept, while Z 5.7 or Z 0 gives 5.5 with FromText set.
        bool exact = Math.Abs(z - text) <= step + 1e-9
            && (Math.Abs(z) >= 1e-9 || Math.Abs(text) <= step);
        return new CosAttrValue(exact ? z : text, !exact, text, step);
    }

    /// <summary>
    /// Reconstruct a COS value from already-projected label text: accepts a decimal
    /// (<c>5.500</c>) or two stacked integer labels (whole, then fraction), and rejects
    /// multi-number text (<c>EL. 5085</c>). No AutoCAD refs.
    /// </summary>
    public static bool TryLabelValue(IReadOnlyList<(string Text, double X, double Y)> labels,
                                     out double value, out double step)
    {
        value = 0.0;
        step = 1.0;
        // Null texts become empty, and blank labels are dropped before both passes.
        var cleaned = labels.Select(l => ((l.Text ?? "").Trim(), l.X, l.Y))
                            .Where(l => l.Item1.Length > 0).ToList();
        // The first decimal label in input order wins outright.
        foreach (var label in cleaned)
        {
            var decimalText = DecimalRx.Match(label.Item1);
            if (decimalText.Success)
            {
                step = Math.Pow(10.0, -decimalText.Groups[2].Value.Length);
                value = CosTextPair.Value(decimalText.Groups[1].Value, decimalText.Groups[2].Value);
                return true;
            }
        }

        // Otherwise at least two integer-shaped labels are needed.
        var numbers = cleaned.Where(l => WholeRx.IsMatch(l.Item1)).ToList();
        if (numbers.Count < 2) { return false; }
        double maxX = numbers.Max(l => l.Item3);
        // Keeps the labels whose Y lies within 15% of the largest Y (for example, Y 100, 95 and 50
        // keep the first two) and reads them left to right by X.
        var two = numbers
            .Where(l => Math.Abs(l.Item3 - maxX) <= 0.15 * Math.Max(maxX, 1e-9))
            .OrderBy(l => l.Item2)          // COS 0.085 stacks as X=0 then X=085
            .ToList();
        // Exactly two labels must remain, and the right-hand one must have a fraction shape, so a
        // signed or longer number there rejects the label set.
        if (two.Count != 2 || !FractionRx.IsMatch(two[1].Item1)) { return false; }
        value = TextValue(two[0].Item1, two[1].Item1, out step);
        return true;
    }

    public static (string Whole, string Fraction) Format(double z, int fractionDigits)
    {
        // Digits are clamped to 0–3, and |z| is rounded half away from zero at that precision
        // before being split. Example: z −5.0857 with 3 digits gives 5086, so the whole part is
        // "-5" and the fraction "086".
        fractionDigits = Math.Max(0, Math.Min(3, fractionDigits));
        double scale = Math.Pow(10.0, fractionDigits);
        long cs = (long)Math.Round(Math.Abs(z) * scale, MidpointRounding.AwayFromZero);
        long w = cs / (long)scale, f = cs % (long)scale;
        // The minus sign is added only when the rounded magnitude is non-zero, so −0.0004 formats
        // as "0" and "000".
        string whole = (z < 0 && cs > 0 ? "-" : "") + w.ToString(CultureInfo.InvariantCulture);
        return fractionDigits == 0
            ? (whole, "")
            : (whole, f.ToString(CultureInfo.InvariantCulture).PadLeft(fractionDigits, '0'));
    }
}
