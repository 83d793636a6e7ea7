namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Dash of the section lines on the plan; the order follows the style panel.</summary>
public enum PlanLineDash
{
    Solid,
    Dashed,
    DashDot,
}
