namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>Main stroke of a line symbol.</summary>
public enum MainStroke
{
    None,
    Solid,
    Dashed,
}
