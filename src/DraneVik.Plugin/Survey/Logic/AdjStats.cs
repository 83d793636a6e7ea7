/*
 * Quantiles used as test thresholds in adjustment. NormalQuantile evaluates a piecewise rational
 * approximation. ChiSquareQuantile uses closed forms for one and two degrees of freedom and a
 * transformed normal quantile for more.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Hàm thống kê cho bình sai: phân vị phân phối chuẩn và χ².</summary>
public static class AdjStats
{
    /// <summary>Phân vị chuẩn đơn vị (xấp xỉ Acklam).</summary>
    public static double NormalQuantile(double p)
    {
        double[] a = [-39.69683028665376, 220.9460984245205, -275.9285104469687, 138.357751867269, -30.66479806614716, 2.506628277459239];
        double[] b = [-54.47609879822406, 161.5858368580409, -155.6989798598866, 66.80131188771972, -13.28068155288572];
        double[] c = [-0.007784894002430293, -0.3223964580411365, -2.400758277161838, -2.549732539343734, 4.374664141464968, 2.938163982698783];
        double[] d = [0.007784695709041462, 0.3224671290700398, 2.445134137142996, 3.754408661907416];
        // The lower tail uses a rational function of sqrt(−2 ln p), the upper tail mirrors it by
        // symmetry, and the centre uses r = p − 0.5, so p = 0.5 returns exactly 0; p is expected
        // strictly between 0 and 1.
        if (p < 0.02425)
        {
            var q = Math.Sqrt(-2 * Math.Log(p));
            return (((((c[0] * q + c[1]) * q + c[2]) * q + c[3]) * q + c[4]) * q + c[5])
                   / ((((d[0] * q + d[1]) * q + d[2]) * q + d[3]) * q + 1);
        }
        if (p > 0.97575) return -NormalQuantile(1 - p);
        var r0 = p - 0.5;
        var rr = r0 * r0;
        return (((((a[0] * rr + a[1]) * rr + a[2]) * rr + a[3]) * rr + a[4]) * rr + a[5]) * r0
               / (((((b[0] * rr + b[1]) * rr + b[2]) * rr + b[3]) * rr + b[4]) * rr + 1);
    }

    /// <summary>Phân vị χ² (Wilson–Hilferty; exact bậc 1, 2).</summary>
    public static double ChiSquareQuantile(double p, int dof)
    {
        // Out-of-range arguments give NaN instead of an exception.
        if (dof <= 0 || p <= 0 || p >= 1) return double.NaN;
        if (dof == 1)
        {
            // Square of the two-sided normal quantile: p = 0.95 uses z(0.975) ≈ 1.96 and gives ≈
            // 3.84.
            var z = NormalQuantile((1 + p) / 2);
            return z * z;
        }
        // Exponential with mean 2: p = 0.95 gives −2 ln 0.05 ≈ 5.99.
        if (dof == 2) return -2 * Math.Log(1 - p);
        var z2 = NormalQuantile(p);
        var h = 1.0 - 2.0 / (9.0 * dof) + z2 * Math.Sqrt(2.0 / (9.0 * dof));
        // The cube can turn negative for small p, so the result is clamped at 0.
        return Math.Max(0, dof * h * h * h);
    }
}
