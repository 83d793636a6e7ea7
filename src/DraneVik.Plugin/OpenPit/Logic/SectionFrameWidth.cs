namespace DraneVik.Plugin.Features.OpenPit.Logic;

/// <summary>Width of section frames in a set; the order follows the style panel.</summary>
public enum SectionFrameWidth
{
    /// <summary>All frames as wide as the longest line.</summary>
    Uniform,
    /// <summary>Each frame as long as its line.</summary>
    ByLine,
}
