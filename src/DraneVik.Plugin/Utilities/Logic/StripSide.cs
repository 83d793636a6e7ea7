namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Side of the line a pattern strip lies on.</summary>
public enum StripSide
{
    /// <summary>Half on each side.</summary>
    Both,
    Left,
    Right,
}
