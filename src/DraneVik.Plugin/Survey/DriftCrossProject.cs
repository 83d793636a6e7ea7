/*
 * Holds one survey model: the design profile, the surveyed stations, the display style and the
 * insertion point. Compute checks every station against the shared Design through
 * DriftCross.Compute and collects problems in the caller's err list. Stations that yield null are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DraneVik.Plugin.Features.Survey.Logic;

namespace DraneVik.Plugin.Features.Survey;

/// <summary>Cách hiển thị (tỷ lệ).</summary>
public sealed class DriftCrossStyle
{
    public double Scale { get; set; } = 50.0;
    /// <summary>Hệ số: Scale/1000.</summary>
    public double K => Scale / 1000.0;
    public int Columns { get; set; } = 4;
    public double TextMm { get; set; } = 2.5;
    public bool KmChain { get; set; }
    public bool HatchOverUnder { get; set; } = true;
}

/// <summary>Một model khảo sát: biên dạng chuẩn + các trục KS.</summary>
public sealed class DriftCrossProject
{
    public string Name { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Ngày tháng khảo sát (VD 25.4.2026).</summary>
    public string Date { get; set; } = DateTime.Today.ToString("d.M.yyyy", System.Globalization.CultureInfo.InvariantCulture);
    public string Profile { get; set; } = "";
    public CrossDesign Design { get; set; } = new CrossDesign();
    public List<CrossStation> Stations { get; set; } = new List<CrossStation>();
    public DriftCrossStyle Style { get; set; } = new DriftCrossStyle();
    /// <summary>
    /// Has no default, so it stays null until assigned.
    /// </summary>
    public double[] Insert { get; set; }
    /// <summary>Lần lưu gần nhất.</summary>
    public DateTime Saved { get; set; }

    /// <summary>
    /// Results keep the order of Stations, but null results are removed, so a result's index need
    /// not match its station's index.
    /// </summary>
    public List<CrossResult> Compute(List<string> err) =>
        Stations.Select(s => DriftCross.Compute(s, Design, err)).Where(r => r != null).Select(r => r).ToList();
}
