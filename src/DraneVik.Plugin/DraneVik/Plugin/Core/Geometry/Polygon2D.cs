/*
 * Measures open rings of (x, y) tuples: the shoelace sum gives orientation and area, ray crossings
 * decide containment, and the segment distance stands alone.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Core.Geometry;

/// <summary>
/// Pure 2D polygon math. Rings are open (first point not repeated) and may
/// be clockwise or counter-clockwise.
/// </summary>
public static class Polygon2D
{
    /// <summary>Signed area (positive for counter-clockwise rings).</summary>
    public static double SignedArea(IReadOnlyList<(double x, double y)> ring)
    {
        double a = 0;
        int n = ring.Count;
        // j trails i and starts at the last vertex, so the closing edge is counted. For the unit
        // square (0,0),(1,0),(1,1),(0,1) the terms are 0, 0, 1, 1, giving 1; fewer than three
        // points give 0.
        for (int i = 0, j = n - 1; i < n; j = i++)
            a += ring[j].x * ring[i].y - ring[i].x * ring[j].y;
        return a / 2.0;
    }

    public static double Area(IReadOnlyList<(double x, double y)> ring) => Math.Abs(SignedArea(ring));

    /// <summary>Ray-casting point-in-polygon test.</summary>
    public static bool Contains(IReadOnlyList<(double x, double y)> ring, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
        {
            // This half-open test counts a vertex at the ray's height only once. It also
            // guarantees that the two y values differ, so the division below cannot be by zero.
            if (((ring[i].y > y) != (ring[j].y > y)))
            {
                double xCross = (ring[j].x - ring[i].x) * (y - ring[i].y)
                              / (ring[j].y - ring[i].y) + ring[i].x;
                if (x < xCross) inside = !inside;
            }
        }
        return inside;
    }

    /// <summary>Shortest distance from a point to one segment.</summary>
    public static double DistanceToSegment(double px, double py,
        double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay;
        double len2 = dx * dx + dy * dy;
        // t projects the point onto the line and is clamped to the segment. For point (6,0) and
        // segment (0,0)-(4,0), t = 24/16 is clamped to 1, giving distance 2. A zero-length segment
        // measures to a.
        double t = len2 > 0
            ? Math.Max(0, Math.Min(1, ((px - ax) * dx + (py - ay) * dy) / len2))
            : 0;
        double cx = ax + t * dx - px, cy = ay + t * dy - py;
        return Math.Sqrt(cx * cx + cy * cy);
    }
}
