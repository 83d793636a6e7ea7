/*
 * Bundles holes, crest and toe point lists, and notes with a surface lookup for the burden check.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using DraneVik.Plugin.Features.OpenPit.Logic;

namespace DraneVik.Plugin.Features.OpenPit;

/// <summary>
/// Surface maps X,Y to an elevation, or to null.
/// </summary>
public sealed record BurdenInput(
  List<BurdenHole> Holes,
  List<IReadOnlyList<P3>> Crest,
  List<IReadOnlyList<P3>> Toe,
  Func<double, double, double?> Surface,
  List<string> Notes);
