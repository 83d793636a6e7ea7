namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Where a section shows its areas; the order follows the style panel.</summary>
public enum SectionAreaDisplay
{
    /// <summary>Data card in the upper right corner.</summary>
    Card,
    /// <summary>Table under the section.</summary>
    Table,
    /// <summary>In the subtitle line.</summary>
    Text,
    None,
    Box = Card,
}
