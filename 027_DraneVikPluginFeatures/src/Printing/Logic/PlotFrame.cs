using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Printing.Logic;

/// <summary>
/// A sheet frame found in a drawing: where it came from, its name, its bounds, the paper size
/// matched to it, the layout it lies in, the block attributes it carries, its draw order and its
/// skew. Number is its place in the print order.
/// </summary>
public sealed class PlotFrame
{
    public PlotFrame(FrameSource source, string name, Rect2 bounds, PaperMatch match, string layoutName,
        IReadOnlyDictionary<string, string>? attributes, long drawOrder, double skewDegrees)
    {
        Source = source;
        Name = name;
        Bounds = bounds;
        Match = match;
        LayoutName = layoutName;
        Attributes = attributes ?? new Dictionary<string, string>();
        DrawOrder = drawOrder;
        SkewDegrees = skewDegrees;
    }

    public FrameSource Source { get; }
    public string Name { get; }
    public Rect2 Bounds { get; }
    public PaperMatch Match { get; }
    public string LayoutName { get; }
    public IReadOnlyDictionary<string, string> Attributes { get; }
    public long DrawOrder { get; }
    public double SkewDegrees { get; }
    public int Number { get; set; }
    public bool IsSelected { get; set; } = true;

    public PaperSize Paper => Match.Size;
    public bool PaperUncertain => Match.Uncertain;
    public bool IsLandscape => Bounds.Width >= Bounds.Height;
    /// <summary>The whole paper-space layout is the frame.</summary>
    public bool IsWholeLayout => Source == FrameSource.Layout;
}
