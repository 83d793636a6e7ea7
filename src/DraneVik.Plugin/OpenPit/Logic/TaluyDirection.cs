namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Direction of the slope ticks; the order follows the dialog list.</summary>
public enum TaluyDirection
{
    /// <summary>To the nearest point of the toe line.</summary>
    Nearest,
    /// <summary>Square to the crest line.</summary>
    Perpendicular,
}
