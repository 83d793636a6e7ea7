/*
 * Splits a station/elevation profile into stretches between chosen vertices and flags each stretch
 * whose absolute grade exceeds the limit.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>One constant-grade stretch of a longitudinal profile: start and end stations, end
/// elevations, grade in percent and whether it exceeds the allowed grade.</summary>
public sealed record GradeSegment(double From, double To, double Z0, double Z1, double GradePercent, bool Over);

/// <summary>Max road grade: the profile is cut into segments at least the minimum length long
/// (the last one may be shorter); a segment whose grade exceeds the allowed grade is flagged Over.</summary>
public static class RoadGrade
{
    public static List<GradeSegment> Segments(IReadOnlyList<SZ> profile, double maxPercent, double minLength = 20)
    {
        var segs = new List<GradeSegment>();
        if (profile.Count < 2) return segs;
        int i0 = 0;
        for (int i = 1; i < profile.Count; i++)
        {
            bool last = i == profile.Count - 1;
            // Vertices closer than minLength to the current start are passed over, but the last
            // vertex always closes a segment. Example: stations 0, 8, 15, 25, 30 with minLength 20
            // give 0–25 and 25–30.
            if (profile[i].S - profile[i0].S < minLength && !last) continue;
            var a = profile[i0];
            var b = profile[i];
            double len = b.S - a.S;
            // A zero-length stretch is dropped and its start vertex is kept, which avoids dividing
            // by zero.
            if (len < 1e-9) continue;
            double p = (b.Z - a.Z) / len * 100;
            segs.Add(new GradeSegment(a.S, b.S, a.Z, b.Z, p, Math.Abs(p) > maxPercent + 1e-9));
            i0 = i;
        }
        return segs;
    }
}
