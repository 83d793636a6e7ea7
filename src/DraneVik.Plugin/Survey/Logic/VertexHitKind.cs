namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>What a pick near a polyline found.</summary>
public enum VertexHitKind
{
    Miss,
    /// <summary>An existing vertex.</summary>
    Existing,
    /// <summary>A point on a segment, where a vertex goes in.</summary>
    Insert,
    Pick = Existing,
}
