using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>File names of the plotted sheets.</summary>
public static class FileNameBuilder
{
    private static readonly char[] Bad = Path.GetInvalidFileNameChars().Concat(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }).Distinct().ToArray();

    /// <summary>A name Windows accepts: forbidden characters become '_', and trailing dots and blanks go; "_" when nothing is left.</summary>
    public static string Sanitize(string? name)
    {
        var s = new string((name ?? "").Select(c => Bad.Contains(c) || char.IsControl(c) ? '_' : c).ToArray()).Trim().TrimEnd('.', ' ');
        return s.Length == 0 ? "_" : s;
    }

    public const string DefaultSheetTemplate = "{DWG}_{STT}";
    public const string DefaultMergedTemplate = "{DWG}";

    /// <summary>Name templates offered for the sheets: {DWG}, {STT}, {LAYOUT}, {KHO}, {NGAY}, {ATT:TAG}.</summary>
    public static IReadOnlyList<string> SheetTemplates { get; } = new[]
    {
        DefaultSheetTemplate, "{STT}", "{DWG}_{LAYOUT}_{STT}", "{DWG}_{KHO}_{STT}", "{DWG}_{STT}_{NGAY}", "{ATT:SO_HIEU}",
    };

    public static IReadOnlyList<string> MergedTemplates { get; } = new[] { DefaultMergedTemplate, "{DWG}_{NGAY}", "{DWG} - tổng hợp" };

    /// <summary>What one name is made of: drawing, sheet number (of MaxNumber), space, paper, time, title-block attributes.</summary>
    public sealed record Context(string Dwg, int Number, int MaxNumber, string Space, string Paper, DateTime Time,
        IReadOnlyDictionary<string, string>? Attributes = null);

    private static readonly Regex Token = new(@"\{([A-Za-z]+)(?::([^}]+))?\}");

    /// <summary>
    /// The template with its tokens filled in and sanitized: {STT} has two digits, three from 100
    /// sheets on; {NGAY} is yyyyMMdd; an unknown token or attribute stays as written. A blank
    /// template is {DWG}_{STT}.
    /// </summary>
    public static string Render(string? template, Context c)
    {
        if (string.IsNullOrWhiteSpace(template)) template = DefaultSheetTemplate;
        string text = Token.Replace(template!, m => m.Groups[1].Value.ToUpperInvariant() switch
        {
            "DWG" => c.Dwg,
            "STT" => c.Number.ToString(c.MaxNumber >= 100 ? "000" : "00", CultureInfo.InvariantCulture),
            "NGAY" => c.Time.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            "LAYOUT" => c.Space,
            "KHO" => c.Paper,
            "ATT" when m.Groups[2].Success && c.Attributes != null
                && c.Attributes.FirstOrDefault(a => string.Equals(a.Key, m.Groups[2].Value, StringComparison.OrdinalIgnoreCase)) is { Key: not null } a => a.Value,
            _ => m.Value,
        });
        return Sanitize(text);
    }

    /// <summary>The names in order, a repeated one (ignoring case) suffixed _2, _3…</summary>
    public static List<string> MakeUnique(IEnumerable<string> names)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        foreach (string name in names)
        {
            string n = name;
            for (int k = 2; !used.Add(n); k++) n = name + "_" + k;
            result.Add(n);
        }
        return result;
    }

    /// <summary>
    /// The names cut so that folder\name + extension, with <paramref name="maxLength"/> characters
    /// kept free, stays under <paramref name="pathLimit"/>; null when the folder leaves no room for
    /// a name of 8 characters. Cut names stay unique.
    /// </summary>
    public static List<string>? FitToFolder(List<string> names, string folder, string extension, int maxLength, int pathLimit)
    {
        int room = pathLimit - 1 - folder.TrimEnd('\\', '/').Length - 1 - extension.Length - maxLength;
        if (room < 8) return null;
        if (names.All(n => n.Length <= room)) return names;
        // Cut names keep 4 characters free for the _N that MakeUnique may add.
        return MakeUnique(names.Select(n => n.Length <= room ? n : n.Substring(0, room - 4).TrimEnd('.', ' ')));
    }
}
