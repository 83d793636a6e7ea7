namespace DraneVik.Plugin.Features.Cartography.Logic;

/// <summary>How an area symbol is filled.</summary>
public enum AreaFill
{
    None,
    Hatch,
    /// <summary>The style's symbol pattern.</summary>
    Symbols,
    Pattern = Symbols,
}
