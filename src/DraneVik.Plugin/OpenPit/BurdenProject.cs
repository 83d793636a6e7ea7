/*
 * Holds the saved settings for one burden check: limits, drill holes, crest and toe references,
 * the surface, and manual values. All properties are settable and have defaults, so an empty
 * instance is usable. Limits builds a fresh BurdenLimits on each read.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Core;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>Mot lo khoan trong phien kiem tra burden W.</summary>
public sealed class BurdenHoleData {
  public double X { get; set; }
  public double Y { get; set; }
  public double Z { get; set; }
  public int Row { get; set; }
  public string Name { get; set; } = "";
}

/// <summary>
/// Du lieu phien kiem tra burden W: gioi han, lo khoan, handle duong day/vai,
/// mat dat va gia tri nhap tay.
/// </summary>
public sealed class BurdenProject {
  public string Name { get; set; } = "Kiểm W 1";
  public string Blast { get; set; } = "";
  public double WMin { get; set; }
  public double WMax { get; set; }
  public double CMin { get; set; }
  public double Stemming { get; set; }
  public List<BurdenHoleData> Holes { get; set; } = new();
  /// <summary>
  /// Defaults to 90.
  /// </summary>
  public double Inclination { get; set; } = 90;
  public List<string> Crest { get; set; } = new();
  public List<string> Toe { get; set; } = new();
  public string Surface { get; set; } = "";
  public double FrontBand { get; set; } = 2.5;
  /// <summary>
  /// Holds manually entered values, keyed by string.
  /// </summary>
  public Dictionary<string, double> Manual { get; set; } = new();
  public string Basis { get; set; } = "";
  public DateTime Saved { get; set; }

  /// <summary>
  /// A FrontBand of zero or less falls back to 2.5.
  /// </summary>
  public BurdenLimits Limits => new() {
    WMin = WMin, WMax = WMax, CMin = CMin, Stemming = Stemming,
    FrontBand = FrontBand > 0 ? FrontBand : 2.5,
  };
}
