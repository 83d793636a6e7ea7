namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Meaning of the fourth column of a batch intersection file.</summary>
public enum IntersectionColumn4
{
    Height,
    Ignore,
}
