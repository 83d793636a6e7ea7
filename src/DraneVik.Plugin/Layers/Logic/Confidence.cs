namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>How sure a suggested standard layer is.</summary>
public enum Confidence
{
    None,
    Low,
    High,
    /// <summary>From a mapping the user saved.</summary>
    Saved,
    Sure = High,
    Save = Saved,
}
