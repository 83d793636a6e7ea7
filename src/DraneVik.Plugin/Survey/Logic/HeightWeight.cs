namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Weight of a levelling line.</summary>
public enum HeightWeight
{
    /// <summary>By line length.</summary>
    Length,
    /// <summary>By number of set-ups.</summary>
    Stations,
    Distance = Length,
}
