namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Which bench edge the picked line is; the order follows the dialog list.</summary>
public enum BenchEdgeKind
{
    /// <summary>Upper edge: the toe lies H / tan α away.</summary>
    Crest,
    /// <summary>Lower edge: the crest lies H / tan α away.</summary>
    Toe,
    Head = Crest,
}
