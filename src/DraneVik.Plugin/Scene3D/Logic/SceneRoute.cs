using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// A line handed to Blender as a route (power line, fence, wall, road centre, reference line):
/// ground points in scene coordinates, whether either end was cut by the export region, and the
/// numeric settings Blender builds it with.
/// </summary>
public sealed record SceneRoute(SceneRole Role, string Uid, string Layer, string Handle, bool Closed,
    bool CutStart, bool CutEnd, List<P3> Points, Dictionary<string, double> Extras);
