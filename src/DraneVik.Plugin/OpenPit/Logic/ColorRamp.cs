/*
 * Maps a height fraction in 0..1 to an RGB color by linear interpolation between five fixed color
 * stops, and maps a height within a min–max range to a band index; the two methods share no state.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Thang màu: xanh lam ở mức thấp, đỏ ở mức cao.</summary>
public static class ColorRamp
{
    private static readonly (double Stop, byte R, byte G, byte B)[] Stops =
    {
        (0.00,  43,  76, 201),
        (0.25,  31, 168, 201),
        (0.50,  63, 185,  80),
        (0.75, 240, 200,  60),
        (1.00, 217,  62,  46),
    };

    public static (byte R, byte G, byte B) At(double t)
    {
        // A NaN input is treated as 0, so it gets the lowest color.
        t = double.IsNaN(t) ? 0 : t.Clamp(0.0, 1.0);
        for (int i = 1; i < Stops.Length; i++)
        {
            // The first stop at or above t picks the segment; for example, t = 0.6 falls between
            // 0.50 and 0.75, so u = 0.4 and the result is (134, 191, 72).
            if (t <= Stops[i].Stop)
            {
                (double s0, byte r0, byte g0, byte b0) = Stops[i - 1];
                (double s1, byte r1, byte g1, byte b1) = Stops[i];

                double u = (t - s0) / (s1 - s0);

                return (Lerp(r0, r1, u), Lerp(g0, g1, u), Lerp(b0, b1, u));
            }
        }

        (_, byte r, byte g, byte b) = Stops[^1];

        return (r, g, b);
    }

    public static int Band(double z, double min, double max, int bands)
    {
        // A flat range would divide by zero, so every height goes to band 0.
        if (max - min < 1e-9)
        {
            return 0;
        }

        // With min = 10, max = 20 and bands = 4, z = 15 gives 2, while z = 20 gives 4, which the
        // clamp keeps as the top band, 3.
        return ((int)((z - min) / (max - min) * bands)).Clamp(0, bands - 1);
    }

    private static byte Lerp(byte a, byte b, double u) => (byte)System.Math.Round(a + (b - a) * u);
}
