namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Drawing primitive of a control-mark symbol.</summary>
public enum MarkPrimKind
{
    Polygon,
    Line,
    Circle,
    Dot,
}
