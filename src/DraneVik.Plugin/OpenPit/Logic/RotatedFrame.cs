/*
 * Turns a rectangle centred at (Cx, Cy), sized W by H and rotated by Angle radians, into its four
 * corner points; Row and Col ride along unused.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed record RotatedFrame(double Cx, double Cy, double Angle, double W, double H, int Row, int Col)
{
    public List<(double X, double Y)> Corners()
    {
        var c = Math.Cos(Angle);
        var s = Math.Sin(Angle);
        var halfW = W / 2;
        var halfH = H / 2;
        const int CornerCount = 4;
        var list = new List<(double X, double Y)>(CornerCount);
        // Sizes the list to four so the span below can fill each slot directly.
        CollectionsMarshal.SetCount(list, CornerCount);
        var span = CollectionsMarshal.AsSpan(list);
        // Corners run bottom-left, bottom-right, top-right, top-left before rotation, so
        // neighbouring points form the edges.
        span[0] = Rot(-halfW, -halfH);
        span[1] = Rot(halfW, -halfH);
        span[2] = Rot(halfW, halfH);
        span[3] = Rot(-halfW, halfH);
        return list;

        (double X, double Y) Rot(double u, double v)
        {
            return (Cx + (u * c) - (v * s), Cy + (u * s) + (v * c));
        }
    }
}
