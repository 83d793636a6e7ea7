namespace DraneVik.Plugin.Features.Geology.Reserve.Logic;

/// <summary>A seam thickness and ash typed in for one borehole, used in place of the computed ones.</summary>
public sealed class SeamValue
{
    public string Hole { get; set; } = "";
    public string Seam { get; set; } = "";
    public double? Thickness { get; set; }
    public double? Ash { get; set; }
    public string Note { get; set; } = "";
}
