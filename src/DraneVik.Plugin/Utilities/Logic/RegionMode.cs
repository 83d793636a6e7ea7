namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>How closed regions are found.</summary>
public enum RegionMode
{
    Pick,
    CrossingLines,
}
