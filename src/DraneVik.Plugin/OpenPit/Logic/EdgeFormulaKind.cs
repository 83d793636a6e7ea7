namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Volume formula of the end blocks beyond the first and last sections.</summary>
public enum EdgeFormulaKind
{
    /// <summary>V = S/3 · L, the circular's rule.</summary>
    Pyramid,
    /// <summary>V = S/2 · L.</summary>
    Wedge,
    /// <summary>The user's expression.</summary>
    Custom,
}
