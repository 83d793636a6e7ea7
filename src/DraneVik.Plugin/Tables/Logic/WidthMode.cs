namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>Where table column widths come from.</summary>
public enum WidthMode
{
    /// <summary>Fitted to the texts.</summary>
    Auto,
    /// <summary>The sheet's own widths.</summary>
    Excel,
}
