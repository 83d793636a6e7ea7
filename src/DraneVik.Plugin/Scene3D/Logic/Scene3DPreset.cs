/*
 * Saves, loads and applies reusable 3D export setups: a layer-to-role table, a
 * block/layer-to-tree-group map and a copy of the export options, stored as indented JSON. Capture
 * copies the current setup and blanks the drawing-owned fields; ToJson writes it with the tree map
 * at top level. FromJson reads a file leniently, dropping unknown roles and unknown tree groups
 * with warnings. OptionsFor and Apply bring a loaded preset back onto a drawing. They keep the
 * drawing's view points and sun time and fall back to the name guess for layers the preset lacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using DraneVik.Plugin.Core;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>One drawing layer's resolved role: whether it came from the preset, plus the name guess.</summary>
public sealed record LayerRoleAssignment(string Layer, SceneRole Role, bool FromPreset, SceneRole Guessed);

/// <summary>File-backed 3D export setup: the reusable part of a scene — layer roles,
/// tree grouping, export + placement options — saveable as a .json and shareable between
/// workstations.
///
/// <para>File: {"Format":"zaldelia3d-preset","Version":1,"Name","Layers":{name:role},"TreeMap":{block:group},
/// "Options":{…same names as Scene3DOptions, minus TreeMap, ViewPoints and SunTime…}}.
/// Unknown keys are ignored; fields the file omits keep the plugin's defaults.</para>
///
/// <para>A TreeMap value outside the preset's tree groups is dropped with a warning, so that
/// block / layer falls back to the default grouping.</para>
/// </summary>
public sealed class Scene3DPreset
{
    public const string Format = "zaldelia3d-preset";
    public const int Version = 1;

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        PropertyNameCaseInsensitive = true,
    };

    public string Name { get; set; } = "";

    /// <summary>
    /// Layer names match ignoring case, so "CAY" and "cay" share one entry and the last one written
    /// wins.
    /// </summary>
    public Dictionary<string, SceneRole> Layers { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>the full export/option setup. ViewPoints and SunTime are the drawing's:
    /// <see cref="Capture"/> clears them, <see cref="ToJson"/> leaves them out and
    /// <see cref="OptionsFor"/> takes the current drawing's — see <see cref="DrawingFields"/>.</summary>
    public Scene3DOptions Options { get; set; } = new();

    /// <summary>block / layer → tree group (a shortcut onto Options.TreeMap).</summary>
    public Dictionary<string, string> TreeMap => Options.TreeMap;

    /// <summary>the option keys that belong to the drawing — a preset never carries them.</summary>
    public static readonly string[] DrawingFields = ["ViewPoints", "SunTime"];

    public static string Folder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "DraneVik", "xuat3d-mau");

    /// <summary>Current layer roles + tree grouping — no drawing state.</summary>
    public static Scene3DPreset Capture(string name,
        IEnumerable<KeyValuePair<string, SceneRole>> layers, Scene3DOptions options)
    {
        var p = new Scene3DPreset { Name = name, Options = Clone(options) };
        p.Options.ViewPoints = new();                   // drawing-only — a file must not carry them
        p.Options.SunTime = "";                         // per-drawing clock override
        foreach (var kv in layers)
            if (!string.IsNullOrWhiteSpace(kv.Key)) p.Layers[kv.Key.Trim()] = kv.Value;
        return p;
    }

    /// <summary>The preset's options, with the current drawing's ViewPoints + SunTime kept.</summary>
    public Scene3DOptions OptionsFor(Scene3DOptions current)
    {
        var clone = Clone(Options);
        // View points are copied field by field, so later edits to the returned options don't
        // change the drawing's own list.
        clone.ViewPoints = current.ViewPoints.Select(v => new ViewPoint
        { Name = v.Name, X = v.X, Y = v.Y, TX = v.TX, TY = v.TY,
          EyeHeight = v.EyeHeight, Lens = v.Lens }).ToList();  // keep the drawing's camera marks
        clone.SunTime = current.SunTime;                        // per-drawing compass clock
        return clone;
    }

    private static Scene3DOptions Clone(Scene3DOptions o)
    {
        // serialize→deserialize gives a fully independent graph (TreeMap, every nested object…),
        // so no stale reference survives into the drawing.
        var clone = JsonSerializer.Deserialize<Scene3DOptions>(JsonSerializer.Serialize(o, Json), Json) ?? new();
        // TreeMap is the one ignore-case map; rebuild it rather than trust the copy to keep the comparer.
        clone.TreeMap = new Dictionary<string, string>(o.TreeMap ?? new(), StringComparer.OrdinalIgnoreCase);
        // A copy with no tree groups gets the defaults, so TreeMap values always have groups to be
        // checked against.
        if (clone.TreeGroups is not { Count: > 0 }) clone.TreeGroups = Scene3DOptions.DefaultTreeGroups();
        return clone;
    }

    public string ToJson()
    {
        var root = new JsonObject { ["Format"] = Format, ["Version"] = Version, ["Name"] = Name };
        var layers = new JsonObject();
        // Layers and tree-map keys are sorted ignoring case, so saving the same preset twice gives
        // identical text.
        foreach (var kv in Layers.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase))
            layers[kv.Key] = SceneRoles.Key(kv.Value);
        root["Layers"] = layers;
        var tmap = new JsonObject();
        foreach (var kv in TreeMap.OrderBy(k => k.Key, StringComparer.OrdinalIgnoreCase)) tmap[kv.Key] = kv.Value;
        root["TreeMap"] = tmap;                       // at top level — handy for plain-JSON sharing
        // Options are serialized whole, then the keys the file must not carry are removed from the
        // resulting object.
        var optsNode = JsonSerializer.SerializeToNode(Options, Json);
        if (optsNode is JsonObject o)
        {
            o.Remove("TreeMap"); // top-level TreeMap is canonical
            foreach (var drag in DrawingFields) o.Remove(drag); // ViewPoints + SunTime are the DRAWING's
        }
        root["Options"] = optsNode;
        return root.ToJsonString(Json);
    }

    /// <summary>Throws <see cref="FormatException"/> when the text isn't a preset; skips (and
    /// reports) layers whose role string isn't one we know and tree-map entries whose group the
    /// preset doesn't define. The top-level TreeMap, when present, replaces the one inside Options.</summary>
    public static Scene3DPreset FromJson(string json, List<string>? warnings = null)
    {
        JsonObject root;
        // Text parsing to a non-object, such as [1] or null, is rejected, and malformed JSON is
        // rethrown as FormatException, so callers catch one exception type.
        try { root = JsonNode.Parse(json) as JsonObject ?? throw new FormatException("Tệp mẫu xuất 3D không đúng dạng (không phải đối tượng JSON)."); }
        catch (JsonException e) { throw new FormatException("Tệp mẫu xuất 3D hỏng: " + e.Message, e); }

        var format = Str(Get(root, "Format"));
        // A missing Format is accepted; only a different value, compared ignoring case, is
        // refused.
        if (format is not null && !string.Equals(format, Format, StringComparison.OrdinalIgnoreCase))
            throw new FormatException($"Tệp không phải mẫu xuất 3D (Format = \"{format}\").");

        var p = new Scene3DPreset { Name = Str(Get(root, "Name")) ?? "" };

        // Options that fail to deserialize don't fail the load: the preset falls back to default
        // options and adds a warning.
        try
        {
            if (Get(root, "Options") is JsonObject opts)
                p.Options = JsonSerializer.Deserialize<Scene3DOptions>(opts, Json) ?? new();
        }
        catch (JsonException e)
        {
            warnings?.Add($"Mẫu \"{p.Name}\": thông số hỏng, dùng mặc định ({e.Message}).");
            p.Options = new();
        }
        // Default groups must be in place before the TreeMap check below, which would otherwise
        // drop every entry.
        if (p.Options.TreeGroups is null || p.Options.TreeGroups.Count == 0) p.Options.TreeGroups = Scene3DOptions.DefaultTreeGroups();
        EnsureIgnoreCase(p.Options);

        if (Get(root, "Layers") is JsonObject layers)
        {
            var bad = new List<string>();
            foreach (var kv in layers)
            {
                // Names are trimmed to match how Capture and Apply key them; blank names are
                // skipped silently.
                var layer = kv.Key.Trim();
                if (layer.Length == 0) continue;
                var role = Str(kv.Value);
                // A role TryParse rejects, including a number or boolean that Str turned into its
                // JSON text, is collected with its text for the warning instead of being stored.
                if (SceneRoles.TryParse(role, out var r)) p.Layers[layer] = r;
                else bad.Add($"{layer} = \"{role}\"");
            }
            if (bad.Count > 0)
                warnings?.Add($"Mẫu \"{p.Name}\": bỏ qua {bad.Count} layer có vai trò lạ ({Short(bad)}) — các layer này dùng gợi ý theo tên.");
        }

        // A top-level TreeMap replaces the one loaded from Options rather than merging with it;
        // entries with a blank key or an object, array or null value are skipped, and keys and
        // groups are trimmed.
        if (Get(root, "TreeMap") is JsonObject map)
        {
            p.Options.TreeMap.Clear(); // the preset's own top-level map is canonical over whatever Options.TreeMap loaded
        }
        if (Get(root, "TreeMap") is JsonObject tm)
            foreach (var kv in tm) { var v = Str(kv.Value); if (kv.Key.Trim().Length > 0 && v is not null) p.Options.TreeMap[kv.Key.Trim()] = v.Trim(); }

        // Each entry must name a defined group key, ignoring case; e.g. with groups A and B, an
        // entry Palm → C is removed and Palm is listed in the warning.
        var groups = new HashSet<string>(p.Options.TreeGroups.Select(t => t.Key), StringComparer.OrdinalIgnoreCase);
        var dropped = p.Options.TreeMap.Where(kv => !groups.Contains(kv.Value)).Select(kv => kv.Key).ToList();
        foreach (var b in dropped) p.Options.TreeMap.Remove(b);
        if (dropped.Count > 0)
            warnings?.Add($"Mẫu \"{p.Name}\": bỏ qua {dropped.Count} block / layer có nhóm cây lạ ({Short(dropped)}) — dùng nhóm mặc định.");
        return p;
    }

    /// <summary>
    /// Written as UTF-8 without a byte-order mark.
    /// </summary>
    public void Save(string path) => SettingsStore.WriteText(path, ToJson(), new UTF8Encoding(false));

    public static Scene3DPreset Load(string path, List<string>? warnings = null) =>
        FromJson(File.ReadAllText(path, Encoding.UTF8), warnings);

    public static string FileNameFor(string name)
    {
        var bad = Path.GetInvalidFileNameChars();
        // Invalid characters become '_' and surrounding spaces and dots are trimmed, e.g. "
        // Plaza/v2. " gives "Plaza_v2.json"; a name left empty gives "mau.json".
        var s = new string(name.Trim().Select(ch => Array.IndexOf(bad, ch) >= 0 ? '_' : ch).ToArray()).Trim(' ', '.');
        return (s.Length == 0 ? "mau" : s) + ".json";
    }

    /// <summary>What the Xuất3D command filled in: for each drawing layer the role it got, whether
    /// the preset knew this layer, and the name guess.</summary>
    public IReadOnlyList<LayerRoleAssignment> Apply(IEnumerable<(string Layer, LayerCounts Counts)> layers) =>
        Apply(this, layers);

    /// <summary>Resolve a saved layer→role table against the drawing — roles travel with the
    /// LAYER NAME, so "đoán lại" does not guess again. Layers the preset has never seen fall
    /// back to the name guess.</summary>
    public static IReadOnlyList<LayerRoleAssignment> Apply(Scene3DPreset preset, IEnumerable<(string Layer, LayerCounts Counts)> layers)
    {
        var list = new List<LayerRoleAssignment>();
        foreach (var (layer, counts) in layers)
        {
            // The guess is made even when the preset has a role, so each assignment carries both
            // the chosen role and the guess.
            var guessed = LayerRoleGuess.Guess(layer, counts);
            // A null preset gives every layer its guessed role; the lookup trims the name and
            // ignores case through the Layers comparer.
            if (preset is not null && preset.Layers.TryGetValue(layer.Trim(), out var saved))  // name-case-sloppy map still reuses old work
                list.Add(new LayerRoleAssignment(layer, saved, FromPreset: true, Guessed: guessed));
            else
                list.Add(new LayerRoleAssignment(layer, guessed, false, guessed));
        }
        return list;
    }

    /// <summary>System.Text.Json builds TreeMap with the default (case-sensitive) comparer;
    /// rebuild it ignore-case so block / layer names match whatever their case.</summary>
    private static void EnsureIgnoreCase(Scene3DOptions o)
    {
        if (o.TreeMap is null) { o.TreeMap = new(StringComparer.OrdinalIgnoreCase); return; }
        if (ReferenceEquals(o.TreeMap.Comparer, StringComparer.OrdinalIgnoreCase)) return;
        var rebuilt = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys differing only in case collapse into one entry; the later one in enumeration order
        // wins.
        foreach (var kv in o.TreeMap) rebuilt[kv.Key] = kv.Value; // last write wins, case ignored
        o.TreeMap = rebuilt;
    }

    private static JsonNode? Get(JsonObject o, string name)
    {
        // An exact key match is tried first; otherwise the first key equal ignoring case, in
        // document order, is used.
        if (o.TryGetPropertyValue(name, out var n)) return n;
        foreach (var kv in o) if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    private static string? Str(JsonNode? n)
    {
        // Objects, arrays and JSON null give null; a number or boolean gives its JSON text, e.g. 3
        // gives "3".
        if (n is not JsonValue v) return null;
        return v.TryGetValue<string>(out var s) ? s : v.ToJsonString();
    }

    /// <summary>
    /// At most five items are listed; e.g. seven items give the first five followed by ", …".
    /// </summary>
    private static string Short(List<string> items) =>
        string.Join(", ", items.Take(5)) + (items.Count > 5 ? ", …" : "");
}
