namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Lines of an automatic bench section.</summary>
public enum BenchLineKind
{
    Crest,
    Toe,
    StepCrest,
    StepToe,
    BundBase,
    BundTop,
    DitchEdge,
    DitchBottom,
    BundInner = BundBase,
    BundOuter = BundTop,
}
