/*
 * Builds estimated arch profiles for a fixed list of room codes and areas. All() feeds each entry
 * to Estimate, which picks steel by area and then bisects the arch height. The test at each step
 * is whether ProfileGeometry.AreaAbove, measured above the steel-height gap, reaches the nominal
 * area.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Passport.Logic
{
    /// <summary>
    /// Estimated mould profiles for the frequently referenced "named rooms" that have no
    /// real template yet, built from a semicircular arch.
    ///
    /// The arc height is chosen so that the area above the flange gap holds the room's
    /// nominal area. The wall chord follows the shared ratio <see cref="WallRatio"/> of the
    /// arc height plus the crown radius, so nothing per-room is invented.
    /// </summary>
    public static class NamedProfiles
    {
        public const string Group = "Tên phòng quen dùng";
        public const string NoteText = "Ước lượng ZALDELIA theo Sđ (vòm bán nguyệt) — cần đối chiếu hộ chiếu";
        public const double WallRatio = 0.45;

        /// <summary>Smallest steel that carries each required area.</summary>
        public static string SteelFor(double area)
            => area < 8.0 ? "CBII-17" : area < 15.0 ? "CBII-22" : "CBII-27";

        /// <summary>The flange gap a room's profile is designed around.</summary>
        public static double Gap(SupportProfile p) => p.SteelHeight + 100.0;

        public static SupportProfile Estimate(string code, double area)
        {
            // The bands have strict upper bounds, so 7.6 gives CBII-17, exactly 8.0 gives CBII-22,
            // and 15.3 gives CBII-27.
            string steel = SteelFor(area);
            var (hs, ws) = ProfileCatalog.Steels[steel];

            SupportProfile Make(double h)
            {
                h = System.Math.Round(h / 10.0) * 10.0;               // whole 10 mm as the paper prints it
                double r = h / 2.0;
                // For example, h = 3000 gives r = 1500 and wall = round((1350 + 1500) / 10) * 10 =
                // 2850.
                double wall = System.Math.Round((WallRatio * h + r) / 10.0) * 10.0; // wall chord, rounded to whole 10 mm
                return new SupportProfile
                {
                    Code = code, NominalArea = area, Kind = ProfileKind.Vom,
                    Width = h, Height = wall, CrownRadius = r, ShoulderRadius = r,
                    Steel = steel, SteelHeight = hs, SteelWidth = ws,
                    Group = Group, Note = NoteText, Verified = false,
                };
            }

            // Solve area-above-the-gap ≥ area. It is monotonic in the height, so bisect
            // rather than assume a closed form, and round to a whole-10 mm value.
            double lo = 1500, hi = 8000;
            // Fifty halvings of the 6500 mm span leave an interval far below 1 mm. An area beyond
            // the reach of 8000 drives lo to 8000, and one below that of 1500 drives hi to 1500.
            for (int i = 0; i < 50; i++)
            {
                double mid = (lo + hi) / 2.0;
                // Gap depends only on the steel height, so it is the same for every candidate
                // height.
                if (ProfileGeometry.AreaAbove(Make(mid), Gap(Make(mid))) < area) lo = mid; else hi = mid;
            }
            return Make((lo + hi) / 2.0);
        }

        public static readonly IReadOnlyList<(string Code, double Area)> List = new[]
        {
            ("ST2", 7.6), ("ST3", 9.9),
            ("SVP2", 10.9), ("SVP5-14.2", 14.2), ("SVP5-14.6", 14.6), ("SVP3", 15.3), ("SVP6", 14.8),
            ("SVP4", 16.8), ("SVP7-SV14", 17.5),
            ("GT1", 5.4), ("GT2", 6.4), ("ST1", 5.4), ("SV0", 6.5),
            ("SV1", 7.0), ("SV2", 8.4), ("SV3", 9.4), ("SV4-10.8", 10.8), ("SV4-12.5", 12.5),
            ("SV5", 14.8), ("SV6", 16.0), ("SV7", 18.8), ("SV10", 23.1),
        };

        /// <summary>
        /// Each call reruns every bisection and returns a new list.
        /// </summary>
        public static List<SupportProfile> All()
            => List.Select(x => Estimate(x.Code, x.Area)).ToList();
    }
}
