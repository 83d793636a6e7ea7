/*
 * Holds everything one design run produces and answers per-station queries from it. StateAt reads
 * curve state from the alignment and CurveParams. Ground reads the elevation from the long ground
 * profile.
 */
using DraneVik.Plugin.Features.OpenPit.Logic;
namespace DraneVik.Plugin.Features.MineRoad.Logic;

public sealed class RoadResult
{
    public RoadDesign Design { get; init; } = new();
    /// <summary>
    /// Alignment and Vertical have no real default, so the creator must set them; StateAt
    /// dereferences Alignment.
    /// </summary>
    public Alignment Alignment { get; init; } = null!;
    public List<Stake> Stakes { get; init; } = [];
    public Profile GroundLong { get; init; } = new();
    public VerticalAlignment Vertical { get; init; } = null!;
    public List<CrossResult> Sections { get; init; } = [];
    public RoadVolumeTable Volume { get; init; } = new();
    public List<RoadIssue> Checks { get; init; } = [];
    public List<(double Radius, double Super, double Runoff)> CurveParams { get; init; } = [];
    /// <summary>
    /// Notes has no init accessor, so it is filled after construction, as Compute does with
    /// AddRange.
    /// </summary>
    public List<string> Notes { get; } = [];

    /// <summary>Trạng thái cong (siêu cao/mở rộng) tại một trạm theo CurveParams.</summary>
    public CurveState StateAt(double station) => CrossSection.StateAt(station, Alignment, CurveParams);

    /// <summary>Cao độ địa hình tại một trạm (null ngoài dải dữ liệu).</summary>
    public double? Ground(double station) => GroundLong.TryZ(station, out double z) ? z : null;
}
