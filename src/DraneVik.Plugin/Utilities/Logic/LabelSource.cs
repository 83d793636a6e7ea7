namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Where a line label takes its value.</summary>
public enum LabelSource
{
    /// <summary>The elevation, else the numeric property.</summary>
    Auto,
    Elevation,
    Property,
    ZThenProperty = Auto,
}
