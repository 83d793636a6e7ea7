/*
 * Converts between geodetic latitude, longitude and ellipsoidal height and Earth-centred XYZ
 * metres on the given ellipsoid, or WGS-84 when none is passed; FromGeo is closed-form and ToGeo
 * inverts it iteratively.
 */
using System;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Chuyển B/L/H ↔ toạ độ ECEF (X, Y, Z) mét.</summary>
public static class Ecef
{
    public static Xyz FromGeo(GeoPoint g, Ellipsoid? ell = null)
    {
        var e = ell ?? Ellipsoid.Wgs84;
        var b = Angle.ToRad(g.B); var l = Angle.ToRad(g.L);
        var n = e.A / Math.Sqrt(1 - e.E2 * Math.Sin(b) * Math.Sin(b));
        return new Xyz((n + g.H) * Math.Cos(b) * Math.Cos(l),
                       (n + g.H) * Math.Cos(b) * Math.Sin(l),
                       (n * (1 - e.E2) + g.H) * Math.Sin(b));
    }

    /// <summary>ECEF (m) → B/L/H (°, °, m), dùng bài toán lặp cho vĩ độ.</summary>
    public static GeoPoint ToGeo(Xyz p, Ellipsoid? ell = null)
    {
        var e = ell ?? Ellipsoid.Wgs84;
        var lon = Math.Atan2(p.Y, p.X);
        var r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
        // Starts from the latitude the point would have at zero height, then alternates height and
        // latitude updates for up to 12 passes, stopping once latitude changes by less than 1e-14
        // rad.
        var lat = Math.Atan2(p.Z, r * (1 - e.E2));
        double h = 0;
        for (var i = 0; i < 12; i++)
        {
            var n = e.A / Math.Sqrt(1 - e.E2 * Math.Sin(lat) * Math.Sin(lat));
            h = r / Math.Cos(lat) - n;
            var next = Math.Atan2(p.Z, r * (1 - e.E2 * n / (n + h)));
            if (Math.Abs(next - lat) < 1e-14) { lat = next; break; }
            lat = next;
        }
        return new GeoPoint(Angle.ToDeg(lat), Angle.ToDeg(lon), h);
    }
}
