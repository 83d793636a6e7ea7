/*
 * One rail-top and drain profile kept in the drawing: the pegs as entered, the check settings, the
 * optional design line and where the table was drawn. Compute turns it into a checked RailResult.
 */
using System;
using System.Collections.Generic;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Trắc dọc đỉnh ray – mặt cống lưu trong bản vẽ.</summary>
public sealed class RailProfileProject
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    public string Date { get; set; } = DateTime.Today.ToString("d.M.yyyy", System.Globalization.CultureInfo.InvariantCulture);
    public List<RailPeg> Pegs { get; set; } = new();
    public RailSettings Settings { get; set; } = new();
    /// <summary>Design rail level at the first peg; null = no design line.</summary>
    public double? DesignStart { get; set; }
    /// <summary>One grade (‰) or "chain:grade" pairs, read by LongProfile.ParseGrades.</summary>
    public string DesignGrades { get; set; } = "";
    /// <summary>Lower-left corner of the drawn table (X, Y); null until first drawn.</summary>
    public double[] Insert { get; set; }
    public DateTime Saved { get; set; }

    /// <summary>
    /// Problems that stop the calculation go to err (may be null); the checks found go to the
    /// result's Issues.
    /// </summary>
    public RailResult Compute(List<string> err)
    {
        err ??= new List<string>();
        var grades = LongProfile.ParseGrades(DesignGrades, err);
        return RailProfile.Compute(Pegs, Settings, DesignStart, grades, err);
    }
}
