namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Classes of excavated ground against the annual plan and the design; values run 0 … 5 in the order of PlanClassification.All and index the class tallies.</summary>
public enum PlanClass
{
    InPlan,
    Slide,
    OutPlanInDesign,
    OutDesign,
    TempDump,
    NoPlan,
}
