namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Where section names go on the plan; the order follows the style panel.</summary>
public enum PlanNameMode
{
    BothEnds,
    StartOnly,
    None,
}
