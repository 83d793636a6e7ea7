/*
 * Converts surveyed exploration data into a borehole column and holds the records for a trench
 * cross-section. Azimuth turns a horizontal offset into a compass bearing. ToBorehole sorts layer
 * intervals by top depth and emits rows whose depths strictly increase, with code-0 rows filling
 * gaps and a closing bottom row, then copies the dip readings. The records carry strips with
 * derived bottoms, projected marks with apparent dips, and the horizontal spread of the strips.
 */
namespace DraneVik.Plugin.Features.Geology.Exploration.Logic
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using DraneVik.Plugin.Features.Geology.Logic;

    /// Pure geometry and conversion helpers — no AutoCAD API.
    public static class ExpGeometry
    {
        /// `Source` tag that marks an exploration pit.
        public const string PitSource = "Giếng thăm dò";

        public static bool IsPit(Borehole h) => h.Source == PitSource;

        /// Compass azimuth in degrees [0,360) from a horizontal (North, East) vector.
        /// A zero vector yields 0.
        public static double Azimuth(double dNorth, double dEast)
        {
            // Atan2 takes East first and North second, so the angle runs clockwise from North:
            // (N=0, E=1) gives 90, and (N=0, E=-1) gives -90, which becomes 270.
            var a = Math.Atan2(dEast, dNorth) * 180.0 / Math.PI;
            return a < 0 ? a + 360.0 : a;
        }

        /// Build a survey `Borehole` from computed / imported survey geometry.
        /// Contiguous intervals become rows top→down; a gap is closed with a code-0
        /// row and the end with a final bottom row.
        public static Borehole ToBorehole(
            string name,
            double x,
            double y,
            double z,
            IEnumerable<ExpInterval> layers,
            IEnumerable<Attitude> attitudes,
            string source = "")
        {
            var bh = new Borehole { Name = name, X = x, Y = y, Z = z, Source = source };
            // Intervals with To ≤ From are dropped, so zero or inverted thickness never adds a
            // row.
            var ls = layers.Where(l => l.To > l.From).OrderBy(l => l.From).ToList();
            for (var i = 0; i < ls.Count; i++)
            {
                var l = ls[i];
                // Enforce a strictly increasing column; a clamp could otherwise
                // duplicate a depth and draw a degenerate, zero-thickness lithology layer.
                var start = bh.Rows.Count > 0 ? Math.Max(l.From, bh.Rows[bh.Rows.Count - 1].Depth + 1e-6) : l.From;
                // A gap wider than 1e-6 after the previous interval's To gets a code-0 row at that
                // To; for layers 0–2 and 3–5 the rows are 0, 2 (code 0) and 3.
                if (i > 0 && start > ls[i - 1].To + 1e-6)
                {
                    bh.Rows.Add(new BoreRow { Depth = ls[i - 1].To, Code = 0 });
                }

                // This applies only before any row exists: if the first layer starts below 0, a
                // code-0 row at the surface fills the space above it.
                if (bh.Rows.Count == 0 && start > 0)
                {
                    bh.Rows.Add(new BoreRow { Depth = 0, Code = 0 });
                }

                // A layer whose clamped start reaches its own To is swallowed by an earlier
                // overlap and adds no row.
                if (l.To > start) bh.Rows.Add(new BoreRow { Depth = start, Code = l.Code, Seam = l.Seam.Trim() });
            }
            // The closing row has no code and sits at the deepest To, but at least 1e-6 below the
            // last row; for 0–2 and 3–5 it is 5.
            if (ls.Count > 0) bh.Rows.Add(new BoreRow { Depth = Math.Max(ls.Max(l => l.To), bh.Rows.Count > 0 ? bh.Rows[bh.Rows.Count - 1].Depth + 1e-6 : 0) });
            bh.Dips.AddRange(attitudes.Select(a => new DipReading { Dip = a.Dip, Depth = a.At }));
            return bh;
        }
    }

    /// Apparent dip of a structure: `Beta` deg, with direction `Dir`.
    public readonly record struct ApparentDip(double Beta, int Dir);

    /// A stratigraphic strip of the section rectangle. `Top` is the exposed top of the
    /// layer along the trench; the bottom is the flat line `Depth` below it.
    public sealed record TrenchStrip(ExpInterval Layer, List<(double S, double Z)> Top, double Depth)
    {
        /// <summary>
        /// Each top point is shifted straight down by Depth, keeping its X, so the strip has a
        /// constant thickness.
        /// </summary>
        public List<(double X, double Y)> Bottom => Top.Select(p => (p.S, p.Z - Depth)).ToList();
    }

    /// A structure measurement projected into 2D section coordinates.
    public sealed record SectionMark(
        string Kind,
        string Work,
        string Seam,
        double S,
        double Z,
        double Offset,
        double Dip,
        double DipAzimuth,
        ApparentDip Apparent,
        bool HasDip);

    /// The 2D section of a trench: stratigraphic strips + structural marks.
    public sealed record SectionTrench(
        Trench Trench,
        double MinOffset,
        List<TrenchStrip> Strips,
        List<SectionMark> Marks,
        double CrossM)
    {
        /// <summary>
        /// Spread is the X range over all strip tops, and 0 when there are no strips.
        /// </summary>
        public double Spread => Strips.Count == 0 ? 0 : Strips.SelectMany(s => s.Top).Max(q => q.S) - Strips.SelectMany(s => s.Top).Min(q => q.S);
    }
}
