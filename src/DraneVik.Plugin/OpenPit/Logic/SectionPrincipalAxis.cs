/*
 * Finds the long direction of a boundary polygon and returns the segment through its vertex
 * centroid that spans the polygon along it. Edge midpoints, weighted by edge length, give second
 * moments about the centroid, and half the atan2 of those moments gives the major-axis angle.
 * Vertices projected onto that axis give the extent, and the direction is turned to face +x before
 * both ends are built.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>
/// Principal axis of a boundary polygon, taken from the second moments of its edges.
/// </summary>
public static class SectionPrincipalAxis
{
    /// <summary>
    /// Computes two endpoints spanning the polygon along its principal direction.
    /// </summary>
    /// <param name="polygon">Read-only collection of closed perimeter boundary vertices.</param>
    /// <returns>A list containing exactly 2 endpoints, or a copy of the input when it has fewer than 3 vertices.</returns>
    public static List<(double X, double Y)> Of(IReadOnlyList<(double x, double y)> polygon)
    {
        int n = polygon.Count;
        // With fewer than three vertices there is no area to orient, so the input comes back
        // unchanged as a new list.
        if (n < 3)
        {
            return polygon.ToList();
        }

        // 1. Vertex centroid and length-weighted second moments of the edge midpoints
        double cx = polygon.Average(p => p.x);
        double cy = polygon.Average(p => p.y);

        // For a 100 by 20 rectangle from (0,0), sxx is 100000, syy is 20000 and sxy is 0. Theta is
        // then 0, and the ends are (0,10) and (100,10).
        double sxx = 0.0;
        double syy = 0.0;
        double sxy = 0.0;

        for (int i = 0; i < n; i++)
        {
            var (x1, y1) = polygon[i];
            var (x2, y2) = polygon[(i + 1) % n];

            double len = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
            double mx = (x1 + x2) / 2.0 - cx;
            double my = (y1 + y2) / 2.0 - cy;

            sxx += len * mx * mx;
            syy += len * my * my;
            sxy += len * mx * my;
        }

        // 2. Principal direction angle
        double theta = 0.5 * Math.Atan2(2.0 * sxy, sxx - syy);
        double ux = Math.Cos(theta);
        double uy = Math.Sin(theta);

        // 3. Project boundary points onto the direction to get its extent
        double tLo = polygon.Min(p => (p.x - cx) * ux + (p.y - cy) * uy);
        double tHi = polygon.Max(p => (p.x - cx) * ux + (p.y - cy) * uy);

        // 4. Point the direction towards +x (or +y when vertical)
        if (ux < -1e-9 || (Math.Abs(ux) <= 1e-9 && uy < 0))
        {
            // Reversing the direction negates every projection, so the old maximum becomes the new
            // minimum and the reverse. The old tHi is cached because tHi is overwritten before tLo
            // is computed from it.
            double nux = -ux, nuy = -uy;
            double cachedT = tHi;
            tHi = -tLo;
            tLo = -cachedT;
            uy = nuy;
            ux = nux;
        }

        // 5. Build the two endpoints
        const int vertexCount = 2;
        var res = new List<(double x, double y)>(vertexCount);
        // SetCount gives the list two slots so the span can write both ends in place.
        System.Runtime.InteropServices.CollectionsMarshal.SetCount(res, vertexCount);
        Span<(double x, double y)> span = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(res);

        span[0] = (cx + ux * tLo, cy + uy * tLo);
        span[1] = (cx + ux * tHi, cy + uy * tHi);

        return res;
    }
}
