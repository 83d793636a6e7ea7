/*
 * One map object read from a MIF file: its kind, coordinate parts, optional pen, brush, symbol and
 * font styles, text settings, attribute values and, for collections, child objects, which Flatten
 * lets callers handle like single objects.
 */
using System;
using System.Collections.Generic;

namespace DraneVik.Plugin.Features.Cartography.Logic;

public sealed class MifObject
{
    public MifKind Kind { get; set; }
    /// <summary>
    /// Zeilennummer in der MIF-Datei (für Fehlermeldungen).
    /// </summary>
    public int Line { get; set; }
    /// <summary>
    /// Each inner list is one separate coordinate sequence, so a multi-part object holds several
    /// entries.
    /// </summary>
    public List<List<(double X, double Y)>> Parts { get; } = new();
    public double Angle { get; set; }
    public string Text { get; set; } = "";
    public MifPen? Pen { get; set; }
    public MifBrush? Brush { get; set; }
    public MifSymbol? Symbol { get; set; }
    public MifFont? Font { get; set; }
    public double TextHeight { get; set; }
    public string Justify { get; set; } = "Left";
    public (double X, double Y)? Center { get; set; }
    public List<MifObject> Children { get; } = new();
    public bool Smooth { get; set; }

    /// <summary>
    /// Attributwerte pro Zeile (Spaltenanzahl entspricht Header).
    /// </summary>
    public string[] Attributes { get; set; } = Array.Empty<string>();

    public IEnumerable<MifObject> Flatten()
    {
        // Only one level is expanded: a child that is itself a collection comes back unchanged.
        if (Kind == MifKind.Collection) return Children;
        return new[] { this };
    }
}
