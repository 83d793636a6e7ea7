/*
 * Builds the poses of a row of segments of the given length, the first standing upright with its
 * foot at (x0, footY). Each pose holds a segment foot and its angle. The midpoint a is swung about
 * arc centres in full steps plus one remainder step, then moved straight by step along the final
 * direction. turnCount reports how many arc steps were made.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    public static class VerticalFan
    {
        public static List<SidePose> Build(
            double x0, double footY, double length, double slopeRad,
            double sIn, double sOut, double step, int straight, out int turnCount)
        {

            V2 T(double p) => new V2(Math.Cos(p), Math.Sin(p));

            double hl = length / 2.0;
            var res = new List<SidePose>();
            V2 a = new V2(x0, footY + hl);
            double phi = 0;

            void emit()
                => res.Add(new SidePose(a - Nrm(phi) * hl, phi));
            emit();

            /* the turning arc */
            turnCount = 0;
            double turnAngle = Math.Abs(slopeRad);     // size of the turn (unsigned)
            int sg = Math.Sign(slopeRad);
            if (turnAngle >= Incline.Rad(0.5) && sOut > sIn) {

                // The far end, R+hl from the centre, moves sIn + 4·hl·sin(e/2) per step, so sOut
                // needs sin(eMax/2) = dMin; sIn 1, sOut 3, hl 2 gives dMin 0.25, eMax ≈ 0.505 rad.
                double dMin = (sOut - sIn) / (4.0 * hl);
                double eMax = dMin >= 1 ? Math.PI : 2 * Math.Asin(dMin);
                // 1e-9 stops an exact multiple flooring one step short; turnAngle 1.2 gives fullSteps 2,
                // remainder ≈ 0.19.
                int fullSteps = (int)Math.Floor(turnAngle / eMax + 1e-9);
                double remainder = turnAngle - fullSteps * eMax;
                if (remainder < Incline.Rad(0.05)) remainder = 0;

                for (int i = 0; i < fullSteps; i++) {
                    // Radius makes the end nearest the centre move exactly sIn per step.
                    double R = sIn / (2 * Math.Sin(eMax / 2)) + hl;
                    V2 ce = a + Nrm(phi) * (sg * R);
                    a = ce + (a - ce).Rotate(sg * eMax);
                    phi += sg * eMax;
                    emit();
                }
                if (remainder > 0.0) {
                    // Here the far end moves exactly sOut and the near end less.
                    double R = sOut / (2 * Math.Sin(remainder / 2)) - hl;
                    V2 ce = a + Nrm(phi) * (sg * R);
                    a = ce + (a - ce).Rotate(sg * remainder);
                    phi += sg * remainder;
                    emit();
                }
                turnCount = fullSteps + (remainder > 0.0 ? 1 : 0);
            }

            /* the sloping straight beyond it */
            for (int i = 0; i < straight; i++) { a = a + T(phi) * step; emit(); }

            return res;
        }

        internal static V2 Nrm(double p) => new V2(-Math.Sin(p), Math.Cos(p)); // perpendicular to the axis (+90°)

    }
}
