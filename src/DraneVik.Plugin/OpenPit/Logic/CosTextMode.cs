namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Which points take their height from the nearby texts.</summary>
public enum CosTextMode
{
    /// <summary>Only points at height 0.</summary>
    ZeroOnly,
    /// <summary>Every point that differs from its text.</summary>
    Mismatch,
    /// <summary>Report only.</summary>
    CheckOnly,
    IntsOnly = ZeroOnly,
}
