/*
 * Fits and applies a 2D four-parameter similarity transform. Fit takes the control points marked
 * Use and centres both sets on their means. It solves A and B in closed form from the centred
 * sums, then recovers C and D from the centroids. It returns the transform, a residual for every
 * input point, and an RMSE from the used points; Apply and ApplyInverse then map coordinates
 * either way.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Số dư của 1 điểm trùng sau khi áp Helmert (đích - tính).</summary>
public sealed record HelmertResidual(string Name, double DN, double DE, bool Used)
{
    public double Total => Math.Sqrt((DN * DN) + (DE * DE));
}

/// <summary>
/// Biến đổi Helmert 2D 4 tham số: A, B, C, D.
/// A = scale × cos(θ), B = scale × sin(θ):
///   T(N, E) = (A × N - B × E + C, B × N + A × E + D)
/// </summary>
public sealed record Helmert2D(double A, double B, double C, double D)
{
    /// <summary>Hệ số tỷ lệ = √(A² + B²).</summary>
    public double Scale => Math.Sqrt(A * A + B * B);
    public double RotationDeg => Angle.ToDeg(Math.Atan2(B, A));

    public NE Apply(NE p) =>
        new(C + (A * p.N) - (B * p.E), D + (B * p.N) + (A * p.E));

    /// <summary>
    /// Undoes Apply by removing the shift, then multiplying by the transposed rotation-scale matrix
    /// divided by A² + B².
    /// </summary>
    public NE ApplyInverse(NE p)
    {
        // det = A² + B² = scale² (> 0 trừ khi scale ≈ 0 → lỗi)
        double det = (A * A) + (B * B);
        double dn = p.N - C;
        double de = p.E - D;
        return new NE(((A * dn) + (B * de)) / det, ((-B * dn) + (A * de)) / det);
    }

    /// <summary>Build Helmert từ DN, DE, xoay (degree), scale.</summary>
    public static Helmert2D FromParams(double dn, double de, double rotationDeg, double scale)
    {
        double rad = Angle.ToRad(rotationDeg);
        return new Helmert2D(scale * Math.Cos(rad), scale * Math.Sin(rad), dn, de);
    }

    /// <summary>Least squares 4 params - closed form (no matrix needed).</summary>
    public static (Helmert2D transform, List<HelmertResidual> residuals, double rmse) Fit(
        IReadOnlyList<CommonPoint> points)
    {
        var active = points.Where(p => p.Use).ToList();
        if (active.Count < 2)
            throw new ArgumentException("Cần ít nhất 2 điểm trùng để tính 4 tham số.");

        // C and D are later chosen so that the source centroid maps exactly onto the target
        // centroid.
        double cs = active.Average(p => p.Source.N);
        double cd = active.Average(p => p.Source.E);
        double ct = active.Average(p => p.Target.N);
        double ce = active.Average(p => p.Target.E);

        // Kéo tâm về 0 - giảm sai số tính toán
        double sxx = 0, sxe = 0, sex = 0;
        foreach (var p in active)
        {
            double x = p.Source.N - cs, y = p.Source.E - cd;
            double u = p.Target.N - ct, v = p.Target.E - ce;
            sxx += (x * x) + (y * y);
            sxe += (x * u) + (y * v);
            sex += (x * v) - (y * u);
        }

        // sxx is zero only when every active source point sits on its centroid, meaning all share
        // one position, which leaves rotation and scale undefined.
        if (sxx < 1e-9)
            throw new ArgumentException("Các điểm trùng trùng vị trí nhau — không tính được.");

        // Example: sources (0,0),(1,0) and targets (0,0),(0,1) give sxx = 0.5, sxe = 0 and sex =
        // 0.5. So A = 0 and B = 1, a 90 degree rotation at scale 1, with C = D = 0.
        double a = sxe / sxx;
        double b = sex / sxx;
        double mn = ct - ((a * cs) - (b * cd));
        double mg = ce - ((b * cs) + (a * cd));

        var tr = new Helmert2D(a, b, mn, mg);
        // Residuals cover every input point, including those with Use false, so excluded points
        // can still be checked. Used marks the ones counted in the RMSE.
        var residuals = points.Select(p =>
        {
            NE pred = tr.Apply(p.Source);
            return new HelmertResidual(p.Name, p.Target.N - pred.N,
                                       p.Target.E - pred.E, p.Use);
        }).ToList();

        // Each point gives two equations for four unknowns. With exactly two used points, dof is 0
        // and the RMSE is NaN.
        int dof = (2 * active.Count) - 4;
        double rmse = dof > 0
            ? Math.Sqrt(residuals.Where(r => r.Used).Sum(r => (r.DN * r.DN) + (r.DE * r.DE)) / dof)
            : double.NaN;

        return (tr, residuals, rmse);
    }
}
