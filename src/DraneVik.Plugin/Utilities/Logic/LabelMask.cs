namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Background of a line label.</summary>
public enum LabelMask
{
    /// <summary>Plain TEXT.</summary>
    None,
    /// <summary>MTEXT with a background mask.</summary>
    Matte,
}
