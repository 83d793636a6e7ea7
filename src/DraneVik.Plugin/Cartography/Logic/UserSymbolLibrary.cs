using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.Layers.Logic;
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

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>"u_" and the name without diacritics, other characters as "_": "Cột điện" → u_cot_dien.</summary>
    public static string KeyFromName(string name) => "u_" + LayerStandard.ToToken(name).ToLowerInvariant();

    /// <summary>Writes the symbol's file (replacing one of the same key) and returns its path.</summary>
    public static string Save(UserSymbolDef def)
    {
        var path = PathOf(def.Key);
        SettingsStore.WriteText(path, JsonSerializer.Serialize(def, Json));
        return path;
    }

    public static void Delete(string key) => File.Delete(PathOf(key));

    /// <summary>Writes the symbols as one bundle file.</summary>
    public static void Export(IEnumerable<UserSymbolDef> defs, string path) =>
        SettingsStore.WriteText(path, JsonSerializer.Serialize(new UserSymbolBundle { Symbols = defs.ToList() }, Json));

    /// <summary>
    /// Saves the symbols of a bundle file (or of one symbol file) into the library; invalid ones
    /// go to <paramref name="note"/>. Returns how many were new and how many replaced a symbol of
    /// the same key.
    /// </summary>
    public static (int Added, int Replaced) Import(string file, List<string> note)
    {
        int added = 0, replaced = 0;
        List<UserSymbolDef> defs;
        try
        {
            var text = File.ReadAllText(file);
            var bundle = JsonSerializer.Deserialize<UserSymbolBundle>(text);
            defs = bundle is { Symbols.Count: > 0 } ? bundle.Symbols : [JsonSerializer.Deserialize<UserSymbolDef>(text)];
        }
        catch (JsonException ex) { throw new ArgumentException(ex.Message, ex); }
        foreach (var def in defs)
        {
            var issues = def?.Validate() ?? ["mục trống"];
            if (issues.Count > 0) { note.Add(Path.GetFileName(file) + ": " + string.Join(" ", issues)); continue; }
            if (File.Exists(PathOf(def!.Key))) replaced++; else added++;
            Save(def);
        }
        return (added, replaced);
    }

    /// <summary>Bounding box of the points of the shapes (circles with their radius); null when there are none.</summary>
    public static (double MinX, double MinY, double MaxX, double MaxY)? Extents(IEnumerable<RawPrim> prims)
    {
        var pts = prims.SelectMany(p => p.Kind == SymPrimKind.Circle
            ? p.Pts.SelectMany(c => new[] { (c.X - p.R, c.Y - p.R), (c.X + p.R, c.Y + p.R) })
            : p.Pts).ToList();
        if (pts.Count == 0) return null;
        return (pts.Min(q => q.Item1), pts.Min(q => q.Item2), pts.Max(q => q.Item1), pts.Max(q => q.Item2));
    }

    /// <summary>Shapes moved so that (<paramref name="x0"/>, <paramref name="y0"/>) is the origin and divided by <paramref name="scale"/>.</summary>
    public static IEnumerable<SymPrim> Normalize(IEnumerable<RawPrim> raw, double x0, double y0, double scale)
    {
        (double X, double Y) P((double X, double Y) q) => ((q.X - x0) / scale, (q.Y - y0) / scale);
        foreach (var r in raw)
        {
            var pts = r.Pts.Select(P).ToArray();
            yield return r.Kind switch
            {
                SymPrimKind.Line => new SymPrim(r.Kind, pts[0].X, pts[0].Y, pts[1].X, pts[1].Y),
                SymPrimKind.Circle or SymPrimKind.Text => new SymPrim(r.Kind, pts[0].X, pts[0].Y, R: r.R / scale, Filled: r.Filled, Text: r.Text),
                _ => new SymPrim(r.Kind, Filled: r.Filled, Pts: pts, Closed: r.Closed),
            };
        }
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
