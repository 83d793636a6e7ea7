/*
 * Pure clothoid formulas in a local frame with x along the straight. Point evaluates the Fresnel
 * series. Shift and Tangent derive the arc shift, centre offset and tangent length that Build and
 * AddSpiralCurve use to place compound curves. External gives the external distance, and
 * MaxLength, MinByComfort and Suggest bound or propose a spiral length.
 */
using System;

namespace DraneVik.Plugin.Features.MineRoad.Logic
{
    /// <summary>
    /// Clothoid transition maths: a clothoid joins a straight to an arc of radius R over a length L so the
    /// curvature builds up linearly from zero to 1/R. Heading turns Tau = L/(2R) along it.
    /// Coordinates come from the Fresnel power series evaluated to double precision.
    /// </summary>
    public static class Clothoid
    {
        /// <summary>Local clothoid coordinates (x&gt;0) of the spiral of length l with A·A = a2 from the straight end (Fresnel series).</summary>
        public static (double X, double Y) Point(double l, double a2)
        {
            // A non-positive length or parameter yields a point on the straight.
            if (l <= 0 || a2 <= 0) return (Math.Max(0, l), 0);
            double k = l * l / (2 * a2);                    // k = l²/(2A²), the heading turn at length l
            // Series in k^n / (n!·(2n+1)): even n build x, odd n build y, signs alternate in pairs.
            double sum = 0, sum2 = 0, term = 1;
            for (int n = 0; n < 40; n++)
            {
                // term = k^n/n!, and dividing by 2n+1 gives x = l(1 − k²/10 + …) and y = l(k/3 −
                // k³/42 + …). The loop stops once a term falls below 1e-17 or after 40 terms.
                if (n > 0) term *= k / n;
                double add = term / (2 * n + 1);
                double sgn = (n / 2 % 2 == 0) ? 1 : -1;
                if (n % 2 == 0) sum += sgn * add; else sum2 += sgn * add;
                if (Math.Abs(add) < 1e-17) break;
            }
            return (l * sum, l * sum2);
        }

        /// <summary>Heading turn (rad) along a clothoid of length ls ending at radius r: τ = ls/(2r).</summary>
        public static double Tau(double r, double ls) => ls / (2 * r);

        /// <summary>(P, X, Cx, Cy): shift p of the arc, offset of its centre along the straight, and the spiral end point.</summary>
        public static (double P, double X, double Cx, double Cy) Shift(double r, double ls)
        {
            var (lx, ly) = Point(ls, r * ls);
            double x = lx, y = ly;
            double tau = Tau(r, ls);
            // p = y − r(1 − cos τ) and xT = x − r·sin τ, both taken from the spiral end point.
            return (y - r * (1 - Math.Cos(tau)), x - r * Math.Sin(tau), x, y);
        }

        /// <summary>Tangent length from the vertex for a basic radius R plus clothoid length L (L=0 = bare arc).</summary>
        public static double Tangent(double r, double ls, double alpha)
        {
            if (ls <= 0) return r * Math.Tan(alpha / 2);
            var (p, x, _, _) = Shift(r, ls);
            // alpha must be the unsigned deflection, as Build passes it.
            return (r + p) * Math.Tan(alpha / 2) + x;
        }

        /// <summary>External distance of the compound curve: (r+p)/cos(α/2) − r.</summary>
        public static double External(double r, double ls, double alpha)
        {
            double p = ls > 0 ? Shift(r, ls).P : 0;
            return (r + p) / Math.Cos(alpha / 2) - r;
        }

        /// <summary>Maximum clothoid length L = R·α — in that case the spirals swallow the whole arc.</summary>
        public static double MaxLength(double r, double alpha) => r * Math.Abs(alpha);

        /// <summary>Minimum spiral length by the comfort rule (km/h, m): L ≥ V³/(23.5·R).</summary>
        public static double MinByComfort(double speedKmh, double r) =>
            r <= 0 ? 0 : Math.Pow(speedKmh, 3) / (23.5 * r);

        /// <summary>
        /// Suggested transition-spiral length (m) for radius R at speed V: the larger of the table value and the
        /// comfort rule, at least 10 m, rounded up to 5 m; capped at R·α rounded down to 5 m.
        /// </summary>
        public static double Suggest(double speedKmh, double r, double alpha, double tableLength)
        {
            double l = Math.Max(Math.Max(tableLength, MinByComfort(speedKmh, r)), 10);
            // Example: table 40 m, V = 60 km/h, R = 200 m, α = 0.5. max(40, 45.96, 10) rounds up
            // to 50, and the cap of 100 keeps 50. The −1e-9 stops an exact multiple from rounding
            // up through float error.
            l = Math.Ceiling(l / 5 - 1e-9) * 5;                       // round up to a multiple of 5 m
            double cap = MaxLength(r, alpha);
            if (l > cap) l = Math.Floor(cap / 5) * 5;                 // cap rounded down to a multiple of 5 m
            return Math.Max(0, l);
        }
    }
}
