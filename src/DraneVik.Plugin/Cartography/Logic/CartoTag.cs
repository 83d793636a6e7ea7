using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// The short texts that map symbols keep on the drawing: the group tag of a placed symbol
/// ("TD:BV|LINE|3f2a…") and the settings blob "key=value;key=value" with '%', ';' and '=' escaped
/// as %XX, read back with typed lookups that fall back to a default.
/// </summary>
public static class CartoTag
{
    public const string Prefix = "TD:BV";
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>A new tag for a symbol of the given kind.</summary>
    public static string New(CartoKind kind) =>
        $"{Prefix}|{kind.ToString().ToUpperInvariant()}|{Guid.NewGuid().ToString("N").Substring(0, 12)}";

    /// <summary>Reads a tag made by <see cref="New"/>; false for any other text.</summary>
    public static bool TryParse(string? tag, out CartoKind kind, out string id)
    {
        kind = default; id = "";
        var parts = (tag ?? "").Split('|');
        if (parts.Length != 3 || parts[0] != Prefix || parts[2].Length == 0) return false;
        if (!Enum.TryParse(parts[1], true, out kind) || !Enum.IsDefined(typeof(CartoKind), kind)) return false;
        id = parts[2];
        return true;
    }

    public static string Format(Dictionary<string, string> values) =>
        string.Join(";", values.Select(kv => Escape(kv.Key) + "=" + Escape(kv.Value ?? "")));

    public static Dictionary<string, string> Parse(string? text)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var part in (text ?? "").Split(';'))
        {
            int eq = part.IndexOf('=');
            if (eq <= 0) continue;
            d[Unescape(part.Substring(0, eq).Trim())] = Unescape(part.Substring(eq + 1));
        }
        return d;
    }

    public static string Str(IReadOnlyDictionary<string, string> kv, string key, string fallback = "") =>
        kv.TryGetValue(key, out var v) ? v : fallback;

    public static int Int(IReadOnlyDictionary<string, string> kv, string key, int fallback) =>
        kv.TryGetValue(key, out var v) && int.TryParse(v, NumberStyles.Integer, Inv, out var i) ? i : fallback;

    public static double Num(IReadOnlyDictionary<string, string> kv, string key, double fallback) =>
        kv.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, Inv, out var x)
            && !double.IsNaN(x) && !double.IsInfinity(x) ? x : fallback;

    /// <summary>A number as invariant text that reads back to the same value.</summary>
    public static string N(double v) => v.ToString("R", Inv);

    private static string Escape(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s) sb.Append(c is '%' or ';' or '=' ? "%" + ((int)c).ToString("X2", Inv) : c.ToString());
        return sb.ToString();
    }

    private static string Unescape(string s)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '%' && i + 2 < s.Length && int.TryParse(s.Substring(i + 1, 2), NumberStyles.HexNumber, Inv, out var c))
            { sb.Append((char)c); i += 2; }
            else sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
