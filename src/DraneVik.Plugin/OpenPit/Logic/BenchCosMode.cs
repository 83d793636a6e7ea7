namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Floor levels of a planned bench along its line; the order follows the dialog list.</summary>
public enum BenchCosMode
{
    /// <summary>The picked line's own vertex levels.</summary>
    Own,
    /// <summary>One flat level.</summary>
    Fixed,
    /// <summary>Start and end levels, evenly graded between.</summary>
    EndPoints,
    /// <summary>Start level and a grade in per mille.</summary>
    Grade,
    Existing = Own,
    ExistingOrGround = Own,
}
