namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Entry of a section legend.</summary>
public enum LegendKind
{
    Before,
    After,
    Cut,
    Fill,
    PlanLimit,
    DesignLimit,
    Level,
}
