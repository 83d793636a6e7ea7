using System.Collections.Generic;
using System.Text.Json;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>One mesh as recorded in the .scene.json metadata.</summary>
public sealed record SceneJsonMesh(
    int Id,
    string Name,
    SceneRole Role,
    string Material,
    int Vertices,
    int Triangles,
    int Segments,
    bool Uv,
    IReadOnlyDictionary<string, JsonElement> Extras);
