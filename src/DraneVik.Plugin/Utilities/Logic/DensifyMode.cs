namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>How extra vertices are spaced.</summary>
public enum DensifyMode
{
    Distance,
    Count,
}
