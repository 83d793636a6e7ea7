/*
 * Turns naming settings into section names. NameAt names a section by position or by station. Next
 * proposes a new name from those already used, and Unique appends suffixes so no two sections
 * collide. Validate is the only check on Start, Step and the forbidden characters.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Configurable section naming shared by the Draw and Export panels: sequential prefix+number,
/// or station-based (Km{n}+{vvv}).</summary>
public sealed class SectionNaming
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    public string Prefix { get; set; } = "";
    public int Start { get; set; } = 1;
    public int Step { get; set; } = 1;
    public string EndMark { get; set; } = "'";   // last section MAY carry a mark (B'/C'); '' allowed.
    public bool ByStation { get; set; }          // section named by its station; Start/Step are not used.

    /// <summary>
    /// Every member is a string or a value type, so the shallow copy is independent of the
    /// original.
    /// </summary>
    public SectionNaming Clone() => (SectionNaming)MemberwiseClone();

    /// <summary>
    /// Returns messages for the user, and an empty list means the settings are acceptable.
    /// Forbidden characters are checked across Prefix and EndMark together.
    /// </summary>
    public List<string> Validate()
    {
        var problems = new List<string>();
        if (Start < 0) problems.Add("Số đầu không được âm.");
        if (Step < 1) problems.Add("Bước đánh số phải ≥ 1.");
        if ((Prefix + EndMark).IndexOfAny(['|', '\\', '/', '"', '<', '>', '*', '?', ':', ';', '=', '`']) >= 0)
            problems.Add("Tiền tố / dấu đầu cuối không dùng các ký tự | \\ / \" < > * ? : ; = `.");
        return problems;
    }

    /// <summary>The deliverable name for a section: sequential (prefix + number) or, with <see cref="ByStation"/>,
    /// prefix + the formatted station.</summary>
    public string NameAt(int index, double station) => ByStation
        ? Prefix + FormatStation(station)
        : Prefix + (Start + index * Step).ToString(Inv);

    /// <summary>Format a station (metres) as "Km{0}+{1}" where {0}=floor(s/1000) and {1}=the remainder as "000",
    /// or "000.0" when it has a fractional part (1250.0 → Km1+250); negative stations clamp to 0.</summary>
    public static string FormatStation(double s)
    {
        // Rounding comes before clamping and flooring. So 999.96 rounds to 1000.0 and yields
        // Km1+000, while 1250.37 becomes 1250.4 and yields Km1+250.4.
        var clamped = Math.Round(s, 1);   // 0.1 m precision
        if (clamped < 0) clamped = 0;
        // The epsilon stops a quotient just below a whole number from flooring one kilometre too
        // low.
        var km = (long)Math.Floor(clamped / 1000 + 1e-9);
        var rem = clamped - km * 1000L;
        var vvv = Math.Abs(rem - Math.Round(rem)) < 0.05 ? Math.Round(rem).ToString("000", Inv) : rem.ToString("000.0", Inv);
        return $"Km{km}+{vvv}";
    }

    public string Next(IEnumerable<string> names, double station = 0)
    {
        var list = names.ToList();
        string candidate;
        if (ByStation) { candidate = Prefix + FormatStation(station); }
        else
        {
            int? max = null;
            // Only names made of Prefix followed by plain digits count, since NumberStyles.None
            // rejects signs and spaces. With prefix S and names S1, S3 and S3a, the maximum is 3
            // and Step 1 proposes S4. When nothing matches, the name falls back to Start.
            foreach (var n in list)
                if (n.StartsWith(Prefix, StringComparison.Ordinal) && int.TryParse(n.Substring(Prefix.Length), NumberStyles.None, Inv, out var v))
                    max = Math.Max(max ?? v, v);
            candidate = Prefix + (max is { } m ? m + Step : Start).ToString(Inv);
        }
        return Unique(candidate, list);
    }

    /// <summary>Two sections may not share a name - append letters (S{N}a), then (2)… until unique.</summary>
    public static string Unique(string name, ICollection<string> used)
    {
        if (!used.Contains(name)) return name;
        // If S4 and S4a are used, this returns S4b. Once S4z is taken, S4(2), S4(3) and so on are
        // tried.
        for (var c = 'a'; c <= 'z'; c++) { var cand = name + c; if (!used.Contains(cand)) return cand; }
        for (var i = 2; ; i++) { var cand = $"{name}({i})"; if (!used.Contains(cand)) return cand; }
    }

    public string Sample(double station = 20) =>
        NameAt(0, 0) + " … " + NameAt(0, 0) + EndMark + ", " + NameAt(1, station) + ", " + NameAt(2, station * 2) + " …";
}
