namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Paper orientation of a plot.</summary>
public enum PaperOrientation
{
    Auto,
    Landscape,
    Portrait,
}
