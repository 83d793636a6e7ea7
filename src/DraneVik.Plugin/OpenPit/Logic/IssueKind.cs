namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Kind of a data-check finding.</summary>
public enum IssueKind
{
    ZeroZ,
    Extreme,
    Duplicate,
    Merged,
    Spike,
    Sparse,
    Island,
    Outside,
    BreaklineOff,
    BreaklineCross,
    NoLabel,
    LabelAmbiguous,
    LabelMismatch,
}
