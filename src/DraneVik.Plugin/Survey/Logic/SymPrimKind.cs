namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Drawing primitive of a map symbol.</summary>
public enum SymPrimKind
{
    Line,
    Circle,
    Poly,
    Fill,
    Text,
    Polyline = Poly,
}
