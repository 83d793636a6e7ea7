namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Outline drawn round a section set on the plan; the order follows the style panel.</summary>
public enum PlanFrameKind
{
    None,
    LineEnds,
    AxisRect,
}
