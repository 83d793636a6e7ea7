/*
 * Immutable stake-out result for one named point; H and Dh are nullable, and Code defaults to
 * empty.
 */
namespace DraneVik.Plugin.Features.Survey.Logic
{
    public sealed record StakeRow(
        string   Name,
        NE       Target,
        double?  H,
        double   Azimuth,
        double   Angle,
        double   Distance,
        double?  Dh,
        string   Code = "");
}
