/*
 * Maps CAD layer names to scene roles and overlay materials. Kinds and Zones are the tables given
 * to crews, and RoleOf is the lookup everything else relies on. RoleOf checks the prefix and sends
 * every VUNG suffix to the terrain overlay role. Otherwise it squashes the suffix to bare
 * upper-case letters and digits before the dictionary lookup. OverlayMaterial first calls RoleOf,
 * then resolves the zone suffix against the scene material list and a few synonyms.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// The ZALDELIA3D_ layer naming contract: lines on those layers map to a <see cref="SceneRole"/>;
/// ZALDELIA3D_VUNG* layers are terrain-overlay zones. Any other layer has no role.
/// </summary>
public static class SceneLayers
{
    /// <summary>All recognized layers live under this prefix.</summary>
    public const string Prefix = "ZALDELIA3D_";

    /// <summary>One row of the crew-facing layer table: keyword/label shown, layer name written, color used.</summary>
    public sealed record StandardLayer(string Keyword, string Label, string Layer, short Color);

    /// <summary>The standard layers handed to the site crews.</summary>
    public static IReadOnlyList<StandardLayer> Kinds { get; } =
    [
        new("Duong", "Tim đường", Prefix + "DUONG", 40),
        new("Mepduong", "Mép đường", Prefix + "MEPDUONG", 41),
        new("Nuoc", "Ao / hồ (vùng kín)", Prefix + "NUOC", 5),
        new("Moongnuoc", "Mép nước moong (vùng kín)", Prefix + "MOONGNUOC", 150),
        new("Suoi", "Suối (tuyến)", Prefix + "SUOI", 4),
        new("Ranh", "Rãnh thoát nước", Prefix + "RANH", 8),
        new("Nha", "Nhà (vùng kín)", Prefix + "NHA", 1),
        new("Cay", "Cây / vùng cây", Prefix + "CAY", 3),
        new("Meptaluy", "Mép taluy", Prefix + "MEPTALUY", 6),
        new("Chantaluy", "Chân taluy", Prefix + "CHANTALUY", 211),
        new("Diadanh", "Tên địa danh (chữ)", Prefix + "DIADANH", 7),
        new("Thamchieu", "Nét tham chiếu (gán bên Blender)", Prefix + "THAMCHIEU", 9),
        new("Vung", "Vùng vật liệu (vùng kín) …", Prefix + "VUNG_", 30),
    ];

    /// <summary>The material zone layers.</summary>
    public static IReadOnlyList<StandardLayer> Zones { get; } =
    [
        new("Baithai", "Bãi thải", Prefix + "VUNG_dat_thai", 32),
        new("Than", "Than", Prefix + "VUNG_than", 250),
        new("San", "Sân bê tông", Prefix + "VUNG_san", 254),
        new("Da", "Đá / taluy", Prefix + "VUNG_da_taluy", 33),
        new("Co", "Đất cỏ", Prefix + "VUNG_dat_co", 82),
        new("Duong", "Mặt đường", Prefix + "VUNG_duong", 251),
        new("Nennha", "Nền nhà", Prefix + "VUNG_nen_nha", 253),
    ];

    /// <summary>Squashed layer suffix → role.</summary>
    private static readonly Dictionary<string, SceneRole> Roles = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // tim đường
        ["DUONG"] = SceneRole.Road,
        ["TIMDUONG"] = SceneRole.Road,
        ["MEPDUONG"] = SceneRole.RoadEdge,
        // sông ngòi / ao hồ
        ["SUOI"] = SceneRole.Water,
        ["NUOC"] = SceneRole.Water,
        ["AOHO"] = SceneRole.Water,
        ["HO"] = SceneRole.Water,
        ["MOONGNUOC"] = SceneRole.Water,
        ["RANH"] = SceneRole.Ditch,
        // nhà cửa
        ["NHA"] = SceneRole.Building,
        // cây
        ["CAY"] = SceneRole.Tree,
        ["VUNGCAY"] = SceneRole.Tree,
        ["HANGCAY"] = SceneRole.Tree,
        // taluy
        ["MEPTALUY"] = SceneRole.SlopeTop,
        ["CHANTALUY"] = SceneRole.SlopeToe,
        // rào, tường
        ["RAO"] = SceneRole.Fence,
        ["TUONG"] = SceneRole.Wall,
        // text + reference
        ["DIADANH"] = SceneRole.Label,
        ["THAMCHIEU"] = SceneRole.Reference,
        ["REF"] = SceneRole.Reference,
    };

    /// <summary>The role a ZALDELIA3D_ layer names, or null if it names none.</summary>
    public static SceneRole? RoleOf(string layer)
    {
        // A null layer, or a layer without the prefix in any letter case, has no role.
        if (layer == null || !layer.StartsWith(Prefix, System.StringComparison.OrdinalIgnoreCase))
            return null;
        var suffix = layer[Prefix.Length..];
        // Every suffix starting with VUNG in any case is an overlay zone, whatever follows it.
        // This test runs before the dictionary, so such a suffix never reaches the Roles lookup.
        if (suffix.StartsWith("VUNG", System.StringComparison.OrdinalIgnoreCase))
            return SceneRole.TerrainOverlay;
        // Squashing makes separators and case irrelevant: "ZALDELIA3D_Mep-Duong" gives suffix
        // "Mep-Duong", squashed to "MEPDUONG", which maps to RoadEdge. A suffix missing from the
        // table yields null.
        var key = Squash(suffix);
        return Roles.TryGetValue(key, out var role) ? role : null;
    }

    /// <summary>
    /// Which scene material a ZALDELIA3D_VUNG_* layer names — null if the suffix resolves to no known material.
    /// </summary>
    public static string OverlayMaterial(string layer)
    {
        // Going through RoleOf guarantees the layer is non-null and starts with the prefix
        // followed by VUNG, so the slice below cannot run out of range.
        if (RoleOf(layer) != SceneRole.TerrainOverlay)
            return null;
        var suffix = layer[(Prefix.Length + "VUNG".Length)..].TrimStart('_', '-', ' ');
        if (suffix.StartsWith("ZALDELIA_", System.StringComparison.OrdinalIgnoreCase))
            suffix = suffix[4..];
        var key = Squash(suffix);
        // A bare zone layer such as "ZALDELIA3D_VUNG_" leaves nothing after squashing, so it names
        // no material.
        if (key.Length == 0)
            return null;
        foreach (var m in SceneMaterials.All)
            if (Squash(m.Name[4..]).Equals(key, System.StringComparison.OrdinalIgnoreCase))
                return m.Name;
        // Synonyms for the zone materials.
        return key switch
        {
            "BAITHAI" or "DATDA" => "ZALDELIA_dat_thai",
            "DA" => "ZALDELIA_da_taluy",
            "CO" => "ZALDELIA_dat_co",
            _ => null,
        };
    }

    /// <summary>Letters and digits only, upper-cased.</summary>
    private static string Squash(string s) =>
        new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
}
