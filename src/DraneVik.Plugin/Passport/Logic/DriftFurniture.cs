/*
 * Turns a profile's width and a DriftSetup into across-road positions for the entry fittings. A
 * steep drift gets the chute-in, chute, steps, handrail and vertical bar. Any other drift gets
 * only a chute and a drain on the far wall. Positions that don't apply are NaN.
 */

namespace DraneVik.Plugin.Features.Passport.Logic;

/// <summary>
/// Where <see cref="DriftSetup"/>'s choices land in local road coordinates — across from the road centre
/// line, positive to the Phai side.
/// </summary>
public sealed record DriftFurniture(
    bool Steep,
    double BichX,            // chute-in centre (steep only)
    double ChuteX,           // loader chute
    double ChuteWidth,       // 300..600 when steep, 700 otherwise
    double StepsX0,          // steps span (steep only)
    double StepsX1,
    double HandrailX,        // handrail (steep only)
    double DrainX,           // drain trench (level only)
    double VBarX = double.NaN  // vertical bar (steep only; NaN otherwise)
) {
    public const double BichAcross = 150;  // chute-in footprint across the road
    public const double BichAlong = 250;   // chute-in footprint along the road

    /// <summary>The chute-in's edge on the loader chute's side.</summary>
    public double ChuteLane0 => BichX + Math.Sign(ChuteX - BichX) * BichAcross / 2;

    public static DriftFurniture For(SupportProfile p, DriftSetup d)
    {
        // skin is the distance from the centre line to either wall.
        var skin = p.Width / 2;
        // The side's numeric value multiplies every position, so the Trai layout mirrors the Phai
        // one.
        var side = (double)d.ChuteSide;
        if (d.Steep)
        {
            // The chute-in sits at the offset on the chosen side, the steps between it and the opposite wall.
            var x = side * Polyfill.Clamp(d.Offset, 0, skin * 0.6);
            // Example with width 4000, side value 1 and offset 200: x=200, wall=2000, rl=-2000,
            // and the chute is centred at 1100.
            var wall = side * skin;
            var rl = -wall;
            // In that example 1800-200=1600 is clamped to 600.
            var width = Polyfill.Clamp(Math.Abs(wall - x) - 200, 300, 600);
            // The steps run from BichAcross inside the opposite wall to BichAcross short of the
            // chute-in, here -1850..50. The handrail lands at -1880 and the bar at -1720.
            var i0 = rl + side * BichAcross;
            var i1 = x - side * BichAcross;
            return new DriftFurniture(true, x, (x + wall) / 2, width,
                Math.Min(i0, i1), Math.Max(i0, i1), rl + side * 120, double.NaN, rl + side * 280);
        }
        // Math.Max keeps the upper bound at zero or above, so a road with skin under 450 pins the
        // chute to the centre line. The drain sits 250 inside the opposite wall.
        var c = side * Polyfill.Clamp(d.Offset, 0, Math.Max(0, skin - 450));
        return new DriftFurniture(false, double.NaN, c, 700, double.NaN, double.NaN, double.NaN,
            -side * (skin - BichAlong));
    }
}
