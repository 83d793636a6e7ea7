/*
 * Applies a seven-parameter Helmert transformation to ECEF metres, with rotations in arc-seconds
 * and scale in parts per million, and inverts it numerically through repeated calls to Forward.
 */
namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Phép biến đổi khối cứng 7 tham số Helmert (ECEF).
/// X/Dx/Rx/ScalePpm thuận chiều VN-2000 → WGS-84 (quay theo quy ước vector vị trí).
/// </summary>
public sealed record Datum7(
    double Dx, double Dy, double Dz,
    double RxSec, double RySec, double RzSec,
    double ScalePpm,
    RotationConvention Convention = RotationConvention.PositionVector)
{
    /// <summary>Tham số tham khảo VN-2000 → WGS-84 (quy ước vector vị trí mặc định).</summary>
    public static Datum7 Vn2000ToWgs84(RotationConvention conv = RotationConvention.PositionVector) =>
        new(
            Dx: -191.90441429, Dy: -39.30318279, Dz: -111.45032835,
            RxSec: -0.00928836, RySec: 0.01975479, RzSec: -0.00427372,
            ScalePpm: +0.252906278,
            Convention: conv);

    /// <summary>Áp dụng thuận: p → WGS-84.</summary>
    public Xyz Forward(Xyz p)
    {
        var m = 1.0 + ScalePpm * 1e-6;
        // Any convention other than PositionVector negates all three angles, which turns the same
        // parameters into the opposite rotation sense.
        var sign = Convention == RotationConvention.PositionVector ? 1.0 : -1.0;
        // Dividing by the number of arc-seconds in a radian gives radians; the matrix below uses
        // the small-angle form.
        var rx = sign * RxSec / 206264.806247096359;
        var ry = sign * RySec / 206264.806247096359;
        var rz = sign * RzSec / 206264.806247096359;
        return new Xyz(
            Dx + m * (p.X - rz * p.Y + ry * p.Z),
            Dy + m * (rz * p.X + p.Y - rx * p.Z),
            Dz + m * (-ry * p.X + rx * p.Y + p.Z));
    }

    /// <summary>Inverse bằng iteration fixed point (5 vòng).</summary>
    public Xyz Inverse(Xyz w)
    {
        // Khởi tạo: gần nghịch đảo theo dấu âm.
        var p = new Xyz(w.X - Dx, w.Y - Dy, w.Z - Dz);
        for (var i = 0; i < 5; i++)
        {
            var w2 = Forward(p);
            // Each pass adds the remaining residual to p, and p is returned after five passes
            // without a tolerance check.
            p = new Xyz(p.X + (w.X - w2.X), p.Y + (w.Y - w2.Y), p.Z + (w.Z - w2.Z));
        }
        return p;
    }
}
