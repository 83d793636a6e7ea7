/*
 * The options of an isoline map of a seam (floor or roof contours, thickness, ash), kept in the
 * drawing by IsoMapDrawer and edited in IsoMapDialog: which seam and value, the contour interval
 * and every how many lines a major one, text height, longest edge kept at the border, and what to
 * label, smooth and ask for (boundary, faults).
 */
using DraneVik.Plugin.Features.Geology.Reserve.Logic;

namespace DraneVik.Plugin.Features.Geology.Reserve;

public sealed class IsoMapStyle
{
    public string Seam { get; set; } = "";
    public IsoKind Kind { get; set; } = IsoKind.Floor;
    public double Interval { get; set; } = IsoMap.DefaultInterval(IsoKind.Floor);
    public int MajorEvery { get; set; } = 5;
    public double TextHeight { get; set; } = 2.5;
    /// <summary>Border triangles with a longer edge are dropped; 0 keeps them all.</summary>
    public double MaxEdge { get; set; }
    public bool LabelMinor { get; set; }
    public bool Smooth { get; set; } = true;
    public bool ShowValues { get; set; } = true;
    public bool ShowDips { get; set; }
    public bool PickBoundary { get; set; }
    public bool PickFaults { get; set; }
}
