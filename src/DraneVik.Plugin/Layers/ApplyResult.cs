using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Layers;

/// <summary>
/// Result of a layer apply operation.
/// </summary>
public sealed record ApplyResult(
    int Renamed,
    int Merged,
    int Moved,
    int Deleted,
    List<string> Kept);
