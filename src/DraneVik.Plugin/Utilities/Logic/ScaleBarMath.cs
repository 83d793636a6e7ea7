/*
 * Holds the settings for a scale bar, namely scale, segment count and length, and text and bar
 * sizes, together with layout data made of cells along X with a fill flag, positioned text labels,
 * sizes and left and right extent.
 */
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Utilities.Logic;

/// <summary>Thiết lập thanh tỉ lệ.</summary>
public sealed class ScaleBarSettings
{
    /// <summary>
    /// This has no default, so it is 0 unless set.
    /// </summary>
    public double SegmentLength { get; set; }
    public int Scale { get; set; } = 1000;
    public int Segments { get; set; } = 4;
    public bool Subdivide { get; set; } = true;
    public double TextMm { get; set; } = 2.5;
    public double BarMm { get; set; } = 2.0;

    public static readonly int[] CommonScales = { 500, 1000, 2000, 5000 };
}

/// <summary>Một ô của thanh tỉ lệ trên đoạn [X0, X1]; <c>Filled</c> = ô được tô.</summary>
public readonly record struct ScaleCell(double X0, double X1, bool Filled);

/// <summary>Một nhãn chữ: nội dung, điểm chèn, chiều cao và căn lề.</summary>
public readonly record struct ScaleText(string Text, double X, double Y, double Height, ScaleTextAlign Align);

/// <summary>Bố trí thanh tỉ lệ: các ô và nhãn.</summary>
public sealed class ScaleBarLayout
{
    /// <summary>
    /// These are get-only lists that start empty, so entries are added to them rather than the
    /// lists being replaced.
    /// </summary>
    public List<ScaleCell> Cells { get; } = new();
    public List<ScaleText> Texts { get; } = new();
    public double BarHeight { get; init; }
    public double TextHeight { get; init; }
    public double SegmentLength { get; init; }
    public double Left { get; init; }
    public double Right { get; init; }
}
