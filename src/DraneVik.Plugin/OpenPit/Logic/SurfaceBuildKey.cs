/*
 * Builds a comparison key for a surface definition by serializing it to JSON and removing the
 * contour-only style fields. SameBuild compares these keys to find changes that need only
 * restyling. Identical compares the full serialization, style fields included.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public static class SurfaceBuildKey
{
    // Read only when drawing the contours — changing them never needs a TIN rebuild.
    public static readonly IReadOnlyList<string> StyleOnly = new[]
    {
        nameof(SurfaceDefinition.ContourCorridorHandle), nameof(SurfaceDefinition.ContourCorridorWidth),
        nameof(SurfaceDefinition.ContourInterval), nameof(SurfaceDefinition.MajorEvery),
        nameof(SurfaceDefinition.ContourSmoothing), nameof(SurfaceDefinition.SmoothingIterations),
        nameof(SurfaceDefinition.MapScale), nameof(SurfaceDefinition.TextHeight), nameof(SurfaceDefinition.ColorBands),
        nameof(SurfaceDefinition.OutlineAlpha), nameof(SurfaceDefinition.OutlineValue),
        nameof(SurfaceDefinition.Note), nameof(SurfaceDefinition.Updated),
    };

    public static string Of(SurfaceDefinition def)
    {
        var node = (JsonObject)JsonSerializer.SerializeToNode(def)!;
        // Removing a name that is absent does nothing, so each StyleOnly entry is excluded only if
        // it equals its serialized property name.
        foreach (var key in StyleOnly) node.Remove(key);
        return node.ToJsonString();
    }

    public static bool SameBuild(SurfaceDefinition a, SurfaceDefinition b)
        => ReferenceEquals(a, b) || Of(a) == Of(b);

    public static bool Identical(SurfaceDefinition a, SurfaceDefinition b)
        => ReferenceEquals(a, b) || JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
}
