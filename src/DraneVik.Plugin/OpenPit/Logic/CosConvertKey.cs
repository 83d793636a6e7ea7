using System;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// The identity a converted point must match to be "already there". Built in one place so the
/// converter and the full CoorZ block recorder can never drift apart — if their keys disagree,
/// every re-run duplicates the points.
/// </summary>
public static class CosConvertKey
{
    /// <summary>Upper layer + X + Y to 1 mm.</summary>
    public static (string Layer, long X, long Y) Of(string layer, double x, double y)
        => (layer.ToUpperInvariant(), (long)Math.Round(x * 1000), (long)Math.Round(y * 1000));
}
