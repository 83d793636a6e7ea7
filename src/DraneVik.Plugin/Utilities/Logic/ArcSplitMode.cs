namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>How an arc is cut into straight segments.</summary>
public enum ArcSplitMode
{
    /// <summary>Largest sagitta.</summary>
    Sagitta,
    /// <summary>Longest chord.</summary>
    MaxChord,
    /// <summary>Segments per arc.</summary>
    Count,
}
