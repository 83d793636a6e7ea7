namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Side of a segment label.</summary>
public enum SegmentLabelSide
{
    Above,
    Below,
}
