using System.Collections.Generic;
using System.Linq;

namespace DraneVik.Plugin.Features.Tables.Logic;

/// <summary>A block of cells read from a spreadsheet or the clipboard, with its merges, its formula
/// cells and, when known, the spreadsheet's column widths (in Excel character units).</summary>
public sealed class SourceTable
{
    private readonly SourceCell[,] _cells;

    public SourceTable(int rows, int cols)
    {
        Rows = rows;
        Cols = cols;
        _cells = new SourceCell[rows, cols];
    }

    public int Rows { get; }
    public int Cols { get; }

    /// <summary>A cell never set reads as <see cref="SourceCell.Empty"/>.</summary>
    public SourceCell this[int r, int c]
    {
        get => _cells[r, c] ?? SourceCell.Empty;
        set => _cells[r, c] = value;
    }

    public List<MergeRange> Merges { get; } = new();
    public List<TableFormulaEntry> Formulas { get; } = new();
    public double[]? ExcelWidths { get; set; }

    /// <summary>Adds a merge unless it is a single cell or already listed.</summary>
    public void AddMerge(MergeRange m)
    {
        if ((m.RowSpan <= 1 && m.ColSpan <= 1) || Merges.Contains(m)) return;
        Merges.Add(m);
    }

    /// <summary>True for a cell hidden under a merge; the top-left cell of a merge is not covered.</summary>
    public bool IsCovered(int r, int c) => Merges.Any(m => m.Contains(r, c) && !(m.Row == r && m.Col == c));
}
