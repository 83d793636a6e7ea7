/*
 * Projects geodetic latitude and longitude to transverse Mercator northing and easting and back,
 * using sixth-order Krüger series, and gives the point scale factor. Both directions rebuild the
 * series from the current ellipsoid on every call. Forward turns latitude into conformal latitude,
 * forms spherical transverse Mercator coordinates and adds the alpha series. Inverse subtracts the
 * beta series and then solves for geodetic latitude by Newton iteration. ScaleFactor calls Inverse
 * to find the latitude of the point it is given.
 */
using System;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Chiếu Gauss–Krüger / Transverse Mercator (Krüger mở rộng bậc 6, dùng trong
/// VN-2000): trục x = bắc, y = đông. Tọa độ phẳng điểm (NE) dùng mét.
/// </summary>
public sealed record TmProjection(
    double CentralMeridian,
    double K0,
    double FalseEasting = 500_000.0,
    double FalseNorthing = 0.0,
    Ellipsoid? Ell = null)
{
    /// <summary>Ellipsoid thực tế (mặc định WGS-84).</summary>
    public Ellipsoid E => Ell ?? Ellipsoid.Wgs84;

    /// <summary>Múi VN-2000: kinh tuyến trung tâm cho trước, k0 = 0.9996 (6°) / 0.9999 (3°), E0 = 500 000, N0 = 0.</summary>
    public static TmProjection Vn2000(double centralMeridian, int zoneWidth) =>
        new(centralMeridian, zoneWidth == 6 ? 0.9996 : 0.9999, 500_000.0, 0.0);

    /// <summary>
    /// Every coefficient is a power series in the third flattening fl; for WGS-84 fl is about
    /// 0.00168, so each higher power is roughly 600 times smaller.
    /// </summary>
    private (double a1, double[] alpha, double[] beta) Coeffs()
    {
        // n = f / (2 - f), khai triển bậc 6.
        var fl = E.F / (2 - E.F);
        var n2 = fl * fl; var n3 = n2 * fl; var n4 = n3 * fl; var n5 = n4 * fl; var n6 = n5 * fl;
        var a1 = E.A / (1 + fl) * (1 + n2 / 4 + n4 / 64 + n6 / 256);
        double[] alpha =
        {
            fl / 2 - 2 * n2 / 3 + 5 * n3 / 16 + 41 * n4 / 180 - 127 * n5 / 288 + 7891 * n6 / 37800,
            13 * n2 / 48 - 3 * n3 / 5 + 557 * n4 / 1440 + 281 * n5 / 630 - 1983433.0 * n6 / 1935360,
            61 * n3 / 240 - 103 * n4 / 140 + 15061 * n5 / 26880 + 167603.0 * n6 / 181440,
            49561 * n4 / 161280 - 179 * n5 / 168 + 6601661.0 * n6 / 7257600,
            34729 * n5 / 80640 - 3418889.0 * n6 / 1995840,
            212378941.0 * n6 / 319334400,
        };
        double[] beta =
        {
            fl / 2 - 2 * n2 / 3 + 37 * n3 / 96 - n4 / 360 - 81 * n5 / 512 + 96199 * n6 / 604800,
            n2 / 48 + n3 / 15 - 437 * n4 / 1440 + 46 * n5 / 105 - 1118711.0 * n6 / 3870720,
            17 * n3 / 480 - 37 * n4 / 840 - 209 * n5 / 4480 + 5569 * n6 / 90720,
            4397 * n4 / 161280 - 11 * n5 / 504 - 830251.0 * n6 / 7257600,
            4583 * n5 / 161280 - 108847.0 * n6 / 3991680,
            20648693.0 * n6 / 638668800,
        };
        return (a1, alpha, beta);
    }

    /// <summary>Chiếu thuận: vĩ độ/kinh độ (°) → NE (m).</summary>
    public NE Forward(double latDeg, double lonDeg)
    {
        var (a1, alpha, _) = Coeffs();
        var e = Math.Sqrt(E.E2);
        var lat = Angle.ToRad(latDeg);
        var lon = Angle.ToRad(lonDeg - CentralMeridian);
        // t1 is the tangent of the conformal latitude, taken from the geodetic latitude through
        // the isometric latitude.
        var t1 = Math.Sinh(Atanh(Math.Sin(lat)) - e * Atanh(e * Math.Sin(lat)));
        var xiP = Math.Atan2(t1, Math.Cos(lon));
        var etaP = Atanh(Math.Sin(lon) / Math.Sqrt(1 + t1 * t1));
        double xi = xiP, eta = etaP;
        for (var j = 1; j <= 6; j++)
        {
            xi += alpha[j - 1] * Math.Sin(2 * j * xiP) * Math.Cosh(2 * j * etaP);
            eta += alpha[j - 1] * Math.Cos(2 * j * xiP) * Math.Sinh(2 * j * etaP);
        }
        // Example: latitude 0 on the central meridian leaves xi and eta at 0, so the result is
        // (FalseNorthing, FalseEasting), which is (0, 500000) for a VN-2000 zone.
        return new NE(FalseNorthing + K0 * a1 * xi, FalseEasting + K0 * a1 * eta);
    }

    /// <summary>Chiếu ngược: NE (m) → (vĩ độ °, kinh độ °).</summary>
    public (double Lat, double Lon) Inverse(NE p)
    {
        var (a1, _, beta) = Coeffs();
        var e = Math.Sqrt(E.E2);
        // Removes the false offsets and the K0·a1 scale so that xi and eta match the unitless
        // values Forward had before scaling.
        var xi = (p.N - FalseNorthing) / (K0 * a1);
        var eta = (p.E - FalseEasting) / (K0 * a1);
        double xiP = xi, etaP = eta;
        for (var j = 1; j <= 6; j++)
        {
            xiP -= beta[j - 1] * Math.Sin(2 * j * xi) * Math.Cosh(2 * j * eta);
            etaP -= beta[j - 1] * Math.Cos(2 * j * xi) * Math.Sinh(2 * j * eta);
        }
        // sinChi holds the tangent, not the sine, of the conformal latitude; lonRad is the
        // longitude measured from the central meridian.
        var sinChi = Math.Sin(xiP) / Math.Sqrt(Math.Sinh(etaP) * Math.Sinh(etaP) + Math.Cos(xiP) * Math.Cos(xiP));
        var lonRad = Math.Atan2(Math.Sinh(etaP), Math.Cos(xiP));
        var phi = sinChi;                                    // giải vĩ độ trắc địa bằng newton theo công thức tangent
        // phi is the tangent of the geodetic latitude. Each Newton step computes the conformal
        // tangent g0 that phi gives and corrects phi by the mismatch; it stops after ten steps or
        // when the step falls below 1e-14.
        for (var k = 0; k < 10; k++)
        {
            var sinhT = Math.Sinh(e * Atanh(e * phi / Math.Sqrt(1 + phi * phi)));
            var g0 = phi * Math.Sqrt(1 + sinhT * sinhT) - sinhT * Math.Sqrt(1 + phi * phi);
            var dphi = (sinChi - g0) / Math.Sqrt(1 + g0 * g0) * (1 + (1 - E.E2) * phi * phi)
                     / ((1 - E.E2) * Math.Sqrt(1 + phi * phi));
            phi += dphi;
            if (Math.Abs(dphi) < 1e-14) break;
        }
        return (Angle.ToDeg(Math.Atan(phi)), CentralMeridian + Angle.ToDeg(lonRad));
    }

    /// <summary>Hệ số tỉ lệ k tại điểm: k0·(1 + y²/2R² + y⁴/24R⁴).</summary>
    public double ScaleFactor(NE p)
    {
        var etaAbs = (p.E - FalseEasting) / K0;              // khoảng cách đông tính từ trục (m nguyên thuỷ)
        var (lat, _) = Inverse(p);
        var latRad = Angle.ToRad(lat);
        var w = Math.Sqrt(1 - E.E2 * Math.Sin(latRad) * Math.Sin(latRad));
        var rho = E.A * E.A * (1 - E.E2) / (w * w * w * w);  // bình phương bán kính trung bình Gauss (M·N)
        // Example: a point whose E equals FalseEasting has etaAbs 0 and gets exactly K0, and the
        // factor grows on both sides of the axis.
        return K0 * (1 + etaAbs * etaAbs / (2 * rho) + etaAbs * etaAbs * etaAbs * etaAbs / (24 * rho * rho));
    }

    private static double Atanh(double x) => 0.5 * Math.Log((1 + x) / (1 - x));
}
