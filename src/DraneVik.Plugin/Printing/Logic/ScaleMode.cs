namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>Plot scale of a print profile.</summary>
public enum ScaleMode
{
    Fit,
    Fixed,
}
