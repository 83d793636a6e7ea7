namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>What a volume chart shows.</summary>
public enum ChartKind
{
    Sections,
    Periods,
    Levels,
}
