namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Level line of a rail profile.</summary>
public enum RailLine
{
    Rail,
    Drain,
    Floor,
}
