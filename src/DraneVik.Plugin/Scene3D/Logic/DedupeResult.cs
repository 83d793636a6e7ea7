using System.Collections.Generic;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.Scene3D.Logic;

/// <summary>What GeometryDedupe keeps of each kind of drawing object, and how many copies it dropped.</summary>
public sealed class DedupeResult
{
    public List<RawLine> Lines { get; } = new();
    public List<RawInstance> Instances { get; } = new();
    public List<RawText> Texts { get; } = new();
    public List<P3> Points { get; } = new();
    public int DroppedLines { get; set; }
    public int DroppedInstances { get; set; }
    public int DroppedTexts { get; set; }
    public int DroppedPoints { get; set; }
    public int DroppedTotal => DroppedLines + DroppedInstances + DroppedTexts + DroppedPoints;
}
