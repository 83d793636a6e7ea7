namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>What a field code draws.</summary>
public enum CodeKind
{
    Point,
    Line,
    Closed,
}
