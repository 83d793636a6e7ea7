using System;
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic;

public static partial class ProfileGeometry
{
    /// <summary>
    /// The support outline moved outward (away from the opening) by <paramref name="y0"/> mm, from
    /// the left foot over the crown to the right foot, with both feet carried to the level
    /// <paramref name="yEmbed"/> (0 = floor, negative = below it): a straight foot segment is
    /// extended or cut along its own line, a foot that ends in an arc gets a vertical piece.
    /// </summary>
    public static List<PathSeg> Contour(SupportProfile p, double y0, double yEmbed)
    {
        var inner = Inner(p);
        var path = Math.Abs(y0) < 1e-9 ? inner.ToList()
            : PathOps.Offset(inner, y0) ?? throw new InvalidOperationException("Không dựng được đường bao của khuôn vì ở độ bóc " + y0.ToString("0.#") + " mm.");
        if (path.Count == 0) return path;

        var first = path[0];
        if (Math.Abs(first.A.Y - yEmbed) > 1e-6)
        {
            if (!first.IsArc && Math.Abs(first.B.Y - first.A.Y) > 1e-9)
                path[0] = first with { A = first.A + (first.B - first.A) * ((yEmbed - first.A.Y) / (first.B.Y - first.A.Y)) };
            else path.Insert(0, new PathSeg(new V2(first.A.X, yEmbed), first.A, 0));
        }
        var last = path[^1];
        if (Math.Abs(last.B.Y - yEmbed) > 1e-6)
        {
            if (!last.IsArc && Math.Abs(last.B.Y - last.A.Y) > 1e-9)
                path[^1] = last with { B = last.A + (last.B - last.A) * ((yEmbed - last.A.Y) / (last.B.Y - last.A.Y)) };
            else path.Add(new PathSeg(last.B, new V2(last.B.X, yEmbed), 0));
        }
        return path;
    }
}
