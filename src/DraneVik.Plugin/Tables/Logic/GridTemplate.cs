/*
 * Holds a learned table layout as plain settable properties with list defaults, in a shape
 * System.Text.Json can serialise. The row and column counts are derived from the height and width
 * lists instead of being stored, so Texts and Merges must agree with those lists.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>A text captured from a drawing, located in its own coordinates.</summary>
/// <param name="X">X position.</param>
/// <param name="Y">Y position.</param>
/// <param name="Text">The string.</param>
/// <param name="Height">Text height.</param>
public readonly record struct GridText(double X, double Y, string Text, double Height);

/// <summary>A learned table layout: column widths, row heights and a header text per cell, taken from the user's drawing.</summary>
public sealed class GridTemplate
{
    /// <summary>"" until the user gives it one in the library dialog.</summary>
    public string Name { get; set; } = "";
    /// <summary>Left to right, drawing units.</summary>
    public List<double> ColumnWidths { get; set; } = [];
    /// <summary>Top to bottom.</summary>
    public List<double> RowHeights { get; set; } = [];
    /// <summary>[row][col]. Blank where the drawing had no text in the cell.</summary>
    public List<List<string>> Texts { get; set; } = [];
    /// <summary>Cell merges, as 0-based spans.</summary>
    public List<GridMerge> Merges { get; set; } = [];
    /// <summary>The row height used for the user's own data rows.</summary>
    public double DataRowHeight { get; set; }
    /// <summary>Text height of the template.</summary>
    public double TextHeight { get; set; } = 2.5;
    /// <summary>A warning about the captured template; empty when there is none. The dialog shows it.</summary>
    public string Note { get; set; } = "";

    /// <summary>
    /// Counts every template row; the dialog uses this as the default number of header rows.
    /// </summary>
    public int Rows => RowHeights.Count;
    public int Cols => ColumnWidths.Count;
    /// <summary>
    /// The sum of the column widths, which is 0 when there are no columns.
    /// </summary>
    public double Width => ColumnWidths.Sum();
}

/// <summary>A cell span inside a <see cref="GridTemplate"/>, 0-based and inclusive.</summary>
public sealed class GridMerge
{
    /// <summary>
    /// Both ends are included: Row0 = 0, Col0 = 1, Row1 = 0, Col1 = 2 joins two cells of the first
    /// row.
    /// </summary>
    public int Row0 { get; set; }
    public int Col0 { get; set; }
    public int Row1 { get; set; }
    public int Col1 { get; set; }
}
