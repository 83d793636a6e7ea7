/*
 * Defines the records that carry extracted areas and buildings, the fixed material palette, and
 * the mesh buffer that scene geometry is written into. A SceneMesh names its material with one of
 * the SceneMaterials constants. Vertices go into one flat float list, three values each, and
 * AddVertex returns the index that Indices entries use.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

// ---------------- Extracted entities ----------------
public sealed record AreaRing(SceneRole Role, string Layer, IReadOnlyList<(double X, double Y)> Ring, string Source, string Handle = "");

/// <summary>
/// Holds one building footprint ring with its base elevation and height. Floors is nullable, so a
/// building can have no floor count and still have a Height.
/// </summary>
public sealed record BuildingSpec(
    IReadOnlyList<(double X, double Y)> Ring,
    double BaseZ,
    double Height,
    int? Floors,
    string Name,
    string Layer,
    string Handle,
    string HeightSource);

// ---------------- Materials & meshes ----------------
public sealed record SceneMaterial(string Name, float R, float G, float B, float A = 1.0f, float Roughness = 0.9f, float Metallic = 0.0f);

// Terrain palette; material names carry the ZALDELIA_ prefix.
public static class SceneMaterials
{
    /// <summary>
    /// Each constant is also used once in All, so a mesh's Material string matches exactly one
    /// palette entry.
    /// </summary>
    public const string Grass = "ZALDELIA_dat_co";
    public const string Rock = "ZALDELIA_da_taluy";
    public const string Road = "ZALDELIA_duong";
    public const string Water = "ZALDELIA_nuoc";
    public const string WaterBed = "ZALDELIA_day_nuoc";
    public const string Pad = "ZALDELIA_nen_nha";
    public const string Yard = "ZALDELIA_san";
    public const string Wall = "ZALDELIA_tuong";
    public const string Roof = "ZALDELIA_mai";
    public const string Contour = "ZALDELIA_dong_muc";
    public const string ContourMajor = "ZALDELIA_dong_muc_cai";
    public const string Line = "ZALDELIA_net";
    public const string Ditch = "ZALDELIA_ranh";
    public const string Cable = "ZALDELIA_day_dien";
    public const string Conveyor = "ZALDELIA_bang_tai";
    public const string WasteDump = "ZALDELIA_dat_thai";
    public const string Coal = "ZALDELIA_than";

    /// <summary>
    /// Built once when the type is first used. Parameters that are left out take A = 1, Roughness =
    /// 0.9 and Metallic = 0. For example, Water passes A 0.85 and Roughness 0.05 and keeps Metallic
    /// at 0.
    /// </summary>
    public static IReadOnlyList<SceneMaterial> All { get; } = new[]
    {
        new SceneMaterial(Grass, 0.36f, 0.48f, 0.25f),
        new SceneMaterial(Rock, 0.55f, 0.50f, 0.44f),
        // Soft neutral tarmac.
        new SceneMaterial(Road, 0.30f, 0.30f, 0.31f, 1.0f, 0.8f, 0.0f),
        new SceneMaterial(Water, 0.20f, 0.38f, 0.50f, 0.85f, 0.05f),
        new SceneMaterial(WaterBed, 0.33f, 0.30f, 0.24f),
        new SceneMaterial(Pad, 0.62f, 0.60f, 0.56f),
        new SceneMaterial(Yard, 0.68f, 0.66f, 0.62f),
        new SceneMaterial(Wall, 0.85f, 0.83f, 0.78f),
        new SceneMaterial(Roof, 0.55f, 0.20f, 0.16f, 1.0f, 0.6f, 0.3f),
        new SceneMaterial(Contour, 0.45f, 0.30f, 0.15f),
        new SceneMaterial(ContourMajor, 0.35f, 0.20f, 0.08f),
        new SceneMaterial(Line, 0.10f, 0.10f, 0.10f),
        new SceneMaterial(Ditch, 0.40f, 0.38f, 0.33f),
        new SceneMaterial(Cable, 0.05f, 0.05f, 0.05f),
        new SceneMaterial(Conveyor, 0.45f, 0.42f, 0.30f, 1.0f, 0.7f, 0.4f),
        new SceneMaterial(WasteDump, 0.50f, 0.45f, 0.38f),
        new SceneMaterial(Coal, 0.10f, 0.10f, 0.11f, 1.0f, 0.7f, 0.0f)
    };
}

/// <summary>
/// A new mesh uses the Grass material and has empty buffers until vertices are added.
/// </summary>
public sealed class SceneMesh
{
    public string Name { get; set; } = "";
    public string Material { get; set; } = SceneMaterials.Grass;
    public SceneRole Role { get; set; }
    public bool IsLines { get; set; }
    /// <summary>
    /// Stores coordinates as x, y, z triples one after another, so vertex i starts at index 3·i.
    /// </summary>
    public List<float> Positions { get; } = new();
    /// <summary>
    /// Entries are vertex numbers as returned by AddVertex, not offsets into Positions.
    /// </summary>
    public List<int> Indices { get; } = new();
    public List<float> Uvs { get; } = new();
    public Dictionary<string, object> Extras { get; } = new();

    /// <summary>
    /// Uses integer division, so 9 floats give 3 vertices. AddVertex always appends three values,
    /// which keeps the count exact.
    /// </summary>
    public int VertexCount => Positions.Count / 3;

    /// <summary>
    /// Casts each double to float, so very large coordinates lose precision. On an empty mesh the
    /// first call returns 0 and the second returns 1.
    /// </summary>
    public int AddVertex(double x, double y, double z)
    {
        Positions.Add((float)x);
        Positions.Add((float)y);
        Positions.Add((float)z);
        return VertexCount - 1;
    }
}
