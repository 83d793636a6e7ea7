/*
 * Defines the roles a drawing object can take, a single table that turns each role into a stored
 * key and a display label and back, and the records that carry lines, placed symbols and texts
 * read from a drawing. Readers fill a SceneInput with these records plus optional terrain, points
 * and a region. The scene build then consumes that SceneInput, using SceneRoles to decide how each
 * record is treated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>Vai trò đối tượng — suy mặc định từ lớp AutoCAD, có thể ghi đè qua bảng lớp (<see cref="LayerRoleMap"/>).</summary>
public enum SceneRole
{
    Ignore, TerrainPoint, Contour, Breakline, SlopeTop, SlopeToe,
    Road, RoadEdge, Water, Ditch, Building, BuildingLabel,
    Fence, Wall, Tree, Shrub, Pole, PowerLine, Conveyor, Rail,
    Boundary, Label, TerrainOverlay, Reference,
    Skip = Ignore, TreeInstance = Tree, PoleInstance = Pole, PylonInstance = Pole, Light = Pole
}

/// <summary>Bảng vai trò (dùng chung DWG + UI, tránh lệch chuỗi). Giá trị key lưu bản đồ lớp.</summary>
public static class SceneRoles
{
    /// <summary>
    /// Each role appears once here. The row order becomes the order of All. Key and Name call
    /// First, so a role left out of this table makes them throw InvalidOperationException.
    /// </summary>
    private static readonly (SceneRole Role, string Key, string Label)[] Table =
    {
        (SceneRole.Ignore, "ignore", "Bỏ qua"),
        (SceneRole.TerrainPoint, "terrain_point", "Điểm cos địa hình"),
        (SceneRole.Contour, "contour", "Đồng mức"),
        (SceneRole.Breakline, "breakline", "Đường gãy địa hình"),
        (SceneRole.SlopeTop, "slope_top", "Mép taluy / mép tầng"),
        (SceneRole.SlopeToe, "slope_toe", "Chân taluy / chân tầng"),
        (SceneRole.Road, "road", "Đường (mặt / tim)"),
        (SceneRole.RoadEdge, "road_edge", "Mép đường"),
        (SceneRole.Water, "water", "Mặt nước / suối"),
        (SceneRole.Ditch, "ditch", "Rãnh thoát nước"),
        (SceneRole.Building, "building", "Nhà / công trình"),
        (SceneRole.BuildingLabel, "building_label", "Tên công trình"),
        (SceneRole.Fence, "fence", "Hàng rào"),
        (SceneRole.Wall, "wall", "Tường chắn / kè"),
        (SceneRole.Tree, "tree", "Cây / vùng cây"),
        (SceneRole.Shrub, "shrub", "Cây bụi / bồn hoa"),
        (SceneRole.Pole, "pole", "Cột điện / đèn"),
        (SceneRole.PowerLine, "power_line", "Đường dây điện"),
        (SceneRole.Conveyor, "conveyor", "Băng tải"),
        (SceneRole.Rail, "rail", "Đường sắt"),
        (SceneRole.Boundary, "boundary", "Ranh giới"),
        (SceneRole.Label, "label", "Nhãn chữ"),
        (SceneRole.TerrainOverlay, "terrain_overlay", "Vùng vật liệu (phủ địa hình)"),
        (SceneRole.Reference, "ref", "Nét tham chiếu (gán bên Blender)"),
    };

    /// <summary>
    /// Built once when the type initializes, so every caller gets the same list, ordered as in
    /// Table.
    /// </summary>
    public static IReadOnlyList<SceneRole> All { get; } = Table.Select(t => t.Role).ToList();
    public static string Key(SceneRole r) => Table.First(t => t.Role == r).Key;
    public static string Name(SceneRole r) => Table.First(t => t.Role == r).Label;

    /// <summary>
    /// Matching trims the input and ignores case, so " Road_Edge " gives RoadEdge. A null key trims
    /// to null and matches no stored key.
    /// </summary>
    public static bool TryParse(string? key, out SceneRole role)
    {
        foreach (var (r, k, _) in Table)
            if (string.Equals(k, key?.Trim(), StringComparison.OrdinalIgnoreCase)) { role = r; return true; }
        // An unknown or null key also yields Ignore, so callers must read the return value to tell
        // a real "ignore" entry from a failed parse.
        role = SceneRole.Ignore;
        return false;
    }

    /// <summary>Loại vai trò là vùng diện tích (khi polyline khép kín → vẽ thành mặt 3D).</summary>
    public static bool IsArea(SceneRole r) => r is SceneRole.Road or SceneRole.Water
        or SceneRole.Building or SceneRole.Tree or SceneRole.Shrub or SceneRole.TerrainOverlay;
}

/// <summary>Polyline/đường từ bản vẽ. Points là XY (Z = cao độ nếu HasZ, nếu không Z=0).</summary>
public sealed record RawLine(string Layer, SceneRole Role, IReadOnlyList<P3> Points, bool Closed, bool HasZ, string Handle);

/// <summary>Khối/ký hiệu CAD đặt lại dưới dạng key Blender + vị trí + góc xoay.</summary>
public sealed record RawInstance(string Layer, SceneRole Role, string Key, double X, double Y, double Z,
    double Rotation, double Scale, double Size, string Handle);

/// <summary>Chữ từ bản vẽ (nhãn tên công trình, tên lớp…).</summary>
public sealed record RawText(string Layer, SceneRole Role, string Text, double X, double Y, double Height,
    double Rotation, string Handle);

/// <summary>
/// Mutable holder that drawing readers fill and the scene build reads. The lists are get-only and
/// filled in place, so they are never null. Terrain may stay null when no surface was loaded.
/// </summary>
public sealed class SceneInput
{
    public TinModel? Terrain { get; set; }
    public string SourceName { get; set; } = "";   // tên tệp nguồn (để Blender hiển thị)
    public List<RawLine> Lines { get; } = new();
    public List<RawInstance> Instances { get; } = new();
    public List<RawText> Texts { get; } = new();
    public List<P3> Points { get; } = new();
    public string SurfaceName { get; set; } = "";
    /// <summary>
    /// Defaults to an empty array rather than null, so consumers can enumerate it without a check.
    /// </summary>
    public IReadOnlyList<(double X, double Y)> Region { get; set; } = Array.Empty<(double, double)>();
}

/// <summary>Nhóm cây khi xuất sang Blender (clone mẫu có sẵn theo key).</summary>
public sealed class TreeGroupDef
{
    /// <summary>
    /// Defaults describe one group used when nothing overrides them. Key names the existing
    /// template to clone, and Canopy and Height size the cloned trees.
    /// </summary>
    public string Key { get; set; } = "cay_vua";
    public string Name { get; set; } = "Cây vừa";
    public double Canopy { get; set; } = 5;
    public double Height { get; set; } = 7;
}
