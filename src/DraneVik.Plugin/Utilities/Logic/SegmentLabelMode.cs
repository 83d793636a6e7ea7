namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>How segment lengths are written.</summary>
public enum SegmentLabelMode
{
    Text,
    Dimension,
}
