/*
 * Immutable records carry adjustment output; point results compute their 95 % ellipse axes on each
 * read, while observation and side results only hold values.
 */
namespace DraneVik.Plugin.Features.Survey.Logic
{
    public sealed record PlanPointResult(string Name, NE Pos, bool Fixed, double MN, double ME, double MP, double EllA, double EllB, double EllAz)
    {
        /// <summary>
        /// Square root of the two-degree-of-freedom 95 % chi-square quantile; EllA 0.010 gives
        /// EllA95 ≈ 0.0245.
        /// </summary>
        public const double K95 = 2.4477;
        public double EllA95 => EllA * K95;
        public double EllB95 => EllB * K95;
    }

    /// <summary>
    /// Trailing statistics default to NaN, so callers may omit them.
    /// </summary>
    public sealed record AdjObsResult(
        ObsKind Kind,
        string Label,
        double Measured,
        double Adjusted,
        double V,
        double W,
        bool Suspect,
        bool Controlled,
        double Redundancy,
        double Sigma = double.NaN,
        double Mdb = double.NaN,
        double External = double.NaN,
        string ExternalPoint = ""
    );

    public sealed record SideResult(
        string From,
        string To,
        double S,
        double Az,
        double MS,
        double MAz,
        double RelT
    );
}
