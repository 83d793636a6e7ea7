/*
 * Mutable draft pairing a SectionSet with its axis points, name and surface lists, and a width
 * mode that ByBoundary exposes as a boolean.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit.UI;

public sealed class SectionSetDraft
{
    public SectionSet Set { get; set; } = new();
    public List<(double X, double Y)>? Axis { get; set; }
    public string AxisHandle { get; set; } = "";
    public string Status { get; set; } = "";
    public List<string> OtherNames { get; set; } = new();
    public List<string> Surfaces { get; set; } = new();
    public bool DrawNow { get; set; } = true;
    public string? Editing { get; set; }
    public SectionWidthMode Mode { get; set; }
    /// <summary>
    /// True only when Editing holds a value while Set still reports no axis.
    /// </summary>
    public bool Loose => Editing != null && !Set.HasAxis;

    public bool ByBoundary
    {
        get => Mode == SectionWidthMode.Boundary;
        set
        {
            // Clearing the flag switches Boundary back to Width but leaves any other mode
            // unchanged.
            if (value) Mode = SectionWidthMode.Boundary;
            else if (Mode == SectionWidthMode.Boundary) Mode = SectionWidthMode.Width;
        }
    }

    public bool Ready { get; set; }
}
