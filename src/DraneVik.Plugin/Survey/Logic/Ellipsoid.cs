namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Ellipsoid tham chiếu ở dạng (a, 1/f). VN-2000 dùng WGS-84.</summary>
public sealed record Ellipsoid(double A, double InvF)
{
    /// <summary>WGS-84.</summary>
    public static readonly Ellipsoid Wgs84 = new(6378137.0, 298.257223563);

    /// <summary>Độ dẹt f = 1/InvF.</summary>
    public double F => 1.0 / InvF;

    /// <summary>Bình phương tâm sai thứ nhất e² = f(2 - f).</summary>
    public double E2 => F * (2 - F);
}
