namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Shape of a design drift cross-section; the order follows the scan section dialog list.</summary>
public enum ProfileShape
{
    Arch,
    Trapezoid,
    Rectangle,
}
