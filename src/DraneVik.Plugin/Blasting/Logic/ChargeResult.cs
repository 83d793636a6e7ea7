/*
 * Records per-hole charge results and derives totals from them. HoleCharge rows go into Holes, and
 * TotalReq, TotalLoad, NotFit and ByExplosive re-scan that list on every read, so they always
 * match its current contents. NotFit counts only holes whose Fits is false, not null. TotalVolume
 * and Detonators are filled by the caller, and DepthCheck stands apart from both.
 */
using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Blasting.Logic
{
    /// <summary>
    /// Charge calculation for a single blast hole.
    /// </summary>
    public sealed record HoleCharge(
        BlastHoleRec Hole,
        bool Front,
        double A,
        double B,
        double W,
        double H,
        double D,
        double? L,
        string Explosive,
        double Density,
        double P,
        double QReq,
        double? ChargeLen,
        double? Stem,
        double? QMax,
        double QLoad,
        bool? Fits,
        string Verdict)
    {
        /// <summary>
        /// Rock volume broken by the hole. Front-row holes use the burden to the
        /// free face (W) in place of either the spacing or the burden, depending on the mode.
        /// </summary>
        public double Volume(FrontRowMode m)
        {
            if (!Front) return A * B * H;
            // For a non-default mode W replaces B, e.g. A=3, B=4, W=2.5, H=10 gives 2.5*4*10 = 100
            // instead of 120.
            if (m != default(FrontRowMode)) return W * B * H;
            // For the default mode W replaces A, e.g. 3*2.5*10 = 75.
            return A * W * H;
        }
    }

    /// <summary>
    /// Result of a charge calculation over a set of blast holes.
    /// </summary>
    public sealed class ChargeResult
    {
        public double TotalReq => Holes.Sum(h => h.QReq);

        public double TotalLoad => Holes.Sum(h => h.QLoad);

        /// <summary>
        /// Not computed from Holes; it stays 0 unless the caller sets it.
        /// </summary>
        public double TotalVolume { get; set; }

        /// <summary>Number of holes whose charge does not fit.</summary>
        public int NotFit => Holes.Count(h => h.Fits == false);

        /// <summary>Hole count and loaded charge per explosive, ordered by explosive name.</summary>
        public List<(string Explosive, int Count, double Load)> ByExplosive()
            => Holes.GroupBy(h => h.Explosive)
                    .Select(g => (g.Key, g.Count(), g.Sum(x => x.QLoad)))
                    .OrderBy(x => x.Item1)
                    .ToList();

        /// <summary>
        /// Sums the third tuple element of each Detonators entry; an empty list gives 0.
        /// </summary>
        public int TotalDetonators => Detonators.Sum(d => d.Item3);

        public List<HoleCharge> Holes { get; } = new List<HoleCharge>();

        public List<string> Notes { get; } = new List<string>();

        public List<(string, string, int)> Detonators { get; } = new List<(string, string, int)>();
    }

    /// <summary>
    /// Comparison of the design depth of a hole with its actual depth.
    /// </summary>
    public sealed record DepthCheck(
        BlastHoleRec Hole,
        double? Design,
        double? Actual,
        double? Diff,
        string Verdict,
        int Level);
}
