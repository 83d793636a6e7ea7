using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>
/// The user's own map symbols: one JSON file per symbol (<see cref="UserSymbolDef"/>) in
/// %AppData%\DraneVik\ky-hieu, named by its key.
/// </summary>
public static class UserSymbolLibrary
{
    private static readonly Regex KeyRx = new("^u_[a-z0-9_]+$", RegexOptions.Compiled);

    public static string Folder => Path.Combine(SettingsStore.Folder, "ky-hieu");

    public static string PathOf(string key) => Path.Combine(Folder, key + ".json");

    /// <summary>A key "u_" followed by lower-case letters, digits and underscores.</summary>
    public static bool ValidKey(string? key) => key is not null && KeyRx.IsMatch(key);

    /// <summary>Every valid symbol file, by key; the problems of the others go to <paramref name="errors"/>.</summary>
    public static List<UserSymbolDef> LoadAll(List<string>? errors = null)
    {
        var list = new List<UserSymbolDef>();
        if (!Directory.Exists(Folder)) return list;
        foreach (var file in Directory.GetFiles(Folder, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var def = JsonSerializer.Deserialize<UserSymbolDef>(File.ReadAllText(file));
                var issues = def?.Validate() ?? ["tệp trống"];
                if (issues.Count == 0) list.Add(def!);
                else errors?.Add(Path.GetFileName(file) + ": " + string.Join(" ", issues));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
            {
                errors?.Add(Path.GetFileName(file) + ": " + ex.Message);
            }
        }
        return list;
    }

    /// <summary>The user's point symbols; none when the library cannot be read.</summary>
    public static List<MapSymbol> SafePointSymbols() => Safe(d => !d.IsLine, d => d.ToPointSymbol());

    /// <summary>The user's line styles; none when the library cannot be read.</summary>
    public static List<LineStyle> SafeLineStyles() => Safe(d => d.IsLine, d => d.ToLineStyle());

    private static List<T> Safe<T>(Func<UserSymbolDef, bool> which, Func<UserSymbolDef, T> make)
    {
        try { return LoadAll().Where(which).Select(make).ToList(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error("Không đọc được thư viện ký hiệu " + Folder, ex);
            return [];
        }
    }
}
