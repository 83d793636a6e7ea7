namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Side of the base line on which an intersected point lies.</summary>
public enum Side
{
    Left,
    Right,
}
