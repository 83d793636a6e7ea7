/*
 * Turns the levels an engineer types into a sorted list of distinct values, plus a message for
 * each part that could not be read, and builds the report of what was drawn. Parse reads single
 * values and a:b:step ranges and caps both each range and the merged list at MaxLevels. It then
 * passes everything through Normalize. SplitByRange separates the levels that fall inside the
 * surface's elevation band, and Summary, Format and Text write the report with two decimals and a
 * decimal comma.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// The levels the engineer asks for on the command line: single values separated by commas,
/// semicolons or blanks, and ranges "a:b:step" (either direction). Numbers are read invariantly.
/// Kept pure (no AutoCAD) so it tests outside the host.
/// </summary>
public static class LevelInput
{
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Comma is a separator, so a decimal must use a dot: "47,5" reads as two levels, 47 and 5.
    /// </summary>
    private static readonly char[] Separators = { ',', ';', ' ', '\t', '\r', '\n' };

    /// <summary>
    /// The invariant culture's NaN and Infinity symbols parse as numbers, so they are refused here.
    /// </summary>
    private static bool TryNumber(string s, out double v) =>
        double.TryParse(s, System.Globalization.NumberStyles.Float, Inv, out v) && !double.IsNaN(v) && !double.IsInfinity(v);

    /// <summary>
    /// The cap applies twice, once to each range and once to the merged list.
    /// </summary>
    public const int MaxLevels = 200;

    public static (List<double> Levels, List<string> Unreadable) Parse(string text)
    {
        var levels = new List<double>();
        var unreadable = new List<string>();
        foreach (var t in (text ?? "").Split(Separators, StringSplitOptions.RemoveEmptyEntries))
        {
            // A token without a colon is a single level. Any other token must split into exactly
            // three parts.
            if (t.IndexOf(':') < 0)
            {
                if (TryNumber(t, out var single)) levels.Add(single); else unreadable.Add($"\"{t}\" không phải số (dấu thập phân là dấu chấm, vd 47.5).");
                continue;
            }
            var p = t.Split(':');
            if (p.Length != 3) { unreadable.Add($"\"{t}\": dải cos ghi dạng đầu:cuối:bước, vd 40:60:5."); continue; }
            if (!TryNumber(p[0], out var a) || !TryNumber(p[1], out var b) || !TryNumber(p[2], out var st))
            { unreadable.Add($"\"{t}\": đầu, cuối, bước của dải phải là số (dấu thập phân là dấu chấm)."); continue; }
            // The step's sign is ignored and the direction comes from the smaller end, so 60:40:5
            // and 40:60:-5 give the same levels.
            st = Math.Abs(st);
            // SameLevel is also the smallest allowed step, so a step that would produce duplicate
            // levels is refused.
            if (st < SameLevel) { unreadable.Add($"\"{t}\": bước của dải phải lớn hơn 0."); continue; }
            double lo = Math.Min(a, b), hi = Math.Max(a, b);
            // The 1e-9 absorbs rounding so an end reached exactly is kept. For example, 40:60:5
            // gives floor(4) + 1 = 5 levels (40 to 60), and 40:62:5 also gives 5, stopping at 60.
            double n = Math.Floor((hi - lo) / st + 1e-9) + 1;
            if (n > MaxLevels)
            {
                unreadable.Add($"\"{t}\": dải ra {n.ToString("0", Inv)} mức — tối đa {MaxLevels} mức một lần, tăng bước hoặc thu hẹp dải.");
                // An oversized range still contributes its first MaxLevels levels alongside the
                // message.
                n = MaxLevels;
            }
            // Rounding to 9 decimals removes the drift that lo + i * st builds up with steps such
            // as 0.1.
            for (int i = 0; i < n; i++) levels.Add(Math.Round(lo + i * st, 9));
        }
        // Empty input is reported only when no other message was added.
        if (levels.Count == 0 && unreadable.Count == 0) unreadable.Add("Chưa gõ cos nào (vd 47.5 · 40,45,47.5 · dải 40:60:5).");
        // Repeats and overlapping ranges merge here before the overall cap, so the cap keeps the
        // lowest MaxLevels distinct levels.
        var normalized = Normalize(levels);
        if (normalized.Count > MaxLevels)
        {
            unreadable.Add($"Gõ {normalized.Count} mức — tối đa {MaxLevels} mức một lần.");
            normalized = normalized.Take(MaxLevels).ToList();
        }
        return (normalized, unreadable);
    }

    /// <summary>Levels closer than this are the same level; also the smallest range step.</summary>
    public const double SameLevel = 1e-6;

    /// <summary>Sorted ascending, with levels closer than SameLevel to the previous one dropped.</summary>
    public static List<double> Normalize(IEnumerable<double> levels)
    {
        // Sorting first means each level only needs comparing with the last one kept. For example,
        // 47.5, 40, 47.5000001 becomes 40, 47.5.
        var ord = levels.OrderBy(z => z).ToList();
        var result = new List<double>();
        foreach (var z in ord)
            if (result.Count == 0 || z - result[result.Count - 1] >= SameLevel) result.Add(z);
        return result;
    }

    /// <summary>Splits asked levels into the ones inside a band and the ones outside.</summary>
    public static (List<double> Levels, List<double> OutsideRange) SplitByRange(IEnumerable<double> levels, double minZ, double maxZ)
    {
        var inside = new List<double>();
        var outside = new List<double>();
        // Both ends of the band are inclusive, and each list keeps the input order.
        foreach (var z in levels) (z >= minZ && z <= maxZ ? inside : outside).Add(z);
        return (inside, outside);
    }

    /// <summary>"47,5 · 50", with a decimal comma.</summary>
    public static string Format(IEnumerable<double> levels) => string.Join(" · ", levels.Select(Text).Select(s => s.Replace('.', ',')));

    /// <summary>The command-line report: what was drawn, which levels had no line, and which lay
    /// outside the surface's elevation range.</summary>
    public static string Summary(string layer, IReadOnlyList<double> drawn, int lines, int removed,
        IReadOnlyList<double> empty, IReadOnlyList<double> outside, double minZ, double maxZ, bool clipped)
    {
        // The plural heading is used when a list holds more than one level.
        string Word(IReadOnlyList<double> l) { return $"{(l.Count > 1 ? "Các mức" : "Mức")}"; }
        var parts = new List<string>();
        parts.Add(drawn.Count > 0
            ? $"Đã vẽ {drawn.Count} mức ({Format(drawn)}): {lines} đường trên layer {layer}" + (removed > 0 ? $" (thay {removed} đối tượng cũ cùng cos)" : "") + (clipped ? ", trong vùng chọn" : "") + "."
            : "Không vẽ được đường nào.");
        // The removed count is repeated here only when nothing was drawn, since otherwise the
        // first part already states it.
        if (empty.Count > 0) parts.Add($"{Word(empty)} {Format(empty)} không có đường " + (clipped ? "trong vùng chọn" : "trên bề mặt") + (removed > 0 && drawn.Count == 0 ? $" — đã xóa {removed} đối tượng cũ cùng cos" : "") + ".");
        if (outside.Count > 0) parts.Add($"{Word(outside)} {Format(outside)} ngoài khoảng cao độ bề mặt ({Format(new[] { minZ })} … {Format(new[] { maxZ })}) — bỏ qua.");
        return string.Join(" ", parts);
    }

    /// <summary>A level with up to 2 decimals, read invariantly.</summary>
    public static string Text(double level) => level.ToString("0.##", Inv);

    /// <summary>True when two levels differ by less than 0.1 mm.</summary>
    public static bool Same(double a, double b) => Math.Abs(a - b) < 0.0001;
}
