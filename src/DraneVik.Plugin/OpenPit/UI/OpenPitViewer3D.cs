/*
 * Immutable records carry the 3D viewer's inputs: polyline overlays, named surface sources, and
 * extras grouping a title, lines and a legend.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.UI
{
    public sealed record Viewer3DLine(
        string        Group,
        string        Name,
        IReadOnlyList<(double X, double Y, double Z)> Points,
        double        Radius,
        byte R, byte G, byte B);

    /// <summary>
    /// The record holds no surface itself; one is obtained only by invoking Build.
    /// </summary>
    public sealed record Viewer3DSource(
        string          Name,
        Func<BuiltSurface> Build);


    public sealed record Viewer3DExtras(
        string  Title,
        IReadOnlyList<Viewer3DLine> Lines,
        IReadOnlyList<(string Name, byte R, byte G, byte B)> Legend);
}
