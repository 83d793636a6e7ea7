/*
 * Declares a plan holder whose collections start empty and are filled in place, plus two immutable
 * count records.
 */
using System.Collections.Generic;

using AcadApp = Autodesk.AutoCAD.ApplicationServices.Application;
using AcadDb = Autodesk.AutoCAD.DatabaseServices;
using AcadGeom = Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

public sealed class SourcePlan
{
    public List<SourcePlanItem> Items { get; } = [];
    /// <summary>
    /// Keyed by string with the default case-sensitive comparer, so keys that differ only in case
    /// become separate entries.
    /// </summary>
    public Dictionary<string, SourceBook> Books { get; } = new();
    public Dictionary<string, SourceComputation> Computations { get; } = new();
    public List<string> Warnings { get; } = [];
    public List<LinkedPoint> Orphans { get; } = [];
    /// <summary>
    /// Settable counters that start at zero; nothing here keeps them in step with the lists.
    /// </summary>
    public int Copies { get; set; }
    public int Plain { get; set; }
}

/// Result of applying source changes.
public readonly record struct SourceApplyResult(
    int Moved, int Relabeled, int HandKept, int Problems,
    int NoHeight, int Orphans);

/// Result of drawing points from source.
public readonly record struct SourceDrawResult(
    int Inserted, int Updated, int NoHeight, int Problems,
    int OldErased);
