namespace DraneVik.Plugin.Features.Layers.Logic;

/// <summary>How an old layer goes to its standard layer.</summary>
public enum MergeKind
{
    Rename,
    Merge,
}
