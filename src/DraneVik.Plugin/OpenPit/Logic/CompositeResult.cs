/*
 * Bundles a combined TIN build result with its surface data, daylight breaklines, counts and
 * warnings.
 */
namespace DraneVik.Plugin.Features.OpenPit.Logic;

public sealed record CompositeResult(
    TinBuildResult Result,
    SurfaceData Data,
    List<Breakline> Daylight,
    int DroppedDesign,
    int Roots,
    List<string> Warnings)
{
    public TinModel Tin => Result.Tin;
}
