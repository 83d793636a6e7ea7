namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Lines dropped from a section to its band table; the order follows the style panel.</summary>
public enum SectionDropLines
{
    /// <summary>At the ends of the ground line.</summary>
    Ends,
    /// <summary>Also at every labelled station.</summary>
    Stations,
    None,
}
