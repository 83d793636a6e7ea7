/*
 * Stores a saved height-transfer project as a mutable set of settings. It has a method selector
 * and shared top and bottom marks, followed by separate optional input groups for shaft,
 * trigonometric and levelling transfer.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Survey.Logic;

public sealed class HeightTransferProject
{
    public string? Name { get; set; }
    public int Method { get; set; }
    // monitors
    public string? TopMark { get; set; }
    public string? BottomMark { get; set; }
    public double? TopH { get; set; }                               // known height of top monitor
    // shaft
    public ShaftHeightOptions? Shaft { get; set; }
    /// <summary>
    /// Every input group and list here is nullable, so code that reads a project must allow for any
    /// of them being absent.
    /// </summary>
    public List<ShaftHeightRun>? ShaftRuns { get; set; }
    // trig
    public string? TrigStart { get; set; }
    public double? TrigStartH { get; set; }
    public bool Zenith { get; set; }
    public double? VertAccuracy { get; set; }
    public double? ReadPrecision { get; set; }
    public List<double>? MO { get; set; }
    public List<TrigLeg>? Trig { get; set; }
    // levelling
    public string? LevelStart { get; set; }
    public double? LevelStartH { get; set; }
    public string? LevelEnd { get; set; }
    public double? LevelEndH { get; set; }
    public double? LevelBack { get; set; }
    public List<LevelLeg>? Level { get; set; }
    /// <summary>
    /// Defaults to the local time when the object is created, and assigning it later overwrites
    /// that stamp.
    /// </summary>
    public DateTime Saved { get; set; } = DateTime.Now;
}
