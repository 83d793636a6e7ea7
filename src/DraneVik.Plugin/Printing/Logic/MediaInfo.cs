namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// One sheet a plot device offers: its canonical media name, its size as the device lists it and
/// its unprintable margins, all in millimetres.
/// </summary>
public sealed record MediaInfo(string CanonicalName, double Width, double Height,
    double MarginLeft, double MarginBottom, double MarginRight, double MarginTop)
{
    public double PrintableWidth => Width - MarginLeft - MarginRight;
    public double PrintableHeight => Height - MarginBottom - MarginTop;
    public double MarginSum => MarginLeft + MarginBottom + MarginRight + MarginTop;
    public bool IsLandscape => Width > Height;
}
