namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Unit of a slope value.</summary>
public enum SlopeUnit
{
    PerMille,
    Percent,
    Degree,
}
