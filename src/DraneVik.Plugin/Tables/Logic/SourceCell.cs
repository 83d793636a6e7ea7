namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>One cell of a source table: its kind, its value (number, or text), its number format
/// and the style kept from the spreadsheet.</summary>
public sealed class SourceCell
{
    public CellKind Kind { get; init; }
    public string Text { get; init; } = "";
    /// <summary>The value of a number; a date is an OLE Automation serial day number.</summary>
    public double Number { get; init; }
    /// <summary>Excel number format code, empty for General.</summary>
    public string Format { get; init; } = "";
    public bool Bold { get; init; }
    public HAlign Align { get; init; }

    /// <summary>Shared blank cell.</summary>
    public static readonly SourceCell Empty = new();

    public static SourceCell OfText(string text) => new() { Kind = CellKind.Text, Text = text };

    public static SourceCell OfNumber(double value, string format = "") =>
        new() { Kind = CellKind.Number, Number = value, Format = format ?? "" };
}
