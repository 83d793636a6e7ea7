namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Role of a measured point in a drift long profile.</summary>
public enum PointRole
{
    Other,
    Floor,
    Roof,
    Skip,
}
