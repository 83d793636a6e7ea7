/*
 * A per-surface probe result, compared by value as a record struct.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>One surface's answer at a PointZ probe: whether the point lies inside the
/// surface's boundary, the interpolated height, and the descent slope direction. Returned
/// per surface by Surface.HitTest so one visit drives both the boundary heights and the
/// topmost-surface marker.</summary>
public readonly record struct SurfaceHit(string Name, bool Inside, double Z = 0, double Slope = 0, double DownAzimuth = 0)
{
    /// <summary>
    /// Leaves Z, Slope and DownAzimuth at 0, so callers must check Inside first, because 0 is also
    /// a possible height.
    /// </summary>
    public static SurfaceHit Outside(string name) => new(name, false);
}
