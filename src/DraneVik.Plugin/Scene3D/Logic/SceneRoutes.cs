using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Core.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Hands lines to the sidecar as routes: each point on the ground (the TIN height, else the
/// line's own height), in scene coordinates, with each end marked cut when it lies on the export
/// region's edge.
/// </summary>
public static class SceneRoutes
{
    /// <summary>How close to the region edge an end point counts as cut there (drawing units).</summary>
    public const double EdgeTolerance = 1e-3;

    public static List<SceneRoute> Build(IEnumerable<RawLine> lines, SceneRole role, TinModel tin, SceneOrigin origin,
        IReadOnlyList<(double X, double Y)> region, Dictionary<string, double> extras)
    {
        var routes = new List<SceneRoute>();
        foreach (var l in lines)
        {
            var pts = new List<P3>();
            foreach (var p in l.Points)
            {
                double? z = tin.TryGetZ(p.X, p.Y, out var tz) ? tz : l.HasZ ? p.Z : null;
                if (z is null) continue;
                var (x, y) = origin.Local(p.X, p.Y);
                pts.Add(new P3(x, y, z.Value));
            }
            if (pts.Count < 2) continue;
            var first = l.Points[0]; var last = l.Points[l.Points.Count - 1];
            routes.Add(new SceneRoute(role, "", l.Layer, l.Handle, l.Closed,
                !l.Closed && OnEdge(region, first.X, first.Y), !l.Closed && OnEdge(region, last.X, last.Y),
                pts, new Dictionary<string, double>(extras, StringComparer.Ordinal)));
        }
        return routes;
    }

    private static bool OnEdge(IReadOnlyList<(double X, double Y)> region, double x, double y)
    {
        for (int i = 0; i < region.Count; i++)
        {
            var a = region[i]; var b = region[(i + 1) % region.Count];
            if (Polygon2D.DistanceToSegment(x, y, a.X, a.Y, b.X, b.Y) <= EdgeTolerance) return true;
        }
        return false;
    }
}
