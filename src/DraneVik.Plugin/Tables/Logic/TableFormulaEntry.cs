using System.Text.Json.Serialization;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>
/// The formula of one table cell (zero-based row and column). Formula is the text the engine
/// evaluates, empty when it could not be re-based (the entry is then only a note); Original keeps
/// the spreadsheet's own text. Decimals −1 leaves the written width to Format or to the cells read.
/// </summary>
public sealed class TableFormulaEntry
{
    public int Row { get; set; }
    public int Col { get; set; }
    public string Formula { get; set; } = "";
    public string Original { get; set; } = "";
    /// <summary>Where the formula came from: "excel", "tay" (typed) or a generator such as "dientich".</summary>
    public string Source { get; set; } = "";
    public string Format { get; set; } = "";
    public int Decimals { get; set; } = -1;

    [JsonIgnore]
    public bool CanCompute => TableFormula.LooksLikeFormula(Formula);

    /// <summary>The cell's A1 address.</summary>
    [JsonIgnore]
    public string Address => CellAddress.ColumnLetters(Col + 1) + (Row + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
}
