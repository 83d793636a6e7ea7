/*
 * Computes the sun's azimuth and altitude for an instant and a latitude/longitude. It also parses
 * the viewer's time text at a fixed UTC+7 offset and converts planar survey coordinates to WGS84
 * latitude and longitude. When supplies the instant, LatLon the place, and Compute the angles.
 * Compute keeps all angles in degrees and converts to radians only for the trig calls.
 */
using System;
using System.Globalization;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>
/// Vị trí Mặt Trời (thuật toán NOAA) cho viewer.
/// </summary>
public static class SunPosition
{
    /// <summary>Azimuth theo độ từ chính Bắc, đi theo chiều kim đồng hồ (0 = Bắc, 90 = Đông);
    /// Alt: độ so với đường chân trời — âm là đang lặn.</summary>
    public static (double Azimuth, double Alt) Compute(DateTimeOffset when, double latDeg, double lonDeg)
    {
        // Everything below uses UTC, so the input's offset changes only the instant, never the
        // clock values used.
        DateTime u = when.UtcDateTime;
        // OLE Automation dates count days from the epoch at Julian day 2415018.5, so this sum is
        // the Julian day.
        double jd = u.ToOADate() + 2415018.5;
        // Julian centuries since J2000.0.
        double t = (jd - 2451545.0) / 36525.0;

        double l0 = Norm(280.46646 + t * (36000.76983 + t * 0.0003032));
        double m = 357.52911 + t * (35999.05029 - 0.0001537 * t);
        double e = 0.016708634 - t * (0.000042037 + 0.0000001267 * t);
        double mr = Rad(m);
        double c = Math.Sin(mr) * (1.914602 - t * (0.004817 + 0.000014 * t))
                 + Math.Sin(2 * mr) * (0.019993 - 0.000101 * t)
                 + Math.Sin(3 * mr) * 0.000289;
        double sun = l0 + c;
        double omega = 125.04 - 1934.136 * t;
        double lambda = sun - 0.00569 - 0.00478 * Math.Sin(Rad(omega));

        double eps0 = 23 + (26 + (21.448 - t * (46.815 + t * (0.00059 - t * 0.001813))) / 60.0) / 60.0;
        double eps = eps0 + 0.00256 * Math.Cos(Rad(omega));
        double decl = Deg(Math.Asin(Math.Sin(Rad(eps)) * Math.Sin(Rad(lambda))));

        double y = Math.Tan(Rad(eps / 2)) * Math.Tan(Rad(eps / 2));
        // Equation of time in minutes, at 4 minutes per degree.
        double eqTime = 4 * Deg(y * Math.Sin(2 * Rad(l0)) - 2 * e * Math.Sin(mr)
                                + 4 * e * y * Math.Sin(mr) * Math.Cos(2 * Rad(l0))
                                - 0.5 * y * y * Math.Sin(4 * Rad(l0))
                                - 1.25 * e * e * Math.Sin(2 * mr));

        double minutes = u.Hour * 60 + u.Minute + u.Second / 60.0;
        // Hour angle in degrees, with 4 minutes per degree of longitude and east positive. At
        // 12:00 UTC, longitude 0 and eqTime 0, it is 720/4 − 180 = 0, solar noon.
        double trueSolarAngle = (minutes + eqTime + 4 * lonDeg) / 4 - 180;
        double cosZenith = Math.Sin(Rad(latDeg)) * Math.Sin(Rad(decl))
                           + Math.Cos(Rad(latDeg)) * Math.Cos(Rad(decl)) * Math.Cos(Rad(trueSolarAngle));
        // The clamp keeps rounding just outside [−1, 1] from making Acos return NaN.
        double zenith = Deg(Math.Acos(Math.Max(-1, Math.Min(1, cosZenith))));
        double azimuth = Deg(Math.Atan2(Math.Sin(Rad(trueSolarAngle)),
            Math.Cos(Rad(trueSolarAngle)) * Math.Sin(Rad(latDeg)) - Math.Tan(Rad(decl)) * Math.Cos(Rad(latDeg)))) + 180;
        // Altitude is 90 minus the zenith angle, with no refraction correction.
        return (Norm(azimuth), 90 - zenith);
    }

    /// <summary>"yyyy-MM-dd HH:mm" (giờ UTC+7), hoặc 09:00 hôm nay.</summary>
    public static DateTimeOffset When(string? text, DateTimeOffset today)
    {
        TimeSpan offset = TimeSpan.FromHours(7);
        if (!string.IsNullOrWhiteSpace(text))
            foreach (string fmt in new[] { "yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm", "dd/MM/yyyy HH:mm", "d/M/yyyy H:mm" })
                if (DateTime.TryParseExact(text.Trim(), fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
                    return new DateTimeOffset(d, offset);
        // Fallback is 09:00 on today's date as seen at UTC+7.
        DateTimeOffset n = today.ToOffset(offset);
        return new DateTimeOffset(n.Year, n.Month, n.Day, 9, 0, 0, offset);
    }

    /// <summary>Vĩ/kinh độ WGS84 của điểm toạ độ phẳng (m).</summary>
    public static (double Lat, double Lon) LatLon(double x, double y, double centralMeridian, int zoneWidth)
    {
        GeoPoint g = new CoordSystem { CentralMeridian = centralMeridian, ZoneWidth = zoneWidth }
            .ToWgs84(new NE(y, x), 0);
        return (g.B, g.L);
    }

    static double Rad(double d) => d * Math.PI / 180.0;
    static double Deg(double r) => r * 180.0 / Math.PI;
    /// <summary>
    /// Maps any angle, including negatives, into [0, 360); for example, −30 becomes 330.
    /// </summary>
    static double Norm(double d) => ((d % 360) + 360) % 360;
}
