namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Which points a thinning takes.</summary>
public enum ThinScope
{
    All,
    OnLines,
    OffLines,
}
