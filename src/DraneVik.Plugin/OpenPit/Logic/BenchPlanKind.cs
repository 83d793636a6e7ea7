namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Which sides of a planned bench get slopes; the order follows the dialog list.</summary>
public enum BenchPlanKind
{
    Both,
    Cut,
    Fill,
}
