namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>Grid numbers on a map frame; the order follows the frame window list.</summary>
public enum FrameLabelStyle
{
    /// <summary>Kilometres above, last three digits below.</summary>
    TwoLines,
    /// <summary>As sample T9: last three digits, kilometres in the corner.</summary>
    Sample,
    /// <summary>Whole metres on one line.</summary>
    Full,
    None,
}
