namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>How measured distances are reduced to the grid.</summary>
public enum ReduceMode
{
    /// <summary>Every line times the common factor.</summary>
    SingleFactor,
    /// <summary>Each line by its own scale at its mean height.</summary>
    PerLine,
    None = SingleFactor,
    Factor = SingleFactor,
    GridPlane = SingleFactor,
}
