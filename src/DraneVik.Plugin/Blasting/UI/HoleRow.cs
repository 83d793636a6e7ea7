/*
 * Holds one blast hole as editable text cells, so a table can show blanks and keep partly typed
 * values without parsing them. From copies a hole record into strings, and Get returns the cell
 * that matches a field.
 */
using System.Windows;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using DraneVik.Plugin.Features.Blasting.Logic;

namespace DraneVik.Plugin.Features.Blasting.UI;

/// One blast hole as text cells for table editing.
public sealed class HoleRow
{
    /// <summary>
    /// Set by From to the loaded name and kept apart from the editable Name.
    /// </summary>
    public string OrigName { get; set; } = "";
    public bool Extra { get; set; }

    public string Name { get; set; } = "";
    public string Row { get; set; } = "";
    public string N { get; set; } = "";
    public string E { get; set; } = "";
    public string Z { get; set; } = "";
    public string D { get; set; } = "";
    public string Ltk { get; set; } = "";
    public string Ltt { get; set; } = "";
    public string H { get; set; } = "";
    public string W { get; set; } = "";
    public string A { get; set; } = "";
    public string B { get; set; } = "";
    public string F { get; set; } = "";
    public string Water { get; set; } = "";
    public string InHole { get; set; } = "";
    public string Note { get; set; } = "";

    /// <summary>
    /// N takes the record's Y and E takes its X. Coordinates keep three decimals, elevation two
    /// fixed decimals and other numbers up to two, and a row number of 0 or less becomes blank.
    /// </summary>
    public static HoleRow From(BlastHoleRec h) => new()
    {
        OrigName = h.Name, Name = h.Name, Row = h.Row > 0 ? h.Row.ToString() : "",
        N = BlastUi.F(h.Y, "0.000"), E = BlastUi.F(h.X, "0.000"), Z = BlastUi.F(h.Z, "0.00"),
        D = BlastUi.F(h.D, "0.##"), Ltk = BlastUi.F(h.DepthDesign, "0.##"),
        Ltt = BlastUi.F(h.DepthActual, "0.##"),
        H = BlastUi.F(h.H, "0.##"), W = BlastUi.F(h.W, "0.##"), A = BlastUi.F(h.A, "0.##"),
        B = BlastUi.F(h.B, "0.##"), F = BlastUi.F(h.F, "0.##"), Water = BlastUi.F(h.Water, "0.##"), InHole = h.InHole,
        Note = h.Note, Extra = h.Extra
    };

    /// <summary>
    /// A field with no cell here returns an empty string.
    /// </summary>
    public string Get(HoleField f) => f switch
    {
        HoleField.Name => Name, HoleField.Row => Row, HoleField.N => N, HoleField.E => E, HoleField.Z => Z,
        HoleField.D => D, HoleField.DepthDesign => Ltk, HoleField.DepthActual => Ltt, HoleField.H => H, HoleField.W => W,
        HoleField.A => A, HoleField.B => B, HoleField.F => F, HoleField.Water => Water, HoleField.InHole => InHole,
        HoleField.Note => Note, _ => ""
    };
}
