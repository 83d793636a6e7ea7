/*
 * Collects a frame's polyline shapes, text labels and node points, and Extents merges shape
 * vertices and estimated label boxes into one bounding box. The records carry per-item layer,
 * colour, alignment and model/layout part, which the box computation ignores except for label
 * placement.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

/// <summary>
/// Výkresová geometrie rámu — čistě, bez AutoCADu.
/// </summary>
/// <remarks>Šířka znaku popisku se odhaduje jako 0,6·h.</remarks>
public sealed class FrameDrawing
{
    /// <summary>Čárové prvky rámu (rámeček, mřížka, areál, popisky).</summary>
    public List<FrameShape> Shapes { get; } = new();

    /// <summary>Texty rámu a sloupce mapového listu.</summary>
    public List<FrameLabel> Labels { get; } = new();

    /// <summary>Uzlové body rámu (N, E).</summary>
    public List<(double N, double E)> Nodes { get; } = new();

    /// <summary>Obalový rámeček (N0, E0, N1, E1) všech čar a popisků rámu.</summary>
    public (double N0, double E0, double N1, double E1) Extents()
    {
        // Minimum bounds start at MaxValue and maximum bounds at MinValue, so with no shapes or
        // labels the result stays inverted.
        var x0 = double.MaxValue; var y0 = double.MaxValue;
        var x1 = double.MinValue; var y1 = double.MinValue;
        void Add(double x, double y)
        {
            x0 = Math.Min(x0, x); y0 = Math.Min(y0, y);
            x1 = Math.Max(x1, x); y1 = Math.Max(y1, y);
        }
        // Every vertex of every shape counts, whether or not the shape is closed.
        foreach (var s in Shapes)
            foreach (var (x, y) in s.Points)
                Add(x, y);
        foreach (var l in Labels)
        {
            // A label of height 2 with 5 characters gives w = 0.6·2·5 = 6.
            var w = 0.6 * l.Height * l.Text.Length;          // odhad šířky textu
            // Align moves the box's left edge: with X = 10 and w = 6, Center gives 7 to 13, Right
            // gives 4 to 10, and Left gives 10 to 16.
            var lx = l.Align == FrameAlign.Center ? l.X - w / 2
                   : l.Align == FrameAlign.Right  ? l.X - w : l.X;
            // Middle treats Y as the vertical centre, so the box spans Y − h/2 to Y + h/2.
            var ly = l.Middle ? l.Y - l.Height / 2 : l.Y;
            // Adding the two opposite corners covers the whole label box, because its edges are
            // axis-aligned.
            Add(lx, ly);
            Add(lx + w, ly + l.Height);
        }
        return (x0, y0, x1, y1);
    }
}

/// <summary>Lomová čára rámu v mapě (N/m, E/m). <see cref="Width"/> = šířka čáry.</summary>
public sealed record FrameShape(
    string Layer,
    IReadOnlyList<(double N, double E)> Points,
    bool Closed = false,
    short? Color = null,
    FramePart Part = FramePart.Both,
    double Width = 0)
{
    /// <summary>Prvek patří jen do modelu.</summary>
    public bool Inside => Part == FramePart.Model;
}

/// <summary>Popisek rámu v mapě. <see cref="X"/> = vodorovná poloha, <see cref="Middle"/> svislé zarovnání na střed, <see cref="Rotation"/> úhel.</summary>
public sealed record FrameLabel(
    string Text,
    double X,
    double Y,
    double Height,
    string Layer,
    FrameAlign Align = FrameAlign.Left,
    bool Middle = false,
    FramePart Part = FramePart.Both,
    double Rotation = 0);
