/*
 * Pairs each survey point with the TIN elevation under it and summarises the differences. Evaluate
 * drops points with no surface value, then computes the mean, RMSE, sample sigma and worst
 * absolute error from the rest. AccuracyStats.Pass accepts the surface when RMSE stays within the
 * tolerance and no error exceeds twice it.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>One survey point paired with the TIN elevation under it.</summary>
public sealed record AccuracyPoint(string Name, double X, double Y, double Measured, double? Surface)
{
    /// <summary>Measured − TIN. Null when the point is outside the TIN footprint (no value to compare).</summary>
    public double? Dz => Surface is { } z ? Measured - z : null;
}

/// <param name="Rmse95">1.96 × RMSE — the figure TCVN 9398 calls Sep95.</param>
public sealed record AccuracyStats(int Total, int Used, int Outside, double Mean, double Rmse, double Sigma,
                                   double MaxAbs, string MaxName, double Tolerance, int Exceed, double Rmse95)
{
    /// <summary>
    /// The 1e-12 slack stops a value exactly at the limit (for example RMSE 0.1 against tolerance
    /// 0.1) from failing through rounding; with Used 0 the check always fails.
    /// </summary>
    public bool Pass => Used > 0 && Rmse <= Tolerance + 1e-12 && MaxAbs <= 2.0 * Tolerance + 1e-12;
}

public static class SurfaceAccuracy
{
    public const int RecommendedPoints = 20;

    /// <param name="tolerance">TCVN 9398 §5.2.3 two-sided band; a point may be off by up to twice it.</param>
    public static AccuracyStats Evaluate(IReadOnlyList<AccuracyPoint> pts, double tolerance)
    {
        var usedPts = pts.Where(p => p.Dz != null).ToList();
        int n = usedPts.Count;
        if (n == 0)
            return new AccuracyStats(pts.Count, 0, pts.Count, 0, 0, 0, 0, "", tolerance, 0, 0);

        var dz = usedPts.Select(p => p.Dz!.Value).ToList();
        double mean = dz.Average();
        double rmse = Math.Sqrt(dz.Sum(d => d * d) / n);
        // Sigma is the spread about the mean and divides by n − 1, while RMSE divides by n and
        // includes the mean offset; with a single point sigma is 0.
        double sigma = n > 1 ? Math.Sqrt(dz.Sum(d => (d - mean) * (d - mean)) / (n - 1)) : 0;
        var worst = Polyfills.Polyfill.MaxBy(usedPts, p => Math.Abs(p.Dz!.Value));
        int exceed = dz.Count(d => Math.Abs(d) > 2.0 * tolerance + 1e-12);

        return new AccuracyStats(pts.Count, n, pts.Count - n, mean, rmse, sigma,
            Math.Abs(worst.Dz!.Value), worst.Name, tolerance, exceed, 1.96 * rmse);
    }
}
