namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Label beside a slope arrow; the order follows the dialog list.</summary>
public enum SlopeLabelUnit
{
    None,
    Percent,
    Degree,
}
