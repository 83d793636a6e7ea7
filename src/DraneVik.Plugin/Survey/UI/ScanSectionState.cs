/*
 * Holds the settings for cutting sections from one or two point-cloud files along an axis, with
 * default values for step, slice thickness and maximum offset; it only stores values.
 */
using System.Collections.Generic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey.UI;

/// <summary>Trạng thái mặt cắt từ đám mây điểm.</summary>
public sealed class ScanSectionState
{
    public List<AxisVertex> Axis { get; set; } = new();
    public string File1 { get; set; } = "";
    public string File2 { get; set; } = "";
    public double Step { get; set; } = 5;
    public double Thickness { get; set; } = 0.3;
    public double MaxOffset { get; set; } = 6;
    public bool UseDesign { get; set; } = true;
    public DesignProfile Design { get; set; } = new();
    public bool FloorFromAxis { get; set; } = true;
    public string Drift { get; set; } = "";
}
