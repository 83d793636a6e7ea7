/*
 * Holds the inputs and the engineered results of a junction between an old mine roadway and a new
 * one. JunctionSpec carries the two required profiles, the step spacings, a drift setup per main,
 * and the opening and indicator options. JunctionPlan receives the half-widths, the new main's
 * path segments, the opening intervals, the support marks and the bend angles, plus free-text
 * notes. SupportMark places one support by its centre point, a direction and a half-span.
 */
namespace DraneVik.Plugin.Features.Passport.Logic;

public sealed class JunctionSpec
{
    /// <summary>
    /// required means an object initializer that omits either profile does not compile.
    /// </summary>
    public required SupportProfile OldProfile { get; init; }
    public required SupportProfile NewProfile { get; init; }
    /// <summary>Heading change between supports in the inner corner.</summary>
    public double InnerTurnStep { get; init; }
    /// <summary>
    /// Half-length of the old main, measured from the joint.
    /// </summary>
    public double OldHalfLength { get; init; }
    public double PlanRotation { get; init; }
    public double OldStep { get; init; } = 500;
    public double NewStep { get; init; } = 500;
    public double MaxStep { get; init; } = 700;
    /// <summary>Engineered entry for the old main.</summary>
    public DriftSetup OldSetup { get; init; } = DriftSetup.Flat();
    public DriftSetup NewSetup { get; init; } = DriftSetup.Flat();
    public double EdgeGap { get; init; } = 20;
    public double LaneWidth { get; init; } = 1000;
    /// <summary>Pass opening between the mains.</summary>
    public OpeningOptions Opening { get; init; } = OpeningOptions.Default;
    public IndicatorInputs Indicators { get; init; } = IndicatorInputs.Default;
}

/// <summary>A step-spaced border support.</summary>
public sealed record SupportMark(V2 P, V2 N, double Half, bool LeftLeg, bool RightLeg, double S = 0)
{
    /// <summary>
    /// The left foot lies along N and the right foot against it, Half away on each side.
    /// </summary>
    public V2 LeftFoot => P + N * Half;
    public V2 RightFoot => P - N * Half;
}
/// <summary>Everything but the two given profiles and the drawing constants is engineered output.</summary>
public sealed class JunctionPlan
{
    public double OldHalfLength { get; init; }
    public double OldInnerHalf { get; init; }
    public double OldExcHalf { get; init; }
    public double NewInnerHalf { get; init; }
    public double NewExcHalf { get; init; }
    public required List<PathSeg> NewAxis { get; init; }
    public required List<PathSeg> NewInnerLeft { get; init; }
    public required List<PathSeg> NewInnerRight { get; init; }
    public required List<PathSeg> NewExcLeft { get; init; }
    public required List<PathSeg> NewExcRight { get; init; }
    public (double A, double B) OpeningInner { get; init; }
    public (double A, double B) OpeningExc { get; init; }
    public required List<SupportMark> OldSupports { get; init; }
    public required List<SupportMark> NewSupports { get; init; }
    /// <summary>Signed angle from the mine's direction to the new main's, degrees — the passport's alpha.</summary>
    public double Angle { get; init; }
    /// <summary>Heading change across the inner bend, in <b>degrees</b>.</summary>
    public double Turn { get; init; }
    /// <summary>Number of supports the inner bend was drawn with.</summary>
    public int TurnSupports { get; init; }
    /// <summary>Degrees of heading change per support pair in the inner bend (zero when straight).</summary>
    public double TurnStepAngle { get; init; }
    /// <summary>
    /// A getter-only list that is still mutable, so notes can be added after construction.
    /// </summary>
    public List<string> Notes { get; } = [];

    /// <summary>Axis-aligned box over the old main's excavation plus both new excavation lines.</summary>
    public (V2, V2) Bounds()
    {
        // The segment's endpoints are opposite corners of the old main's excavation rectangle,
        // which is centred on the joint and spans ±OldHalfLength along the main and ±OldExcHalf
        // across it.
        var segs = new List<PathSeg> { new PathSeg(new V2(-OldHalfLength, OldExcHalf), new V2(OldHalfLength, -OldExcHalf), 0) };
        segs.AddRange(NewExcLeft);
        segs.AddRange(NewExcRight);
        return PathOps.Bounds(segs);
    }
}
